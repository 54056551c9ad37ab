/*
 * Checks the Add highlight string menu item on the session's main output, the room text and the
 * communicator output. For each one, it selects text spanning two runs and confirms that the item
 * enables when the menu opens. Clicking the item must open an owned HighlightWindow prefilled with
 * exactly that text, surrounding spaces included, without touching the stored rules. Only the main
 * output goes on to add the rule, check it and remove it again.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Legend.Native.Models;

namespace Legend.Native.Services;

internal static class HighlightSelectionChecks
{
    public static bool Run()
    {
        var store = new AppStore();
        var existing = new HighlightRule { Text = "existing highlight" };
        store.Highlights.Add(existing);
        var profile = new ConnectionProfile();
        // Zero opacity and ShowActivated false let the window be shown and laid out without
        // appearing or taking focus.
        var window = new SessionWindow(profile, store) { ShowActivated = false, Opacity = 0 };
        HighlightWindow? highlight = null;
        try
        {
            window.Show();
            window.UpdateLayout();
            window.ShowRoom();
            window.ShowPbrCommunicator();
            // The room text box sits in the floating room control's Body, inside a Border and then
            // a Grid.
            var roomText = ((Grid)((Border)((ContentControl)window.FloatingControls["room"].FindName("Body")!).Content).Child)
                .Children.OfType<RichTextBox>().Single();
            foreach (var output in new[]
                     {
                         (RichTextBox)window.FindName("Output")!,
                         roomText,
                         window.Communicator.Output
                     })
            {
                var menu = output.ContextMenu!;
                var item = menu.Items.OfType<MenuItem>()
                    .Single(item => item.Header.ToString() == "Add highlight string");
                var first = new Run("  [red.");
                var second = new Run("dragon]+ ✨  ");
                var paragraph = new Paragraph();
                paragraph.Inlines.Add(new Run("Before"));
                paragraph.Inlines.Add(first);
                paragraph.Inlines.Add(second);
                paragraph.Inlines.Add(new Run("After"));
                output.Document.Blocks.Clear();
                output.Document.Blocks.Add(paragraph);
                // The selection spans two runs, so the captured text must join them, from the two
                // leading spaces through the two trailing ones.
                output.Selection.Select(first.ContentStart, second.ContentEnd);
                menu.RaiseEvent(new RoutedEventArgs(ContextMenu.OpenedEvent));
                if (!item.IsEnabled)
                    return VerificationFailure.At();
                // Collapsing the selection before the click shows that the window gets the text
                // captured when the menu opened, not the current selection.
                output.Selection.Select(output.Document.ContentStart, output.Document.ContentStart);
                item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
                highlight = window.OwnedWindows.OfType<HighlightWindow>().Single();
                if (((TextBox)highlight.FindName("MatchBox")!).Text != "  [red.dragon]+ ✨  " ||
                    ((ListBox)highlight.FindName("Rules")!).SelectedItem != null ||
                    store.Highlights.Count != 1)
                    return VerificationFailure.At();
                if (ReferenceEquals(output, window.FindName("Output")))
                {
                    ((Button)highlight.FindName("AddHighlightButton")!)
                        .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                    if (store.Highlights.Count != 2 ||
                        !ReferenceEquals(store.Highlights[0], existing) ||
                        existing.Text != "existing highlight" ||
                        store.Highlights[1].Text != "  [red.dragon]+ ✨  " ||
                        HighlightMatcher.Match("  [red.dragon]+ ✨  ", [store.Highlights[1]])
                            .Any(rule => rule == null))
                        return VerificationFailure.At();
                    // Removing the added rule returns the store to one rule for the next output.
                    store.Highlights.RemoveAt(1);
                }
                highlight.Close();
                highlight = null;
                if (store.Highlights.Count != 1)
                    return VerificationFailure.At();
                // The selection is still collapsed, so reopening the menu must disable the item.
                menu.RaiseEvent(new RoutedEventArgs(ContextMenu.OpenedEvent));
                if (item.IsEnabled)
                    return VerificationFailure.At();
                // These two characters are the leading spaces of the first run, and whitespace
                // alone must also disable the item.
                output.Selection.Select(first.ContentStart, first.ContentStart.GetPositionAtOffset(2));
                menu.RaiseEvent(new RoutedEventArgs(ContextMenu.OpenedEvent));
                if (item.IsEnabled)
                    return VerificationFailure.At();
            }
            return true;
        }
        finally
        {
            highlight?.Close();
            window.Close();
        }
    }
}
