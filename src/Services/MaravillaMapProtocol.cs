/*
 * Filters incoming server text one character at a time, holding back lines that could be
 * map-protocol replies and hiding the ones it recognizes. Recognized lines raise Location with an
 * area slug and a location slug, or with nulls to clear. Lines are only held back while Enabled is
 * true or during the ten-second reply window that ExpectReply opens. All other text passes through
 * unchanged. Flush releases a partly held line, and Reset drops held text and closes the reply
 * window.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Legend.Native.Services;

internal sealed class MaravillaMapProtocol
{
    internal const string MapLinkPrefix = "Your outdoor map: https://mo.rpgn.games/maps/index.html?area=";
    internal const string AreaMapLinkPrefix = "Your area map: https://mo.rpgn.games/maps/index.html?area=";
    internal const string NoPublicMap = "There is no public outdoor map for your current location. Browse the island maps at https://mo.rpgn.games/maps/index.html";
    internal const string NoPublicAreaMap = "There is no public map for your current location. Browse the island maps at https://mo.rpgn.games/maps/index.html";
    internal const string MapHelp = "MAP TRACK ON enables named location updates for a compatible map pane; MAP TRACK OFF stops them.";
    /// <summary>
    /// The first characters of these prefixes decide whether a new line is held back. PossibleReply
    /// then keeps it held only while it still agrees with one of them.
    /// </summary>
    private static readonly string[] Prefixes = [
        "[MAP ",
        MapLinkPrefix,
        AreaMapLinkPrefix,
        NoPublicMap,
        NoPublicAreaMap,
        MapHelp
    ];
    internal MaravillaAtlas? Atlas { get; set; }
    internal bool Enabled { get; set; }
    internal string LocationRequest => "MAP TRACK ON";
    private readonly StringBuilder _pending = new();
    /// <summary>
    /// Buffering can only begin at the start of a line. The flag starts true so the very first
    /// character received counts as a line start.
    /// </summary>
    private bool _lineStart = true;
    private long _replyExpectedUntil;
    /// <summary>
    /// Zero, as set by CancelExpectedReply, puts the deadline in the past.
    /// </summary>
    private bool ReplyExpected => Environment.TickCount64 <= _replyExpectedUntil;
    /// <summary>
    /// The arguments are area slug, location slug, and a flag that is true when a location parsed
    /// but is not in Atlas.
    /// </summary>
    internal event Action<string?, string?, bool>? Location;
    /// <summary>
    /// Strips surrounding whitespace and trailing dots, then compares ignoring case.
    /// </summary>
    internal static bool IsHost(string host) => host.Trim().TrimEnd('.').Equals("mo.rpgn.games", StringComparison.OrdinalIgnoreCase);
    internal static bool IsIdentity(IReadOnlyDictionary<string, string> status) => status.TryGetValue("NAME", out var name)
        && (name.Equals("Maravilla", StringComparison.OrdinalIgnoreCase)
            || name.Equals("Maravilla Oculta", StringComparison.OrdinalIgnoreCase))
        && status.TryGetValue("HOSTNAME", out var host) && IsHost(host);
    internal string Process(string text)
    {
        var visible = new StringBuilder();
        foreach (var ch in text)
        {
            // Once a line is being held, every later character joins it until a newline arrives or
            // the line is released.
            if (_pending.Length > 0 || ((Enabled || ReplyExpected) && _lineStart && Prefixes.Any(prefix => prefix[0] == ch)))
            {
                _pending.Append(ch);
                if (ch == '\n')
                {
                    var raw = _pending.ToString();
                    // Drops the newline, then any carriage return, so CRLF and LF lines match
                    // alike.
                    var line = raw[..^1];
                    if (line.EndsWith('\r'))
                    {
                        line = line[..^1];
                    }
                    // A recognized map response is protocol scaffolding and is not shown.
                    if (!(Enabled || ReplyExpected) || !Recognize(line))
                    {
                        visible.Append(raw);
                    }
                    _pending.Clear();
                    _lineStart = true;
                    continue;
                }
                // Releases the held text once it passes 512 characters or stops matching every
                // prefix. For example, "[X" fails both prefix tests. Clearing _lineStart lets the
                // rest of that line pass straight through.
                if (_pending.Length > 512 || !PossibleReply(_pending.ToString()))
                {
                    visible.Append(_pending);
                    _pending.Clear();
                    _lineStart = false;
                }
                continue;
            }
            visible.Append(ch);
            _lineStart = ch == '\n';
        }
        return visible.ToString();
    }
    private static bool PossibleReply(string text) => Prefixes.Any(prefix => prefix.StartsWith(text, StringComparison.Ordinal) || text.StartsWith(prefix, StringComparison.Ordinal));
    private bool Recognize(string line)
    {
        if (line is "[MAP CLEAR]" or NoPublicMap or NoPublicAreaMap)
        {
            CancelExpectedReply();
            Location?.Invoke(null, null, false);
            return true;
        }
        if (line == MapHelp)
        {
            CancelExpectedReply();
            return true;
        }

        const RegexOptions options = RegexOptions.CultureInvariant;
        var timeout = TimeSpan.FromMilliseconds(50);
        // Slugs must start with a lowercase letter. Location slugs may also contain dots.
        var match = Regex.Match(line, @"\A\[MAP LOCATION ([a-z][a-z0-9-]*) ([a-z][a-z0-9.-]*)\]\z", options, timeout);
        if (!match.Success)
        {
            match = Regex.Match(line, "\\A" + Regex.Escape(MapLinkPrefix) + @"([a-z][a-z0-9-]*)&location=([a-z][a-z0-9.-]*)\z", options, timeout);
        }
        if (!match.Success)
        {
            match = Regex.Match(line, "\\A" + Regex.Escape(AreaMapLinkPrefix) + @"([a-z][a-z0-9-]*)&location=([a-z][a-z0-9.-]*)\z", options, timeout);
        }
        if (!match.Success)
        {
            return false;
        }
        var areaSlug = match.Groups[1].Value;
        var locationSlug = match.Groups[2].Value;
        // A slug pair not found in Atlas raises the unknown flag. The line is hidden only if a
        // reply was expected, so unsolicited ones stay visible.
        if (Atlas is null || !Atlas.Areas.TryGetValue(areaSlug, out var area) || !area.Locations.ContainsKey(locationSlug))
        {
            Location?.Invoke(null, null, true);
            return ReplyExpected;
        }
        Location?.Invoke(areaSlug, locationSlug, false);
        return true;
    }
    /// <summary>
    /// Returns held text without judging it. The next character then continues that line, so
    /// _lineStart becomes false.
    /// </summary>
    internal string Flush()
    {
        var text = _pending.ToString();
        _pending.Clear();
        if (text.Length > 0)
        {
            _lineStart = false;
        }
        return text;
    }
    internal void ExpectReply() => _replyExpectedUntil = Environment.TickCount64 + 10_000;
    internal void CancelExpectedReply() => _replyExpectedUntil = 0;
    internal void Reset()
    {
        _pending.Clear();
        _lineStart = true;
        CancelExpectedReply();
    }
}
