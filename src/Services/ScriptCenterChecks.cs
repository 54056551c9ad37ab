/*
 * Exercises the script engine, the script window and the script catalog by driving them directly,
 * and returns whatever VerificationFailure.At() yields at the first unexpected state. Run first
 * checks pausing, resuming, stopping and replacing runs on a WizardScriptEngine whose sender only
 * records commands. It then checks the leave-edited-script decision and opens a hidden
 * ScriptWindow over a temporary folder to test loading, saving, archiving, restoring and sorting,
 * calling CheckCatalog midway for store-level catalog rules. One engine instance serves every
 * stage and is also handed to the window, so each stage's run state carries into the next. The
 * finally block stops the engine, closes the window and deletes the folder.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace Legend.Native.Services;

internal static class ScriptCenterChecks
{
    public static async Task<bool> Run()
    {
        // Every command the engine sends lands in this list, so its count and order show exactly
        // which put lines ran.
        var sent = new List<string>();
        var status = new List<string>();
        var engine = new WizardScriptEngine(command =>
        {
            sent.Add(command);
            return Task.CompletedTask;
        }, _ => { });
        engine.StatusChanged += status.Add;

        // The run is deliberately not awaited: the pause goes in before "ready" is fed, so a
        // satisfied waitfor must not advance while paused, and the 40 ms delay gives a broken
        // pause time to send "first".
        Task task = engine.RunAsync("waitfor ready\nput first\nexit");
        engine.Pause();
        engine.Feed("ready\n");
        await Task.Delay(40);
        if (!engine.IsPaused || engine.Status != "Paused" || sent.Count != 0 || task.IsCompleted)
        {
            return VerificationFailure.At();
        }

        // Resuming lets the already-matched waitfor continue to "put first" and exit, so the
        // status must read Completed with exactly one command sent.
        engine.Resume();
        await task.WaitAsync(TimeSpan.FromSeconds(2));
        if (engine.IsPaused || engine.IsRunning || engine.Status != "Completed" || !sent.SequenceEqual(["first"]))
        {
            return VerificationFailure.At();
        }

        // Pausing during a 0.02 s pause and then waiting 60 ms means the timer has expired, so
        // "second" would appear in sent if the pause did not also hold timed waits.
        task = engine.RunAsync("pause 0.02\nput second\nexit");
        engine.Pause();
        await Task.Delay(60);
        if (sent.Count != 1 || !engine.IsPaused)
        {
            return VerificationFailure.At();
        }

        // Stopping a paused run must finish its task with status Stopped, leaving the count at the
        // single "first".
        engine.Stop();
        await task.WaitAsync(TimeSpan.FromSeconds(2));
        if (engine.IsPaused || engine.IsRunning || engine.Status != "Stopped" || sent.Count != 1)
        {
            return VerificationFailure.At();
        }

        // Starting a new run while a paused run waits on a pattern that never arrives must end the
        // old run (its task completes and "wrong" is never sent) and clear the pause, so both
        // tasks finish.
        task = engine.RunAsync("waitfor never\nput wrong");
        engine.Pause();
        Task replacement = engine.RunAsync("put replacement\nexit");
        await Task.WhenAll(task, replacement).WaitAsync(TimeSpan.FromSeconds(2));
        if (engine.IsPaused || engine.IsRunning || !sent.SequenceEqual(["first", "replacement"]))
        {
            return VerificationFailure.At();
        }

        // Pause and Resume on an idle engine must leave the last status, Completed, unchanged.
        engine.Pause();
        engine.Resume();
        if (engine.Status != "Completed")
        {
            return VerificationFailure.At();
        }

        // A pause issued right after RunAsync must hold even the script's first command.
        task = engine.RunAsync("put immediate\nexit");
        engine.Pause();
        await Task.Delay(40);
        if (sent.Contains("immediate") || !engine.IsPaused)
        {
            return VerificationFailure.At();
        }

        engine.Stop();
        await task.WaitAsync(TimeSpan.FromSeconds(2));

        // With false as the first argument the call must allow leaving without invoking the
        // prompt, which here would throw. With true, Cancel blocks, No allows, and for Yes the
        // third delegate's result decides.
        if (!ScriptWindow.CanLeaveEditedScript(false, () =>
            {
                FailOnPrompt();
                return MessageBoxResult.Cancel;
            }, () => false))
        {
            return VerificationFailure.At();
        }
        if (ScriptWindow.CanLeaveEditedScript(true, () => MessageBoxResult.Cancel, () => true) ||
            ScriptWindow.CanLeaveEditedScript(true, () => MessageBoxResult.Yes, () => false))
        {
            return VerificationFailure.At();
        }
        if (!ScriptWindow.CanLeaveEditedScript(true, () => MessageBoxResult.No, () => false) ||
            !ScriptWindow.CanLeaveEditedScript(true, () => MessageBoxResult.Yes, () => true))
        {
            return VerificationFailure.At();
        }

        // A GUID in "N" format gives each check run its own folder name.
        string folder = Path.Combine(Path.GetTempPath(), $"legend-script-center-{Guid.NewGuid():N}");
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, "sample.cmd");
        File.WriteAllText(path, "echo original\n");
        var store = new AppStore();
        Guid session = Guid.NewGuid();
        // Zero opacity, no activation and no taskbar entry let the window be shown and laid out
        // without appearing to the user.
        var window = new ScriptWindow(engine, store, session)
        {
            Opacity = 0,
            ShowActivated = false,
            ShowInTaskbar = false
        };
        try
        {
            window.Show();
            window.LoadScript(path);
            var editor = (TextBox)window.FindName("Editor");
            // A freshly loaded script must not count as edited.
            if (window.HasUnsavedChanges)
            {
                return VerificationFailure.At();
            }

            editor.Text = "echo changed\n";
            if (!window.HasUnsavedChanges || !window.Title.Contains("unsaved changes"))
            {
                return VerificationFailure.At();
            }

            // A failed load must throw FileNotFoundException and leave the edited text and the
            // unsaved flag untouched.
            try
            {
                window.LoadScript(Path.Combine(folder, "missing.cmd"));
                return VerificationFailure.At();
            }
            catch (FileNotFoundException)
            {
            }
            if (editor.Text != "echo changed\n" || !window.HasUnsavedChanges)
            {
                return VerificationFailure.At();
            }

            window.SaveToPath(path);
            // The single-file check ensures saving writes in place and leaves no extra file in the
            // folder.
            if (window.HasUnsavedChanges || File.ReadAllText(path) != "echo changed\n" || Directory.GetFiles(folder).Length != 1)
            {
                return VerificationFailure.At();
            }

            // The window's controls must follow engine state: while paused, Pause is disabled,
            // Resume enabled and the status text reads Paused.
            task = engine.RunAsync("waitfor later\nexit");
            engine.Pause();
            if (((Button)window.FindName("PauseButton")).IsEnabled ||
                !((Button)window.FindName("ResumeButton")).IsEnabled ||
                ((TextBlock)window.FindName("StatusText")).Text != "Paused")
            {
                return VerificationFailure.At();
            }

            window.Width = 520;
            window.Height = 540;
            window.UpdateLayout();
            var picker = (ComboBox)window.FindName("SavedScripts");
            // The picker shows the script by its file name without extension, so "sample.cmd"
            // appears as "sample".
            if (picker.SelectedItem?.ToString() != "sample")
            {
                return VerificationFailure.At();
            }
            FloatingControlChecks.Render((FrameworkElement?)window.Content, "script-center-compact");

            engine.Stop();
            await task.WaitAsync(TimeSpan.FromSeconds(2));
            if (((Button)window.FindName("StopButton")).IsEnabled)
            {
                return VerificationFailure.At();
            }
            // CheckCatalog creates and removes its own files in this folder with a separate store,
            // leaving only sample.cmd behind.
            if (!CheckCatalog(folder))
            {
                return VerificationFailure.At();
            }

            // The entry's added time is captured so that archiving and restoring can be shown to
            // keep it.
            DateTime added = store.ScriptEntries.Single().AddedUtc;
            var archiveButton = (Button)window.FindName("ArchiveButton");
            var restoreButton = (Button)window.FindName("RestoreButton");
            var showArchive = (CheckBox)window.FindName("ShowArchive");
            var runButton = (Button)window.FindName("RunButton");
            task = engine.RunAsync("waitfor never\nexit");
            // While a script runs, both archive and delete must be disabled.
            if (archiveButton.IsEnabled || ((Button)window.FindName("DeleteButton")).IsEnabled)
            {
                return VerificationFailure.At();
            }
            engine.Stop();
            await task.WaitAsync(TimeSpan.FromSeconds(2));

            // Archive without deleting, then reveal the hidden file to restore it.
            archiveButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // Archiving keeps the file on disk but marks it archived, empties the picker and
            // editor, and makes the name unresolvable.
            if (!File.Exists(path) || !ScriptCatalog.IsArchived(store, path) ||
                picker.Items.Count != 0 || editor.Text != "" || ScriptLibrary.Resolve(store, "sample") is not null)
            {
                return VerificationFailure.At();
            }

            // Setting IsChecked in code raises no Click, so the click is raised by hand to make
            // the window react.
            showArchive.IsChecked = true;
            showArchive.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // In the archive view the script is listed and shown read-only, cannot be run, can be
            // restored, and the title says archived.
            if (picker.Items.Count != 1 || !editor.IsReadOnly || runButton.IsEnabled ||
                !restoreButton.IsEnabled || editor.Text != "echo changed\n" ||
                !window.Title.Contains("archived"))
            {
                return VerificationFailure.At();
            }

            // Saving an archived script must throw IOException and leave the file's contents as
            // they were.
            try
            {
                window.SaveToPath(path);
                return VerificationFailure.At();
            }
            catch (IOException)
            {
            }
            if (File.ReadAllText(path) != "echo changed\n")
            {
                return VerificationFailure.At();
            }

            FloatingControlChecks.Render((FrameworkElement?)window.Content, "script-center-archive");
            // Restoring leaves the archive view, makes the editor writable and runnable again,
            // resolves "sample" back to its path and keeps the original added time.
            restoreButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            if (showArchive.IsChecked == true || editor.IsReadOnly || !runButton.IsEnabled ||
                ScriptLibrary.Resolve(store, "sample") != path ||
                store.ScriptEntries.Single().AddedUtc != added)
            {
                return VerificationFailure.At();
            }

            // Changing the sort to index 3, which stores "ModifiedNewest", must keep both the
            // unsaved edit and the current selection.
            editor.Text = "echo unsaved sorting\n";
            ((ComboBox)window.FindName("SortScripts")).SelectedIndex = 3;
            if (!window.HasUnsavedChanges || editor.Text != "echo unsaved sorting\n" ||
                picker.SelectedItem?.ToString() != "sample" ||
                store.ScriptSort != "ModifiedNewest")
            {
                return VerificationFailure.At();
            }
            // After saving, the layout is rendered at a large size and again at the smallest size.
            window.SaveToPath(path);
            window.Width = 760;
            window.Height = 650;
            window.UpdateLayout();
            FloatingControlChecks.Render((FrameworkElement?)window.Content, "script-center-library");
            window.Width = 520;
            window.Height = 440;
            window.UpdateLayout();
            FloatingControlChecks.Render((FrameworkElement?)window.Content, "script-center-minimum");
            return true;
        }
        finally
        {
            // Reloading from disk when the file still exists leaves the window with no unsaved
            // edits before it is closed.
            engine.Stop();
            if (File.Exists(path))
            {
                window.LoadScript(path);
            }
            window.Close();
            // The recursive delete removes the folder together with any files still in it.
            Directory.Delete(folder, true);
        }
    }

    /// <summary>
    /// Checks ScriptCatalog and ScriptLibrary rules against a fresh AppStore, returning false at
    /// the first mismatch. The default listing orders alpha before Zulu although ordinal order
    /// would put "Z" first, and the two remembered names pointing at one file still yield just two
    /// entries.
    /// </summary>
    private static bool CheckCatalog(string folder)
    {
        string zulu = Path.Combine(folder, "Zulu.cmd");
        string alpha = Path.Combine(folder, "alpha.cmd");
        File.WriteAllText(zulu, "echo zulu");
        File.WriteAllText(alpha, "echo alpha");
        var store = new AppStore
        {
            ScriptFiles = [zulu, alpha],
            LastScriptPaths = new Dictionary<string, string>
            {
                ["one"] = zulu,
                ["two"] = zulu
            }
        };
        if (!ScriptCatalog.List(store, false).Select(e => e.Path).SequenceEqual([alpha, zulu]) ||
            store.ScriptEntries.Count != 2)
        {
            return false;
        }

        // Added times are January for zulu and February for alpha. Remembering zulu's path in
        // upper case must neither add an entry nor reset its added time, so paths compare
        // case-insensitively.
        ScriptCatalog.EntryFor(store, zulu)!.AddedUtc = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        ScriptCatalog.EntryFor(store, alpha)!.AddedUtc = new DateTime(2026, 2, 1, 0, 0, 0, DateTimeKind.Utc);
        store.RememberScriptFile(zulu.ToUpperInvariant());
        if (store.ScriptEntries.Count != 2 || ScriptCatalog.EntryFor(store, zulu)!.AddedUtc.Month != 1)
        {
            return false;
        }

        // Write times are April for zulu and March for alpha, so newest-added gives alpha,
        // oldest-added zulu, newest-modified zulu and oldest-modified alpha.
        File.SetLastWriteTimeUtc(zulu, new DateTime(2026, 4, 1, 0, 0, 0, DateTimeKind.Utc));
        File.SetLastWriteTimeUtc(alpha, new DateTime(2026, 3, 1, 0, 0, 0, DateTimeKind.Utc));
        (string Sort, string First)[] orders =
        [
            ("AddedNewest", alpha),
            ("AddedOldest", zulu),
            ("ModifiedNewest", zulu),
            ("ModifiedOldest", alpha)
        ];
        foreach ((string sort, string expected) in orders)
        {
            store.ScriptSort = sort;
            if (!ScriptCatalog.SamePath(ScriptCatalog.List(store, false)[0].Path, expected))
            {
                return false;
            }
        }

        // A JSON round trip must keep the chosen sort and the archived flag; an archived script
        // stays on disk but no longer resolves by name.
        ScriptCatalog.SetArchived(store, zulu, true);
        store = JsonSerializer.Deserialize<AppStore>(JsonSerializer.Serialize(store))!;
        if (store.ScriptSort != "ModifiedOldest" ||
            ScriptCatalog.List(store, true).Count != 1 ||
            ScriptLibrary.Resolve(store, "Zulu") is not null || !File.Exists(zulu))
        {
            return false;
        }

        ScriptCatalog.SetArchived(store, zulu, false);
        if (!ScriptCatalog.SamePath(ScriptLibrary.Resolve(store, "Zulu"), zulu))
        {
            return false;
        }

        // A declined confirmation returns false without calling the delete delegate, which here
        // would throw.
        if (ScriptCatalog.Delete(store, zulu, () => false,
                _ => throw new InvalidOperationException("Cancelled deletes must not touch files.")) ||
            !File.Exists(zulu))
        {
            return false;
        }
        try
        {
            // An exception from the delete delegate propagates, and the catalog must still list
            // both scripts with the file intact.
            ScriptCatalog.Delete(store, zulu, () => true, _ => throw new IOException("Simulated locked file."));
            return false;
        }
        catch (IOException)
        {
        }
        if (ScriptCatalog.List(store, false).Count != 2 || !File.Exists(zulu))
        {
            return false;
        }

        ScriptCatalog.SetArchived(store, zulu, true);
        // A confirmed delete removes the file, both remembered names pointing at it, its archived
        // mark and its ScriptFiles entry.
        if (!ScriptCatalog.Delete(store, zulu, () => true, File.Delete) ||
            File.Exists(zulu) ||
            store.LastScriptPaths.Count != 0 ||
            ScriptCatalog.IsArchived(store, zulu) ||
            store.ScriptFiles.Count != 1)
        {
            return false;
        }

        // Restoring an archived script whose file is gone throws FileNotFoundException and leaves
        // it archived.
        ScriptCatalog.SetArchived(store, alpha, true);
        File.Delete(alpha);
        try
        {
            ScriptCatalog.SetArchived(store, alpha, false);
            return false;
        }
        catch (FileNotFoundException)
        {
        }
        if (ScriptCatalog.List(store, false).Count != 0 || ScriptCatalog.List(store, true).Count != 1)
        {
            return false;
        }

        // Deleting a script whose file is already missing succeeds without calling the delete
        // delegate and empties the catalog.
        return ScriptCatalog.Delete(store, alpha, () => true,
                   _ => throw new InvalidOperationException("Missing files must not be recycled.")) &&
               store.ScriptEntries.Count == 0;
    }

    /// <summary>
    /// Passed as a prompt that must never run; it throws instead of returning.
    /// </summary>
    internal static bool FailOnPrompt()
    {
        throw new InvalidOperationException("Clean scripts must not prompt.");
    }
}
