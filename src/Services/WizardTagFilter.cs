/*
 * Strips in-band wizard tags from streamed game text and raises their values through Metadata
 * instead of showing them. A tag is the separator \x1c, then "GS" and a one-letter op, and may
 * carry a value. Process first removes a pending "GOOD" acknowledgment line, then scans the
 * buffered text. A tag cut off at the end of a chunk stays in _pending for the next call. Some ops
 * are copied through, and in the winMoo dialect they are renamed.
 */
using System.Text;

namespace Legend.Native.Services;

public sealed class WizardTagFilter
{
    private readonly bool _winMoo;
    private readonly bool _preserveRoomTags;
    /// <summary>
    /// Raised with the op letter and its value text; ops whose value runs to a terminator raise
    /// nothing.
    /// </summary>
    public event Action<char, string>? Metadata;
    /// <summary>
    /// Unconsumed tail of earlier input, such as a tag split across chunks, which is prefixed to
    /// the next input.
    /// </summary>
    private string _pending = string.Empty;
    /// <summary>
    /// When set, any following CRs and one LF are dropped, so a tag that filled a line leaves no
    /// blank line.
    /// </summary>
    private bool _skipEnding;
    private bool _awaitingAcknowledgment;
    /// <summary>
    /// Starts true so "GOOD" at the very start of the stream counts as a line start.
    /// </summary>
    private bool _ackLineStart = true;
    private string _ackPrefix = string.Empty;
    /// <summary>
    /// Set when "GOOD" ends in CR, so the LF of a CRLF split across calls is still swallowed.
    /// </summary>
    private bool _skipAckLf;

    public WizardTagFilter(bool winMoo = false, bool preserveRoomTags = false)
    {
        _winMoo = winMoo;
        _preserveRoomTags = preserveRoomTags;
    }

    /// <summary>
    /// Without this between streams, half a tag left in _pending would be joined to the new text.
    /// </summary>
    public void Reset()
    {
        _pending = string.Empty;
        _skipEnding = false;
        _awaitingAcknowledgment = _skipAckLf = false;
        _ackLineStart = true;
        _ackPrefix = string.Empty;
    }

    public void RequestWizardUpdates()
    {
        _awaitingAcknowledgment = true;
    }

    /// <summary>
    /// Removes one line reading exactly GOOD after RequestWizardUpdates, matched letter by letter
    /// across calls. Example: "GOAL\n" buffers "GO", then A fails to match, so "GO" and A are
    /// written out and the line no longer counts as a line start.
    /// </summary>
    private string FilterAcknowledgment(string text)
    {
        var result = new StringBuilder();
        foreach (var ch in text)
        {
            if (_skipAckLf)
            {
                _skipAckLf = false;
                if (ch == '\n') continue;
            }
            if (_awaitingAcknowledgment && _ackLineStart)
            {
                if (_ackPrefix.Length < 4 && ch == "GOOD"[_ackPrefix.Length])
                {
                    _ackPrefix += ch;
                    continue;
                }
                if (_ackPrefix == "GOOD" && ch is '\r' or '\n')
                {
                    _ackPrefix = string.Empty;
                    _awaitingAcknowledgment = false;
                    _skipAckLf = ch == '\r';
                    continue;
                }
                result.Append(_ackPrefix);
                if (_ackPrefix.Length > 0) _ackLineStart = false;
                _ackPrefix = string.Empty;
            }
            result.Append(ch);
            _ackLineStart = ch is '\n' or '\r';
        }
        return result.ToString();
    }

