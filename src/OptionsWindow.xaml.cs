using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Legend.Native.Models;
using Legend.Native.Services;
using Microsoft.Win32;

namespace Legend.Native;

public partial class OptionsWindow : Window
{
    private readonly AppStore _store;
    // A whole imported settings file; it reaches the store only when the user saves.
    private LegendSettings? _imported;

    public OptionsWindow(AppStore store)
    {
        InitializeComponent();
        _store = store;
        LoadControls(store.Settings);
    }

    public void ImportOptionsText(string json)
    {
        var imported = OptionsFile.Import(json);
        _imported = imported;
        LoadControls(imported);
        StatusText.Text = "";
    }

    public string ExportOptionsText() => OptionsFile.Export(Draft());

    private void LoadControls(LegendSettings settings)
    {
        AutoFocusCommandBox.IsChecked = settings.AutoFocusCommand;
        CursorStyleBox.SelectedItem = CursorStyleBox.Items.Cast<ComboBoxItem>().FirstOrDefault(item => (string)item.Tag == settings.CursorStyle) ?? CursorStyleBox.Items[0];
        ResumeLiveOutputOnCommandBox.IsChecked = settings.ResumeLiveOutputOnCommand;
        EnableTimerCommandBox.IsChecked = settings.EnableTimerCommand;
        SnapControlsBox.IsChecked = settings.SnapControls;
        PbrCommunicatorOnlyBox.IsChecked = settings.PbrCommunicatorOnly;
        WargaleChatInGameBox.IsChecked = settings.WargaleChatInGame;
        ScriptPrefixBox.Text = settings.ScriptPrefix;
        StopScriptsWithEscapeBox.IsChecked = settings.StopScriptsWithEscape;
        RestCommandBox.Text = settings.RestCommand;
        RestIntervalBox.Text = settings.RestIntervalMinutes.ToString();
        DisconnectActionBox.SelectedIndex = settings.CloseWindowOnDisconnect ? 1 : 0;
    }

    private void ApplyControls(LegendSettings settings)
    {
        settings.AutoFocusCommand = AutoFocusCommandBox.IsChecked == true;
        settings.CursorStyle = (CursorStyleBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "flashing";
        settings.ResumeLiveOutputOnCommand = ResumeLiveOutputOnCommandBox.IsChecked == true;
        settings.EnableTimerCommand = EnableTimerCommandBox.IsChecked == true;
        settings.SnapControls = SnapControlsBox.IsChecked == true;
        settings.PbrCommunicatorOnly = PbrCommunicatorOnlyBox.IsChecked == true;
        settings.WargaleChatInGame = WargaleChatInGameBox.IsChecked == true;
        settings.ScriptPrefix = ScriptPrefixBox.Text.Trim();
        settings.StopScriptsWithEscape = StopScriptsWithEscapeBox.IsChecked == true;
        settings.RestCommand = RestCommandBox.Text.Trim();
        // An unreadable number is left for OptionsFile.Validate to reject with its own message.
        settings.RestIntervalMinutes = int.TryParse(RestIntervalBox.Text.Trim(), out var minutes) ? minutes : 0;
        settings.CloseWindowOnDisconnect = DisconnectActionBox.SelectedIndex == 1;
    }

    private LegendSettings Draft()
    {
        var draft = OptionsFile.Copy(_imported ?? _store.Settings);
        ApplyControls(draft);
        return draft;
    }

    private void SpecialHighlight_Click(object sender, RoutedEventArgs e)
    {
        var before = (_store.Settings.SpecialHighlightColor, _store.Settings.SpecialHighlightBold);
        new SpecialHighlightWindow(_store) { Owner = this }.ShowDialog();
        var after = (_store.Settings.SpecialHighlightColor, _store.Settings.SpecialHighlightBold);
        if (_imported is not null && after != before) (_imported.SpecialHighlightColor, _imported.SpecialHighlightBold) = after;
    }

    private void Import_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Title = "Import Legend options", Filter = "Legend options|*.legend-options|JSON file|*.json|All files|*.*" };
        if (dialog.ShowDialog(this) != true) return;
        try { ImportOptionsText(File.ReadAllText(dialog.FileName)); }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Legend could not import these options.\n\n" + ex.Message, "Import options", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        string text;
        try { text = ExportOptionsText(); }
        catch (InvalidDataException ex) { StatusText.Text = ex.Message; return; }
        var dialog = new SaveFileDialog { Title = "Export Legend options", FileName = "legend.legend-options", Filter = "Legend options|*.legend-options", AddExtension = true };
        if (dialog.ShowDialog(this) != true) return;
        try { File.WriteAllText(dialog.FileName, text); }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Legend could not export these options.\n\n" + ex.Message, "Export options", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Only this window's values are checked here; an imported file was checked whole when it was read.
        var options = new LegendSettings();
        ApplyControls(options);
        try { OptionsFile.Validate(options); }
        catch (InvalidDataException ex) { StatusText.Text = ex.Message; return; }
        var draft = Draft();
        foreach (var property in typeof(LegendSettings).GetProperties().Where(property => property.CanWrite))
            property.SetValue(_store.Settings, property.GetValue(draft));
        ThemeService.Apply(_store.Settings);
        _store.Save();
        foreach (var window in Application.Current.Windows.OfType<SessionWindow>()) window.ApplyOptions();
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
}
