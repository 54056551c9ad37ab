/*
 * Turns a settings object into WPF application-wide resources (palette brushes, paddings, corner
 * radii and fonts), and derives readable text colors from the backgrounds it has just written.
 * Apply is the entry point, and its steps must stay in order. It stores the settings in
 * CurrentSettings, writes the palette, and then builds derived brushes by reading earlier keys
 * such as Ink, Gold and TerminalSurface back out of Application.Current.Resources. The contrast
 * and compositing helpers are public: TryColor is also used to check timer colors, and
 * SpecialHighlightInk can be called on its own once the resources exist.
 */
using System;
using System.IO;
using System.Linq;
using Legend.Native.Models;
using Media = System.Windows.Media;
using Windows = System.Windows;

namespace Legend.Native.Services;

public static class ThemeService
{
    /// <summary>
    /// WPF reads a comma-separated family list as a fallback chain, so a preferred font "X" becomes
    /// "X, Consolas, Global Monospace", and a glyph missing from X is drawn from the next family.
    /// </summary>
    public static Media.FontFamily ResolveTerminalFont(string? preferred) =>
        new(string.IsNullOrWhiteSpace(preferred)
            ? "Consolas, Global Monospace"
            : $"{preferred}, Consolas, Global Monospace");

    /// <summary>
    /// This is shared state: ApplySpecialHighlights reads this property rather than the settings
    /// passed to Apply, so it always reflects the most recent Apply call.
    /// </summary>
    public static LegendSettings CurrentSettings { get; private set; } = new();

    /// <summary>
    /// Raised once, after every resource key has been rewritten, so subscribers see a complete
    /// theme.
    /// </summary>
    public static event Action? AppearanceChanged;

    public static void Apply(LegendSettings settings)
    {
        // This must be assigned before anything else, because ApplySpecialHighlights further down
        // reads CurrentSettings.
        CurrentSettings = settings;
        ApplyPalette(settings.NightMode, settings.Theme, settings.AccentColor);
        // The radius is kept in 0..12, so a setting of 20 gives Control 12, Panel 15 and Small 10,
        // while a setting of 1 gives Small 0 through the Math.Max below.
        var radius = Math.Clamp(settings.CornerRadius, 0, 12);
        Windows.Application.Current.Resources["UiFontSize"] = Math.Clamp(settings.UiFontSize, 10, 18);
        Windows.Application.Current.Resources["UiFontFamily"] = new Media.FontFamily(string.IsNullOrWhiteSpace(settings.UiFont) ? "Segoe UI" : settings.UiFont);
        Windows.Application.Current.Resources["ControlRadius"] = new Windows.CornerRadius(radius);
        Windows.Application.Current.Resources["PanelRadius"] = new Windows.CornerRadius(radius + 3);
        Windows.Application.Current.Resources["SmallRadius"] = new Windows.CornerRadius(Math.Max(0, radius - 2));
        // Any density other than compact or spacious, case-insensitive, takes the middle values;
        // for example "normal" gives a ControlPadding of 14 horizontal and 8 vertical.
        var compact = settings.UiDensity.Equals("compact", StringComparison.OrdinalIgnoreCase);
        var spacious = settings.UiDensity.Equals("spacious", StringComparison.OrdinalIgnoreCase);
        Windows.Application.Current.Resources["ControlPadding"] = Padding(compact ? 10 : spacious ? 18 : 14, compact ? 5 : spacious ? 11 : 8);
        Windows.Application.Current.Resources["InputPadding"] = Padding(compact ? 7 : spacious ? 12 : 9, compact ? 5 : spacious ? 9 : 7);
        Windows.Application.Current.Resources["MenuPadding"] = Padding(compact ? 12 : spacious ? 18 : 14, compact ? 6 : spacious ? 10 : 8);
        Windows.Application.Current.Resources["ItemPadding"] = Padding(compact ? 7 : spacious ? 13 : 10, compact ? 4 : spacious ? 9 : 7);
        // Status colors depend only on night mode, not on the theme, so they stay recognisable
        // across palettes.
        Set("Success", settings.NightMode ? "#7CCF9A" : "#237A46");
        Set("Danger", settings.NightMode ? "#F08B83" : "#A33A34");
        Set("Info", settings.NightMode ? "#78BCE8" : "#246B99");
        // This runs after ApplyPalette because it reads the Gold, Panel and Text brushes that the
        // palette just wrote.
        ApplyAccentResources();
        // A terminal background that does not parse is ignored, and the palette's TerminalSurface
        // stays in place.
        if (TryColor(settings.TerminalBackgroundColor, out _))
        {
            Set("TerminalSurface", settings.TerminalBackgroundColor);
        }
        // The opacity scales the brush's existing alpha rather than replacing it; for example, the
        // dark default #EC… has alpha 236, and an opacity of 0.8 gives 189.
        ApplyOpacity("TerminalSurface", settings.TerminalOpacity);
        ApplyTerminalText(settings);
        // The outer command frame has its own contrast rules. A dedicated
        // neutral field behind TextBox inherits the terminal's derived text
        // color without turning the boundary into a terminal-background loop.
        ApplyOpacity("CommandSurface", Math.Min(1, settings.TerminalOpacity + 0.08));
        // Composite drops alpha, so background is the opaque color actually seen: CommandSurface
        // laid over Ink.
        var background = Composite(((Media.SolidColorBrush)Windows.Application.Current.Resources["CommandSurface"]!).Color, ((Media.SolidColorBrush)Windows.Application.Current.Resources["Ink"]!).Color);
        // For example, a background of #111F28 has a weighted value of about 29, which is below
        // 128, so it is lightened by 12 to #1D2B34.
        var field = OffsetCommandField(background);
        Windows.Application.Current.Resources["CommandFieldSurface"] = new Media.SolidColorBrush(field);
        var gold = ((Media.SolidColorBrush)Windows.Application.Current.Resources["Gold"]!).Color;
        // Gold is used for command text only if it reaches the 4.5:1 ratio against both the frame
        // and the offset field; otherwise the plain Text brush is used.
        Windows.Application.Current.Resources["CommandTextAccent"] = ContrastRatio(gold, background) >= 4.5 && ContrastRatio(gold, field) >= 4.5
            ? Windows.Application.Current.Resources["Gold"]!
            : Windows.Application.Current.Resources["Text"]!;
        ApplySpecialHighlights();
        AppearanceChanged?.Invoke();
    }

