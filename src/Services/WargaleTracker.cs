/*
 * Parses JSON payloads from five Wargale modules into one mutable view of the current character,
 * world, map, surroundings, chat and journal. Feed checks the schema and the character and world
 * ids first. A State payload then sets identity and position, and it clears the map, the
 * surroundings or the whole world when these change. The other modules are accepted only while
 * their character and world match the last State. Map and Surroundings build paged snapshots in
 * pending buffers and publish them when a page is marked complete, so a State must come first and
 * pages must arrive in order. Changed is raised only by Reset, ClearMessages and the two
 * private-mode calls, not by Feed.
 */
using System.Text.Json;

namespace Legend.Native.Services;

/// <summary>
/// One chat line stored by Comm; Speaker comes from the payload's sender field, which must be
/// present but may be empty.
/// </summary>
internal sealed record WargaleMessage(string Channel, string Speaker, string Text);

/// <summary>
/// A surface map marker; ReadFeatures requires at least one of the three flags, and OwnedClaim only
/// in shared mode.
/// </summary>
internal sealed record WargaleMapFeature(int X, int Y, bool OwnedClaim, bool OwnedVehicle, bool PlayerShop);
internal sealed class WargaleTracker
{
    /// <summary>
    /// Null until the first accepted State. HasState depends on it, and every non-State payload is
    /// rejected while it differs from the payload's character.
    /// </summary>
    public string Character { get; private set; }
    public string CharacterName { get; private set; } = "";
    public string World { get; private set; }
    public string WorldName { get; private set; } = "";
    public string Mode { get; private set; } = "";
    public string Race { get; private set; } = "";
    public string Calling { get; private set; } = "";
    public string Home { get; private set; } = "";
    public string Focus { get; private set; } = "";
    /// <summary>
    /// The map cell of the tracker. On the surface it equals X and Y; on any other map it is 0 and
    /// the reported depth.
    /// </summary>
    public int MapX { get; private set; }
    public int MapY { get; private set; }
    public string Location { get; private set; } = "";
    /// <summary>
    /// The default matches the map that State and Map assume when a payload has no map field.
    /// </summary>
    public string MapKey { get; private set; } = "surface";
    public string MapName { get; private set; } = "Overland";
    public string RoomKind { get; private set; } = "";
    public WargaleWeather Weather { get; private set; }
    /// <summary>
    /// Set only when a Surroundings snapshot completes, and cleared whenever the map, the
    /// coordinates or the location change.
    /// </summary>
    public bool HasSurroundings { get; private set; }
    public IReadOnlyList<WargaleResource> Resources { get; private set; } = System.Array.Empty<WargaleResource>();
    public IReadOnlyList<WargaleStorage> Storage { get; private set; } = System.Array.Empty<WargaleStorage>();
    public string[] Conditions { get; private set; } = System.Array.Empty<string>();
    public int Day { get; private set; }
    public int X { get; private set; }
    public int Y { get; private set; }
    public bool Running { get; private set; }
    public int RecoveryWait { get; private set; }
    public int Slowness { get; private set; }
    public IReadOnlyList<WargaleCell> Cells { get; private set; } = System.Array.Empty<WargaleCell>();
    public IReadOnlyList<WargaleWaypoint> Waypoints { get; private set; } = System.Array.Empty<WargaleWaypoint>();
    public IReadOnlyList<WargaleMapFeature> Features { get; private set; } = System.Array.Empty<WargaleMapFeature>();
    public IReadOnlyList<(string Name, bool Cleared)> Milestones { get; private set; } = System.Array.Empty<(string, bool)>();
    public string[] Notes { get; private set; } = System.Array.Empty<string>();
    /// <summary>
    /// Comm trims this list to MessageLimit, dropping the oldest entries first; adding a message
    /// does not raise Changed.
    /// </summary>
    public List<WargaleMessage> Messages { get; } = new();
    public bool HasState => Character != null;
    public event System.Action Changed;
    /// <summary>
    /// Cap on the cells buffered across all pages of one map snapshot; any page that has an extra
    /// property is checked against ExpandedMapCellLimit instead.
    /// </summary>
    private const int StandardMapCellLimit = 256;
    private const int ExpandedMapCellLimit = 1024;
    private const int MessageLimit = 300;
    /// <summary>
    /// Null outside a map transaction. Page 0 creates these buffers, and publishing or ClearMap
    /// sets them back to null, so a later page that arrives with no open transaction is rejected.
    /// </summary>
    private List<WargaleCell> _pendingCells;
    private List<WargaleWaypoint> _pendingWaypoints;
    private List<WargaleMapFeature> _pendingFeatures;
    /// <summary>
    /// Positions of features already buffered, so a later page cannot repeat a feature position
    /// from an earlier page.
    /// </summary>
    private HashSet<(int, int)> _pendingFeatureKeys;
    /// <summary>
    /// Last accepted page number; the next page must be exactly one higher.
    /// </summary>
    private int _page;
    /// <summary>
    /// Snapshot string from page 0; later pages must carry the same string, and a missing snapshot
    /// counts as empty.
    /// </summary>
    private string _mapSnapshot = "";
    /// <summary>
    /// Surroundings counterparts of the map buffers; page 0 opens them and completion or
    /// ClearSurroundings sets them back to null.
    /// </summary>
    private List<WargaleStorage> _pendingStorage;
    private IReadOnlyList<WargaleResource> _pendingResources;
    private WargaleWeather _pendingWeather;
    private string _surroundingsSnapshot = "";
    private int _surroundingsPage;
    public bool InPrivateWorld => Mode == "private";
    // The mode stays open until a Wargale.State confirms the private world.
    public void BeginPrivateChange() { Mode = ""; Changed?.Invoke(); }
    /// <summary>
    /// Restores the mode only while it is still empty; once a State has set a mode, the call does
    /// nothing.
    /// </summary>
    public void CancelPrivateChange(string previousMode) { if (Mode != "") return; Mode = previousMode; Changed?.Invoke(); }
    /// <summary>
    /// Returns true when the payload was accepted and applied. It returns false for an unknown
    /// module, a null payload, malformed JSON, a wrong schema, bad ids or an identity mismatch.
    /// </summary>
    public bool Feed(string module, string payload)
    {
        // Only these exact module names are parsed; anything else returns false before any JSON
        // work.
        if (module is not ("Wargale.State" or "Wargale.Map" or "Wargale.Surroundings" or "Wargale.Comm" or "Wargale.Journal") || payload is null) return false;
        try
        {
            using var document = JsonDocument.Parse(payload);
            var data = document.RootElement;
            // Every module must carry schema 1 and character and world ids shaped like "#42".
            if (!Number(data, "schema", out var schema) || schema != 1 || Text(data, "character") is not { } character || !Id(character) || Text(data, "world") is not { } world || !Id(world)) return false;
            if (module == "Wargale.State") return State(data, character, world);
            // Before any State, Character is null, so this rejects every other module.
            if (character != Character || world != World) return false;
            return module switch { "Wargale.Map" => Map(data), "Wargale.Surroundings" => Surroundings(data), "Wargale.Comm" => Comm(data), _ => Journal(data) };
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException) { return false; }
    }
    // The second State shape sends handle, title, season and running as place, area, stamina and resolving;
    // the first names race and calling "biome" and "region".
    private bool State(JsonElement data, string character, string world)
    {
        // Mode must be private or shared, and conditions, when present, must be a string array of
        // at most 32 items; a missing map defaults to surface and must then pass MapId.
        if (Text(data, "mode") is not { } mode || mode is not ("private" or "shared") || !Number(data, "x", out var x) || !Number(data, "y", out var y) ||
            (Text(data, "map", 64) ?? "surface") is var map && !MapId(map) || !Strings(data, "conditions", out var conditions)) return false;
        // Depth is optional and is used only for MapY off the surface.
        Number(data, "depth", out var depth);
        // Example: surface at x 10, y -4 gives the map cell (10, -4), while delve:#7 with depth 3
        // gives (0, 3) whatever x and y are.
        int mapX = map == "surface" ? x : 0, mapY = map == "surface" ? y : depth;
        var location = Text(data, "location") ?? "";
        // Both tests compare against the previous values, so they must run before the assignments
        // below. A new character or world drops the map, journal, messages and surroundings, and
        // otherwise only a map switch drops the old map.
        if (character != Character || world != World) ClearWorld();
        else if (map != MapKey) ClearMap();
        // Any move, even one that only changes the location text, discards surroundings, including
        // a snapshot still pending.
        if (map != MapKey || x != X || y != Y || mapX != MapX || mapY != MapY || location != Location) ClearSurroundings();
        Character = character; World = world; Mode = mode; X = x; Y = y; MapX = mapX; MapY = mapY; MapKey = map; Location = location; Conditions = conditions;
        // Any key that is not surface, underwater or interior is shown as Delve.
        MapName = map == "surface" ? "Overland" : map == "underwater" ? "Underwater" : map.StartsWith("interior:", StringComparison.Ordinal) ? "Interior" : "Delve";
        // Optional fields fall back to empty or 0, so a State without them clears the values from
        // an earlier State.
        CharacterName = Text(data, "handle", 80) ?? Text(data, "place", 80) ?? ""; WorldName = Text(data, "title") ?? Text(data, "area") ?? "";
        Race = Text(data, "biome", 80) ?? ""; Calling = Text(data, "region", 80) ?? "";
        Day = Number(data, "season", out var day) || Number(data, "stamina", out day) ? day : 0; Running = Flag(data, "running") || Flag(data, "resolving");
        Home = Text(data, "home") ?? ""; RecoveryWait = Number(data, "recoveryWait", out var wait) ? wait : 0; Slowness = Number(data, "slowness", out var slowness) ? slowness : 0;
        return true;
    }
    // Pages 1.. follow page 0 in order within one snapshot; a page-0 header without reset only opens the transaction.
    // Cells merge into the map by position; waypoints and features are replaced. Pages marked extra may reach the expanded limit.
    private bool Map(JsonElement data)
    {
        var snapshot = Text(data, "snapshot") ?? "";
        // A map field other than MapKey rejects the page, so a State that switches maps must
        // arrive first. More than 32 rows, waypoints or features on one page fails, and so does a
        // feature position already buffered on an earlier page.
        if (!Number(data, "page", out var page) || page < 0 || (Text(data, "map", 64) ?? "surface") != MapKey ||
            page > 0 && (_pendingCells is null || page != _page + 1 || snapshot != _mapSnapshot) ||
            !data.TryGetProperty("cells", out var rows) || rows.ValueKind != JsonValueKind.Array || rows.GetArrayLength() > 32 ||
            !ReadWaypoints(data, out var waypoints) || !ReadFeatures(data, out var features) || page > 0 && features.Any(f => _pendingFeatureKeys.Contains((f.X, f.Y)))) return false;
        var cells = new List<WargaleCell>();
        foreach (var row in rows.EnumerateArray())
        {
            // "unexplored" marks water cells.
            IReadOnlyList<WargaleResource> resources = null;
            // Each row needs x, y, a non-empty name of up to 80 characters and a biome or
            // cartographicClimate of up to 40; a resources property, when present, must parse.
            if (row.ValueKind != JsonValueKind.Object || !Number(row, "x", out var x) || !Number(row, "y", out var y) || Text(row, "name", 80) is not { Length: > 0 } name ||
                (Text(row, "biome", 40) ?? Text(row, "cartographicClimate", 40)) is not { } biome || row.TryGetProperty("resources", out var resourcesJson) && !ReadResources(resourcesJson, out resources)) return false;
            // The flag after unexplored is set only for the cell at the tracker's own map
            // position, and only once completed surroundings list storage; scouted defaults to
            // true when the field is absent.
            cells.Add(new(x, y, name, biome, Flag(row, "unexplored"), HasSurroundings && Storage.Count > 0 && x == MapX && y == MapY, resources, Flag(row, "canScout"), !row.TryGetProperty("scouted", out _) || Flag(row, "scouted")));
        }
        // The limit counts the cells buffered on earlier pages. With 200 buffered, a standard page
        // of 60 gives 260, which exceeds 256 and fails, while the same page marked extra passes
        // under 1024. Empty pages skip the check.
        if (cells.Count > 0 && (page == 0 ? 0 : _pendingCells.Count) + cells.Count > (data.TryGetProperty("extra", out _) ? ExpandedMapCellLimit : StandardMapCellLimit)) return false;
        // Page 0 always starts over and discards any unfinished transaction.
        if (page == 0) { _pendingCells = new(); _pendingWaypoints = new(); _pendingFeatures = new(); _pendingFeatureKeys = new(); _mapSnapshot = snapshot; }
        _page = page; _pendingCells.AddRange(cells); _pendingWaypoints.AddRange(waypoints); _pendingFeatures.AddRange(features); _pendingFeatureKeys.UnionWith(features.Select(f => (f.X, f.Y)));
        // A page stays pending unless it is complete. A complete page 0 without reset also only
        // opens the buffers, so publishing a single page needs both complete and reset.
        if (!Flag(data, "complete") || page == 0 && !Flag(data, "reset")) return true;
        var fresh = _pendingCells.Select(c => (c.X, c.Y)).ToHashSet();
        // Incoming positions replace old cells, and other old cells are kept. Example: old (1,1)
        // and (2,2) plus new (2,2) leaves the old (1,1) and the new (2,2).
        Cells = [.. Cells.Where(c => !fresh.Contains((c.X, c.Y))), .. _pendingCells]; Waypoints = _pendingWaypoints; Features = _pendingFeatures;
        _pendingCells = null; _pendingWaypoints = null; _pendingFeatures = null; _pendingFeatureKeys = null; _page = 0;
        return true;
    }
    private static bool ReadWaypoints(JsonElement data, out List<WargaleWaypoint> result)
    {
        // Reads waypoints or, when that is absent, pois; if neither is present the result is an
        // empty list, not an error.
        result = new(); if (!data.TryGetProperty("waypoints", out var items) && !data.TryGetProperty("pois", out items)) return true;
        if (items.ValueKind != JsonValueKind.Array || items.GetArrayLength() > 32) return false;
        foreach (var row in items.EnumerateArray())
        {
            // A row without a usable name may use kind as its label instead.
            if (row.ValueKind != JsonValueKind.Object || !Number(row, "x", out var x) || !Number(row, "y", out var y) || (Text(row, "name", 80) ?? Text(row, "kind", 80)) is not { Length: > 0 } name) return false;
            result.Add(new(x, y, name));
        }
        return true;
    }
    // Page 0 carries resources and weather for the reported room; storage may follow on later pages of the snapshot.
    private bool Surroundings(JsonElement data)
    {
        var snapshot = Text(data, "snapshot") ?? "";
        // The payload must describe the current X, Y and location exactly. A storage array is
        // required on every page, even when it is empty.
        if (!Number(data, "page", out var page) || page < 0 || !Number(data, "x", out var x) || !Number(data, "y", out var y) || x != X || y != Y || (Text(data, "location") ?? "") != Location ||
            page > 0 && (_pendingStorage is null || page != _surroundingsPage + 1 || snapshot != _surroundingsSnapshot) ||
            !data.TryGetProperty("storage", out var rows) || rows.ValueKind != JsonValueKind.Array || rows.GetArrayLength() > 32) return false;
        var storage = new List<WargaleStorage>();
        foreach (var row in rows.EnumerateArray())
        {
            // Storage ids use the same '#digits' form. Max must be positive, current may range
            // from -1 to int.MaxValue, and both display labels are required.
            if (row.ValueKind != JsonValueKind.Object || Text(row, "id") is not { } id || !Id(id) || Text(row, "name", 120) is not { Length: > 0 } name || !Amount(row, "current", out var used) ||
                !Amount(row, "max", out var capacity) || capacity <= 0 || Text(row, "currentDisplay", 40) is not { } usedLabel || Text(row, "maxDisplay", 40) is not { } capacityLabel) return false;
            storage.Add(new(id, name, used, capacity, usedLabel, capacityLabel));
        }
        IReadOnlyList<WargaleResource> resources = null; WargaleWeather weather = null;
        // Page 0 must carry resources; weather is optional, but it must be an object when present.
        if (page == 0 && (!data.TryGetProperty("resources", out var resourcesJson) || !ReadResources(resourcesJson, out resources) || !ReadWeather(data, out weather))) return false;
        if (page == 0) { _pendingStorage = new(); _pendingResources = resources; _pendingWeather = weather; _surroundingsSnapshot = snapshot; }
        _surroundingsPage = page; _pendingStorage.AddRange(storage);
        if (!Flag(data, "complete")) return true;
        // All three values are published together, and HasSurroundings then lets Map mark storage
        // on the tracker's cell.
        Resources = _pendingResources; Weather = _pendingWeather; Storage = _pendingStorage; HasSurroundings = true;
        // Updates the storage marker on an already published cell at the tracker's map position,
        // since map pages may have arrived before the surroundings completed.
        Cells = [.. Cells.Select(c => c.X == MapX && c.Y == MapY ? c with { Storage = Storage.Count > 0 } : c)];
        _pendingStorage = null; _pendingResources = null; _pendingWeather = null; _surroundingsPage = 0;
        return true;
    }
    private static bool ReadWeather(JsonElement data, out WargaleWeather weather)
    {
        // A missing weather property is accepted and leaves weather null.
        weather = null; if (!data.TryGetProperty("weather", out var weatherJson)) return true;
        if (weatherJson.ValueKind != JsonValueKind.Object) return false;
        // Missing or over-long strings become empty. The three fixed arguments are filled as 0 and
        // empty strings here, and warning allows up to 1024 characters.
        weather = new(Text(weatherJson, "precipitation") ?? "", Text(weatherJson, "climate", 40) ?? "", Text(weatherJson, "temperature", 40) ?? "", Text(weatherJson, "season", 40) ?? "", Text(weatherJson, "time", 40) ?? "", 0, "", "", Text(weatherJson, "warning", 1024) ?? "");
        return true;
    }
    private bool Comm(JsonElement data)
    {
        // Channel and text must be non-empty, while sender only has to be present.
        if (Text(data, "channel", 40) is not { Length: > 0 } channel || Text(data, "sender", 80) is not { } sender || Text(data, "text", 2000) is not { Length: > 0 } text) return false;
        Messages.Add(new(channel, sender, text));
        // Example: at 301 messages, RemoveRange(0, 1) drops the oldest and keeps the newest 300.
        if (Messages.Count > MessageLimit) Messages.RemoveRange(0, Messages.Count - MessageLimit);
        return true;
    }
    // Journal: theme is the current direction, paths the milestones, discoveries the place notes.
    private bool Journal(JsonElement data)
    {
        var milestones = new List<(string Name, bool Cleared)>();
        // Discoveries are optional and empty when absent; paths, when present, must be an array of
        // at most 32 objects.
        if (!Strings(data, "discoveries", out var notes) || data.TryGetProperty("paths", out var paths) && (paths.ValueKind != JsonValueKind.Array || paths.GetArrayLength() > 32)) return false;
        // When paths is missing it holds a default element whose kind is Undefined, so the loop is
        // skipped.
        if (paths.ValueKind == JsonValueKind.Array)
            foreach (var path in paths.EnumerateArray())
            {
                if (path.ValueKind != JsonValueKind.Object || Text(path, "entry") is not { Length: > 0 } entry) return false;
                milestones.Add((entry, Flag(path, "selected")));
            }
        // The three fields are replaced together, and a missing theme clears Focus.
        Focus = Text(data, "theme", 80) ?? ""; Milestones = milestones; Notes = notes;
        return true;
    }
    private static bool Strings(JsonElement data, string key, out string[] result)
    {
        result = Array.Empty<string>(); if (!data.TryGetProperty(key, out var items)) return true;
        // A single non-string member rejects the whole array; it is not skipped.
        if (items.ValueKind != JsonValueKind.Array || items.GetArrayLength() > 32 || items.EnumerateArray().Any(i => i.ValueKind != JsonValueKind.String)) return false;
        result = items.EnumerateArray().Select(i => i.GetString()).ToArray(); return true;
    }
    public void Reset()
    {
        // Returns to the state before any State: with Character null, HasState is false and every
        // other module is rejected until the next State arrives.
        Character = World = null; CharacterName = WorldName = Mode = Race = Calling = Home = Focus = ""; MapX = MapY = Day = X = Y = 0; Running = false; Slowness = RecoveryWait = 0; Location = ""; MapKey = "surface"; MapName = "Overland"; RoomKind = ""; Conditions = System.Array.Empty<string>(); ClearWorld(); Changed?.Invoke();
    }
    private void ClearMap()
    { Cells = Array.Empty<WargaleCell>(); Waypoints = Array.Empty<WargaleWaypoint>(); Features = Array.Empty<WargaleMapFeature>(); _pendingCells = null; _pendingWaypoints = null; _pendingFeatures = null; _pendingFeatureKeys = null; _page = 0; _mapSnapshot = ""; }
    /// <summary>
    /// Identity is left alone here; State assigns the new character and world right after calling
    /// this.
    /// </summary>
    private void ClearWorld()
    { ClearMap(); Milestones = Array.Empty<(string, bool)>(); Notes = Array.Empty<string>(); Messages.Clear(); ClearSurroundings(); }
    private void ClearSurroundings()
    { Resources = Array.Empty<WargaleResource>(); Storage = Array.Empty<WargaleStorage>(); Weather = null; HasSurroundings = false; _pendingStorage = null; _pendingResources = null; _pendingWeather = null; _surroundingsPage = 0; }
    public void ClearMessages() { Messages.Clear(); Changed?.Invoke(); }
    internal static string Text(JsonElement root, string key, int limit = 256)
    { return root.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String && value.GetString() is { Length: var l } text && l <= limit ? text : null; }
    private static bool Number(JsonElement root, string key, out int number)
    { number = 0; return root.ValueKind == JsonValueKind.Object && root.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out number) && Math.Abs((long)number) <= 1000000; }
    private static bool Flag(JsonElement root, string key)
    { return root.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.True; }
    /// <summary>
    /// Example: "#0" and "#123" pass, while "#", "12" and "#12a" fail; at most 14 digits fit under
    /// the length limit.
    /// </summary>
    private static bool Id(string value) => value is not null && value.Length > 1 && value.Length < 16 && value[0] == '#' && value.Substring(1).All(char.IsAsciiDigit);
    private static bool MapId(string value)
    { return value == "surface" || value == "underwater" || (value.StartsWith("interior:", StringComparison.Ordinal) && Id(value["interior:".Length..])) || value.StartsWith("delve:", StringComparison.Ordinal) && value["delve:".Length..].Split(':') is { Length: 1 } one && Id(one[0]) || value.StartsWith("delve:", StringComparison.Ordinal) && value["delve:".Length..].Split(':') is { Length: 2 } two && Id(two[0]) && two[1].Length > 0 && two[1].All(char.IsAsciiDigit) && long.TryParse(two[1], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var id) && id >= 0; }
    private static bool FeatureFlag(JsonElement row, string key, out bool value)
    { value = false; return row.TryGetProperty(key, out var item) && item.ValueKind is JsonValueKind.True or JsonValueKind.False && ((value = item.ValueKind == JsonValueKind.True) || true); }
    private bool ReadFeatures(JsonElement data, out List<WargaleMapFeature> result)
    {
        result = new(); if (!data.TryGetProperty("features", out var items)) return true;
        // Features are allowed only on the surface map; on other maps an empty array passes and
        // any entry fails.
        if (items.ValueKind != JsonValueKind.Array || items.GetArrayLength() > 32 || MapKey != "surface" && items.GetArrayLength() > 0) return false;
        foreach (var row in items.EnumerateArray())
        {
            // All three flags must be booleans, at least one must be true, a claim needs shared
            // mode, and a position must not repeat within the page.
            if (row.ValueKind != JsonValueKind.Object || !Number(row, "x", out var x) || !Number(row, "y", out var y) ||
                !FeatureFlag(row, "owned_claim", out var claim) || !FeatureFlag(row, "owned_vehicle", out var vehicle) || !FeatureFlag(row, "player_shop", out var shop) || (!claim && !vehicle && !shop) ||
                claim && Mode != "shared" || result.Any(f => f.X == x && f.Y == y)) return false;
            result.Add(new(x, y, claim, vehicle, shop));
        }
        return true;
    }
    private static bool ReadResources(JsonElement data, out IReadOnlyList<WargaleResource> result)
    {
        // The argument must itself be the array; more than 32 items or a repeated name fails the
        // whole list.
        result = Array.Empty<WargaleResource>(); if (data.ValueKind != JsonValueKind.Array || data.GetArrayLength() > 32) return false;
        var build = new List<WargaleResource>(); foreach (var item in data.EnumerateArray())
        { if (item.ValueKind != JsonValueKind.Object || Text(item, "name", 80) is not { Length: > 0 } name || !item.TryGetProperty("quantity", out var raw) || !raw.TryGetInt32(out var quantity) || quantity < 0 || build.Any(r => r.Name == name)) return false; build.Add(new(name, quantity)); }
        result = build; return true;
    }
    private static bool Amount(JsonElement data, string key, out double result)
    { result = 0; return data.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out result) && double.IsFinite(result) && result is >= -1 and <= int.MaxValue; }
}
