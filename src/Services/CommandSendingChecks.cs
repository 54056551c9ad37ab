/*
 * Drives a hidden session window against a loopback TCP listener to check SendCurrent. Before
 * connecting, an alias command and an unknown dot command must both stay in the box and stay out
 * of history, and the state text must mention connecting. After connecting, the alias expansion
 * "look garden" must arrive on the socket, the box must clear, and history must hold the
 * unexpanded "l garden". Text holding a zero-width space and a no-break space must be counted as
 * two hidden characters and sent unchanged. The ten-second token bounds the accept, the connect
 * and every read.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using Legend.Native.Models;

namespace Legend.Native.Services;

internal static class CommandSendingChecks
{
    public static async Task<bool> Run()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        // Port 0 lets the system pick a free port, which the profile then reads from the
        // listener's endpoint.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var profile = new ConnectionProfile
        {
            Name = "Command checks",
            Host = "127.0.0.1",
            Port = ((IPEndPoint)listener.LocalEndpoint).Port,
            WizardMode = "off"
        };
        var store = new AppStore();
        store.Aliases.Add(new AliasRule { Alias = "l", Expansion = "look {0}" });
        var game = new SessionWindow(profile, store) { ShowActivated = false, Opacity = 0 };
        game.Show();
        try
        {
            var input = (TextBox)game.FindName("CommandBox");
            input.Text = "l garden";
            await game.SendCurrent();
            if (input.Text != "l garden" || store.HistoryFor(profile.Id).Count != 0
                || !((TextBlock)game.FindName("StateText")).Text.Contains("Connect"))
            {
                return VerificationFailure.At();
            }
            // The random hex suffix makes the dot command name practically certain not to match an
            // existing one.
            input.Text = ".missing_" + Guid.NewGuid().ToString("N");
            var missing = input.Text;
            await game.SendCurrent();
            if (input.Text != missing || store.HistoryFor(profile.Id).Count != 0)
            {
                return VerificationFailure.At();
            }
            // The accept is started before awaiting ConnectAsync, so both sides of the connection
            // progress together.
            var accept = listener.AcceptTcpClientAsync(timeout.Token).AsTask();
            await game.ConnectAsync().WaitAsync(timeout.Token);
            using var peer = await accept;
            using var reader = new StreamReader(peer.GetStream(), leaveOpen: true);
            input.Text = "l garden";
            await game.SendCurrent();
            if (await reader.ReadLineAsync(timeout.Token) != "look garden" || input.Text != ""
                || !store.HistoryFor(profile.Id).SequenceEqual(["l garden"]))
            {
                return VerificationFailure.At();
            }
            var unusual = "test\u200B" + "value\u00A0";
            input.Text = unusual;
            var indicator = (Button)game.FindName("HiddenInputButton");
            if (indicator.Content?.ToString() != "Hidden: 2")
            {
                return VerificationFailure.At();
            }
            await game.SendCurrent();
            return await reader.ReadLineAsync(timeout.Token) == unusual && input.Text == ""
                && indicator.Visibility == Visibility.Collapsed || VerificationFailure.At();
        }
        finally
        {
            game.Close();
            listener.Stop();
        }
    }
}
