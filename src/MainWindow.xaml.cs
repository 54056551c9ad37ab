/*
 * Runs the connection manager: a list of saved world profiles from an AppStore, an editor form for
 * the selected or new world, and sessions opened from either. The list can be reordered by
 * dragging cards or with Alt+Up/Alt+Down, and both paths end in MoveWorld, which changes the
 * store's list, rebinds it and saves. A press on a card snapshots the editor first, because the
 * click changes the selection and LoadSelected refills the form; starting a drag plays that
 * snapshot back. While _reorderingWorlds is set, selection changes leave the form alone. Window
 * placement and expander state are restored on open and saved back to the store.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Automation;
using Legend.Native.Models;
using Legend.Native.Services;

namespace Legend.Native;

public partial class MainWindow : Window
{
    /// <summary>
    /// Backing store for profiles, settings and layout; every change here is followed by Save.
    /// </summary>
    private readonly AppStore _store;
    /// <summary>
    /// Last non-minimized state, so closing while minimized can still record whether the window was
    /// maximized.
    /// </summary>
    private WindowState _lastManagerState = WindowState.Normal;
    /// <summary>
    /// While true, LoadSelected ignores selection changes, so rebinding or restoring the selection
    /// does not overwrite the editor form.
    /// </summary>
    private bool _reorderingWorlds;
    private Point _worldDragStart;
    /// <summary>
    /// Id of the card pressed with the left button; it becomes a drag only once the mouse moves
    /// past the system drag threshold.
    /// </summary>
    private Guid? _worldDragCandidate;
    /// <summary>
    /// Snapshot of the editor taken at mouse down, run when a drag really starts.
    /// </summary>
    private Action? _restoreWorldEditor;
    private WorldCardDrag? _activeWorldDrag;
    private WorldDropAdorner? _worldDropAdorner;
    /// <summary>
    /// Environment.TickCount64 value of the last auto-scroll, used to scroll at most once every 100
    /// ms during a drag.
    /// </summary>
    private long _lastWorldDragScroll;
    private const string WorldDragFormat = "Legend.SavedWorld.v1";

    /// <summary>
    /// Describes one drag in progress; the random Token ties dropped data to this window's current
    /// drag.
    /// </summary>
    private sealed record WorldCardDrag(Guid Id, string Token);

    /// <summary>
    /// Draws the gold insertion line on the top or bottom edge of the card under the pointer.
    /// </summary>
    private sealed class WorldDropAdorner : Adorner
    {
        private readonly Brush _color;

        public WorldDropAdorner(UIElement element, bool after, Brush color) : base(element)
        {
            _color = color;
            After = after;
        }

        internal bool After { get; }

        protected override void OnRender(DrawingContext dc)
        {
            // The line sits 2 px inside the chosen edge; for a 40 px tall card with After set, y
            // is 38.
            var y = After ? Math.Max(2, AdornedElement.RenderSize.Height - 2) : 2;
            dc.DrawLine(new Pen(_color, 3), new Point(5, y), new Point(Math.Max(5, AdornedElement.RenderSize.Width - 5), y));
            dc.DrawEllipse(_color, null, new Point(5, y), 3, 3);
        }
    }

    public MainWindow() : this(AppStore.Load()) { }

    internal MainWindow(AppStore store)
    {
        _store = store;
        InitializeComponent();
        // Placement is restored here, before the window is shown, so the stored size and position
        // apply from the start.
        InitializeSavedWorlds();
        RpgnGamesExpander.IsExpanded = _store.RpgnGamesExpanded;
        RpgnGamesExpander.Expanded += RpgnGamesExpansionChanged;
        RpgnGamesExpander.Collapsed += RpgnGamesExpansionChanged;
        ConnectionLookBox.SelectionChanged += (_, _) => UpdateWorldAccent();
        ApplyTexture();
        SizeChanged += (_, _) => ApplyCompactLayout();
        ProfilesList.SelectionChanged += (_, _) => LoadSelected();
        ThemeService.AppearanceChanged += ApplyTexture;
        // ThemeService's event is shared, so the handler is removed on Closed to stop it calling
        // into a closed window.
        Closed += (_, _) => ThemeService.AppearanceChanged -= ApplyTexture;
    }

    private void InitializeSavedWorlds()
    {
        StateChanged += (_, _) =>
        {
            if (WindowState != WindowState.Minimized)
                _lastManagerState = WindowState;
        };
        RestoreManagerPlacement();

        ProfilesList.AllowDrop = true;
        ProfilesList.ToolTip = "Drag cards to reorder. Alt+Up or Alt+Down moves the selected world.";
        AutomationProperties.SetHelpText(ProfilesList, "Drag cards above or below another card to reorder. Alt+Up or Alt+Down moves the selected world.");
        ProfilesList.PreviewMouseLeftButtonDown += (_, e) =>
        {
            // ContainerFromElement maps a press on any part of a card to its ListBoxItem; presses
            // on empty space leave no candidate.
            _worldDragCandidate = WorldItem(e.OriginalSource as DependencyObject)?.DataContext is ConnectionProfile profile
                ? profile.Id
                : null;
            // The snapshot must be taken now, before this click's selection change refills the
            // form.
            _restoreWorldEditor = _worldDragCandidate.HasValue ? CaptureWorldEditor() : null;
            _worldDragStart = e.GetPosition(ProfilesList);
        };
        ProfilesList.PreviewMouseLeftButtonUp += (_, _) => ClearWorldDragCandidate();
        ProfilesList.MouseLeave += (_, _) => ClearWorldDragCandidate();
        ProfilesList.PreviewMouseMove += ProfilesList_DragStart;
        ProfilesList.DragOver += ProfilesList_DragOver;
        ProfilesList.DragLeave += (_, _) => ClearWorldDropIndicator();
        ProfilesList.Drop += ProfilesList_Drop;
        ProfilesList.PreviewKeyDown += ProfilesList_MoveKey;
    }

    /// <summary>
    /// Applies the saved layout, falling back to a size centered in the work area when the saved
    /// position lies off the virtual desktop.
    /// </summary>
    private void RestoreManagerPlacement()
    {
        var layout = _store.ConnectionManagerLayout;
        if (layout is null) return;

        var desktop = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
            SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
        var workArea = SystemParameters.WorkArea;
        // Non-finite sizes fall back to 980 by 720; others are clamped between MinWidth/MinHeight
        // and the desktop size.
        var width = double.IsFinite(layout.Width) ? Math.Clamp(layout.Width, MinWidth, Math.Max(MinWidth, desktop.Width)) : 980;
        var height = double.IsFinite(layout.Height) ? Math.Clamp(layout.Height, MinHeight, Math.Max(MinHeight, desktop.Height)) : 720;
        var left = layout.Left;
        var top = layout.Top;
        // The whole width must lie on the desktop, but only the top 60 px vertically, enough to
        // keep the title bar reachable.
        if (!double.IsFinite(left) || !double.IsFinite(top) || left < desktop.Left || left + width > desktop.Right ||
            top < desktop.Top || top + 60 > desktop.Bottom)
        {
            width = Math.Min(width, Math.Max(MinWidth, workArea.Width));
            height = Math.Min(height, Math.Max(MinHeight, workArea.Height));
            // Example: a 1920 by 1040 work area at 0,0 and a 980 by 720 window give left 470 and
            // top 160.
            left = workArea.Left + Math.Max(0, (workArea.Width - width) / 2);
            top = workArea.Top + Math.Max(0, (workArea.Height - height) / 2);
        }
        Width = width; Height = height; Left = left; Top = top;
        WindowStartupLocation = WindowStartupLocation.Manual;
        // Maximizing waits for Loaded, after the normal bounds are set, so restoring the window
        // later returns to those bounds; the handler removes itself so it runs once.
        if (layout.IsMaximized)
        {
            RoutedEventHandler? maximize = null;
            maximize = (_, _) =>
            {
                Loaded -= maximize;
                WindowState = WindowState.Maximized;
            };
            Loaded += maximize;
        }
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        base.OnClosing(e);
        // A close cancelled by the base class or another handler must not save the layout.
        if (e.Cancel) return;
        // When maximized or minimized, RestoreBounds supplies the normal-state rectangle instead
        // of the current size.
        Rect bounds = WindowState == WindowState.Normal
            ? new Rect(Left, Top, ActualWidth, ActualHeight)
            : RestoreBounds;
        // Bounds that are not finite or have no area are not saved, and the previously stored
        // layout stays.
        if (!double.IsFinite(bounds.Left) || !double.IsFinite(bounds.Top) || !double.IsFinite(bounds.Width) ||
            !double.IsFinite(bounds.Height) || bounds.Width <= 0 || bounds.Height <= 0)
            return;
        _store.ConnectionManagerLayout = new WindowLayout
        {
            Left = bounds.Left, Top = bounds.Top, Width = bounds.Width, Height = bounds.Height,
            IsMaximized = (WindowState == WindowState.Minimized ? _lastManagerState : WindowState) == WindowState.Maximized
        };
        _store.Save();
    }

    private ListBoxItem? WorldItem(DependencyObject? source) =>
        source is null ? null : ItemsControl.ContainerFromElement(ProfilesList, source) as ListBoxItem;

    private void ClearWorldDragCandidate()
    {
        _worldDragCandidate = null;
        _restoreWorldEditor = null;
    }

    /// <summary>
    /// Returns a closure that puts back the selection, every text box, combo index, checkbox,
    /// heading and status as they were at this moment.
    /// </summary>
    private Action CaptureWorldEditor()
    {
        var selected = ProfilesList.SelectedItem;
        var boxes = new[] { NameBox, HostBox, PortBox, CharacterBox, WorldAccentBox, LogPathBox };
        var text = boxes.Select(box => box.Text).ToArray();
        var choices = new[] { ConnectionLookBox, WizardModeBox, WizardFormatBox };
        var indices = choices.Select(choice => choice.SelectedIndex).ToArray();
        var autoLog = AutoLogBox.IsChecked;
        var heading = ProfileHeading.Text;
        var status = StatusText.Text;
        return () =>
        {
            // The flag keeps LoadSelected from refilling the form while the selection is put back;
            // the saved values are then written explicitly.
            _reorderingWorlds = true;
            try { ProfilesList.SelectedItem = selected; }
            finally { _reorderingWorlds = false; }
            for (var i = 0; i < boxes.Length; i++) boxes[i].Text = text[i];
            for (var i = 0; i < choices.Length; i++) choices[i].SelectedIndex = indices[i];
            AutoLogBox.IsChecked = autoLog;
            ProfileHeading.Text = heading;
            StatusText.Text = status;
            UpdateLogControls();
            UpdateWorldAccent();
        };
    }

    private void ProfilesList_DragStart(object sender, MouseEventArgs e)
    {
        // A move with the button released means the press ended elsewhere, so any pending drag is
        // dropped.
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            ClearWorldDragCandidate();
            return;
        }
        if (_worldDragCandidate is not { } id) return;
        var delta = e.GetPosition(ProfilesList) - _worldDragStart;
        // No drag starts until the pointer has moved at least the system minimum on one axis.
        if (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance) return;

        // Copied first because ClearWorldDragCandidate nulls the field.
        var restoreWorldEditor = _restoreWorldEditor;
        ClearWorldDragCandidate();
        // Undoes the selection and form change caused by the press, so dragging a card does not
        // switch the editor to it.
        restoreWorldEditor?.Invoke();
        var drag = new WorldCardDrag(id, Guid.NewGuid().ToString("N"));
        _activeWorldDrag = drag;
        var data = new DataObject();
        data.SetData(WorldDragFormat, drag.Token);
        e.Handled = true;
        try
        {
            // DoDragDrop blocks until the drop or cancel, so the finally block clears the drag
            // state and indicator either way.
            DragDrop.DoDragDrop(ProfilesList, data, DragDropEffects.Move);
        }
        finally
        {
            _activeWorldDrag = null;
            ClearWorldDropIndicator();
        }
    }

    /// <summary>
    /// Accepts only drags that allow Move, carry WorldDragFormat and hold the token of this
    /// window's active drag; other drags with the same format give null.
    /// </summary>
    private WorldCardDrag? AcceptWorldDrag(DragEventArgs e)
    {
        if ((e.AllowedEffects & DragDropEffects.Move) == 0 ||
            !e.Data.GetDataPresent(WorldDragFormat)) return null;
        return _activeWorldDrag is { } drag &&
            e.Data.GetData(WorldDragFormat) is string token && token == drag.Token
            ? drag : null;
    }

    /// <summary>
    /// Returns an insertion index into the store's list (0 to Count) plus the card and edge for the
    /// indicator. The lower half of a card means after it: the lower half of the card at index 2
    /// gives 3. Outside any card, a point above the first card gives 0 and anything else gives
    /// Count.
    /// </summary>
    private (int Index, ListBoxItem? Item, bool After) WorldDropTarget(DragEventArgs e)
    {
        if (WorldItem(e.OriginalSource as DependencyObject) is ListBoxItem item &&
            item.DataContext is ConnectionProfile profile)
        {
            var after = e.GetPosition(item).Y >= item.ActualHeight / 2;
            var index = _store.Profiles.FindIndex(p => p.Id == profile.Id) + (after ? 1 : 0);
            return (index, item, after);
        }
        var first = ProfilesList.ItemContainerGenerator.ContainerFromIndex(0) as ListBoxItem;
        if (first is not null && e.GetPosition(first).Y < 0) return (0, first, false);
        return (_store.Profiles.Count, ProfilesList.ItemContainerGenerator.ContainerFromIndex(_store.Profiles.Count - 1)
            as ListBoxItem, true);
    }

    private void ProfilesList_DragOver(object sender, DragEventArgs e)
    {
        // Effects start as None, so any drag that is rejected shows the no-drop cursor.
        e.Handled = true;
        e.Effects = DragDropEffects.None;
        if (AcceptWorldDrag(e) is null)
        {
            ClearWorldDropIndicator();
            return;
        }
        e.Effects = DragDropEffects.Move;
        var target = WorldDropTarget(e);
        ShowWorldDropIndicator(target.Item, target.After);
        var y = e.GetPosition(ProfilesList).Y;
        // Auto-scrolls one line when the pointer is within 24 px of the list's top or bottom, at
        // most once every 100 ms.
        if (Environment.TickCount64 - _lastWorldDragScroll > 100 && FindWorldScroll(ProfilesList) is { } scroll)
        {
            if (y < 24) scroll.LineUp();
            else if (y > ProfilesList.ActualHeight - 24) scroll.LineDown();
            _lastWorldDragScroll = Environment.TickCount64;
        }
    }

    private void ProfilesList_Drop(object sender, DragEventArgs e)
    {
        e.Handled = true;
        e.Effects = DragDropEffects.None;
        ClearWorldDropIndicator();
        if (AcceptWorldDrag(e) is not { } drag) return;
        if (MoveWorld(drag.Id, WorldDropTarget(e).Index)) e.Effects = DragDropEffects.Move;
    }

    /// <summary>
    /// Moves a profile to an insertion index and reports whether anything changed. Because the item
    /// is removed first, targets after it drop by one: moving index 1 to insertion 4 gives new
    /// index 3, while insertion 1 or 2 gives 1 and returns false. Unknown ids and out-of-range
    /// indexes also return false.
    /// </summary>
    internal bool MoveWorld(Guid id, int insertionIndex)
    {
        var oldIndex = _store.Profiles.FindIndex(p => p.Id == id);
        if (oldIndex < 0 || insertionIndex < 0 || insertionIndex > _store.Profiles.Count) return false;
        var newIndex = insertionIndex > oldIndex ? insertionIndex - 1 : insertionIndex;
        if (newIndex == oldIndex) return false;
        var selected = ProfilesList.SelectedItem;
        var profile = _store.Profiles[oldIndex];
        _store.Profiles.RemoveAt(oldIndex);
        _store.Profiles.Insert(newIndex, profile);
        _reorderingWorlds = true;
        try
        {
            // Rebinding resets the selection, so both steps run under the flag and the edited form
            // is kept.
            BindProfiles();
            ProfilesList.SelectedItem = selected;
        }
        finally
        {
            _reorderingWorlds = false;
        }
        _store.Save();
        if (selected is not null) ProfilesList.ScrollIntoView(selected);
        StatusText.Text = $"Moved {profile.Name} to position {newIndex + 1} of {_store.Profiles.Count}.";
        return true;
    }

    private void ProfilesList_MoveKey(object sender, KeyEventArgs e)
    {
        // With Alt held, WPF reports Key.System and puts the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (Keyboard.Modifiers != ModifierKeys.Alt || ProfilesList.SelectedItem is not ConnectionProfile profile ||
            (key != Key.Up && key != Key.Down)) return;
        var index = _store.Profiles.FindIndex(p => p.Id == profile.Id);
        // Insertion indexes: Up uses index - 1, Down uses index + 2 to allow for removal (index 2
        // goes to insertion 4, new index 3). At either end the index is out of range and MoveWorld
        // returns false.
        MoveWorld(profile.Id, key == Key.Up ? index - 1 : index + 2);
        e.Handled = true;
    }

    /// <summary>
    /// Depth-first search for the first ScrollViewer in the list's template.
    /// </summary>
    private static ScrollViewer? FindWorldScroll(DependencyObject parent)
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is ScrollViewer scroll) return scroll;
            if (FindWorldScroll(child) is { } nested) return nested;
        }
        return null;
    }

    private void ShowWorldDropIndicator(ListBoxItem? item, bool after)
    {
        // DragOver fires repeatedly; the adorner is replaced only when the card or edge changes.
        if (_worldDropAdorner is { } current && current.AdornedElement == item && current.After == after) return;
        ClearWorldDropIndicator();
        if (item is null || AdornerLayer.GetAdornerLayer(item) is not { } layer) return;
        _worldDropAdorner = new WorldDropAdorner(item, after,
            FindResource("Gold") as Brush ?? Brushes.Goldenrod) { IsHitTestVisible = false };
        layer.Add(_worldDropAdorner);
    }

    private void ClearWorldDropIndicator()
    {
        if (_worldDropAdorner is not { } adorner) return;
        AdornerLayer.GetAdornerLayer(adorner.AdornedElement)?.Remove(adorner);
        _worldDropAdorner = null;
    }

    private void ApplyCompactLayout()
    {
        // Compact below 620 px tall; a height of 0 before layout counts as full size.
        bool compact = ActualHeight > 0 && ActualHeight < 620;
        RpgnGamesContent.MaxHeight = compact ? 92 : double.PositiveInfinity;
        RpgnGamesExpander.Margin = new Thickness(0, 0, 0, compact ? 0 : 10);
        ManagerHeader.Padding = compact ? new Thickness(18, 10, 18, 10) : new Thickness(28, 22, 28, 22);
        WorldsGrid.Margin = new Thickness(compact ? 12 : 24);
        PresetEyebrow.Visibility = PresetDescription.Visibility = WargaleEyebrow.Visibility =
            WargaleDescription.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
        PresetTitle.FontSize = WargaleTitle.FontSize = compact ? 20 : 23;
        MaravillaPresetButton.Padding = WargalePresetButton.Padding =
            compact ? new Thickness(12, 8, 12, 8) : new Thickness(16, 14, 16, 14);
        MaravillaPresetButton.Margin = WargalePresetButton.Margin =
            new Thickness(0, 0, 0, compact ? 4 : 18);
        PresetAction.Margin = new Thickness(0, compact ? 4 : 12, 0, 0);
        PresetAction.Visibility = WargaleAction.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
        MaravillaPresetButton.MinHeight = WargalePresetButton.MinHeight = 60;
    }

    private void RpgnGamesExpansionChanged(object sender, RoutedEventArgs e)
    {
        // Expanded and Collapsed bubble up from nested expanders, so only events raised by this
        // expander are saved.
        if (!ReferenceEquals(e.OriginalSource, RpgnGamesExpander)) return;
        _store.RpgnGamesExpanded = RpgnGamesExpander.IsExpanded;
        _store.Save();
    }

    private void Options_Click(object s, RoutedEventArgs e) =>
        new OptionsWindow(_store) { Owner = this }.ShowDialog();

    private void ApplyTexture()
    {
        Root.Background = ThemeService.CreateBackground(ThemeService.CurrentSettings);
        Resources["MaravillaCardBackground"] = MaravillaAppearance.CardBackground(ThemeService.CurrentSettings.UseTexture);
        Resources["WargaleCardBackground"] = WargaleAppearance.CardBackground(ThemeService.CurrentSettings.UseTexture);
        UpdateWorldAccent();
        ApplyCompactLayout();
    }

    protected override void OnContentRendered(EventArgs e) { base.OnContentRendered(e); BindProfiles(); }
    private void BindProfiles()
    {
        // Clearing ItemsSource first forces a refresh. Count text: 1 gives "1 WORLD", 3 gives "3
        // WORLDS - drag to reorder".
        ProfilesList.ItemsSource = null; ProfilesList.ItemsSource = _store.Profiles;
        WorldCountText.Text = _store.Profiles.Count + (_store.Profiles.Count == 1 ? " WORLD" : " WORLDS") +
            (_store.Profiles.Count > 1 ? " - drag to reorder" : "");
        EmptyWorldsPanel.Visibility = _store.Profiles.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void LoadSelected()
    {
        if (_reorderingWorlds) return;
        if (ProfilesList.SelectedItem is not ConnectionProfile p) return;
        ProfileHeading.Text = "EDIT WORLD";
        PopulateForm(p);
    }
    private void PopulateForm(ConnectionProfile p)
    {
        NameBox.Text = p.Name; HostBox.Text = p.Host; PortBox.Text = p.Port.ToString();
        // Each combo is matched by Tag to the profile's value, falling back to the first item when
        // none matches.
        ConnectionLookBox.SelectedItem = ConnectionLookBox.Items.Cast<System.Windows.Controls.ComboBoxItem>()
            .FirstOrDefault(item => item.Tag?.ToString() == p.ConnectionLook) ?? ConnectionLookBox.Items[0];
        WizardModeBox.SelectedItem = WizardModeBox.Items.Cast<System.Windows.Controls.ComboBoxItem>()
            .FirstOrDefault(item => item.Tag?.ToString() == p.WizardMode) ?? WizardModeBox.Items[0];
        WizardFormatBox.SelectedItem = WizardFormatBox.Items.Cast<System.Windows.Controls.ComboBoxItem>()
            .FirstOrDefault(item => item.Tag?.ToString() == p.WizardFormat) ?? WizardFormatBox.Items[0];
        CharacterBox.Text = p.Character;
        WorldAccentBox.Text = p.AccentColor;
        AutoLogBox.IsChecked = p.AutoLog;
        LogPathBox.Text = p.LogFilePath;
        UpdateLogControls();
        UpdateWorldAccent();
    }
    private ConnectionProfile FromForm()
    {
        // A failed parse leaves 0, and 0 or anything above 65535 becomes 23.
        int.TryParse(PortBox.Text, out var port);
        return new ConnectionProfile
        {
            Id = (ProfilesList.SelectedItem as ConnectionProfile)?.Id ?? Guid.NewGuid(),
            Name = NameBox.Text.Trim(),
            Host = HostBox.Text.Trim(),
            Port = port is > 0 and < 65536 ? port : 23,
            WizardMode = (WizardModeBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString() ?? "auto",
            WizardFormat = (WizardFormatBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString() ?? "auto",
            ConnectionLook = (ConnectionLookBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString() ?? "standard",
            Character = CharacterBox.Text.Trim(),
            AccentColor = WorldAccentBox.Text.Trim(),
            AutoLog = AutoLogBox.IsChecked == true,
            LogFilePath = LogPathBox.Text.Trim()
        };
    }
    private void Save_Click(object s, RoutedEventArgs e)
    {
        var p = FromForm();
        // Validation order: name and host, then accent color if given, then a log path when
        // auto-logging is on.
        if (string.IsNullOrWhiteSpace(p.Name) || string.IsNullOrWhiteSpace(p.Host)) { StatusText.Text = "Name and host are required."; return; }
        if (!string.IsNullOrWhiteSpace(p.AccentColor) && !ThemeService.TryColor(p.AccentColor, out _))
        {
            StatusText.Text = "World accent must be a valid color such as #D6A84D.";
            WorldAccentBox.Focus();
            return;
        }
        if (p.AutoLog && string.IsNullOrWhiteSpace(p.LogFilePath)) { StatusText.Text = "Choose a log file for automatic logging."; return; }
        var i = _store.Profiles.FindIndex(x => x.Id == p.Id); if (i >= 0) _store.Profiles[i] = p; else _store.Profiles.Add(p);
        // Reselects the stored instance by id, since rebinding cleared the selection.
        _store.Save(); BindProfiles(); ProfilesList.SelectedItem = _store.Profiles.First(x => x.Id == p.Id);
        StatusText.Text = "Saved " + p.Name + ".";
    }
    /// <summary>
    /// A selected world connects with its saved values, not unsaved form edits; the form is used
    /// only when nothing is selected.
    /// </summary>
    private void Connect_Click(object s, RoutedEventArgs e) => OpenSession(ProfilesList.SelectedItem as ConnectionProfile ?? FromForm(), true);
    private void Delete_Click(object s, RoutedEventArgs e)
    {
        if (ProfilesList.SelectedItem is not ConnectionProfile p) return;
        // NewProfile_Click resets the form and sets its own status, so the removal message is
        // written after it.
        _store.Profiles.RemoveAll(x => x.Id == p.Id); _store.Save(); BindProfiles(); NewProfile_Click(s, e); StatusText.Text = "Removed " + p.Name + ".";
    }
    private void ProfilesList_MouseDoubleClick(object s, MouseButtonEventArgs e) { if (ProfilesList.SelectedItem is ConnectionProfile p) OpenSession(p, true); }
    /// <summary>
    /// Opens a session window without connecting.
    /// </summary>
    private void OpenBlank_Click(object s, RoutedEventArgs e) => OpenSession(new ConnectionProfile { Name = "New session", Port = 23 }, false);
    private void OpenSession(ConnectionProfile p, bool connect)
    { new SessionWindow(p, _store) { ConnectOnLoaded = connect }.Show(); }
    private void ToggleNight_Click(object s, RoutedEventArgs e)
    {
        _store.Settings.NightMode = !_store.Settings.NightMode;
        ThemeService.Apply(_store.Settings);
        _store.Save();
        ApplyTexture();
        StatusText.Text = _store.Settings.NightMode ? "Night theme active." : "Day theme active.";
    }

    private void AutoLogBox_Changed(object s, RoutedEventArgs e) => UpdateLogControls();

    private void UpdateLogControls()
    {
        // Handlers can run while InitializeComponent is still building the window, before these
        // fields are set.
        if (LogPathBox is null || BrowseLogButton is null) return;
        var enabled = AutoLogBox.IsChecked == true;
        LogPathBox.IsEnabled = enabled;
        BrowseLogButton.IsEnabled = enabled;
    }

    private void BrowseLog_Click(object s, RoutedEventArgs e)
    {
        // Invalid file-name characters in the world name become '_', and an empty name becomes
        // "Legend".
        var safeName = string.IsNullOrWhiteSpace(NameBox.Text) ? "Legend"
            : string.Concat(NameBox.Text.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Choose automatic append log",
            FileName = safeName + ".txt",
            Filter = "Text log|*.txt|All files|*.*",
            OverwritePrompt = false
        };
        if (dialog.ShowDialog(this) == true) LogPathBox.Text = dialog.FileName;
    }

    private void Appearance_Click(object s, RoutedEventArgs e)
    {
        if (new AppearanceWindow(_store) { Owner = this }.ShowDialog() == true)
        {
            ApplyTexture();
            StatusText.Text = "Appearance updated.";
        }
    }

    private void NewProfile_Click(object s, RoutedEventArgs e)
    {
        ProfilesList.SelectedItem = null;
        ProfileHeading.Text = "NEW WORLD";
        PopulateForm(new ConnectionProfile { Name = "" });
        ProfileScroll.ScrollToTop();
        NameBox.Focus();
        StatusText.Text = "Ready for a new world.";
    }

    private void WargalePreset_Click(object s, RoutedEventArgs e)
    {
        ProfilesList.SelectedItem = null;
        PopulateForm(WorldPresets.Wargale());
        ProfileHeading.Text = "NEW WARGALE CONNECTION";
        ProfileScroll.ScrollToTop();
        NameBox.Focus();
        StatusText.Text = "Wargale details ready. Save the profile or open the connection.";
    }

    private void MaravillaPreset_Click(object s, RoutedEventArgs e)
    {
        ProfilesList.SelectedItem = null;
        PopulateForm(WorldPresets.Maravilla());
        ProfileHeading.Text = "NEW MARAVILLA CONNECTION";
        ProfileScroll.ScrollToTop();
        NameBox.Focus();
        StatusText.Text = "Maravilla details ready. Choose Save profile or Open & connect.";
    }

    private void WorldAccentBox_Changed(object s, System.Windows.Controls.TextChangedEventArgs e) => UpdateWorldAccent();

    /// <summary>
    /// An empty accent shows the connection look's default accent; a valid color updates the
    /// swatch; an invalid one turns the border red and leaves the previous swatch.
    /// </summary>
    private void UpdateWorldAccent()
    {
        if (WorldAccentSwatch is null) return;
        if (string.IsNullOrWhiteSpace(WorldAccentBox.Text))
        {
            WorldAccentSwatch.Background = (ConnectionLookBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString() == "wargale"
                ? WargaleAppearance.Accent(ThemeService.CurrentSettings.NightMode)
                : (ConnectionLookBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString() == "maravilla"
                    ? MaravillaAppearance.Accent(ThemeService.CurrentSettings.NightMode)
                : FindResource("Gold") as Brush;
            WorldAccentBox.ClearValue(System.Windows.Controls.Border.BorderBrushProperty);
            return;
        }
        if (ThemeService.TryColor(WorldAccentBox.Text, out var color))
        {
            WorldAccentSwatch.Background = new SolidColorBrush(color);
            WorldAccentBox.ClearValue(System.Windows.Controls.Border.BorderBrushProperty);
        }
        else WorldAccentBox.BorderBrush = Brushes.IndianRed;
    }
}
