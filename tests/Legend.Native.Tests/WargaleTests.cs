/*
 * Tests WargaleTracker, which takes GMCP module names with JSON payloads through Feed. It keeps
 * the current character, world, map, surroundings, messages and journal for one character in one
 * world. The helpers build valid payloads with parameters that change one field at a time, so each
 * case shows a single rule. Feed returns true only when it accepts a payload. Map and surroundings
 * arrive as numbered pages within a snapshot and show only once a complete page commits them.
 * Rejected payloads leave earlier state in place.
 */
using System.Text.Json;
using Legend.Native.Services;

namespace Legend.Native.Tests;

public sealed class WargaleTests
{
    static string Json(object value) => JsonSerializer.Serialize(value);

    /// <summary>
    /// Builds a Wargale.State payload for character #21. By default it describes private world #22
    /// at x 0 on the surface map.
    /// </summary>
    static string State(string world = "#22", string mode = "private", int x = 0, string location = "#23", string map = "surface", int depth = 0) => Json(new
    {
        schema = 1, game = "Wargale", character = "#21", world, mode, handle = "Rowan", title = "Rowan's private Wargale",
        biome = "eternus", region = "mystic", season = 3, running = true, x, y = 0, location, map, depth,
        conditions = new[] { "hidden", "resting" }, observers = 0, players = 0, home = "the hut by the ford", recoveryWait = 12, slowness = 30
    });

    /// <summary>
    /// Builds one Wargale.Map page. Only page 1 carries a waypoint, and features and the extra
    /// marker are added only when asked for.
    /// </summary>
    static string Page(int page, bool complete, object[] cells, bool reset = false, string snapshot = "", object[]? features = null, bool extra = false, string map = "surface")
    {
        var fields = new Dictionary<string, object> { ["schema"] = 1, ["character"] = "#21", ["world"] = "#22", ["map"] = map, ["snapshot"] = snapshot,
            ["page"] = page, ["reset"] = reset, ["complete"] = complete, ["cells"] = cells, ["pois"] = page == 1 ? new[] { new { x = 0, y = 0, name = "Arrival" } } : [] };
        if (features is not null) fields["features"] = features;
        if (extra) fields["extra"] = Array.Empty<object>();
        return Json(fields);
    }

    static object Cell(int x, int y = 0, string name = "Meadow") => new { x, y, name, biome = "meadow" };

    static object[] Cells(int first, int count) => Enumerable.Range(first, count).Select(x => Cell(x)).ToArray();

    static object Feature(int x, bool claim = false, bool shop = false) => new { x, y = 0, owned_claim = claim, owned_vehicle = false, player_shop = shop };

    /// <summary>
    /// Builds a surroundings page. Page 0 has no storage, and later pages hold one store at 25000
    /// of 100000. The x and location parameters let a test point the page at another room.
    /// </summary>
    static string Surroundings(int page, bool complete, string snapshot = "one", int quantity = 26, int x = 0, string location = "#23") => Json(new
    {
        schema = 1, character = "#21", world = "#22", x, y = 0, location, snapshot, page, complete,
        resetResources = true, resources = new[] { new { name = "clay", quantity }, new { name = "reed", quantity = 48 } },
        weather = new { precipitation = "fine silver drizzle", climate = "drizzle", temperature = "57.2 F", season = "Spring", time = "09:30", warning = "" },
        storage = page == 0 ? [] : new[] { new { id = "#70", name = "the stockpile to the east", current = 25000, max = 100000, currentDisplay = "55.116 lb", maxDisplay = "220.462 lb" } }
    });

