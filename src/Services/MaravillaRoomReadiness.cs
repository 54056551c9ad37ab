/*
 * Strips ANSI codes with AnsiParser, rebuilds lines, and picks out room-header lines, keeping
 * their titles. Each title found raises RoomObserved. HasPublicRoom later checks those titles
 * against the atlas location names.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace Legend.Native.Services;

// Remembers recently seen room titles so they can be compared with the exact
// catalog names. We recognize only the ordinary and short room-header forms and
// ignore the map client's protocol lines.
internal sealed class MaravillaRoomReadiness
{
    private readonly AnsiParser _ansi = new();
    private readonly StringBuilder _line = new();
    private readonly Queue<string> _titles = new();
    /// <summary>
    /// Set when a line exceeds 1024 characters. The rest of that line is discarded up to the next
    /// newline.
    /// </summary>
    private bool _oversized;
    internal event Action? RoomObserved;
    internal void Feed(string text)
    {
        foreach (var span in _ansi.Parse(text))
        {
            foreach (var ch in span.Text)
            {
                if (ch == '\n')
                {
                    if (!_oversized)
                    {
                        // The title sits in brackets and may not contain brackets itself. An
                        // optional " (Segment: …)  X: …" tail uses two spaces before X.
                        var match = Regex.Match(_line.ToString().TrimEnd('\r'), @"\A\[(?<title>[^\[\]\r\n]+?)\](?: \(Segment: [^\r\n]+\)  X: [^\r\n]+)?\z", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50));
                        if (match.Success && !match.Groups["title"].Value.StartsWith("MAP ", StringComparison.Ordinal))
                        {
                            // Strip a numeric " (#n)" suffix before comparing
                            // against the exact catalog names.
                            var title = Regex.Replace(match.Groups["title"].Value, @" \(#[0-9]+\)\z", "", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50));
                            _titles.Enqueue(title);
                            // Only the 16 most recent titles are kept. Older ones are dropped
                            // first.
                            while (_titles.Count > 16)
                            {
                                _titles.Dequeue();
                            }
                            RoomObserved?.Invoke();
                        }
                    }
                    _line.Clear();
                    _oversized = false;
                    continue;
                }
                if (_oversized)
                {
                    continue;
                }
                // At 1024 buffered characters the next non-newline character discards the line.
                if (_line.Length >= 1024)
                {
                    _line.Clear();
                    _oversized = true;
                    continue;
                }
                _line.Append(ch);
            }
        }
    }
    /// <summary>
    /// Semicolons in catalog names become commas, then each name is compared exactly and
    /// case-sensitively with the stored titles. Returns false when no title has been seen.
    /// </summary>
    internal bool HasPublicRoom(MaravillaAtlas atlas) => _titles.Count > 0 && atlas.Areas.Values.SelectMany(area => area.Locations.Values).Any(place => _titles.Contains(place.Name.Replace(';', ',')));
    internal void Reset()
    {
        _ansi.Reset();
        _line.Clear();
        _titles.Clear();
        _oversized = false;
    }
}
