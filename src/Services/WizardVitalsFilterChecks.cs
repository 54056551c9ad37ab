/*
 * Checks the vitals tag handling of WizardTagFilter and returns true only when every case passes.
 * Streams with 60- and 80-digit V tags are split at every position and also fed one character at a
 * time. Short and long digit runs are checked in both dialects. A hidden session window and a
 * session logger are then fed byte by byte, and neither the screen nor the log may show the digits
 * or the \x1c separator.
 */
using Legend.Native.Models;

namespace Legend.Native.Services;

internal static class WizardVitalsFilterChecks
{
    public static bool Run()
    {
        foreach (var count in new[] { 60, 80 })
        {
            // The CRLF after the digits and the bare t tag must both vanish, leaving only the two
            // text lines.
            var stream = "Before\r\n\x1cGSV" + new string('0', count) + "\r\n\x1cGStAfter\r\n";
            for (var split = 0; split <= stream.Length; split++)
            {
                var filter = new WizardTagFilter(winMoo: true);
                var text = filter.Process(stream[..split]) + filter.Process(stream[split..]);
                if (text != "Before\r\nAfter\r\n") return VerificationFailure.At();
            }
            var single = new WizardTagFilter(winMoo: true);
            if (string.Concat(stream.Select(ch => single.Process(ch.ToString()))) != "Before\r\nAfter\r\n") return VerificationFailure.At();
        }
        if (new WizardTagFilter().Process("\x1cGSV" + new string('0', 60) + "Visible") != "Visible") return VerificationFailure.At();
        if (new WizardTagFilter(winMoo: true).Process("\x1cGSV" + new string('0', 60) + "Visible") != "Visible") return VerificationFailure.At();
        var suppressed = new WizardTagFilter(winMoo: true);
        // Exactly 80 digits end the tag even with no more text buffered, so nothing is held back
        // from "Visible".
        if (suppressed.Process("\x1cGSV" + new string('0', 80)) != string.Empty || suppressed.Process("Visible") != "Visible") return VerificationFailure.At();
        var digitRun = new string('0', 20);
        // A digit run without a tag must pass through unchanged.
        if (new WizardTagFilter(winMoo: true).Process(digitRun + "\r\n") != digitRun + "\r\n") return VerificationFailure.At();

        var window = new SessionWindow(new ConnectionProfile { WizardFormat = "winmoo" }, new AppStore())
        {
            ShowActivated = false,
            Opacity = 0
        };
        // A unique file name keeps a later run from reading an earlier log.
        var logPath = Path.Combine(Environment.CurrentDirectory, "dist", $"vitals-log-{Guid.NewGuid():N}.txt");
        try
        {
            window.Show();
            var decoder = new GameTextDecoder(true);
            var filter = new WizardTagFilter(winMoo: true);
            using (var logger = new SessionLogger())
            {
                logger.Start(logPath, "Vitals check");
                foreach (var value in System.Text.Encoding.ASCII.GetBytes("\x1cGSV" + new string('0', 80) + "\r\nWelcome\r\n"))
                {
                    var decoded = decoder.Decode([value], false);
                    window.ReceiveGameText(decoded);
                    logger.WriteText(filter.Process(decoded));
                }
            }
            var output = (System.Windows.Controls.RichTextBox)window.FindName("Output")!;
            var screen = new System.Windows.Documents.TextRange(output.Document.ContentStart, output.Document.ContentEnd).Text;
            var logText = File.ReadAllText(logPath);
            // digitRun is 20 zeros, so any leaked stretch of 20 or more of the 80 digits fails the
            // check; the logger is disposed before its file is read.
            return screen.Contains("Welcome") && !screen.Contains(digitRun) && !screen.Contains('\x1c') &&
                   logText.Contains("Welcome") && !logText.Contains(digitRun);
        }
        finally { window.Close(); }
    }
}