    [Fact]
    public void A_wargale_session_stream_fills_the_tracker()
    {
        var state = new WargaleTracker();
        Assert.True(state.Feed("Wargale.State", State()));
        Assert.Equal(("#21", "#22", "private", "Rowan", "Rowan's private Wargale"), (state.Character, state.World, state.Mode, state.CharacterName, state.WorldName));
        // Tracker properties take the payload's biome as Race, region as Calling and season as
        // Day.
        Assert.Equal(("eternus", "mystic", 3, true), (state.Race, state.Calling, state.Day, state.Running));
        Assert.Equal(["hidden", "resting"], state.Conditions);
        Assert.Equal(("the hut by the ford", 12, 30), (state.Home, state.RecoveryWait, state.Slowness));

        Assert.True(state.Feed("Wargale.Surroundings", Surroundings(0, false)));
        Assert.False(state.HasSurroundings);
        Assert.True(state.Feed("Wargale.Surroundings", Surroundings(1, true)));
        Assert.Equal(("clay", 26), (state.Resources[0].Name, state.Resources[0].Quantity));
        // The storage percent comes from current over max: 25000 of 100000 gives 25.
        Assert.Equal(25, state.Storage.Single().Percent);
        // Weather Condition holds the precipitation text, and Key holds the climate.
        Assert.Equal(("fine silver drizzle", "drizzle", "57.2 F"), (state.Weather!.Condition, state.Weather.Key, state.Weather.Temperature));

        // Page 0 opens a map transaction. The cells of page 1 stay hidden until page 2 completes
        // it.
        Assert.True(state.Feed("Wargale.Map", Page(0, true, [])));
        Assert.True(state.Feed("Wargale.Map", Page(1, false, [Cell(0), new { x = 1, y = 0, name = "Ford", cartographicClimate = "coast", unexplored = true, resources = new[] { new { name = "reed", quantity = 4 } } }])));
        Assert.Empty(state.Cells);
        Assert.True(state.Feed("Wargale.Map", Page(2, true, [])));
        Assert.Equal(["Meadow", "Ford"], state.Cells.Select(c => c.Name));
        // The committed cells show Storage on the first cell, Water on the coast cell, and the
        // reed resource on the second.
        Assert.True(state.Cells[0].Storage);
        Assert.True(state.Cells[1].Water);
        Assert.Equal(4, state.Cells[1].Resources!.Single().Quantity);
        Assert.Equal("Arrival", state.Waypoints.Single().Name);

        Assert.True(state.Feed("Wargale.Comm", Json(new { schema = 1, character = "#21", world = "#22", channel = "say", sender = "Mira", text = "Mira says, \"Hello.\"" })));
        Assert.Equal(new WargaleMessage("say", "Mira", "Mira says, \"Hello.\""), state.Messages.Single());
        Assert.True(state.Feed("Wargale.Journal", Json(new
        {
            schema = 1, character = "#21", world = "#22", theme = "settlement",
            paths = new[] { new { entry = "Choose a calling", selected = true }, new { entry = "Build a home cairn", selected = false } },
            discoveries = new[] { "2,1: A sheltered place near the ford." }
        })));
        // Journal paths become Milestones as entry and selected pairs, theme becomes Focus, and
        // discoveries become Notes.
        Assert.Equal([("Choose a calling", true), ("Build a home cairn", false)], state.Milestones);
        Assert.Equal(("settlement", "2,1: A sheltered place near the ford."), (state.Focus, state.Notes.Single()));

        var changes = 0;
        state.Changed += () => changes++;
        state.Reset();
        // Reset clears state, cells, messages and surroundings, and raises Changed once.
        Assert.Equal((false, 0, 0, false, 1), (state.HasState, state.Cells.Count, state.Messages.Count, state.HasSurroundings, changes));
    }

