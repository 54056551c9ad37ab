/*
 * Checks the PBR communicator end to end and returns false at the first failed check. Run first
 * tests the message router in isolation. It then drives two session windows that share one
 * AppStore through live text, panel display, the global PBR Only setting, scripts, logging,
 * themes, saved layouts and history limits. Last, it hands over to IdentityConnection, which feeds
 * a real loopback TCP connection. Window steps await Settle so dispatcher work finishes before a
 * check reads the UI, and the finally block closes the windows and restores the theme captured at
 * the start.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Legend.Native.Models;

namespace Legend.Native.Services;

internal static class PbrCommunicatorChecks
{
    internal static async Task<bool> Run()
    {
        // Router checks run first, so a routing failure returns before any window is created.
        if (!Routing()) return false;

        AppStore store = new();
        var profile = new ConnectionProfile { Name = "PBR verification", Host = "MO.RPGN.GAMES." };
        var originalTheme = ThemeService.CurrentSettings;
        var game = new SessionWindow(profile, store) { ShowActivated = false, Opacity = 0, Width = 1020, Height = 760 };
        // The second window's host differs from the first, and the checks below expect it never to
        // get a communicator.
        var other = new SessionWindow(new() { Name = "Other world", Host = "mo.rpgn.games.example.org" }, store)
        { ShowActivated = false, Opacity = 0 };
        try
        {
            game.Show();
            other.Show();
            await Settle();

            // Live text arrives one character at a time; the communicator collects it without opening a panel.
            foreach (var character in "A quiet shore.\r\n\x1b[36m[PBR Channel 1] Marina Smith transmits, \"Hello there.\"\x1b[0m\r\nPrompt>")
                game.ReceiveGameText(character.ToString());
            // The communicator must hold the transmission while no "pbr" floating control exists
            // yet. Because PBR Only is off by default, the game output keeps both the transmission
            // and the trailing prompt.
            if (game.Communicator == null || game.FloatingControls.ContainsKey("pbr")
                || !Text(game.Communicator!.Output).Contains("[PBR Channel 1] Marina Smith transmits, \"Hello there.\"")
                || !GameText(game).Contains("[PBR Channel 1] Marina Smith transmits, \"Hello there.\"")
                || !GameText(game).Contains("Prompt>"))
                return VerificationFailure.At();
            // Another world gets no communicator and keeps the text in its game output.
            other.ReceiveGameText("[PBR Channel 1] Marina Smith transmits, \"Hello there.\"\n");
            if (other.Communicator != null || !GameText(other).Contains("[PBR Channel 1] Marina Smith transmits, \"Hello there.\""))
                return VerificationFailure.At();

            // Opening the panel shows the collected messages in their original colour.
            game.ShowPbrCommunicator();
            await Settle();
            var panel = game.FloatingControls["pbr"];
            var pane = game.Communicator!;
            // The opened panel must be visible and must not soft-snap, and ProtectCommandFocus
            // must return true for the pane's output box.
            if (!panel.IsVisible || panel.CanSoftSnap || !game.ProtectCommandFocus(pane.Output))
                return VerificationFailure.At();
            // Only runs in the expected colour are concatenated, so the result equals the
            // transmission text exactly only if that line kept its colour and no surrounding text
            // shares it.
            var initialText = pane.Output.Document.Blocks.OfType<Paragraph>().SelectMany(p => p.Inlines.OfType<Run>())
                .Where(run => run.Foreground is SolidColorBrush { Color: var color }
                              && color == (Color)ColorConverter.ConvertFromString("#69B5B2"))
                .Select(run => run.Text);
            if (string.Concat(initialText) != "[PBR Channel 1] Marina Smith transmits, \"Hello there.\"")
                return VerificationFailure.At();
            // Manual panel geometry persists, and a closed panel still collects messages.
            panel.SetBounds(new(420, 60, 530, 440));
            // Closing hides the panel, but the pane keeps collecting; reopening must restore the
            // bounds set just before the close.
            panel.Close();
            game.ReceiveGameText("\r\n[PBR Channel 10] Fisheries: A new island record.\r\n");
            if (panel.IsVisible || !Text(pane.Output).Contains("A new island record")) return VerificationFailure.At();
            game.ShowPbrCommunicator();
            await Settle();
            if (panel.Bounds != new Rect(420, 60, 530, 440)
                || !Text(pane.Output).Contains("[PBR Channel 1] Marina Smith transmits, \"Hello there.\""))
                return VerificationFailure.At();

            // PBR Only is global: other worlds create no panel, and the setting survives the store,
            // export/import and the options window.
            pane.OnlyBox.IsChecked = true;
            other.ReceiveGameText("[PBR Channel 4] Another world's ordinary output.\n");
            if (other.Communicator != null || !GameText(other).Contains("Another world's ordinary output")) return VerificationFailure.At();
            if (!store.Settings.PbrCommunicatorOnly
                || !JsonSerializer.Deserialize<AppStore>(JsonSerializer.Serialize(store))!.Settings.PbrCommunicatorOnly
                || !OptionsFile.Import(OptionsFile.Export(store.Settings)).PbrCommunicatorOnly)
                return VerificationFailure.At();
            var options = new OptionsWindow(store);
            try
            {
                if (((CheckBox)options.FindName("PbrCommunicatorOnlyBox")).IsChecked != true)
                    return VerificationFailure.At();
            }
            finally
            {
                options.Close();
            }

            // Scripts and the session log see the transmission while the game output omits it.
            var wait = ((WizardScriptEngine)Field("_scripts", game)!).RunAsync(
                "match heard secret transmission\nmatchwait 2\nheard:\necho PBR script matched\nexit", "");
            var logPath = Path.Combine(Path.GetTempPath(), $"legend-pbr-{Guid.NewGuid():N}.txt");
            var logger = (SessionLogger)Field("_logger", game)!;
            try
            {
                logger.Start(logPath, profile.Name);
                panel.Close();
                // With PBR Only on, the transmission line is withheld from the game output. The
                // following line must still appear and keep the colour set by the escape sequence
                // that preceded the header.
                game.ReceiveGameText("\x1b[31m[PBR Channel 3] Alex transmits, \"secret transmission\"\r\nAfter the radio.\x1b[0m\r\n");
                await wait;
                logger.Stop();
                if (GameText(game).Contains("secret transmission") || !GameText(game).Contains("After the radio")
                    || !GameText(game).Contains("PBR script matched")
                    || !Text(pane.Output).Contains("secret transmission")
                    || !File.ReadAllText(logPath).Contains("secret transmission"))
                    return VerificationFailure.At();
                var echoedRun = ((RichTextBox)game.FindName("Output")).Document.Blocks.OfType<Paragraph>().SelectMany(p => p.Inlines.OfType<Run>()).First(run => run.Text.Contains("After the radio"));
                if (echoedRun.Foreground is not SolidColorBrush { Color: var live } || live != (Color)ColorConverter.ConvertFromString("#D76C6C"))
                    return VerificationFailure.At();
            }
            finally
            {
                // Stopping here and deleting the temporary log keeps a failed check from leaving
                // the logger running or the file behind.
                logger.Stop();
                if (File.Exists(logPath)) File.Delete(logPath);
            }

            // With PBR Only off, transmissions stay in the game output as well.
            pane.OnlyBox.IsChecked = false;
            game.ShowPbrCommunicator();
            game.ReceiveGameText("[PBR Channel 20] Anonymous radio message.\r\n");
            if (store.Settings.PbrCommunicatorOnly || !GameText(game).Contains("Anonymous radio message")) return VerificationFailure.At();

            // Render the open panel in the night and day themes.
            foreach (var night in new[] { true, false })
            {
                ThemeService.Apply(new LegendSettings { NightMode = night });
                await Settle();
                // Renders the open panel once per theme, under the names pbr-night and pbr-day.
                FloatingControlChecks.Render(panel, night ? "pbr-night" : "pbr-day");
            }

            // Layout persistence recreates an independent pane; it never copies scrollback.
            var layout = game.CaptureSavedLayout();
            SessionWindow.ValidateSavedLayout(layout);
            other.ApplySavedLayout(layout);
            await Settle();
            if (!other.FloatingControls.ContainsKey("pbr") || !other.FloatingControls["pbr"].IsVisible
                || Text(other.Communicator!.Output).Contains("[PBR Channel 1] Marina Smith transmits, \"Hello there.\""))
                return VerificationFailure.At();
            panel.Close();
            game.Close();

            // A new session starts without a panel and with a fresh history.
            game = new SessionWindow(profile, store) { ShowActivated = false, Opacity = 0 };
            game.Show();
            await Settle();
            if (game.FloatingControls.ContainsKey("pbr")) return VerificationFailure.At();
            game.ReceiveGameText("[PBR Channel 2] New session, new history.\n");
            game.ShowPbrCommunicator();
            await Settle();
            if (Text(game.Communicator!.Output).Contains("[PBR Channel 1] Marina Smith transmits, \"Hello there.\"")
                || !Text(game.Communicator.Output).Contains("New session"))
                return VerificationFailure.At();

            // Only the most recent thousand messages are kept.
            pane = game.Communicator;
            // 1005 appends exceed the line limit. TextRange text ends each paragraph with \r\n, so
            // "message 0\r\n" matches only the first, evicted message, while message 1004 must
            // remain.
            for (int i = 0; i < 1005; i++)
                pane.Append(new AnsiSpan($"[PBR Channel 1] message {i}\n", null, false, WizardHighlight.None, null));
            if (pane.Output.Document.Blocks.Count > ChannelMessagePane.MaxLines || Text(pane.Output).Contains("message 0\r\n")
                || !Text(pane.Output).Contains("message 1004"))
                return VerificationFailure.At();
            await Settle();
            var previousBottom = pane.Output.VerticalOffset;
            var wheel = new System.Windows.Input.MouseWheelEventArgs(
                System.Windows.Input.Mouse.PrimaryDevice, 0, 15) { RoutedEvent = System.Windows.Input.Mouse.PreviewMouseWheelEvent };
            pane.Output.RaiseEvent(wheel);
            await Settle();
            // A negative WheelScrollLines means page scrolling, taken as 90% of the viewport;
            // otherwise each line counts as 16 pixels. A delta of 15 is an eighth of a standard
            // 120 notch, so with three lines the offset must drop by 3 × 16 / 8 = 6 pixels, within
            // one pixel, and the event must be marked handled.
            var expected = SystemParameters.WheelScrollLines < 0
                ? pane.Output.ViewportHeight * 0.9
                : SystemParameters.WheelScrollLines * 16d;
            if (!wheel.Handled || Math.Abs(previousBottom - pane.Output.VerticalOffset - expected / 8) > 1)
                return VerificationFailure.At();
            // Once the view is scrolled away from the bottom, new output must not move it.
            var paused = pane.Output.VerticalOffset;
            pane.Append(new AnsiSpan("[PBR Channel 1] More incoming output.\n", null, false, WizardHighlight.None, null));
            await Settle();
            if (Math.Abs(pane.Output.VerticalOffset - paused) > 1) return VerificationFailure.At();
            if (!pane.Output.ContextMenu!.Items.OfType<MenuItem>()
                .Any(item => item.Header.ToString() == "Copy selected text")) return VerificationFailure.At();

            // An oversized message is truncated for display.
            pane.ClearMessages();
            // A 200,000-character message must be cut so that the pane's text stays at most 16,484
            // characters and contains a truncation notice.
            pane.Append(new AnsiSpan(new string('x', 200_000), null, false, WizardHighlight.None, null));
            if (Text(pane.Output).Length > 16484
                || !Text(pane.Output).Contains("truncated")) return VerificationFailure.At();

            // Clear Messages empties the display.
            pane.ClearMessages();
            if (Text(pane.Output).Trim().Length != 0) return VerificationFailure.At();

            // The network checks run only after every window check has passed.
            return await IdentityConnection();
        }
        finally
        {
            game.Close();
            other.Close();
            ThemeService.Apply(originalTheme);
        }
    }

    /// <summary>
    /// Tests PbrMessageRouter alone. PBR Only must default to false when it is absent from the
    /// JSON. Every way of splitting the stream into two feeds must route identically for each
    /// combination of the enabled and only flags. Each channel from 1 to 20 must be recognised
    /// case-insensitively when fed one character at a time. An unfinished header must stay buffered
    /// until Flush releases it.
    /// </summary>
    private static bool Routing()
    {
        if (JsonSerializer.Deserialize<LegendSettings>("{}")!.PbrCommunicatorOnly) return VerificationFailure.At();
        const string single = "Room.\r\n[PBR Channel 1] Someone transmits, \"Hi\"\r\n[PBR Channel 10] System: Notice.\r\n";
        const string ordinary = "Room.\r\nNot [PBR Channel 1] a transmission.\r\n[PBR Channel 21] invalid\r\n[PBR Channel 01] not MO\r\nPrompt>";
        // ordinary[7..] drops its leading "Room.\r\n", so stream is the ordinary text with the two
        // accepted transmissions inserted after the room line. Removing them gives ordinary again,
        // which is what the game side must receive when routing and PBR Only are both on.
        var stream = single + ordinary[7..];
        for (int split = 0; split <= stream.Length; split++)
        {
            foreach (var enabled in new[] { true, false })
                foreach (var only in new[] { true, false })
                {
                    var router = new PbrMessageRouter();
                    var game = new StringBuilder();
                    var copies = new StringBuilder();
                    void Feed(string text)
                        => router.Feed(new AnsiSpan(text, null, false, WizardHighlight.None, null),
                            enabled, only, span => game.Append(span.Text), span => copies.Append(span.Text));
                    Feed(stream[..split]);
                    Feed(stream[split..]);
                    // Copies receive single[7..], the two transmission lines, whenever routing is
                    // enabled, and with only off the game side still gets the whole stream.
                    // Nothing may stay buffered, including the trailing prompt that has no
                    // newline.
                    if (game.ToString() != (enabled && only ? ordinary : stream)
                        || copies.ToString() != (enabled ? single[7..] : "")
                        || router.BufferedCharacters != 0) return VerificationFailure.At();
                }
        }
        foreach (var channel in Enumerable.Range(1, 20))
        {
            var router = new PbrMessageRouter();
            var game = new StringBuilder();
            var copies = new StringBuilder();
            // Mixed case, a colour attribute and single-character feeds must still be recognised,
            // and both the header and the rest of the line go only to the copies.
            var message = $"[pBr ChAnNeL {channel}] message\n";
            foreach (var character in message)
                router.Feed(new AnsiSpan(character.ToString(), "#FF0000", true, WizardHighlight.None, null), true, true,
                    span => game.Append(span.Text), span => copies.Append(span.Text));
            if (game.Length != 0 || copies.ToString() != message) return VerificationFailure.At();
        }

        // A connection ending mid-header must flush the already accepted ordinary text.
        var partial = new PbrMessageRouter();
        var flushed = "";
        partial.Feed(new AnsiSpan("[PBR Ch", null, false, WizardHighlight.None, null), true, false,
            span => flushed += span.Text, _ => { });
        // All seven characters could still begin a header, so they are held back and nothing
        // reaches the game side until Flush.
        if (partial.BufferedCharacters != 7 || flushed != "") return VerificationFailure.At();
        partial.Flush(span => flushed += span.Text);
        return flushed == "[PBR Ch" && partial.BufferedCharacters == 0 || VerificationFailure.At();
    }

    /// <summary>
    /// Connects a session window to a local TCP listener and plays the server. It offers a telnet
    /// option, reads the three-byte reply, sends a subnegotiation carrying the identity payload and
    /// waits for MaravillaDetected. It then checks that a header split across writes reaches the
    /// communicator and that a partial header is flushed on disconnect.
    /// </summary>
    private static async Task<bool> IdentityConnection()
    {
        // Every network wait shares this five-second limit.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        // Port 0 lets the system choose a free port, which the profile then reads back from
        // LocalEndpoint.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var profile = new ConnectionProfile
        {
            Host = "127.0.0.1", Port = ((IPEndPoint)listener.LocalEndpoint).Port, WizardMode = "off",
        };
        var game = new SessionWindow(profile, new AppStore()) { ShowActivated = false, Opacity = 0 };
        try
        {
            game.Show();
            var accepting = listener.AcceptTcpClientAsync(timeout.Token).AsTask();
            await game.ConnectAsync();
            using var peer = await accepting;
            var stream = peer.GetStream();
            await stream.WriteAsync(new byte[] { TelnetParser.Iac, TelnetParser.Will, 70 }, timeout.Token);
            var response = new byte[3];
            // ReadExactlyAsync waits for exactly three bytes and throws if the connection ends
            // first.
            await stream.ReadExactlyAsync(response, timeout.Token);
            var identity = "\u0001NAME\u0002Maravilla\u0001HOSTNAME\u0002mo.rpgn.games"u8.ToArray();
            await stream.WriteAsync(new byte[] { TelnetParser.Iac, TelnetParser.Sb, 70 }.Concat(identity).Concat(new byte[] { TelnetParser.Iac, TelnetParser.Se }).ToArray(), timeout.Token);
            await Until(() => game.MaravillaDetected);

            // A header split across network writes still reaches the communicator without opening a panel.
            await stream.WriteAsync("[PBR Channel "u8.ToArray(), timeout.Token);
            // The pause makes it likely that the two writes arrive as separate reads, so the
            // header is split across feeds.
            await Task.Delay(20);
            await stream.WriteAsync("2] Dispatcher: Network message.\r\n"u8.ToArray(), timeout.Token);
            await Until(() => game.Communicator != null && Text(game.Communicator!.Output).Contains("Network message"));
            // PBR Only is off in this fresh store, so the game output keeps the message; Available
            // of zero means the window sent nothing more to the server.
            if (!GameText(game).Contains("Network message") || game.FloatingControls.ContainsKey("pbr")
                || peer.Available != 0) return VerificationFailure.At();
            await stream.WriteAsync("[PBR Ch"u8.ToArray(), timeout.Token);
            await Task.Delay(30);
            peer.Close(); // Disconnecting flushes the partial header to the game output.
            // The flushed partial header must appear in the game output followed by a line break.
            await Until(() => GameText(game).Contains("[PBR Ch\r\n"));
            return true;
        }
        finally
        {
            game.Close();
            listener.Stop();
        }
    }

    /// <summary>
    /// Reads a private instance field of SessionWindow by name; the null-forgiving operator assumes
    /// the field exists.
    /// </summary>
    private static object? Field(string name, SessionWindow game) => typeof(SessionWindow)
        .GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
        .GetValue(game);
    private static string GameText(SessionWindow game) => Text((RichTextBox)game.FindName("Output")!);
    private static string Text(RichTextBox output) => new TextRange(output.Document.ContentStart,
        output.Document.ContentEnd).Text;
    /// <summary>
    /// The short delay lets timers and async continuations run. The ContextIdle invoke completes
    /// only after dispatcher work queued at higher priority, such as layout and rendering, has run.
    /// </summary>
    private static async Task Settle()
    {
        await Task.Delay(20);
        await Application.Current.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ContextIdle);
    }
    /// <summary>
    /// Polls up to 100 times with a Settle between tries, so it waits at least about two seconds
    /// before throwing.
    /// </summary>
    private static async Task Until(Func<bool> condition)
    {
        for (int i = 0; i < 100; i++)
        {
            if (condition()) return;
            await Settle();
        }

        throw new InvalidOperationException("PBR verification timed out.");
    }
}
