/*
 * Drives the connection manager through the RPGN Games preset flow and returns true only if every
 * check passes. It builds a MainWindow over an in-memory AppStore that holds one existing profile.
 * It then clicks the expander and buttons by name, checking the form, the store, JSON round trips
 * and the window count after each step. Next, two SessionWindows compare theme brushes in night
 * and day, and the manager is measured at a small size. A failed check returns
 * VerificationFailure.At(), and an exception is logged first. The finally blocks close the windows
 * and reapply the settings captured at the start.
 */
using System.Linq;
using System.Text.Json;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Legend.Native.Models;

namespace Legend.Native.Services;

internal static class WorldPresetChecks
{
    internal static async Task<bool> Run()
    {
        // Captured before any Apply call, so the outer finally can put the global theme back.
        var priorSettings = ThemeService.CurrentSettings;

        // Searches a drawing tree for a GeometryDrawing filled with an ImageBrush, recursing into
        // groups. A null brush or drawing counts as no artwork.
        bool HasArtwork(DrawingBrush? brush) => Contains(brush?.Drawing);
        bool Contains(Drawing? drawing) =>
            drawing is GeometryDrawing geometry && geometry.Brush is ImageBrush
                || drawing is DrawingGroup group && group.Children.Any(Contains);

        var existing = new ConnectionProfile
        {
            Name = "My existing world",
            Host = "mo.rpgn.games",
            Port = 1234,
            Character = "Kept character",
            AccentColor = "#BB9988",
            AutoLog = true,
            LogFilePath = "kept-log.txt"
        };
        // A JSON fingerprint of the existing profile. Later checks compare against it to prove
        // that no step edits this profile, even though the Maravilla preset uses the same host.
        var existingSnapshot = JsonSerializer.Serialize(existing);
        var store = new AppStore { Profiles = [existing] };
        // A single history entry, which the final round trip must still hold as its only entry.
        store.HistoryFor(existing.Id).Add("look");
        var manager = new MainWindow(store);

        // Forces a layout pass, then yields until the dispatcher is idle. Bindings and rendering
        // then finish before the next check reads sizes or values.
        async Task SettleAsync()
        {
            manager.UpdateLayout();
            await System.Windows.Threading.Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
        }

        try
        {
            manager.Show();
            await SettleAsync();
            ListBox profiles = (ListBox)manager.FindName("ProfilesList");
            profiles.SelectedItem = existing;

            var group = (Expander)manager.FindName("RpgnGamesExpander");
            var groupBody = (StackPanel)((ScrollViewer)group.Content).Content;
            if (group.Header?.ToString() != "RPGN GAMES" || !group.IsExpanded ||
                !groupBody.Children.Contains((Button)manager.FindName("MaravillaPresetButton")) ||
                !groupBody.Children.Contains((Button)manager.FindName("WargalePresetButton")))
                return VerificationFailure.At();

            // Collapsing the group should give the profile list at least 50 more pixels of height.
            double expandedListHeight = profiles.ActualHeight;
            group.IsExpanded = false;
            await SettleAsync();
            // A JSON round trip shows that the collapsed state is written to the store and
            // survives saving. The selection and the existing profile must stay untouched.
            var collapsed = JsonSerializer.Deserialize<AppStore>(JsonSerializer.Serialize(store))!;
            if (store.RpgnGamesExpanded || collapsed.RpgnGamesExpanded ||
                profiles.ActualHeight < expandedListHeight + 50 ||
                !ReferenceEquals(profiles.SelectedItem, existing) ||
                JsonSerializer.Serialize(existing) != existingSnapshot)
                return VerificationFailure.At();

            // A second window built from the reloaded store must open with the group collapsed.
            // The finally closes it even on an early return.
            var restored = new MainWindow(collapsed);
            try
            {
                restored.Show();
                await System.Windows.Threading.Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
                if (((Expander)restored.FindName("RpgnGamesExpander")).IsExpanded)
                    return VerificationFailure.At();
            }
            finally { restored.Close(); }

            group.IsExpanded = true;
            await SettleAsync();
            if (!store.RpgnGamesExpanded) return VerificationFailure.At();

            // Counted so the check can show that the preset click opens no extra window.
            int windowsBeforePreset = Application.Current.Windows.Count;
            // Raises ClickEvent directly on the button, so its handlers run synchronously before
            // the next line.
            void Click(string name) => ((Button)manager.FindName(name)).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            string? Text(string name) => ((TextBox)manager.FindName(name)).Text;
            string? Look()
            {
                var selection = ((ComboBox)manager.FindName("ConnectionLookBox")).SelectedItem;
                return selection is ComboBoxItem item ? item.Tag?.ToString() : null;
            }

            // The preset must fill name, host, port and look from WorldPresets.Maravilla and leave
            // character, accent, log path and auto-log blank. It must also clear the list
            // selection and add nothing to the store until the profile is saved.
            Click("MaravillaPresetButton");
            await SettleAsync();
            if (AutomationProperties.GetName((DependencyObject)manager.FindName("MaravillaPresetButton")!) != "Add Maravilla Oculta connection" ||
                Text("NameBox") != "Maravilla Oculta" || Text("HostBox") != "mo.rpgn.games" ||
                Text("PortBox") != "3010" || Look() != "maravilla" ||
                Text("CharacterBox") != "" || Text("WorldAccentBox") != "" || Text("LogPathBox") != "" ||
                ((CheckBox)manager.FindName("AutoLogBox")).IsChecked == true ||
                profiles.SelectedItem != null || store.Profiles.Count != 1 ||
                Application.Current.Windows.Count != windowsBeforePreset ||
                JsonSerializer.Serialize(existing) != existingSnapshot)
                return VerificationFailure.At();

            Click("SaveProfileButton");
            await SettleAsync();
            // Saving with no selection adds a second profile with its own Id. The "mo.rpgn.games"
            // host under "auto" wizard settings turns on both wizard flags.
            if (profiles.SelectedItem is not ConnectionProfile saved ||
                store.Profiles.Count != 2 || saved.Id == existing.Id ||
                saved.Id == WorldPresets.Maravilla().Id || !saved.HasBeachLook ||
                !saved.RequestsWizardUpdates || !saved.UsesWinMooWizard || saved.Port != 3010)
                return VerificationFailure.At();

            ((TextBox)manager.FindName("NameBox")).Text = "Maravilla Oculta · evening";
            ((TextBox)manager.FindName("PortBox")).Text = "3011";
            // With the new profile selected, saving edits it in place: the count stays at 2 and
            // the Id is kept.
            Click("SaveProfileButton");
            await SettleAsync();
            if (store.Profiles.Count != 2 ||
                profiles.SelectedItem is not ConnectionProfile updated ||
                updated.Id != saved.Id || store.Profiles[1].Port != 3011)
                return VerificationFailure.At();

            ((TextBox)manager.FindName("PortBox")).Text = "3010";
            var look = (ComboBox)manager.FindName("ConnectionLookBox");
            // Index 0 must not be the beach look. This check runs without SettleAsync, so the save
            // must update the profile synchronously.
            look.SelectedIndex = 0;
            Click("SaveProfileButton");
            if (store.Profiles[1].HasBeachLook) return VerificationFailure.At();

            // Index 1 is expected to be the maravilla look again.
            look.SelectedIndex = 1;
            Click("SaveProfileButton");
            await SettleAsync();
            // After the round trip, the look survives and the existing profile is byte-identical.
            // Its history holds only "look". Older JSON without ConnectionLook falls back to
            // "standard", so it gets no beach look even on the Maravilla host.
            var loaded = JsonSerializer.Deserialize<AppStore>(JsonSerializer.Serialize(store))!;
            if (!loaded.Profiles[1].HasBeachLook ||
                JsonSerializer.Serialize(loaded.Profiles[0]) != existingSnapshot ||
                loaded.HistoryFor(existing.Id).Single() != "look" ||
                JsonSerializer.Deserialize<ConnectionProfile>(
                    "{\"Name\":\"Older world\",\"Host\":\"mo.rpgn.games\"}")!.HasBeachLook)
                return VerificationFailure.At();

            var regular = new SessionWindow(new ConnectionProfile
            {
                Name = "Ordinary world"
            }, store);
            var beach = new SessionWindow(loaded.Profiles[1], store);
            try
            {
                regular.Show();
                beach.Show();
                await SettleAsync();
                // Calls the private instance method Append through reflection, so renaming it or
                // changing its parameters breaks this check at run time.
                typeof(SessionWindow).GetMethod("Append",
                    System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.NonPublic)!.Invoke(
                    beach,
                    [
                        "Welcome to Maravilla Oculta.\nGentle waves roll onto the warm sand.\n" +
                        "Your game-text colors are unchanged.\n",
                        false
                    ]);

                foreach (bool night in new[] { true, false })
                {
                    ThemeService.Apply(new LegendSettings { NightMode = night, Theme = "moonlit", TerminalTextColor = "#809090" });
                    await SettleAsync();
                    var resource = (SolidColorBrush)                        Application.Current.Resources["TerminalText"];
                    var beachOutput = (RichTextBox)beach.FindName("Output");
                    var ordinaryOutput = (RichTextBox)regular.FindName("Output");
                    var header = (Border)regular.FindName("SessionHeader");
                    var worldName = (TextBlock)beach.FindName("HeaderWorldName");
                    // Both outputs must use the very same TerminalText brush instance, so the
                    // beach look leaves game-text color alone. The header keeps the Panel brush,
                    // the world name uses MaravillaAppearance.Accent for the mode, and the card
                    // background still holds image artwork.
                    if (!ReferenceEquals(resource, beachOutput.Foreground) ||
                        !ReferenceEquals(resource, ordinaryOutput.Foreground) ||
                        !ReferenceEquals(header.Background, Application.Current.Resources["Panel"]) ||
                        !((SolidColorBrush)worldName.Foreground).Color.Equals(
                            ((SolidColorBrush)MaravillaAppearance.Accent(night)).Color) ||
                        ThemeService.CurrentSettings.Theme != "moonlit" ||
                        !HasArtwork(manager.Resources["MaravillaCardBackground"] as DrawingBrush))
                        return VerificationFailure.At();

                    FloatingControlChecks.Render(
                        (FrameworkElement)manager.FindName("Root"),
                        "maravilla-manager-" + (night ? "night" : "day"));
                    FloatingControlChecks.Render(
                        (FrameworkElement)beach.FindName("SessionRoot"),
                        "maravilla-session-" + (night ? "night" : "day"));
                }

                // Turning texture off must strip the image artwork from both the card and the
                // session background. A background that is not a DrawingBrush counts as having
                // none.
                ThemeService.Apply(new LegendSettings { UseTexture = false });
                await SettleAsync();
                if (HasArtwork(manager.Resources["MaravillaCardBackground"] as DrawingBrush) ||
                    HasArtwork(((DockPanel)beach.FindName("SessionRoot")).Background as
                        DrawingBrush))
                    return VerificationFailure.At();

                ThemeService.Apply(new LegendSettings
                {
                    UiFontSize = 17,
                    UiDensity = "spacious"
                });
                // At 760 by 520, with a larger font and spacious density, the preset button must
                // stay at least 180 by 60 and the list at least 80 tall.
                manager.Width = 760;
                manager.Height = 520;
                await SettleAsync();
                FloatingControlChecks.Render(
                    (FrameworkElement)manager.FindName("Root"),
                    "maravilla-manager-small");
                var preset = (Button)manager.FindName("MaravillaPresetButton");
                if (preset.ActualWidth < 180 || preset.ActualHeight < 60 ||
                    profiles.ActualHeight < 80)
                {
                    // Writes the measured sizes to the error file before failing.
                    System.IO.File.AppendAllText(
                        System.IO.Path.Combine(Environment.CurrentDirectory,
                            "native-verification-errors.txt"),
                        $"Compact manager: preset={preset.ActualWidth}x{preset.ActualHeight}; " +
                        $"list={profiles.ActualHeight}; manager={manager.ActualWidth}x" +
                        $"{manager.ActualHeight}; Wargale=" +
                        $"{((Button)manager.FindName("WargalePresetButton")).ActualHeight}\n");
                    return VerificationFailure.At();
                }
            }
            finally
            {
                beach.Close();
                regular.Close();
            }
            return true;
        }
        catch (Exception error)
        {
            // Catches everything, including cast or null failures when a named element is missing
            // or of another type. It logs the error to a file in the current directory.
            System.IO.File.AppendAllText(System.IO.Path.Combine(Environment.CurrentDirectory,
                "native-verification-errors.txt"), $"World preset checks: {error}\n");
            return VerificationFailure.At();
        }
        finally
        {
            // Runs on every exit, closing the manager and restoring the captured theme.
            manager.Close();
            ThemeService.Apply(priorSettings);
        }
    }
}