    /// <summary>
    /// This shortcut replaces CurrentSettings with a fresh LegendSettings, so every other setting
    /// falls back to that type's defaults.
    /// </summary>
    public static void Apply(bool night, string theme = "atlas") => Apply(new LegendSettings { NightMode = night, Theme = theme });

    private static void ApplyPalette(bool night, string theme, string accent)
    {
        // Each row holds eight colors in the same order as the names array below. Theme matching
        // is case-insensitive, and an unknown theme falls to the last two rows, chosen by night
        // mode.
        var values = (theme.ToLowerInvariant(), night) switch
        {
            ("ember", true) => new[] { "#17100E", "#E6201713", "#4A3128", "#EBDDD3", "#A98E80", "#DF7E49", "#F2120B09", "#F21D1410" },
            ("verdant", true) => new[] { "#07130F", "#E60C1D17", "#29483B", "#D9E5DC", "#829D8C", "#78B68F", "#F205100C", "#F20A1913" },
            ("moonlit", true) => new[] { "#0A0D1D", "#E6141730", "#3D4161", "#E9E8F2", "#9896AF", "#AFA1FF", "#F2080A19", "#F2111329" },
            ("ember", false) => new[] { "#E8DDD2", "#FFF7F0", "#CBB8A9", "#2A1D18", "#735F55", "#A64E28", "#FFFDF8F2", "#FFF4EBE2" },
            ("verdant", false) => new[] { "#DDE8DF", "#F4FAF5", "#B9CABB", "#17271F", "#587061", "#3E7A55", "#FFF9FCF9", "#FFEEF5EF" },
            ("moonlit", false) => new[] { "#E7E5F1", "#FAF9FF", "#C7C3D8", "#23213A", "#69657C", "#6E58B5", "#FFFCFBFF", "#FFF3F1FA" },
            (_, true) => new[] { "#09131B", "#E60E1C25", "#2B3A43", "#E8E5DA", "#82919A", "#D6A84D", "#EC081219", "#F2111F28" },
            _ => new[] { "#E6E0D2", "#F5F1E8", "#C5BDAE", "#19272E", "#60717A", "#9B6820", "#FFFAF8F2", "#FFF2EEE4" },
        };
        // Only index 5, Gold, is overridden, and only when the accent string parses.
        if (TryColor(accent, out _))
        {
            values[5] = accent;
        }
        var names = new[] { "Ink", "Panel", "Line", "Text", "Muted", "Gold", "TerminalSurface", "CommandSurface" };
        for (var index = 0; index < names.Length; index++)
        {
            Set(names[index], values[index]);
        }
    }

