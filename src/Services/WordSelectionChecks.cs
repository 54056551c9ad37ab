/*
 * Checks WordSelection in a hidden session window by setting a selection and raising synthetic
 * mouse-down events on the output box. It covers words whose first text element sits in its own
 * Run, several kinds of trailing whitespace, and clicks that must not trim. It also checks that
 * the trimmed word reaches the Add highlight string dialog, and that empty or whitespace-only
 * selections stay unchanged. Returns true only when every case passes.
 */
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Legend.Native.Models;
using Paragraph = System.Windows.Documents.Paragraph;
using Run = System.Windows.Documents.Run;
using TextRange = System.Windows.Documents.TextRange;

namespace Legend.Native.Services;

internal static class WordSelectionChecks
{
    public static bool Run()
    {
        var store = new AppStore();
        var window = new SessionWindow(new ConnectionProfile(), store) { ShowActivated = false, Opacity = 0 };
        HighlightWindow? highlight = null;
        try
        {
            window.Show();
            window.UpdateLayout();
            var output = (RichTextBox)window.FindName("Output")!;
            // Boundaries cover spaces, a tab, a no-break space and nothing; the words include
            // accented, CJK, a surrogate-pair emoji and punctuation.
            foreach (var (word, boundary) in new[]
            {
                ("dragon", " "), ("café", "  "), ("é", "\t"), ("船", "\u00a0"), ("🐉", " "), ("[literal]+", string.Empty)
            })
            {
                // Splits the word after its first text element into two Runs so the selection
                // crosses a Run boundary; for the emoji the element is both UTF-16 units and the
                // tail is empty.
                var count = StringInfo.GetNextTextElement(word).Length;
                var head = new Run(word[..count]);
                var tail = new Run(word[count..]);
                var trailing = new Run(boundary);
                var paragraph = new Paragraph();
                paragraph.Inlines.Add(new Run("Before "));
                paragraph.Inlines.Add(head);
                paragraph.Inlines.Add(tail);
                paragraph.Inlines.Add(trailing);
                paragraph.Inlines.Add(new Run("next word"));
                output.Document.Blocks.Clear();
                output.Document.Blocks.Add(paragraph);
                output.Selection.Select(head.ContentStart, trailing.ContentEnd);
                Click(output, MouseButton.Left, 2);
                // Trimming may only move the selection; the stored text, ending in the paragraph's
                // CRLF, must not change.
                var expectedStored = "Before " + word + boundary + "next word\r\n";
                if (output.Selection.Text != word || new TextRange(output.Document.ContentStart, output.Document.ContentEnd).Text != expectedStored)
                    return VerificationFailure.At();
            }

            var styled = new Run("dragon  next");
            output.Document.Blocks.Clear();
            output.Document.Blocks.Add(new Paragraph(styled));
            output.Selection.Select(styled.ContentStart, styled.ContentStart.GetPositionAtOffset(8));
            // A single left click, a right double click and a left triple click must all leave the
            // trailing spaces in place.
            foreach (var (button, count) in new[] { (MouseButton.Left, 1), (MouseButton.Right, 2), (MouseButton.Left, 3) })
            {
                Click(output, button, count);
                if (output.Selection.Text != "dragon  ")
                    return VerificationFailure.At();
            }
            Click(output, MouseButton.Left, 2);

            // The trimmed selection must also leave FollowingOutput false.
            if (output.Selection.Text != "dragon" || window.FollowingOutput)
                return VerificationFailure.At();
            // Opening the menu and choosing Add highlight string must prefill the dialog with the
            // trimmed word while the store still holds no highlight.
            var menu = output.ContextMenu;
            menu!.RaiseEvent(new RoutedEventArgs(ContextMenu.OpenedEvent));
            menu.Items.OfType<MenuItem>().Single(item => item.Header.ToString() == "Add highlight string")
                .RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            highlight = window.OwnedWindows.OfType<HighlightWindow>().Single();
            if (((System.Windows.Controls.TextBox)highlight.FindName("MatchBox")!).Text != "dragon" || store.Highlights.Count != 0)
                return VerificationFailure.At();

            output.Selection.Select(styled.ContentStart, styled.ContentStart);
            Click(output, MouseButton.Left, 2);
            if (!output.Selection.IsEmpty)
                return VerificationFailure.At();

            output.Selection.Select(styled.ContentStart.GetPositionAtOffset(6), styled.ContentStart.GetPositionAtOffset(8));
            Click(output, MouseButton.Left, 2);
            // A whitespace-only selection must stay as it is.
            return output.Selection.Text == "  " || VerificationFailure.At();
        }
        finally { highlight?.Close(); window.Close(); }
    }

    private static void Click(RichTextBox output, MouseButton button, int count)
    {
        // Handled starts true, so only a handler added with handledEventsToo sees the event;
        // raised on the box itself, the source is the box and IsTextClick accepts it.
        var args = new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, button)
        {
            RoutedEvent = Mouse.MouseDownEvent,
            Handled = true
        };
        // ClickCount has no public setter, so it is set by reflection.
        typeof(MouseButtonEventArgs)
            .GetProperty("ClickCount", BindingFlags.Instance | BindingFlags.Public)!
            .SetValue(args, count);
        output.RaiseEvent(args);
    }
}
