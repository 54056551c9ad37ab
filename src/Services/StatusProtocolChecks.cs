/*
 * Exercises the status protocol end to end: SessionIndicators is fed status packets split at every
 * offset, WizardTagFilter and SessionLogger must keep those packets out of displayed and logged
 * text, and CheckControl then drives a hidden SessionWindow to see the status panel follow the
 * same data. Run stops at the first unmet expectation by returning VerificationFailure.At, and it
 * reaches CheckControl only after every text-level check has passed. CheckControl changes the
 * global theme while rendering, so it saves the current settings first and restores them in its
 * finally block.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using Legend.Native.Models;

namespace Legend.Native.Services;

internal static class StatusProtocolChecks
{
    /// <summary>
    /// Builds a complete status packet: the marker followed by the codes right-padded with spaces
    /// to 30 characters, so "GH" becomes the marker plus "GH" and 28 spaces.
    /// </summary>
    private static string Packet(string codes) => "\u001CGSP" + codes.PadRight(30);

    /// <summary>
    /// Each case pairs raw codes with the flags they must yield: G and H together mean Kneeling in
    /// either order, and duplicates, spaces, K and unknown letters add nothing.
    /// </summary>
    public static bool Run()
    {
        (string Codes, CharacterStatus Expected)[] cases =
        [
            ("B", CharacterStatus.Dead), ("C", CharacterStatus.Webbed), ("D", CharacterStatus.Invisible),
            ("G", CharacterStatus.LyingDown), ("H", CharacterStatus.Sitting), ("GH", CharacterStatus.Kneeling),
            ("HG", CharacterStatus.Kneeling), ("I", CharacterStatus.Stunned), ("N", CharacterStatus.Hidden),
            ("O", CharacterStatus.Bleeding), ("P", CharacterStatus.Grouped), ("K", CharacterStatus.None),
            ("", CharacterStatus.None), ("abcdefghijklmnopqrstuvwxyz1234", CharacterStatus.None),
            ("NNPNPK", CharacterStatus.Hidden | CharacterStatus.Grouped),
            ("BCDG HIKNOP", CharacterStatus.Dead | CharacterStatus.Webbed | CharacterStatus.Invisible | CharacterStatus.Kneeling | CharacterStatus.Stunned | CharacterStatus.Hidden | CharacterStatus.Bleeding | CharacterStatus.Grouped)
        ];
        foreach (var c in cases)
        {
            var full = Packet(c.Codes);
            // Splitting at every offset from 0 to the full length covers chunk boundaries inside
            // the marker, inside the codes and at either end.
            for (var split = 0; split <= full.Length; split++)
            {
                var indicators = new SessionIndicators();
                indicators.FeedText(full[..split]);
                // A partial packet must not be applied early, so status data may only appear once
                // the last padded character has arrived.
                if (split < full.Length && indicators.HasStatusData) return VerificationFailure.At();
                indicators.FeedText(full[split..]);
                if (!indicators.HasStatusData || indicators.Statuses != c.Expected) return VerificationFailure.At();
                // A later "K" packet must replace the earlier flags rather than merge with them,
                // leaving None while still counting as received data.
                indicators.FeedText(Packet("K"));
                if (!indicators.HasStatusData || indicators.Statuses != CharacterStatus.None) return VerificationFailure.At();
                indicators.Reset();
                if (indicators.HasStatusData || indicators.Statuses != CharacterStatus.None) return VerificationFailure.At();
            }
        }

        var observed = new SessionIndicators();
        var changeCount = 0;
        observed.Changed += () => changeCount++;
        var packet = Packet("GHPN");
        // Feeding one character per call must still raise Changed exactly once, when the complete
        // packet is applied.
        foreach (var c in packet) observed.FeedText(c.ToString());
        if (observed.Statuses != (CharacterStatus.Kneeling | CharacterStatus.Hidden | CharacterStatus.Grouped) || changeCount != 1) return VerificationFailure.At();
        // A bounded safety check must neither mistake ordinary text for a label
        // nor allow unfinished label data to swallow later game text.
        observed.FeedText("unrelated text\r\n" + Packet("GHPN"));
        // The same flags arriving again after unrelated text must not raise Changed a second time.
        if (changeCount != 1) return VerificationFailure.At();
        // This packet is unpadded, so nothing is applied until something ends it.
        observed.FeedText("\u001CGSPB");
        if (changeCount != 1) return VerificationFailure.At();
        // A line break ends the unfinished packet, and the code read so far, B, becomes Dead.
        observed.FeedText("\r\n");
        if (observed.Statuses != CharacterStatus.Dead) return VerificationFailure.At();
        // A new marker also ends an open status packet; the empty one clears the flags, and the
        // following "GSj" packet with "A" must set the North exit.
        observed.FeedText("\u001CGSP" + "\u001CGSj" + "A".PadRight(20));
        if (observed.Statuses != CharacterStatus.None || observed.Exits != ExitDirection.North) return VerificationFailure.At();
        observed.Reset();
        // The lowercase "GSp" marker is not a status packet and must leave no status data.
        observed.FeedText("\u001CGSp" + "NO".PadRight(30));
        if (observed.HasStatusData) return VerificationFailure.At();

        // Holds a full packet and an empty one, each on its own line; both lines, breaks included,
        // must vanish for either filter mode and every split point.
        var hidden = "Before\r\n" + Packet("GHI") + "\r\n\u001CGSP\r\nAfter\r\n";
        foreach (var winMoo in new[] { true, false })
        {
            for (var split = 0; split <= hidden.Length; split++)
            {
                var filter = new WizardTagFilter(winMoo);
                if (filter.Process(hidden[..split]) + filter.Process(hidden[split..]) != "Before\r\nAfter\r\n") return VerificationFailure.At();
            }
        }

        // A unique file name under the working directory's dist folder keeps repeated runs from
        // reading an older log.
        var log = Path.Combine(Environment.CurrentDirectory, "dist", $"status-log-{Guid.NewGuid():N}.txt");
        using (var logger = new SessionLogger())
        {
            logger.Start(log, "Status verification");
            var filter = new WizardTagFilter(true);
            // Writing one character at a time checks that the filter holds back split packets
            // before they reach the logger.
            foreach (var c in hidden) logger.WriteText(filter.Process(c.ToString()));
        }
        // The logger is disposed before reading, so everything written is in the file.
        var logged = File.ReadAllText(log);
        if (logged.Contains('\u001C') || logged.Contains("GHI") || !logged.Contains("After")) return VerificationFailure.At();
        return CheckControl();
    }

    /// <summary>
    /// Opacity 0 and ShowActivated false let the window lay out and render without becoming visible
    /// or taking focus.
    /// </summary>
    private static bool CheckControl()
    {
        var original = ThemeService.CurrentSettings;
        var store = new AppStore();
        var profile = new ConnectionProfile { WizardFormat = "winmoo" };
        var window = new SessionWindow(profile, store) { Opacity = 0, ShowActivated = false };
        try
        {
            window.Show();
            window.UpdateLayout();
            var panel = window.FloatingControls["statuses"];
            // The panel's Body content is expected to be a StatusControl wrapping a ScrollViewer
            // whose WrapPanel holds one Border chip per condition.
            var control = (StatusControl)((ContentControl)panel.FindName("Body")!).Content;
            var scroller = (ScrollViewer)control.Content;
            var chips = (WrapPanel)scroller.Content;
            // Before any packet, all 10 chips must be visible, with no TextBlock placeholder among
            // them.
            if (control.HasStatusData || chips.Children.OfType<Border>().Count(c => c.Visibility == Visibility.Visible) != 10 || chips.Children.OfType<TextBlock>().Any()) return VerificationFailure.At();

            var decoder = new GameTextDecoder(true);
            var packet = "Normal\r\n" + Packet("BCDGHI NOP") + "\r\nAfter\r\n";
            // Bytes go one at a time through the UTF-8 decoder, so the window must rebuild the
            // packet from many tiny chunks.
            foreach (var b in System.Text.Encoding.UTF8.GetBytes(packet)) window.ReceiveGameText(decoder.Decode(new[] { b }));
            if (!control.HasStatusData || control.Statuses != window.Indicators.Statuses || !control.Summary.Contains("Kneeling") || control.Summary.Contains("Sitting") || control.Summary.Contains("Lying down")) return VerificationFailure.At();
            if (!AutomationProperties.GetName(control).Contains("Bleeding")) return VerificationFailure.At();
            var cells = chips.Children.OfType<Border>().ToArray();
            // "BCDGHI NOP" sets 8 flags (G with H counts once, as Kneeling), so exactly 8 of the
            // 10 chips must be at full opacity.
            if (cells.Count(cell => ((Viewbox)cell.Child).Opacity == 1.0) != 8 || cells.Any(cell => string.IsNullOrWhiteSpace(cell.ToolTip?.ToString()))) return VerificationFailure.At();
            var output = (RichTextBox)window.FindName("Output")!;
            // Only the ordinary lines may reach the output document, with the packet line removed.
            if (new TextRange(output.Document.ContentStart, output.Document.ContentEnd).Text != "Normal\r\nAfter\r\n\r\n") return VerificationFailure.At();

            foreach (var night in new[] { true, false })
            {
                ThemeService.Apply(new LegendSettings { NightMode = night });
                window.UpdateLayout();
                // At the default panel size every chip must fit without vertical scrolling in both
                // night and day themes.
                if (scroller.ScrollableHeight > .1) return VerificationFailure.At();
                FloatingControlChecks.Render(panel, night ? "status-night" : "status-day");
            }
            // Shrink the panel so the chips wrap and must scroll vertically
            // without overflowing horizontally.
            var originalBounds = panel.Bounds;
            // Shrinking to 150 by 100 makes the chips wrap; they must stay within the width and
            // need vertical scrolling instead.
            panel.SetBounds(new Rect(0, 0, 150, 100));
            window.UpdateLayout();
            if (scroller.ExtentWidth > scroller.ViewportWidth + .1 || scroller.ScrollableHeight <= 0) return VerificationFailure.At();
            scroller.ScrollToBottom();
            window.UpdateLayout();
            // Scrolling must move, proving the extra height is reachable.
            if (scroller.VerticalOffset <= 0) return VerificationFailure.At();
            FloatingControlChecks.Render(panel, "status-narrow");
            panel.SetBounds(originalBounds);

            window.ReceiveGameText(Packet("K"));
            if (control.Summary != "No active conditions" || cells.Any(cell => ((Viewbox)cell.Child).Opacity == 1.0)) return VerificationFailure.At();
            window.Indicators.Reset();
            // Resetting the window's indicators must return the control to its waiting state, so
            // the control follows the indicators rather than a copy.
            if (control.HasStatusData || !control.Summary.StartsWith("Waiting")) return VerificationFailure.At();
            panel.Close();
            if (panel.IsVisible) return VerificationFailure.At();
            // The private click handler is invoked by reflection to check that it reopens the
            // closed panel.
            typeof(SessionWindow).GetMethod("ShowStatuses_Click", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.Invoke(window, [window, new RoutedEventArgs()]);
            return panel.IsVisible;
        }
        finally
        {
            window.Close();
            ThemeService.Apply(original);
        }
    }
}