    /// <summary>
    /// The result is either the plain Ink brush or Ink with a theme texture drawn over it. The Ink
    /// fallback covers both a disabled texture and a missing asset file.
    /// </summary>
    public static Media.Brush CreateBackground(LegendSettings settings)
    {
        if (!settings.UseTexture)
        {
            return (Media.Brush)Windows.Application.Current.Resources["Ink"];
        }
        var theme = settings.Theme.ToLowerInvariant();
        var file = theme switch
        {
            "ember" => "ember-archive.png",
            "verdant" => "verdant-depths.png",
            "moonlit" => "moonlit-observatory.png",
            _ => "midnight-atlas.png",
        };
        var path = System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", file);
        if (!System.IO.File.Exists(path))
        {
            return (Media.Brush)Windows.Application.Current.Resources["Ink"];
        }

        var floor = (Media.SolidColorBrush)Windows.Application.Current.Resources["Ink"]!;
        var art = new Media.ImageBrush(new System.Windows.Media.Imaging.BitmapImage(new Uri(path)))
        {
            Stretch = Media.Stretch.UniformToFill,
            TileMode = Media.TileMode.None,
        };
        // Both layers are drawn into a 1×1 rectangle, and the DrawingBrush's Fill stretch then
        // scales that unit drawing to whatever area it paints.
        var group = new Media.DrawingGroup();
        using (var context = group.Open())
        {
            var bounds = new System.Windows.Rect(0, 0, 1, 1);
            context.DrawRectangle(floor, null, bounds);
            // The texture opacity is limited to 0..0.5, so Ink always shows through at least half.
            context.PushOpacity(Math.Clamp(settings.TextureOpacity, 0, 0.5));
            context.DrawRectangle(art, null, bounds);
            context.Pop();
        }

        return new Media.DrawingBrush(group) { Stretch = Media.Stretch.Fill };
    }

    /// <summary>
    /// ColorConverter accepts named colors and hex forms such as #RGB, #RRGGBB and #AARRGGBB. Any
    /// parse exception yields false and a default color.
    /// </summary>
    public static bool TryColor(string value, out Media.Color color)
    {
        try
        {
            color = (Media.Color)Media.ColorConverter.ConvertFromString(value)!;
            return true;
        }
        catch
        {
            color = default;
            return false;
        }
    }

    /// <summary>
    /// This is the WCAG relative-luminance contrast ratio. It ranges from 1 for identical colors to
    /// 21 for black against white, and it ignores alpha, so callers composite first.
    /// </summary>
    public static double ContrastRatio(Media.Color first, Media.Color second)
    {
        static double Channel(byte channel)
            => channel / 255.0 is var c && c <= 0.04045 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
        static double Lum(Media.Color color) => 0.2126 * Channel(color.R) + 0.7152 * Channel(color.G) + 0.0722 * Channel(color.B);
        var a = Lum(first);
        var b = Lum(second);
        return (Math.Max(a, b) + 0.05) / (Math.Min(a, b) + 0.05);
    }

