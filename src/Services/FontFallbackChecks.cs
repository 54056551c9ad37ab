/*
 * Checks terminal font fallback and checks that the appearance dialog keeps saved font names. A
 * requested font must resolve to a face in which narrow and wide strings measure the same width. A
 * null request must resolve to a source naming Global Monospace. The dialog is then built over a
 * store whose settings name two fonts, and its two combo boxes must show those names. A queued
 * Save click must close the dialog with a true result and leave the names unchanged, and the
 * earlier theme settings are reapplied on every exit path.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Legend.Native.Models;

namespace Legend.Native.Services;

internal static class FontFallbackChecks
{
    public static bool Run()
    {
        var font = ThemeService.ResolveTerminalFont("Legend nonexistent test font 916ab");
        double Measure(string text) => new FormattedText(
            text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface(font, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
            16, Brushes.Black, 1).WidthIncludingTrailingWhitespace;
        // Eight i's and eight W's differ widely in a proportional face, so widths within 0.1 of
        // each other show that the resolved font is monospaced.
        if (Math.Abs(Measure("iiiiiiii") - Measure("WWWWWWWW")) > 0.1) return VerificationFailure.At();
        if (!ThemeService.ResolveTerminalFont(null).Source.Contains("Global Monospace")) return VerificationFailure.At();
        var saved = ThemeService.CurrentSettings;
        AppearanceWindow? window = null;
        try
        {
            var store = new AppStore
            {
                Settings = new LegendSettings
                {
                    TerminalFont = "Legend nonexistent test font 916ab",
                    UiFont = "Legend saved interface font 71ae"
                }
            };
            ThemeService.Apply(store.Settings);
            window = new AppearanceWindow(store) { Opacity = 0, ShowActivated = false };
            var terminal = (ComboBox)window.FindName("FontBox");
            var ui = (ComboBox)window.FindName("UiFontBox");
            if (((ComboBoxItem)terminal.SelectedItem).Content.ToString() != store.Settings.TerminalFont
                || ((ComboBoxItem)ui.SelectedItem).Content.ToString() != store.Settings.UiFont)
                return VerificationFailure.At();
            // Queued before ShowDialog, so the click runs once the modal loop starts dispatching
            // and closes the dialog through its own Save path.
            window.Dispatcher.BeginInvoke(new Action(() => ((Button)window.FindName("SaveAppearanceButton")).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent))));
            if (window.ShowDialog() != true
                || store.Settings.TerminalFont != "Legend nonexistent test font 916ab"
                || store.Settings.UiFont != "Legend saved interface font 71ae")
                return VerificationFailure.At();
        }
        finally { window?.Close(); ThemeService.Apply(saved); }
        return true;
    }
}