    [Fact]
    public void The_second_state_shape_and_map_layers_fill_the_same_properties()
    {
        var state = new WargaleTracker();
        // An alternate state shape. Here place, area, stamina and resolving fill the same
        // properties as handle, title, season and running.
        Assert.True(state.Feed("Wargale.State", Json(new { schema = 1, name = "Wargale", character = "#21", world = "#22", mode = "private", x = 8, y = 9, location = "#90",
            map = "interior:#90", place = "Rowan", area = "The Green March", stamina = 3, resolving = true })));
        Assert.Equal(("Rowan", "The Green March", 3, true), (state.CharacterName, state.WorldName, state.Day, state.Running));
        // An interior key gives map name Interior at map position 0,0, while X and Y keep the
        // world coordinates 8,9.
        Assert.Equal(("interior:#90", "Interior", 0, 0, 8, 9), (state.MapKey, state.MapName, state.MapX, state.MapY, state.X, state.Y));
        // While the state names interior:#90, a surface page is refused, and so is an interior
        // page that carries a feature.
        Assert.False(state.Feed("Wargale.Map", Page(0, true, [Cell(0)], reset: true)));
        Assert.False(state.Feed("Wargale.Map", Page(0, true, [Cell(0)], reset: true, map: "interior:#90", features: [Feature(1, shop: true)])));

        // Depths of one delve share its map, and a scouted cell replaces the one at its position.
        state.Feed("Wargale.State", State(map: "delve:#80:1", depth: 1));
        Assert.True(state.Feed("Wargale.Map", Page(0, true, [Cell(0, 1, "Entry")], reset: true, map: "delve:#80:1")));
        state.Feed("Wargale.State", State(map: "delve:#80:1", depth: 2));
        // A state at depth 2 gives map position 0,2, so the delve level lands in MapY.
        Assert.Equal((0, 2), (state.MapX, state.MapY));
        Assert.True(state.Feed("Wargale.Map", Page(0, true, [Cell(0, 2, "Vault")], reset: true, map: "delve:#80:1")));
        Assert.True(state.Feed("Wargale.Map", Page(0, true, [Cell(0, 2, "Cleared vault")], reset: true, map: "delve:#80:1")));
        // The Entry cell from level 1 survives the later reset pages, and the second 0,2 cell
        // replaces the first.
        Assert.Equal(["Entry", "Cleared vault"], state.Cells.Select(c => c.Name));

        var cells = state.Cells;
        // Each malformed delve key, and a map name of no known form, is refused. The committed
        // cell list stays the same instance.
        foreach (var invalid in new[] { "delve:#80:", "delve:#80:-1", "delve:#80:+1", "delve:#80:1:2", "delve:#80: 1", "delve:#80:9223372036854775808", "delve:notid:1", "cave" })
            Assert.False(state.Feed("Wargale.State", State(map: invalid)));
        Assert.Same(cells, state.Cells);
        // A different delve number counts as another map, so the cells clear.
        Assert.True(state.Feed("Wargale.State", State(map: "delve:#80:2", depth: 1)));
        Assert.Empty(state.Cells);
    }

    [Fact]
    public void A_private_world_change_leaves_the_mode_open_until_confirmed_or_cancelled()
    {
        var state = new WargaleTracker();
        state.Feed("Wargale.State", State("#10", "shared"));
        var changes = 0;
        state.Changed += () => changes++;
        Assert.False(state.InPrivateWorld);

        // BeginPrivateChange blanks Mode and raises Changed, and CancelPrivateChange restores the
        // given mode and raises it again.
        state.BeginPrivateChange();
        Assert.Equal(("", 1), (state.Mode, changes));
        state.CancelPrivateChange("shared");
        Assert.Equal(("shared", 2), (state.Mode, changes));

        state.BeginPrivateChange();
        // After the change begins, a private State arrives before the cancel. The cancel then
        // leaves the private world in place, and Changed stays at 3.
        state.Feed("Wargale.State", State());
        state.CancelPrivateChange("shared");
        Assert.True(state.InPrivateWorld);
        Assert.Equal(3, changes);
    }

