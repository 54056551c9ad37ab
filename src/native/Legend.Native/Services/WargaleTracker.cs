using System.Text.Json;

namespace Legend.Native.Services;

internal sealed record WargaleMessage(string Channel, string Speaker, string Text);

internal sealed record WargaleMapFeature(int X, int Y, bool OwnedClaim, bool OwnedVehicle, bool PlayerShop);
internal sealed class WargaleTracker
{
    public string Character { get; private set; }
    public string CharacterName { get; private set; } = "";
    public string World { get; private set; }
    public string WorldName { get; private set; } = "";
    public string Mode { get; private set; } = "";
    public string Race { get; private set; } = "";
    public string Calling { get; private set; } = "";
    public string Home { get; private set; } = "";
    public string Focus { get; private set; } = "";
    public int MapX { get; private set; }
    public int MapY { get; private set; }
    public string Location { get; private set; } = "";
    public string MapKey { get; private set; } = "surface";
    public string MapName { get; private set; } = "Overland";
    public string RoomKind { get; private set; } = "";
    public WargaleWeather Weather { get; private set; }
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
    public List<WargaleMessage> Messages { get; } = new();
    public bool HasState => Character != null;
    public event System.Action Changed;
    private const int StandardMapCellLimit = 256;
    private const int ExpandedMapCellLimit = 1024;
    private List<WargaleCell> _pendingCells;
    private List<WargaleWaypoint> _pendingMarks;
    private List<WargaleMapFeature> _pendingFeatures;
    private HashSet<(int, int)> _pendingFeatureKeys;
    private int _page;
    private string _mapSnapshot = "";
    private List<WargaleStorage> _pendingStorage;
    private IReadOnlyList<WargaleResource> _pendingResources;
    private WargaleWeather _pendingWeather;
    private string _surroundingsSnapshot = "";
    private int _surroundingsPage;
    public void Reset()
    {
        Character = World = null; CharacterName = WorldName = Mode = Race = Calling = Home = Focus = ""; MapX = MapY = Day = X = Y = 0; Running = false; Slowness = RecoveryWait = 0; Location = ""; MapKey = "surface"; MapName = "Overland"; RoomKind = ""; Conditions = System.Array.Empty<string>(); ClearWorld(); Changed?.Invoke();
    }
    private void ClearMap()
    { Cells = Array.Empty<WargaleCell>(); Waypoints = Array.Empty<WargaleWaypoint>(); Features = Array.Empty<WargaleMapFeature>(); _pendingCells = null; _pendingMarks = null; _pendingFeatures = null; _pendingFeatureKeys = null; _page = 0; _mapSnapshot = ""; }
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
    private static bool Id(string value) => value is not null && value.Length > 1 && value.Length < 16 && value[0] == '#' && value.Substring(1).All(char.IsAsciiDigit);
    private static bool MapId(string value)
    { return value == "surface" || value == "underwater" || (value.StartsWith("interior:", StringComparison.Ordinal) && Id(value["interior:".Length..])) || value.StartsWith("delve:", StringComparison.Ordinal) && value["delve:".Length..].Split(':') is { Length: 1 } one && Id(one[0]) || value.StartsWith("delve:", StringComparison.Ordinal) && value["delve:".Length..].Split(':') is { Length: 2 } two && Id(two[0]) && two[1].Length > 0 && two[1].All(char.IsAsciiDigit) && long.TryParse(two[1], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var id) && id >= 0; }
    private static bool FeatureFlag(JsonElement row, string key, out bool value)
    { value = false; return row.TryGetProperty(key, out var item) && item.ValueKind is JsonValueKind.True or JsonValueKind.False && ((value = item.ValueKind == JsonValueKind.True) || true); }
    private bool ReadFeatures(JsonElement data, out List<WargaleMapFeature> result)
    {
        result = new(); if (!data.TryGetProperty("features", out var items)) return true;
        if (items.ValueKind != JsonValueKind.Array || items.GetArrayLength() > 32 || MapKey != "surface" && items.GetArrayLength() > 0) return false;
        foreach (var row in items.EnumerateArray())
        {
            if (row.ValueKind != JsonValueKind.Object || !Number(row, "x", out var x) || !Number(row, "y", out var y) ||
                !FeatureFlag(row, "owned_claim", out var claim) || !FeatureFlag(row, "owned_vehicle", out var vehicle) || !FeatureFlag(row, "player_shop", out var shop) || (!claim && !vehicle && !shop) ||
                claim && Mode != "shared" || result.Any(f => f.X == x && f.Y == y)) return false;
            result.Add(new(x, y, claim, vehicle, shop));
        }
        return true;
    }
    private static bool Deposits(JsonElement data, out IReadOnlyList<WargaleResource> result)
    {
        result = Array.Empty<WargaleResource>(); if (data.ValueKind != JsonValueKind.Array || data.GetArrayLength() > 32) return false;
        var build = new List<WargaleResource>(); foreach (var item in data.EnumerateArray())
        { if (item.ValueKind != JsonValueKind.Object || Text(item, "name", 80) is not { Length: > 0 } name || !item.TryGetProperty("quantity", out var raw) || !raw.TryGetInt32(out var quantity) || quantity < 0 || build.Any(r => r.Name == name)) return false; build.Add(new(name, quantity)); }
        result = build; return true;
    }
    private static bool Amount(JsonElement data, string key, out double result)
    { result = 0; return data.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out result) && double.IsFinite(result) && result is >= -1 and <= int.MaxValue; }
}
