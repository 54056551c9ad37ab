/*
 * Dialog that edits the command text bound to each key and modifier combination for one world,
 * holding unsaved edits as drafts keyed by key id. On open it reads the stored bindings: values it
 * can read become drafts, and values it cannot read are marked unreadable. The group, modifier and
 * key selectors drive RefreshKeys, which rebuilds the key list with status labels, and
 * LoadSelected, which shows the selected key's draft. The _ready flag makes handlers ignore
 * changes the code itself makes. Save validates and protects only edited keys and merges them into
 * a copy of the world's stored map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Legend.Native.Models;
using Legend.Native.Services;

namespace Legend.Native;

public partial class FunctionKeysWindow
{
    private readonly AppStore _store;
    private readonly string _worldId;
    private readonly Dictionary<string, string> _drafts = new();
    /// <summary>
    /// Keys the user edited or cleared; only these are written on save, so untouched bindings stay
    /// exactly as stored.
    /// </summary>
    private readonly HashSet<string> _changed = new();
    /// <summary>
    /// Keys whose stored value exists but could not be read; they show as "Unavailable" until
    /// edited or cleared.
    /// </summary>
    private readonly HashSet<string> _unreadable = new();
    private string _selected = "F1";
    /// <summary>
    /// While false, the selection and text handlers return at once, so changes made by code are not
    /// treated as user edits.
    /// </summary>
    private bool _ready;

    public FunctionKeysWindow(AppStore store, ConnectionProfile profile)
    {
        InitializeComponent();
        _store = store;
        _worldId = profile.Id.ToString();
        WorldText.Text = "Choose a key and what it should do in " + profile.Name + ". Each modifier has its own assignment.";
        CommandsBox.FontFamily = ThemeService.ResolveTerminalFont(store.Settings.TerminalFont);

        // Existing settings remain readable, but no recognized command is rewritten by merely opening/saving this dialog.
        foreach (var (key, value) in MacroKeys.ReadBindings(store, profile.Id))
            if (value.Length > 0)
                if (FunctionKeyCommands.TryRead(value, out var commands)) _drafts[key] = MacroKeys.IsLegacy(store, profile.Id, key) ? MacroKeys.LegacyText(commands) : commands;
                else _unreadable.Add(key);

        // Selections here are made before _ready is true, so the handlers skip them and the list
        // is built explicitly below.
        GroupBox.ItemsSource = MacroKeys.Groups;
        ModifierBox.ItemsSource = MacroKeys.Modifiers;
        GroupBox.SelectedIndex = 0;
        ModifierBox.SelectedIndex = 0;
        _ready = true;
        RefreshKeys();
        LoadSelected();
    }

    /// <summary>
    /// Groups 2 and 3 fix the modifier to Alt and Ctrl; other groups use the modifier box.
    /// </summary>
    private string Modifier => GroupBox.SelectedIndex switch { 2 => "Alt", 3 => "Ctrl", _ => (string)ModifierBox.SelectedItem! };

    private void RefreshKeys()
    {
        // Rebuilding the list raises Key_Changed; turning _ready off keeps that from reloading the
        // editor, and the caller's own state is restored afterwards.
        var previouslyReady = _ready;
        _ready = false;
        // The named groups take the ordinary modifiers away, so each key has exactly one available shortcut.
        var keys = MacroKeys.KeysFor(GroupBox.SelectedIndex).Select(key => MacroKeys.Id(key, Modifier))
            .Select(id => new KeyChoice(
                id,
                _unreadable.Contains(id) ? "Unavailable" : string.IsNullOrWhiteSpace(_drafts.GetValueOrDefault(id)) ? (MacroKeys.DefaultAction(id) is { } a ? "Default: " + a : "Not assigned") : "Assigned"))
            .ToList();
        KeysList.ItemsSource = keys;
        // Falls back to the first key when the current id is not in the rebuilt list, so keys[0]
        // needs at least one key.
        KeysList.SelectedItem = keys.FirstOrDefault(k => k.Id == _selected) ?? keys[0];
        _selected = ((KeyChoice)KeysList.SelectedItem).Id;
        _ready = previouslyReady;
    }

    private void LoadSelected()
    {
        // Setting the text raises Commands_Changed; with _ready off, loading a draft is not
        // recorded as an edit.
        _ready = false;
        KeyHeading.Content = MacroKeys.Label(_selected);
        CommandsBox.Text = _drafts.GetValueOrDefault(_selected, "");
        _ready = true;
        DefaultActionText.Text = MacroKeys.DefaultAction(_selected) is { } action ? "Default: " + action + ". Enter commands below to replace it, or clear the assignment to restore this default." : "";
        DefaultActionText.Visibility = DefaultActionText.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        StatusText.Text = _unreadable.Contains(_selected) ? "These saved commands cannot be opened with this Windows account. Re-enter them, or leave this key unchanged." : "";
    }

    private void Group_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_ready) return;
        _ready = false;
        ModifierBox.IsEnabled = GroupBox.SelectedIndex < 2;
        // Group 2 selects modifier index 1 and group 3 index 3, with the box disabled; the
        // resulting Modifier_Changed is ignored.
        ModifierBox.SelectedIndex = GroupBox.SelectedIndex switch { 2 => 1, 3 => 3, _ => 0 };
        _ready = true;
        RefreshKeys();
        LoadSelected();
    }

    private void Modifier_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_ready) return;
        // Keeps the bare key and reapplies the new modifier, e.g. "Shift+F5" gives "F5".
        var bare = _selected.Split('+').Last();
        _selected = MacroKeys.Id(bare, Modifier);
        RefreshKeys();
        LoadSelected();
    }

    private void Key_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_ready || KeysList.SelectedItem is not KeyChoice key) return;
        _selected = key.Id;
        LoadSelected();
    }

    private void Commands_Changed(object sender, TextChangedEventArgs e)
    {
        if (!_ready) return;
        // Any edit makes the key writable again and clears the unreadable warning; RefreshKeys
        // updates its status label.
        _drafts[_selected] = CommandsBox.Text;
        _changed.Add(_selected);
        _unreadable.Remove(_selected);
        StatusText.Text = "";
        RefreshKeys();
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        CommandsBox.Clear();
        // Recorded directly, so the clear counts as a change even if the text-changed handler
        // ignored it.
        _drafts[_selected] = "";
        _changed.Add(_selected);
        _unreadable.Remove(_selected);
        StatusText.Text = "";
        RefreshKeys();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (_changed.Count == 0) { Close(); return; }
        _store.MacroKeysProtected.TryGetValue(_worldId, out var previous);
        try
        {
            // Edits go into a copy, so an invalid token or failed save leaves the stored map
            // untouched.
            var next = previous == null ? new Dictionary<string, string>() : new Dictionary<string, string>(previous);
            foreach (var key in _changed)
            {
                var value = _drafts[key];
                try { MacroTemplate.Parse(value); } // save nothing for a world until every token is valid
                catch (Exception ex) { StatusText.Text = MacroKeys.Label(key) + ": " + ex.Message; return; }
                // Blank text is stored as an empty string instead of being protected.
                next[key] = string.IsNullOrWhiteSpace(value) ? "" : FunctionKeyCommands.Protect(value);
            }
            _store.MacroKeysProtected[_worldId] = next;
            _store.Save();
            Close();
        }
        catch
        {
            // Never leave an assignment in memory that could not be protected and stored.
            if (previous == null) _store.MacroKeysProtected.Remove(_worldId);
            else _store.MacroKeysProtected[_worldId] = previous;
            // Reached when protecting or saving throws; the stored map is put back to what it was
            // before the save.
            StatusText.Text = "Windows could not securely save these assignments. Your previous assignments were kept. Please try again.";
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();

    public sealed record KeyChoice(string Id, string Status)
    {
        /// <summary>
        /// Display label for the key id.
        /// </summary>
        public string Name => MacroKeys.Label(Id);
    }
}
