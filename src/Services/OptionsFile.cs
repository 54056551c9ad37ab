/*
 * Turns LegendSettings into an indented JSON options document tagged with a format name and
 * version, and reads such documents back. Export validates the settings and writes a
 * JSON-round-tripped copy. Import caps the input size, checks the format tag, the version and that
 * settings are present, then runs the same Validate before returning them. Validate throws
 * InvalidDataException at the first value that is out of range or not in its allowed list, so a
 * caller gets either fully checked settings or an exception.
 */
using Legend.Native.Models;
using System.IO;
using System.Text.Json;

namespace Legend.Native.Services;

/// <summary>Versioned settings files; profiles, history, and macros are never included.</summary>
public sealed class OptionsFile
{
    /// <summary>
    /// Export writes both defaults. On import, a document without Version deserializes to 1, while
    /// the Format default is bypassed by Import's raw-document check.
    /// </summary>
    public string Format { get; set; } = "Legend.Options"; public int Version { get; set; } = 1;
    public LegendSettings Settings { get; set; }

    /// <summary>
    /// Deep copy made by serializing and deserializing, so the exported object shares no references
    /// with the caller's settings.
    /// </summary>
    public static LegendSettings Copy(LegendSettings settings)
    {
        return JsonSerializer.Deserialize<LegendSettings>(JsonSerializer.Serialize(settings))!;
    }
    public static string Export(LegendSettings settings)
    {
        Validate(settings);
        return JsonSerializer.Serialize(new OptionsFile { Settings = Copy(settings) }, new JsonSerializerOptions { WriteIndented = true });
    }
    public static LegendSettings Import(string json)
    {
        // The length is counted in UTF-16 chars and is checked before any parsing.
        if (json.Length > 1_000_000) throw new InvalidDataException("This options file is too large.");
        // The literal JSON null deserializes to a null object and is rejected here.
        var file = JsonSerializer.Deserialize<OptionsFile>(json) ?? throw new InvalidDataException("This options file is empty.");
        // Format is read from the raw document because the property initializer would otherwise
        // fill in "Legend.Options" when the key is absent. A missing key, any other string, a
        // Version other than 1 and null Settings all give the same error.
        using var document = JsonDocument.Parse(json);
        if (document.RootElement.TryGetProperty("Format", out var format) is false || format.GetString() != "Legend.Options" || file.Version != 1 || file.Settings is null)
            throw new InvalidDataException("Choose a supported Legend .legend-options file exported from Options.");
        Validate(file.Settings);
        return file.Settings;
    }

    public static void Validate(LegendSettings s)
    {
        static void Range(double value, double min, double max, string name)
        {
            // IsFinite rejects NaN and both infinities, and NaN would otherwise pass both
            // comparisons.
            if (!double.IsFinite(value) || value < min || value > max) throw new InvalidDataException($"The {name} setting is outside its supported range.");
        }
        static void Choice(string value, string name, string[] allowed)
        {
            if (!allowed.Contains(value)) throw new InvalidDataException($"The {name} setting is not supported.");
        }
        Range(s.UiFontSize, 8, 32, "interface font size"); Range(s.FontSize, 8, 48, "game font size");
        Range(s.LineSpacing, 1, 2.5, "line spacing"); Range(s.TerminalPadding, 0, 64, "text padding"); Range(s.CornerRadius, 0, 30, "corners");
        Range(s.TerminalOpacity, .1, 1, "text background opacity"); Range(s.TextureOpacity, 0, 1, "texture opacity"); Range(s.ReadingWidth, 0, 4000, "reading width");
        // For example, 0 and 1441 fail, while 1 and 1440 pass.
        if (s.RestIntervalMinutes is < 1 or > 1440) throw new InvalidDataException("The rest interval must be from 1 to 1,440 minutes.");
        // The command must have at least one non-whitespace character, be at most 500 characters
        // long and contain no control characters such as CR or LF.
        if (string.IsNullOrWhiteSpace(s.RestCommand) || s.RestCommand.Length > 500 || s.RestCommand.Any(ch => ch is '\n' or '\r' || char.IsControl(ch)))
            throw new InvalidDataException("The rest command must be one line of visible text.");
        Choice(s.Theme, "theme", ["atlas", "ember", "verdant", "moonlit"]); Choice(s.CursorStyle, "cursor", ["flashing", "visible", "hidden"]);
        Choice(s.UiDensity, "spacing", ["compact", "comfortable", "spacious"]); Choice(s.TerminalFontWeight, "font weight", ["regular", "medium", "semibold", "bold"]);
        Choice(s.CommandTextStyle, "command text", ["accent", "terminal", "muted"]); Choice(s.TerminalFrameStyle, "frame", ["none", "subtle", "defined"]);
        // The prefix must be exactly one char, so a null, empty, two-character, space or tab
        // prefix fails.
        if (s.ScriptPrefix is null || s.ScriptPrefix.Length != 1 || char.IsWhiteSpace(s.ScriptPrefix[0]) || char.IsControl(s.ScriptPrefix[0]))
            throw new InvalidDataException("The script prefix must be one visible character.");
        // An empty or whitespace font name passes. Any other name is refused if it contains a
        // slash, backslash or colon, so a path or URL cannot be stored as a font name.
        foreach (var font in new[] { s.UiFont, s.TerminalFont })
            if (!string.IsNullOrWhiteSpace(font) && (font.Length > 256 || font.Any(char.IsControl) || font.Contains('/') || font.Contains('\\') || font.Contains(':')))
                throw new InvalidDataException("The font name is not valid. Choose an installed font name.");
        // Colors may be empty but not null, and non-empty values of up to 32 characters must parse
        // through ThemeService.TryColor.
        foreach (var color in new[] { s.AccentColor, s.TerminalTextColor, s.TerminalBackgroundColor, s.SpecialHighlightColor })
            if (color is null || color.Length > 32 || (color.Length > 0 && !ThemeService.TryColor(color, out _)))
                throw new InvalidDataException("An options color is not valid.");
    }
}
