/*
 * Runs a self-check of session output reading against live WPF windows and reports success as a
 * bool, failing at the first mismatch through VerificationFailure.At. Run first checks
 * OutputTextSearch on a small FlowDocument, then calls CheckAutomaticFollowing and
 * CheckSmallScrollMovements, then drives a full SessionWindow through paging, scrollbar commands,
 * mouse wheel, keyboard, selection and the find bar. Each scenario creates its own window and
 * closes it in a finally block, so no state passes between them. After every action Settle is
 * awaited, so that layout and queued dispatcher work finish before offsets and visibility are
 * read. Offsets are compared with small tolerances, mostly 2 pixels, to absorb rounding.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Legend.Native.Models;

namespace Legend.Native.Services;

internal static class OutputReadingChecks
{
    public static async Task<bool> Run()
    {
        // The first paragraph splits "red dragon" across two Runs, so a match is expected to cross
        // inline boundaries; the second paragraph adds non-ASCII text.
        var source = new Paragraph();
        source.Inlines.Add(new Run("A red "));
        source.Inlines.Add(new Run("dragon"));
        source.Inlines.Add(new Run(" and RED DRAGON; [literal]."));
        var document = new FlowDocument(source);
        document.Blocks.Add(new Paragraph(new Run("Unicode: café, 船, 🐉.")));
        var search = new OutputTextSearch(document);
        // With false, both "red dragon" and "RED DRAGON" must match, which makes the comparison
        // case-insensitive; with true, only one match is expected.
        var matches = search.Matches("red dragon", false);
        if (matches.Count != 2 || search.Range(matches[0], 10).Text != "red dragon"
            || search.Range(matches[1], 10).Text != "RED DRAGON")
            return VerificationFailure.At();
        // "[literal]" and ".*" must be matched as plain text rather than patterns, so ".*" finds
        // nothing; an empty query must also give zero matches.
        if (search.Matches("red dragon", true).Count != 1
            || search.Matches("[literal]", false).Count != 1
            || search.Matches(".*", false).Count != 0
            || search.Matches("", false).Count != 0)
            return VerificationFailure.At();
        var dragon = search.Matches("🐉", false).Single();
        // The dragon emoji is a surrogate pair of two UTF-16 chars, so a range of length 2 must
        // give back exactly the emoji.
        if (search.Range(dragon, 2).Text != "🐉") return VerificationFailure.At();
        if (!await CheckAutomaticFollowing()) return false;
        if (!await CheckSmallScrollMovements()) return false;
        // ShowActivated false and Opacity 0 keep the window from taking focus or being seen, and
        // the fixed size keeps the layout repeatable.
        var game = new SessionWindow(new ConnectionProfile(), new AppStore())
        {
            ShowActivated = false,
            Opacity = 0,
            Width = 900,
            Height = 620
        };
        try
        {
            game.Show();
            game.UpdateLayout();
            var output = (RichTextBox)game.FindName("Output");
            // With no output yet there is nothing to scroll, so paging down must leave following
            // on and the offset near the top.
            game.ScrollOutputPage(1);
            await Settle(game);
            if (!game.FollowingOutput || output.VerticalOffset > 2) return VerificationFailure.At();

            // A hundred numbered lines, each containing "red dragon", give the find checks below
            // exactly 100 matches.
            game.ReceiveGameText(string.Concat(Enumerable.Range(1, 100).Select(i => $"Line {i:000}: A red dragon crosses the quiet hall.\r\n")));
            await Settle(game);
            if (!game.FollowingOutput || output.VerticalOffset < output.ExtentHeight - output.ViewportHeight - 2)
                return VerificationFailure.At();
            var bottomOffset = output.VerticalOffset;

            // Paging down while already at the bottom must not leave follow mode or show the
            // reading notice.
            game.ScrollOutputPage(1);
            await Settle(game);
            if (!game.FollowingOutput || Math.Abs(output.VerticalOffset - bottomOffset) > 2 || ((Border)game.FindName("ReadingNotice")).Visibility != Visibility.Collapsed)
                return VerificationFailure.At();
            // Paging up is expected to leave follow mode, move above the saved bottom offset and
            // show the reading notice.
            game.ScrollOutputPage(-1);
            await Settle(game);
            if (game.FollowingOutput || output.VerticalOffset >= bottomOffset - 2 || ((Border)game.FindName("ReadingNotice")).Visibility != Visibility.Visible)
                return VerificationFailure.At();
            var upOffset = output.VerticalOffset;
            game.ScrollOutputPage(1);
            await Settle(game);
            if (output.VerticalOffset <= upOffset + 2) return VerificationFailure.At();
            game.ResumeLiveOutput();
            await Settle(game);

            // The vertical bar is located in the RichTextBox's visual tree, so its own commands
            // can be executed as if the user had clicked it.
            var scrollbar = Descendants<ScrollBar>(output).Single(a => a.Orientation == Orientation.Vertical);
            ScrollBar.PageUpCommand.Execute(null, scrollbar);
            await Settle(game);
            var offset = output.VerticalOffset;
            // While paused, new text must not move the view, and the notice must count it as "1
            // new line".
            game.ReceiveGameText("A new event arrived.\r\n");
            await Settle(game);
            if (game.FollowingOutput || Math.Abs(output.VerticalOffset - offset) > 2
                || ((Border)game.FindName("ReadingNotice")).Visibility != Visibility.Visible)
                return VerificationFailure.At();
            if (!((TextBlock)game.FindName("ReadingNoticeText")).Text.Contains("1 new line"))
                return VerificationFailure.At();
            // Scrolling to the bottom with the scrollbar must bring back following without
            // ResumeLiveOutput.
            ScrollBar.ScrollToBottomCommand.Execute(null, scrollbar);
            await Settle(game);
            if (!game.FollowingOutput) return VerificationFailure.At();
            ScrollBar.PageUpCommand.Execute(null, scrollbar);
            await Settle(game);
            if (game.FollowingOutput) return VerificationFailure.At();
            game.ResumeLiveOutput();
            await Settle(game);
            if (!game.FollowingOutput || output.VerticalOffset < output.ExtentHeight - output.ViewportHeight - 2)
                return VerificationFailure.At();

            // A delta of 120 is one standard wheel notch upward, which is expected to stop
            // following.
            Wheel(output, 120);
            await Settle(game);
            if (game.FollowingOutput) return VerificationFailure.At();
            game.ResumeLiveOutput();
            await Settle(game);
            // Text arriving just before and during the wheel movement must not pull the view back
            // into follow mode.
            game.ReceiveGameText("An event immediately before scrolling.\n");
            Wheel(output, 120);
            game.ReceiveGameText("An event while the wheel movement settles.\n");
            await Settle(game);
            if (game.FollowingOutput) return VerificationFailure.At();
            game.ResumeLiveOutput();
            await Settle(game);

            // A Home key preview is raised before ScrollToHome, so the scroll counts as user
            // input; the programmatic ScrollToHome in CheckAutomaticFollowing is expected to keep
            // following.
            output.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromVisual(output),
                0, Key.Home) { RoutedEvent = Keyboard.PreviewKeyDownEvent });
            output.ScrollToHome();
            await Settle(game);
            if (game.FollowingOutput) return VerificationFailure.At();
            game.ResumeLiveOutput();
            await Settle(game);

            // A selection must stop following, and new text must not be added to what is selected.
            output.SelectAll();
            var selected = output.Selection.Text;
            game.ReceiveGameText("Another event arrived.\r\n");
            await Settle(game);
            if (game.FollowingOutput || !output.Selection.Text.StartsWith(selected.TrimEnd(), StringComparison.Ordinal)
                || output.Selection.Text.Contains("Another event arrived."))
                return VerificationFailure.At();

            var bar = (Border)game.FindName("FindBar");
            bar.Visibility = Visibility.Visible;
            var query = (TextBox)game.FindName("FindTextBox");
            query.Text = "red dragon";
            // The first forward search is expected to select match 1 of 100; a backward search
            // from there wraps to 100, and a forward search from 100 wraps back to 1.
            if (!game.FindOutput(false) || output.Selection.Text != "red dragon"
                || !((TextBlock)game.FindName("FindStatusText")).Text.Contains("Match 1 of 100"))
                return VerificationFailure.At();
            if (!game.FindOutput(true) || !((TextBlock)game.FindName("FindStatusText")).Text.Contains("Match 100 of 100 · wrapped"))
                return VerificationFailure.At();
            if (!game.FindOutput(false) || !((TextBlock)game.FindName("FindStatusText")).Text.Contains("Match 1 of 100 · wrapped"))
                return VerificationFailure.At();
            // ProtectCommandFocus must return true for the find box; a query with no hits then
            // returns false and shows the no-match status.
            if (!game.ProtectCommandFocus(query)) return VerificationFailure.At();
            query.Text = "not present";
            if (game.FindOutput(false) || ((TextBlock)game.FindName("FindStatusText")).Text != "No matches in the current output.")
                return VerificationFailure.At();
            query.Text = "red dragon";
            game.FindOutput(false);
            await Settle(game);
            FloatingControlChecks.Render((FrameworkElement)game.FindName("TerminalFrame"), "output-search-and-pause");
            // One long wrapped line ends in "needle", so finding it checks that the match is
            // scrolled into view: its caret rect must be non-empty and within the output's height.
            game.ReceiveGameText("\n" + string.Concat(Enumerable.Repeat("Long wrapped room description. ", 300)) + "needle at the end.\n");
            query.Text = "needle";
            game.FindOutput(false);
            await Settle(game);
            var visibleMatch = output.Selection.Start.GetCharacterRect(LogicalDirection.Forward);
            if (visibleMatch.IsEmpty || visibleMatch.Top < 0 || visibleMatch.Bottom > output.ActualHeight)
                return VerificationFailure.At();

            query.Text = "Line 010";
            game.FindOutput(false);
            await Settle(game);
            var earlierSelection = output.Selection.Text;
            var earlierOffset = output.VerticalOffset;
            for (var i = 0; i < 40; i++) game.ReceiveGameText("Additional output while reading.\n");
            await Settle(game);
            if (output.Selection.Text != earlierSelection
                || Math.Abs(output.VerticalOffset - earlierOffset) > 2)
                return VerificationFailure.At();
            bar.Visibility = Visibility.Collapsed;
            game.ResumeLiveOutput();
            await Settle(game);
            game.ReceiveGameText("Following again.\r\n");
            await Settle(game);
            // && binds tighter than ||, so VerificationFailure.At is reached only when the final
            // state is wrong.
            return game.FollowingOutput && ((Border)game.FindName("ReadingNotice")).Visibility == Visibility.Collapsed
                   || VerificationFailure.At();
        }
        finally { game.Close(); }
    }

    /// <summary>
    /// Checks that follow mode holds while text arrives under layout changes and split packets, and
    /// that a programmatic ScrollToHome does not end it.
    /// </summary>
    private static async Task<bool> CheckAutomaticFollowing()
    {
        var game = new SessionWindow(new ConnectionProfile(), new AppStore())
        {
            ShowActivated = false, Opacity = 0, Width = 900, Height = 620
        };
        try
        {
            game.Show();
            await Settle(game);
            var output = (RichTextBox)game.FindName("Output");
            // The width is narrowed to 320 at packet 7 and restored at packet 15, so long lines
            // rewrap mid-stream; following is checked after each packet with only UpdateLayout,
            // without yielding to the dispatcher.
            for (var i = 0; i < 30; i++)
            {
                if (i == 7)
                {
                    output.Width = 320;
                    output.UpdateLayout();
                }
                if (i == 15)
                {
                    output.ClearValue(FrameworkElement.WidthProperty);
                    output.UpdateLayout();
                }

                game.ReceiveGameText(
                    $"Welcome packet {i}: {string.Concat(Enumerable.Repeat("A long wrapped room description. ", 20))}\r\n");
                output.UpdateLayout();
                if (!game.FollowingOutput) return VerificationFailure.At();
            }
            await Settle(game);
            if (!game.FollowingOutput || output.VerticalOffset < output.ExtentHeight - output.ViewportHeight - 2)
                return VerificationFailure.At();

            for (var packet = 0; packet < 12; packet++)
            {
                // Each line comes in two packets, escape-coded colored text and then its ending,
                // with a render-priority yield between them, so the view must stay in follow mode
                // across half-received lines.
                game.ReceiveGameText("\u001B[33mA partial colored description\u001B[0m " + new string('x', 180));
                await Dispatcher.Yield(DispatcherPriority.Render);
                game.ReceiveGameText(" finishes here.\r\n");
                if (!game.FollowingOutput) return VerificationFailure.At();
            }
            await Settle(game);
            if (!game.FollowingOutput || output.VerticalOffset < output.ExtentHeight - output.ViewportHeight - 2
                || ((Border)game.FindName("ReadingNotice")).Visibility != Visibility.Collapsed)
                return VerificationFailure.At();

            output.ScrollToHome();
            await Settle(game);
            return game.FollowingOutput && output.VerticalOffset >= output.ExtentHeight - output.ViewportHeight - 2
                   || VerificationFailure.At();
        }
        finally { game.Close(); }
    }

    /// <summary>
    /// Raises the tunneling preview and then the bubbling wheel event with the same args object, as
    /// real input does; if a preview handler marks it handled, the second raise reaches only
    /// handlers that accept handled events.
    /// </summary>
    private static void Wheel(RichTextBox output, int delta)
    {
        var first = new MouseWheelEventArgs(Mouse.PrimaryDevice, 0, delta) {
            RoutedEvent = Mouse.PreviewMouseWheelEvent
        };
        output.RaiseEvent(first);
        first.RoutedEvent = Mouse.MouseWheelEvent;
        output.RaiseEvent(first);
    }

    /// <summary>
    /// Checks that wheel steps smaller than a notch scroll in proportion, that text arriving during
    /// a scroll does not change it, and that thumb dragging and line-up stop following.
    /// </summary>
    private static async Task<bool> CheckSmallScrollMovements()
    {
        var game = new SessionWindow(new ConnectionProfile(), new AppStore())
        {
            ShowActivated = false, Opacity = 0, Width = 900, Height = 620
        };
        try
        {
            game.Show();
            await Settle(game);
            var output = (RichTextBox)game.FindName("Output");
            game.ReceiveGameText(string.Concat(Enumerable.Range(1, 300).Select(i =>
                $"Menu item {i}: {string.Concat(Enumerable.Repeat("A wrapped menu description. ", 10))}\n")));
            await Settle(game);
            var before = output.VerticalOffset;
            var originalViewport = output.ViewportHeight;
            Wheel(output, 120);
            await Settle(game);
            // Offsets shrink when scrolling up, so before minus after is positive for upward
            // movement; this first full notch is the reference distance for later steps.
            var movement = before - output.VerticalOffset;
            var fullNotch = movement;
            // Scrolling must not change the viewport height by more than half a pixel.
            if (movement <= 0 || game.FollowingOutput || Math.Abs(originalViewport - output.ViewportHeight) > .5)
                return VerificationFailure.At();

            before = output.VerticalOffset;
            Wheel(output, 15);
            await Settle(game);
            movement = before - output.VerticalOffset;
            // A delta of 15 is one eighth of 120, so it must move fullNotch / 8, within half a
            // pixel.
            if (Math.Abs(movement - fullNotch / 8) > .5) return VerificationFailure.At();

            before = output.VerticalOffset;
            // Four deltas of 15 make 60, half a notch, so the combined movement must be fullNotch
            // / 2 within 1 pixel even with text arriving between steps.
            for (var i = 0; i < 4; i++)
            {
                Wheel(output, 15);
                game.ReceiveGameText($"Incoming message during wheel burst {i}.\n");
            }
            await Settle(game);
            if (game.FollowingOutput || Math.Abs((before - output.VerticalOffset) - fullNotch / 2) > 1)
                return VerificationFailure.At();

            var scrollbar = Descendants<ScrollBar>(output).Single(a => a.Orientation == Orientation.Vertical);
            game.ResumeLiveOutput();
            await Settle(game);
            var track = (Track)scrollbar.Template.FindName("PART_Track", scrollbar);
            var slot = LayoutInformation.GetLayoutSlot(track.Thumb);
            // The thumb's rendered height must equal the height of its layout slot.
            if (Math.Abs(track.Thumb.ActualHeight - slot.Height) > .5) return VerificationFailure.At();
            var viewportBefore = output.ViewportHeight;
            before = output.VerticalOffset;
            // ValueFromDistance gives the value change for moving the thumb 1 pixel up; that
            // change is negative, so the expected movement is its negation and movement +
            // expectedDrag must be near zero.
            var expectedDrag = track.ValueFromDistance(0, -1);
            track.Thumb.RaiseEvent(new DragStartedEventArgs(0, 0) {
                RoutedEvent = Thumb.DragStartedEvent
            });
            track.Thumb.RaiseEvent(new DragDeltaEventArgs(0, -1) {
                RoutedEvent = Thumb.DragDeltaEvent
            });
            await Settle(game);
            movement = before - output.VerticalOffset;
            if (game.FollowingOutput || Math.Abs(movement + expectedDrag) > 1
                || Math.Abs(viewportBefore - output.ViewportHeight) > .5)
                return VerificationFailure.At();
            var dragOffset = output.VerticalOffset;
            // Text arriving during the drag must not move the offset.
            game.ReceiveGameText("Output during scrollbar drag.\n");
            await Settle(game);
            if (Math.Abs(output.VerticalOffset - dragOffset) > 1) return VerificationFailure.At();
            track.Thumb.RaiseEvent(new DragCompletedEventArgs(0, -1, false) {
                RoutedEvent = Thumb.DragCompletedEvent
            });
            await Settle(game);

            before = output.VerticalOffset;
            ScrollBar.LineUpCommand.Execute(null, scrollbar);
            await Settle(game);
            movement = before - output.VerticalOffset;
            // A line-up must move upward, but by less than half a viewport.
            if (movement <= 0 || movement > output.ViewportHeight / 2) return VerificationFailure.At();
            Wheel(output, -15);
            await Settle(game);
            // After line-up the offset is before - movement; a wheel step of -15 scrolls down
            // fullNotch / 8, so the final offset must be that sum within half a pixel.
            return Math.Abs(output.VerticalOffset - (before - movement) - fullNotch / 8) <= .5 || VerificationFailure.At();
        }
        finally { game.Close(); }
    }

    /// <summary>
    /// Walks the visual tree depth-first, yielding each matching node before its own descendants.
    /// </summary>
    private static IEnumerable<T> Descendants<T>(DependencyObject parent) where T : DependencyObject
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T match) yield return match;
            foreach (var descendant in Descendants<T>(child)) yield return descendant;
        }
    }

    /// <summary>
    /// The first UpdateLayout applies pending changes; yielding at ApplicationIdle lets queued
    /// dispatcher work of higher priority run; the second UpdateLayout applies whatever that work
    /// changed.
    /// </summary>
    private static async Task Settle(Window game)
    {
        game.UpdateLayout();
        await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
        game.UpdateLayout();
    }
}
