using Legend.Native.Models;

namespace Legend.Native.Services;

/// <summary>
/// Checks each received line, including lines split across bursts, against sounded rules. Each
/// rule sounds at most once per line; the carried tail is bounded by the longest rule text.
/// </summary>
internal sealed class HighlightSoundTrigger
{
    private readonly Action<HighlightRule> _play;
    private readonly HashSet<Guid> _played = [];
    private string _tail = "";

    public HighlightSoundTrigger(Action<HighlightRule> play) => _play = play;

    internal void Reset()
    {
        _played.Clear();
        _tail = "";
    }

    internal void Feed(string text, IEnumerable<HighlightRule> rules)
    {
        var enabled = rules.Where(rule => !string.IsNullOrEmpty(rule.Text) && !string.IsNullOrWhiteSpace(rule.SoundFile)).ToArray();
        // Keeps one character fewer than the longest rule text, e.g. 9 for "red dragon", so a
        // match split across bursts still completes.
        var carry = enabled.Length == 0 ? 0 : enabled.Max(rule => rule.Text.Length) - 1;
        // CR is removed so CRLF and LF both end lines. A trailing newline leaves an empty last
        // segment, so the next burst starts with no tail.
        var segments = text.Replace("\r", "").Split('\n');
        for (var i = 0; i < segments.Length; i++)
        {
            var sample = _tail + segments[i];
            foreach (var rule in enabled)
                if (!_played.Contains(rule.Id) &&
                    sample.Contains(rule.Text, rule.CaseSensitive ? StringComparison.Ordinal :
                        StringComparison.OrdinalIgnoreCase))
                {
                    _played.Add(rule.Id);
                    _play(rule);
                }
            // Only the last segment can continue. Finished lines reset, so each rule sounds at
            // most once per line.
            if (i == segments.Length - 1)
                _tail = carry == 0 ? "" : sample[^Math.Min(carry, sample.Length)..];
            else Reset();
        }
    }
}
