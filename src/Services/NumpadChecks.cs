/*
 * Runs a self-check of numeric-keypad macros and returns true only when every step passes,
 * stopping at the first failure. It first runs NumpadMessageChecks and checks the static key
 * tables in MacroKeys. It then shows a hidden SessionWindow connected to a loopback TcpListener,
 * presses macros and compares each line the peer reads against the expected command, over two
 * connections on the same window and store. The first pass also checks saved bindings, aliases and
 * the FunctionKeysWindow editor. A separate TelnetSession with a WizardScriptEngine then checks
 * which kinds of sends update LastTypedCommand.
 */
namespace Legend.Native.Services;

using System.Net;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Legend.Native.Models;

/// <summary>Verifies numeric-keypad macro isolation through UI and protocol.</summary>
internal static class NumpadChecks
{
    internal static async Task<bool> Run()
    {
        // The message-level checks run first, and their failure is returned as plain false before
        // any window or socket is created.
        if (!await NumpadMessageChecks.Run())
        {
            return false;
        }

        (string Gesture, string Command, int Scan)[] defaults =
        [
            ("NumPad7", "northwest", 71), ("NumPad8", "north", 72),
            ("NumPad9", "northeast", 73), ("NumPad4", "west", 75),
            ("NumPad5", "out", 76), ("NumPad6", "east", 77),
            ("NumPad1", "southwest", 79), ("NumPad2", "south", 80),
            ("NumPad3", "southeast", 81), ("NumPad0", "up", 82),
            ("Decimal", "down", 83), ("Add", "look", 78)
        ];
        // Each of the twelve default keys must map its non-extended scan code to the gesture and
        // the gesture to its command, so scan 72 gives "NumPad8" and that gives "north". Ctrl, Alt
        // and Shift variants of the same gesture must have no default action.
        foreach (var item in defaults)
        {
            if (MacroKeys.DefaultCommand(item.Gesture) != item.Command
                || MacroKeys.NumpadFromScan(item.Scan, false) != item.Gesture)
            {
                return VerificationFailure.At();
            }

            foreach (string modifier in new[] { "Ctrl", "Alt", "Shift" })
            {
                if (MacroKeys.DefaultAction(modifier + "+" + item.Gesture) != null)
                {
                    return VerificationFailure.At();
                }
            }
        }

        // NumEnter is the only default tied to repeating, and it is recognised only from scan code
        // 28 with the extended flag set.
        if (MacroKeys.DefaultAction("NumEnter") != "repeat last command"
            || MacroKeys.NumpadFromScan(28, true) != "NumEnter"
            // The main Enter shares scan code 28 but lacks the extended flag.
            || MacroKeys.NumpadFromScan(28, false) != null)
        {
            return VerificationFailure.At();
        }
        // The remaining keypad operators, NumEnter with a modifier, and an ordinary function key
        // must all have no default action.
        foreach (string gesture in new[] { "Subtract", "Multiply", "Divide", "Ctrl+NumEnter", "Shift+NumEnter", "Alt+NumEnter", "F1" })
        {
            if (MacroKeys.DefaultAction(gesture) != null)
            {
                return VerificationFailure.At();
            }
        }
        // Main-keyboard keys that look like keypad keys, such as the digit 8 or the arrows, must
        // not produce a macro gesture.
        foreach (Key key in new[] { Key.D8, Key.Up, Key.Home, Key.Enter, Key.Delete })
        {
            if (MacroKeys.FromKey(key, ModifierKeys.None) != null)
            {
                return VerificationFailure.At();
            }
        }

        // One 15-second token bounds every accept and read in the loop, so a line that never
        // arrives ends the run through cancellation instead of waiting forever.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        // Port 0 lets the system choose a free port, and the profile reads the chosen port back
        // from LocalEndpoint.
        TcpListener listener = new(IPAddress.Loopback, 0);
        listener.Start();
        AppStore store = new();
        ConnectionProfile profile = new() { Name = "Keypad checks", Host = "127.0.0.1", Port = ((IPEndPoint)listener.LocalEndpoint).Port, WizardMode = "on" };
        // ShowActivated false and Opacity 0 keep the window unseen and unfocused while it is still
        // shown, which FindName and the layout steps below need.
        SessionWindow game = new(profile, store) { ShowActivated = false, Opacity = 0 };
        try
        {
            game.Show();
            TextBox input = (TextBox)game.FindName("CommandBox");
            input.Text = "unfinished typing";
            // With no connection yet, both macros must still report true, the status must mention
            // Connect, and the half-typed editor text must stay as it was.
            if (!await game.InvokeMacroAsync("NumPad8", false) || !await game.InvokeMacroAsync("NumEnter", false)
                || !Status().Contains("Connect") || input.Text != "unfinished typing")
            {
                return VerificationFailure.At();
            }
            // The second pass reconnects the same window and store, so history typed in the first
            // pass already exists when it starts.
            for (int connection = 0; connection < 2; connection++)
            {
                // The accept is started before ConnectAsync and awaited after it, so the server
                // side of the new connection can be read as soon as the client finishes.
                Task<TcpClient> accept = listener.AcceptTcpClientAsync(timeout.Token).AsTask();
                await game.ConnectAsync();
                using TcpClient peer = await accept;
                using StreamReader reader = new(peer.GetStream(), leaveOpen: true);
                // Because the profile has WizardMode "on", the first line sent on each connection
                // must be the wizard marker.
                if (await reader.ReadLineAsync(timeout.Token) != "/FE:WIZARD")
                {
                    return VerificationFailure.At();
                }
                // Empty history stays a local notice even on the second connection after history existed.
                await game.InvokeMacroAsync("NumEnter", false);
                if (!Status().Contains("No typed command"))
                {
                    return VerificationFailure.At();
                }
                // A command sent through SendCurrent becomes the target that NumEnter repeats.
                input.Text = "gather clay";
                await game.SendCurrent();
                if (await reader.ReadLineAsync(timeout.Token) != "gather clay")
                {
                    return VerificationFailure.At();
                }
                input.Text = "unfinished typing";
                if (connection == 1)
                {
                    // Reconnect clears the macro-owned history but leaves the live editor alone.
                    await game.InvokeMacroAsync("Add", false);
                    if (await reader.ReadLineAsync(timeout.Token) != "look")
                    {
                        return VerificationFailure.At();
                    }
                    // Leaving here skips the rest of the pass, including Editor, so the editor is
                    // checked only once, on the first connection.
                    break;
                }
                // Every default key must send its own command, and the NumEnter after it must
                // still resend "gather clay". This shows that keypad macros never become the
                // repeat target.
                foreach ((string key, string command, _) in defaults)
                {
                    await game.InvokeMacroAsync(key, false);
                    if (await reader.ReadLineAsync(timeout.Token) != command)
                    {
                        return VerificationFailure.At();
                    }
                    await game.InvokeMacroAsync("NumEnter", false);
                    if (await reader.ReadLineAsync(timeout.Token) != "gather clay")
                    {
                        return VerificationFailure.At();
                    }
                }
                // Macros leave the editor, the typed history and the stored bindings untouched.
                if (input.Text != "unfinished typing"
                    || !store.HistoryFor(profile.Id).SequenceEqual(["gather clay"])
                    || store.MacroKeysProtected.Count != 0)
                {
                    return VerificationFailure.At();
                }
                // A keypad key with Ctrl must not be taken by the window, the same key with no
                // modifier must be, and CanUseMacro must reject both a TextBox and a MenuItem.
                if (game.HandlesFunctionKey(Key.NumPad8, ModifierKeys.Control)
                    || !game.HandlesFunctionKey(Key.NumPad8, ModifierKeys.None)
                    || game.CanUseMacro(new TextBox()) || game.CanUseMacro(new MenuItem()))
                {
                    return VerificationFailure.At();
                }

                // The read is started before the two presses made with the second argument true.
                // After a 30 ms wait it must still be pending, so neither press sent anything. The
                // same read later receives "wave".
                Task<string?> pending = reader.ReadLineAsync(timeout.Token).AsTask();
                await game.InvokeMacroAsync("NumPad8", true);
                await game.InvokeMacroAsync("NumEnter", true);
                await Task.Delay(30, timeout.Token);
                if (pending.IsCompleted)
                {
                    return VerificationFailure.At();
                }
                // The bindings dictionary is changed in place through the store, and each later
                // press reads it again, so every edit below takes effect on the next press.
                store.MacroKeysProtected[profile.Id.ToString()] = new()
                {
                    ["NumPad8"] = FunctionKeyCommands.Protect("wave")
                };
                Dictionary<string, string> bindings = store.MacroKeysProtected[profile.Id.ToString()];
                await game.InvokeMacroAsync("NumPad8", false);
                if (await pending != "wave")
                {
                    return VerificationFailure.At();
                }
                await game.InvokeMacroAsync("NumEnter", false);
                if (await reader.ReadLineAsync(timeout.Token) != "gather clay")
                {
                    return VerificationFailure.At();
                }

                // An empty binding falls back to the key's default, so NumPad8 sends "north"
                // again.
                bindings["NumPad8"] = "";
                await game.InvokeMacroAsync("NumPad8", false);
                if (await reader.ReadLineAsync(timeout.Token) != "north")
                {
                    return VerificationFailure.At();
                }
                // A stored value that cannot be read sends nothing and sets a status asking for
                // the command to be entered again. The NumEnter that follows then delivers "gather
                // clay" to the still-pending read.
                bindings["NumPad8"] = "unreadable";
                pending = reader.ReadLineAsync(timeout.Token).AsTask();
                await game.InvokeMacroAsync("NumPad8", false);
                await Task.Delay(30, timeout.Token);
                if (pending.IsCompleted || !Status().Contains("entered again"))
                {
                    return VerificationFailure.At();
                }
                await game.InvokeMacroAsync("NumEnter", false);
                if (await pending != "gather clay")
                {
                    return VerificationFailure.At();
                }

                // Once NumPad8 is unbound, binding NumEnter itself replaces the repeat with
                // "inventory". Setting it back to empty afterward restores repeating for the steps
                // below.
                bindings.Remove("NumPad8");
                bindings["NumEnter"] = FunctionKeyCommands.Protect("inventory");
                await game.InvokeMacroAsync("NumEnter", false);
                if (await reader.ReadLineAsync(timeout.Token) != "inventory")
                {
                    return VerificationFailure.At();
                }
                bindings["NumEnter"] = "";

                // History keeps the typed alias; repeat sends its expansion again.
                store.Aliases.Add(new() { Alias = "g", Expansion = "say literal @ \\r \\?" });
                input.Text = "g";
                await game.SendCurrent();
                // A typed alias is sent as its expansion with the backslash sequences left as
                // literal text, not split into lines.
                if (await reader.ReadLineAsync(timeout.Token) != "say literal @ \\r \\?")
                {
                    return VerificationFailure.At();
                }
                input.Text = "new unfinished draft";
                await game.InvokeMacroAsync("NumEnter", false);
                // Repeat sends the expansion again, but history records the alias "g" as it was
                // typed, and the new draft in the editor stays untouched.
                if (await reader.ReadLineAsync(timeout.Token) != "say literal @ \\r \\?"
                    || input.Text != "new unfinished draft"
                    || !store.HistoryFor(profile.Id).SequenceEqual(["gather clay", "g"]))
                {
                    return VerificationFailure.At();
                }
                // A bound macro may send several lines without replacing the repeat.
                bindings["NumPad9"] = FunctionKeyCommands.Protect("east\\rlook");
                await game.InvokeMacroAsync("NumPad9", false);
                if (await reader.ReadLineAsync(timeout.Token) != "east" || await reader.ReadLineAsync(timeout.Token) != "look")
                {
                    return VerificationFailure.At();
                }
                await game.InvokeMacroAsync("NumEnter", false);
                if (await reader.ReadLineAsync(timeout.Token) != "say literal @ \\r \\?")
                {
                    return VerificationFailure.At();
                }

                // Editor uses the same store and profile as the live window, and its false result
                // ends the whole run.
                if (!Editor(store, profile))
                {
                    return false;
                }
            }
            // The script and protocol repeat checks run only after both connection passes have
            // succeeded.
            return await ScriptAndProtocolRepeat();
        }
        finally
        {
            // Closing the window and stopping the listener happen on every exit path, including
            // early failure returns and cancellation.
            game.Close();
            listener.Stop();
        }

        // Editor drives FunctionKeysWindow on the second group and checks status labels as keys
        // are selected and edited. A default key with no binding shows its default and an empty
        // command box. Typing turns the status into "Assigned", and Clear brings back the default
        // label. After Save, NumEnter's stored binding must be the empty string, so the cleared
        // "stand" is not kept.
        bool Editor(AppStore store, ConnectionProfile profile)
        {
            FunctionKeysWindow window = new(store, profile) { ShowActivated = false, Opacity = 0 };
            try
            {
                window.Show();
                ((ComboBox)window.FindName("GroupBox")).SelectedIndex = 1;
                ListBox keys = (ListBox)window.FindName("KeysList");
                TextBox commands = (TextBox)window.FindName("CommandsBox");
                keys.SelectedIndex = 5; // default out: blank but not assigned
                if (((FunctionKeysWindow.KeyChoice)keys.SelectedItem).Status != "Default: out" || commands.Text != "")
                {
                    return VerificationFailure.At();
                }
                keys.SelectedIndex = 15; // numEnter default
                if (((FunctionKeysWindow.KeyChoice)keys.SelectedItem).Status != "Default: repeat last command")
                {
                    return VerificationFailure.At();
                }
                commands.Text = "stand";
                if (((FunctionKeysWindow.KeyChoice)keys.SelectedItem).Status != "Assigned")
                {
                    return VerificationFailure.At();
                }
                ((Button)window.FindName("ClearButton")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                if (((FunctionKeysWindow.KeyChoice)keys.SelectedItem).Status != "Default: repeat last command")
                {
                    return VerificationFailure.At();
                }
                // Layout is updated so the content has been measured before it is passed to
                // Render.
                window.UpdateLayout();
                FloatingControlChecks.Render((FrameworkElement)window.Content, "keypad-defaults");
                ((Button)window.FindName("SaveButton")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                if (MacroKeys.ReadBindings(store, profile.Id)["NumEnter"] != "")
                {
                    return VerificationFailure.At();
                }
                return true;
            }
            finally
            {
                window.Close();
            }
        }

        // Uses its own listener, a 10-second token and a bare TelnetSession, with no window. Lines
        // sent by a script, and commands sent with the second argument false, leave
        // LastTypedCommand unchanged. A send with true sets it, and disconnecting clears it.
        async Task<bool> ScriptAndProtocolRepeat()
        {
            using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(10));
            TcpListener listener = new(IPAddress.Loopback, 0);
            listener.Start();
            var session = new TelnetSession();
            try
            {
                Task<TcpClient> accept = listener.AcceptTcpClientAsync(timeout.Token).AsTask();
                await session.ConnectAsync("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, false);
                using TcpClient peer = await accept;
                using StreamReader reader = new(peer.GetStream(), leaveOpen: true);
                // The script engine sends each of its commands through SendLineAsync, ignores its
                // second callback and starts with an empty dictionary.
                WizardScriptEngine script = new(
                    command =>
                    {
                        return session.SendLineAsync(command, false);
                    },
                    _ => { }, new Dictionary<string, string>());
                await script.RunAsync("put forage herb\nexit", "");
                // The script's line reaches the peer but is not recorded as typed, so the repeat
                // target stays null.
                if (await reader.ReadLineAsync(timeout.Token) != "forage herb" || session.LastTypedCommand != null)
                {
                    return VerificationFailure.At();
                }
                // Passing true marks "gather clay" as typed, so it becomes LastTypedCommand, and
                // later script runs and untyped sends must leave it in place.
                await session.SendCommandsAsync(["gather clay"], true);
                if (await reader.ReadLineAsync(timeout.Token) != "gather clay" || session.LastTypedCommand != "gather clay")
                {
                    return VerificationFailure.At();
                }
                await script.RunAsync("put forage herb\nexit", "");
                if (await reader.ReadLineAsync(timeout.Token) != "forage herb" || session.LastTypedCommand != "gather clay")
                {
                    return VerificationFailure.At();
                }
                await session.SendCommandsAsync(["MAP TRACK ON"], false);
                if (await reader.ReadLineAsync(timeout.Token) != "MAP TRACK ON" || session.LastTypedCommand != "gather clay")
                {
                    return VerificationFailure.At();
                }
                // An empty line is sent but does not replace the typed repeat.
                await session.SendCommandsAsync([""], false);
                if (await reader.ReadLineAsync(timeout.Token) != "" || session.LastTypedCommand != "gather clay")
                {
                    return VerificationFailure.At();
                }
                await session.DisconnectAsync();
                // After disconnecting, the repeat target is cleared, a send returns false, and
                // that failed send does not set the target again.
                if (session.LastTypedCommand != null || await session.SendCommandsAsync(["not sent"], false) || session.LastTypedCommand != null)
                {
                    return VerificationFailure.At();
                }
                return true;
            }
            finally
            {
                // The listener is stopped before the session is disposed, and both run even when a
                // check fails early.
                listener.Stop();
                await session.DisposeAsync();
            }
        }

        // Reads the window's status text. It captures game from Run, so it is only valid while
        // that window is open.
        string Status()
        {
            return ((TextBlock)game.FindName("StateText")).Text;
        }
    }
}
