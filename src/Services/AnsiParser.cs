/*
 * Converts chunks of terminal output into styled text spans, keeping state between calls so that
 * an escape sequence split across chunks is finished on the next Parse. Parse walks the characters
 * and gathers plain text into a buffer, which becomes a span each time the style changes. A
 * partial sequence or a trailing high surrogate goes into _pending and is put in front of the next
 * input. Graphic rendition sequences update the foreground, background and bold through
 * ApplyStyle. A three-character marker plus a mode letter pushes or pops highlight kinds, and
 * Reset clears everything that is carried over.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Legend.Native.Services;

/// <summary>Streaming parser of terminal text and attributes.</summary>
public sealed class AnsiParser
{
    /// <summary>
    /// Holds the unconsumed tail of the previous input, which is put in front of the next Parse
    /// input.
    /// </summary>
    private readonly StringBuilder _pending = new();
    /// <summary>
    /// Stack of active highlights, where the last entry decides a span's highlight. Each kind
    /// appears at most once because it is removed before it is added again.
    /// </summary>
    private readonly List<WizardHighlight> _highlights = new();
    private string? _foreground;
    private string? _background;
    private bool _bold;
    /// <summary>
    /// True inside a DCS, OSC, PM or APC string. _stringEscape records that the previous character
    /// was ESC, so that ESC backslash ends the string, and _oscString also lets BEL end an OSC.
    /// </summary>
    private bool _inControlString;
    private bool _stringEscape;
    private bool _oscString;
    /// <summary>
    /// Set when an unterminated CSI went over the length cap. Characters are then skipped until a
    /// final byte in '@'..'~' arrives.
    /// </summary>
    private bool _discardCsi;

    internal int BufferedCharacters => _pending.Length;
    public void Reset()
    {
        _foreground = _background = null;
        _bold = false;
        _pending.Clear();
        _highlights.Clear();
        _inControlString = _stringEscape = _oscString = _discardCsi = false;
    }

    public IReadOnlyList<AnsiSpan> Parse(string input)
    {
        var spans = new List<AnsiSpan>();
        var text = new StringBuilder();
        void Flush()
        {
            if (text.Length == 0) return;
            var highlight = _highlights.LastOrDefault();
            spans.Add(new AnsiSpan(text.ToString(), _foreground,
                _bold || highlight != WizardHighlight.Normal, highlight, _background));
            text.Clear();
        }
        var combined = _pending + input;
        _pending.Clear();
        for (int i = 0; i < combined.Length; i++)
        {
            if (_inControlString)
            {
                if (_oscString && combined[i] == '\a' || _stringEscape && combined[i] == '\\') _inControlString = _stringEscape = false;
                else _stringEscape = combined[i] == '\u001b';
                continue;
            }
            if (_discardCsi)
            {
                if (combined[i] is >= '@' and <= '~') _discardCsi = false;
                continue;
            }
            // Holds back a final high surrogate so that it stays with its low surrogate, which
            // arrives in the next chunk.
            if (char.IsHighSurrogate(combined[i]) && i + 1 == combined.Length) { _pending.Append(combined[i]); break; }
            var n = Math.Min(3, combined.Length - i);
            // Compares only the characters that are available, so a marker cut off at the chunk
            // end is still recognised. For example, with two characters left, n is 2.
            if (combined.AsSpan(i, n).SequenceEqual("\u001cGS".AsSpan(0, n)))
            {
                if (combined.Length - i < 4) { _pending.Append(combined.Substring(i, combined.Length - i)); break; }
                char mode = combined[i + 3];
                // K and L select HelpReference, the rest select ModelText. K and M push, while L,
                // N and f only pop. For any other mode the marker's first character falls through
                // and is emitted as text.
                if (mode is 'K' or 'L' or 'M' or 'N' or 'f')
                {
                    Flush();
                    var h = mode is 'K' or 'L' ? WizardHighlight.HelpReference : WizardHighlight.ModelText;
                    _highlights.Remove(h);
                    if (mode is 'K' or 'M') _highlights.Add(h);
                    i += 3;
                    continue;
                }
            }
            if (combined[i] != '\u001b') { text.Append(combined[i]); continue; }
            if (i + 1 >= combined.Length) { _pending.Append(combined.Substring(i, combined.Length - i)); break; }
            if (combined[i + 1] is 'P' or ']' or '^' or '_')
            {
                Flush();
                // OSC can be bounded by BEL; all four consume until ST.
                _inControlString = true;
                _oscString = combined[i + 1] == ']';
                _stringEscape = false;
                i++;
                continue;
            }
            // Any other character after ESC is dropped together with the ESC.
            if (combined[i + 1] != '[') { i++; continue; }
            int j = i + 2;
            while (j < combined.Length && combined[j] is not (>= '@' and <= '~')) j++;
            if (j >= combined.Length)
            {
                // A sequence without a final byte is kept for the next call if it is up to 1024
                // characters long. A longer one switches on discard mode.
                if (combined.Length - i <= 1_024) _pending.Append(combined.Substring(i, combined.Length - i));
                else _discardCsi = true;
                break;
            }
            Flush();
            // Only 'm' sequences within the cap change the style. Other CSI commands are consumed
            // silently.
            if (j - i <= 1_024 && combined[j] == 'm') ApplyStyle(combined.Substring(i + 2, j - i - 2));
            i = j;
        }
        Flush();
        return spans;
    }

    private void ApplyStyle(string parameters)
    {
        // Empty parameters count as 0, so a bare 'm' resets the style. Unparsable ones become -1
        // and match no code.
        var codes = parameters.Split(';').Select(value => value.Length == 0 ? 0 : int.TryParse(value, out int n) ? n : -1).ToArray();
        for (int k = 0; k < codes.Length; k++)
        {
            int code = codes[k];
            if (code == 0) { _foreground = _background = null; _bold = false; }
            else if (code == 1) _bold = true;
            else if (code == 22) _bold = false;
            else if (code == 39) _foreground = null;
            else if (code == 49) _background = null;
            else if (code is >= 30 and <= 37) _foreground = Normal[code - 30];
            else if (code is >= 90 and <= 97) _foreground = Bright[code - 90];
            else if (code is >= 40 and <= 47) _background = Normal[code - 40];
            else if (code is >= 100 and <= 107) _background = Bright[code - 100];
            else if (code is 38 or 48)
            {
                string? color = null;
                // A missing sub-parameter stops processing of the rest of the sequence. For
                // example, 38;2;255;128;0 gives #FF8000, while channels out of range leave the
                // color unchanged but still use up four values.
                if (k + 1 >= codes.Length) break;
                if (codes[k + 1] == 2)
                {
                    if (k + 4 >= codes.Length) break;
                    int r = codes[k + 2], g = codes[k + 3], b = codes[k + 4];
                    if (r is >= 0 and <= 255 && g is >= 0 and <= 255 && b is >= 0 and <= 255) color = $"#{r:X2}{g:X2}{b:X2}";
                    k += 4;
                }
                else if (codes[k + 1] == 5 && k + 2 < codes.Length)
                {
                    color = IndexedColor(codes[k + 2]);
                    k += 2;
                }
                else break;
                if (color != null) { if (code == 38) _foreground = color; else _background = color; }
            }
        }
    }

    private static readonly string[] Normal = { "#111111", "#D76C6C", "#7FB083", "#D5AD62", "#6D9DCC", "#AE82C4", "#69B5B2", "#C0C0C0" };
    private static readonly string[] Bright = { "#6B7479", "#FF8585", "#9BD3A0", "#F1C979", "#8DBBF0", "#C99BE2", "#85D4D0", "#FFFFFF" };

    private static string? IndexedColor(int index)
    {
        if (index is < 0 or > 255) return null;
        if (index < 8) return Normal[index];
        if (index < 16) return Bright[index - 8];
        // Indices 232 to 255 form a grey ramp: 232 gives #080808 and 255 gives #EEEEEE.
        if (index >= 232)
        {
            int l = 8 + (index - 232) * 10;
            return $"#{l:X2}{l:X2}{l:X2}";
        }
        // Indices 16 to 231 form a 6x6x6 cube. For example, 196 becomes 180, which gives levels 5,
        // 0 and 0; level 5 maps to 55+200=255, so the result is #FF0000.
        index -= 16;
        int Channel(int level) => level == 0 ? 0 : 55 + level * 40;
        return $"#{Channel(index / 36):X2}{Channel((index / 6) % 6):X2}{Channel(index % 6):X2}";
    }
}
