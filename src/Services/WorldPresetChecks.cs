using System.Linq;
using System.Text.Json;
using System.Windows.Automation;
using Legend.Native.Models;
using ModelConnectionProfile = Legend.Native.Models.ConnectionProfile;
using WpfApplication = System.Windows.Application;
using WpfClickEventArgs = System.Windows.RoutedEventArgs;
using WpfComboBoxItem = System.Windows.Controls.ComboBoxItem;
using WpfControl = System.Windows.Controls;
using WpfDependencyObject = System.Windows.DependencyObject;
using WpfDispatcherPriority = System.Windows.Threading.DispatcherPriority;
using WpfDrawing = System.Windows.Media.Drawing;
using WpfDrawingBrush = System.Windows.Media.DrawingBrush;
using WpfDrawingGroup = System.Windows.Media.DrawingGroup;
using WpfGeometryDrawing = System.Windows.Media.GeometryDrawing;
using WpfImageBrush = System.Windows.Media.ImageBrush;
using WpfSolidColorBrush = System.Windows.Media.SolidColorBrush;
using WpfFrameworkElement = System.Windows.FrameworkElement;

namespace Legend.Native.Services;

internal static class WorldPresetChecks
{
    internal static async Task<bool> Run()
    {
        var priorSettings = ThemeService.CurrentSettings;

        bool HasArtwork(WpfDrawingBrush? brush) => Contains(brush?.Drawing);
        bool Contains(WpfDrawing? drawing) =>
            drawing is WpfGeometryDrawing geometry && geometry.Brush is WpfImageBrush
                || drawing is WpfDrawingGroup group && group.Children.Any(Contains);

        var existing = new ModelConnectionProfile
        {
            Name = "My existing world",
            Host = "mo.rpgn.games",
            Port = 1234,
            Character = "Kept character",
            AccentColor = "#BB9988",
            AutoLog = true,
            LogFilePath = "kept-log.txt"
        };
        var existingSnapshot = JsonSerializer.Serialize(existing);
        var store = new AppStore { Profiles = [existing] };
        store.HistoryFor(existing.Id).Add("look");
        var manager = new MainWindow(store);

        async Task SettleAsync()
        {
            manager.UpdateLayout();
            await System.Windows.Threading.Dispatcher.Yield(WpfDispatcherPriority.ApplicationIdle);
        }

        try
        {
            manager.Show();
            await SettleAsync();
            WpfControl.ListBox profiles = (WpfControl.ListBox)manager.FindName("ProfilesList");
            profiles.SelectedItem = existing;

            var group = (WpfControl.Expander)manager.FindName("RpgnGamesExpander");
            var groupBody = (WpfControl.StackPanel)((WpfControl.ScrollViewer)group.Content).Content;
            if (group.Header?.ToString() != "RPGN GAMES" || !group.IsExpanded ||
                !groupBody.Children.Contains((WpfControl.Button)manager.FindName("MaravillaPresetButton")) ||
                !groupBody.Children.Contains((WpfControl.Button)manager.FindName("WargalePresetButton")))
                return VerificationFailure.At();

            double expandedListHeight = profiles.ActualHeight;
            group.IsExpanded = false;
            await SettleAsync();
            var collapsed = JsonSerializer.Deserialize<AppStore>(JsonSerializer.Serialize(store))!;
            if (store.RpgnGamesExpanded || collapsed.RpgnGamesExpanded ||
                profiles.ActualHeight < expandedListHeight + 50 ||
                !ReferenceEquals(profiles.SelectedItem, existing) ||
                JsonSerializer.Serialize(existing) != existingSnapshot)
                return VerificationFailure.At();

            var restored = new MainWindow(collapsed);
            try
            {
                restored.Show();
                await System.Windows.Threading.Dispatcher.Yield(WpfDispatcherPriority.ApplicationIdle);
                if (((WpfControl.Expander)restored.FindName("RpgnGamesExpander")).IsExpanded)
                    return VerificationFailure.At();
            }
            finally { restored.Close(); }

            group.IsExpanded = true;
            await SettleAsync();
            if (!store.RpgnGamesExpanded) return VerificationFailure.At();

            int windowsBeforePreset = WpfApplication.Current.Windows.Count;
            void Click(string name) => ((WpfControl.Button)manager.FindName(name)).RaiseEvent(new WpfClickEventArgs(WpfControl.Primitives.ButtonBase.ClickEvent));
            string? Text(string name) => ((WpfControl.TextBox)manager.FindName(name)).Text;
            string? Look()
            {
                var selection = ((WpfControl.ComboBox)manager.FindName("ConnectionLookBox")).SelectedItem;
                return selection is WpfComboBoxItem item ? item.Tag?.ToString() : null;
            }

            Click("MaravillaPresetButton");
            await SettleAsync();
            if (AutomationProperties.GetName((WpfDependencyObject)manager.FindName("MaravillaPresetButton")!) != "Add Maravilla Oculta connection" ||
                Text("NameBox") != "Maravilla Oculta" || Text("HostBox") != "mo.rpgn.games" ||
                Text("PortBox") != "3010" || Look() != "maravilla" ||
                Text("CharacterBox") != "" || Text("WorldAccentBox") != "" || Text("LogPathBox") != "" ||
                ((WpfControl.CheckBox)manager.FindName("AutoLogBox")).IsChecked == true ||
                profiles.SelectedItem != null || store.Profiles.Count != 1 ||
                WpfApplication.Current.Windows.Count != windowsBeforePreset ||
                JsonSerializer.Serialize(existing) != existingSnapshot)
                return VerificationFailure.At();

            Click("SaveProfileButton");
            await SettleAsync();
            if (profiles.SelectedItem is not ModelConnectionProfile saved ||
                store.Profiles.Count != 2 || saved.Id == existing.Id ||
                saved.Id == WorldPresets.Maravilla().Id || !saved.HasBeachLook ||
                !saved.RequestsWizardUpdates || !saved.UsesWinMooWizard || saved.Port != 3010)
                return VerificationFailure.At();

            ((WpfControl.TextBox)manager.FindName("NameBox")).Text = "Maravilla Oculta · evening";
            ((WpfControl.TextBox)manager.FindName("PortBox")).Text = "3011";
            Click("SaveProfileButton");
            await SettleAsync();
            if (store.Profiles.Count != 2 ||
                profiles.SelectedItem is not ModelConnectionProfile updated ||
                updated.Id != saved.Id || store.Profiles[1].Port != 3011)
                return VerificationFailure.At();

            ((WpfControl.TextBox)manager.FindName("PortBox")).Text = "3010";
            var look = (WpfControl.ComboBox)manager.FindName("ConnectionLookBox");
            look.SelectedIndex = 0;
            Click("SaveProfileButton");
            if (store.Profiles[1].HasBeachLook) return VerificationFailure.At();

            look.SelectedIndex = 1;
            Click("SaveProfileButton");
            await SettleAsync();
            var loaded = JsonSerializer.Deserialize<AppStore>(JsonSerializer.Serialize(store))!;
            if (!loaded.Profiles[1].HasBeachLook ||
                JsonSerializer.Serialize(loaded.Profiles[0]) != existingSnapshot ||
                loaded.HistoryFor(existing.Id).Single() != "look" ||
                JsonSerializer.Deserialize<ModelConnectionProfile>(
                    "{\"Name\":\"Older world\",\"Host\":\"mo.rpgn.games\"}")!.HasBeachLook)
                return VerificationFailure.At();

            var regular = new SessionWindow(new ModelConnectionProfile
            {
                Name = "Ordinary world"
            }, store);
            var beach = new SessionWindow(loaded.Profiles[1], store);
            try
            {
                regular.Show();
                beach.Show();
                await SettleAsync();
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
                    var resource = (WpfSolidColorBrush)                        WpfApplication.Current.Resources["TerminalText"];
                    var beachOutput = (WpfControl.RichTextBox)beach.FindName("Output");
                    var ordinaryOutput = (WpfControl.RichTextBox)regular.FindName("Output");
                    var header = (WpfControl.Border)regular.FindName("SessionHeader");
                    var worldName = (WpfControl.TextBlock)beach.FindName("HeaderWorldName");
                    if (!ReferenceEquals(resource, beachOutput.Foreground) ||
                        !ReferenceEquals(resource, ordinaryOutput.Foreground) ||
                        !ReferenceEquals(header.Background, WpfApplication.Current.Resources["Panel"]) ||
                        !((WpfSolidColorBrush)worldName.Foreground).Color.Equals(
                            ((WpfSolidColorBrush)MaravillaAppearance.Accent(night)).Color) ||
                        ThemeService.CurrentSettings.Theme != "moonlit" ||
                        !HasArtwork(manager.Resources["MaravillaCardBackground"] as WpfDrawingBrush))
                        return VerificationFailure.At();

                    FloatingControlChecks.Render(
                        (WpfFrameworkElement)manager.FindName("Root"),
                        "maravilla-manager-" + (night ? "night" : "day"));
                    FloatingControlChecks.Render(
                        (WpfFrameworkElement)beach.FindName("SessionRoot"),
                        "maravilla-session-" + (night ? "night" : "day"));
                }

                ThemeService.Apply(new LegendSettings { UseTexture = false });
                await SettleAsync();
                if (HasArtwork(manager.Resources["MaravillaCardBackground"] as WpfDrawingBrush) ||
                    HasArtwork(((WpfControl.DockPanel)beach.FindName("SessionRoot")).Background as
                        WpfDrawingBrush))
                    return VerificationFailure.At();

                ThemeService.Apply(new LegendSettings
                {
                    UiFontSize = 17,
                    UiDensity = "spacious"
                });
                manager.Width = 760;
                manager.Height = 520;
                await SettleAsync();
                FloatingControlChecks.Render(
                    (WpfFrameworkElement)manager.FindName("Root"),
                    "maravilla-manager-small");
                var preset = (WpfControl.Button)manager.FindName("MaravillaPresetButton");
                if (preset.ActualWidth < 180 || preset.ActualHeight < 60 ||
                    profiles.ActualHeight < 80)
                {
                    System.IO.File.AppendAllText(
                        System.IO.Path.Combine(Environment.CurrentDirectory,
                            "native-verification-errors.txt"),
                        $"Compact manager: preset={preset.ActualWidth}x{preset.ActualHeight}; " +
                        $"list={profiles.ActualHeight}; manager={manager.ActualWidth}x" +
                        $"{manager.ActualHeight}; Wargale=" +
                        $"{((WpfControl.Button)manager.FindName("WargalePresetButton")).ActualHeight}\n");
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
            System.IO.File.AppendAllText(System.IO.Path.Combine(Environment.CurrentDirectory,
                "native-verification-errors.txt"), $"World preset checks: {error}\n");
            return VerificationFailure.At();
        }
        finally
        {
            manager.Close();
            ThemeService.Apply(priorSettings);
        }
    }
}
