/*
 * Code-behind for a WPF window that edits, saves, runs and manages a library of wizard scripts
 * tied to one world. The constructor wires theme, engine-status and store-change events, reopens
 * the world's last script, and fills the library list through RefreshLibrary. _changingLibrary is
 * raised whenever code itself changes a list or combo selection, so the selection handlers ignore
 * those changes. Dirty state is Editor.Text compared with _savedText, and the user actions that
 * replace the editor's text ask through ConfirmChanges first. Opening or saving ends in
 * RememberPath, which persists the store, raises ScriptsChanged and rebuilds the library.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Legend.Native.Models;
using Legend.Native.Services;
using Microsoft.VisualBasic.FileIO;
using Microsoft.Win32;

namespace Legend.Native;

public partial class ScriptWindow : Window
{
    /// <summary>
    /// A library entry. Name and Details call File.Exists on every read, so a file removed outside
    /// the program shows as missing the next time the entry is rendered; ToString returns Name for
    /// controls that display the item as text.
    /// </summary>
    public sealed record SavedScript(string Path, DateTime AddedUtc)
    {
        public string Name
            => System.IO.Path.GetFileNameWithoutExtension(Path) + (File.Exists(Path) ? "" : " (file missing)");
        public string Details
            => $"{Path}\nAdded: {AddedUtc.ToLocalTime():g}\nModified: {(File.Exists(Path) ? ScriptCatalog.ModifiedUtc(Path).ToLocalTime().ToString("g") : "File missing")}";
        public override string ToString() => Name;
    }

    private readonly WizardScriptEngine _engine;
    private readonly AppStore _store;
    private readonly string _worldKey;
    /// <summary>
    /// Null means the editor text is not tied to any file, as after ClearEditor.
    /// </summary>
    private string? _path;
    /// <summary>
    /// Text as last loaded or saved; HasUnsavedChanges compares the editor against it.
    /// </summary>
    private string _savedText = "";
    /// <summary>
    /// Raised while code sets SavedScripts or SortScripts selections, so their Changed handlers
    /// return instead of treating the change as a user choice.
    /// </summary>
    private bool _changingLibrary;
    /// <summary>
    /// Set by ApproveOwnerClose so the Closing handler does not prompt a second time.
    /// </summary>
    private bool _ownerClosingApproved;
    /// <summary>
    /// Stays false until the constructor has applied the stored sort, so SortScripts_Changed cannot
    /// save during initialization.
    /// </summary>
    private bool _libraryReady;
    private bool _archiveView;
    private bool ArchiveView => _archiveView;

    /// <summary>
    /// Plain text comparison: typing a character and deleting it again makes this false once more.
    /// </summary>
    internal bool HasUnsavedChanges => Editor.Text != _savedText;

    public ScriptWindow(WizardScriptEngine engine, AppStore store, Guid worldId)
    {
        InitializeComponent();
        _engine = engine;
        _store = store;
        _worldKey = worldId.ToString();
        // Baselines on whatever text the XAML gave the editor, so a fresh window does not count as
        // unsaved.
        _savedText = Editor.Text;
        ApplyAppearance();
        SizeChanged += (_, _) => UpdateFooterHeight();
        ThemeService.AppearanceChanged += ApplyAppearance;
        _engine.StatusChanged += OnStatus;
        Editor.TextChanged += (_, _) => UpdateTitle();
        // Closing is cancelled when the user picks Cancel or when Yes leads to a failed save.
        Closing += (_, e) =>
        {
            if (!_ownerClosingApproved && !ConfirmChanges()) e.Cancel = true;
        };
        // Detaches from the static ThemeService event and from the engine and store, so a closed
        // window no longer receives their updates.
        Closed += (_, _) =>
        {
            _engine.StatusChanged -= OnStatus;
            ThemeService.AppearanceChanged -= ApplyAppearance;
            _store.ScriptsChanged -= RefreshLibrary;
        };
        // Shows the engine's current status at once, which also sets the Pause, Resume, Stop and
        // library buttons.
        OnStatus(_engine.Status);
        // Reopens this world's last script only when the file still exists and is not archived; a
        // read failure becomes a status message instead of stopping the window.
        if (_store.LastScriptPaths.TryGetValue(_worldKey, out var previous)
            && File.Exists(previous)
            && !ScriptCatalog.IsArchived(_store, previous))
        {
            try { LoadScript(previous); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                OnStatus("Could not reopen the last script: " + ex.Message);
            }
        }
        // Selects the stored sort under the guard; when no item's Tag matches the stored value,
        // the first item is used.
        _changingLibrary = true;
        SortScripts.SelectedItem = SortScripts.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(item => (string?)item.Tag == _store.ScriptSort)
            ?? SortScripts.Items[0];
        _changingLibrary = false;
        _libraryReady = true;
        // Subscribes only after setup, then fills the list once directly.
        _store.ScriptsChanged += RefreshLibrary;
        RefreshLibrary();
    }

    /// <summary>
    /// Keeps the selection on the open script, or failing that on the previously selected entry,
    /// matched with SamePath; when neither is in the rebuilt list the selection ends up empty. The
    /// guard is cleared in finally so an exception cannot leave the handlers disabled.
    /// </summary>
    private void RefreshLibrary()
    {
        _changingLibrary = true;
        try
        {
            var selected = _path
                ?? (SavedScripts.SelectedItem as SavedScript)?.Path;
            SavedScripts.ItemsSource = ScriptCatalog.List(_store, ArchiveView)
                .Select(item => new SavedScript(item.Path, item.AddedUtc)).ToList();
            SavedScripts.SelectedItem = SavedScripts.Items.OfType<SavedScript>()
                .FirstOrDefault(item => ScriptCatalog.SamePath(item.Path, selected));
            LibraryHelp.Text = ArchiveView
                ? "Archive — restore a script to edit or run it. Original files stay in place."
                : "Saved scripts — use Open to add a file.";
            ArchiveButton.Visibility = ArchiveView ? Visibility.Collapsed : Visibility.Visible;
            RestoreButton.Visibility = ArchiveView ? Visibility.Visible : Visibility.Collapsed;
            // Re-applies the store's ScriptSort to the combo on each refresh so the combo follows
            // the stored value.
            SortScripts.SelectedItem = SortScripts.Items.OfType<ComboBoxItem>()
                .FirstOrDefault(item => (string?)item.Tag == _store.ScriptSort)
                ?? SortScripts.Items[0];
            UpdateLibraryControls();
            UpdateTitle();
        }
        finally { _changingLibrary = false; }
    }

    private void SavedScript_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_changingLibrary) return;
        UpdateLibraryControls();
        // Reselecting the script already open does nothing.
        if (SavedScripts.SelectedItem is not SavedScript item || ScriptCatalog.SamePath(item.Path, _path)) return;
        // On Cancel, or a failed save, the refresh moves the selection back to the open script.
        if (!ConfirmChanges()) { RefreshLibrary(); return; }
        // Archive view loads a read-only preview without RememberPath; a preview that cannot be
        // read clears the editor. In normal view TryOpen loads the script and refuses archived
        // ones.
        if (ArchiveView)
        {
            try { LoadScript(item.Path); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                ClearEditor();
                OnStatus("Cannot preview this archived script: " + ex.Message);
            }
        }
        else TryOpen(item.Path);
    }

    /// <summary>
    /// Library buttons need a selection and an idle engine; Restore also needs the file to exist.
    /// If an archived file is open in normal view, Save and Run are disabled but Save As stays
    /// enabled, so the text can be saved under a new name.
    /// </summary>
    private void UpdateLibraryControls()
    {
        var selected = SavedScripts.SelectedItem as SavedScript;
        ArchiveButton.IsEnabled = selected is not null && !_engine.IsRunning;
        RestoreButton.IsEnabled = selected is not null && File.Exists(selected.Path) && !_engine.IsRunning;
        DeleteButton.IsEnabled = selected is not null && !_engine.IsRunning;
        var archived = ArchiveView || (_path is not null && ScriptCatalog.IsArchived(_store, _path));
        Editor.IsReadOnly = ArchiveView;
        SaveButton.IsEnabled = !archived;
        SaveAsButton.IsEnabled = !ArchiveView;
        RunButton.IsEnabled = !archived;
    }

    private void ClearEditor()
    {
        _path = null;
        // Resetting _savedText to empty keeps the cleared editor from counting as unsaved.
        _savedText = "";
        Editor.Text = "";
        UpdateTitle();
        UpdateLibraryControls();
    }

    private void SortScripts_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_libraryReady || _changingLibrary || SortScripts.SelectedItem is not ComboBoxItem item) return;
        var previous = _store.ScriptSort;
        _store.ScriptSort = (string?)item.Tag;
        // NotifyScriptsChanged also reaches this window's RefreshLibrary through its subscription,
        // so the list is rebuilt more than once.
        try { _store.Save(); _store.NotifyScriptsChanged(); RefreshLibrary(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // On a failed save the in-memory sort and the combo are both put back under the guard,
            // so the combo and the store agree.
            _store.ScriptSort = previous;
            _changingLibrary = true;
            SortScripts.SelectedItem = SortScripts.Items.OfType<ComboBoxItem>()
                .FirstOrDefault(candidate => (string?)candidate.Tag == previous)
                ?? SortScripts.Items[0];
            _changingLibrary = false;
            MessageBox.Show(this, "Could not save the sort order. " + ex.Message, "Sort scripts");
        }
    }

    private void ShowArchive_Click(object sender, RoutedEventArgs e)
    {
        // If the user cancels, the checkbox is reset to match the mode that stays in effect.
        if (!ConfirmChanges()) { ShowArchive.IsChecked = ArchiveView; return; }
        _archiveView = ShowArchive.IsChecked == true;
        ClearEditor();
        RefreshLibrary();
        // Setting the index with the guard off fires SavedScript_Changed; the editor has just been
        // cleared, so no prompt appears and the first archived script opens as a preview.
        if (ArchiveView && SavedScripts.Items.Count > 0) SavedScripts.SelectedIndex = 0;
        if (!_engine.IsRunning) OnStatus(ArchiveView ? "Archive — select a script, then choose Restore." : "Ready");
    }

    private void Archive_Click(object sender, RoutedEventArgs e)
    {
        if (_engine.IsRunning || SavedScripts.SelectedItem is not SavedScript item || !ConfirmChanges()) return;
        try
        {
            // Only the library flag changes; the file stays in place. If the archived script was
            // open, the editor is cleared.
            ScriptCatalog.SetArchived(_store, item.Path, true);
            if (ScriptCatalog.SamePath(_path, item.Path)) ClearEditor();
            RefreshLibrary();
            OnStatus($"Archived {item.Name}. Use Show archive to restore it.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, "Could not archive this script. " + ex.Message, "Archive script");
        }
    }

    private void Restore_Click(object sender, RoutedEventArgs e)
    {
        if (_engine.IsRunning || SavedScripts.SelectedItem is not SavedScript item || !ConfirmChanges()) return;
        try
        {
            // Restoring also leaves archive view and opens the script; RememberPath then rebuilds
            // the list. On failure the list is refreshed to show the actual state.
            ScriptCatalog.SetArchived(_store, item.Path, false);
            _archiveView = false;
            ShowArchive.IsChecked = false;
            LoadScript(item.Path);
            RememberPath();
            OnStatus($"Restored {item.Name}.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, "Could not restore this script. " + ex.Message, "Restore script");
            RefreshLibrary();
        }
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (_engine.IsRunning || SavedScripts.SelectedItem is not SavedScript script || !ConfirmChanges()) return;
        try
        {
            // Delete receives a confirmation callback whose default button is No, and a deleter
            // that sends the file to the Recycle Bin. UICancelOption.ThrowException turns a
            // cancelled deletion into OperationCanceledException, which the catch handles. When
            // Delete returns false nothing else changes.
            var deleted = ScriptCatalog.Delete(_store, script.Path, () => MessageBox.Show(this,
                $"Delete the script \"{script.Name}\"?\n\n{script.Path}\n\nThis deletes the original file, not just its library entry. It will go to the Windows Recycle Bin if the drive supports it.\nTo keep the file, choose No and use Archive instead.",
                "Delete script", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes,
                path => FileSystem.DeleteFile(
                    path,
                    UIOption.OnlyErrorDialogs,
                    RecycleOption.SendToRecycleBin,
                    UICancelOption.ThrowException));
            if (!deleted) return;
            if (ScriptCatalog.SamePath(_path, script.Path)) ClearEditor();
            RefreshLibrary();
            OnStatus($"Deleted {script.Name}.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OperationCanceledException)
        {
            // The editor is cleared only if the file is really gone, so the text of a script that
            // survived stays open.
            if (ScriptCatalog.SamePath(_path, script.Path) && !File.Exists(script.Path)) ClearEditor();
            RefreshLibrary();
            MessageBox.Show(this, "Could not finish deleting this script. Check the original folder and Recycle Bin.\n\n" + ex.Message,
                "Delete script");
        }
    }

    private void UpdateTitle()
    {
        // For example "Legend — Script Center — a.cmd — unsaved changes", with " — archived"
        // placed before the unsaved suffix when it applies.
        Title = "Legend — Script Center"
            + (_path is null ? "" : $" — {Path.GetFileName(_path)}")
            + (_path is not null && ScriptCatalog.IsArchived(_store, _path) ? " — archived" : "")
            + (HasUnsavedChanges ? " — unsaved changes" : "");
    }

    private void ApplyAppearance()
    {
        var settings = ThemeService.CurrentSettings;
        Editor.FontFamily = ThemeService.ResolveTerminalFont(settings.TerminalFont);
        Editor.FontWeight = ThemeService.ResolveFontWeight(settings.TerminalFontWeight);
        // Font size is held to 12–22. Padding is 60% of the terminal padding within 8–18: 20 gives
        // 12, and 40 gives 24, which is clamped to 18.
        Editor.FontSize = Math.Clamp(settings.FontSize, 12, 22);
        Editor.Padding = new Thickness(Math.Clamp(settings.TerminalPadding * 0.6, 8, 18));
        UpdateFooterHeight();
    }

    private void UpdateFooterHeight()
    {
        // ActualHeight is 0 before the first layout pass, so the requested Height is used instead.
        // A 600 height gives 120 and 72; a 300 height gives the 72 and 48 minimums.
        var height = ActualHeight > 0 ? ActualHeight : Height;
        LibraryControls.MaxHeight = Math.Max(72, height * 0.20);
        ScriptFooter.MaxHeight = Math.Max(48, height * 0.12);
    }

    private void OnStatus(string value)
    {
        // Invoke runs the update on the window's UI thread whichever thread raised StatusChanged.
        // Colour is picked from the text: exact "Completed" or "Saved" is Success, any text
        // containing "error" in any case is Danger, and unmatched text is Info.
        Dispatcher.Invoke(() =>
        {
            StatusText.Text = value;
            StatusText.SetResourceReference(TextBlock.ForegroundProperty,
                value is "Completed" or "Saved" ? "Success" :
                value.Contains("error", StringComparison.OrdinalIgnoreCase) ? "Danger" :
                value == "Paused" ? "Gold" :
                value == "Stopped" ? "Muted" :
                "Info");
            PauseButton.IsEnabled = _engine.IsRunning && !_engine.IsPaused;
            ResumeButton.IsEnabled = _engine.IsRunning && _engine.IsPaused;
            StopButton.IsEnabled = _engine.IsRunning;
            // Refreshing library controls here disables Archive, Restore and Delete while a script
            // runs and enables them again when it stops.
            UpdateLibraryControls();
        });
    }

    /// <summary>
    /// A clean editor passes without asking. Yes returns the result of save, No discards the edits,
    /// and Cancel or closing the box returns false.
    /// </summary>
    internal static bool CanLeaveEditedScript(bool dirty, Func<MessageBoxResult> ask, Func<bool> save) => !dirty || (ask() switch
    {
        MessageBoxResult.Yes => save(),
        MessageBoxResult.No => true,
        _ => false,
    });

    private bool ConfirmChanges() => CanLeaveEditedScript(HasUnsavedChanges, () => MessageBox.Show(this,
        "Save your script changes before continuing?\n\nYes saves them. No discards the edits. Cancel keeps this script open.",
        "Unsaved script changes", MessageBoxButton.YesNoCancel, MessageBoxImage.Question),
        () => SaveScript(false));

    /// <summary>
    /// Stores the answer so the Closing handler skips its prompt, and returns it to the caller.
    /// </summary>
    internal bool ApproveOwnerClose() => _ownerClosingApproved = ConfirmChanges();

    internal void LoadScript(string path)
    {
        // Reading first means a failed read leaves the path, baseline and editor unchanged.
        // Archive state and remembered paths are left to the callers.
        var text = File.ReadAllText(path);
        _path = path;
        _savedText = text;
        Editor.Text = text;
        UpdateTitle();
    }

    private void TryOpen(string path)
    {
        try
        {
            // An archived path goes through the same message-and-refresh path as a read failure; a
            // successful open leaves archive view.
            if (ScriptCatalog.IsArchived(_store, path))
                throw new IOException("This script is archived. Choose Show archive, then Restore first.");
            _archiveView = false;
            ShowArchive.IsChecked = false;
            LoadScript(path);
            RememberPath();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this,
                "Could not open this script. " + ex.Message, "Open script");
            RefreshLibrary();
        }
    }

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        if (!ConfirmChanges())
        {
            return;
        }

        var dialog = new OpenFileDialog
        {
            Filter = "Wizard scripts|*.cmd;*.wiz;*.txt|All files|*.*",
        };
        if (dialog.ShowDialog(this) == true)
            TryOpen(dialog.FileName);
    }

    internal void SaveToPath(string path)
    {
        if (ScriptCatalog.IsArchived(_store, path))
            throw new IOException("Restore this archived script before saving over it, or choose a different file name.");
        // The text is written to a uniquely named file beside the target and then moved over it. A
        // failed write therefore leaves the target untouched, and finally removes a leftover
        // temporary file. Path, baseline and title change only after the move succeeds; exceptions
        // go to the caller.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporary, Editor.Text);
            File.Move(temporary, path, true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
        _path = path;
        _savedText = Editor.Text;
        UpdateTitle();
        RememberPath();
    }

    private bool SaveScript(bool saveAs)
    {
        // Returns false in archive view, so an unsaved-changes prompt answered Yes does not
        // continue.
        if (ArchiveView) return false;
        var path = _path;
        // Save As, or a script with no file yet, asks for a name; closing the dialog returns
        // false, so any pending open, switch or close is stopped.
        if (saveAs || path is null)
        {
            var dialog = new SaveFileDialog
            {
                FileName = path is null ? "script.cmd" : Path.GetFileName(path),
                Filter = "Wizard script|*.cmd|Text file|*.txt|All files|*.*",
                OverwritePrompt = true,
            };
            if (dialog.ShowDialog(this) != true) return false;
            path = dialog.FileName;
        }
        try
        {
            SaveToPath(path!);
            // The status is set only while the engine is idle, so a running script's status is not
            // overwritten.
            if (!_engine.IsRunning) OnStatus("Saved");
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The editor still holds everything the user wrote. The message
            // explains why Save did nothing, and returning false prevents
            // ConfirmChanges/Open/Closing from silently discarding it.
            MessageBox.Show(this,
                "Could not save this script. Your edits are still here.\n\n" + ex.Message,
                "Save script");
            return false;
        }
    }

    private void Save_Click(object sender, RoutedEventArgs e) => SaveScript(false);
    private void SaveAs_Click(object sender, RoutedEventArgs e) => SaveScript(true);

    private async void Run_Click(object sender, RoutedEventArgs e)
    {
        // Uses the same RunButton gate as Ctrl+R, so archived scripts and archive view cannot run.
        if (RunButton.IsEnabled)
            await _engine.RunAsync(Editor.Text, ArgumentsBox.Text);
    }

    private void Pause_Click(object sender, RoutedEventArgs e) => _engine.Pause();
    private void Resume_Click(object sender, RoutedEventArgs e) => _engine.Resume();
    private void Stop_Click(object sender, RoutedEventArgs e) => _engine.Stop();

    /// <summary>
    /// Records the path as this world's last script and as a library entry, then persists the
    /// store. Exceptions from Save reach the caller's catch.
    /// </summary>
    private void RememberPath()
    {
        if (_path is null) return;
        _store.LastScriptPaths[_worldKey] = _path;
        _store.RememberScriptFile(_path);
        _store.Save();
        _store.NotifyScriptsChanged();
        RefreshLibrary();
    }

    private async void Window_KeyDown(object sender, KeyEventArgs e)
    {
        // Ctrl+O opens a file, Ctrl+S saves, Ctrl+Shift+S saves under a new name, Ctrl+R runs
        // behind the RunButton gate, and Ctrl+Period stops the engine.
        if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) return;
        if (e.Key == Key.O)
        { e.Handled = true; Open_Click(sender, e); }
        else if (e.Key == Key.S)
        { e.Handled = true; SaveScript(Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)); }
        else if (e.Key == Key.R)
        { e.Handled = true; if (RunButton.IsEnabled) await _engine.RunAsync(Editor.Text, ArgumentsBox.Text); }
        else if (e.Key == Key.OemPeriod)
        { e.Handled = true; _engine.Stop(); }
    }
}