    public string Process(string input)
    {
        _pending += FilterAcknowledgment(input);
        var result = new StringBuilder();
        var i = 0;
        while (i < _pending.Length)
        {
            // CR and LF after a tag may arrive in a later call, so the flag lasts until a non-CR
            // character is seen; one LF is eaten and anything else clears it.
            if (_skipEnding && _pending[i] is '\r') { i++; continue; }
            if (_skipEnding)
            {
                _skipEnding = false;
                if (_pending[i] is '\n') { i++; continue; }
            }

            var start = _pending.IndexOf('\x1c', i);
            if (start < 0) { result.Append(_pending.AsSpan(i)); i = _pending.Length; break; }
            result.Append(_pending.AsSpan(i, start - i));
            i = start;

            // Compares at most three characters, so a buffer ending in \x1c or \x1cG waits for
            // more input, while \x1c followed by anything else is copied as plain text.
            var available = Math.Min(3, _pending.Length - i);
            if (!_pending.AsSpan(i, available).SequenceEqual("\x1cGS".AsSpan(0, available)))
            {
                result.Append(_pending[i++]);
                continue;
            }
            // The op letter has not arrived yet, so the tag stays in _pending.
            if (_pending.Length - i < 4) break;

            var op = _pending[i + 3];
            var valueStart = i + 4;
            // winMoo vitals are a run of ASCII digits capped at 80. Example: 60 zeros then CRLF
            // raise Metadata('V', 60 zeros) and drop the CRLF; a shorter run that reaches the
            // buffer end waits.
            if (_winMoo && op is 'V')
            {
                var cursor = valueStart;
                while (cursor < _pending.Length && cursor - valueStart < 80 && char.IsAsciiDigit(_pending[cursor])) cursor++;
                if (cursor == _pending.Length && cursor - valueStart < 80) break;
                Metadata?.Invoke(op, _pending[valueStart..cursor]);
                i = cursor;
                _skipEnding = true;
                continue;
            }

            // winMoo L, M, N and O are written as K, L, M and N, and the line ending after them is
            // dropped.
            var winMooOp = _winMoo && op is 'L' or 'M' or 'N' or 'O';
            if (winMooOp)
            {
                result.Append("\x1cGS").Append(op switch { 'N' => 'M', 'O' => 'N', 'L' => 'K', _ => 'L' });
                i = valueStart; _skipEnding = true; continue;
            }
            if (op is 'K' or 'L' or 'M' or 'N' or 'f')
            {
                result.Append(_pending.AsSpan(i, 4));
                i = valueStart;
                continue;
            }

            // Positive is a fixed value width, -1 runs to the next CR, LF or \x1c, 0 has no value,
            // and -2 marks an unknown op that is copied through.
            var length = op switch { 'l' or 'm' => 45, 'Q' or 'Y' or 'Z' or 'g' or 'q' => 10, 'W' or 'j' => 20, 'J' or 'P' or 'k' => 30, 'V' => 60, 'F' => 11, 'r' => 1, 'w' => 5, 'A' or 'B' or 'X' or 'n' => -1, 'C' or 'D' or 'H' or 'I' or 'K' or 'L' or 'M' or 'N' or 'e' or 'f' or 'o' or 'p' or 't' or 'x' => 0, _ => -2 };
            if (length == -2) { result.Append(_pending.AsSpan(i, 4)); i = valueStart; continue; }
            if (length == -1)
            {
                var terminator = _pending.IndexOfAny(new[] { '\r', '\n', '\x1c' }, valueStart);
                if (terminator < 0)
                {
                    // Waits up to 4096 characters for a terminator, then drops that many.
                    if (_pending.Length - valueStart < 4096) break;
                    terminator = valueStart + 4096;
                }
                i = terminator; _skipEnding = true; continue;
            }

            if (length > 0)
            {
                var terminator = _pending.IndexOfAny(new[] { '\r', '\n', '\x1c' }, valueStart);
                // Example: F (11) followed by "abc\r" yields "abc"; with no terminator inside the
                // width, all 11 characters must be buffered first.
                if (terminator >= 0 && terminator < valueStart + length) length = terminator - valueStart;
                else if (_pending.Length - valueStart < length) break;
            }
            if (length > 0) Metadata?.Invoke(op, _pending.Substring(valueStart, length));
            if (_preserveRoomTags && op is 'H' or 'I' or 'o' or 'p') result.Append(_pending.AsSpan(i, 4));
            i = valueStart + length;
            _skipEnding = length > 0 || op is 'P' or 't' || (_winMoo && op is 'H' or 'I' or 'o' or 'p');
        }
        // The unconsumed rest, including any partial tag, is kept for the next call.
        _pending = _pending[i..];
        return result.ToString();
    }
}