    [Fact]
    public void Bad_payloads_and_other_worlds_are_rejected_without_change()
    {
        var state = new WargaleTracker();
        // Comm is refused before any State has been accepted.
        Assert.False(state.Feed("Wargale.Comm", Json(new { schema = 1, character = "#21", world = "#22", channel = "say", sender = "Mira", text = "Before any state" })));
        Assert.True(state.Feed("Wargale.State", State()));
        // Each variant breaks one rule: not an object, missing fields, schema 2, an id without #,
        // a non-numeric id, an unknown mode, an object or out-of-range x, or a non-string
        // condition.
        foreach (var invalid in new[]
        {
            "null", "[]", "{}", "{", State().Replace("\"schema\":1", "\"schema\":2"), State().Replace("\"#21\"", "\"21\""),
            State().Replace("\"#22\"", "\"#2x\""), State().Replace("\"private\"", "\"solo\""), State().Replace("\"x\":0", "\"x\":{}"),
            State().Replace("\"x\":0", "\"x\":1000001"), State().Replace("[\"hidden\",", "[1,")
        })
            Assert.False(state.Feed("Wargale.State", invalid));
        // A wrong module name and a null payload are also refused, and none of these inputs moved
        // World, X or CharacterName.
        Assert.False(state.Feed("Char.Vitals", State("#30")));
        Assert.False(state.Feed("Wargale.State", null!));
        Assert.Equal(("#22", 0, "Rowan"), (state.World, state.X, state.CharacterName));

        // Refused below: a message for another character, a journal path without an entry, a
        // negative or textual quantity, and a non-object cell.
        Assert.False(state.Feed("Wargale.Comm", Json(new { schema = 1, character = "#31", world = "#22", channel = "whisper", sender = "Other", text = "private" })));
        Assert.False(state.Feed("Wargale.Journal", Json(new { schema = 1, character = "#21", world = "#22", paths = new[] { new { selected = true } } })));
        Assert.False(state.Feed("Wargale.Surroundings", Surroundings(0, false).Replace("\"quantity\":26", "\"quantity\":-1")));
        Assert.False(state.Feed("Wargale.Surroundings", Surroundings(0, false).Replace("\"quantity\":26", "\"quantity\":\"many\"")));
        Assert.False(state.Feed("Wargale.Map", Page(0, true, [123], reset: true)));
        Assert.Empty(state.Messages);

        // 310 messages against a cap of 300 drop the oldest ten, so the first one kept is Message
        // 10.
        for (var index = 0; index < 310; index++)
            state.Feed("Wargale.Comm", Json(new { schema = 1, character = "#21", world = "#22", channel = "say", sender = "Mira", text = "Message " + index }));
        Assert.Equal((300, "Message 10"), (state.Messages.Count, state.Messages[0].Text));
        state.Feed("Wargale.Map", Page(0, true, [Cell(0)], reset: true));
        // Moving to another world clears messages and cells.
        Assert.True(state.Feed("Wargale.State", State("#10", "shared")));
        Assert.Equal((0, 0), (state.Messages.Count, state.Cells.Count));
    }

    [Fact]
    public void Map_pages_follow_in_order_within_their_snapshot_and_cell_limits()
    {
        var state = new WargaleTracker();
        state.Feed("Wargale.State", State());
        // A later page with no open transaction is refused.
        Assert.False(state.Feed("Wargale.Map", Page(1, true, [Cell(0)])));
        Assert.True(state.Feed("Wargale.Map", Page(0, false, [], snapshot: "older")));
        // The newer snapshot's page 0 replaces the older transaction, so pages of the older
        // snapshot and skipped page numbers are refused.
        Assert.True(state.Feed("Wargale.Map", Page(0, false, [], snapshot: "newer")));
        Assert.False(state.Feed("Wargale.Map", Page(1, true, [Cell(0)], snapshot: "older")));
        Assert.False(state.Feed("Wargale.Map", Page(2, true, [Cell(0)], snapshot: "newer")));
        // 33 cells on one page are refused, while the single-cell page below is accepted.
        Assert.False(state.Feed("Wargale.Map", Page(1, true, Cells(0, 33), snapshot: "newer")));
        Assert.True(state.Feed("Wargale.Map", Page(1, true, [Cell(0)], snapshot: "newer")));
        // Once the transaction is committed, a further page is refused.
        Assert.False(state.Feed("Wargale.Map", Page(2, true, [])));

        // 256 cells fit a plain transaction; pages marked extra may bring it to 1024.
        state.Feed("Wargale.Map", Page(0, true, []));
        for (var page = 1; page <= 8; page++) Assert.True(state.Feed("Wargale.Map", Page(page, false, Cells((page - 1) * 32, 32))));
        // Eight pages of 32 fill the 256 plain cells, so one more cell without extra is refused.
        Assert.False(state.Feed("Wargale.Map", Page(9, false, Cells(256, 1))));
        for (var page = 9; page <= 32; page++) Assert.True(state.Feed("Wargale.Map", Page(page, false, Cells((page - 1) * 32, 32), extra: true)));
        // Extra pages take the total to 1024 cells, so cell 1025 is refused. The transaction stays
        // open, and the committed cells still show the earlier single cell.
        Assert.False(state.Feed("Wargale.Map", Page(33, true, Cells(1024, 1), extra: true)));
        Assert.Single(state.Cells);
        Assert.True(state.Feed("Wargale.Map", Page(33, true, [])));
        // The pages ran x upward from 0, so the last of 1024 cells has X 1023.
        Assert.Equal((1024, 1023), (state.Cells.Count, state.Cells[^1].X));
    }

