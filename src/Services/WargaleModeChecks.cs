/*
 * Runs the self-checks for Wargale mode and reports the first failure through
 * VerificationFailure.At(). Pure exercises the non-visual pieces in memory: host detection, the
 * WargaleTracker map transactions, the message cap, state validation, vitals labelling and status
 * indicators. ExpandedMap pushes one large map transaction up to its size limit. Run calls both of
 * those and WargaleFieldChecks.Run before it opens real windows: the manager's preset button, a
 * hidden SessionWindow fed Wargale packets, chat routing, the saved layout, theming, an optional
 * PNG preview and a loopback socket that receives the pause command. Its finally block closes
 * every window it opened and restores the theme that was active before.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using System.Text;
using System.Text.Json;
using Legend.Native.Models;

namespace Legend.Native.Services;

/// <summary>
/// Each check returns a bool, and within one method the steps run in order against shared objects,
/// so a later step depends on the state left by earlier ones.
/// </summary>
internal static class WargaleModeChecks
{
    /// <summary>
    /// Builds a Wargale.State payload that is valid by default. Later steps turn running off by
    /// text replacement on "\"running\":true", which works because the default serializer writes
    /// compact JSON with the property names unchanged.
    /// </summary>
    private static string State(string character = "#21", string world = "#22", string mode = "private")
        => JsonSerializer.Serialize(new
        {
            schema = 1,
            game = "Wargale",
            character,
            world,
            mode,
            handle = "Rowan",
            title = mode == "shared" ? "Shared Wargale" : "Rowan's private Wargale",
            biome = "eternus",
            region = "mystic",
            season = 3,
            running = true,
            x = 0,
            y = 0,
            location = "Your private arrival point (no home cairn set).",
            conditions = new[] { "hidden", "resting" },
            observers = 0,
            players = 0
        });

    /// <summary>
    /// Serializes anonymous objects as they are, so each packet's JSON keys are exactly the member
    /// names written at the call site.
    /// </summary>
    private static string Packet(object value) => JsonSerializer.Serialize(value);
    /// <summary>
    /// Runs without any window, so Run can call it before it builds the UI.
    /// </summary>
    internal static bool Pure()
    {
        // A map page for character #21 in world #22 with no points of interest. Unlike the header
        // from Start, it has no cleared field.
        string Page(int page, bool complete, object[] cells) =>
            Packet(new { schema = 1, character = "#21", world = "#22", page, complete, cells, pois = Array.Empty<object>() });
        // These hosts must switch on Wargale mode: upper case and a trailing dot both still match.
        // The next loop rejects a prefixed name, a longer domain that ends elsewhere and a
        // different subdomain.
        foreach (var host in new[] { "wg.rpgn.games", "WARGALE.RPGN.GAMES", "wg.rpgn.games." })
        {
            if (!new ConnectionProfile { Host = host }.UsesWargaleMode)
            {
                return false;
            }
        }

        foreach (var host in new[] { "notwg.rpgn.games", "wg.rpgn.games.evil.test", "mo.rpgn.games" })
        {
            if (new ConnectionProfile { Host = host }.UsesWargaleMode)
            {
                return false;
            }
        }

        // One tracker is shared by every step below, so their order matters.
        var state = new WargaleTracker();
        // Sends the page-0 header that opens a map transaction, with no cells and cleared set to
        // false.
        void Start() => state.Feed("Wargale.Map", Packet(new
        {
            schema = 1,
            character = "#21",
            world = "#22",
            page = 0,
            complete = true,
            cleared = false,
            cells = Array.Empty<object>(),
            pois = Array.Empty<object>()
        }));

        // The tracker must accept a state before the map pages, so it knows which character and
        // world they belong to.
        if (!state.Feed("Wargale.State", State())) return false;
        Start();
        // Page 1 is accepted while it is incomplete, but Cells stays empty until a complete page
        // arrives.
        if (!state.Feed("Wargale.Map", Page(1, false,
                new object[] { new { x = 0, y = 0, name = "Meadow", biome = "meadow", start = false } })) ||
            state.Cells.Count != 0)
        {
            return false; // incomplete pages are transaction-only
        }

        // The complete page 2 commits the one Meadow cell that page 1 carried.
        if (!state.Feed("Wargale.Map", Page(2, true, Array.Empty<object>())) || state.Cells.Count != 1) return false;

        // After a fresh header, page 2 arriving without page 1 is rejected, and the cell committed
        // before survives.
        Start();
        if (state.Feed("Wargale.Map", Page(2, true, Array.Empty<object>())) || state.Cells.Count != 1) return false;
        // A page whose cell is a bare number is rejected, and the page 2 that follows is refused
        // as well, so a bad page does not let the transaction go on.
        Start();
        if (state.Feed("Wargale.Map", Page(1, false, new object[] { 123 })) ||
            state.Feed("Wargale.Map", Page(2, true, Array.Empty<object>())))
        {
            return false;
        }

        // Cells still holds the single Meadow cell here, and ExpandedMap relies on that.
        if (!ExpandedMap(state)) return false;

        // Sends 310 messages. After this only the newest 300 remain, so the oldest one left is
        // Message 10 (310 − 300).
        for (var index = 0; index < 310; index++)
        {
            if (!state.Feed("Wargale.Comm", Packet(new
            {
                schema = 1,
                character = "#21",
                world = "#22",
                channel = "say",
                sender = "Mira",
                text = "Message " + index
            })))
            {
                return false;
            }
        }

        if (state.Messages.Count != 300 || state.Messages[0].Text != "Message 10") return false;
        // A message for another character (#31) must be refused.
        if (state.Feed("Wargale.Comm", Packet(new { schema = 1, character = "#31", world = "#22", channel = "whisper", sender = "Other", text = "private" })))
        {
            return false;
        }

        // Moving to another world in shared mode is accepted and empties both the messages and the
        // map.
        if (!state.Feed("Wargale.State", State("#21", "#10", "shared")) ||
            state.Messages.Count != 0 || state.Cells.Count != 0)
        {
            return false;
        }

        if (state.Feed("Wargale.Map", Page(0, true, Array.Empty<object>())))
        {
            return false; // an impossible page cannot start a transaction
        }

        // Switches the tracker to #31 in #32, so the rejected payloads below have a known state to
        // keep.
        state.Feed("Wargale.State", State("#31", "#32", "private"));
        if (state.Character != "#31" || state.World != "#32") return false;
        // JSON null, an array, an empty object, truncated JSON and a state whose x is an object
        // must all be rejected, and none of them may change Character or World.
        foreach (var invalid in new[]
        {
            "null",
            "[]",
            "{}",
            "{",
            "{\"schema\":1,\"character\":\"#21\",\"world\":\"#22\",\"game\":\"Wargale\",\"mode\":\"private\",\"x\":{},\"y\":0}"
        })
        {
            if (state.Feed("Wargale.State", invalid)) return false;
        }

        if (state.Character != "#31" || state.World != "#32") return false;

        // Reset must also clear HasState, not only the collections.
        state.Reset();
        if (state.HasState || state.Messages.Count != 0 || state.Cells.Count != 0)
        {
            return false;
        }

        // With game Wargale and uses_stamina false, exactly two bars must appear for each energy
        // label: health under health_label and energy under energy_label. Stamina is left out even
        // though the packet has stamina values.
        var vitals = new VitalsTracker();
        foreach (var energyLabel in new[] { "Mana", "Devotion", "Inspiration", "Focus" })
        {
            vitals.FeedGmcp("Char.Vitals", Packet(new
            {
                game = "Wargale", hp = 75, maxhp = 100,
                health_label = "Integrity", uses_stamina = false,
                stamina = 100, maxstamina = 100,
                mana = 65, maxmana = 100, energy_label = energyLabel
            }));
            if (vitals.Values.Count() != 2 ||
                vitals.Values.First().Name != "Integrity" ||
                vitals.Values.Last().Name != energyLabel)
            {
                return false;
            }
        }

        // A packet with no game or label fields falls back to three bars, and the first one is
        // named Health.
        vitals.Reset();
        vitals.FeedGmcp("Char.Vitals", """
            {"hp":50,"maxhp":100,"mana":40,"maxmana":100,"stamina":80,"maxstamina":100}
            """);
        if (vitals.Values.Count() != 3 || vitals.Values.First().Name != "Health")
        {
            return false;
        }

        // HasFlag on the combined value is true only when Hidden, Incapacitated and Performing are
        // all set.
        var indicators = new SessionIndicators(null);
        indicators.FeedGmcp("Char.Status", """
            {"conditions":["incapacitated","resting","slowed","injured","performing","hidden"]}
            """);
        if (!indicators.Statuses.HasFlag(CharacterStatus.Hidden | CharacterStatus.Incapacitated | CharacterStatus.Performing))
        {
            return false;
        }

        // A text status line of blanks must not clear Incapacitated, which came from GMCP. The
        // empty condition list that follows must clear every flag.
        indicators.FeedText("\u001CGSP" + new string(' ', 30));
        if (!indicators.Statuses.HasFlag(CharacterStatus.Incapacitated)) return false;
        indicators.FeedGmcp("Char.Status", """{"conditions":[]}""");
        if (indicators.Statuses != CharacterStatus.None) return false;
        // After Reset, this text status line must leave Dead as the only flag.
        indicators.Reset();
        indicators.FeedText("\u001CGSP" + "B".PadRight(30));
        if (indicators.Statuses != CharacterStatus.Dead) return false;
        return true;
    }

    /// <summary>
    /// Builds a transaction of 32 pages with 32 cells each, 1024 cells in all. Pages after 8 carry
    /// an unknown extra field that must be tolerated. It also checks that a transaction going past
    /// the limit never replaces the committed map.
    /// </summary>
    private static bool ExpandedMap(WargaleTracker state)
    {
        var empty = Array.Empty<object>();
        bool FeedHeader() => state.Feed("Wargale.Map", Packet(new
        {
            schema = 1,
            character = "#21",
            world = "#22",
            page = 0,
            complete = true,
            cleared = false,
            cells = empty,
            pois = empty
        }));
        // Page number n carries x values from first to first + count − 1, all on row y = 0.
        bool FeedPage(int page, int first, int count, bool extra, bool complete = false)
        {
            var cells = Enumerable.Range(first, count)
                .Select(x => new { x, y = 0, name = "Scouted ground", biome = "meadow" })
                .ToArray();
            return state.Feed("Wargale.Map", extra
                ? Packet(new { schema = 1, character = "#21", world = "#22", page, complete, extra = empty, cells, pois = empty })
                : Packet(new { schema = 1, character = "#21", world = "#22", page, complete, cells, pois = empty }));
        }

        if (!FeedHeader()) return false;
        for (var page = 1; page <= 32; page++)
        {
            // Page 1 covers x 0–31 and page 32 covers x 992–1023.
            if (!FeedPage(page, (page - 1) * 32, 32, page > 8)) return false;
        }

        // Before the final page, Cells still shows the one cell committed in Pure. The empty page
        // 33 completes the transaction.
        if (state.Cells.Count != 1 || !FeedPage(33, 0, 0, false, true)) return false;
        // The last x is 1023, from (32 − 1) × 32 + 31.
        if (state.Cells.Count != 1024 || state.Cells[^1].X != 1023) return false;
        // Keeps a reference to the committed list so the final check can prove that it was not
        // replaced.
        var previous = state.Cells;
        // A page with 33 cells is rejected, and the completing page after it is refused too.
        if (!FeedHeader() || FeedPage(1, 0, 33, true) || FeedPage(2, 0, 0, false, true)) return false;
        if (!FeedHeader()) return false;
        for (var page = 1; page <= 32; page++)
        {
            if (!FeedPage(page, (page - 1) * 32, 32, page > 8)) return false;
        }

        // A 33rd page that would add cell 1025 must be rejected, and Cells must still be the same
        // list object as before.
        return !FeedPage(33, 1024, 1, true, true) && ReferenceEquals(previous, state.Cells);
    }

    internal static async Task<bool> Run()
    {
        // The in-memory checks run first, so no window opens when they fail.
        if (!Pure() || !await WargaleFieldChecks.Run()) return VerificationFailure.At();

        // Saved here so the finally block can restore the theme that the night-mode loop changes.
        var priorSettings = ThemeService.CurrentSettings;
        var store = new AppStore();
        // This existing profile and its serialized snapshot show that the preset button only fills
        // the form: it adds no profile and leaves this one unchanged.
        var saved = new ConnectionProfile { Name = "Existing", Host = "example.test", AccentColor = "#998877" };
        store.Profiles.Add(saved);
        var snapshot = JsonSerializer.Serialize(saved);
        var manager = new MainWindow(store);
        SessionWindow? game = null;
        try
        {
            manager.Show();
            // Yields until the dispatcher is idle, so the window has loaded before its named
            // elements are looked up and clicked.
            await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
            ((Button)manager.FindName("WargalePresetButton")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            if (((TextBox)manager.FindName("HostBox")).Text != "wg.rpgn.games" ||
                ((TextBox)manager.FindName("PortBox")).Text != "7786" ||
                store.Profiles.Count != 1 ||
                JsonSerializer.Serialize(saved) != snapshot)
            {
                return VerificationFailure.At();
            }

            // The preset profile's Host and Port are later pointed at the loopback listener before
            // ConnectAsync.
            var gameProfile = WorldPresets.Wargale();
            // Renderless: this verification pass must not steal focus from the real session.
            game = new SessionWindow(gameProfile, store) { Width = 1400, Height = 940, Opacity = 0, ShowActivated = false };
            game.Show();
            await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
            game.UpdateLayout();
            // Wargale mode must be on at start-up, with the vitals panel already floating.
            if (!game.WargaleMode || !game.FloatingControls.ContainsKey("vitals")) return VerificationFailure.At();
            game.FeedWargale("Wargale.State", State());
            var wargaleMenu = (MenuItem)game.FindName("WargaleMenu");
            var maravillaMenu = (MenuItem)game.FindName("MaravillaMenu");
            var pause = (Button)game.FindName("WargalePauseButton");
            // Before any connection, the Wargale menu shows, the Maravilla menu is hidden, the
            // title ends in " (private)", and the pause button is visible but disabled.
            if (wargaleMenu.Visibility != Visibility.Visible ||
                maravillaMenu.Visibility != Visibility.Collapsed ||
                !game.Title.EndsWith(" (private)") ||
                pause.Visibility != Visibility.Visible ||
                pause.IsEnabled)
            {
                return VerificationFailure.At();
            }
            var mapMenu = (MenuItem)game.FindName("WargaleMapMenu");
            // The map entry must sit under the Wargale menu, while PbrMenuItem stays under the
            // Maravilla menu.
            if (mapMenu.Parent != wargaleMenu ||
                ((MenuItem)game.FindName("PbrMenuItem")).Parent != maravillaMenu)
            {
                return VerificationFailure.At();
            }

            var commandBox = (TextBox)game.FindName("CommandBox");
            // Typed text must survive the state updates that follow.
            commandBox.Text = "an unsent command";
            // When running is false, the pause icon shows at full opacity with this stroke colour.
            // When running is true again (304), it fades below 0.5.
            game.FeedWargale("Wargale.State", State().Replace("\"running\":true", "\"running\":false"));
            var pauseIcon = (System.Windows.Shapes.Path)game.FindName("WargalePauseIcon");
            if (((System.Windows.Media.SolidColorBrush)pauseIcon.Stroke).Color != System.Windows.Media.Color.FromRgb(111, 220, 255) ||
                pauseIcon.Opacity != 1 || commandBox.Text != "an unsent command")
            {
                return VerificationFailure.At();
            }
            game.FeedWargale("Wargale.State", State());
            if (pauseIcon.Opacity >= 0.5)
            {
                return VerificationFailure.At();
            }

            game.Vitals.FeedGmcp("Char.Vitals", """
                {"game":"Wargale","hp":84,"maxhp":100,"health_label":"Integrity","uses_stamina":false,"mana":72,"maxmana":100,"energy_label":"Devotion"}
                """);
            game.Indicators.FeedGmcp("Char.Status", """{"conditions":["resting","hidden"]}""");
            game.FeedWargale("Wargale.Map", Packet(new
            {
                schema = 1,
                character = "#21",
                world = "#22",
                page = 0,
                complete = true,
                cleared = false,
                cells = Array.Empty<object>(),
                pois = Array.Empty<object>()
            }));
            // 7 × 5 coordinates give 35, but the cap keeps 32 of them. In x-major order, x = 3
            // with y = 0, 1 and 2 is dropped. start is true only on row y = 2.
            var cells = new List<object>();
            for (var x = -3; x <= 3; x++)
            {
                for (var y = -2; y <= 2; y++)
                {
                    if (cells.Count < 32)
                    {
                        cells.Add(new { x, y, name = "The Green March", biome = x < 0 ? "woodland" : "meadow", start = y == 2 });
                    }
                }
            }

            // One complete page is enough to commit the map after the header above.
            game.FeedWargale("Wargale.Map", Packet(new
            {
                schema = 1,
                character = "#21",
                world = "#22",
                page = 1,
                complete = true,
                cells,
                pois = new[] { new { x = 0, y = 0, name = "Arrival" }, new { x = 2, y = 1, name = "Old ford" } }
            }));
            game.FeedWargale("Wargale.Journal", Packet(new
            {
                schema = 1,
                character = "#21",
                world = "#22",
                theme = "settlement",
                paths = new[] { new { entry = "Choose a calling", selected = true }, new { entry = "Build a home cairn", selected = false } },
                discoveries = new[] { "2,1: A sheltered place near the ford." }
            }));
            game.FeedWargale("Wargale.Comm", Packet(new
            {
                schema = 1,
                character = "#21",
                world = "#22",
                channel = "say",
                sender = "Rowan",
                text = "Rowan says, \"The old ford could make a good place to settle.\""
            }));
            game.ShowMap();
            game.ShowWargaleJournal();
            game.ShowWargaleConversations();
            game.ShowWargaleResources();
            game.ShowWargaleStorage();
            game.ShowWargaleWeather();
            game.ShowWargaleWorlds();
            // The resources, storage, weather and worlds views must each be registered as a
            // floating panel under these ids.
            foreach (var panelId in new[] { "wargale-resources", "wargale-storage", "wargale-weather", "wargale-worlds" })
            {
                if (!game.FloatingControls.ContainsKey(panelId)) return VerificationFailure.At();
            }

            var output = (RichTextBox)game.FindName("Output");
            // The chat menu is available even though no chat panel exists yet.
            if (((MenuItem)game.FindName("WargaleChatMenu")).Visibility != Visibility.Visible ||
                game.FloatingControls.ContainsKey("wargale-chat"))
            {
                return VerificationFailure.At();
            }

            // With no chat panel open, chat lines stay in the main output.
            game.ReceiveGameText("[Chat] Rowan: While closed.\r\n");
            if (!OutputText(output).Contains("While closed.")) return VerificationFailure.At();
            game.ShowWargaleChat();
            var chat = game.FloatingControls["wargale-chat"];
            var chatPane = (ChannelMessagePane)((ContentControl)chat.FindName("Body")).Content;
            // The chat line arrives in three fragments. It must be put back together, sent only to
            // the chat panel and not echoed in the main output, while the room line after it stays
            // in the main output. Lines from before the panel opened are not copied into it.
            game.ReceiveGameText("[Ch");
            game.ReceiveGameText("at] Rowan: ");
            game.ReceiveGameText("Only in chat.\r\nYou see a meadow.\r\n");
            if (!OutputText(chatPane.Output).Contains("[Chat] Rowan: Only in chat.") ||
                OutputText(chatPane.Output).Contains("While closed.") ||
                OutputText(output).Contains("Only in chat.") ||
                !OutputText(output).Contains("You see a meadow."))
            {
                return VerificationFailure.At();
            }

            // Ticking the display option sends chat to both places. The setting must also survive
            // an options export and import, and show up in a fresh OptionsWindow.
            chatPane.DisplayOption.IsChecked = true;
            game.ReceiveGameText("[Chat] Rowan: In both places.\r\n");
            if (!OutputText(chatPane.Output).Contains("In both places.") ||
                !OutputText(output).Contains("In both places.") ||
                !OptionsFile.Import(OptionsFile.Export(store.Settings)).WargaleChatInGame)
            {
                return VerificationFailure.At();
            }
            // Closed in finally, so an early failure return does not leave it open.
            var optionsWindow = new OptionsWindow(store);
            try
            {
                if (!((CheckBox)optionsWindow.FindName("WargaleChatInGameBox")).IsChecked.GetValueOrDefault())
                    return VerificationFailure.At();
            }
            finally
            {
                optionsWindow.Close();
            }

            // Once the panel is collapsed and captured, chat goes back to the main output only.
            chat.Visibility = Visibility.Collapsed;
            chat.Capture();
            game.ReceiveGameText("[Chat] Rowan: Back in game.\r\n");
            if (!OutputText(output).Contains("Back in game.") ||
                OutputText(chatPane.Output).Contains("Back in game."))
            {
                return VerificationFailure.At();
            }

            // The saved layout must include the journal and conversations panels, and a chat entry
            // marked not visible.
            var savedLayout = game.CaptureSavedLayout();
            if (!savedLayout.Panels.ContainsKey("wargale-journal") ||
                !savedLayout.Panels.ContainsKey("wargale-conversations"))
            {
                return VerificationFailure.At();
            }
            if (!savedLayout.Panels.TryGetValue("wargale-chat", out var savedChat) || savedChat.Visible)
                return VerificationFailure.At();
            // If validation throws, the catch below records the failure.
            SessionWindow.ValidateSavedLayout(savedLayout);
            // In both night modes, the terminal foreground must be the same brush object as the
            // TerminalText resource, and the world name must use the Wargale accent colour for
            // that mode.
            foreach (var nightMode in new[] { true, false })
            {
                ThemeService.Apply(new LegendSettings { NightMode = nightMode, TerminalTextColor = "#809090" });
                game.UpdateLayout();
                var terminalBrush = ((Control)game.FindName("Output")).Foreground;
                var worldName = (TextBlock)game.FindName("HeaderWorldName");
                if (!ReferenceEquals(terminalBrush, Application.Current.Resources["TerminalText"]) ||
                    ((SolidColorBrush)worldName.Foreground).Color != ((SolidColorBrush)WargaleAppearance.Accent(nightMode)).Color)
                {
                    return VerificationFailure.At();
                }
            }
            ThemeService.Apply(new LegendSettings { NightMode = true, Theme = "verdant" });

            ((RichTextBox)game.FindName("Output")).Document.Blocks.Add(new Paragraph(new Run(
                "[The Green March]\n\nOld stone walls fade into the green hills. Beyond the ford, a narrow track leads toward the wooded ridge.\n\nYour private Wargale · Day 3\n\nThe land is yours to explore, shape and settle.\n\nTry GUIDE for a next step, or SCOUT to add this ground to your field map.")));

            // Choose wide, multi-column placements so this remains what a tester sees on a normal display.
            var workspaceWidth = game.PanelWorkspace.ActualWidth;
            // Leaves 160 pixels at the bottom. The output and conversations panels are never
            // shorter than 200 pixels.
            var top = game.PanelWorkspace.ActualHeight - 160;
            game.FloatingControls["vitals"].SetBounds(new Rect(0, 0, 300, 115));
            game.FloatingControls["output"].SetBounds(new Rect(0, 120, workspaceWidth * 0.55, Math.Max(200, top * 0.65 - 125)));
            game.FloatingControls["map"].SetBounds(new Rect(workspaceWidth * 0.56, 0, workspaceWidth * 0.44, top * 0.52));
            game.FloatingControls["wargale-journal"].SetBounds(new Rect(workspaceWidth * 0.56, top * 0.53, workspaceWidth * 0.44, top * 0.47));
            game.FloatingControls["wargale-conversations"].SetBounds(new Rect(0, top * 0.65, workspaceWidth * 0.55, Math.Max(200, top * 0.35)));
            // Hands, roundtime and all eight exits fill the indicators for the preview image.
            game.Indicators.FeedGmcp("Char.Hands", """{"left":"oak staff","right":""}""");
            game.Indicators.FeedGmcp("Char.Roundtime", "0");
            game.Indicators.FeedGmcp("Room.Info", """{"exits":["north","northeast","east","southeast","south","southwest","west","northwest"]}""");
            game.UpdateLayout();
            await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
            // Only when this variable holds a path is SessionRoot rendered at the window's size,
            // at 96 DPI, and saved there as a PNG.
            var preview = Environment.GetEnvironmentVariable("LEGEND_WARGALE_PREVIEW");
            if (!string.IsNullOrEmpty(preview))
            {
                var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(
                    (int)game.ActualWidth, (int)game.ActualHeight, 96, 96,
                    System.Windows.Media.PixelFormats.Pbgra32);
                bitmap.Render((System.Windows.Media.Visual)game.FindName("SessionRoot"));
                var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
                using var file = File.Create(preview);
                encoder.Save(file);
            }

            // Drive the actual current pause handler through a local Wargale command socket.
            using (var listener = new TcpListener(IPAddress.Loopback, 0))
            {
                // Port 0 lets the system pick a free port, and the profile is pointed at it before
                // connecting.
                listener.Start();
                gameProfile.Host = "127.0.0.1";
                gameProfile.Port = ((IPEndPoint)listener.LocalEndpoint).Port;
                // Accepting starts before ConnectAsync so the incoming connection is not missed.
                // WaitAsync throws after three seconds, and the catch records that.
                var accepted = listener.AcceptTcpClientAsync();
                await game.ConnectAsync();
                using var peer = await accepted.WaitAsync(TimeSpan.FromSeconds(3));
                var stream = peer.GetStream();

                // Once connected, a running state enables the pause button.
                game.FeedWargale("Wargale.State", State());
                commandBox.Text = "still unsent";
                if (!pause.IsEnabled) return VerificationFailure.At();
                // The first click sends pause and disables the button. The second click must send
                // nothing, which the single-occurrence check below confirms.
                pause.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                pause.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); // disabled

                await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
                if (pause.IsEnabled || commandBox.Text != "still unsent")
                {
                    return VerificationFailure.At();
                }

                // Reads until pause\r\n appears. The deadline cancels a read that stalls, and a
                // zero-length read means the peer closed the connection.
                var received = "";
                var buffer = new byte[4096];
                using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                while (!received.Contains("pause\r\n"))
                {
                    var read = await stream.ReadAsync(buffer, deadline.Token);
                    if (read == 0) return VerificationFailure.At();
                    received += Encoding.UTF8.GetString(buffer, 0, read);
                }

                // Splitting on the command gives exactly two parts only when it occurs once.
                if (received.Split("pause\r\n").Length != 2)
                {
                    return VerificationFailure.At(); // routed exactly once
                }

                // A confirmation makes play available; a rejected packet cannot
                // enable contradictory controls.
                game.FeedWargale("Wargale.State", State().Replace("\"running\":true", "\"running\":false"));
                // A paused state enables the button again and shows the icon at full opacity.
                if (!pause.IsEnabled || pauseIcon.Opacity != 1) return VerificationFailure.At();
                // Moving to a shared world disables pause and switches the title suffix.
                game.FeedWargale("Wargale.State", State("#21", "#10", "shared"));
                if (!game.Title.EndsWith(" (shared)") || pause.IsEnabled) return VerificationFailure.At();
            }

            // The socket is closed now. Repeating the shared state must leave the map and messages
            // empty, keep the shared title and keep pause disabled.
            game.FeedWargale("Wargale.State", State("#21", "#10", "shared"));
            if (game.Wargale.Cells.Count != 0 || game.Wargale.Messages.Count != 0 ||
                !game.Title.EndsWith(" (shared)") || pause.IsEnabled)
            {
                return VerificationFailure.At();
            }

            // Resetting the tracker must remove the shared suffix without enabling pause.
            game.Wargale.Reset();
            if (game.Title.Contains("(shared)") || pause.IsEnabled)
            {
                return VerificationFailure.At();
            }

            // A window for a non-Wargale host is only built, never shown. It must hide the Wargale
            // controls and show the Maravilla menu.
            var maravillaGame = new SessionWindow(saved, store) { ShowActivated = false, Opacity = 0 };
            try
            {
                if (((Button)maravillaGame.FindName("WargalePauseButton")).Visibility != Visibility.Collapsed ||
                    ((MenuItem)maravillaGame.FindName("WargaleMenu")).Visibility != Visibility.Collapsed ||
                    ((MenuItem)maravillaGame.FindName("MaravillaMenu")).Visibility != Visibility.Visible)
                {
                    return VerificationFailure.At();
                }
            }
            finally
            {
                maravillaGame.Close();
            }

            return true;
        }
        catch (Exception exception)
        {
            // Appends the full exception to native-verification-errors.txt in the working
            // directory before the failure is reported.
            File.AppendAllText(
                Path.Combine(Environment.CurrentDirectory, "native-verification-errors.txt"),
                "Wargale checks: " + exception + "\n");

            return VerificationFailure.At();
        }
        finally
        {
            // game is null when the failure came before the session window was created.
            game?.Close();
            manager.Close();
            ThemeService.Apply(priorSettings);
        }
    }

    /// <summary>
    /// Returns the whole document as plain text, so checks can search it with Contains.
    /// </summary>
    internal static string OutputText(RichTextBox output)
        => new System.Windows.Documents.TextRange(output.Document.ContentStart, output.Document.ContentEnd).Text;
}
