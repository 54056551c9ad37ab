namespace Legend.Native.Services;

/// <summary>One run of game text with the colours and Wizard highlight that apply to it.</summary>
public sealed record AnsiSpan(string Text, string? Foreground, bool Bold, WizardHighlight Highlight, string? Background);

/// <summary>
/// Wizard highlight kinds. The GS K/L tags mark familiar (help reference) text and
/// M/N mark monster (model) text; the parser and the renderers name them differently.
/// </summary>
public enum WizardHighlight
{
    None,
    /// <summary>
    /// Each alias shares its partner's value, so both names compare equal. Normal is also the
    /// default value.
    /// </summary>
    Normal = None,
    Monster,
    ModelText = Monster,
    Familiar,
    HelpReference = Familiar
}