    [Fact]
    public void Map_features_need_the_surface_and_claims_the_shared_world()
    {
        var state = new WargaleTracker();
        state.Feed("Wargale.State", State());
        // A claim feature is refused while the world is private, and accepted once the mode is
        // shared.
        Assert.False(state.Feed("Wargale.Map", Page(0, true, [], reset: true, features: [Feature(1, claim: true)])));
        state.Feed("Wargale.State", State(mode: "shared"));
        Assert.True(state.Feed("Wargale.Map", Page(0, false, [], reset: true, features: [Feature(1, claim: true), Feature(2, shop: true)])));
        // Refused: a feature at a position already sent, one with no flag set, a non-boolean flag,
        // an x out of range, or a duplicate within one page.
        Assert.False(state.Feed("Wargale.Map", Page(1, true, [], features: [Feature(2, shop: true)])));
        foreach (var invalid in new[] { Feature(3), new { x = 3, y = 0, owned_claim = false, owned_vehicle = false, player_shop = "yes" }, Feature(1000001, shop: true) })
            Assert.False(state.Feed("Wargale.Map", Page(1, true, [], features: [invalid])));
        Assert.False(state.Feed("Wargale.Map", Page(1, true, [], features: [Feature(3, shop: true), Feature(3, shop: true)])));
        Assert.True(state.Feed("Wargale.Map", Page(1, true, [], features: [Feature(4, shop: true)])));
        // Committed features keep their order across pages, and a later reset page with no
        // features empties them.
        Assert.Equal([1, 2, 4], state.Features.Select(f => f.X));
        Assert.True(state.Features[0].OwnedClaim);
        Assert.True(state.Feed("Wargale.Map", Page(0, true, [], reset: true)));
        Assert.Empty(state.Features);
    }

    [Fact]
    public void Surroundings_commit_the_newest_snapshot_for_the_current_room()
    {
        var state = new WargaleTracker();
        state.Feed("Wargale.State", State());
        Assert.True(state.Feed("Wargale.Surroundings", Surroundings(0, false, "older")));
        Assert.True(state.Feed("Wargale.Surroundings", Surroundings(0, false, "newer", 7)));
        // Only the newest snapshot may complete, and only for the room the tracker is in, so a
        // different x or location is refused.
        Assert.False(state.Feed("Wargale.Surroundings", Surroundings(1, true, "older")));
        Assert.False(state.Feed("Wargale.Surroundings", Surroundings(1, true, "newer", x: 1)));
        Assert.False(state.Feed("Wargale.Surroundings", Surroundings(1, true, "newer", location: "#90")));
        Assert.True(state.Feed("Wargale.Surroundings", Surroundings(1, true, "newer")));
        // The quantity 7 came from the newer page 0, which shows earlier pages feed the commit.
        Assert.Equal(7, state.Resources[0].Quantity);
        var storage = state.Storage;
        Assert.False(state.Feed("Wargale.Surroundings", Surroundings(2, true, "newer")));
        // A page after the commit is refused, and Storage stays the same list instance.
        Assert.Same(storage, state.Storage);

        Assert.True(state.Feed("Wargale.State", State(x: 1)));
        // Moving to x 1 drops surroundings, resources, storage and weather.
        Assert.Equal((false, 0, 0, (WargaleWeather?)null), (state.HasSurroundings, state.Resources.Count, state.Storage.Count, state.Weather));
    }
}
