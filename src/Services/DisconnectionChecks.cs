/*
 * Runs an end-to-end check of how session windows behave when a game connection ends, using a
 * loopback TcpListener as the server. A manual window is connected and sent a line, then dropped
 * by the server, and later disconnected from the client side. After each drop the disconnected
 * notice must show, the window must stay open, the typed command must survive, and one more
 * disconnect message must be added. A second window with close-on-disconnect and auto-logging must
 * stay open while disabled, close once enabled, and release its finished log. Finally, connecting
 * with the listener stopped must show the notice.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using Legend.Native.Models;

namespace Legend.Native.Services;

internal static class DisconnectionChecks
{
    internal static async Task<bool> Run()
    {
        // One 15-second budget is shared by every accept, connect and poll below, so a hang
        // anywhere becomes a cancellation exception handled by the catch block.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        // Port 0 lets the OS pick a free port, which is read back so both profiles target it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var store = new AppStore();
        // Saved so the finally block can restore the theme after the loop below switches night
        // mode on and off.
        var settings = ThemeService.CurrentSettings;
        var profile = new ConnectionProfile { Name = "Disconnect verification", Host = IPAddress.Loopback.ToString(), Port = port, WizardMode = "off" };
        var manual = new SessionWindow(profile, store) { ShowActivated = false, Opacity = 0, Width = 700, Height = 550 };
        SessionWindow? auto = null, failed = null;
        try
        {
            async Task<TcpClient> Connect(SessionWindow window)
            {
                // The accept is started before ConnectAsync so the listener is already waiting
                // while the window connects; it is awaited only after the connect finishes.
                var accepted = listener.AcceptTcpClientAsync(timeout.Token).AsTask();
                await window.ConnectAsync().WaitAsync(timeout.Token);
                return await accepted;
            }
            // Polls every 10 ms until the predicate holds, then yields at Render priority so
            // layout reflects the change before the caller checks it.
            async Task WaitUntilRendered(Func<bool> predicate)
            {
                while (!predicate()) await Task.Delay(10, timeout.Token);
                await Dispatcher.Yield(DispatcherPriority.Render);
            }

            manual.Show();
            manual.UpdateLayout();
            var notice = (Border)manual.FindName("DisconnectedNotice");
            var input = (TextBox)manual.FindName("CommandBox");
            if (notice.Visibility != Visibility.Collapsed) return VerificationFailure.At();
            input.Text = "unfinished command";
            using (var first = await Connect(manual))
            {
                await first.GetStream().WriteAsync(Encoding.UTF8.GetBytes("Goodbye from the game.\r\n"), timeout.Token);
                await WaitUntilRendered(() => Output().Contains("Goodbye from the game."));
                first.Close();
                await WaitUntilRendered(() => notice.Visibility == Visibility.Visible);
            }
            // Splitting on the disconnect message gives 2 pieces when it appears exactly once;
            // after the second disconnect the expected count is 3.
            if (!manual.IsVisible || input.Text != "unfinished command" || Output().Split("[Legend] Disconnected from the game.").Length != 2) return VerificationFailure.At();
            // For each theme at width 480, the Workspace's bottom edge may sit at most 1 unit
            // below the notice's top edge, or the check fails; a snapshot is rendered per theme.
            foreach (var night in new[] { true, false })
            {
                ThemeService.Apply(new LegendSettings { NightMode = night, CompactHeader = true });
                manual.Width = 480;
                manual.UpdateLayout();
                var workspace = (FrameworkElement)manual.FindName("Workspace");
                var composerTop = workspace.TranslatePoint(new Point(0, workspace.ActualHeight), manual).Y;
                var noticeBottom = notice.TranslatePoint(new Point(0, 0), manual).Y;
                if (composerTop > noticeBottom + 1) return VerificationFailure.At();
                FloatingControlChecks.Render((FrameworkElement)manual.Content, night ? "disconnected-night" : "disconnected-day");
            }
            using (var second = await Connect(manual))
            {
                if (notice.Visibility != Visibility.Collapsed) return VerificationFailure.At();
                // Client-side disconnect, unlike the server-side close above, must produce the
                // same notice and message.
                await manual.DisconnectMapsAndSessionAsync();
                await WaitUntilRendered(() => notice.Visibility == Visibility.Visible);
                if (!manual.IsVisible || input.Text != "unfinished command" || Output().Split("[Legend] Disconnected from the game.").Length != 3) return VerificationFailure.At();
            }

            var autoStore = new AppStore();
            autoStore.Settings.CloseWindowOnDisconnect = true;
            var autoProfile = new ConnectionProfile
            {
                Name = "Auto-close verification",
                Host = IPAddress.Loopback.ToString(),
                Port = port,
                WizardMode = "off",
                AutoLog = true,
                LogFilePath = Path.Combine(Environment.CurrentDirectory, "dist", "disconnect-" + Guid.NewGuid().ToString("N") + ".txt")
            };
            auto = new SessionWindow(autoProfile, autoStore) { ShowActivated = false, Opacity = 0 };
            var closed = false;
            auto.Closed += (_, _) => closed = true;
            auto.Show();
            // The window connects twice; the check below requires that the reconnection neither
            // closed it nor showed the notice.
            using (await Connect(auto))
            using (var replacement = await Connect(auto))
            {
                await Dispatcher.Yield(DispatcherPriority.Render);
                if (closed || !auto.IsVisible || ((Border)auto.FindName("DisconnectedNotice")).Visibility != Visibility.Collapsed) return VerificationFailure.At();
                await replacement.GetStream().WriteAsync(Encoding.UTF8.GetBytes("Last line before disconnect.\r\n"), timeout.Token);
                // Opened with FileShare.ReadWrite so the log can be read while the window still
                // has it open for writing.
                await WaitUntilRendered(() => ReadLiveLog(autoProfile.LogFilePath).Contains("Last line before disconnect."));
                // While disabled, the window must show the notice but stay open; it may close only
                // after IsEnabled is set back to true.
                auto.IsEnabled = false;
                replacement.Close();
                await WaitUntilRendered(() => ((Border)auto.FindName("DisconnectedNotice")).Visibility == Visibility.Visible);
                await Dispatcher.Yield(DispatcherPriority.Render);
                if (closed) return VerificationFailure.At();
                auto.IsEnabled = true;
                await WaitUntilRendered(() => closed);
                if (!manual.IsVisible || !File.ReadAllText(autoProfile.LogFilePath).Contains("Legend log ended")) return VerificationFailure.At();
                // Opening with FileShare.None throws if any handle on the log is still open, and
                // that exception fails the check through the catch block.
                using (new FileStream(autoProfile.LogFilePath, FileMode.Open, FileAccess.Read, FileShare.None)) { }
                // With the listener stopped, the next connect has nothing to accept it.
                listener.Stop();
                failed = new SessionWindow(autoProfile, autoStore) { ShowActivated = false, Opacity = 0 };
                failed.Show();
                await failed.ConnectAsync().WaitAsync(timeout.Token);
                await Dispatcher.Yield(DispatcherPriority.Render);
                // && binds tighter than ||, so the check passes only when the failed window is
                // visible with its notice shown; otherwise it returns VerificationFailure.At().
                return failed.IsVisible && ((Border)failed.FindName("DisconnectedNotice")).Visibility == Visibility.Visible || VerificationFailure.At();
            }
        }
        catch (Exception exception)
        {
            File.AppendAllText(Path.Combine(Environment.CurrentDirectory, "native-verification-errors.txt"), "Disconnect checks: " + exception + "\n");
            return VerificationFailure.At();
        }
        finally
        {
            manual.Close();
            auto?.Close();
            failed?.Close();
            listener.Stop();
            ThemeService.Apply(settings);
        }

        // Reads the full plain text of the manual window's Output box for the message checks.
        string Output() => new TextRange(((RichTextBox)manual.FindName("Output")).Document.ContentStart, ((RichTextBox)manual.FindName("Output")).Document.ContentEnd).Text;
        static string ReadLiveLog(string path)
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }
    }
}
