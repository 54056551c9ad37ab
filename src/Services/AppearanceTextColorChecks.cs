/*
 * Drives a real SessionWindow and AppearanceWindow, shown invisibly, to check that Default Text
 * Color overrides only default text. Any mismatch makes it stop and return
 * VerificationFailure.At(). It first checks that TerminalTextColor is empty by default across
 * construction and JSON paths. It then feeds sample game text and reads the rendered foreground of
 * matching runs. Buttons are clicked by raising Click events. Comparing serialized settings with a
 * snapshot separates a preview from a commit. The finally block closes the windows and reapplies
 * the theme settings that were current at the start.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using Legend.Native.Models;

namespace Legend.Native.Services;

internal static class AppearanceTextColorChecks
{
    // Verifies that Default Text Color can only override WHITE rendering,
    // while every other logical terminal color remains automatic.
    public static bool Run()
    {
        // Covers the constructor, the AppStore default, "{}" with and without a Settings object,
        // and an explicit value surviving deserialization; an empty string is the Automatic choice
        // in the table below.
        if (new LegendSettings().TerminalTextColor != "" ||
            new AppStore().Settings.TerminalTextColor != "" ||
            JsonSerializer.Deserialize<LegendSettings>("{}")!.TerminalTextColor != "" ||
            JsonSerializer.Deserialize<AppStore>("{}")!.Settings.TerminalTextColor != "" ||
            JsonSerializer.Deserialize<AppStore>("{\"Settings\":{}}")!.Settings.TerminalTextColor != "" ||
            JsonSerializer.Deserialize<LegendSettings>("{\"TerminalTextColor\":\"#FFFFFF\"}")!.TerminalTextColor != "#FFFFFF")
            return VerificationFailure.At();

        // Kept so the finally block can restore the application-wide theme that these checks
        // overwrite.
        var original = ThemeService.CurrentSettings;
        var store = new AppStore
        {
            Settings = new LegendSettings
            {
                TerminalTextColor = "#FFFFFF",
                TerminalBackgroundColor = "#FF000000",
                FontSize = 18,
                TerminalPadding = 20,
                UseTexture = false,
                CursorStyle = "visible",
                ScriptPrefix = "!"
            }
        };
        ThemeService.Apply(store.Settings);
        // ShowActivated false and Opacity 0 keep the window unfocused and invisible, while Show
        // still builds and lays out its content for the run lookups.
        var game = new SessionWindow(new ConnectionProfile { WizardFormat = "winmoo" }, store)
        {
            ShowActivated = false,
            Opacity = 0
        };
        AppearanceWindow? dialog = null;

        try
        {
            game.Show();
            game.UpdateLayout();
            game.ReceiveGameText("You also see a wooden block, \u001CGSN\r\na test npc\u001CGSO\r\n, and a donation bin.\r\n");
            game.ReceiveGameText("\u001B[97mExplicit bright white\u001B[0m\r\n");
            if (ColorFor("You also see a wooden block, ") != Colors.White) return VerificationFailure.At();

            var snapshot = JsonSerializer.Serialize(store.Settings);
            dialog = new AppearanceWindow(store)
            {
                ShowActivated = false,
                Opacity = 0
            };
            dialog.Show();
            dialog.UpdateLayout();
            if (TextChoice() != "White" || !((TextBlock)dialog.FindName("TextColorExplanation")).Text.Contains("overrides"))
                return VerificationFailure.At();
            FloatingControlChecks.Render((FrameworkElement)dialog.FindName("TextColorSection")!, "text-color-white-override");

            // Use the real UI path before committing. It must produce an editable
            // automatic preview without changing the saved settings.
            ((Button)dialog.FindName("UseAutomaticTextButton")).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            if (ColorFor("You also see a wooden block, ") != Color.FromRgb(192, 192, 192) ||
                ColorFor("a test npc") != Colors.Yellow ||
                ColorFor("Explicit bright white") != Colors.White)
                return VerificationFailure.At();
            // Unchanged serialized settings prove the click only previewed the change.
            if (JsonSerializer.Serialize(store.Settings) != snapshot || TextChoice() != "Automatic")
                return VerificationFailure.At();

            // A live preview should show the user the corrected
            // readable text before they commit with Save.
            dialog.UpdateLayout();
            FloatingControlChecks.Render((FrameworkElement)dialog.FindName("TextColorSection")!, "text-color-automatic");
            FloatingControlChecks.Render((FrameworkElement)game.FindName("TerminalFrame")!, "text-color-corrected-room");

            dialog.Close();
            // Closing without Save must bring the preview back to the white override and leave the
            // settings as they were.
            if (ColorFor("You also see a wooden block, ") != Colors.White ||
                JsonSerializer.Serialize(store.Settings) != snapshot)
                return VerificationFailure.At();

            // Save commits the automatic text color.
            dialog = new AppearanceWindow(store)
            {
                ShowActivated = false,
                Opacity = 0
            };
            // ShowDialog blocks until the dialog closes, so both clicks are queued on the
            // dispatcher and run inside the modal loop; Save has to close the dialog with a true
            // result.
            dialog.Dispatcher.BeginInvoke(() =>
            {
                ((Button)dialog.FindName("UseAutomaticTextButton")).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                ((Button)dialog.FindName("SaveAppearanceButton")).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            });
            if (dialog.ShowDialog() != true) return VerificationFailure.At();
            // The expected settings are the snapshot with only TerminalTextColor emptied, so any
            // other field Save altered makes the serialized comparison fail.
            var saved = JsonSerializer.Deserialize<LegendSettings>(snapshot)!;
            saved.TerminalTextColor = "";
            if (JsonSerializer.Serialize(store.Settings) != JsonSerializer.Serialize(saved) ||
                ColorFor("You also see a wooden block, ") != Color.FromRgb(192, 192, 192))
                return VerificationFailure.At();

            // Persist and reload the automatic setting explicitly.
            store = JsonSerializer.Deserialize<AppStore>(JsonSerializer.Serialize(store))!;
            dialog = new AppearanceWindow(store)
            {
                ShowActivated = false,
                Opacity = 0
            };
            dialog.Show();
            // After a JSON round trip the dialog must read the empty value back as Automatic and
            // keep the background as typed.
            if (TextChoice() != "Automatic" ||
                ((TextBox)dialog.FindName("TerminalBackgroundBox")).Text != "#FF000000")
                return VerificationFailure.At();

            // Manual choices fill in the color box and preview immediately.
            var manualChoice = (ComboBox)dialog.FindName("TerminalTextChoice");
            // Index 1 must fill the color box with #FFFFFF and preview white at once; index 2
            // previews #EDEDED, which is 237,237,237.
            manualChoice.SelectedIndex = 1;
            if (((TextBox)dialog.FindName("TerminalTextBox")).Text != "#FFFFFF" ||
                ColorFor("You also see a wooden block, ") != Colors.White)
                return VerificationFailure.At();
            manualChoice.SelectedIndex = 2;
            if (ColorFor("You also see a wooden block, ") != Color.FromRgb(237, 237, 237))
                return VerificationFailure.At();

            var highContrastPreset = (Button)dialog.FindName("HighContrastPresetButton");
            if (!highContrastPreset.Content.ToString()!.Contains("High contrast")) return VerificationFailure.At();
            // The high contrast preset must switch the text choice to White.
            highContrastPreset.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            if (TextChoice() != "White") return VerificationFailure.At();

            dialog.Close();
            // Checks how the dialog reads a stored value: the lowercase name "white" and the
            // 8-digit #FFFFFFFF both count as White, #EDEDED as Soft white, any other color as
            // Custom…, and empty as Automatic.
            foreach (var (value, expectedChoice) in new[]
                     {
                         ("white", "White"),
                         ("#FFFFFFFF", "White"),
                         ("#EDEDED", "Soft white"),
                         ("#ABCDEF", "Custom…"),
                         ("", "Automatic")
                     })
            {
                store.Settings.TerminalTextColor = value;
                ThemeService.Apply(store.Settings);
                dialog = new AppearanceWindow(store)
                {
                    ShowActivated = false,
                    Opacity = 0
                };
                dialog.Show();
                if (TextChoice() != expectedChoice) return VerificationFailure.At();
                dialog.Close();

                // Opening and closing the dialog must not rewrite the stored string, so "white"
                // stays lowercase rather than being normalized.
                if (store.Settings.TerminalTextColor != value) return VerificationFailure.At();
            }

            // Automatic text color follows the terminal background
            // in both night and day mode.
            foreach (var nightMode in new[] { true, false })
            foreach (var background in new[] { "#000000", "#FFFFFF" })
            {
                store.Settings.TerminalTextColor = "";
                store.Settings.NightMode = nightMode;
                store.Settings.TerminalBackgroundColor = background;
                ThemeService.Apply(store.Settings);

                // Reads the app-wide TerminalText brush that ThemeService.Apply sets; with
                // automatic text it depends only on the background, 192 grey on #000000 and 48
                // grey on #FFFFFF, in night mode and day mode alike.
                var actual = ((System.Windows.Media.SolidColorBrush)Application.Current.Resources["TerminalText"]).Color;
                var expected = background == "#000000"
                    ? Color.FromRgb(192, 192, 192)
                    : Color.FromRgb(48, 48, 48);
                if (actual != expected) return VerificationFailure.At();
            }


            return true;
        }
        finally
        {
            // The last dialog is closed here as well, so an early return midway still tears down
            // both windows before the theme is restored.
            dialog?.Close();
            game.Close();
            ThemeService.Apply(original);
        }

        // First throws if no Run in the Output document has exactly this text, so each expected
        // string must appear as a whole run.
        Run RunFor(string text) => ((RichTextBox)game.FindName("Output")).Document.Blocks.OfType<Paragraph>()
            .SelectMany(p => p.Inlines.OfType<Run>())
            .First(run => run.Text == text);
        // Assumes the run's foreground is a SolidColorBrush.
        Color ColorFor(string text) => ((SolidColorBrush)RunFor(text).Foreground).Color;
        // Reads the label of the selected ComboBoxItem, such as "Automatic" or "Custom…".
        string TextChoice() => ((ComboBoxItem)((ComboBox)dialog!.FindName("TerminalTextChoice")).SelectedItem)
            .Content!.ToString()!;
    }
}
