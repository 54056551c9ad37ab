/*
 * Lists the bundled notification sounds and turns saved sound references into file paths. Resolve
 * accepts a fully qualified path, which it normalizes without checking that it exists. It also
 * accepts a preset reference, which it maps under the application base directory. Anything else,
 * or a malformed path, yields null.
 */
using System.IO;

namespace Legend.Native.Services;

/// <summary>Bundled notification sounds and safe resolution of saved sound references.</summary>
internal static class HighlightSounds
{
    internal sealed record Choice(string Label, string File)
    {
        /// <summary>
        /// A list bound to choices shows Label.
        /// </summary>
        public override string ToString() => Label;
    }

    /// <summary>
    /// For example, "bell" becomes "Assets/Sounds/bell.wav".
    /// </summary>
    private static Choice Preset(string label, string name) => new(label, $"Assets/Sounds/{name}.wav");

    internal static string? Resolve(string? file)
    {
        if (string.IsNullOrWhiteSpace(file)) return null;
        try
        {
            if (Path.IsPathFullyQualified(file)) return Path.GetFullPath(file);
            // Slash direction and case are ignored, so "Assets\Sounds\Bell.WAV" matches the Bell
            // preset.
            var choice = Presets.FirstOrDefault(choice =>
                choice.File.Equals(file.Replace('\\', '/'), StringComparison.OrdinalIgnoreCase));
            return choice is null ? null
                : Path.Combine(AppContext.BaseDirectory, choice.File.Replace('/', Path.DirectorySeparatorChar));
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// Label is for display only; File is the relative reference that rules save.
    /// </summary>
    internal static readonly Choice[] Presets =
    [
        Preset("Bell", "bell"),
        Preset("Glass chime", "glass"),
        Preset("Pluck", "pluck"),
        Preset("Click", "click"),
        Preset("Confirmation", "confirmation"),
        Preset("Warning", "warning"),
        Preset("Question", "question"),
        Preset("Drop", "drop"),
        Preset("Rising tone", "rising-tone"),
        Preset("Falling tone", "falling-tone"),
        Preset("Low three tones", "low-three-tones"),
        Preset("Three tones", "three-tones"),
        Preset("Power up", "power-up"),
        Preset("Laser", "laser"),
        Preset("Zap", "zap"),
        new("Digital beep", "Assets/Sounds/digital-beep.mp3")
    ];
}
