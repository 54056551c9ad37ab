/*
 * Exercises the session indicators and the floating panel workspace end to end, reporting the
 * first failed expectation through VerificationFailure.At and otherwise returning true. Run first
 * drives a SessionIndicators instance with a controllable clock through plain text, tag markup,
 * wizard-style control sequences and GMCP payloads, then chains the other check classes and
 * finally CheckWorkspace. CheckWorkspace opens a hidden SessionWindow over a seeded AppStore and
 * moves, resizes, closes, restores, themes and renders its panels. It then closes the window,
 * reopens it on the same store and compares the saved bounds. Render writes PNG previews, and
 * WizardHand builds the fixed-width hand sequences that FullHandChecks and WizardHandChecks split
 * at every offset.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Documents;
using Legend.Native.Models;
namespace Legend.Native.Services;

internal static class FloatingControlChecks
{
    /// <summary>
    /// Each step builds on the indicator state left by the step before, so the feeds and clock
    /// moves must stay in this order.
    /// </summary>
    public static bool Run()
    {
        // The lambda captures this local, so raising now advances the indicators' clock without
        // waiting.
        double now = 10.0;
        var indicators = new SessionIndicators(() => now);
        // The roundtime line arrives in two pieces, and the second is wrapped in ANSI colour
        // codes, so matching must survive both the split and the escapes.
        indicators.FeedText("Rou");
        indicators.FeedText("\x1b[31mndtime: 5 seconds.\x1b[0m\n");
        if (indicators.Remaining != 5.0 || !indicators.HasRoundtime) return VerificationFailure.At();
        // At 12 seconds against a 5-second roundtime read at 10, the expected remainder is 5 - 2 =
        // 3.
        now += 2.0;
        indicators.FeedText("Some unrelated output.\n");
        if (indicators.Remaining != 3.0) return VerificationFailure.At();
        // The clock is now at 16, past the end at 15, and Remaining is expected to read 0 rather
        // than -1.
        now += 4.0;
        if (indicators.Remaining != 0.0) return VerificationFailure.At();
        // An unclosed left tag must not publish a partial hand. The name appears only once the
        // closing tag arrives, with &amp; decoded and "Empty" mapped to an empty string.
        indicators.FeedText("<left exist='42'>a long silver ");
        if (indicators.LeftHand != null) return VerificationFailure.At();
        indicators.FeedText("sword &amp; scabbard</left><right>Empty</right>");
        if (indicators.LeftHand != "a long silver sword & scabbard" || indicators.RightHand != "") return VerificationFailure.At();
        // Server times are used here: a prompt at 1000 and a roundtime ending at 1008 give 8,
        // whatever the local clock reads.
        indicators.FeedText("<prompt time='1000'>&gt;</prompt><roundTime value='1008'/>");
        if (indicators.Remaining != 8.0) return VerificationFailure.At();
        if (!FullHandChecks() || !WizardHandChecks() || !WizardDisplayChecks.Run() || !StatusProtocolChecks.Run() || !WizardVitalsFilterChecks.Run() || !WizardRoomSpacingChecks.Run() || !ControlSnapChecks.Run() || !CommandFocusChecks.Run()) return VerificationFailure.At();
        // A null right hand in GMCP becomes an empty string, and a fractional Char.Vitals
        // roundtime of 3.5 is taken as it is.
        indicators.FeedGmcp("Char.Hands", "{\"left\":{\"name\":\"a dagger\"},\"right\":null}");
        indicators.FeedGmcp("Char.Vitals", "{\"roundtime\":3.5}");
        if (indicators.LeftHand != "a dagger" || indicators.RightHand != "" || indicators.Remaining != 3.5) return VerificationFailure.At();
        // Malformed JSON must be absorbed without an exception, since the method continues
        // straight on to the next step.
        indicators.FeedGmcp("Char.Hands", "{broken");
        // Seventy sword-and-variation-selector pairs make a long multi-code-unit string that
        // HandDisplay is expected to return unchanged.
        var longSymbol = string.Concat(Enumerable.Repeat("🗡\uFE0F", 70));
        if (SessionIndicators.HandDisplay(longSymbol) != longSymbol) return VerificationFailure.At();
        // Reset clears the roundtime and returns the hands to null, which is the "not yet known"
        // state, not the empty string.
        indicators.Reset();
        if (indicators.HasRoundtime || indicators.Remaining != 0.0 || indicators.LeftHand != null) return VerificationFailure.At();
        return CheckWorkspace() && ControlPositionChecks.Run();
    }

    /// <summary>
    /// Builds one session window, checks its panels through a long chain of steps, saves panel
    /// bounds into the store, closes it, then reopens a second window to confirm those bounds
    /// persist. Themes are restored in the finally block even when a check returns early.
    /// </summary>
    private static bool CheckWorkspace()
    {
        var store = new AppStore();
        var profile = new ConnectionProfile { Name = "Workspace verification" };
        // Layouts are seeded under the profile-id ":floating:" kind keys. The checks below expect
        // roundtime to keep its position but take the default size, hands to fall back entirely to
        // defaults, and the left entry to stay untouched.
        store.WindowLayouts[$"{profile.Id}:floating:roundtime"] = new WindowLayout { LayoutVersion = 2, Left = 40, Top = 45, Width = 400, Height = 56 };
        store.WindowLayouts[$"{profile.Id}:floating:hands"] = new WindowLayout { LayoutVersion = 3, Left = 446, Top = 45, Width = 1400, Height = 56 };
        store.WindowLayouts[$"{profile.Id}:floating:left"] = new WindowLayout { LayoutVersion = 2, Left = 200, Top = 60, Width = 300, Height = 92 };
        // The left layout is serialized before the window opens so it can be compared byte for
        // byte afterwards.
        var leftJson = System.Text.Json.JsonSerializer.Serialize(store.WindowLayouts[$"{profile.Id}:floating:left"]);
        // The current theme settings are captured here so the finally block can put them back
        // after the theme loop.
        var previousSettings = ThemeService.CurrentSettings;
        // The window is shown without activation and at zero opacity, so layout runs but nothing
        // flashes on screen.
        var game = new SessionWindow(profile, store) { ShowActivated = false, Opacity = 0 };
        game.Show();
        game.UpdateLayout();
        // The panel list is taken once and reused after the window closes, to check that the same
        // objects were detached.
        var panels = game.FloatingControls.Values.ToList();
        Rect expectedOutput = default, expectedRoundtime = default, expectedHands = default, expectedCompass = default, expectedStatusList = default;
        try
        {
            // Exactly six panels are expected, each hosted inside the game window, and no title
            // carries the profile name.
            if (panels.Count != 6 || panels.Any(panel => Window.GetWindow(panel) != game || panel.Title.Contains(profile.Name))) return VerificationFailure.At();
            if (game.FloatingControls.ContainsKey("left") || game.FloatingControls.ContainsKey("right") || game.FloatingControls["hands"].Title != "Hands") return VerificationFailure.At();
            var roundtimeBounds = game.FloatingControls["roundtime"].Bounds;
            if (roundtimeBounds != new Rect(40, 45, 128, 36)) return VerificationFailure.At();
            var defaultHands = game.FloatingControls["hands"].Bounds;
            // The stored hands layout is ignored, giving a default card to the right of roundtime:
            // x = 174, which is 40 + 128 plus a 6-pixel gap.
            if (defaultHands != new Rect(174, 45, SessionWindow.DefaultHandsWidth, 36)) return VerificationFailure.At();
            if (System.Text.Json.JsonSerializer.Serialize(store.WindowLayouts[$"{profile.Id}:floating:left"]) != leftJson) return VerificationFailure.At();
            var workspace = game.PanelWorkspace;
            var output = game.FloatingControls["output"];
            var command = game.FloatingControls["command"];
            // The named Output and CommandBox controls must sit inside their floating panels, not
            // elsewhere in the window.
            if (!output.IsAncestorOf((DependencyObject)game.FindName("Output"))
                || !command.IsAncestorOf((DependencyObject)game.FindName("CommandBox"))) return VerificationFailure.At();
            // Commands cannot be closed and show no title bar.
            if (command.CanClose || ((FrameworkElement)command.FindName("HeaderFrame")).Visibility != Visibility.Collapsed) return VerificationFailure.At();
            // The command panel offers no Close item, and calling Close leaves it visible.
            if (command.ContextMenu.Items.OfType<MenuItem>().Any(item => item.Header.ToString()!.StartsWith("Close"))) return VerificationFailure.At();
            command.Close();
            if (!command.IsVisible) return VerificationFailure.At();
            var commandMenu = ((TextBox)game.FindName("CommandBox")).ContextMenu;
            // The command text box's own context menu carries the reset item, so it is reachable
            // from inside the editor too.
            if (!commandMenu.Items.OfType<MenuItem>().Any(item => item.Header.ToString() == "Reset size and position")
                || commandMenu.Items.OfType<MenuItem>().Any(item => item.Header.ToString()!.StartsWith("Close"))) return VerificationFailure.At();
            // Each panel is moved and resized, then reset from its menu. It must land on
            // DefaultControlBounds while every other panel keeps the bounds recorded just before.
            foreach (var panel in panels)
            {
                var others = panels.Where(other => other != panel).ToDictionary(other => other.Kind, other => other.Bounds);
                panel.MoveBy(27, 13);
                panel.ResizeBy("bottom-right", -19, 12);
                panel.ContextMenu.Items.OfType<MenuItem>().Single(item => item.Header.ToString() == "Reset size and position")
                    .RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
                if (panel.Bounds != game.DefaultControlBounds(panel.Kind) || others.Any(pair => game.FloatingControls[pair.Key].Bounds != pair.Value)) return VerificationFailure.At();
            }
            game.UpdateLayout();
            // A normal hand display stays on one row within its default width.
            if (game.FloatingControls["hands"].Height != 36 || game.FloatingControls["hands"].Width > SessionWindow.DefaultHandsWidth || game.FloatingControls["roundtime"].Width > 128) return VerificationFailure.At();
            // The compact cards put their header on the left and let the body fill the height,
            // allowing up to 9 pixels for chrome.
            foreach (var panel in new[] { game.FloatingControls["hands"], game.FloatingControls["roundtime"] })
            {
                var header = (FrameworkElement)panel.FindName("HeaderFrame");
                var body = (FrameworkElement)panel.FindName("Body");
                if (DockPanel.GetDock(header) != Dock.Left || body.ActualHeight < panel.ActualHeight - 9) return VerificationFailure.At();
            }
            // Panels use the window's interior above the session bar and are clipped at its top edge.
            var statusBar = (FrameworkElement)game.FindName("SessionStatusBar");
            var sessionRoot = (FrameworkElement)game.FindName("SessionRoot");
            // The status bar's top edge, in SessionRoot coordinates, is the lowest point the
            // workspace may reach, with a 0.1 tolerance.
            var allowedBottom = statusBar.TranslatePoint(new Point(0, 0), sessionRoot).Y;
            if (!workspace.ClipToBounds || workspace.TranslatePoint(new Point(0, workspace.ActualHeight), sessionRoot).Y > allowedBottom + 0.1) return VerificationFailure.At();
            var expected = new Rect(game.Left, game.Top, game.Width, game.Height);
            // Output spans the workspace and may overlap control cards.
            output.SetBounds(new Rect(25, 20, workspace.ActualWidth - 120, workspace.ActualHeight - 180));
            var outputBounds = output.Bounds;
            output.MoveBy(15, 12);
            output.ResizeBy("bottom-right", -25, -15);
            // Moving and resizing a panel must change only that panel; the host window's rectangle
            // is compared with the copy taken before.
            if (output.Bounds.X != outputBounds.X + 15
                || output.Bounds.Width != outputBounds.Width - 25
                || new Rect(game.Left, game.Top, game.Width, game.Height) != expected) return VerificationFailure.At();
            // Moves and resizes of 100000 in each direction must be clamped inside the workspace.
            // Each panel is then restored so later checks start from the same layout.
            foreach (var panel in panels)
            {
                var firstBounds = panel.Bounds;
                panel.MoveBy(100000, 100000);
                if (!Within(panel, workspace)) return VerificationFailure.At();
                panel.ResizeBy("bottom-right", 100000, 100000);
                if (!Within(panel, workspace)) return VerificationFailure.At();
                panel.MoveBy(-100000, -100000);
                if (!Within(panel, workspace)) return VerificationFailure.At();
                panel.ResizeBy("top-left", -100000, -100000);
                if (!Within(panel, workspace)) return VerificationFailure.At();
                panel.SetBounds(firstBounds);
            }
            // The close button removes the panel until the user restores it.
            output.ContextMenu.Items.OfType<MenuItem>().Single(item => item.Header.ToString() == "Close window")
                .RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            // Closing output through its menu hides only that panel, while the command panel and
            // the window stay visible.
            if (output.IsVisible || !command.IsVisible || !game.IsVisible) return VerificationFailure.At();
            output.Show();
            // Wizard hand lines and a roundtime line are fed through the window's own text path,
            // so the indicators and the output document both receive them.
            game.ReceiveGameText("A quiet courtyard.\r\n" + WizardHand('l', "a", "silver-bladed", "longsword") + "\r\n"
                                 + WizardHand('m', "a", string.Empty, "spellbook") + "\r\nRoundtime: 8 seconds.\r\n");
            if (game.Indicators.LeftHand != "a silver-bladed longsword" || game.Indicators.RightHand != "a spellbook") return VerificationFailure.At();
            // The hand cards stay on readable lines: two labels for one hand and four for both.
            var handBody = (Grid)((ContentControl)game.FloatingControls["hands"].FindName("Body")).Content;
            // The hands body holds one row Grid per hand, each with a letter and a name, read here
            // in order: L, name, R, name.
            if (!handBody.Children.OfType<Grid>().SelectMany(row => row.Children.OfType<TextBlock>())
                    .Select(block => block.Text).ToArray()
                .SequenceEqual(new[] { "L", "a silver-bladed longsword", "R", "a spellbook" })) return VerificationFailure.At();
            game.Indicators.FeedGmcp("Char.Hands", "{\"left\":\"a vine knife\",\"right\":\"an AG5 handgun\"}");
            game.UpdateLayout();
            var labelRows = handBody.Children.OfType<Grid>().ToArray();
            var leftLabel = labelRows[0].Children.OfType<TextBlock>().Last();
            var rightLabel = labelRows[1].Children.OfType<TextBlock>().First();
            // The gap is measured from the right edge of the left name to the start of the right
            // row's first block, the R marker, and must be between 8 and 36 pixels.
            var leftLabelInset = rightLabel.TranslatePoint(new Point(0, 0), handBody).X
                                 - leftLabel.TranslatePoint(new Point(leftLabel.ActualWidth, 0), handBody).X;
            if (leftLabelInset < 8 || leftLabelInset > 36) return VerificationFailure.At();
            var handsPanel = game.FloatingControls["hands"];
            var comfortableHandsBounds = handsPanel.Bounds;
            var longRightLabel = labelRows[1].Children.OfType<TextBlock>().Last();
            // Both hand labels share the row width equally.
            if (Math.Abs(leftLabel.ActualWidth - longRightLabel.ActualWidth) > 1
                || Math.Abs((leftLabel.ActualWidth / 236.5) - 1.3) > 0.01) return VerificationFailure.At();
            // At widths from 280 to 820, the two name columns must stay equal after each relayout.
            foreach (var width in new[] { 280, 440, 630, 820 })
            {
                handsPanel.SetBounds(new Rect(0, comfortableHandsBounds.Top, width, 36));
                game.UpdateLayout();
                if (Math.Abs(leftLabel.ActualWidth - longRightLabel.ActualWidth) > 1) return VerificationFailure.At();
            }
            const string longDescription = "123456 units of moonwood timber with a very long description extending beyond fifty characters";
            // A name over fifty characters is sent for both hands into a taller card, to check
            // that it wraps rather than trims.
            game.Indicators.FeedGmcp("Char.Hands", System.Text.Json.JsonSerializer.Serialize(new { left = longDescription, right = longDescription }));
            handsPanel.SetBounds(new Rect(0, 0, 440, 140));
            game.UpdateLayout();
            // A long label wraps in full and repeats itself in its tooltip.
            if (leftLabel.Text != longDescription || longRightLabel.Text != longDescription || leftLabel.TextWrapping != TextWrapping.Wrap || leftLabel.TextTrimming != TextTrimming.None
                || leftLabel.ToolTip?.ToString() != longDescription || leftLabel.ActualHeight < 25) return VerificationFailure.At();
            // The card is put back to its earlier bounds before each new case, so the cases do not
            // affect one another.
            handsPanel.SetBounds(comfortableHandsBounds);
            const string articleWordedDescription = "an intricately engraved silver-bladed longsword of winter";
            game.Indicators.FeedGmcp("Char.Hands", System.Text.Json.JsonSerializer.Serialize(new { left = articleWordedDescription, right = articleWordedDescription }));
            game.UpdateLayout();
            Render(handsPanel, "hands-long");
            // Detailed labels soft-wrap while the remainder remains available on hover.
            if (leftLabel.Text != articleWordedDescription || leftLabel.ToolTip?.ToString() != articleWordedDescription) return VerificationFailure.At();
            // At 280 by 36 the right label must end inside the card, and the two labels must keep
            // at least 12 pixels between them.
            handsPanel.SetBounds(new Rect(comfortableHandsBounds.Left, comfortableHandsBounds.Top, 280, 36));
            game.UpdateLayout();
            // The right hand's label stays inside the narrow card.
            var rightLabelEdge = longRightLabel.TranslatePoint(new Point(longRightLabel.ActualWidth, 0), handsPanel).X;
            if (rightLabelEdge > handsPanel.ActualWidth) return VerificationFailure.At();
            // Narrow dual-hand labels keep a centre gap of at least 12 pixels.
            var narrowLeftEdge = leftLabel.TranslatePoint(new Point(leftLabel.ActualWidth, 0), handBody).X;
            if (narrowLeftEdge > rightLabel.TranslatePoint(new Point(0, 0), handBody).X - 12) return VerificationFailure.At();
            Render(handsPanel, "hands-narrow");
            handsPanel.SetBounds(comfortableHandsBounds);
            game.Indicators.FeedGmcp("Char.Hands", "{\"left\":\"a vine knife\",\"right\":\"an AG5 handgun\"}");
            // The text of the output document is read to confirm that wizard control sequences
            // were removed and not printed.
            var documentText = new TextRange(((RichTextBox)game.FindName("Output")).Document.ContentStart, ((RichTextBox)game.FindName("Output")).Document.ContentEnd).Text;
            if (documentText.Contains('\u001c') || documentText.Contains("GSl") || !documentText.Contains("A quiet courtyard.")) return VerificationFailure.At();
            // Active entity names and statuses use the theme-matched terminal styling.
            game.ReceiveGameText("You see \x1cGSMa red goblin\x1cGSN nearby.\r\n\x1cGSKYour familiar watches.\x1cGSL\r\n\x1cGSj" + "ABCGIJK".PadRight(20) + "\r\n");
            var compassPanel = game.FloatingControls["compass"];
            var compass = (CompassControl)((ContentControl)compassPanel.FindName("Body")).Content;
            if (!compass.HasExitData || compass.HighlightedDirections != game.Indicators.Exits || !compass.HighlightedDirections.HasFlag(ExitDirection.Out)) return VerificationFailure.At();
            // Closing the compass hides it until it is restored.
            compassPanel.Close();
            if (compassPanel.IsVisible) return VerificationFailure.At();
            // The compass command restores the already-constructed compass.
            typeof(SessionWindow).GetMethod("ShowCompass_Click", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
                .Invoke(game, new object[] { game, new RoutedEventArgs() });
            if (!compassPanel.IsVisible) return VerificationFailure.At();
            // Each theme keeps the command field and entity colours readable by night and day.
            foreach (var themeName in new[] { "atlas", "ember", "verdant", "moonlit" })
            {
                foreach (var isNightMode in new[] { true, false })
                {
                    ThemeService.Apply(new LegendSettings
                    {
                        Theme = themeName, NightMode = isNightMode, TerminalOpacity = .65,
                        TerminalBackgroundColor = "#AB3482", UseTexture = false, ShowStatusBar = false
                    });
                    game.UpdateLayout();
                    // Bound command chrome keeps the unfocused wash, but the editor fill is opaque.
                    var commandField = ((SolidColorBrush)Application.Current.Resources["CommandFieldSurface"]).Color;
                    // The command surface is flattened over Ink. The opaque field must then differ
                    // from the result by 8 to 16 in its largest RGB channel.
                    var opaqueControl = ThemeService.Composite(((SolidColorBrush)Application.Current.Resources["CommandSurface"]).Color, ((SolidColorBrush)Application.Current.Resources["Ink"]).Color);
                    var channelDifference = Math.Max(Math.Abs(commandField.R - opaqueControl.R),
                        Math.Max(Math.Abs(commandField.G - opaqueControl.G), Math.Abs(commandField.B - opaqueControl.B)));
                    // The status bar is required to remain visible here, even though these
                    // settings set ShowStatusBar to false.
                    if (commandField.A != 255 || channelDifference is < 8 or > 16 || statusBar.Visibility != Visibility.Visible) return VerificationFailure.At();
                    var terminal = ThemeService.Composite(((SolidColorBrush)Application.Current.Resources["TerminalSurface"]).Color, ((SolidColorBrush)Application.Current.Resources["Ink"]).Color);
                    foreach (var key in new[] { "MonsterText", "FamiliarText" })
                        if (ThemeService.ContrastRatio(((SolidColorBrush)Application.Current.Resources[key]).Color, terminal) < 4.5) return VerificationFailure.At();
                }
            }
            game.Width = 1800; game.UpdateLayout();
            // Default widths for hands and roundtime stay fixed even at a window width of 1800.
            if (game.DefaultControlBounds("hands").Width != SessionWindow.DefaultHandsWidth || game.DefaultControlBounds("roundtime").Width != 128) return VerificationFailure.At();
            // At 680 by 410, and again with a 240-pixel side column, every panel must be pulled
            // back inside the smaller workspace.
            game.Width = 680; game.Height = 410; game.UpdateLayout();
            if (panels.Any(panel => !Within(panel, workspace))) return VerificationFailure.At();
            // Panels stay inside the workspace when the side column opens.
            ((ColumnDefinition)game.FindName("SideColumn")).Width = new GridLength(240);
            game.UpdateLayout();
            if (panels.Any(panel => !Within(panel, workspace))) return VerificationFailure.At();
            ((ColumnDefinition)game.FindName("SideColumn")).Width = new GridLength(0);
            // Restore the wide arrangement.
            game.Width = 1180; game.Height = 760; game.UpdateLayout();
            // After the window is widened again, the private reset handler is invoked to lay the
            // panels out in their defaults.
            typeof(SessionWindow).GetMethod("ResetFloating_Click", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
                .Invoke(game, new object[] { game, new RoutedEventArgs() });
            // Terminal text and entity styling follow the theme by night and day.
            foreach (var isNight in new[] { true, false })
            {
                ThemeService.Apply(new LegendSettings { NightMode = isNight });
                game.UpdateLayout();
                var consoleText = (RichTextBox)game.FindName("Output");
                // The plain courtyard run must take the current TerminalText colour and the goblin
                // run must take MonsterText in bold, which confirms that already-printed text
                // follows a theme change.
                if (((SolidColorBrush)consoleText.Document.Blocks.OfType<Paragraph>().SelectMany(paragraph => paragraph.Inlines.OfType<Run>()).First(run => run.Text.Contains("courtyard")).Foreground).Color != ((SolidColorBrush)Application.Current.Resources["TerminalText"]).Color) return VerificationFailure.At();
                var entity = consoleText.Document.Blocks.OfType<Paragraph>().SelectMany(paragraph => paragraph.Inlines.OfType<Run>()).Single(run => run.Text == "a red goblin");
                if (entity.FontWeight != FontWeights.Bold || ((SolidColorBrush)entity.Foreground).Color != ((SolidColorBrush)Application.Current.Resources["MonsterText"]).Color) return VerificationFailure.At();
                ((TextBox)game.FindName("CommandBox")).Text = "look at the courtyard";
                Render((FrameworkElement)game.FindName("SessionRoot"), isNight ? "workspace-night" : "workspace-day");
                Render(command, isNight ? "command-night" : "command-day");
                Render(game.FloatingControls["hands"], isNight ? "hands-night" : "hands-day");
                Render(compassPanel, isNight ? "compass-night" : "compass-day");
            }
            ThemeService.Apply(previousSettings); game.UpdateLayout();
            // Once the saved settings are back, a preview of each panel is written under its Kind.
            foreach (var panel in panels) Render(panel, panel.Kind);
            var roundtime = game.FloatingControls["roundtime"];
            var gauge = (RoundtimeGauge)((ContentControl)roundtime.FindName("Body")).Content;
            // A small gauge renders each of its states.
            roundtime.SetBounds(new Rect(0, 0, 104, 36));
            gauge.Update(4, 0.5, true);
            Render(roundtime, "roundtime-small");
            gauge.Update(0, 0, true);
            Render(roundtime, "roundtime-ready");
            gauge.Update(0, 0, false);
            Render(roundtime, "roundtime-waiting");
            // These final bounds are recorded. They are what the store must keep and what the
            // reopened window must show.
            roundtime.SetBounds(new Rect(40, 45, 144, 36));
            expectedRoundtime = roundtime.Bounds;
            handsPanel.SetBounds(new Rect(145, 410, 690, 40));
            expectedHands = handsPanel.Bounds;
            compassPanel.SetBounds(new Rect(25, 310, 150, 100));
            expectedCompass = compassPanel.Bounds;
            var statusList = game.FloatingControls["statuses"];
            statusList.SetBounds(new Rect(230, 320, 330, 64));
            expectedStatusList = statusList.Bounds;
            output.SetBounds(new Rect(35, 25, workspace.ActualWidth - 120, workspace.ActualHeight - 190));
            expectedOutput = output.Bounds;
            // The stored output layout survives a save and reload.
            var restored = System.Text.Json.JsonSerializer.Deserialize<AppStore>(System.Text.Json.JsonSerializer.Serialize(store))!;
            var restoredOutput = restored.WindowLayouts[$"{profile.Id}:floating:output"];
            if (restoredOutput.LayoutVersion != 5
                || restoredOutput.Left != expectedOutput.Left
                || restoredOutput.Width != expectedOutput.Width) return VerificationFailure.At();
        }
        finally { ThemeService.Apply(previousSettings); game.Close(); }
        // After Close, every panel must be detached from its parent and have an empty body.
        if (panels.Any(panel => panel.Parent != null || ((ContentControl)panel.FindName("Body")).Content != null)) return VerificationFailure.At();
        // A second window is built from the same store. Each saved panel must reopen at its
        // recorded bounds, and command must be visible.
        var reopened = new SessionWindow(profile, store) { ShowActivated = false, Opacity = 0 };
        reopened.Show(); reopened.UpdateLayout();
        try
        {
            return reopened.FloatingControls["output"].Bounds == expectedOutput
                   && reopened.FloatingControls["roundtime"].Bounds == expectedRoundtime
                   && reopened.FloatingControls["hands"].Bounds == expectedHands
                   && reopened.FloatingControls["compass"].Bounds == expectedCompass
                   && reopened.FloatingControls["statuses"].Bounds == expectedStatusList
                   && reopened.FloatingControls["command"].IsVisible;
        }
        finally { reopened.Close(); }
    }

    /// <summary>
    /// The tolerance of 0.1 on the right and bottom edges absorbs fractional layout rounding.
    /// </summary>
    private static bool Within(FloatingPanel panel, Canvas workspace) => panel.Bounds.Left >= 0 && panel.Bounds.Top >= 0
        && panel.Bounds.Right <= workspace.ActualWidth + .1 && panel.Bounds.Bottom <= workspace.ActualHeight + .1;

    /// <summary>
    /// Saves a PNG of the element's current size under dist/floating-preview in the working
    /// directory, replacing any file already there with that name. It draws nothing when both
    /// verification variables are "1".
    /// </summary>
    internal static void Render(FrameworkElement visual, string name)
    {
        visual.UpdateLayout();
        // Offscreen WPF rendering is useful for human verification, but its brush
        // flattening makes absolute color and contrast tests host-dependent.
        if (Environment.GetEnvironmentVariable("LEGEND_VERIFY") == "1"
            && Environment.GetEnvironmentVariable("LEGEND_VERIFY_LOW_IMPACT") == "1") return;
        // Width and height are rounded up so a fractional final pixel is not cut off, and the
        // image is made at 96 DPI, which is one device-independent unit per pixel.
        var bitmap = new RenderTargetBitmap((int)Math.Ceiling(visual.ActualWidth), (int)Math.Ceiling(visual.ActualHeight), 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        var drawing = new DrawingVisual();
        // The element is painted through a VisualBrush into a separate DrawingVisual, so the image
        // begins at the element's own origin rather than at its offset in the parent.
        using (var dc = drawing.RenderOpen()) dc.DrawRectangle(new VisualBrush(visual), null!, new Rect(0, 0, visual.ActualWidth, visual.ActualHeight));
        bitmap.Render(drawing); var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(bitmap));
        var directory = Path.Combine(Environment.CurrentDirectory, "dist", "floating-preview"); Directory.CreateDirectory(directory);
        using var stream = File.Create(Path.Combine(directory, name + ".png")); encoder.Save(stream);
    }

    /// <summary>
    /// Builds a wizard hand line: the control prefix and hand code, then article, description and
    /// noun, each padded to 15 characters. For example, 'l' with "a" gives "a" followed by 14
    /// spaces, and the padding never truncates a longer value.
    /// </summary>
    private static string WizardHand(char code, string article, string description, string noun) =>
        $"\x1cGS{code}{article.PadRight(15)}{description.PadRight(15)}{noun.PadRight(15)}";

    /// <summary>
    /// Checks how GMCP hand names combine with the 15-character wizard noun field, for every split
    /// of the wizard line into two feeds.
    /// </summary>
    private static bool FullHandChecks()
    {
        const string longLeft = "123456 units of moonwood timber with a lengthy descriptive name and a second identifying phrase";
        // Only the first 15 characters of the long name fit the noun field, so the wizard line
        // carries a prefix of the GMCP name.
        var leftWizardHand = WizardHand('l', "", "", longLeft[..15]);
        var right = WizardHand('m', "a", "silver-bladed", "longsword");
        for (var split = 0; split <= leftWizardHand.Length; split++)
        {
            var indicators = new SessionIndicators(null);
            indicators.FeedGmcp("Char.Hands", System.Text.Json.JsonSerializer.Serialize(new { left = longLeft }));
            indicators.FeedText(leftWizardHand[..split]);
            indicators.FeedText(leftWizardHand[split..] + right);
            // When GMCP already holds the full name, the wizard prefix is expected to keep it, and
            // the right hand is still read from the wizard line.
            if (indicators.LeftHand != longLeft || indicators.RightHand != "a silver-bladed longsword"
                || SessionIndicators.HandDisplay(indicators.LeftHand) != longLeft)
                return VerificationFailure.At();
            // After GMCP reports the left hand as null, the same wizard line is expected to leave
            // LeftHand empty rather than filled with the prefix.
            indicators.FeedGmcp("Char.Hands", "{\"left\":null}");
            indicators.FeedText(leftWizardHand);
            if (indicators.LeftHand != "") return VerificationFailure.At();
            // With no GMCP name after Reset, the wizard text alone gives the 15-character prefix.
            indicators.Reset(); indicators.FeedText(leftWizardHand + right);
            if (indicators.LeftHand != longLeft[..15] || indicators.RightHand != "a silver-bladed longsword")
                return VerificationFailure.At();
        }
        var ambiguous = new SessionIndicators(null);
        // A numeric left value in GMCP gives no name, so the wizard prefix is taken.
        ambiguous.FeedGmcp("Char.Hands", "{\"left\":42}");
        ambiguous.FeedText(leftWizardHand);
        if (ambiguous.LeftHand != longLeft[..15]) return VerificationFailure.At();
        // A left field inside Char.Vitals must not affect the hands, so the right hand still comes
        // from the wizard text.
        ambiguous.FeedGmcp("Char.Vitals", System.Text.Json.JsonSerializer.Serialize(new { left = longLeft }));
        ambiguous.FeedText(right);
        return ambiguous.RightHand != "a silver-bladed longsword" ? VerificationFailure.At() : true;
    }

    /// <summary>
    /// Checks wizard hands, roundtime and partial input at every split point, each time with a
    /// fresh indicator and its own clock.
    /// </summary>
    private static bool WizardHandChecks()
    {
        var left = WizardHand('l', "a", "silver-bladed", "longsword");
        var right = WizardHand('m', "a", "", "spellbook");
        // The check expects the values 2000 and 2006 to give Remaining = 6. After the clock moves
        // from 10 to 12, the value 2002 is expected to give 4.
        var wizardText = left + right + "\x1cGSt\x1cGSA0000002000Corvalen\r\n\x1cGSQ0000002006";
        for (var split = 0; split <= wizardText.Length; split++)
        {
            double clock = 10; var indicators = new SessionIndicators(() => clock);
            indicators.FeedText(wizardText[..split]); indicators.FeedText(wizardText[split..]);
            if (indicators.LeftHand != "a silver-bladed longsword" || indicators.RightHand != "a spellbook"
                    || indicators.Remaining != 6)
                return VerificationFailure.At();
            clock = 12; indicators.FeedText("\x1cGSq0000002002");
            if (indicators.Remaining != 4) return VerificationFailure.At();
            // Other wizard sequences and a trailing 45-character line must leave both hands as
            // they were.
            indicators.FeedText("\x1cGSL\x1cGSM" + new string('x', 45) + "\r\n");
            if (indicators.LeftHand != "a silver-bladed longsword" || indicators.RightHand != "a spellbook")
                return VerificationFailure.At();
            var empty = WizardHand('l', "", "", "");
            // An all-blank left line, fed one character at a time, clears only the left hand.
            for (var index = 0; index < empty.Length; index++) indicators.FeedText(empty[index].ToString());
            var emptyLine = "Empty".PadRight(45);
            if (indicators.LeftHand != "" || indicators.RightHand != "a spellbook") return VerificationFailure.At();
            // A left line holding "Empty" padded to 45 also yields the empty string.
            indicators.FeedText("\x1cGSl" + emptyLine);
            if (indicators.LeftHand != "") return VerificationFailure.At();
            indicators.Reset();
            if (indicators.LeftHand != null || indicators.RightHand != null) return VerificationFailure.At();
        }
        var partialName = new SessionIndicators(null);
        // Until the last character of the padded line arrives, no left hand may be published.
        partialName.FeedText(left[..^1]);
        if (partialName.LeftHand != null) return VerificationFailure.At();
        partialName.FeedText(left[^1..]);
        return partialName.LeftHand == "a silver-bladed longsword";
    }
}
