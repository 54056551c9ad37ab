using System.Linq;
using System.Windows;
using Legend.Native.Services;

namespace Legend.Native;

/// <summary>Lists each hidden or unusual character by position and name; the ordinary text is not shown.</summary>
public partial class InputCharacterReviewWindow : Window
{
    /// <summary>
    /// When current is true, the inspection covers the command bar's present text. When false, it
    /// covers the latest paste, and positions count within that paste.
    /// </summary>
    public InputCharacterReviewWindow(InputCharacterInspection inspection, bool current)
    {
        InitializeComponent();
        SummaryText.Text = current
            ? $"Input contains {inspection.Count} hidden or unusual characters."
            : $"The latest paste contained {inspection.Count} hidden or unusual characters.";
        IssueList.ItemsSource = inspection.Issues.Select(issue => (current ? "Position " : "Paste position ") + issue.Position + ": " + issue.Name).ToList();
        // Only characters still in the command bar can be selected there.
        SelectButton.Visibility = current ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// A true DialogResult closes the dialog and makes ShowDialog return true, so the caller can
    /// select the listed characters.
    /// </summary>
    private void Select_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
