/*
 * Scripts a HighlightWindow and its color picker to check how colors move from the picker to the
 * editor fields and then to the saved rule. Run edits a saved rule through the sliders, the code
 * box and the palette. It then checks that only the add button writes to the rule and that the
 * colors survive a JSON round trip. OpenPicker queues a picker script before pressing a picker
 * button, and Check turns a failed expectation into an exception that OpenPicker catches. The
 * finally block closes the window and restores the theme settings saved at the start.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Legend.Native.Models;

namespace Legend.Native.Services;

internal static class HighlightColorChecks
{
    internal static bool Run()
    {
        var store = new AppStore();
        var savedRule = new HighlightRule
        {
            Text = "dragon", Foreground = "#807F33CC", Background = "Navy",
            SoundFile = "missing-player-sound.wav", CaseSensitive = true, HighlightWholeLine = true
        };
        store.Highlights.Add(savedRule);
        var window = new HighlightWindow(store, selectedText: null);
        var original = ThemeService.CurrentSettings;
        try
        {
            window.Show();
            window.UpdateLayout();
            var rules = (ListBox)window.FindName("Rules")!;
            // Selecting the rule fills the editor fields, and the pickers open from those fields.
            rules.SelectedItem = savedRule;
            var foreground = (TextBox)window.FindName("ForegroundBox")!;
            var background = (TextBox)window.FindName("BackgroundBox")!;
            var addButton = (Button)window.FindName("AddHighlightButton")!;
            if (!OpenPicker(window, "Foreground", picker =>
            {
                Check(picker.SelectedColor == Color.FromArgb(0x80, 0x7F, 0x33, 0xCC),
                    "saved alpha initialization");
                ((Slider)picker.FindName("RedSlider")!).Value = 42;
                ((Slider)picker.FindName("GreenSlider")!).Value = 130;
                ((Slider)picker.FindName("BlueSlider")!).Value = 224;
                // Only the RGB sliders moved, so the saved 0x80 alpha stays; 42, 130 and 224 are
                // 2A, 82 and E0 in hex, which gives the #802A82E0 accepted below.
                Check(picker.SelectedColor == Color.FromArgb(0x80, 42, 130, 224),
                    "custom RGB and retained opacity");
                var code = (TextBox)picker.FindName("ColorCodeBox")!;
                code.Text = "invalid color";
                Check(!((Button)picker.FindName("AcceptButton")!).IsEnabled, "invalid input cannot be accepted");
                code.Clear();
                Check(!((Button)picker.FindName("AcceptButton")!).IsEnabled, "empty input cannot be accepted");
                code.Text = "#802A82E0";
                Check(((Button)picker.FindName("AcceptButton")!).IsEnabled, "valid input recovers");
                Click(picker, "AcceptButton");
            })) return false;
            // Accept writes only to the text box, so the rule still holds #807F33CC and the
            // untouched background field stays Navy.
            if (foreground.Text != "#802A82E0" || background.Text != "Navy" || savedRule.Foreground != "#807F33CC")
                return VerificationFailure.At();
            var preview = (TextBlock)window.FindName("HighlightPreview")!;
            if (((SolidColorBrush)preview.Foreground).Color != Color.FromArgb(0x80, 42, 130, 224)) return VerificationFailure.At();
            if (!OpenPicker(window, "Background", picker =>
            {
                Check(picker.SelectedColor == Colors.Navy, "named color initialization");
                var palette = (WrapPanel)picker.FindName("Palette")!;
                palette.Children.OfType<Button>().Single(item => item.Content.ToString() == "Coral")
                    .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                Check(picker.SelectedColor == Colors.Coral, "palette selection");
                // Cancel discards the Coral pick, so the field must still read Navy.
                Click(picker, "CancelButton");
            }) || background.Text != "Navy") return VerificationFailure.At();
            if (!OpenPicker(window, "Background", picker =>
            {
                ((TextBox)picker.FindName("ColorCodeBox")!).Text = "#001122";
                Click(picker, "AcceptButton");
            }) || background.Text != "#001122") return VerificationFailure.At();
            // With a rule selected, add updates that rule in place instead of appending, so the
            // count stays 1 and the sound file and both flags survive.
            addButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            if (store.Highlights.Count != 1 || savedRule.Foreground != "#802A82E0" ||
                savedRule.Background != "#001122" || savedRule.SoundFile != "missing-player-sound.wav" ||
                !savedRule.CaseSensitive || !savedRule.HighlightWholeLine)
                return VerificationFailure.At();
            var json = JsonSerializer.Serialize(store);
            var loaded = JsonSerializer.Deserialize<AppStore>(json)!;
            var persisted = loaded.Highlights.Single();
            if (persisted.Foreground != savedRule.Foreground || persisted.Background != savedRule.Background ||
                persisted.SoundFile != savedRule.SoundFile) return VerificationFailure.At();
            rules.SelectedItem = savedRule;
            // Closing the picker without Accept or Cancel must leave this partial text in place.
            foreground.Text = "incomplete";
            if (!OpenPicker(window, "Foreground", picker => picker.Close()) || foreground.Text != "incomplete")
                return VerificationFailure.At();
            ((TextBox)window.FindName("MatchBox")!).Text = "unsaved";
            // Closing the editor drops the unsaved match text, and the rule keeps what the last
            // add wrote.
            window.Close();
            if (savedRule.Text != "dragon" || savedRule.Foreground != "#802A82E0") return VerificationFailure.At();
            // This editor is opened with text and no selected rule, so its add appends a second
            // rule.
            window = new HighlightWindow(store, "new rule");
            window.Show();
            if (!OpenPicker(window, "Foreground", picker =>
            {
                ((TextBox)picker.FindName("ColorCodeBox")!).Text = "Coral";
                Click(picker, "AcceptButton");
            })) return false;
            Click(window, "AddHighlightButton");
            // The named color Coral typed into the code box is stored as #FF7F50.
            if (store.Highlights.Count != 2 || store.Highlights[1].Foreground != "#FF7F50" ||
                !ReferenceEquals(store.Highlights[0], savedRule)) return VerificationFailure.At();
            // With a larger font and spacious density, the picker at its minimum size should still
            // scroll its content and lay out the Accept button; the original settings are restored
            // in finally.
            ThemeService.Apply(new LegendSettings { UiFontSize = 18, UiDensity = "spacious" });
            if (!OpenPicker(window, "Background", picker =>
                {
                    picker.Width = picker.MinWidth;
                    picker.Height = picker.MinHeight;
                    picker.UpdateLayout();
                    var scroller = ((DockPanel)picker.Content).Children
                        .OfType<ScrollViewer>().Single();
                    Check(scroller.ScrollableHeight > 0 && ((Button)picker.FindName("AcceptButton")!).ActualWidth > 0,
                        "small window scrolls with actions visible");
                    Click(picker, "CancelButton");
                }))
                return false;
            return true;
        }
        finally
        {
            window.Close();
            ThemeService.Apply(original);
        }
    }

    private static bool OpenPicker(HighlightWindow window, string target, Action<ColorPickerWindow> action)
    {
        Exception? failure = null;
        // The script is queued before the click and runs at ApplicationIdle, by which time the
        // picker must be among the window's owned windows.
        window.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, () =>
        {
            var picker = window.OwnedWindows.OfType<ColorPickerWindow>().SingleOrDefault();
            // Exceptions are stored in failure instead of escaping the dispatcher callback, and
            // the picker is closed rather than left open.
            try { Check(picker != null, "picker button opens owned dialog"); action(picker!); }
            catch (Exception exception) { failure = exception; picker?.Close(); }
        });
        Click(window, target + "PickerButton");
        if (failure == null) return true;
        // The full exception is appended to native-verification-errors.txt in the working
        // directory before the failure is reported.
        File.AppendAllText(Path.Combine(Environment.CurrentDirectory, "native-verification-errors.txt"),
            $"{failure}\n");
        return VerificationFailure.At();
    }

    private static void Click(Window window, string name) =>
        ((Button)window.FindName(name)!).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    private static void Check(bool condition, string message)
    {
        // Throwing stops a picker script at once and passes the message to OpenPicker's catch.
        if (!condition) throw new InvalidOperationException(message);
    }
}
