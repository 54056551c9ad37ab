/*
 * Checks VitalsTracker on its own first, then inside a hidden session window fed a WinMOO frame
 * one character at a time. Are compares Values, in their fixed order of health, stamina and mana,
 * with the expected tuples. Frame builds a V frame from zero-padded ten-digit numbers after the
 * marker.
 */
using System.Windows.Controls;
using Legend.Native.Models;

namespace Legend.Native.Services;

/// <summary>
/// Vitals come from GMCP Char.Vitals and from the WinMOO V frames a session's tag filter removes;
/// bad values are ignored, a reset clears them, and the Vitals panel shows one row per vital.
/// </summary>
internal static class VitalsChecks
{
    /// <summary>
    /// Frame(75, 100) gives the marker followed by "00000000750000000100".
    /// </summary>
    private static string Frame(params long[] numbers) => "\u001CGSV" + string.Concat(numbers.Select(number => number.ToString("D10")));

    private static bool Are(VitalsTracker vitals, params (string Name, double Current, double Maximum)[] expected) =>
        vitals.Values.Select(vital => (vital.Name, vital.Current, vital.Maximum)).SequenceEqual(expected);

    public static bool Run()
    {
        var vitals = new VitalsTracker();
        var changes = 0;
        vitals.Changed += () => changes++;
        // Stamina given as the string "80" still counts. The listing order is health, stamina,
        // mana, not the order in the payload, and one feed raises Changed once.
        vitals.FeedGmcp("Char.Vitals", """{"hp":30,"maxhp":120,"mana":5,"maxmana":50,"stamina":"80","maxstamina":100}""");
        if (!Are(vitals, ("Health", 30, 120), ("Stamina", 80, 100), ("Mana", 5, 50)) || changes != 1) return VerificationFailure.At();
        // A partial update changes only hp. The empty, malformed, non-object and wrong-kind
        // payloads, the other module, the 5-digit V frame and the P frame that follow must all
        // leave the values alone.
        vitals.FeedGmcp("Char.Vitals", """{"hp":31}""");
        foreach (var ignored in new[] { "", "{", "[1]", """{"hp":"many","maxhp":null}""" })
            vitals.FeedGmcp("Char.Vitals", ignored);
        vitals.FeedGmcp("Room.Info", """{"hp":1}""");
        vitals.FeedWizard('V', "12345");
        vitals.FeedWizard('P', new string('1', 60));
        if (!Are(vitals, ("Health", 31, 120), ("Stamina", 80, 100), ("Mana", 5, 50))) return VerificationFailure.At();
        vitals.Reset();
        if (vitals.Values.Count != 0) return VerificationFailure.At();

        var game = new SessionWindow(new ConnectionProfile { Name = "Vitals checks", WizardFormat = "winmoo" }, new AppStore()) { ShowActivated = false, Opacity = 0 };
        try
        {
            game.Show();
            // Eight numbers make an 80-digit frame, read as hp, maxhp, mana, maxmana, stamina and
            // maxstamina, so stamina is 60/90 and mana 20/40; the last two zeros are not shown.
            // Sending one character per call makes the session carry the frame across calls.
            foreach (var character in Frame(75, 100, 20, 40, 60, 90, 0, 0) + "\r\nYou rest.\r\n")
                game.ReceiveGameText(character.ToString());
            if (!Are(game.Vitals, ("Health", 75, 100), ("Stamina", 60, 90), ("Mana", 20, 40))) return VerificationFailure.At();
            game.ShowVitals();
            if (!game.FloatingControls.TryGetValue("vitals", out var panel) || panel.Visibility != System.Windows.Visibility.Visible)
                return VerificationFailure.At();
            game.UpdateLayout();
            // The panel's Body holds a VitalsControl whose content Grid has one child Grid per
            // vital row.
            var rows = ((Grid)((VitalsControl)((ContentControl)panel.FindName("Body")!).Content).Content).Children.OfType<Grid>().ToArray();
            return rows.Length == 3 || VerificationFailure.At();
        }
        finally { game.Close(); }
    }
}
