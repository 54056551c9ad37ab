using System.Windows;
using System.Windows.Media;
using Legend.Native.Models;

namespace Legend.Native.Services;

// Wargale backgrounds: moss and umber washes over a base colour, composed into one frozen brush.
// Wargale has no artwork; the texture settings set the strength of the wash.
internal static class WargaleAppearance
{
    // Night accent #C9D98F; every other palette #3F6B35.
    internal static Brush Accent(bool night) => Solid(night ? "#C9D98F" : "#3F6B35");

    /// <summary>
    /// With texture off the opacity is 0, and Compose draws only the base colour.
    /// </summary>
    internal static Brush CardBackground(bool useTexture) =>
        Compose(Solid("#1F3A27"), useTexture ? .55 : 0, Wash("#6B7A3A", "#1F3A27", 0));

    /// <summary>
    /// Texture strength is clamped to 0–0.5, so the wash never covers more than half of the "Ink"
    /// brush.
    /// </summary>
    internal static Brush Background(LegendSettings settings) =>
        Compose((Brush)System.Windows.Application.Current.Resources["Ink"],
            settings.UseTexture ? Math.Clamp(settings.TextureOpacity, 0, .5) : 0, Wash("#4E6B3A", "#8A6F45", 90));

    internal static Brush Header(LegendSettings settings) =>
        Compose(Solid(settings.NightMode ? "#1C2C20" : "#E4EAD3"),
            settings.UseTexture ? .12 : 0, Wash("#6B7A3A", "#A08255", 0));

    // Private worlds are meadow green; the shared world is river blue.
    internal static Brush WorldBackground(bool shared) =>
        Compose(Solid(shared ? "#2E4F63" : "#3F6B35"), 1, shared ? Wash("#5C8A9A", "#2E4F63", 90) : Wash("#8FA456", "#3F6B35", 90));

    private static Brush Solid(string hex) => new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));

    private static Brush Wash(string from, string to, double angle) =>
        new LinearGradientBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString(from),
            (Color)System.Windows.Media.ColorConverter.ConvertFromString(to), angle);

    /// <summary>
    /// Both layers fill a 1×1 rectangle; Stretch.Fill scales that square to whatever area the brush
    /// paints.
    /// </summary>
    private static Brush Compose(Brush? baseBrush, double opacity, Brush wash)
    {
        DrawingGroup composite = new();
        Rect bounds = new(new Point(), new Size(1, 1));
        using (DrawingContext context = composite.Open())
        {
            context.DrawRectangle(baseBrush, null, bounds);
            // At opacity 0 the wash is not drawn at all.
            if (opacity > 0)
            {
                context.PushOpacity(opacity);
                context.DrawRectangle(wash, null, bounds);
                context.Pop();
            }
        }
        DrawingBrush brush = new(composite)
        {
            Stretch = Stretch.Fill,
        };
        // Freezing makes the brush read-only, so it can be shared and used off the thread that
        // created it.
        brush.Freeze();
        return brush;
    }
}
