/*
 * Runs self-checks of macro key handling in stages and stops at the first failure. First come pure
 * checks of template parsing and expansion, key-to-id mapping and scan-code mapping, then
 * NumpadChecks. Then CheckWindow seeds an AppStore with protected bindings, drives a hidden
 * SessionWindow against a loopback TcpListener and reads each command it sends. It then passes the
 * same store and profile to CheckEditor, which edits and saves bindings and reloads them.
 * CheckEditor depends on the F1, Ctrl+T, Shift+NumPad3 and Shift+F12 bindings that CheckWindow
 * seeded and restored.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using Legend.Native.Models;
using Microsoft.Win32;

namespace Legend.Native.Services;

/// <summary>Parser/store checks, then an actual localhost connection.</summary>
internal static class MacroKeyChecks
{
    /// <summary>
    /// Each failed check returns the value of VerificationFailure.At(); true is returned only after
    /// every stage passes.
    /// </summary>
    public static async Task<bool> Run()
    {
        // The @ marks the cursor position rather than text: "take " has 5 characters, so the caret
        // lands at 5, the @ leaves two adjacent spaces, and nothing is queued to send.
        var exact = MacroTemplate.Parse("take @ from my backpack").Expand();
        if (exact.Draft != "take  from my backpack" || exact.Cursor != 5 || exact.Commands.Count != 0)
            return VerificationFailure.At();
        // Each \? is a prompt, so this template has 2, and the trailing \r turns the filled draft
        // into one command to send.
        var prompts = MacroTemplate.Parse(@"put my \? in my \?\r");
        if (prompts.PromptCount != 2 || !prompts.Expand(["sword", "backpack"]).Commands.SequenceEqual(["put my sword in my backpack"]))
            return VerificationFailure.At();
        // \@ yields a literal @ and \\? and \\r yield literal \? and \r, while the unescaped \r
        // splits commands. An answer containing @, \r or \? is inserted verbatim rather than being
        // reinterpreted.
        if (!MacroTemplate.Parse(@"\@who\rsay \\? \\r").Expand().Commands.SequenceEqual(["@who", @"say \? \r"]) ||
            MacroTemplate.Parse(@"say \?").Expand("literal @ \\r \\?").Commands.Single() != @"say literal @ \r \?")
            return VerificationFailure.At();
        // Legacy plain text converted by LegacyText must expand to exactly the commands
        // FunctionKeyCommands.Split gives for the raw text, including for @, escapes, an e-mail
        // address and CRLF.
        foreach (var text in new[] { "@who", @"say \?", @"say \@", @"say \\@", @"say x\rsay user@example.com", "look\r\ninventory" })
            if (!MacroTemplate.Parse(MacroKeys.LegacyText(text)).Expand().Commands.SequenceEqual(FunctionKeyCommands.Split(text)))
                return VerificationFailure.At();
        // Parse must throw InvalidDataException for each of these; reaching the return after Parse
        // means it accepted bad input.
        foreach (var bad in new[] { @"@@", @"take @\rlook", "take @\nlook", "a\u001Bb", new string('x', 8193) })
            try { MacroTemplate.Parse(bad); return VerificationFailure.At(); }
            catch (InvalidDataException) { }
        // An answer containing a line break must be refused rather than turned into extra
        // commands.
        try { prompts.Expand(["a\r\nb", "c"]); return VerificationFailure.At(); }
        catch (InvalidDataException) { }

        // All expected combinations are distinct.
        var ids = new HashSet<string>();
        // Letters map only with Ctrl or Alt: 26 × 2 = 52 ids, and plain or Shift letters must give
        // null.
        for (var key = Key.A; key <= Key.Z; key++)
        {
            foreach (var modifier in new[] { ModifierKeys.Control, ModifierKeys.Alt })
            {
                if (!ids.Add(MacroKeys.FromKey(key, modifier))) return VerificationFailure.At();
            }
            if (MacroKeys.FromKey(key, ModifierKeys.None) is not null || MacroKeys.FromKey(key, ModifierKeys.Shift) is not null)
                return VerificationFailure.At();
        }
        // F1–F12 map under all four listed modifiers: 12 × 4 = 48 more ids in the same set, so any
        // collision with a letter id also fails.
        foreach (var key in Enumerable.Range((int)Key.F1, 12).Select(n => (Key)n))
            foreach (var modifier in new[] { ModifierKeys.None, ModifierKeys.Alt, ModifierKeys.Shift, ModifierKeys.Control })
                if (!ids.Add(MacroKeys.FromKey(key, modifier))) return VerificationFailure.At();
        foreach (var key in MacroKeys.Numpad)
            foreach (var modifier in MacroKeys.Modifiers)
                if (!ids.Add(MacroKeys.Id(key, modifier))) return VerificationFailure.At();
        // 52 + 48 = 112, so the numpad pairs must add 64 distinct ids. Combined Ctrl+Alt and the
        // Windows modifier must not map.
        if (ids.Count != 164 || MacroKeys.FromKey(Key.F1, ModifierKeys.Control | ModifierKeys.Alt) is not null ||
            MacroKeys.FromKey(Key.F1, ModifierKeys.Windows) is not null) return VerificationFailure.At();
        // Each of these scan codes must map to a numpad key without the flag and to nothing with
        // it.
        foreach (var scan in new[] { 0x47, 0x48, 0x49, 0x4B, 0x4C, 0x4D, 0x4F, 0x50, 0x51, 0x52, 0x53 })
            if (MacroKeys.NumpadFromScan(scan, false) is null || MacroKeys.NumpadFromScan(scan, true) is not null)
                return VerificationFailure.At();
        // 0x1C must map only with the flag set, and then to NumEnter.
        if (MacroKeys.NumpadFromScan(0x1C, false) is not null || MacroKeys.NumpadFromScan(0x1C, true) != "NumEnter" ||
            MacroKeys.NumpadFromScan(0x45, false) is not null) return VerificationFailure.At();
        if (!await NumpadChecks.Run())
            return false;
        if (!await CheckWindow()) return false;
        return true;
    }

    private static async Task<bool> CheckWindow()
    {
        var store = new AppStore();
        var profile = new ConnectionProfile
        {
            Name = "Macro acceptance",
            Host = "127.0.0.1",
            WizardMode = "off"
        };
        store.FunctionKeysProtected[profile.Id.ToString()] = new() { [1] = FunctionKeyCommands.Protect("@who") };
        store.MacroKeysProtected[profile.Id.ToString()] = new()
        {
            ["Ctrl+T"] = FunctionKeyCommands.Protect("take @ from my backpack"),
            ["Alt+P"] = FunctionKeyCommands.Protect(@"put my \? in my \?\r"),
            ["Shift+F12"] = FunctionKeyCommands.Protect(@"look\rinventory"),
            ["F12"] = FunctionKeyCommands.Protect("stand"),
            ["Ctrl+F"] = FunctionKeyCommands.Protect("focus"),
            ["Alt+F4"] = FunctionKeyCommands.Protect("inventory"),
            ["Ctrl+NumEnter"] = FunctionKeyCommands.Protect("look"),
            ["Shift+NumPad3"] = FunctionKeyCommands.Protect("south")
        };
        // One 15-second token bounds the accept and every read, so a missing line ends in
        // cancellation instead of hanging.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        // Port 0 lets the OS choose a free port, which is copied into the profile before the
        // window is built from it.
        profile.Port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        var game = new SessionWindow(profile, store) { ShowActivated = false, Opacity = 0 };
        try
        {
            game.Show();
            var input = (TextBox)game.FindName("CommandBox");
            input.Text = "old draft";
            // Before connecting, Ctrl+T replaces the existing draft with the expanded text and
            // caret 5, and it must add nothing to history.
            await game.InvokeMacroAsync("Ctrl+T");
            if (input.Text != "take  from my backpack" || input.CaretIndex != 5 || store.HistoryFor(profile.Id).Count != 0)
                return VerificationFailure.At();
            // The accept starts before ConnectAsync so the window's connection has a pending peer
            // to complete against.
            var acceptPeer = listener.AcceptTcpClientAsync(timeout.Token).AsTask();
            await game.ConnectAsync();
            using var peer = await acceptPeer;
            using var reader = new StreamReader(peer.GetStream(), System.Text.Encoding.UTF8, leaveOpen: true);

            var prompts = new List<int>();
            // The hook stands in for the question dialog; n is the 1-based placeholder number,
            // recorded to prove the prompts come in order 1, 2.
            game.MacroQuestionForVerification = (_, n, _) => { prompts.Add(n); return n == 1 ? "sword" : "backpack"; };
            await game.InvokeMacroAsync("Alt+P");
            if (await reader.ReadLineAsync(timeout.Token) is not "put my sword in my backpack" ||
                !prompts.SequenceEqual([1, 2]))
                return VerificationFailure.At();
            // A null second answer cancels the macro. After 30 ms the pending read must still be
            // empty, and the Ctrl+T draft must be untouched.
            game.MacroQuestionForVerification = (_, n, _) => n == 1 ? "first answer" : null;
            var blockedTask = reader.ReadLineAsync(timeout.Token).AsTask();
            await game.InvokeMacroAsync("Alt+P");
            await Task.Delay(30);
            if (blockedTask.IsCompleted || input.Text != "take  from my backpack")
                return VerificationFailure.At();
            // The still-pending read must now receive "look", which shows the cancelled macro sent
            // nothing ahead of it.
            await game.InvokeMacroAsync("Shift+F12");
            if (await blockedTask != "look" || await reader.ReadLineAsync(timeout.Token) != "inventory")
                return VerificationFailure.At();
            var stoppedTask = reader.ReadLineAsync(timeout.Token).AsTask();
            // With the second argument true, F12 must send nothing; the next plain F12 must
            // produce "stand" as the next line.
            await game.InvokeMacroAsync("F12", true);
            await Task.Delay(30);
            if (stoppedTask.IsCompleted) return VerificationFailure.At();
            await game.InvokeMacroAsync("F12");
            if (await stoppedTask != "stand") return VerificationFailure.At();
            // F1 comes from the function-key store and the rest from the macro store, so both
            // sources must reach the socket.
            foreach (var (key, expected) in new[] {
                ("F1", "@who"), ("Ctrl+NumEnter", "look"),
                ("Shift+NumPad3", "south"),
                ("Ctrl+F", "focus"), ("Alt+F4", "inventory") })
            {
                await game.InvokeMacroAsync(key);
                if (await reader.ReadLineAsync(timeout.Token) != expected)
                    return VerificationFailure.At();
            }
            // Macros fire only from the session's own command box; Alt+F4 counts as handled
            // because it is bound, and unbound F4 does not.
            if (!game.CanUseMacro(input) || game.CanUseMacro(new TextBox()) || game.CanUseMacro(new MenuItem()) ||
                !game.HandlesFunctionKey(Key.F4, ModifierKeys.Alt) || game.HandlesFunctionKey(Key.F4, ModifierKeys.None))
                return VerificationFailure.At();
            var output = (RichTextBox)game.FindName("Output");
            // Sent macro commands must not be echoed into the output document or recorded in
            // history.
            if (new TextRange(output.Document.ContentStart, output.Document.ContentEnd).Text.Contains("put my sword") ||
                store.HistoryFor(profile.Id).Count != 0) return VerificationFailure.At();

            // Verification also sends the generated command for every key that
            // can carry a binding.
            var originalBindings = store.MacroKeysProtected[profile.Id.ToString()];
            // Every bindable id: the KeysFor(0) and numpad keys with every modifier, plus the
            // KeysFor(2) keys with Alt and Ctrl only.
            var all = MacroKeys.KeysFor(0).Concat(MacroKeys.Numpad)
                .SelectMany(key => MacroKeys.Modifiers.Select(mod => MacroKeys.Id(key, mod)))
                .Concat(MacroKeys.KeysFor(2).SelectMany(key => new[] { MacroKeys.Id(key, "Alt"), MacroKeys.Id(key, "Ctrl") }))
                .ToArray();
            store.MacroKeysProtected[profile.Id.ToString()] =
                all.ToDictionary(key => key, key => FunctionKeyCommands.Protect("verify " + key));
            foreach (var key in all)
            {
                await game.InvokeMacroAsync(key);
                if (await reader.ReadLineAsync(timeout.Token) != "verify " + key)
                    return VerificationFailure.At();
            }
            // Restoring the seeded bindings keeps Alt+P, F12 and the editor checks working on the
            // original values.
            store.MacroKeysProtected[profile.Id.ToString()] = originalBindings;

            // A line break inside an answer must stop the whole macro, so the next line read must
            // be F12's "stand".
            game.MacroQuestionForVerification = (_, n, _) => n == 1 ? "sword\nquit" : "backpack";
            var squashedTask = reader.ReadLineAsync(timeout.Token).AsTask();
            await game.InvokeMacroAsync("Alt+P");
            await Task.Delay(30);
            if (squashedTask.IsCompleted)
                return VerificationFailure.At();
            await game.InvokeMacroAsync("F12");
            if (await squashedTask != "stand") return VerificationFailure.At();

            // The question prompt is shown hidden, laid out and passed to
            // FloatingControlChecks.Render under the name macro-question, then closed.
            var prompt = new TextPromptWindow(
                "Legend — Macro question", "Fill in placeholder 1 in: put my \\? in my \\?\\r. Canceling sends nothing.",
                "Your answer") { ShowActivated = false, Opacity = 0 };
            prompt.Show();
            prompt.UpdateLayout();
            FloatingControlChecks.Render((FrameworkElement)prompt.Content, "macro-question");
            prompt.Close();

            // CheckEditor runs inside the try, so the session window and the listener are closed
            // after it as well.
            return CheckEditor(store, profile);
        }
        finally { game.Close(); listener.Stop(); }
    }

    /// <summary>
    /// Checks the bindings editor against the store left by CheckWindow. It walks key groups and
    /// modifiers, clears F1, changes Shift+F12 to "wave" and clicks Save. It then reloads a
    /// serialized copy of the store.
    /// </summary>
    private static bool CheckEditor(AppStore store, ConnectionProfile profile)
    {
        var editor = new FunctionKeysWindow(store, profile) { ShowActivated = false, Opacity = 0 };
        try
        {
            editor.Show();
            var group = (ComboBox)editor.FindName("GroupBox");
            var modifier = (ComboBox)editor.FindName("ModifierBox");
            var keys = (ListBox)editor.FindName("KeysList");
            var commands = (TextBox)editor.FindName("CommandsBox");
            // Group 3 lists the 26 letters with the modifier box disabled; index 19 from A is T,
            // which shows the Ctrl+T template.
            group.SelectedIndex = 3;
            if (keys.Items.Count != 26 || modifier.IsEnabled) return VerificationFailure.At();
            keys.SelectedIndex = 19; // Ctrl+T
            if (commands.Text != "take @ from my backpack") return VerificationFailure.At();

            // Group 1 lists 16 numpad keys with the modifier box enabled; index 3 with Shift
            // selects the "south" binding.
            group.SelectedIndex = 1;
            modifier.SelectedIndex = 2; // Shift
            if (keys.Items.Count != 16 || !modifier.IsEnabled) return VerificationFailure.At();
            keys.SelectedIndex = 3; // Shift+NumPad3
            if (commands.Text != "south") return VerificationFailure.At();

            group.SelectedIndex = 0;
            keys.SelectedIndex = 0;
            // F1 stored as "@who" is shown escaped as \@who, so the editor does not read it as the
            // cursor placeholder.
            if (commands.Text != @"\@who") return VerificationFailure.At();
            // F1's text is cleared before the selection moves; index 11 with Shift is Shift+F12.
            commands.Clear();
            modifier.SelectedIndex = 2;
            keys.SelectedIndex = 11;
            if (commands.Text != @"look\rinventory") return VerificationFailure.At();
            commands.Text = "wave";
            editor.UpdateLayout();
            FloatingControlChecks.Render((FrameworkElement)editor.Content, "macro-keys-expanded");
            ((Button)editor.FindName("SaveButton")).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            // Do not reuse the live window's store: take a disposable copy so
            // the restore assertion reads exactly what a later start receives.
            var saved = System.Text.Json.JsonSerializer.Deserialize<AppStore>(System.Text.Json.JsonSerializer.Serialize(store))!;
            // ReadBindings returns protected values: F1 must come back as an empty string, and
            // Shift+F12 must decode through TryRead to "wave".
            var bindings = MacroKeys.ReadBindings(saved, profile.Id);
            if (bindings["F1"] != "" || !FunctionKeyCommands.TryRead(bindings["Shift+F12"], out var restored) || restored != "wave")
                return VerificationFailure.At();
            // A profile id with no stored bindings must yield an empty map.
            if (MacroKeys.ReadBindings(saved, System.Guid.NewGuid()).Count != 0) return VerificationFailure.At();
            return true;
        }
        finally { editor.Close(); }
    }
}