    /// <summary>
    /// The weighting is applied to raw 0–255 channels without gamma, unlike ContrastRatio; 128
    /// splits dark from light, and each channel is clamped so the ±12 shift never wraps.
    /// </summary>
    public static Media.Color OffsetCommandField(Media.Color background)
    {
        var luminance = background.R * 0.2126 + background.G * 0.7152 + background.B * 0.0722;
        int delta = luminance < 128 ? 12 : -12;
        static byte Clamp(int value) => (byte)Math.Clamp(value, 0, 255);
        return Media.Color.FromRgb(Clamp(background.R + delta), Clamp(background.G + delta), Clamp(background.B + delta));
    }

    /// <summary>
    /// Matching is case-insensitive, and null or any unrecognised value gives Normal.
    /// </summary>
    public static Windows.FontWeight ResolveFontWeight(string? value) => (value ?? "").ToLowerInvariant() switch
    {
        "medium" => Windows.FontWeights.Medium,
        "semibold" => Windows.FontWeights.SemiBold,
        "bold" => Windows.FontWeights.Bold,
        _ => Windows.FontWeights.Normal,
    };

    /// <summary>
    /// This is standard source-over blending using only the front alpha; the result is opaque. For
    /// example, white with alpha 128 (about 0.502) over black gives channels of Round(255 × 0.502)
    /// = 128.
    /// </summary>
    public static Media.Color Composite(Media.Color front, Media.Color back)
    {
        double alpha = front.A / 255.0;
        static byte Mix(double overlay, double lower, double opacity) =>
            (byte)Math.Round(overlay * opacity + lower * (1 - opacity));
        return Media.Color.FromRgb(
            Mix(front.R, back.R, alpha),
            Mix(front.G, back.G, alpha),
            Mix(front.B, back.B, alpha));
    }

    private static void ApplyAccentResources()
    {
        var resources = Windows.Application.Current.Resources;
        var accent = ((Media.SolidColorBrush)resources["Gold"]!).Color;
        // Black or white is chosen, whichever contrasts more with the accent, and a tie goes to
        // black.
        var foreground = ContrastRatio(accent, Media.Colors.Black) >= ContrastRatio(accent, Media.Colors.White) ? Media.Colors.Black : Media.Colors.White;
        // Alpha 0x50 is 80/255, about 31% opacity, which gives a tinted accent wash.
        resources["AccentSoft"] = new Media.SolidColorBrush(Media.Color.FromArgb(0x50, accent.R, accent.G, accent.B));
        resources["AccentOn"] = new Media.SolidColorBrush(foreground);
        // Overriding the SystemColors keys makes standard WPF selection highlights and menus
        // follow the theme.
        resources[Windows.SystemColors.HighlightBrushKey] = new Media.SolidColorBrush(accent);
        resources[Windows.SystemColors.HighlightTextBrushKey] = new Media.SolidColorBrush(foreground);
        resources[Windows.SystemColors.MenuBrushKey] = resources["Panel"]!;
        resources[Windows.SystemColors.MenuTextBrushKey] = resources["Text"]!;
    }

    private static void ApplyTerminalText(LegendSettings settings)
    {
        var resources = Windows.Application.Current.Resources;
        // This uses the same opaque terminal background as the command frame, here TerminalSurface
        // over Ink.
        var background = Composite(((Media.SolidColorBrush)resources["TerminalSurface"]!).Color, ((Media.SolidColorBrush)resources["Ink"]!).Color);
        var requested = System.Windows.Media.Color.FromRgb(192, 192, 192);
        var fallback = System.Windows.Media.Color.FromRgb(48, 48, 48);
        // Light gray is tried first, then dark gray, then black. On a mid-gray #808080, 192-gray
        // scores about 2.2, 48-gray about 3.3, and black about 5.3, so black is chosen.
        var rankedText = ContrastRatio(requested, background) >= 4.5 ? requested : fallback;
        if (ContrastRatio(rankedText, background) < 4.5)
        {
            rankedText = System.Windows.Media.Colors.Black;
        }
        // A parsable TerminalTextColor always wins, even if its contrast is below 4.5.
        resources["TerminalText"] = new Media.SolidColorBrush(
            ThemeService.TryColor(settings.TerminalTextColor, out var explicitText) ? explicitText : rankedText);
    }

