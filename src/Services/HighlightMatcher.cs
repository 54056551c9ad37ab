/*
 * Maps each character of a line to the highlight rule that colors it, and later rules override
 * earlier ones where they overlap.
 */
using Legend.Native.Models;

namespace Legend.Native.Services;

public static class HighlightMatcher
{
    public static HighlightRule?[] Match(string text, IEnumerable<HighlightRule> rules)
    {
        var matches = new HighlightRule?[text.Length];
        foreach (var rule in rules)
        {
            if (string.IsNullOrEmpty(rule.Text)) continue;
            var comparison = rule.CaseSensitive
                ? StringComparison.Ordinal
                : StringComparison.OrdinalIgnoreCase;
            // Matches don't overlap: with rule aa in the text aaa, only indices 0 and 1 are
            // marked.
            var start = text.IndexOf(rule.Text, comparison);
            while (start >= 0)
            {
                if (rule.HighlightWholeLine)
                {
                    // A single occurrence of a whole-line rule claims every character.
                    Array.Fill(matches, rule);
                    break;
                }
                for (var index = start; index < start + rule.Text.Length; index++) matches[index] = rule;
                start = text.IndexOf(rule.Text, start + rule.Text.Length, comparison);
            }
        }
        return matches;
    }
}
