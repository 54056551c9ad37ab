/*
 * After a double left click without Shift on the text of a RichTextBox, shrinks the selection so
 * it no longer ends in whitespace. Attach registers the mouse handler, IsTextClick rules out
 * scroll bar parts, and TrimTrailingWhitespace moves the selection end back.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace Legend.Native.Services;

internal static class WordSelection
{
    /// <summary>
    /// handledEventsToo lets the trim run even when the box has already marked the mouse event
    /// handled.
    /// </summary>
    public static void Attach(RichTextBox output) => output.AddHandler(
        Mouse.MouseDownEvent,
        new MouseButtonEventHandler((_, e) =>
        {
            if (e.ChangedButton == MouseButton.Left && e.ClickCount == 2 &&
                !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) &&
                IsTextClick(e.OriginalSource as DependencyObject, output))
                TrimTrailingWhitespace(output.Selection);
        }),
        handledEventsToo: true);

    private static bool IsTextClick(DependencyObject? source, RichTextBox output)
    {
        while (source is not null && source != output)
        {
            if (source is ScrollBar or Thumb) return false;
            // Document elements such as Run are not visuals, so their logical parent is followed
            // instead.
            source = source is FrameworkContentElement element ? element.Parent : VisualTreeHelper.GetParent(source);
        }
        return source == output;
    }

    private static void TrimTrailingWhitespace(TextSelection selection)
    {
        // A selection of whitespace only is left as it is.
        if (selection.IsEmpty || string.IsNullOrWhiteSpace(selection.Text)) return;
        var start = selection.Start;
        var end = selection.End;
        // Steps back one insertion position at a time, so a surrogate pair is not split. Example:
        // "dragon  " loses both spaces and becomes "dragon".
        while (end.CompareTo(start) > 0)
        {
            var adjacent = end.GetNextInsertionPosition(LogicalDirection.Backward);
            if (adjacent is null || adjacent.CompareTo(start) < 0 ||
                new TextRange(adjacent, end).Text.Any(character => !char.IsWhiteSpace(character)))
                break;
            end = adjacent;
        }
        if (end.CompareTo(selection.End) != 0) selection.Select(start, end);
    }
}
