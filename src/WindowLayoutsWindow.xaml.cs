using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Legend.Native.Services;

namespace Legend.Native;

public partial class WindowLayoutsWindow : Window
{
    /// <summary>
    /// Layouts are captured from and applied to this session's window; the store only holds them by
    /// name.
    /// </summary>
    private readonly SessionWindow _session;
    private readonly AppStore _store;

    public WindowLayoutsWindow(SessionWindow session, AppStore store)
    {
        InitializeComponent();
        _session = session;
        _store = store;
        Refresh(null);
    }

    private string? Selected => LayoutsList.SelectedItem as string;

    /// <summary>
    /// Rebuilds the list sorted without regard to case and reselects the entry equal to select,
    /// ignoring case. A null or unmatched select leaves nothing selected, which disables Apply and
    /// Delete.
    /// </summary>
    private void Refresh(string? select)
    {
        var names = _store.SavedLayouts.Keys.OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToList();
        LayoutsList.ItemsSource = names;
        LayoutsList.SelectedItem = names.FirstOrDefault(name => name.Equals(select, StringComparison.OrdinalIgnoreCase));
        // The empty-list hint shows only when the store has no saved layouts.
        EmptyLayoutsText.Visibility = names.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        ApplyLayoutButton.IsEnabled = DeleteLayoutButton.IsEnabled = Selected is not null;
    }

    private void Layout_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Copying the selected name into the box makes the next Save overwrite that layout after
        // confirmation.
        if (Selected is { } name) LayoutNameBox.Text = name;
        ApplyLayoutButton.IsEnabled = DeleteLayoutButton.IsEnabled = Selected is not null;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var name = LayoutNameBox.Text.Trim();
        // An all-whitespace name trims to empty and is refused before any prompt or capture.
        if (name.Length == 0) { StatusText.Text = "Enter a name for this layout."; LayoutNameBox.Focus(); return; }
        if (_store.SavedLayouts.ContainsKey(name) && MessageBox.Show(this, $"Replace the saved layout \"{name}\" with this window's arrangement?",
                "Window Layouts", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try
        {
            // Capture and validation happen before the store changes, so an invalid layout leaves
            // the saved layouts as they were.
            var layout = _session.CaptureSavedLayout();
            SessionWindow.ValidateSavedLayout(layout);
            // Removing first means a name that differs only in case replaces the stored key
            // spelling, where the dictionary ignores case.
            _store.SavedLayouts.Remove(name);
            _store.SavedLayouts[name] = layout;
        }
        catch (InvalidDataException ex) { StatusText.Text = ex.Message; return; }
        // The file is written only after a layout was stored; the catch above returns first.
        _store.Save();
        Refresh(name);
        StatusText.Text = $"Saved \"{name}\".";
    }

    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        // The selection can name a layout no longer in the store; then nothing happens.
        if (Selected is not { } name || !_store.SavedLayouts.TryGetValue(name, out var layout)) return;
        try { _session.ApplySavedLayout(layout); }
        catch (InvalidDataException ex) { StatusText.Text = ex.Message; return; }
        // The window closes only when the layout applied; on failure it stays open with the
        // message.
        Close();
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } name || MessageBox.Show(this, $"Delete the saved layout \"{name}\"?", "Window Layouts",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        _store.SavedLayouts.Remove(name);
        _store.Save();
        // Passing null clears the selection, so Apply and Delete are disabled after the entry is
        // gone.
        Refresh(null);
        StatusText.Text = $"Deleted \"{name}\".";
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
