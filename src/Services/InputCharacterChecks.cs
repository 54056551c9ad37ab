using System.Windows;
using System.Windows.Controls;
using Legend.Native.Models;

namespace Legend.Native.Services;

/// <summary>
/// Hidden and unusual characters are found where they stand, ordinary text and emoji are not,
/// the command bar reports typed and pasted ones, and the review never shows the ordinary text.
/// </summary>
internal static class InputCharacterChecks
{
    /// <summary>
    /// Each case lists the expected issue positions in order. Positions count whole characters, so
    /// the emoji followed by a lone surrogate reports 2, not 3.
    /// </summary>
    public static bool Run()
    {
        (string Text, int[] Positions)[] cases =
        [
            ("look", []), ("say héllo 😀 — “quoted”", []), ("test\u200Bvalue\u00A0", [5, 11]),
            ("\u202Eevil", [1]), ("a\tb", [2]), ("x\u2060y\uFEFF", [2, 4]), ("😀\ud800", [2]), ("\u0007", [1])
        ];
        foreach (var (text, positions) in cases)
        {
            var inspection = InputCharacterInspector.Inspect(text);
            // Every issue must cover one or two UTF-16 units inside the text, carry a name, and
            // start on whitespace, a control, a surrogate or a format character.
            if (!inspection.Issues.Select(issue => issue.Position).SequenceEqual(positions)) return VerificationFailure.At();
            foreach (var issue in inspection.Issues)
                if (issue.Length is < 1 or > 2 || issue.Start + issue.Length > text.Length || issue.Name.Length == 0
                    || !char.IsWhiteSpace(text[issue.Start]) && !char.IsControl(text[issue.Start]) && !char.IsSurrogate(text[issue.Start])
                       && char.GetUnicodeCategory(text[issue.Start]) != System.Globalization.UnicodeCategory.Format)
                    return VerificationFailure.At();
        }
        // Clean input must return the shared Empty instance; this comparison is by reference.
        if (InputCharacterInspector.Inspect("ordinary") != InputCharacterInspection.Empty) return VerificationFailure.At();

        var secret = "hunter2";
        // The zero-width space follows the seven-character secret, so it is reported as position
        // 8.
        var review = new InputCharacterReviewWindow(InputCharacterInspector.Inspect(secret + "\u200B"), false) { ShowActivated = false, Opacity = 0 };
        try
        {
            review.Show();
            var list = (ListBox)review.FindName("IssueList");
            var shown = string.Join("\n", list.Items.Cast<object>()) + ((TextBlock)review.FindName("SummaryText")).Text;
            // The list and summary must name only the position and never echo the surrounding
            // text. With the second argument false, the Select button stays hidden.
            if (list.Items.Count != 1 || shown.Contains(secret) || !shown.Contains("Paste position 8")
                || ((Button)review.FindName("SelectButton")).Visibility == Visibility.Visible) return VerificationFailure.At();
        }
        finally { review.Close(); }

        var game = new SessionWindow(new ConnectionProfile { Name = "Hidden character checks" }, new AppStore()) { ShowActivated = false, Opacity = 0 };
        try
        {
            game.Show();
            var input = (TextBox)game.FindName("CommandBox");
            var indicator = (Button)game.FindName("HiddenInputButton");
            if (indicator.Visibility != Visibility.Collapsed) return VerificationFailure.At();
            // The no-break space follows "say", so the tooltip names position 4.
            input.Text = "say\u00A0hi";
            if (indicator.Visibility != Visibility.Visible || indicator.Content?.ToString() != "Hidden: 1"
                || indicator.ToolTip?.ToString()?.Contains("Position 4: no-break space") != true) return VerificationFailure.At();
            input.Text = "say hi";
            return indicator.Visibility == Visibility.Collapsed || VerificationFailure.At();
        }
        finally { game.Close(); }
    }
}