    private static void ApplySpecialHighlights()
    {
        var resources = Windows.Application.Current.Resources;
        var background = Composite(((Media.SolidColorBrush)resources["TerminalSurface"]!).Color, ((Media.SolidColorBrush)resources["Ink"]!).Color);
        // The starting color is the requested one with its alpha removed if it parses; otherwise
        // it is the light default on dark backgrounds and the dark default on light ones.
        // SpecialHighlightInk then adjusts that start.
        static void Token(string key, string light, string dark, string? requested, System.Windows.ResourceDictionary resources, Media.Color background)
        {
            TryColor(light, out var lightColor);
            TryColor(dark, out var darkColor);
            var prefersLight = ContrastRatio(Media.Colors.White, background) >= ContrastRatio(Media.Colors.Black, background);
            var start = requested is not null && TryColor(requested, out var choice)
                ? Media.Color.FromRgb(choice.R, choice.G, choice.B)
                : prefersLight ? lightColor : darkColor;
            resources[key] = new Media.SolidColorBrush(SpecialHighlightInk(start));
        }
        Token("MonsterText", "#FFFF00", "#777700", CurrentSettings.SpecialHighlightColor, resources, background);
        // Familiar text passes no requested color, so it always starts from its built-in pair.
        Token("FamiliarText", "#9BD3A0", "#24613B", null, resources, background);
        // The bold option overrides the terminal font weight; otherwise special text matches it.
        resources["SpecialTextWeight"] = CurrentSettings.SpecialHighlightBold ? Windows.FontWeights.Bold : ResolveFontWeight(CurrentSettings.TerminalFontWeight);
    }

    /// <summary>
    /// This reads TerminalSurface and Ink from the current resources, so it is meaningful only
    /// after Apply has written them. A start color that already reaches 4.5:1 is returned unchanged
    /// apart from being made opaque.
    /// </summary>
    public static Media.Color SpecialHighlightInk(Media.Color start)
    {
        var resources = Windows.Application.Current.Resources;
        var background = Composite(((Media.SolidColorBrush)resources["TerminalSurface"]!).Color, ((Media.SolidColorBrush)resources["Ink"]!).Color);
        var target = ContrastRatio(Media.Colors.White, background) >= ContrastRatio(Media.Colors.Black, background)
            ? Media.Colors.White
            : Media.Colors.Black;
        var color = Media.Color.FromRgb(start.R, start.G, start.B);
        // Each step moves 5% further toward black or white. The loop always ends readable: the
        // white and black ratios against any background multiply to 21, so the better one is at
        // least about 4.58, and step 20 reaches that target exactly.
        for (var step = 1; step <= 20 && ContrastRatio(color, background) < 4.5; step++)
        {
            var progress = step / 20.0;
            color = Media.Color.FromRgb(
                (byte)Math.Round(start.R + (target.R - start.R) * progress),
                (byte)Math.Round(start.G + (target.G - start.G) * progress),
                (byte)Math.Round(start.B + (target.B - start.B) * progress));
        }
        return color;
    }

    /// <summary>
    /// Unlike TryColor, this throws on bad input; it is only reached with literal palette strings
    /// or values that TryColor has already accepted.
    /// </summary>
    private static void Set(string key, string value)
        => Windows.Application.Current.Resources[key] = new Media.SolidColorBrush((Media.Color)Media.ColorConverter.ConvertFromString(value)!);

    private static Windows.Thickness Padding(double horizontal, double vertical)
        => new(horizontal, vertical, horizontal, vertical);

    /// <summary>
    /// The factor is clamped to 0.6..1, so a requested opacity of 0.3 still keeps 60% of the alpha.
    /// </summary>
    private static void ApplyOpacity(string key, double opacity)
    {
        var source = ((Media.SolidColorBrush)Windows.Application.Current.Resources[key]!).Color;
        Windows.Application.Current.Resources[key] = new Media.SolidColorBrush(Media.Color.FromArgb((byte)Math.Round(source.A * Math.Clamp(opacity, 0.6, 1.0)), source.R, source.G, source.B));
    }
}
