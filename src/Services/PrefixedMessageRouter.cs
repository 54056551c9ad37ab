namespace Legend.Native.Services;

/// <summary>
/// Copies lines that start with one of the prefixes (any case) to <c>routed</c>, up to and
/// including their line feed. While enabled and exclusive those lines are kept out of the
/// ordinary output. A line start that may still become a prefix is held until it is decided.
/// </summary>
internal class PrefixedMessageRouter(params string[] prefixes)
{
    /// <summary>
    /// Start means no character of the current line has decided its routing yet.
    /// </summary>
    private enum Line { Start, Ordinary, Routed }

    private readonly List<AnsiSpan> _pending = [];
    private Line _line = Line.Start;

    public int BufferedCharacters => _pending.Sum(span => span.Text.Length);

    public void Feed(AnsiSpan span, bool enabled, bool exclusive, Action<AnsiSpan> ordinary, Action<AnsiSpan> routed)
    {
        var text = span.Text;
        var start = 0;
        for (var i = 0; i < text.Length; i++)
        {
            if (_line == Line.Start)
            {
                // The head is the held text plus this line's characters so far. It is rebuilt for
                // each character, and its length is bounded by the longest prefix.
                var head = string.Concat(_pending.Select(part => part.Text)) + text[start..(i + 1)];
                // A head that could still grow into a prefix stays held. Once it equals one, the
                // line is routed. When routing is disabled, every line is ordinary.
                if (enabled && prefixes.Any(prefix => prefix.StartsWith(head, StringComparison.OrdinalIgnoreCase)))
                {
                    if (!prefixes.Any(prefix => prefix.Equals(head, StringComparison.OrdinalIgnoreCase))) continue;
                    _line = Line.Routed;
                }
                else _line = Line.Ordinary;
                // Held spans go out under the decided state, with their original formatting.
                foreach (var part in _pending) Deliver(part);
                _pending.Clear();
            }
            if (text[i] != '\n') continue;
            Deliver(span with { Text = text[start..(i + 1)] });
            start = i + 1;
            _line = Line.Start;
        }
        if (start == text.Length) return;
        // An undecided tail is held. A decided tail goes out at once, so ordinary text is never
        // delayed.
        if (_line == Line.Start) _pending.Add(span with { Text = text[start..] });
        else Deliver(span with { Text = text[start..] });

        void Deliver(AnsiSpan part)
        {
            // With routing enabled but not exclusive, routed lines reach both outputs.
            if (_line == Line.Routed && enabled) routed(part);
            if (_line == Line.Ordinary || !(enabled && exclusive)) ordinary(part);
        }
    }

    /// <summary>Hands a held line start to the ordinary output, as when the connection ends.</summary>
    public void Flush(Action<AnsiSpan> ordinary)
    {
        foreach (var part in _pending) ordinary(part);
        _pending.Clear();
        // The state resets, so the next text starts a new line.
        _line = Line.Start;
    }
}
