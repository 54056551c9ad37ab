/*
 * Loads a map atlas from JSON, either from a file shipped beside the application or from an HTTP
 * download, and turns it into validated areas of places and connections. Parse reads every area
 * first, checking key formats and that each area has at least one place. A second pass then checks
 * that each connection starts at a place in its own area and ends at a place in an area that
 * exists. Places are wrapped so that they enumerate in file order while lookups still go through a
 * hash map.
 */
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Legend.Native.Services;

// A passage from a place in one area to a place in the same or another area.
internal sealed record MapConnection(string From, string To, string Area, string Label);

// Locations keep the atlas order; the first one is the area's default place.
internal sealed record MapArea(string Key, string Name, IReadOnlyDictionary<string, MapLocation> Locations, IReadOnlyList<MapConnection> Connections);

// The public Maravilla atlas. Place names are the in-game room titles, written with ';' where a title has ','.
internal sealed class MaravillaAtlas
{
    /// <summary>
    /// Address that DownloadAsync fetches.
    /// </summary>
    private const string OnlineAtlas = "https://mo.rpgn.games/maps/atlas.json";
    /// <summary>
    /// One static client is shared by every download for the life of the process.
    /// </summary>
    private static readonly HttpClient Http = new();
    /// <summary>
    /// A key must start with a lowercase ASCII letter, followed by lowercase letters, digits or
    /// hyphens; \A and \z anchor the whole string, so "cave-2" passes but "Cave" or "2cave" fails.
    /// </summary>
    private static readonly Regex AreaSlug = new(@"\A[a-z][a-z0-9-]*\z", RegexOptions.CultureInvariant);
    /// <summary>
    /// Place keys follow the same rule but may also contain dots.
    /// </summary>
    private static readonly Regex PlaceSlug = new(@"\A[a-z][a-z0-9.-]*\z", RegexOptions.CultureInvariant);

    private MaravillaAtlas(string version, IReadOnlyDictionary<string, MapArea> areas)
    {
        Version = version;
        Areas = areas;
    }

    internal string Version { get; }
    internal IReadOnlyDictionary<string, MapArea> Areas { get; }

    /// <summary>
    /// Reads synchronously from the Assets folder under the base directory, and file errors pass
    /// straight to the caller.
    /// </summary>
    internal static MaravillaAtlas Bundled() => Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Assets", "maravilla-atlas.json")));

    internal static async Task<MaravillaAtlas> DownloadAsync(CancellationToken cancellationToken) =>
        Parse(await Http.GetStringAsync(OnlineAtlas, cancellationToken).ConfigureAwait(false));

    // Throws JsonException for malformed text or an invalid atlas, KeyNotFoundException for a missing
    // member, InvalidOperationException for a member of the wrong kind, ArgumentException for a duplicate key.
    internal static MaravillaAtlas Parse(string json)
    {
        // Every value is copied out as a string or double before the document is disposed.
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        var areas = new Dictionary<string, MapArea>();
        foreach (var item in root.GetProperty("areas").EnumerateArray())
        {
            var key = Slug(item, "key", AreaSlug);
            MapLocation[] places = [.. item.GetProperty("locations").EnumerateArray().Select(place =>
                new MapLocation(Slug(place, "key", PlaceSlug), Text(place, "name"), place.GetProperty("x").GetDouble(), place.GetProperty("y").GetDouble()))];
            if (places.Length == 0)
            {
                throw new JsonException($"Map area '{key}' has no places.");
            }
            MapConnection[] connections = [.. item.GetProperty("connections").EnumerateArray().Select(edge =>
                new MapConnection(Text(edge, "from"), Text(edge, "to"), Text(edge, "area"), Text(edge, "label")))];
            // Add throws ArgumentException on a duplicate area key, and building OrderedLocations
            // throws the same on a duplicate place key.
            areas.Add(key, new MapArea(key, Text(item, "name"), new OrderedLocations(places), connections));
        }
        // Runs only after all areas are stored, so a connection may lead to an area that is listed
        // later in the file.
        foreach (var area in areas.Values)
        {
            foreach (var edge in area.Connections)
            {
                // To is looked up in the area named by the connection, which may be this same
                // area.
                if (!area.Locations.ContainsKey(edge.From) || !areas.TryGetValue(edge.Area, out var target) || !target.Locations.ContainsKey(edge.To))
                {
                    throw new JsonException($"Map connection '{edge.Label}' from {area.Key}/{edge.From} to {edge.Area}/{edge.To} does not lead to a known place.");
                }
            }
        }
        return new MaravillaAtlas(Text(root, "version"), areas);
    }

    /// <summary>
    /// GetString gives null for a JSON null, which becomes this JsonException; non-string values
    /// throw InvalidOperationException instead.
    /// </summary>
    private static string Text(JsonElement element, string name) => element.GetProperty(name).GetString() ?? throw new JsonException($"Map atlas value '{name}' is empty.");

    private static string Slug(JsonElement element, string name, Regex pattern)
    {
        var value = Text(element, name);
        return pattern.IsMatch(value) ? value : throw new JsonException($"'{value}' is not a valid map {name}.");
    }

    /// <summary>
    /// Keys, Values and enumeration follow the array order, which keeps the default place first.
    /// </summary>
    private sealed class OrderedLocations(MapLocation[] places) : IReadOnlyDictionary<string, MapLocation>
    {
        /// <summary>
        /// Uses the default ordinal, case-sensitive comparer.
        /// </summary>
        private readonly Dictionary<string, MapLocation> _byKey = places.ToDictionary(place => place.Key);
        public MapLocation this[string key] => _byKey[key];
        public IEnumerable<string> Keys => places.Select(place => place.Key);
        public IEnumerable<MapLocation> Values => places;
        public int Count => places.Length;
        public bool ContainsKey(string key) => _byKey.ContainsKey(key);
        public bool TryGetValue(string key, [MaybeNullWhen(false)] out MapLocation value) => _byKey.TryGetValue(key, out value);
        public IEnumerator<KeyValuePair<string, MapLocation>> GetEnumerator() => places.Select(place => KeyValuePair.Create(place.Key, place)).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
