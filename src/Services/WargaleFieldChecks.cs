/*
 * Self-checks for the Wargale field tracker and its WPF panes. They build JSON payloads for the
 * Wargale.State, Wargale.Surroundings and Wargale.Map channels and feed them to a WargaleTracker.
 * They then compare the tracker's properties and the panes' layout and pixels with expected
 * values. Run drives the sequence: Pure, which first runs Layers and MapFeatures, then each
 * rendering and layout check in turn, stopping at the first failure. Sample builds the shared
 * baseline tracker, and the payload builders use default arguments so each check overrides only
 * the field it probes. The asynchronous checks create WPF windows and controls, so they must run
 * on a dispatcher thread and yield to it for layout to settle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Legend.Native.Services;

internal static class WargaleFieldChecks
{
    /// <summary>
    /// Uses default System.Text.Json options, so each anonymous property name becomes the JSON key
    /// verbatim; owned_claim, for example, stays owned_claim.
    /// </summary>
    private static string Json(object value) => JsonSerializer.Serialize(value);

    /// <summary>
    /// With its defaults, this Wargale.State payload matches the character, world, x, y and
    /// location that Begin and End use. Checks vary world, mode, x or location to test which state
    /// changes the tracker must treat as a move that clears surroundings data.
    /// </summary>
    private static string State(
        string world = "#22",
        string mode = "private",
        int x = 0,
        string location = "#23") =>
        Json(new
        {
            schema = 1,
            name = "Wargale",
            character = "#21",
            world,
            mode,
            x,
            y = 0,
            location,
            place = "Rowan",
            area = "The Green March",
            stamina = 3,
            resolving = true
        });

    /// <summary>
    /// Only the first entry, clay, takes the quantity argument, so Resources[0].Quantity is where
    /// checks read back the value a snapshot carried.
    /// </summary>
    private static object[] Resources(int quantity = 26) =>
    [
        new { name = "clay", quantity },
        new { name = "reed", quantity = 48 },
        new { name = "marsh cress", quantity = 20 }
    ];

    /// <summary>
    /// Page 0 of a surroundings snapshot, with resetResources set, weather filled in and an empty
    /// storage list. The snapshot name ties it to the End page that completes it. Pure expects the
    /// tracker to accept this page alone without yet reporting HasSurroundings.
    /// </summary>
    private static string Begin(int quantity = 26, string snapshot = "one") =>
        Json(new
        {
            schema = 1,
            character = "#21",
            world = "#22",
            x = 0,
            y = 0,
            location = "#23",
            snapshot,
            page = 0,
            resetResources = true,
            omissionsCarriedForward = false,
            resources = Resources(quantity),
            weather = new
            {
                precipitation = "fine silver drizzle",
                climate = "drizzle",
                temperature = "57.2 F",
                season = "Spring",
                time = "09:30",
                cyclesRemaining = 1,
                warning = "",
                severity = "",
                trend = ""
            },
            storage = Array.Empty<object>()
        });

    /// <summary>
    /// Closing page of a surroundings snapshot, marked complete. It carries one storage entry whose
    /// current 25000 of max 100000 Pure expects to surface as Percent 25. World, location and x
    /// default to the values in State and Begin; Pure changes each one to check that a page from a
    /// different place is refused.
    /// </summary>
    private static string End(
        string snapshot = "one",
        int page = 1,
        string world = "#22",
        string location = "#23",
        int x = 0) =>
        Json(new
        {
            schema = 1,
            character = "#21",
            world,
            x,
            y = 0,
            location,
            snapshot,
            page,
            complete = true,
            storage = new[]
            {
                new
                {
                    id = "#70",
                    name = "the stockpile to the east",
                    current = 25000,
                    max = 100000,
                    currentDisplay = "55.116 lb",
                    maxDisplay = "220.462 lb"
                }
            }
        });

    /// <summary>
    /// Feed order matters. The state comes first because the surroundings and map batches that
    /// follow must agree with its character, world and position. The map arrives as a resetting
    /// page 0 with no cells, then a completing page 1.
    /// </summary>
    private static WargaleTracker Sample()
    {
        var state = new WargaleTracker();
        state.Feed("Wargale.State", State());
        state.Feed("Wargale.Surroundings", Begin());
        state.Feed("Wargale.Surroundings", End());
        state.Feed("Wargale.Map", Json(new
        {
            schema = 1,
            character = "#21",
            world = "#22",
            page = 0,
            reset = true,
            complete = false,
            cells = Array.Empty<object>(),
            waypoints = Array.Empty<object>()
        }));
        // A 7 by 4 grid: x from -3 to 3, y from -2 to 1, giving the 28 cells Pure counts. Only
        // (0,0) gets the marsh name, x < 0 is woodland, the y = 1 row is unexplored, and canScout
        // holds only for the 3 by 2 block x -1..1, y -1..0.
        var cells = new List<object>();
        for (int x = -3; x <= 3; x++)
        {
            for (int y = -2; y <= 1; y++)
            {
                cells.Add(new
                {
                    x,
                    y,
                    name = x == 0 && y == 0 ? "Flaxmere Marsh" : "The Green March",
                    cartographicClimate = x < 0 ? "woodland" : "meadow",
                    unexplored = y == 1,
                    canScout = x >= -1 && x <= 1 && y <= 0 && y >= -1,
                    resources = Resources()
                });
            }
        }
        // The completing page adds a Home waypoint and two features, a vehicle at (-2,0) and a
        // shop at (2,-1). Pure expects at least one of the resulting cells to report Storage.
        state.Feed("Wargale.Map", Json(new
        {
            schema = 1,
            character = "#21",
            world = "#22",
            page = 1,
            complete = true,
            cells,
            waypoints = new[] { new { x = 0, y = 0, kind = "Home" } },
            features = new[]
            {
                new { x = -2, y = 0, owned_claim = false, owned_vehicle = true, player_shop = false },
                new { x = 2, y = -1, owned_claim = false, owned_vehicle = false, player_shop = true }
            }
        }));
        return state;
    }

    /// <summary>
    /// Data-only checks that need no rendering. Each step feeds payloads and returns through
    /// VerificationFailure.At at the first expectation that does not hold.
    /// </summary>
    internal static bool Pure()
    {
        // Layers and MapFeatures return plain bools, so a failure inside either is reported
        // through VerificationFailure.At here rather than at the failing step.
        if (!Layers() || !MapFeatures()) return VerificationFailure.At();
        var state = new WargaleTracker();
        if (!state.Feed("Wargale.State", State())) return VerificationFailure.At();
        // A lone Begin must be accepted yet leave HasSurroundings false, so a half-received
        // snapshot is not exposed.
        if (!state.Feed("Wargale.Surroundings", Begin()) || state.HasSurroundings)
            return VerificationFailure.At();
        // The matching End completes the snapshot: three resources, one storage entry at 25
        // percent, and weather carrying Begin's temperature.
        if (!state.Feed("Wargale.Surroundings", End()) || state.Resources.Count != 3 ||
            state.Storage.Single().Percent != 25 || state.Weather?.Temperature != "57.2 F")
            return VerificationFailure.At();
        // After the snapshot is complete, an End for page 5 must be refused. Storage must stay the
        // very same list instance, which shows that a refused page leaves the data untouched.
        var retained = state.Storage;
        if (state.Feed("Wargale.Surroundings", End(page: 5)) || !ReferenceEquals(retained, state.Storage))
            return VerificationFailure.At();

        // Two snapshots open in turn. Once "newer" has begun, the End for "older" is refused and
        // the End for "newer" is applied, so Resources[0].Quantity is the 7 passed to Begin(7,
        // "newer").
        if (!state.Feed("Wargale.Surroundings", Begin(snapshot: "older")) ||
            !state.Feed("Wargale.Surroundings", Begin(7, "newer")) ||
            state.Feed("Wargale.Surroundings", End(snapshot: "older")) ||
            !state.Feed("Wargale.Surroundings", End(snapshot: "newer")) ||
            state.Resources[0].Quantity != 7)
            return VerificationFailure.At();
        // Negative quantities and non-numeric quantities must each cause the whole Begin page to
        // be refused.
        foreach (string malformed in new[]
        {
            Begin().Replace("\"quantity\":26", "\"quantity\":-1"),
            Begin().Replace("\"quantity\":26", "\"quantity\":\"many\"")
        })
            if (state.Feed("Wargale.Surroundings", malformed)) return VerificationFailure.At();
        // End pages whose world, location or x differ from the current state must be refused.
        if (state.Feed("Wargale.Surroundings", End(world: "#10")) ||
            state.Feed("Wargale.Surroundings", End(location: "#90")) ||
            state.Feed("Wargale.Surroundings", End(x: 1)))
            return VerificationFailure.At();

        // Moving to x = 1 in the same world must discard surroundings, resources, storage and
        // weather.
        state.Feed("Wargale.State", State("#22", "private", 1));
        if (state.HasSurroundings || state.Resources.Count != 0 || state.Storage.Count != 0 || state.Weather != null)
            return VerificationFailure.At();
        state = Sample();
        // The baseline sample must yield all 28 cells, at least one with Storage, each with three
        // resources.
        if (state.Cells.Count != 28 || state.Cells.All(c => !c.Storage) ||
            state.Cells.Any(c => c.Resources?.Count != 3))
            return VerificationFailure.At();
        // Switching to another world in shared mode must clear surroundings, map cells and
        // weather.
        state.Feed("Wargale.State", State("#10", "shared"));
        if (state.HasSurroundings || state.Cells.Count != 0 || state.Weather != null)
            return VerificationFailure.At();
        state = Sample();
        state.Reset();
        // && binds tighter than ||, so VerificationFailure.At is called only when the combined
        // Reset expectations fail.
        return !state.HasState && !state.HasSurroundings && state.Location is "" &&
            state.Resources.Count == 0 && state.Storage.Count == 0 || VerificationFailure.At();
    }

    /// <summary>
    /// Map layer keys. A Wargale.State carrying a map field switches the tracker to that layer, and
    /// Map batches are accepted only when their map matches the current layer. Enter and CellBatch
    /// are local functions that close over state, so every call mutates the same tracker.
    /// </summary>
    private static bool Layers()
    {
        var state = Sample();
        // Captured before any layer change so the final step can show, by reference, that
        // switching layers keeps the same Messages instance.
        var messages = state.Messages;
        _ = state.Cells;
        // Entering an interior clears cells and surroundings. MapX is expected to be 0 while X
        // follows the state's x of 8.
        if (!Enter("interior:#90") || state.Cells.Count != 0 ||
            state.HasSurroundings || state.MapX != 0 || state.X != 8)
            return false;
        // While inside interior:#90, a batch tagged surface is refused and one tagged with the
        // current key is applied.
        if (CellBatch("surface", 0, "Leaked outside") ||
            !CellBatch("interior:#90", 0, "Workshop"))
            return false;
        // The interior holds only the Workshop cell, and a surroundings Begin for the surface
        // position is refused here.
        if (state.Cells.Single().Name != "Workshop" ||
            state.Feed("Wargale.Surroundings", Begin(26, "one")))
            return false;
        // A different interior clears the cells, and batches for the previous interior become
        // stale.
        if (!Enter("interior:#91") || state.Cells.Count != 0 ||
            CellBatch("interior:#90", 0, "Old interior"))
            return false;
        if (!Enter("underwater") ||
            !CellBatch("underwater", 0, "Seabed") ||
            state.Cells.Single().Name != "Seabed")
            return false;
        // Within delve:#80, cells from depth 1 (y = 1) and depth 2 (y = 2) must coexist as two
        // cells, even though every batch sets reset.
        if (!Enter("delve:#80", 1) ||
            !CellBatch("delve:#80", 1, "Entry") || !Enter("delve:#80", 2) ||
            !CellBatch("delve:#80", 2, "Vault") || state.Cells.Count != 2)
            return false;
        // Re-sending depth 2 replaces only the y = 2 cell, so the count stays at 2.
        if (!CellBatch("delve:#80", 2, "Cleared vault") || state.Cells.Count != 2 ||
            state.Cells.Single(c => c.Y == 2).Name != "Cleared vault")
            return false;
        // A different delve id clears the cells, and a batch for the old delve is refused.
        if (!Enter("delve:#81", 1) || state.Cells.Count != 0 ||
            CellBatch("delve:#80", 3, "Other dungeon"))
            return false;
        // delve:#80:0 is a distinct key from delve:#80, so entering it clears the cells. Sending
        // the same cell with scouted false and then true flips Scouted, while CanScout stays true.
        if (!Enter("delve:#80:0", 1) || state.Cells.Count != 0 ||
            !CellBatch("delve:#80:0", 1, "Unscouted threshold", true, false) ||
            !state.Cells.Single().CanScout || state.Cells.Single().Scouted ||
            !CellBatch("delve:#80:0", 1, "Scouted threshold", true, true) ||
            !state.Cells.Single().Scouted)
            return false;
        // Moving to suffix :1 clears the cells and makes batches for :0 stale.
        if (!Enter("delve:#80:1", 1) || state.Cells.Count != 0 ||
            CellBatch("delve:#80:0", 2, "Stale chamber") ||
            !CellBatch("delve:#80:1", 1, "Renewed threshold", true, false) ||
            state.Cells.Count != 1)
            return false;
        // Each malformed key must be refused and leave MapKey and the Cells instance unchanged.
        // The cases are an empty suffix, signed suffixes, an extra segment, a word, a leading
        // space, one past long.MaxValue, and delve:notid:1.
        string liveKey = state.MapKey;
        var liveCells = state.Cells;
        foreach (string invalid in new[]
        {
            "delve:#80:", "delve:#80:-1", "delve:#80:+1", "delve:#80:1:2",
            "delve:#80:word", "delve:#80: 1", "delve:#80:9223372036854775808", "delve:notid:1"
        })
            if (Enter(invalid) || state.MapKey != liveKey ||
                !ReferenceEquals(liveCells, state.Cells))
                return false;

        // The pane reads the tracker directly, so re-sending the cell as scouted changes its
        // readout from Not fully scouted to Fully scouted.
        var pane = new WargaleMapPane(state);
        if (!pane.InspectCell(0, 1).Contains("Not fully scouted")) return false;
        if (!CellBatch("delve:#80:1", 1, "Renewed threshold", true, true) ||
            !pane.InspectCell(0, 1).Contains("Fully scouted"))
            return false;
        // Returning to the surface must keep the same Messages instance and start with no cells.
        if (!Enter("surface") || !ReferenceEquals(messages, state.Messages) ||
            state.Cells.Count != 0)
            return false;
        // Reset is expected to return the layer to "surface" with MapX 0.
        state.Reset();
        return state.MapKey == "surface" && state.MapX == 0 && !state.HasState;

        // Returns the tracker's accept result for a state at x = 8, y = 9 with the given map key
        // and depth.
        bool Enter(string map, int depth = 0) => state.Feed("Wargale.State", Json(new
        {
            schema = 1,
            name = "Wargale",
            character = "#21",
            world = "#22",
            mode = "private",
            x = 8,
            y = 9,
            location = "#90",
            map,
            place = "Test layer",
            stamina = 0,
            depth
        }));

        // A single-page batch that resets and completes at once, holding one cell at x = 0 and the
        // given y under the given map key. Scouted defaults to true.
        bool CellBatch(
            string map,
            int y,
            string name, bool canScout = false, bool scouted = true) => state.Feed(
            "Wargale.Map",
            Json(new
            {
                schema = 1,
                character = "#21",
                world = "#22",
                map,
                page = 0,
                reset = true,
                complete = true,
                cells = new[]
                {
                    new
                    {
                        x = 0,
                        y,
                        name,
                        cartographicClimate = "stone",
                        unexplored = false,
                        canScout,
                        scouted
                    }
                },
                waypoints = Array.Empty<object>()
            }));
    }

    /// <summary>
    /// Feature lists in shared mode. Features from paged map batches become visible only when the
    /// complete page arrives. An invalid or duplicate entry refuses the whole batch, and a world
    /// change clears them.
    /// </summary>
    private static bool MapFeatures()
    {
        var state = new WargaleTracker();
        state.Feed("Wargale.State", State(mode: "shared"));
        // Page 0 with four features is accepted but not yet published, so Count is 0. The empty
        // complete page 1 publishes all four, and no cells appear because the batches carry none.
        if (!Feature(0, true, false, [Entry(1, claim: true), Entry(-1, vehicle: true),
                Entry(2, shop: true), Entry(0, vehicle: true)]) ||
            state.Features.Count != 0 ||
            !Feature(1, false, true, []) || state.Features.Count != 4 ||
            state.Cells.Count != 0)
            return false;
        var pane = new WargaleMapPane(state);
        // (1,0) reads as the player's claim. (2,0) has no cell, so it reads Uncharted and shows
        // the shop, but must not list the surroundings' clay.
        if (!pane.InspectCell(1, 0).Contains("Your shared-world claim") ||
            !pane.InspectCell(2, 0).Contains("Uncharted") ||
            !pane.InspectCell(2, 0).Contains("Player shop present") ||
            pane.InspectCell(2, 0).Contains("clay"))
            return false;
        // ShowOwnedVehicle must be false for the vehicle at x = 0, the position State gives the
        // character, while the vehicle at (-1,0) is still described.
        if (!pane.InspectCell(-1, 0).Contains("Your vehicle is here") ||
            WargaleMapPane.ShowOwnedVehicle(state, state.Features.Single(f => f.X == 0)))
            return false;
        if (!WargaleMapPane.IsOwnedClaim(state, state.Features.Single(f => f.X == 1)))
            return false;
        // Each batch here must be refused without replacing Features: a string player_shop, an
        // entry with no flag set, and x = 1000001.
        var retained = state.Features;
        foreach (string feature in new[]
        {
            Json(new { x = 3, y = 0, owned_claim = false, owned_vehicle = false, player_shop = "yes" }),
            Json(new { x = 3, y = 0, owned_claim = false, owned_vehicle = false, player_shop = false }),
            Json(new { x = 1000001, y = 0, owned_claim = false, owned_vehicle = false, player_shop = true })
        })
        {
            string unsafeBatch = "{\"schema\":1,\"character\":\"#21\",\"world\":\"#22\",\"page\":0," +
                "\"reset\":true,\"complete\":true,\"cells\":[],\"waypoints\":[],\"features\":[" + feature + "]}";
            if (state.Feed("Wargale.Map", unsafeBatch) || !ReferenceEquals(retained, state.Features))
                return false;
        }
        // Two entries at the same coordinates make the whole batch invalid.
        if (Feature(0, true, true, [Entry(3, shop: true), Entry(3, shop: true)]) ||
            !ReferenceEquals(retained, state.Features))
            return false;
        // Interleaved snapshots behave as they do for surroundings. Completing "older" is refused
        // and completing "newer" publishes only the feature at x = 6.
        if (!Feature(0, true, false, [Entry(5, shop: true)], "older") ||
            !Feature(0, true, false, [Entry(6, shop: true)], "newer") ||
            Feature(1, false, true, [], "older") ||
            !Feature(1, false, true, [], "newer") || state.Features.Single().X != 6)
            return false;
        // Opens the batch that the nine pages below continue.
        if (!Feature(0, true, false, []))
            return false;
        // Pages hold at most 32 features, and page p starts at (p-1)*32. Page 9 starts at 256 and
        // holds Math.Min(32, 257-256) = 1 entry, giving 257 in all, and only page 9 is marked
        // complete.
        for (int page = 1; page <= 9; page++)
        {
            int first = (page - 1) * 32;
            var items = Enumerable.Range(first, Math.Min(32, 257 - first))
                .Select(x => Entry(x, shop: true)).ToArray();
            if (!Feature(page, false, page == 9, items))
                return false;
        }
        if (state.Features.Count != 257 || state.Cells.Count != 0)
            return false;
        // A resetting, complete batch with no features key must clear the published features.
        if (!state.Feed("Wargale.Map", Json(new
        {
            schema = 1,
            character = "#21",
            world = "#22",
            page = 0,
            reset = true,
            complete = true,
            cells = Array.Empty<object>(),
            waypoints = Array.Empty<object>()
        })) || state.Features.Count != 0)
            return false;
        // After a move to another world the features are cleared, and a batch still stamped with
        // world #22 is refused.
        if (!Feature(0, true, true, [Entry(1, claim: true)]) ||
            !state.Feed("Wargale.State", State("#10")) || state.Features.Count != 0 ||
            Feature(0, true, true, [Entry(1, shop: true)]))
            return false;
        state.Reset();
        return state.Features.Count == 0 && !state.HasState;

        // Surface-layer map batch with no cells. The snapshot argument lets the interleaving
        // checks tag separate batches.
        bool Feature(
            int page,
            bool reset,
            bool complete,
            object[] features,
            string snapshot = "features") => state.Feed("Wargale.Map", Json(new
            {
                schema = 1,
                character = "#21",
                world = "#22",
                map = "surface",
                snapshot,
                page,
                reset,
                complete,
                cells = Array.Empty<object>(),
                waypoints = Array.Empty<object>(),
                features
            }));
    }

    /// <summary>
    /// Renders the map pane in a window shown without activation. It then reads back pixels from
    /// the pane's last child to confirm that the owned claim and each terrain colour are drawn.
    /// </summary>
    private static async Task<bool> FeatureRendering()
    {
        var state = new WargaleTracker();
        state.Feed("Wargale.State", State(mode: "shared"));
        // The first batch only publishes the features. The second resets the map with the terrain
        // cells and repeats the same three features.
        state.Feed("Wargale.Map", Json(new
        {
            schema = 1,
            character = "#21",
            world = "#22",
            page = 0,
            reset = true,
            complete = true,
            cells = Array.Empty<object>(),
            waypoints = Array.Empty<object>(),
            features = new[]
            {
                new { x = 1, y = 0, owned_claim = true, owned_vehicle = false, player_shop = false },
                new { x = 2, y = 0, owned_claim = false, owned_vehicle = false, player_shop = true },
                new { x = -1, y = 0, owned_claim = false, owned_vehicle = true, player_shop = false }
            }
        }));
        // Each tuple holds x, y, cartographicClimate and the expected hex colour. The two coast
        // entries differ in y and in the last being sent as unexplored, so one climate expects two
        // colours.
        var terrainCases = new[]
        {
            (-2, -1, "desert", "#D4B777"), (-1, -1, "glacier", "#C6DFE5"),
            (0, -1, "volcanic", "#625B59"), (1, -1, "canyon", "#B2764E"),
            (2, -1, "jungle", "#365F3D"), (-2, 1, "pinewood", "#365B48"),
            (-1, 1, "highlands", "#9B956C"), (0, 1, "mountains", "#777B80"),
            (1, 1, "tundra", "#A3AA8A"), (2, 1, "savanna", "#B8AC67"),
            (-3, -1, "coast", "#C7B886"), (-3, 1, "coast", "#4B7882")
        };
        state.Feed("Wargale.Map", Json(new
        {
            schema = 1,
            character = "#21",
            world = "#22",
            page = 0,
            reset = true,
            complete = true,
            cells = terrainCases.Select((c, i) => (object)new
            {
                x = c.Item1,
                y = c.Item2,
                name = $"Terrain check {c.Item3}",
                cartographicClimate = c.Item3,
                unexplored = i == terrainCases.Length - 1
            }).ToArray(),
            waypoints = Array.Empty<object>(),
            features = new[]
            {
                new { x = 1, y = 0, owned_claim = true, owned_vehicle = false, player_shop = false },
                new { x = 2, y = 0, owned_claim = false, owned_vehicle = false, player_shop = true },
                new { x = -1, y = 0, owned_claim = false, owned_vehicle = true, player_shop = false }
            }
        }));
        var pane = new WargaleMapPane(state);
        var window = new Window
        {
            Content = pane,
            Width = 460,
            Height = 340,
            ShowActivated = false
        };
        try
        {
            window.Show();
            window.UpdateLayout();
            await Dispatcher.Yield(DispatcherPriority.Background);
            // The footer is drawn through a VisualBrush into a DrawingVisual, so it lands at the
            // bitmap origin regardless of its offset inside the window.
            var footer = (FrameworkElement)((DockPanel)pane.Content).Children[^1];
            var bitmap = new RenderTargetBitmap((int)Math.Ceiling(footer.ActualWidth),
                (int)Math.Ceiling(footer.ActualHeight), 96, 96, PixelFormats.Pbgra32);
            var visual = new DrawingVisual();
            using (DrawingContext context = visual.RenderOpen())
                context.DrawRectangle(new VisualBrush(footer), null,
                    new Rect(0, 0, footer.ActualWidth, footer.ActualHeight));
            bitmap.Render(visual);
            // Pbgra32 uses 4 bytes per pixel in B, G, R, A order. The stride is therefore width *
            // 4, and pixel (x, y) starts at byte (y * width + x) * 4.
            byte[] pixels = new byte[bitmap.PixelWidth * bitmap.PixelHeight * 4];
            bitmap.CopyPixels(pixels, bitmap.PixelWidth * 4, 0);
            // One 35-pixel step right of the footer centre samples cell (1,0), the owned claim,
            // where B, G, R must be 132, 164, 196.
            int cell = (int)(footer.ActualWidth / 2 + 35);
            int centralIndex = ((int)(footer.ActualHeight / 2) * bitmap.PixelWidth + cell) * 4;
            bool rendered = pixels[centralIndex] == 132 && pixels[centralIndex + 1] == 164 &&
                pixels[centralIndex + 2] == 196 && pane.InspectCell(2, 0).Contains("Player shop present");
            foreach (var terrain in terrainCases)
            {
                // Cells sit 35 pixels apart, and map y grows upward, so screen y subtracts. The +7
                // samples inside the cell; for (-2,-1) on a 400 by 200 footer, x = 200 - 70 + 7 =
                // 137 and y = 100 + 35 + 7 = 142.
                int x = (int)(footer.ActualWidth / 2 + terrain.Item1 * 35 + 7);
                int y = (int)(footer.ActualHeight / 2 - terrain.Item2 * 35 + 7);
                int index = (y * bitmap.PixelWidth + x) * 4;
                // Channels are compared as B, G, R to match the byte order in the Pbgra32 buffer.
                Color expected = (Color)ColorConverter.ConvertFromString(terrain.Item4);
                if (pixels[index] != expected.B || pixels[index + 1] != expected.G ||
                    pixels[index + 2] != expected.R)
                    rendered = false;
            }
            // The summary is written whether or not the check passed, and includes the raw BGRA
            // bytes at the claim sample.
            File.WriteAllText(Path.Combine(Environment.CurrentDirectory,
                "map-feature-render.json"), Json(new
                {
                    passed = rendered,
                    width = footer.ActualWidth,
                    height = footer.ActualHeight,
                    bgra = new int[] { pixels[centralIndex], pixels[centralIndex + 1],
                        pixels[centralIndex + 2], pixels[centralIndex + 3] },
                    features = state.Features.Count,
                    terrains = terrainCases.Length
                }));
            return rendered;
        }
        finally
        {
            window.Close();
        }
    }

    /// <summary>
    /// Lays out the vitals, compass and weather controls at a small size and then at double size.
    /// It checks that they scale up while the bar fill and the weather text keep their rules.
    /// </summary>
    private static async Task<bool> CompactControls()
    {
        var vitals = new VitalsControl();
        vitals.Update(
        [
            new VitalValue("Health", 50, 100), new VitalValue("Stamina", 75, 100), new VitalValue("Focus", 25, 100)
        ]);
        var compass = new CompassControl();
        compass.Update(ExitDirection.North | ExitDirection.Out, true);
        var weather = new WargaleWeatherPane();
        weather.Refresh(Sample());
        Measure(vitals, 190, 62);
        Measure(compass, 90, 42);
        Measure(weather, 155, 65);
        await Dispatcher.Yield(DispatcherPriority.Background);
        // One row Grid per vital. In the first row, child 1 is the bar and the bar's child 1 is
        // the fill, which for Health 50/100 must be half the bar width to within 1 pixel.
        var rows = ((Grid)vitals.Content).Children.OfType<Grid>().ToArray();
        var smallBar = (Grid)rows[0].Children[1];
        var smallFill = (Border)smallBar.Children[1];
        var smallBarSize = smallBar.RenderSize;
        if (rows.Length != 3 || smallBarSize.Height > 22 || smallBarSize.Height < 14 ||
            Math.Abs(smallFill.Width - smallBar.ActualWidth * .5) > 1)
            return VerificationFailure.At();
        // TransformToAncestor includes the Viewbox scaling, so these bounds are the rose's size as
        // it appears in the compass.
        var smallViewbox = (Viewbox)compass.Content;
        var smallRose = (Grid)smallViewbox.Child;
        var smallRoseBounds = smallRose.TransformToAncestor(compass)
            .TransformBounds(new Rect(smallRose.RenderSize));
        var scroll = (ScrollViewer)((Grid)weather.Content).Children[0];
        var body = (StackPanel)scroll.Content;
        var icon = (Viewbox)((DockPanel)body.Children[0]).Children[0];
        // Taken at the small size for the final check that the icon stays under 36.4.
        double smallIcon = icon.Width;
        // At double size, the bar must grow at least 1.8 times in both dimensions with the fill
        // still at half. The rose bounds must grow more than 1.9 times.
        Measure(vitals, 380, 124);
        Measure(compass, 180, 84);
        Measure(weather, 310, 130);
        await Dispatcher.Yield(DispatcherPriority.Background);
        if (smallBar.ActualWidth < smallBarSize.Width * 1.8 ||
            smallBar.ActualHeight < smallBarSize.Height * 1.8 ||
            Math.Abs(smallFill.Width - smallBar.ActualWidth * .5) > 1)
            return VerificationFailure.At();
        var largeRoseBounds = smallRose.TransformToAncestor(compass)
            .TransformBounds(new Rect(smallRose.RenderSize));
        // A warning made of twelve repeated sentences must overflow the small weather pane. No
        // text block may shrink below font size 9.8, the scroll viewer must gain scrollable
        // height, and the tooltip must carry the warning.
        var plenty = Sample();
        plenty.Feed("Wargale.Surroundings", Begin().Replace("\"warning\":\"\"",
            "\"warning\":\"" + string.Join(" ", Enumerable.Repeat("Seek shelter from the severe weather.", 12)) + "\""));
        plenty.Feed("Wargale.Surroundings", End());
        weather.Refresh(plenty);
        Measure(weather, 155, 65);
        await Dispatcher.Yield(DispatcherPriority.Background);
        if (body.Children.OfType<TextBlock>().Any(t => t.FontSize < 9.8) ||
            scroll.ScrollableHeight <= 0 || !weather.ToolTip!.ToString()!.Contains("Seek shelter"))
            return VerificationFailure.At();
        return largeRoseBounds.Width > smallRoseBounds.Width * 1.9 &&
            largeRoseBounds.Height > smallRoseBounds.Height * 1.9 && smallIcon < 36.4;
    }

    /// <summary>
    /// A long resource name and a five-digit amount are laid out at widths 180, 360 and 210. The
    /// checks want the name trimmed on one line at least 4 pixels before the amount, the amount
    /// neither clipped nor wrapped, and no horizontal scrolling.
    /// </summary>
    private static async Task<bool> ResourceLayout()
    {
        var state = Sample();
        string fullName = "Ancient blackthorn heartwood";
        state.Feed("Wargale.Surroundings", Begin().Replace("clay", fullName)
            .Replace("\"quantity\":26", "\"quantity\":12345"));
        state.Feed("Wargale.Surroundings", End());
        var pane = new WargaleResourcesPane();
        pane.Refresh(state);
        var scroll = (ScrollViewer)pane.Content;
        var table = (Grid)scroll.Content;
        // Children 2 and 3 of the table are read as the first resource's name and amount cells.
        var name = (TextBlock)table.Children[2];
        var amount = (TextBlock)table.Children[3];
        double narrowNameWidth = 0;
        foreach (double width in new[] { 180.0, 360.0, 210 })
        {
            pane.Measure(new Size(width, 110));
            pane.Arrange(new Rect(0, 0, width, 110));
            pane.UpdateLayout();
            await Dispatcher.Yield(DispatcherPriority.Background);
            double nameEnd = name.TranslatePoint(new Point(name.ActualWidth, 0), table).X;
            double amountStart = amount.TranslatePoint(new Point(0, 0), table).X;
            if (name.ActualWidth <= 0 || nameEnd > amountStart - 4 ||
                amount.ActualWidth < amount.DesiredSize.Width - .5 ||
                amount.TextWrapping != TextWrapping.NoWrap || name.ActualHeight > 20 ||
                scroll.ScrollableWidth > 0)
                return VerificationFailure.At();
            // The 180 pass runs first, so narrowNameWidth is set before the 360 pass, where the
            // name must take at least 150 of the extra 180 pixels.
            if (width == 180) narrowNameWidth = name.ActualWidth;
            else if (width == 360 && name.ActualWidth < narrowNameWidth + 150)
                return VerificationFailure.At();
            // While the name is trimmed with an ellipsis, the full text stays available as its
            // tooltip and automation name.
            if (name.ToolTip!.ToString() != fullName ||
                AutomationProperties.GetName(name) != fullName ||
                name.TextTrimming != TextTrimming.CharacterEllipsis)
                return VerificationFailure.At();
        }
        return state.Resources[0].Quantity == 12345 && name.Text == fullName;
    }

    /// <summary>
    /// With 24 long resources, switching the readout between a populated cell and an empty one must
    /// not move or resize the chart. This is checked at two pane sizes.
    /// </summary>
    private static async Task<bool> MapHoverLayout()
    {
        var state = Sample();
        var resources = Enumerable.Range(1, 24).Select(i => new
        {
            name = $"Unusually long blackthorn heartwood deposit {i}",
            quantity = 12345 + i
        }).ToArray();
        state.Feed("Wargale.Surroundings", Json(new
        {
            schema = 1,
            character = "#21",
            world = "#22",
            x = 0,
            y = 0,
            location = "#23",
            snapshot = "hover",
            page = 0,
            resetResources = true,
            omissionsCarriedForward = false,
            resources,
            weather = new
            {
                precipitation = "rain",
                climate = "rain",
                temperature = "57 F",
                season = "Spring",
                time = "09:30",
                cyclesRemaining = 1
            },
            storage = Array.Empty<object>()
        }));
        state.Feed("Wargale.Surroundings", End("hover"));
        var pane = new WargaleMapPane(state);
        // The chart is taken as the DockPanel's last child and the legend scroll viewer as the
        // child before it.
        var detail = (DockPanel)pane.Content;
        var chart = (FrameworkElement)detail.Children[^1];
        var legend = (ScrollViewer)detail.Children[^2];

        foreach (var size in new[] { (320.0, 300.0), (540.0, 380.0) })
        {
            // The baseline rectangle is measured after inspecting (99,99), which has no resources.
            pane.InspectCell(99, 99);
            Measure(pane, size.Item1, size.Item2);
            await Dispatcher.Yield(DispatcherPriority.Background);
            var baseline = new Rect(chart.TranslatePoint(new Point(), pane), chart.RenderSize);
            // Even samples inspect (0,0) and odd ones (99,99). The chart rectangle must equal the
            // baseline and be taller than 70. On (0,0) the readout must reach deposit 24 while the
            // legend scrolls.
            for (int sample = 0; sample < 4; sample++)
            {
                string text = pane.InspectCell(sample % 2 == 0 ? 0 : 99,
                    sample % 2 == 0 ? 0 : 99);
                Measure(pane, size.Item1, size.Item2);
                await Dispatcher.Yield(DispatcherPriority.Background);
                var measured = new Rect(chart.TranslatePoint(new Point(), pane), chart.RenderSize);
                if (measured != baseline || measured.Height <= 70)
                    return VerificationFailure.At();
                if (sample % 2 == 0 && (!text.Contains("deposit 24") || legend.ScrollableHeight <= 0))
                    return VerificationFailure.At();
            }
        }
        return true;
    }

    /// <summary>
    /// Runs each check in turn, stopping at the first failure. It then places all five panes in one
    /// window for the integration steps.
    /// </summary>
    internal static async Task<bool> Run()
    {
        bool passed = Pure();
        if (passed) passed = await FeatureRendering();
        if (passed) passed = await CompactControls();
        if (passed) passed = await ResourceLayout();
        if (passed) passed = await MapHoverLayout();
        if (!passed) return VerificationFailure.At();

        var state = Sample();
        var map = new WargaleMapPane(state);
        var resources = new WargaleResourcesPane();
        var storage = new WargaleStoragePane();
        var weather = new WargaleWeatherPane();
        var sent = new List<string>();
        // The callback records each requested mode and returns false, so after a click the
        // tracker's mode is expected to stay private.
        var worlds = new WargaleWorldsPane(mode =>
        {
            sent.Add(mode);
            return Task.FromResult(false);
        });
        resources.Refresh(state);
        storage.Refresh(state);
        weather.Refresh(state);
        // The second argument enables the world buttons; later calls with false must disable every
        // one of them.
        worlds.Refresh(state, true);

        // Column 0 is twice as wide as each other column and holds the map across both rows. The
        // second row is 0.7 times the height of the first.
        var grid = new Grid { Margin = new Thickness(10) };
        grid.SetResourceReference(Panel.BackgroundProperty, "Panel");
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.RowDefinitions.Add(new RowDefinition());
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(.7, GridUnitType.Star) });
        AddPane(grid, "Field map", map, 0, 0, 2);
        AddPane(grid, "Local resources", resources, 1, 0);
        AddPane(grid, "Nearby storage", storage, 2, 0);
        AddPane(grid, "Weather", weather, 1, 1);
        AddPane(grid, "Worlds", worlds, 2, 1);
        var window = new Window
        {
            Title = "Wargale field controls verification",
            Width = 1120,
            Height = 650,
            Content = grid,
            ShowActivated = false
        };
        try
        {
            window.Show();
            await Dispatcher.Yield(DispatcherPriority.Background);
            window.UpdateLayout();
            // The populated cell must list the clay amount and nearby storage, while the off-map
            // cell must not mention clay.
            string populated = map.InspectCell(0, 0);
            if (!populated.Contains("Clay: 26 units") || !populated.Contains("Accessible storage nearby") ||
                map.InspectCell(99, 99).Contains("Clay"))
                return VerificationFailure.At();
            var buttons = ((Grid)worlds.Content).Children.OfType<Button>().ToArray();
            if (buttons.Any(b => !b.IsEnabled))
                return VerificationFailure.At();
            foreach (var button in buttons)
            {
                var row = (Grid)button.Content;
                // Each button's content grid must fill the button to within 8 pixels in both
                // directions.
                if (row.ActualWidth < button.ActualWidth - 8 || row.ActualHeight < button.ActualHeight - 8)
                    return VerificationFailure.At();
            }
            // The second button must send exactly "shared". The first button must then send
            // nothing further.
            buttons[1].RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await Dispatcher.Yield(DispatcherPriority.Background);
            if (!sent.SequenceEqual(["shared"]) || state.Mode != "private")
                return VerificationFailure.At();
            buttons[0].RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            if (sent.Count != 1)
                return VerificationFailure.At();
            worlds.Refresh(state, false);
            if (buttons.Any(b => b.IsEnabled))
                return VerificationFailure.At();
            worlds.Refresh(state, true);

            // The map pane is not refreshed here, yet its readout must show the new clay amount of
            // 4, because it reads the tracker directly.
            state.Feed("Wargale.Surroundings", Begin(4));
            state.Feed("Wargale.Surroundings", End());
            resources.Refresh(state);
            storage.Refresh(state);
            weather.Refresh(state);
            if (!map.InspectCell(0, 0).Contains("Clay: 4 units"))
                return VerificationFailure.At();
            window.UpdateLayout();
            await Dispatcher.Yield(DispatcherPriority.Background);
            // When LEGEND_FIELD_PREVIEW is set, the grid is saved as a PNG to that path.
            string? preview = Environment.GetEnvironmentVariable("LEGEND_FIELD_PREVIEW");
            if (!string.IsNullOrEmpty(preview))
            {
                var bitmap = new RenderTargetBitmap((int)window.ActualWidth,
                    (int)window.ActualHeight, 96, 96, PixelFormats.Pbgra32);
                bitmap.Render(grid);
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                using var output = File.Create(preview);
                encoder.Save(output);
            }
            state.Reset();
            resources.Refresh(state);
            storage.Refresh(state);
            weather.Refresh(state);
            worlds.Refresh(state, false);
            // After Reset and a disabled refresh, every button must be disabled. As in Pure,
            // VerificationFailure.At runs only when that expectation fails.
            return !buttons.Any(b => b.IsEnabled) || VerificationFailure.At();
        }
        finally
        {
            window.Close();
        }
    }

    /// <summary>
    /// A feature entry at y = 0 whose flags default to false. MapFeatures refuses an entry with no
    /// flag set, so callers set at least one.
    /// </summary>
    internal static object Entry(
        int x,
        bool claim = false,
        bool vehicle = false,
        bool shop = false) => new
        {
            x,
            y = 0,
            owned_claim = claim,
            owned_vehicle = vehicle,
            player_shop = shop
        };

    /// <summary>
    /// Measure and Arrange at the full rectangle, followed by UpdateLayout, give the element valid
    /// ActualWidth, ActualHeight and RenderSize even outside a window.
    /// </summary>
    internal static void Measure(FrameworkElement element, double width, double height)
    {
        element.Measure(new Size(width, height));
        element.Arrange(new Rect(0, 0, width, height));
        element.UpdateLayout();
    }

    /// <summary>
    /// The header is docked to the top. The content is added last, so the DockPanel fills the
    /// remaining space with it. span sets the row span only.
    /// </summary>
    private static void AddPane(Grid grid, string title, UIElement content,
        int column, int row, int span = 1)
    {
        var panel = new DockPanel { Margin = new Thickness(5) };
        var header = WargalePaneStyle.Text(title, "Gold", 15);
        header.Margin = new Thickness(10, 5, 5, 6);
        DockPanel.SetDock(header, Dock.Top);
        panel.Children.Add(header);
        panel.Children.Add(content);
        Grid.SetColumn(panel, column);
        Grid.SetRow(panel, row);
        Grid.SetRowSpan(panel, span);
        grid.Children.Add(panel);
    }
}
