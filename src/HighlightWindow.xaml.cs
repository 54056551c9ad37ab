using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Legend.Native.Models;
using Legend.Native.Services;
using Microsoft.Win32;

namespace Legend.Native;

public partial class HighlightWindow : Window
{
    /// <summary>
    /// Only this rule's default colors are read: they fill a new highlight's fields and are the
    /// picker's fallback when the box holds no valid color.
    /// </summary>
    private static readonly HighlightRule Defaults = new();
    private readonly AppStore _store;
    private readonly HighlightSoundPlayer _player = new();

    public HighlightWindow(AppStore store, string? selectedText = null)
    {
        InitializeComponent();
        _store = store;
        HighlightPreview.FontFamily = ThemeService.ResolveTerminalFont(store.Settings.TerminalFont);
        // The "None" entry has an empty file, so SelectSound("") and rules without a sound both
        // select it.
        SoundBox.Items.Add(new HighlightSounds.Choice("None", ""));
        foreach (var choice in HighlightSounds.Presets) SoundBox.Items.Add(choice);
        _player.Failed += message => SoundStatus.Text = message;
        Closed += (_, _) => _player.Dispose();
        Rules.SelectionChanged += (_, _) => LoadSelected();
        Refresh();
        ClearEditor();
        MatchBox.Text = selectedText ?? "";
    }

    /// <summary>Chooses a bundled sound or a file on this PC; nothing is saved until Add.</summary>
    internal void SelectSound(string file)
    {
        // Matches on the exact file string; an unlisted file is appended with its file name as the
        // label, so choosing the same path again reuses that entry.
        var choice = SoundBox.Items.Cast<HighlightSounds.Choice>().FirstOrDefault(item => item.File == file);
        if (choice == null) SoundBox.Items.Add(choice = new(Path.GetFileName(file), file));
        SoundBox.SelectedItem = choice;
    }

    private void Refresh()
    {
        Rules.ItemsSource = null;
        // The list is a copy, so adding or removing store rules shows only after another Refresh.
        // Its items are the store's own rule objects.
        Rules.ItemsSource = _store.Highlights.ToList();
    }

    private void LoadSelected()
    {
        if (Rules.SelectedItem is not HighlightRule rule) return;
        HighlightEditorHeading.Text = "EDIT HIGHLIGHT";
        AddHighlightButton.Content = "Save highlight";
        MatchBox.Text = rule.Text;
        CaseSensitiveBox.IsChecked = rule.CaseSensitive;
        WholeLineBox.IsChecked = rule.HighlightWholeLine;
        ForegroundBox.Text = rule.Foreground;
        BackgroundBox.Text = rule.Background;
        SelectSound(rule.SoundFile);
    }

    private void ClearEditor()
    {
        // Clearing the selection raises SelectionChanged, but LoadSelected returns early on null,
        // so the values set below stay.
        Rules.SelectedItem = null;
        HighlightEditorHeading.Text = "NEW HIGHLIGHT";
        AddHighlightButton.Content = "Add highlight";
        MatchBox.Clear();
        CaseSensitiveBox.IsChecked = false;
        WholeLineBox.IsChecked = false;
        ForegroundBox.Text = Defaults.Foreground;
        BackgroundBox.Text = Defaults.Background;
        SelectSound("");
    }

    private void Preview_Changed(object sender, TextChangedEventArgs e)
    {
        // Empty match text would leave the preview blank, so placeholder text is shown instead.
        HighlightPreview.Text = MatchBox.Text.Length > 0 ? MatchBox.Text : "Sample text";
        // Invalid color text leaves the last valid brush in place rather than clearing it.
        if (ThemeService.TryColor(ForegroundBox.Text.Trim(), out var foreground)) HighlightPreview.Foreground = new SolidColorBrush(foreground);
        if (ThemeService.TryColor(BackgroundBox.Text.Trim(), out var background)) HighlightPreview.Background = new SolidColorBrush(background);
    }

    private void Picker_Click(object sender, RoutedEventArgs e)
    {
        var foreground = sender == ForegroundPickerButton;
        var box = foreground ? ForegroundBox : BackgroundBox;
        if (!ThemeService.TryColor(box.Text.Trim(), out var color))
            ThemeService.TryColor(foreground ? Defaults.Foreground : Defaults.Background, out color);
        var picker = new ColorPickerWindow(color, foreground ? "Text color" : "Background color") { Owner = this };
        if (picker.ShowDialog() == true) box.Text = ColorPickerWindow.FormatColor(picker.SelectedColor);
    }

    private void Sound_Changed(object sender, SelectionChangedEventArgs e)
    {
        var file = (SoundBox.SelectedItem as HighlightSounds.Choice)?.File ?? "";
        PreviewSoundButton.IsEnabled = file.Length > 0;
        // A missing file shows the warning whether Resolve gives null or a path that does not
        // exist; "None" clears the message.
        SoundStatus.Text = file.Length > 0 && (HighlightSounds.Resolve(file) is not { } path || !File.Exists(path))
            ? "Sound file not found. Choose another sound or select the file again." : "";
    }

    private void PreviewSound_Click(object sender, RoutedEventArgs e)
    {
        // Stops whatever is playing before starting the selected file.
        _player.Stop();
        _player.Play((SoundBox.SelectedItem as HighlightSounds.Choice)?.File);
    }

    private void ChooseSound_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Title = "Choose a highlight sound", Filter = "Sound files|*.wav;*.mp3|All files|*.*" };
        if (dialog.ShowDialog(this) == true) SelectSound(dialog.FileName);
    }

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        var text = MatchBox.Text;
        var foreground = ForegroundBox.Text.Trim();
        var background = BackgroundBox.Text.Trim();
        // Each check focuses the first invalid field and saves nothing.
        if (string.IsNullOrWhiteSpace(text)) { MatchBox.Focus(); return; }
        if (!ThemeService.TryColor(foreground, out _)) { ForegroundBox.Focus(); return; }
        if (!ThemeService.TryColor(background, out _)) { BackgroundBox.Focus(); return; }
        // A selected rule is the store's own object and is edited in place; otherwise a new rule
        // is appended before its fields are filled.
        var editing = Rules.SelectedItem as HighlightRule;
        if (editing is null) _store.Highlights.Add(editing = new());
        editing.Text = text;
        editing.CaseSensitive = CaseSensitiveBox.IsChecked == true;
        editing.HighlightWholeLine = WholeLineBox.IsChecked == true;
        editing.Foreground = foreground;
        editing.Background = background;
        editing.SoundFile = (SoundBox.SelectedItem as HighlightSounds.Choice)?.File ?? "";
        _store.Save();
        Refresh();
        ClearEditor();
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (Rules.SelectedItem is HighlightRule rule)
        {
            // Removes by Id, so every rule sharing that Id goes.
            _store.Highlights.RemoveAll(item => item.Id == rule.Id);
            _store.Save();
            Refresh();
            ClearEditor();
        }
    }
}
