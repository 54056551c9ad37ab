/*
 * Builds frozen DrawingBrush backgrounds by drawing a solid base, then the beach bitmap at a given
 * opacity, then an optional overlay, over a rectangle whose size sets the aspect ratio. The bitmap
 * is loaded once from the Assets folder beside the executable and shared by every brush. When it
 * is missing or unreadable, the brushes are drawn without artwork.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Legend.Native.Models;

namespace Legend.Native.Services;

// Maravilla backgrounds: a base colour with the beach artwork at the theme's
// opacity and an optional overlay, composed into one frozen brush.
internal static class MaravillaAppearance
{
    internal const string AssetName = "maravilla-beach.png";

    /// <summary>
    /// Lazy defers the file read until the first brush is built, and it also caches a null result,
    /// so the file is not checked again.
    /// </summary>
    private static readonly Lazy<BitmapImage?> Artwork = new(LoadArtwork);

    private static BitmapImage? LoadArtwork()
    {
        try
        {
            string path = System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", AssetName);
            if (!File.Exists(path)) return null;
            BitmapImage image = new();
            image.BeginInit();
            // OnLoad reads the file fully inside EndInit, so no file handle stays open; freezing
            // lets every brush share the image.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.UriSource = new Uri(path, UriKind.Absolute);
            image.EndInit();
            image.Freeze();
            return image;
        }
        // A locked, partially copied or corrupt asset leaves Maravilla without artwork instead of crashing.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException or FormatException)
        {
            return null;
        }
    }

    // Night accent #8FDED2; every other palette #17646B.
    internal static Brush Accent(bool night) => Solid(night ? "#8FDED2" : "#17646B");

    internal static Brush CardBackground(bool useArtwork)
    {
        // The card draws the artwork at full opacity under a left-to-right wash whose alpha runs
        // from 238 to 174.
        Brush card = Solid("#123A40");
        LinearGradientBrush wash = new()
        {
            StartPoint = new Point(0, 0.5),
            EndPoint = new Point(1, 0.5),
        };
        wash.GradientStops.Add(new GradientStop(Color.FromArgb(238, 6, 30, 36), 0));
        wash.GradientStops.Add(new GradientStop(Color.FromArgb(174, 6, 30, 36), 1));
        return Compose(card, useArtwork ? 1 : 0, new Size(3, 1), wash);
    }

    /// <summary>
    /// The texture opacity is clamped to the range 0–0.5, so a setting of 0.8 draws at 0.5, and
    /// turning the texture off gives 0.
    /// </summary>
    internal static Brush Background(LegendSettings settings) =>
        Compose((Brush)System.Windows.Application.Current.Resources["Ink"],
            settings.UseTexture ? Math.Clamp(settings.TextureOpacity, 0, .5) : 0,
            new Size(3, 2));

    internal static Brush Header(LegendSettings settings) =>
        Compose(Solid(settings.NightMode ? "#123438" : "#E0F0EB"),
            settings.UseTexture ? .07 : 0, new Size(8, 1));

    private static Brush Solid(string hex) => new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));

    private static Brush Compose(Brush? baseBrush, double opacity, Size size,
        Brush? overlay = null)
    {
        DrawingGroup composite = new();
        Rect bounds = new(new Point(), size);
        using (DrawingContext context = composite.Open())
        {
            context.DrawRectangle(baseBrush, null, bounds);
            // Zero opacity skips the artwork entirely.
            if (opacity > 0 && Artwork.Value is { } bitmap)
            {
                context.PushOpacity(opacity);
                ImageBrush image = new(bitmap)
                {
                    Stretch = Stretch.UniformToFill,
                };
                context.DrawRectangle(image, null, bounds);
                context.Pop();
            }
            if (overlay is not null) context.DrawRectangle(overlay, null, bounds);
        }
        // Stretch.Fill scales the small drawing, such as 3×2, to whatever area the brush paints.
        DrawingBrush brush = new(composite)
        {
            Stretch = Stretch.Fill,
        };
        brush.Freeze();
        return brush;
    }
}
