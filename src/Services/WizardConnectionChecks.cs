using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Legend.Native.Models;

namespace Legend.Native.Services;

/// <summary>
/// Runs the prerequisite checks, then exercises wizard host consent, tag filtering across partial reads,
/// and a live loopback session including a reconnect and a plain connection.
/// </summary>
internal static class WizardConnectionChecks
{
    public static async Task<bool> Run()
    {
        // Prerequisite suites run in order and the first failure skips the rest, including these
        // checks.
        if (!await ManagerPersistenceChecks.Run()) return false;
        if (!await WargaleModeChecks.Run()) return false;
        if (!await PbrCommunicatorChecks.Run() || !await WorldPresetChecks.Run() || !await MaravillaMapChecks.Run()) return false;
        if (!await DisconnectionChecks.Run()) return false;
        if (!WizardAcknowledgmentChecks.Run() || !ProtocolBoundsChecks.Run() || !VitalsChecks.Run() || !await TelnetNegotiationChecks.Run() || !await CommandSendingChecks.Run() || !await WinMooHighlightChecks.Run() || !await ColorProtocolChecks.Run() || !await OutputReadingChecks.Run() || !await RoomChecks.Run() || !await ReadingThemeChecks.Run()) return false;
        // A consent request belongs only to the exact bridge hierarchy. Sibling and suffix-lookalike
        // hostnames from the default bank cannot be used to inject the wizard switch.
        if (!new ConnectionProfile { Host = "haelrahv.com" }.RequestsWizardUpdates
            || !new ConnectionProfile { Host = "Haelrahv.RPGN.GAMES" }.RequestsWizardUpdates
            || new ConnectionProfile { Host = "rpgn.games.example.com" }.RequestsWizardUpdates
            || new ConnectionProfile { Host = "not-rpgn.games" }.RequestsWizardUpdates
            || new ConnectionProfile { Host = "play.rpgn.games", WizardMode = "off" }.RequestsWizardUpdates
            || new ConnectionProfile { Host = "not-haelrahv.com" }.RequestsWizardUpdates
            || new ConnectionProfile { Host = "haelrahv.com", WizardMode = "off" }.RequestsWizardUpdates)
            return false;

        // Hand frames and the other control frames are consumed by the filter and never displayed.
        var hand = "\u001CGSl" + "a".PadRight(15) + "silver".PadRight(15) + "sword".PadRight(15);
        var empty = "\u001CGSm" + "Empty".PadRight(45);
        // Each frame's trailing CRLF goes with it, leaving only the Before line and After>.
        var wire = "Before\r\n" + hand + "\r\n" + empty + "\r\n\u001CGSq0000002000\r\n\u001CGSQ0000002005\r\nAfter>";
        for (var split = 0; split <= wire.Length; split++)
        {
            var splitFilter = new WizardTagFilter();
            // A fresh filter per split, shared by both halves so its partial-frame state carries
            // over.
            var reassembled = splitFilter.Process(wire[..split]) + splitFilter.Process(wire[split..]);
            if (reassembled != "Before\r\nAfter>")
                return false;
        }

        // Exercise every possible transport delta (including one byte at a time), not only a few
        // hand-picked boundaries.
        var charFilter = new WizardTagFilter();
        if (string.Concat(wire.Select(character => charFilter.Process(character.ToString()))) != "Before\r\nAfter>")
            return false;

        // Text inside highlight tags must survive the tag filter and the colour parser.
        var parser = new AnsiParser();
        var highlightedFilter = new WizardTagFilter();
        var spans = parser.Parse(highlightedFilter.Process("\u001CGSMa creature\u001CGSN arrives\r\n"));
        if (string.Concat(spans.Select(static span => span.Text)) != "a creature arrives\r\n")
            return false;

        // One deadline covers both connections and the plain reconnect.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var store = new AppStore();
        var profile = new ConnectionProfile
        {
            Name = "Wizard test", Host = "127.0.0.1", Port = ((IPEndPoint)listener.LocalEndpoint).Port, WizardMode = "on"
        };
        var game = new SessionWindow(profile, store) { ShowActivated = false, Opacity = 0 };
        game.Show();
        game.UpdateLayout();
        try
        {
            // Exercise a real reconnect as well as the first connection. The generation-scoped
            // wizard flag and the existing GMCP/live-update subscriptions must not accumulate.
            for (var connection = 0; connection < 2; connection++)
            {
                var accepted = listener.AcceptTcpClientAsync(timeout.Token).AsTask();
                await game.ConnectAsync().WaitAsync(timeout.Token);
                using var peer = await accepted;
                // leaveOpen keeps the stream open for writes after the reader is disposed.
                using var reader = new StreamReader(peer.GetStream(), new UTF8Encoding(false), detectEncodingFromByteOrderMarks: true,
                    bufferSize: -1, leaveOpen: true);
                if (await reader.ReadLineAsync(timeout.Token) != "/FE:WIZARD")
                    return false;
                // Before the server answers: requested but not accepted, with no hand or exit data
                // left from the previous connection.
                if (!game.Indicators.WizardRequested || game.Indicators.WizardAccepted || game.Indicators.LeftHand != null || game.Indicators.HasExitData)
                    return false;

                var room = connection == 0 ? "ACIK" : "BDEJ";
                // Letter offsets from A are bit numbers: ACIK sets bits 0, 2, 8 and 10; BDEJ sets
                // 1, 3, 4 and 9, which is 538.
                var expectedExits = (ExitDirection)(connection == 0 ? 0b101_0000_0101 : 0b010_0001_1010);
                // Send the hand frames split across several chunks, and the exit marker broken
                // across two writes.
                foreach (var chunk in new[]
                         {
                             "GO", "OD\r\n", hand[..20], hand[20..] + "\r\n", empty + "\r\n\u001CGS",
                             "j" + room.PadRight(20) + "\r\nWelcome back. You see \u001CGS", "Ma red goblin\u001CGSN nearby.\r\n"
                         })
                {
                    await peer.GetStream().WriteAsync(Encoding.ASCII.GetBytes(chunk), timeout.Token);
                    // The pause gives each write a chance to arrive as its own read.
                    await Task.Delay(8, timeout.Token);
                }

                // Waits for both hand updates and the exit frame; cancellation of the delay ends
                // the wait on timeout.
                while (game.Indicators.LeftHandUpdates == 0 || game.Indicators.RightHandUpdates == 0 || !game.Indicators.HasExitData)
                    await Task.Delay(10, timeout.Token);
                // Three 15-character fields, trimmed and space-joined, give the left hand; the
                // Empty frame leaves the right hand empty.
                if (!game.Indicators.WizardAccepted || game.Indicators.LeftHand != "a silver sword" || game.Indicators.RightHand != "")
                    return false;
                var output = (System.Windows.Controls.RichTextBox)game.FindName("Output");
                var displayed = new System.Windows.Documents.TextRange(output.Document.ContentStart, output.Document.ContentEnd).Text;
                // The acceptance line and the hand frames are consumed; the room text is displayed.
                if (displayed.Contains("GOOD") || displayed.Contains("GSl") || displayed.Contains("GSm") || !displayed.Contains("Welcome back."))
                    return false;
                // The exit frame must also be consumed and decoded to the expected bits.
                if (displayed.Contains('\u001C') || game.Indicators.Exits != expectedExits)
                    return false;
                // The monster tag inside the room text is rendered bold.
                var monster = output.Document.Blocks.OfType<System.Windows.Documents.Paragraph>()
                    .SelectMany(paragraph => paragraph.Inlines.OfType<System.Windows.Documents.Run>())
                    .LastOrDefault(run => run.Text == "a red goblin");
                if (monster?.FontWeight != System.Windows.FontWeights.Bold)
                    return false;
                // The consent request must not enter the command history.
                if (store.HistoryFor(profile.Id).Contains("/FE:WIZARD"))
                    return false;
            }

            // With wizard mode off, a reconnect sends no consent request.
            profile.WizardMode = "off";
            var plainAccepted = listener.AcceptTcpClientAsync(timeout.Token).AsTask();
            await game.ConnectAsync().WaitAsync(timeout.Token);
            using var plain = await plainAccepted;
            // A 60 ms pause lets any consent request arrive; nothing readable means none was sent.
            await Task.Delay(60, timeout.Token);
            return plain.Available == 0 && !game.Indicators.WizardRequested;
        }
        finally { game.Close(); listener.Stop(); }
    }
}
