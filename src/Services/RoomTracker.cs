using System.Text;

namespace Legend.Native.Services;

/// <summary>
/// Builds the current room's title and description from tagged game text or from GMCP Room.Info
/// payloads, raising Changed when they change.
/// </summary>
internal sealed class RoomTracker
{
    private readonly WizardTagFilter _filter;
    private readonly StringBuilder _capture = new();
    /// <summary>
    /// Holds the open tag, 'o' for the title or 'H' for the description, or '\0' when no part is
    /// being captured.
    /// </summary>
    private char _part;
    /// <summary>
    /// Set once the open part has reached its size cap and a character was dropped.
    /// </summary>
    private bool _truncated;
    /// <summary>
    /// The last GMCP room number seen, compared against later payloads to detect a move.
    /// </summary>
    private string? _gmcpRoomId;

    public RoomTracker(bool winMoo = false)
    {
        _filter = new(winMoo, true);
        Title = Description = StyledDescription = "";
    }

    public string Title { get; private set; }
    public string Description { get; private set; }
    public string StyledDescription { get; private set; }
    public bool HasRoom { get; private set; }
    public event Action? Changed;

    public void Reset()
    {
        _filter.Reset();
        _capture.Clear();
        _part = '\0';
        _truncated = false;
        _gmcpRoomId = null;
        Title = Description = StyledDescription = "";
        HasRoom = false;
        Changed?.Invoke();
    }

    public void FeedText(string text)
    {
        // Tags are matched only as the four characters \x1C, G, S and a letter inside this call's
        // filtered output; tags with other letters fall through and are kept as ordinary text.
        string visible = _filter.Process(text);
        for (int i = 0; i < visible.Length;)
        {
            if (i + 3 < visible.Length && visible.AsSpan(i, 3).SequenceEqual("\x1CGS") &&
                visible[i + 3] is 'H' or 'I' or 'o' or 'p')
            {
                Boundary(visible[i + 3]);
                i += 4;
            }
            else
            {
                if (_part != '\0')
                {
                    // Titles are capped at 2,048 characters and descriptions at 32,768; characters
                    // beyond the cap are dropped and only flagged, so the closing tag is still
                    // found.
                    int max = _part == 'o' ? 2_048 : 32_768;
                    if (_capture.Length < max) _capture.Append(visible[i]);
                    else _truncated = true;
                }
                i++;
            }
        }
    }

    private void Boundary(char tag)
    {
        // An opening tag throws away any capture in progress; a title tag also empties the room at
        // once, so listeners see the old description go before the new one arrives.
        if (tag is 'H' or 'o')
        {
            _capture.Clear();
            _truncated = false;
            _part = tag;
            if (tag == 'o') { Title = Description = StyledDescription = ""; HasRoom = true; Changed?.Invoke(); }
            return;
        }
        // A closing tag counts only when it matches the open part; otherwise the method returns,
        // and capture goes on.
        if (tag == 'p' && _part == 'o') { Title = Plain(_capture.ToString()).Trim(); HasRoom = true; }
        else if (tag == 'I' && _part == 'H')
        {
            // Leading and trailing line breaks are trimmed, and Plain then drops ANSI styling and
            // carriage returns, so "\r\n\r\n" between paragraphs becomes "\n\n".
            StyledDescription = _capture.ToString().Trim('\r', '\n') + (_truncated ? "\n[Room description shortened.]" : "");
            Description = Plain(StyledDescription);
            HasRoom = true;
        }
        else return;
        _part = '\0';
        _capture.Clear();
        Changed?.Invoke();
    }

    public void FeedGmcp(string module, string payload)
    {
        // The module name matches in any case; blank payloads and payloads over 65,536 characters
        // are ignored.
        if (!module.Equals("Room.Info", StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrWhiteSpace(payload) || payload.Length > 65_536) return;
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(payload);
            var root = document.RootElement;
            if (root.ValueKind != System.Text.Json.JsonValueKind.Object) return;
            string? name = Property(root, "name") ?? Property(root, "title");
            // num may be a JSON number or string, and both are compared as their text, so 12 and
            // "12" are the same room.
            string? roomNumber = root.TryGetProperty("num", out var number)
                && number.ValueKind is System.Text.Json.JsonValueKind.Number or System.Text.Json.JsonValueKind.String
                ? number.ToString() : null;
            string? description = Property(root, "desc") ?? Property(root, "description");
            // A payload with none of the known keys leaves the room unchanged.
            if (name is null && description is null && roomNumber is null) return;
            string? normalizedName = name is null ? null : Plain(name[..Math.Min(name.Length, 2_048)]).Trim();
            // The first room number seen is never a move, because there is no earlier one to
            // compare with.
            bool newRoomId = roomNumber is not null && _gmcpRoomId is not null && roomNumber != _gmcpRoomId;
            // A new name or a new number clears the description, so a payload without desc cannot
            // leave the old room's text showing.
            if ((normalizedName is not null && normalizedName != Title) || newRoomId)
                StyledDescription = Description = "";
            if (newRoomId && normalizedName is null) Title = "";
            if (normalizedName is not null) Title = normalizedName;
            if (roomNumber is not null) _gmcpRoomId = roomNumber;
            if (description is not null)
            {
                StyledDescription = description[..Math.Min(description.Length, 32_768)].Trim('\r', '\n');
                Description = Plain(StyledDescription);
            }
            // A GMCP update drops any half-captured tagged part.
            _part = '\0';
            _capture.Clear();
            HasRoom = true;
            Changed?.Invoke();
        }
        catch (System.Text.Json.JsonException) { /* MUD servers must not be able to crash the UI. */ }
    }

    /// <summary>
    /// Joins the text of every AnsiParser span, which drops the styling codes, then removes
    /// carriage returns.
    /// </summary>
    private static string Plain(string value) =>
        string.Concat(new AnsiParser().Parse(value).Select(span => span.Text)).Replace("\r", "");

    /// <summary>
    /// Only string-valued properties count, and the name match is case-sensitive; anything else
    /// gives null.
    /// </summary>
    private static string? Property(System.Text.Json.JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == System.Text.Json.JsonValueKind.String
            ? value.GetString() : null;
}
