/*
 * Walks a string one Unicode scalar value at a time and records each character that Describe
 * names, so invisible or unusual characters in a command can be reported with their position and
 * UTF-16 span. Inspect decodes each rune with Rune.DecodeFromUtf16, numbers them from 1 and passes
 * each to Describe, which returns null for ordinary characters. Input with no issues gets the
 * shared Empty instance.
 */
using System.Globalization;
using System.Text;

namespace Legend.Native.Services;

/// <summary>One hidden or unusual character in typed or pasted input. Position counts characters from 1.</summary>
public sealed record InputCharacterIssue(int Position, string Name, int Start, int Length);

/// <summary>The hidden or unusual characters found in one piece of input.</summary>
public sealed class InputCharacterInspection(IReadOnlyList<InputCharacterIssue> issues)
{
    /// <summary>
    /// Inspect returns this one shared instance whenever nothing is found.
    /// </summary>
    public static readonly InputCharacterInspection Empty = new([]);
    public IReadOnlyList<InputCharacterIssue> Issues { get; } = issues;
    public int Count => Issues.Count;
}

/// <summary>Finds characters that would be sent to the game without being visible in the command bar.</summary>
public static class InputCharacterInspector
{
    public static InputCharacterInspection Inspect(string text)
    {
        var issues = new List<InputCharacterIssue>();
        var position = 0;
        for (var start = 0; start < text.Length;)
        {
            // Any status other than Done, such as an unpaired surrogate, marks the character
            // invalid, and start still moves on by the reported length.
            var valid = Rune.DecodeFromUtf16(text.AsSpan(start), out var rune, out var length) == System.Buffers.OperationStatus.Done;
            position++;
            if (Describe(rune, valid) is { } name) issues.Add(new(position, name, start, length));
            start += length;
        }
        return issues.Count == 0 ? InputCharacterInspection.Empty : new(issues);
    }

    private static string? Describe(Rune rune, bool valid)
    {
        if (!valid) return "broken surrogate character";
        // A plain space gets an empty name, which the final return turns into null, so it is never
        // reported even though it is a SpaceSeparator. The listed code points get their own names
        // before the category fallback is tried.
        var name = rune.Value switch
        {
            ' ' => "",
            '\t' => "tab",
            0x00A0 => "no-break space",
            0x00AD => "soft hyphen",
            0x200B => "zero-width space",
            0x200C => "zero-width non-joiner",
            0x200D => "zero-width joiner",
            0x2060 => "word joiner",
            0xFEFF => "zero-width no-break space",
            _ => Rune.GetUnicodeCategory(rune) switch
            {
                UnicodeCategory.Control => "control character",
                UnicodeCategory.Format => "invisible formatting character",
                UnicodeCategory.SpaceSeparator => "unusual space",
                UnicodeCategory.LineSeparator or UnicodeCategory.ParagraphSeparator => "line separator",
                UnicodeCategory.PrivateUse => "private-use character",
                _ => ""
            }
        };
        // U+200B yields "zero-width space (U+200B)". X4 pads to at least four digits, so a value
        // such as U+E0001 prints all five.
        return name.Length == 0 ? null : $"{name} (U+{rune.Value:X4})";
    }
}
