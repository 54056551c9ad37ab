/*
 * Runs the function-key checks in order: the prerequisite layout and macro checks, command
 * splitting, DPAPI round trips, then the editor window, then a live session against a loopback
 * listener. The editor checks use one store and profile. They cover edits held per key until Save,
 * storage only in protected form, edits discarded when the window closes without Save, and
 * undecryptable stored entries left as they are. CheckConnection reuses that profile and store,
 * adds a binding for another profile and one for F6, and verifies what the session sends, shows
 * and logs. Any mismatch returns VerificationFailure.At().
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using Legend.Native.Models;
using Path = System.IO.Path;

namespace Legend.Native.Services;

internal static class FunctionKeyChecks
{
    /// <summary>
    /// Verbatim string, so the separator is a literal backslash followed by r, not a carriage
    /// return character.
    /// </summary>
    private const string Macro = @"login someaccount somepass\rselect 1";
    public static async Task<bool> Run()
    {
        if (!OptionsLayoutChecks.Run() || !await MacroKeyChecks.Run()) return false;
        // A literal backslash-r, a real CRLF and a trailing literal backslash-r must all give the
        // same two commands; the trailing separator adds no empty entry because Split keeps only a
        // non-empty remainder.
        foreach (var source in new[] { Macro, "login someaccount somepass\r\nselect 1", @"login someaccount somepass\rselect 1\r" })
            if (!FunctionKeyCommands.Split(source).SequenceEqual(new[] { "login someaccount somepass", "select 1" }))
                return VerificationFailure.At();
        // Two separators in a row keep an empty command, a doubled backslash before r yields a
        // literal backslash-r, and whitespace-only input yields no commands.
        if (!FunctionKeyCommands.Split(@"look\r\r").SequenceEqual(new[] { "look", "" })
            || !FunctionKeyCommands.Split(@"say \\r").SequenceEqual(new[] { @"say \r" })
            || FunctionKeyCommands.Split(" ").Count != 0)
            return VerificationFailure.At();
        var protectedMacro = FunctionKeyCommands.Protect(Macro);
        // The protected form must not expose the password, must decrypt back to the exact macro,
        // and non-Base64 input must fail with false instead of throwing.
        if (protectedMacro.Contains("somepass") || !FunctionKeyCommands.TryRead(protectedMacro, out var restored) || restored != Macro || FunctionKeyCommands.TryRead("invalid", out _))
            return VerificationFailure.At();
        var store = new AppStore();
        var profile = new ConnectionProfile { Name = "Function-key verification", WizardMode = "off" };
        var originalTheme = ThemeService.CurrentSettings;
        FunctionKeysWindow? window = null;
        try
        {
            ThemeService.Apply(store.Settings);
            window = new FunctionKeysWindow(store, profile) { ShowActivated = false, Opacity = 0 };
            window.Show();
            var keys = (ListBox)window.FindName("KeysList");
            var commandBox = (TextBox)window.FindName("CommandsBox");
            if (keys.Items.Count != 12) return VerificationFailure.At();
            // Typing into the last key, switching to the first and back must keep the last key's
            // unsaved text, and nothing reaches the store before Save.
            keys.SelectedIndex = 11;
            commandBox.Text = Macro;
            keys.SelectedIndex = 0;
            commandBox.Text = "look";
            keys.SelectedIndex = 11;
            if (commandBox.Text != Macro || store.FunctionKeysProtected.Count != 0) return VerificationFailure.At();
            foreach (var night in new[] { true, false })
            {
                ThemeService.Apply(new LegendSettings { NightMode = night });
                window.UpdateLayout();
                FloatingControlChecks.Render((FrameworkElement)window.Content!, night ? "function-keys-night" : "function-keys-day");
            }
            ((Button)window.FindName("SaveButton")).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            // After Save the F12 binding must decrypt to the exact macro text.
            if (!FunctionKeyCommands.TryRead(MacroKeys.ReadBindings(store, profile.Id)["F12"], out restored) || restored != Macro)
                return VerificationFailure.At();
            // The serialized store must contain none of the macro's words, so the settings file
            // holds only protected text.
            var saved = System.Text.Json.JsonSerializer.Serialize(store);
            if (saved.Contains("somepass") || saved.Contains("someaccount") || saved.Contains("login"))
                return VerificationFailure.At();
            store = System.Text.Json.JsonSerializer.Deserialize<AppStore>(saved)!;
            window = new FunctionKeysWindow(store, profile) { ShowActivated = false, Opacity = 0 };
            window.Show();
            keys = (ListBox)window.FindName("KeysList");
            commandBox = (TextBox)window.FindName("CommandsBox");
            keys.SelectedIndex = 11;
            if (commandBox.Text != Macro) return VerificationFailure.At();
            // Closing without Save must leave the stored F12 binding unchanged.
            commandBox.Text = "do not save";
            window.Close();
            if (!FunctionKeyCommands.TryRead(MacroKeys.ReadBindings(store, profile.Id)["F12"], out restored) || restored != Macro)
                return VerificationFailure.At();
            // Replaces this profile's entries with one value that cannot be decrypted; after list
            // entry 2 is edited and saved, that stored value must still be there unchanged.
            store.FunctionKeysProtected[profile.Id.ToString()] = new Dictionary<int, string> { [2] = "unreadable" };
            window = new FunctionKeysWindow(store, profile) { ShowActivated = false, Opacity = 0 };
            window.Show();
            keys = (ListBox)window.FindName("KeysList");
            commandBox = (TextBox)window.FindName("CommandsBox");
            keys.SelectedIndex = 2;
            commandBox.Text = "inventory";
            ((Button)window.FindName("SaveButton")).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            if (store.FunctionKeysProtected[profile.Id.ToString()][2] != "unreadable") return VerificationFailure.At();
        }
        finally { window?.Close(); ThemeService.Apply(originalTheme); }
        return await CheckConnection(profile, store);
    }

    private static async Task<bool> CheckConnection(ConnectionProfile profile, AppStore store)
    {
        // One 15-second token bounds the accept, the connect and every line read, so a silent
        // session fails instead of hanging.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        // Port 0 lets the OS choose a free loopback port, which is read back into the profile.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        profile.Host = "127.0.0.1";
        profile.Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        profile.AutoLog = true;
        profile.LogFilePath = Path.Combine(Environment.CurrentDirectory, "dist",
            $"function-key-log-{Guid.NewGuid():N}.txt");
        // Binding for a random other profile id; the session must send this profile's macro, not
        // this text.
        store.FunctionKeysProtected[Guid.NewGuid().ToString()] = new Dictionary<int, string>
        { [12] = FunctionKeyCommands.Protect("wrong world") };
        store.FunctionKeysProtected[profile.Id.ToString()][6] = FunctionKeyCommands.Protect("stand");
        var window = new SessionWindow(profile, store) { ShowActivated = false, Opacity = 0 };
        window.Show();
        try
        {
            var input = (TextBox)window.FindName("CommandBox");
            input.Text = "unfinished typing";
            // Only unmodified F12 counts as handled; its Ctrl, Shift and Alt variants and the
            // unbound F4 do not.
            if (!window.HandlesFunctionKey(Key.F12, ModifierKeys.None) || window.HandlesFunctionKey(Key.F12, ModifierKeys.Control)
                || window.HandlesFunctionKey(Key.F12, ModifierKeys.Shift)
                || window.HandlesFunctionKey(Key.F12, ModifierKeys.Alt) || window.HandlesFunctionKey(Key.F4, ModifierKeys.None))
                return VerificationFailure.At();
            // Before connecting, F12 still reports handled and the status text prompts to connect.
            if (!await window.InvokeFunctionKeyAsync(Key.F12) || !((TextBlock)window.FindName("StateText")).Text.Contains("Connect"))
                return VerificationFailure.At();
            var accept = listener.AcceptTcpClientAsync(timeout.Token).AsTask();
            await window.ConnectAsync().WaitAsync(timeout.Token);
            using var peer = await accept;
            using var reader = new StreamReader(peer.GetStream(), Encoding.UTF8, true, -1, leaveOpen: true);
            await window.InvokeFunctionKeyAsync(Key.F12);
            // The macro must arrive as its two commands on separate lines, in order.
            if (await reader.ReadLineAsync(timeout.Token) != "login someaccount somepass"
                || await reader.ReadLineAsync(timeout.Token) != "select 1")
                return VerificationFailure.At();
            await window.InvokeMacroAsync("NumEnter");
            if (!((TextBlock)window.FindName("StateText")).Text.Contains("No typed command"))
                return VerificationFailure.At();
            // The read starts before the F12 call with true, and that call must send nothing:
            // after 40 ms the read must still be pending, and the next line to arrive must be F6's
            // command.
            var afterCarriageReturn = reader.ReadLineAsync(timeout.Token).AsTask();
            await window.InvokeFunctionKeyAsync(Key.F12, true);
            await Task.Delay(40, timeout.Token);
            if (afterCarriageReturn.IsCompleted) return VerificationFailure.At();
            await window.InvokeFunctionKeyAsync(Key.F6);
            if (await afterCarriageReturn != "stand") return VerificationFailure.At();
            // Function keys must not alter the pending typed text or add to command history.
            if (input.Text != "unfinished typing" || store.HistoryFor(profile.Id).Count != 0) return VerificationFailure.At();
            var output = (RichTextBox)window.FindName("Output");
            var observable = new TextRange(output.Document.ContentStart, output.Document.ContentEnd).Text
                             + ((TextBlock)window.FindName("StateText")).Text;
            // FileShare.ReadWrite lets the log be opened while the session may still hold it open
            // for writing.
            using var logReader = new StreamReader(new FileStream(profile.LogFilePath!, FileMode.Open,
                FileAccess.Read, FileShare.ReadWrite));
            var log = logReader.ReadToEnd();
            // The visible output, the status text and the auto log must not contain the
            // credentials, and the log must not contain the second command either.
            if (observable.Contains("somepass") || observable.Contains("someaccount")
                || log.Contains("somepass") || log.Contains("someaccount") || log.Contains("select 1"))
                return VerificationFailure.At();
            if (await window.InvokeFunctionKeyAsync(Key.F4)) return VerificationFailure.At();
            // Key 2 still holds the undecryptable value from the editor check, so F2 must report
            // that it needs to be entered again.
            await window.InvokeFunctionKeyAsync(Key.F2);
            return ((TextBlock)window.FindName("StateText")).Text.Contains("entered again")
                   || VerificationFailure.At();
        }
        finally { window.Close(); listener.Stop(); }
    }
}
