/*
 * Checks the game text pipeline end to end. GameTextDecoder turns raw bytes into text, and
 * AnsiParser turns that text into styled spans. The checks expect bytes 128+n and 144+n to set
 * foreground and background color n, and bytes 160 and 161 to reset them. The spans are compared
 * with fixed expectations, including when the input arrives split at every possible point. The
 * same decoded text is then passed through SessionLogger and WizardScriptEngine, and a real
 * SessionWindow is driven over loopback TCP so the colors of its rendered runs can be inspected.
 * Every failed check returns VerificationFailure.At().
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Legend.Native.Models;

namespace Legend.Native.Services;

internal static class ColorProtocolChecks
{
    /// <summary>
    /// Expected hex color for each single-byte color code 1 to 15, at index code − 1; for example
    /// code 13, sent as byte 141 for foreground or 157 for background, maps to index 12, #FF00FF.
    /// </summary>
    private static readonly string[] ColorsExpected =
    [
        "#000000", "#000080", "#008000", "#008080", "#800000", "#800080", "#808000", "#C0C0C0",
        "#0000FF", "#00FF00", "#00FFFF", "#FF0000", "#FF00FF", "#FFFF00", "#FFFFFF"
    ];

    public static async Task<bool> Run()
    {
        var payload = new List<byte>();
        // Each of the 15 groups sets foreground n, prints F, resets with 160, sets background n,
        // prints B, resets with 161 and adds a bar; for n = 1 the bytes are 129 F 160 145 B 161 |.
        for (var n = 1; n <= 15; n++) payload.AddRange(new byte[] { (byte)(128 + n), (byte)'F', 160, (byte)(144 + n), (byte)'B', 161, (byte)'|' });
        // The UTF-8 forms of U+0081, U+0091, U+00A0 and ¡ are 0xC2 followed by 129, 145, 160 and
        // 161, the same values as color bytes, so the decoder must treat them as parts of
        // characters rather than as colors.
        payload.AddRange(Encoding.UTF8.GetBytes(" café ¡ Ελληνικά 中文 🐉 \u0081\u0091\u00a0\r\n"));
        var wire = payload.ToArray();
        var decoder = new GameTextDecoder(true);
        var parser = new AnsiParser();
        var spans = parser.Parse(decoder.Decode(wire, flush: true));
        var foregrounds = spans.Where(span => span.Text == "F").ToArray();
        var backgrounds = spans.Where(span => span.Text == "B").ToArray();
        // Each F must carry only its foreground and each B only its background, which shows that
        // 160 clears the foreground before the background is set.
        if (foregrounds.Length != 15 || backgrounds.Length != 15) return VerificationFailure.At();
        for (var i = 0; i < 15; i++)
            if (foregrounds[i].Foreground != ColorsExpected[i] || foregrounds[i].Background != null ||
                backgrounds[i].Background != ColorsExpected[i] || backgrounds[i].Foreground != null) return VerificationFailure.At();

        if (spans.Any(span => span.Text.Contains('\uFFFD') || span.Text.Contains('\u001B'))) return VerificationFailure.At();
        // Splitting at every index from 0 to the full length, with one decoder and parser shared
        // by both halves and flush only on the second, checks that partial UTF-8 sequences and
        // color state carry over between calls.
        for (var split = 0; split <= wire.Length; split++)
        {
            var splitDecoder = new GameTextDecoder(true);
            var splitParser = new AnsiParser();
            var splitResult = splitParser.Parse(splitDecoder.Decode(wire.AsSpan(0, split)))
                .Concat(splitParser.Parse(splitDecoder.Decode(wire.AsSpan(split), flush: true)));
            if (!StyledCharacters(splitResult).SequenceEqual(StyledCharacters(spans))) return VerificationFailure.At();
        }
        // One byte per call is the finest split; a single decoder and parser keep state across all
        // of the calls.
        var singleDecoder = new GameTextDecoder(true);
        var singleParser = new AnsiParser();
        var byteResult = wire
            .SelectMany(value => singleParser.Parse(singleDecoder.Decode([value])))
            .ToArray();
        if (!StyledCharacters(byteResult).SequenceEqual(StyledCharacters(spans))) return VerificationFailure.At();

        // Empty input yields empty text; with color bytes off, 143 is invalid UTF-8 and becomes
        // one U+FFFD; a truncated three-byte sequence E2 81 flushed at the end also becomes one
        // U+FFFD.
        if (new GameTextDecoder().Decode([], flush: true) != "") return VerificationFailure.At();
        if (new GameTextDecoder(false).Decode([143], flush: true) != "\uFFFD") return VerificationFailure.At();
        if (new GameTextDecoder(winMooColors: true).Decode([0xe2, 0x81], flush: true) != "\uFFFD") return VerificationFailure.At();

        // 141 sets foreground 13 (#FF00FF) and 153 background 9 (#0000FF), so A has both, B after
        // 160 keeps only the background, and C after 161 has neither.
        var compact = new AnsiParser().Parse(new GameTextDecoder(true).Decode([141, 153, 65, 160, 66, 161, 67], flush: true));
        if (compact is not [
            { Foreground: "#FF00FF", Background: "#0000FF" }, { Foreground: null, Background: "#0000FF" },
            { Foreground: null, Background: null }, ..])
            return VerificationFailure.At();

        // SGR 31 and 44 map to the parser's own red and blue rather than the byte palette; 39 and
        // 49 each reset one side, 1 and 22 toggle bold, and 38;2 and 48;2 give true color, so
        // 10;20;30 becomes #0A141E.
        var ansiText = "\u001B[31;44mred on blue\u001B[39mdefault on blue\u001B[49mnormal\u001B[1mbold\u001B[22mplain\u001B[38;2;10;20;30;48;2;40;50;60mRGB\u001B[0mreset";
        var reference = new AnsiParser().Parse(ansiText);
        if (reference is not [
            { Foreground: "#D76C6C", Background: "#6D9DCC" }, { Foreground: null, Background: "#6D9DCC" },
            { Background: null }, { Bold: true }, { Bold: false },
            { Foreground: "#0A141E", Background: "#28323C" }, .., { Foreground: null, Background: null }])
            return VerificationFailure.At();
        // The ANSI text is all ASCII, so it can be cut at every character, including inside escape
        // sequences, and it must parse the same with color bytes on or off.
        foreach (var replacementEnabled in new[] { true, false })
            for (var split = 0; split <= ansiText.Length; split++)
            {
                var splitDecoder = new GameTextDecoder(replacementEnabled);
                var splitParser = new AnsiParser();
                var splitResult = splitParser.Parse(splitDecoder.Decode(Encoding.UTF8.GetBytes(ansiText[..split])))
                    .Concat(splitParser.Parse(splitDecoder.Decode(Encoding.UTF8.GetBytes(ansiText[split..]), flush: true)));
                if (!StyledCharacters(splitResult).SequenceEqual(StyledCharacters(reference))) return VerificationFailure.At();
            }

        // For each base color, the bright codes 90–97 must give a different foreground from 30–37,
        // and SGR 0 must clear both colors on z.
        for (var color = 0; color < 8; color++)
        {
            var mixed = new AnsiParser().Parse($"\u001B[{30 + color};{40 + color}mx\u001B[{90 + color};{100 + color}my\u001B[0mz");
            if (mixed[0].Foreground == mixed[1].Foreground || mixed[2].Background != null || mixed[2].Foreground != null)
                return VerificationFailure.At();
        }
        // 256-color indices 196 and 21 must map to pure red and pure blue.
        var extended = new AnsiParser().Parse("\u001B[38;5;196;48;5;21mx\u001B[0my");
        if (extended is not [{ Foreground: "#FF0000", Background: "#0000FF" }, { Background: null }, ..])
            return VerificationFailure.At();
        // The 16-color and 256-color forms of gray and white must agree: 37 and index 7 give
        // #C0C0C0, 97 and index 15 give #FFFFFF.
        if (!new AnsiParser().Parse("\u001B[37mgray\u001B[97mwhite\u001B[38;5;7mgray\u001B[38;5;15mwhite\u001B[0mdefault").Select(span => span.Foreground)
            .SequenceEqual(["#C0C0C0", "#FFFFFF", "#C0C0C0", "#FFFFFF", null]))
            return VerificationFailure.At();

        var decoded = new GameTextDecoder(true).Decode(wire, flush: true);
        // A GUID in the file name gives each run its own log file.
        var logPath = Path.Combine(Environment.CurrentDirectory, "dist", $"colors-log-{Guid.NewGuid():N}.txt");
        using (var logger = new SessionLogger())
        {
            logger.Start(logPath, "Colors");
            // Writing one UTF-16 unit per call splits the emoji's surrogate pair across two
            // writes, yet the log must still hold no U+FFFD.
            foreach (var unit in decoded) logger.WriteText(unit.ToString());
        }
        // The logger is disposed before reading, and FB| must appear fifteen times in a row, so
        // color bytes are not written into the log as text.
        var log = File.ReadAllText(logPath);
        if (log.Contains('\uFFFD') || log.Contains('\u001B') || !log.Contains(string.Concat(Enumerable.Repeat("FB|", 15))))
            return VerificationFailure.At();

        var echoed = "";
        // Outgoing commands are discarded and echo output is collected; the script waits for FB|,
        // echoes one line and exits.
        var wizard = new WizardScriptEngine(_ => Task.CompletedTask, text => echoed += text);
        var wizardRun = wizard.RunAsync("waitfor FB|\necho matched\nexit");
        wizard.Feed(decoded);
        // WaitAsync throws TimeoutException if the script has not finished within three seconds.
        await wizardRun.WaitAsync(TimeSpan.FromSeconds(3));
        if (echoed != "matched\n") return VerificationFailure.At();
        return await CheckRenderedConnection() && AppearanceTextColorChecks.Run();
    }

    /// <summary>
    /// Builds a foreground section and a background section, each showing codes 1 to 15 as a label,
    /// five asterisks in that color and a reset byte, giving 15 × 2 × 5 = 150 asterisks. It ends
    /// with default-versus-white lines, lines containing 0x1C, and ANSI lines.
    /// </summary>
    private static byte[] Chart()
    {
        var bytes = new List<byte>();
        string[] names =
        [
            "black", "dark blue", "dark green", "dark cyan", "dark red", "purple", "orange", "grey",
            "bright blue", "bright green", "bright cyan", "bright red", "magenta", "yellow", "white"
        ];
        void Text(string value) => bytes.AddRange(Encoding.UTF8.GetBytes(value));
        void Sample(int code, bool background)
        {
            Text($"{(background ? 'b' : 'f')}{code:00} {names[code - 1],-15} |");
            bytes.Add((byte)((background ? 144 : 128) + code));
            Text("*****");
            bytes.Add(background ? (byte)161 : (byte)160);
            Text("|");
        }
        foreach (var background in new[] { false, true })
        {
            // 143 and 145 set foreground 15 and background 1 for the heading, and 160 and 161
            // reset both.
            bytes.AddRange(new byte[] { 143, 145 });
            Text(background ? "Backgrounds:" : "Foregrounds:");
            bytes.AddRange(new byte[] { 160, 161 });
            Text("\r\n");
            for (var color = 1; color <= 8; color++)
            {
                Sample(color, background);
                // Codes 9 to 15 share rows with 1 to 7; code 8 stands alone because 16 is out of
                // range.
                if (color + 8 <= 15) { Text("    "); Sample(color + 8, background); }
                Text("\r\n");
            }
            Text("\r\n");
        }
        Text("Default text is light gray. ");
        // 143 switches to white for one sentence, and 160 returns to the default foreground.
        bytes.Add(143);
        Text("This is explicit white.");
        bytes.Add(160);
        Text(" Back to gray.\r\n");
        Text("\x1cGSN\r\nNOTE:\x1cGSO\r\n Use /f00 and /b00 after colored text.\r\n");
        Text("\x1b[31;44mNormal ANSI: red text on blue\x1b[0m — normal again.\r\n");
        Text("\x1b[37mANSI normal gray\x1b[97m — ANSI bright white\x1b[39m — default gray again\r\n");
        return bytes.ToArray();
    }

    /// <summary>
    /// Connects a hidden SessionWindow to a loopback listener, streams the chart in small chunks
    /// and inspects the RichTextBox runs under different themes, a highlight rule and a custom text
    /// color.
    /// </summary>
    private static async Task<bool> CheckRenderedConnection()
    {
        // One 15-second budget covers connecting, sending and polling; cancellation surfaces as an
        // exception.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        var original = ThemeService.CurrentSettings;
        // Port 0 lets the system choose a free port, which is read back from LocalEndpoint for the
        // profile.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var store = new AppStore { Settings = new LegendSettings { TerminalBackgroundColor = "#000000", TerminalOpacity = 1, UseTexture = false, FontSize = 15 } };
        // Opacity 0 and ShowActivated false keep the window out of sight while it still lays out
        // at a fixed size.
        var game = new SessionWindow(new ConnectionProfile { Host = "127.0.0.1", Port = ((IPEndPoint)listener.LocalEndpoint).Port, WizardMode = "off", WizardFormat = "winmoo" }, store)
        { ShowActivated = false, Opacity = 0, Width = 1260, Height = 1000 };
        try
        {
            ThemeService.Apply(store.Settings);
            game.Show();
            game.UpdateLayout();
            // Accepting starts before ConnectAsync, so the listener is already waiting when the
            // window connects.
            var accept = listener.AcceptTcpClientAsync(timeout.Token).AsTask();
            await game.ConnectAsync().WaitAsync(timeout.Token);
            using var peer = await accept;
            var wire = Chart().Concat(Encoding.ASCII.GetBytes("COLOR END\r\n")).ToArray();
            var offset = 0;
            while (offset < wire.Length)
            {
                // Chunk size follows the offset: offsets 0, 1, 3, 7 and 15 give 1, 2, 4, 8 and 16
                // bytes, and offset 31 gives 31 % 19 + 1 = 13, so writes can cut through UTF-8
                // sequences and escapes.
                var count = Math.Min(offset % 19 + 1, wire.Length - offset);
                await peer.GetStream().WriteAsync(wire.AsMemory(offset, count), timeout.Token);
                offset += count;
            }
            var output = (RichTextBox)game.FindName("Output");
            // Polls every 10 ms until the marker sent last is shown; Task.Delay throws once the
            // timeout fires.
            while (!new TextRange(output.Document.ContentStart, output.Document.ContentEnd).Text.Contains("COLOR END"))
                await Task.Delay(10, timeout.Token);
            var text = new TextRange(output.Document.ContentStart, output.Document.ContentEnd).Text;
            if (text.Contains('\uFFFD') || text.Contains('\u001B') || text.Contains('\u001C')) return VerificationFailure.At();
            var runs = output.Document.Blocks.OfType<Paragraph>().SelectMany(p => p.Inlines.OfType<Run>()).ToArray();
            // Runs made only of asterisks are the chart samples. Each expected color must appear
            // on some sample as a foreground and on some as a background. Color.ToString gives
            // #AARRGGBB, hence the FF alpha prefix.
            var colorRuns = runs.Where(run => run.Text.All(ch => ch == '*')).ToArray();
            if (colorRuns.Sum(run => run.Text.Length) != 150) return VerificationFailure.At();
            foreach (var color in ColorsExpected)
                if (!colorRuns.Any(run => run.Foreground is SolidColorBrush f && f.Color.ToString() == "#FF" + color[1..]) ||
                    !colorRuns.Any(run => run.Background is SolidColorBrush b && b.Color.ToString() == "#FF" + color[1..]))
                    return VerificationFailure.At();
            // With no TerminalTextColor set, the terminal text resource must be #C0C0C0.
            if (((SolidColorBrush)System.Windows.Application.Current.Resources["TerminalText"]).Color != Color.FromRgb(192, 192, 192)) return VerificationFailure.At();
            if (!HasColor(("This is explicit white.", Colors.White)) || !HasColor((" Back to gray.", Color.FromRgb(192, 192, 192))) ||
                !HasColor(("ANSI normal gray", Color.FromRgb(192, 192, 192))) || !HasColor((" — ANSI bright white", Colors.White)) ||
                !HasColor((" — default gray again", Color.FromRgb(192, 192, 192))))
                return VerificationFailure.At();
            // In night mode under each theme, default text and the control's foreground stay light
            // gray and explicit white stays white; HasColor reads the current brushes of the runs
            // collected earlier.
            foreach (var theme in new[] { "atlas", "ember", "verdant", "moonlit" })
            {
                ThemeService.Apply(new LegendSettings { NightMode = true, Theme = theme });
                game.UpdateLayout();
                if (!HasColor(("Default text is light gray.", Color.FromRgb(192, 192, 192))) ||
                    !HasColor(("This is explicit white.", Colors.White)) ||
                    ((SolidColorBrush)output.Foreground).Color != Color.FromRgb(192, 192, 192) ||
                    ((SolidColorBrush)output.Document.Foreground).Color != Color.FromRgb(192, 192, 192))
                    return VerificationFailure.At();
            }
            ThemeService.Apply(store.Settings);
            game.UpdateLayout();
            FloatingControlChecks.Render((System.Windows.FrameworkElement)game.FindName("TerminalFrame")!, "wizard-colors");
            // A highlight for marked is added before the text arrives. The word must end up in
            // exactly one run, or Single throws, and that run's background must be lime (#00FF00),
            // which overrides the ANSI blue.
            store.Highlights.Add(new HighlightRule { Text = "marked", Foreground = "#000000", Background = "#00FF00" });
            game.ReceiveGameText("\x1b[48;2;0;0;255mleft marked right\x1b[49m reset\r\n");
            if (((SolidColorBrush)output.Document.Blocks.OfType<Paragraph>().SelectMany(p => p.Inlines.OfType<Run>())
                    .Single(run => run.Text == "marked").Background!).Color != Colors.Lime) return VerificationFailure.At();
            // #AACCEE is 170, 204, 238; changing the default text color must leave text set to
            // explicit white unchanged.
            store.Settings.TerminalTextColor = "#AACCEE";
            ThemeService.Apply(store.Settings);
            if (((SolidColorBrush)System.Windows.Application.Current.Resources["TerminalText"]).Color != Color.FromRgb(170, 204, 238)) return VerificationFailure.At();
            return HasColor(("This is explicit white.", Colors.White)) || VerificationFailure.At();

            // Pairs each character of the runs collected after COLOR END with its run and finds
            // the first ordinal match even across run boundaries. Every matched character's
            // foreground must be the expected color; runs added later by ReceiveGameText are not
            // searched.
            bool HasColor((string Text, Color Color) expected)
            {
                (char Ch, Run Run)[] chars = [.. runs.SelectMany(run => run.Text.Select(ch => (ch, run)))];
                var start = new string([.. chars.Select(pair => pair.Ch)]).IndexOf(expected.Text, StringComparison.Ordinal);
                return start >= 0 && chars.Skip(start).Take(expected.Text.Length).All(pair => ((SolidColorBrush)pair.Run.Foreground).Color == expected.Color);
            }
        }
        finally
        {
            // Closes the window, stops the listener and restores the saved theme whether the
            // checks pass, fail or throw.
            game.Close();
            listener.Stop();
            ThemeService.Apply(original);
        }
    }

    /// <summary>
    /// Flattens spans into per-character style tuples, so two results with different span
    /// boundaries compare equal when every character has the same colors and bold state.
    /// </summary>
    internal static IEnumerable<(char Ch, string? Foreground, string? Background, bool Bold)> StyledCharacters(IEnumerable<AnsiSpan> source)
        => source.SelectMany(span => span.Text.Select(ch => (ch, span.Foreground, span.Background, span.Bold)));
}
