/*
 * Verifies WinMOO-style wizard highlighting end to end. It checks which hosts turn on the WinMOO
 * format, and how WizardTagFilter followed by AnsiParser turns a wire sample carrying
 * control-character tags into styled spans, however the input is chunked. Scripts and session logs
 * must see only the plain text, and the session window, highlight dialog and a loopback TCP
 * connection must render and keep the special highlight. Every check returns
 * VerificationFailure.At() at its first mismatch. Run reaches CheckSettings and CheckConnection
 * only after the text checks pass, and the && skips the connection check when the settings check
 * fails.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Legend.Native.Models;

namespace Legend.Native.Services;

internal static class WinMooHighlightChecks
{
    /// <summary>
    /// ANSI red starts before the first tagged block and resets after it, and each tag is followed
    /// by CRLF; Plain shows that the filter must drop every tag together with its line ending, so
    /// "red " and "first" join on one line.
    /// </summary>
    private const string Wire = "Before \x1b[31mred \x1cGSN\r\nfirst\x1cGSO\r\n red again\x1b[0m plain.\r\nSecond \x1cGSL\r\nsecond\x1cGSM\r\n after.\r\n";
    private const string Plain = "Before red first red again plain.\r\nSecond second after.\r\n";

    public static async Task<bool> Run()
    {
        // The uppercase entry expects host matching to ignore case.
        foreach (var host in new[] { "haelrahv.com", "EAXIA.COM", "play.rpgn.games" })
        {
            if (!new ConnectionProfile { Host = host }.UsesWinMooWizard)
                return VerificationFailure.At();
        }

        // Loopback, a prefixed name and a name that merely contains a known host must all stay
        // off.
        foreach (var host in new[] { "127.0.0.1", "not-rpgn.games", "rpgn.games.example.com" })
        {
            if (new ConnectionProfile { Host = host }.UsesWinMooWizard)
                return VerificationFailure.At();
        }

        // An explicit WizardFormat overrides host detection both ways: "standard" turns a known
        // host off and "winmoo" turns loopback on.
        if (new ConnectionProfile { Host = "play.rpgn.games", WizardFormat = "standard" }.UsesWinMooWizard
            || !new ConnectionProfile { Host = "127.0.0.1", WizardFormat = "winmoo" }.UsesWinMooWizard)
        {
            return VerificationFailure.At();
        }

        // Spans are flattened to one tuple per character, so the comparisons below ignore where
        // span boundaries fall and only require the same text and style for each character.
        static IEnumerable<(char Character, string Foreground, bool Bold, WizardHighlight Highlight)> Key(IEnumerable<AnsiSpan> spans)
            => spans.SelectMany(span => span.Text.Select(character => (character, span.Foreground, span.Bold, span.Highlight)));

        // Whole-string parse used as the reference for the chunked and per-character runs below.
        var clean = new AnsiParser().Parse(new WizardTagFilter(true, false).Process(Wire));
        if (string.Concat(clean.Select(span => span.Text)) != Plain) return VerificationFailure.At();
        var first = clean.Single(span => span.Text == "first");
        if (!first.Bold || first.Highlight != WizardHighlight.Monster) return VerificationFailure.At();
        var second = clean.Single(span => span.Text == "second");
        if (!second.Bold || second.Highlight != WizardHighlight.Familiar) return VerificationFailure.At();
        var reset = clean.Single(span => span.Text == " red again");
        // " red again" follows the closing tag but precedes the ANSI reset, so it must keep ANSI
        // red (#D76C6C) while losing bold and highlight; closing a tag must not disturb the ANSI
        // colour.
        if (reset.Bold || reset.Foreground != "#D76C6C" || reset.Highlight != WizardHighlight.None) return VerificationFailure.At();
        var tail = clean.Last();
        // The final span lies after the ANSI reset, so no foreground is expected.
        if (tail.Bold || tail.Foreground != null || tail.Highlight != WizardHighlight.None) return VerificationFailure.At();

        // Tries every split from 0 to Wire.Length, including cuts inside a tag, an escape sequence
        // or a CRLF, with a fresh parser and filter each time because both keep state between
        // calls.
        for (var split = 0; split <= Wire.Length; split++)
        {
            var parser = new AnsiParser();
            var filter = new WizardTagFilter(true, false);
            var spans = parser.Parse(filter.Process(Wire[..split])).Concat(parser.Parse(filter.Process(Wire[split..])));
            if (!Key(spans).SequenceEqual(Key(clean))) return VerificationFailure.At();
        }

        var byteFilter = new WizardTagFilter(true, false);
        var byteParser = new AnsiParser();
        // Worst case: one character per call, with the same filter and parser kept across all
        // calls.
        if (!Key(Wire.SelectMany(character => byteParser.Parse(byteFilter.Process(character.ToString()))))
            .SequenceEqual(Key(clean))) return VerificationFailure.At();

        // Expected spans are Monster, Familiar, Monster, None, so the familiar tag nests inside
        // the monster block and its closing tag falls back to Monster.
        if (!new AnsiParser().Parse(new WizardTagFilter(true, false).Process("\x1cGSN\r\na\x1cGSL\r\nb\x1cGSM\r\nc\x1cGSO\r\nd"))
            .Select(span => span.Highlight).SequenceEqual(new[] { WizardHighlight.Monster, WizardHighlight.Familiar, WizardHighlight.Monster, WizardHighlight.None }))
        {
            return VerificationFailure.At();
        }

        var clientText = "";
        // Text the script echoes arrives through the second callback and collects in clientText.
        var engine = new WizardScriptEngine(_ => Task.CompletedTask, text => clientText += text, null);
        // The match text spans the tagged block, so it only matches if the tag lines were removed
        // and the text joined.
        var scriptTask = engine.RunAsync("match found Second second after.\nmatchwait\nfound:\necho matched\nexit", "");
        var scriptFilter = new WizardTagFilter(true, false);
        foreach (var character in Wire) engine.Feed(scriptFilter.Process(character.ToString()));
        // If the script has not finished within three seconds, WaitAsync throws a TimeoutException
        // rather than returning false.
        await scriptTask.WaitAsync(TimeSpan.FromSeconds(3));
        if (clientText != "matched\n") return VerificationFailure.At();

        // A GUID in the file name keeps each run's log separate under dist.
        var logPath = Path.Combine(Environment.CurrentDirectory, "dist", $"winmoo-log-{Guid.NewGuid():N}.txt");
        // The logger is disposed before the file is read back.
        using (var logger = new SessionLogger())
        {
            logger.Start(logPath, "WinMOO verification");
            var logFilter = new WizardTagFilter(true, false);
            foreach (var character in Wire) logger.WriteText(logFilter.Process(character.ToString()));
        }
        var log = File.ReadAllText(logPath);
        // The log must hold the plain text and neither the tag control character nor ESC.
        if (!log.Contains(Plain) || log.Contains('\x1c') || log.Contains('\x1b')) return VerificationFailure.At();

        return CheckSettings() && await CheckConnection();
    }

    /// <summary>
    /// Returns the last Run whose text matches exactly, so a reconnect pass checks the newest
    /// output; Last throws if no run matches.
    /// </summary>
    private static Run FindRun(SessionWindow game, string text)
        => ((RichTextBox)game.FindName("Output")).Document.Blocks.OfType<Paragraph>()
            .SelectMany(paragraph => paragraph.Inlines.OfType<Run>()).Last(run => run.Text == text);

    private static bool CheckSettings()
    {
        // JSON that sets only NightMode must leave the highlight defaults at yellow and bold.
        var data = JsonSerializer.Deserialize<AppStore>("{\"Settings\":{\"NightMode\":true}}")!;
        if (data.Settings.SpecialHighlightColor != "#FFFF00"
            || !data.Settings.SpecialHighlightBold)
        {
            return VerificationFailure.At();
        }

        // Saved so the finally block can restore the theme whatever happens.
        var originalSettings = ThemeService.CurrentSettings;
        var game = new SessionWindow(new ConnectionProfile
        {
            WizardFormat = "winmoo"
        }, data)
        {
            ShowActivated = false,
            Opacity = 0
        };
        SpecialHighlightWindow? highlightWindow = null;
        try
        {
            ThemeService.Apply(data.Settings);
            game.Show();
            game.UpdateLayout();
            game.ReceiveGameText(Wire);
            var first = FindRun(game, "first");
            var second = FindRun(game, "second");
            if (first.FontWeight != FontWeights.Bold || second.FontWeight != FontWeights.Bold
                || ((SolidColorBrush)first.Foreground).Color != Colors.Yellow
                || ((SolidColorBrush)second.Foreground).Color != Colors.Yellow)
            {
                return VerificationFailure.At();
            }

            // Renders the dialog in night and day themes under distinct snapshot names.
            foreach (var night in new[] { true, false })
            {
                data.Settings.NightMode = night;
                ThemeService.Apply(data.Settings);
                highlightWindow = new SpecialHighlightWindow(data) { ShowActivated = false, Opacity = 0 };
                highlightWindow.Show();
                highlightWindow.UpdateLayout();
                FloatingControlChecks.Render((FrameworkElement)highlightWindow.Content, night ? "special-highlighting-night" : "special-highlighting-day");
                highlightWindow.Close();
            }

            data.Settings.NightMode = true;
            ThemeService.Apply(data.Settings);
            highlightWindow = new SpecialHighlightWindow(data) { ShowActivated = false, Opacity = 0 };
            highlightWindow.Show();
            var colorBox = (ComboBox)highlightWindow.FindName("ColorBox");
            // Choosing Coral, clearing bold and raising Click on Save must restyle the runs
            // already on screen, not just later output.
            colorBox.SelectedItem = colorBox.Items.Cast<SpecialHighlightWindow.ColorChoice>()
                .Single(choice => choice.Name == "Coral");
            ((CheckBox)highlightWindow.FindName("BoldBox")).IsChecked = false;
            ((Button)highlightWindow.FindName("SaveButton")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            if (data.Settings.SpecialHighlightColor != "#FF907D"
                || data.Settings.SpecialHighlightBold
                || first.FontWeight != FontWeights.Normal
                || second.FontWeight != FontWeights.Normal)
            {
                return VerificationFailure.At();
            }

            // Both highlighted runs must end up with the colour held in the MonsterText resource.
            var monsterColor = (SolidColorBrush)Application.Current.Resources["MonsterText"];
            if (((SolidColorBrush)first.Foreground).Color != monsterColor.Color
                || ((SolidColorBrush)second.Foreground).Color != ((SolidColorBrush)first.Foreground).Color)
            {
                return VerificationFailure.At();
            }

            // Untagged output must keep normal weight and its ANSI colour after the highlight
            // changes.
            if (FindRun(game, " after.").FontWeight != FontWeights.Normal
                || ((SolidColorBrush)FindRun(game, " red again").Foreground).Color
                    != Color.FromRgb(0xD7, 0x6C, 0x6C))
            {
                return VerificationFailure.At();
            }

            // A serialize and deserialize round trip must keep the saved colour and bold setting.
            var stored = JsonSerializer.Deserialize<AppStore>(JsonSerializer.Serialize(data))!;
            if (stored.Settings.SpecialHighlightColor != "#FF907D"
                || stored.Settings.SpecialHighlightBold)
            {
                return VerificationFailure.At();
            }

            // Opening and closing the appearance window must not overwrite the highlight settings.
            var appearance = new AppearanceWindow(data) { ShowActivated = false, Opacity = 0 };
            appearance.Show();
            appearance.Close();
            if (data.Settings.SpecialHighlightColor != "#FF907D"
                || data.Settings.SpecialHighlightBold)
            {
                return VerificationFailure.At();
            }

            highlightWindow = new SpecialHighlightWindow(data) { ShowActivated = false, Opacity = 0 };
            highlightWindow.Show();
            colorBox = (ComboBox)highlightWindow.FindName("ColorBox");
            // Picks the last choice and types an invalid colour; Save must then be disabled and
            // the stored settings left unchanged.
            colorBox.SelectedIndex = colorBox.Items.Count - 1;
            ((TextBox)highlightWindow.FindName("CustomColorBox")).Text = "not a color";
            if (((Button)highlightWindow.FindName("SaveButton")).IsEnabled) return VerificationFailure.At();
            highlightWindow.Close();
            return data.Settings.SpecialHighlightColor == "#FF907D"
                && !data.Settings.SpecialHighlightBold;
        }
        finally
        {
            // Runs even on an early return or exception, closing the windows and restoring the
            // original theme.
            highlightWindow?.Close();
            game.Close();
            ThemeService.Apply(originalSettings);
        }
    }

    private static async Task<bool> CheckConnection()
    {
        // One 12-second budget covers both passes, including accept, connect, reads and polling.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(12));
        // Port 0 lets the OS pick a free loopback port, which is read back for the profile.
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var game = new SessionWindow(new ConnectionProfile
        {
            Host = "127.0.0.1",
            Port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port,
            WizardMode = "on",
            WizardFormat = "winmoo"
        }, new AppStore()) { ShowActivated = false, Opacity = 0 };
        game.Show();
        try
        {
            // Connecting the same window twice checks that tag handling still works on a fresh
            // connection.
            for (var pass = 0; pass < 2; pass++)
            {
                // The accept is started before ConnectAsync and awaited after it.
                var accept = listener.AcceptTcpClientAsync(timeout.Token).AsTask();
                await game.ConnectAsync().WaitAsync(timeout.Token);
                using var peer = await accept;
                // leaveOpen is true, so disposing the reader leaves the stream to the disposal of
                // peer.
                using var reader = new StreamReader(peer.GetStream(), System.Text.Encoding.UTF8, true, -1, true);
                // With WizardMode on, the client's first line must be "/FE:WIZARD".
                if (await reader.ReadLineAsync(timeout.Token) != "/FE:WIZARD") return VerificationFailure.At();
                // One byte per write splits tags and UTF-8 across network reads; the END marker
                // with the pass number signals when this pass's text has arrived.
                foreach (var value in System.Text.Encoding.UTF8.GetBytes(Wire + "END" + pass + "\r\n"))
                    await peer.GetStream().WriteAsync(new[] { value }, timeout.Token);

                var output = (RichTextBox)game.FindName("Output");
                // Polls every 10 ms until the marker shows; the timeout token ends the wait with
                // an exception.
                while (!new TextRange(output.Document.ContentStart, output.Document.ContentEnd).Text.Contains("END" + pass))
                    await Task.Delay(10, timeout.Token);
                if (FindRun(game, "first").FontWeight != FontWeights.Bold
                    || FindRun(game, "second").FontWeight != FontWeights.Bold
                    || FindRun(game, " after.").FontWeight == FontWeights.Bold)
                {
                    return VerificationFailure.At();
                }

                var text = new TextRange(output.Document.ContentStart, output.Document.ContentEnd).Text;
                if (!text.Contains(Plain) || text.Contains('\x1c')) return VerificationFailure.At();
            }

            return true;
        }
        finally
        {
            game.Close();
            listener.Stop();
        }
    }
}
