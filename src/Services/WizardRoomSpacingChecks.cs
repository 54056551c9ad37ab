using System.Windows;
using Legend.Native.Models;
using System.Windows.Documents;

namespace Legend.Native.Services;

internal static class WizardRoomSpacingChecks
{
    /// <summary>
    /// The text expected once the markers are removed: the three line breaks after the news and the
    /// space-only line are kept as sent.
    /// </summary>
    private const string Plain = "News finished.\r\n\r\n\r\n[The Test Room]\r\nA quiet room.\r\n \r\nYou also see a chest.\r\nExits: out.\r\n";

    /// <summary>
    /// Puts each marker at the start of a line and follows it with the given ending, so an empty
    /// ending puts the next text right after the marker.
    /// </summary>
    private static string Wire(string ending) =>
        "News finished.\r\n\r\n\r\n\u001CGSo" + ending + "[The Test Room]\r\n\u001CGSp" + ending +
        "\u001CGSH" + ending + "A quiet room.\r\n\u001CGSI" + ending + " \r\nYou also see a chest.\r\nExits: out.\r\n";

    public static bool Run()
    {
        // For the empty ending, nothing after a marker may be removed; for CRLF and LF, exactly
        // that ending goes.
        foreach (var ending in new[] { "\r\n", "\n", "" })
        {
            var wire = Wire(ending);
            for (var split = 0; split <= wire.Length; split++)
            {
                var filter = new WizardTagFilter(winMoo: true);
                var text = filter.Process(wire[..split]) + filter.Process(wire[split..]);
                if (text != Plain)
                    return VerificationFailure.At();
            }
            var single = new WizardTagFilter(winMoo: true);
            if (string.Concat(wire.Select(ch => single.Process(ch.ToString()))) != Plain)
                return VerificationFailure.At();
        }

        foreach (var marker in "opHI")
        {
            // The marker consumes its own line ending and nothing more; the blank lines that
            // follow it stay as they were.
            if (new WizardTagFilter(winMoo: true).Process($"before\r\n\u001CGS{marker}\r\n\r\n \r\nafter") != "before\r\n\r\n \r\nafter")
                return VerificationFailure.At();
            // Without WinMoo the marker is still removed, but the line ending after it stays in
            // the output.
            if (new WizardTagFilter(winMoo: false).Process($"before\u001CGS{marker}\r\nafter") != "before\r\nafter")
                return VerificationFailure.At();

            // A stale room-block marker must not survive a disconnect and erase the first line of
            // the next session or the following banner.
            var reset = new WizardTagFilter(winMoo: true);
            // A lone CR after the marker leaves the filter waiting for an LF; Reset must drop that
            // state, or the next session's first CRLF would be removed.
            reset.Process($"\u001CGS{marker}\r");
            reset.Reset();
            if (reset.Process("\r\nNew connection\r\n") != "\r\nNew connection\r\n")
                return VerificationFailure.At();
        }

        // Only the four room-block markers are special; ordinary repeated blank lines remain untouched.
        if (new WizardTagFilter(winMoo: true).Process("first\r\n\r\n\r\nlast\r\n") != "first\r\n\r\n\r\nlast\r\n")
            return VerificationFailure.At();
        // Markers in a row each remove their own ending, so four of them leave only the following
        // text.
        if (new WizardTagFilter(winMoo: true).Process("\u001CGSo\r\n\u001CGSp\r\n\u001CGSH\r\n\u001CGSI\r\nVisible") != "Visible")
            return VerificationFailure.At();
        return CheckOutputAndLog();
    }

    private static bool CheckOutputAndLog()
    {
        var logPath = Path.Combine(Environment.CurrentDirectory, "dist", $"room-spacing-log-{Guid.NewGuid():N}.txt");
        // AutoLog with an explicit path makes the window write the session log that is checked
        // once the window closes.
        var profile = new ConnectionProfile { WizardFormat = "winmoo", AutoLog = true, LogFilePath = logPath };
        var window = new SessionWindow(profile, new AppStore()) { ShowActivated = false, Opacity = 0 };
        window.Show();
        try
        {
            // Each byte is decoded on its own with flush off, so the decoder, the filter and the
            // window all see the markers in single-byte pieces.
            var decoder = new GameTextDecoder(winMooColors: true);
            foreach (var oneBytePacket in System.Text.Encoding.ASCII.GetBytes(Wire("\r\n")))
                window.ReceiveGameText(decoder.Decode([oneBytePacket], flush: false));

            var output = (System.Windows.Controls.RichTextBox)window.FindName("Output");
            // Joins the paragraphs with CRLF to rebuild the shown text for an exact comparison
            // with Plain.
            var displayed = string.Join("\r\n", output.Document.Blocks.OfType<Paragraph>()
                .Select(p => string.Concat(p.Inlines.OfType<Run>().Select(run => run.Text))));
            if (displayed != Plain)
                return VerificationFailure.At();
            // Also render the terminal frame to an image.
            window.UpdateLayout();
            FloatingControlChecks.Render((FrameworkElement)window.FindName("TerminalFrame"), "room-spacing-corrected");
        }
        finally { window.Close(); }

        // The log is read only after the finally block has closed the window.
        var log = File.ReadAllText(logPath);
        return log.Contains(Plain, StringComparison.Ordinal) && !log.Contains('\u001C');
    }
}
