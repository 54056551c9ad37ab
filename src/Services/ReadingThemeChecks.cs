/*
 * Opens a hidden session with the room pane showing and steps through four themes, night and day,
 * and four reading widths, 32 settings in all. Each setting is applied through ThemeService.Apply,
 * and the live controls are checked after the dispatcher has caught up. The user's settings are
 * read first and reapplied in finally, so the checks leave the theme as it was.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using Legend.Native.Models;

namespace Legend.Native.Services;

/// <summary>
/// In every theme, by day and night, an open session's reading column follows the reading width
/// (kept between 640 and 1800), line spacing, padding and text size, the game text and the
/// "Reading paused" notice stay readable on the terminal, and the room pane follows the same type.
/// </summary>
internal static class ReadingThemeChecks
{
    public static async Task<bool> Run()
    {
        var initial = ThemeService.CurrentSettings;
        var game = new SessionWindow(new ConnectionProfile { Name = "Reading theme checks" }, new AppStore()) { ShowActivated = false, Opacity = 0 };
        try
        {
            game.Show();
            game.ShowRoom();
            var column = (Grid)game.FindName("ReadingColumn");
            var output = (RichTextBox)game.FindName("Output");
            var notice = (TextBlock)game.FindName("ReadingNoticeText");
            // The room pane's text box is reached through the floating control's Body: a
            // ContentControl holding a Border whose child Grid has exactly one RichTextBox.
            var room = ((Grid)((Border)((ContentControl)game.FloatingControls["room"].FindName("Body")!).Content).Child).Children.OfType<RichTextBox>().Single();
            foreach (var theme in new[] { "atlas", "ember", "verdant", "moonlit" })
            foreach (var night in new[] { true, false })
            foreach (var (width, expected) in new[] { (400d, 640d), (900d, 900d), (5000d, 1800d), (0d, double.PositiveInfinity) })
            {
                ThemeService.Apply(new LegendSettings
                {
                    Theme = theme, NightMode = night, ReadingWidth = width, LineSpacing = 1.5, TerminalPadding = 20, FontSize = 17
                });
                // Yielding at Background priority lets the resource changes reach the controls
                // before they are read.
                await Dispatcher.Yield(DispatcherPriority.Background);
                var resources = Application.Current.Resources;
                // TerminalSurface is combined with Ink through ThemeService.Composite to get the
                // backdrop that contrast is measured against.
                var surface = ThemeService.Composite(((SolidColorBrush)resources["TerminalSurface"]).Color, ((SolidColorBrush)resources["Ink"]).Color);
                // Line height must be 17 × 1.5 = 25.5 within .01. Game text needs a contrast of
                // 4.5:1. The notice must sit in a Panel inside a Border with a solid background
                // and reach 3:1 against that background combined with Ink.
                if (column.MaxWidth != expected
                    || column.HorizontalAlignment != (width > 0 ? HorizontalAlignment.Center : HorizontalAlignment.Stretch)
                    || Math.Abs(output.Document.LineHeight - 17 * 1.5) > .01 || output.Padding != new Thickness(20) || output.FontSize != 17
                    || room.FontSize != 17 || Math.Abs(room.Document.LineHeight - 17 * 1.5) > .01
                    || ThemeService.ContrastRatio(((SolidColorBrush)resources["TerminalText"]).Color, surface) < 4.5
                    || notice.Foreground is not SolidColorBrush text || notice.Parent is not Panel { Parent: Border { Background: SolidColorBrush back } }
                    || ThemeService.ContrastRatio(text.Color, ThemeService.Composite(back.Color, ((SolidColorBrush)resources["Ink"]).Color)) < 3)
                    return VerificationFailure.At();
            }
            return true;
        }
        finally
        {
            // Reapplies the user's own settings even when a check failed partway.
            ThemeService.Apply(initial);
            game.Close();
        }
    }
}
