/*
 * Maps character conditions between CharacterStatus flag values, display labels and the text forms
 * the game sends. Items fixes each flag's label, role string and listing order. Describe uses that
 * order to build a summary. FromName converts one word, and FromWizard folds a string of letters
 * into combined flags.
 */
namespace Legend.Native.Services;

public static class CharacterStatuses
{
    /// <summary>
    /// Describe lists labels in this order, and Slowed is shown as "Revival sickness".
    /// </summary>
    public static readonly IReadOnlyList<(CharacterStatus Status, string Label, string Role)> Items =
    [
        (CharacterStatus.Dead, "Dead", "Danger"),
        (CharacterStatus.Stunned, "Stunned", "Danger"),
        (CharacterStatus.Webbed, "Webbed", "Danger"),
        (CharacterStatus.Bleeding, "Bleeding", "Danger"),
        (CharacterStatus.LyingDown, "Lying down", "Info"),
        (CharacterStatus.Sitting, "Sitting", "Info"),
        (CharacterStatus.Kneeling, "Kneeling", "Info"),
        (CharacterStatus.Hidden, "Hidden", "Success"),
        (CharacterStatus.Invisible, "Invisible", "Info"),
        (CharacterStatus.Grouped, "Grouped", "Gold"),
        (CharacterStatus.Incapacitated, "Incapacitated", "Danger"),
        (CharacterStatus.Resting, "Resting", "Info"),
        (CharacterStatus.Slowed, "Revival sickness", "Info"),
        (CharacterStatus.Injured, "Injured", "Danger"),
        (CharacterStatus.Performing, "Performing", "Gold")
    ];

    /// <summary>
    /// Matching ignores case, both "lying" and "lying down" give LyingDown, and any unknown word
    /// gives None.
    /// </summary>
    public static CharacterStatus FromName(string name) => name.ToLowerInvariant() switch
    {
        "dead" => CharacterStatus.Dead,
        "webbed" => CharacterStatus.Webbed,
        "invisible" => CharacterStatus.Invisible,
        "lying" or "lying down" => CharacterStatus.LyingDown,
        "sitting" => CharacterStatus.Sitting,
        "kneeling" => CharacterStatus.Kneeling,
        "stunned" => CharacterStatus.Stunned,
        "hidden" => CharacterStatus.Hidden,
        "bleeding" => CharacterStatus.Bleeding,
        "grouped" => CharacterStatus.Grouped,
        "incapacitated" => CharacterStatus.Incapacitated,
        "resting" => CharacterStatus.Resting,
        "slowed" => CharacterStatus.Slowed,
        "injured" => CharacterStatus.Injured,
        "performing" => CharacterStatus.Performing,
        _ => CharacterStatus.None
    };

    // Each letter marks one condition; G and H together encode the posture.
    public static CharacterStatus FromWizard(string codes)
    {
        var value = CharacterStatus.None;
        foreach (var code in codes)
        {
            // Letters are case-sensitive, unlisted letters add nothing, and a repeated letter
            // changes nothing because flags are OR-ed.
            value |= code switch
            {
                'B' => CharacterStatus.Dead,
                'C' => CharacterStatus.Webbed,
                'D' => CharacterStatus.Invisible,
                'I' => CharacterStatus.Stunned,
                'N' => CharacterStatus.Hidden,
                'O' => CharacterStatus.Bleeding,
                'P' => CharacterStatus.Grouped,
                _ => CharacterStatus.None
            };
        }
        // G alone gives LyingDown, G with H gives Kneeling, and H alone gives Sitting; for
        // example, "BGH" yields Dead plus Kneeling.
        value |= codes.Contains('G')
            ? codes.Contains('H') ? CharacterStatus.Kneeling : CharacterStatus.LyingDown
            : codes.Contains('H') ? CharacterStatus.Sitting : CharacterStatus.None;
        return value;
    }

    /// <summary>
    /// Before any status is received the text is "Waiting for game status", whatever the flags are;
    /// afterwards, for example, Stunned plus Sitting gives "Stunned, Sitting" in Items order.
    /// </summary>
    public static string Describe(CharacterStatus statuses, bool received) =>
        received ? statuses == CharacterStatus.None ? "No active conditions" :
        string.Join(", ", Items.Where(item => statuses.HasFlag(item.Status)).Select(item => item.Label))
        : "Waiting for game status";
}
