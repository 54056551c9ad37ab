/*
 * A WPF control that shows one area of a map atlas on a zoomable, scrollable surface. It either
 * follows the player's reported location or lets the user browse other places and connections. The
 * host feeds it through SetAtlas, SetLocation and SetNotice, and hears back through three events
 * for refresh, tracking and layout-mode changes. Moving to a place goes through ShowPlace, which
 * updates the surface, the pickers, the connection buttons and the status text together. _updating
 * mutes selection handlers while code sets the pickers, and _centerVersion drops queued centering
 * that a later zoom, fit, mode change or clear has made stale.
 */
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;

namespace Legend.Native;

sealed class MapPane : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Raised only by the Refresh button; the control itself does nothing else on refresh.
    /// </summary>
    internal event Action? RefreshRequested;
    internal event Action? StartTrackingRequested;
    /// <summary>
    /// Raised after ChangeDisplayMode has switched the surface, with true for the compact layout.
    /// </summary>
    internal event Action<bool>? DisplayModeChanged;
    /// <summary>
    /// Builds a padded toolbar button that runs the given action on click; the four map actions are
    /// also kept in _mapActions so they can be enabled or disabled together.
    /// </summary>
    static System.Windows.Controls.Button ActionButton(string text, string hint, Action action)
    {
        var b = new System.Windows.Controls.Button { Content = text, ToolTip = hint, Padding = new(8, 3, 8, 3), Margin = new(2) };
        b.Click += (_, _) => action();
        return b;
    }
    /// <summary>
    /// Items are MapArea objects sorted by name in RestoreDisplayedMap, and DisplayMemberPath shows
    /// each one's Name.
    /// </summary>
    readonly System.Windows.Controls.ComboBox _areas = new() { DisplayMemberPath = "Name", MinWidth = 120, Margin = new(4) };
    readonly System.Windows.Controls.ComboBox _places = new() { DisplayMemberPath = "Name", Margin = new(4) };
    /// <summary>
    /// Each edit refilters _places by a case-insensitive substring match on the trimmed text.
    /// </summary>
    readonly System.Windows.Controls.TextBox _search = new() { Margin = new(4), ToolTip = "Find a place by ordinary words in its name." };
    readonly System.Windows.Controls.TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new(6, 3, 6, 3) };
    readonly System.Windows.Controls.TextBlock _source = new() { TextTrimming = TextTrimming.CharacterEllipsis, Margin = new(6, 2, 6, 2), FontSize = 11 };
    /// <summary>
    /// Rebuilt in ShowPlace with one button per connection leaving the selected place.
    /// </summary>
    readonly System.Windows.Controls.StackPanel _connections = new();
    readonly System.Windows.Controls.CheckBox _follow = new() { Content = "Follow player", IsChecked = true, Margin = new(6), VerticalAlignment = VerticalAlignment.Center };
    readonly System.Windows.Controls.Primitives.ToggleButton _layoutMode = new() { Content = "Layout view", ToolTip = "Turn on for small square rooms without names. Turn off to show room names again." };
    readonly MapSurface _surface = new();
    readonly System.Windows.Controls.Button _startTracking;
    readonly List<System.Windows.Controls.Button> _mapActions = new();
    readonly System.Windows.Controls.Expander _details;
    /// <summary>
    /// CanContentScroll is false so offsets are in the same units as the surface's zoomed
    /// coordinates, which all the scroll arithmetic below relies on.
    /// </summary>
    readonly System.Windows.Controls.ScrollViewer _viewport = new() { HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, CanContentScroll = false };
    Legend.Native.Services.MaravillaAtlas? _atlas;
    /// <summary>
    /// _playerArea and _playerKey hold the reported location and are cleared when no map has it;
    /// _browsedArea and _browsedKey remember the last browsed place so an atlas reload can return
    /// to it; _selected is the highlighted place; _notice overrides the status text.
    /// </summary>
    string? _playerArea, _playerKey, _selected, _browsedArea, _browsedKey, _notice;
    /// <summary>
    /// _fitFirstMap is set when the first atlas arrives and cleared after the first fit or any
    /// manual zoom.
    /// </summary>
    bool _updating, _fitFirstMap;
    /// <summary>
    /// Incremented by anything that moves the scroll position; queued CenterSelected callbacks
    /// compare against it and skip if it changed.
    /// </summary>
    int _centerVersion;
    internal string? CurrentLocation => _playerKey;
    internal string? DisplayedArea => _surface.Area?.Key;
    internal bool FollowsPlayer => _follow.IsChecked == true;
    internal double Zoom => _surface.Zoom;
    internal string Status => _status.Text;
    internal MapSurface Surface => _surface;
    internal bool HasAtlas => _atlas != null;
    internal bool CompactLayout => _surface.CompactLayout;
    /// <summary>
    /// True only when an atlas is loaded and the player's area exists and contains the player's
    /// key; most methods return early otherwise, so browsing needs the player's own location to be
    /// mapped.
    /// </summary>
    bool HasMappedLocation => _atlas != null && _playerArea != null && _playerKey != null && _atlas.Areas.TryGetValue(_playerArea, out var area) && area.Locations.ContainsKey(_playerKey);
    /// <summary>
    /// Checks whether any room's bounds, scaled by Zoom, overlap the visible scroll window.
    /// Example: a room spanning 100..140 at zoom 2 covers 200..280, which overlaps a viewport at
    /// offset 250 with width 400.
    /// </summary>
    internal bool HasVisiblePlaces => _surface.Area is { } selectedArea && selectedArea.Locations.Values.Any(place =>
    {
        var rect = _surface.RoomBounds(place);
        return rect.Right * Zoom >= _viewport.HorizontalOffset && rect.Left * Zoom <= _viewport.HorizontalOffset + _viewport.ViewportWidth &&
            rect.Bottom * Zoom >= _viewport.VerticalOffset && rect.Top * Zoom <= _viewport.VerticalOffset + _viewport.ViewportHeight;
    });
    internal MapPane(bool compactLayout = false)
    {
        _surface.CompactLayout = compactLayout;
        _layoutMode.IsChecked = compactLayout;
        _layoutMode.SetResourceReference(FrameworkElement.StyleProperty, "MapModeToggle");
        AutomationProperties.SetName(_layoutMode, "Layout view");
        AutomationProperties.SetHelpText(_layoutMode,"On: small square rooms without names. Off: named rooms. Your location remains marked in both views.");
        AutomationProperties.SetName(this, "Maravilla maps"); AutomationProperties.SetName(_areas, "Map area"); AutomationProperties.SetName(_places, "Map location");
        AutomationProperties.SetName(_search, "Find a place on this map"); AutomationProperties.SetLiveSetting(_status, AutomationLiveSetting.Polite);
        _status.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Text");
        _source.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Muted");
        var grid = new Grid();
        // Rows are toolbar, status line, the map taking the remaining height, and the footer.
        foreach (var length in new[] { GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto }) grid.RowDefinitions.Add(new RowDefinition { Height = length });
        var controls = new StackPanel();
        var leftControls = new WrapPanel();
        leftControls.Children.Add(_follow);
        _mapActions.Add(ActionButton("My location", "Return to your current location and follow your movement.", FollowPlayer));
        // Each zoom step divides or multiplies by 1.25; SetZoom clamps the result.
        _mapActions.Add(ActionButton("−", "Zoom out", () => SetZoom(Zoom / 1.25)));
        _mapActions.Add(ActionButton("+", "Zoom in", () => SetZoom(Zoom * 1.25)));
        _mapActions.Add(ActionButton("Fit", "Show the whole area", Fit));
        foreach (var action in _mapActions) leftControls.Children.Add(action);
        leftControls.Children.Add(_layoutMode);
        leftControls.Children.Add(ActionButton("Refresh", "Check for updated public maps and request your current location after login.", () => RefreshRequested?.Invoke()));
        // Hidden until the host calls OfferStartTracking(true).
        _startTracking = ActionButton("Start tracking", "Already logged into your character? Ask the game for your map location.", () => StartTrackingRequested?.Invoke()); _startTracking.Visibility = Visibility.Collapsed;
        leftControls.Children.Add(_startTracking);
        controls.Children.Add(leftControls); controls.Children.Add(_areas);
        grid.Children.Add(controls);
        Grid.SetRow(_status, 1); grid.Children.Add(_status);
        _viewport.Content = _surface;
        Grid.SetRow(_viewport, 2); grid.Children.Add(_viewport);
        var footer = new StackPanel();
        var browse = new StackPanel();
        browse.Children.Add(_search); browse.Children.Add(_places);
        browse.Children.Add(new System.Windows.Controls.ScrollViewer { Content = _connections, MaxHeight = 100, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        _details = new() { Header = "Places & connections", Content = browse, Margin = new(4) }; _details.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "Text");
        footer.Children.Add(_details);
        footer.Children.Add(_source);
        Grid.SetRow(footer, 3); grid.Children.Add(footer);
        Content = grid; SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "Panel"); SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "Text"); _viewport.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "Ink");
        RefreshAppearance();
        _areas.SelectionChanged += (_, _) =>
        {
            // Choosing an area jumps to the first key in that area's Locations and turns following
            // off through Browse.
            if (!_updating && _areas.SelectedItem is Legend.Native.Services.MapArea area) Browse(area.Key, area.Locations.Keys.First());
        };
        _places.SelectionChanged += (_, _) =>
        {
            if (!_updating && _places.SelectedItem is Legend.Native.Services.MapLocation place && _surface.Area != null) Browse(_surface.Area.Key, place.Key);
        };
        _search.TextChanged += (_, _) => { if (!_updating) UpdatePlaces(); };
        // FollowPlayer sets IsChecked under _updating, so its own assignment does not re-enter
        // here.
        _follow.Checked += (_, _) => { if (!_updating) FollowPlayer(); };
        _follow.Unchecked += (_, _) =>
        {
            // A user uncheck stores the current view as the browsed place. Browse also triggers
            // this when it clears the box, then overwrites the stored place with its own target.
            if (!_updating && _surface.Area is { } area) { _browsedArea = area.Key; _browsedKey = _selected; }
            UpdateStatus();
        };
        _surface.LocationChosen += key => { if (_surface.Area != null) Browse(_surface.Area.Key, key); };
        // The surface reports drag movement; subtracting it from the offsets makes the content
        // follow the pointer.
        _surface.PanRequested += delta => { _viewport.ScrollToHorizontalOffset(_viewport.HorizontalOffset - delta.X); _viewport.ScrollToVerticalOffset(_viewport.VerticalOffset - delta.Y); };
        _layoutMode.Checked += (_, _) => ChangeDisplayMode(true);
        _layoutMode.Unchecked += (_, _) => ChangeDisplayMode(false);
        // Wheel Delta comes in steps of 120 per notch, and each notch scales by 1.25, limited to
        // ten notches. Example: Delta 240 multiplies Zoom by 1.5625, anchored at the mouse.
        _viewport.PreviewMouseWheel += (_, e) => { if (_surface.Area == null || e.Delta == 0) return; e.Handled = true; ZoomAt(Zoom * Math.Pow(1.25, Math.Clamp(e.Delta / 120.0, -10, 10)), e.GetPosition(_viewport)); };
        // Retries the pending first fit once the viewport has a real size, then recenters on the
        // player while following.
        _viewport.SizeChanged += (_, _) => { FitFirstMap(); if (FollowsPlayer && _playerKey != null) CenterSelected(); };
        // The pane starts empty with map controls disabled until an atlas and a mapped location
        // arrive.
        ClearDisplayedMap();
        UpdateStatus();
    }
    /// <summary>
    /// Keeps the viewport's center point while the layout changes size. Example: offset 300, width
    /// 400, Zoom 1, LayoutScale 2 gives center 250; with a new scale of 1 it scrolls to 250 − 200 =
    /// 50.
    /// </summary>
    void ChangeDisplayMode(bool compact)
    {
        if (_surface.CompactLayout == compact) return;
        var center = new Point((_viewport.HorizontalOffset + _viewport.ViewportWidth / 2.0) / (Zoom * _surface.LayoutScale), (_viewport.VerticalOffset + _viewport.ViewportHeight / 2.0) / (Zoom * _surface.LayoutScale));
        // Bumping _centerVersion stops a queued CenterSelected from overriding the restored
        // position, and UpdateLayout gives the viewport the new extent before scrolling.
        _centerVersion++; _surface.CompactLayout = compact; _surface.UpdateSize(); _surface.InvalidateVisual(); _viewport.UpdateLayout();
        _viewport.ScrollToHorizontalOffset(center.X * Zoom * _surface.LayoutScale - _viewport.ViewportWidth / 2.0); _viewport.ScrollToVerticalOffset(center.Y * Zoom * _surface.LayoutScale - _viewport.ViewportHeight / 2.0);
        DisplayModeChanged?.Invoke(compact);
    }
    internal void OfferStartTracking(bool show) => _startTracking.Visibility = show ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// The first atlas arms a one-time fit to the viewport; later atlases keep the current zoom.
    /// </summary>
    internal void SetAtlas(Legend.Native.Services.MaravillaAtlas atlas, string source)
    {
        if (_atlas is null) _fitFirstMap = true;
        _atlas = atlas;
        _source.Text = $"{source} · North ↑ · Dashed lines: passages · Distances are schematic";
        _source.ToolTip = _source.Text;
        // If the player's place is missing from the new atlas, passing unknown yields the notice
        // that suggests Refresh.
        if (_playerArea != null && _playerKey != null && (!atlas.Areas.TryGetValue(_playerArea, out var previousArea) || !previousArea.Locations.ContainsKey(_playerKey))) SetLocation(null, null, true);
        if (!HasMappedLocation) { ClearDisplayedMap(); UpdateStatus(); return; }
        RestoreDisplayedMap();
    }

    void FitFirstMap()
    {
        // Waits until an area is shown and the viewport has been laid out; called on resize and
        // deferred from ShowPlace.
        if (!_fitFirstMap || _surface.Area == null || _viewport.ViewportWidth <= 1 || _viewport.ViewportHeight <= 1) return;
        _fitFirstMap = false; Fit();
    }

    internal void SetNotice(string text) { _notice = text; UpdateStatus(); }

    /// <summary>
    /// unknown becomes true whenever a key was given, so a named but unmapped place gets the
    /// Refresh hint while a null key gets the plainer message.
    /// </summary>
    internal void SetLocation(string? area, string? key, bool unknown = false)
    {
        _playerArea = area; _playerKey = key;
        if (!HasMappedLocation)
        {
            unknown |= key != null; _playerArea = _playerKey = null;
            _notice = unknown ? "No map is available for this location. Try Refresh to check for an update." : "No public map for your current location.";
            ClearDisplayedMap();
        }
        else
        {
            _notice = null; RestoreDisplayedMap();
        }
        UpdateStatus();
    }

    void RestoreDisplayedMap()
    {
        // Refills the area picker under _updating so its SelectionChanged handler does not browse.
        if (!HasMappedLocation) return;
        _updating = true;
        _areas.ItemsSource = _atlas!.Areas.Values.OrderBy(area => area.Name).ToArray();
        _updating = false;
        SetMapControlsAvailable(true);
        // When not following and the browsed place still exists, it is shown again, centered only
        // if nothing was displayed; otherwise the view returns to the player.
        if (!FollowsPlayer && _browsedArea is not null && _browsedKey is not null &&
            _atlas.Areas.TryGetValue(_browsedArea, out var browsedArea) && browsedArea.Locations.ContainsKey(_browsedKey))
            ShowPlace(_browsedArea, _browsedKey, center: _surface.Area == null);
        else
            ShowPlace(_playerArea!, _playerKey!, center: true);
    }

    void ClearDisplayedMap()
    {
        // Cancels any queued centering before the surface loses its area.
        _centerVersion++;
        _surface.Area = null; _surface.SelectedKey = _selected = _surface.CurrentKey = null;
        // Releases capture in case a drag was in progress, then shrinks the surface and scrolls to
        // the origin.
        if (_surface.IsMouseCaptured) _surface.ReleaseMouseCapture(); _surface.UpdateSize(); _surface.InvalidateVisual(); _viewport.ScrollToHome();
        _updating = true; _areas.ItemsSource = null; _areas.SelectedItem = null; _places.ItemsSource = null; _places.SelectedItem = null; _search.Clear();
        _connections.Children.Clear();
        _updating = false;
        SetMapControlsAvailable(false);
    }

    /// <summary>
    /// Refresh and Start tracking are not in this set, so they stay usable without a map.
    /// </summary>
    void SetMapControlsAvailable(bool available)
    {
        _surface.IsEnabled = _surface.Focusable = _follow.IsEnabled = available;
        _layoutMode.IsEnabled = available; foreach (var action in _mapActions) action.IsEnabled = available;
        _details.IsEnabled = _areas.IsEnabled = available;
        _details.Visibility = _source.Visibility = _areas.Visibility = available ? Visibility.Visible : Visibility.Collapsed;
    }

    internal void Browse(string area, string key)
    {
        // Ignores targets that are not in the atlas, and all browsing while the player's location
        // is unmapped.
        if (!HasMappedLocation || !_atlas!.Areas.TryGetValue(area, out _) || !_atlas.Areas[area].Locations.ContainsKey(key)) return;
        _follow.IsChecked = false; _browsedArea = area; _browsedKey = key; ShowPlace(area, key, center: true);
    }

    internal void FollowPlayer()
    {
        // Marks following without running the Checked handler, which would call this method again.
        _updating = true; _follow.IsChecked = true; _updating = false;
        if (_playerArea is not null && _playerKey is not null) ShowPlace(_playerArea, _playerKey, center: true);
        else { ClearDisplayedMap(); _notice ??= "Waiting for your map location."; UpdateStatus(); }
    }

    void ShowPlace(string areaKey, string key, bool center)
    {
        if (!HasMappedLocation || !_atlas!.Areas.TryGetValue(areaKey, out var area)) return;
        // Tracks an area switch so the search filter is cleared only when leaving the area.
        bool changedArea = _surface.Area?.Key != areaKey;
        // A missing key falls back to the first location in the area.
        _surface.Area = area; _selected = key != null && area.Locations.ContainsKey(key) ? key : area.Locations.Keys.First();
        // The player marker is shown only when this area is the player's own area.
        _surface.SelectedKey = _selected; _surface.CurrentKey = areaKey == _playerArea ? _playerKey : null;
        _updating = true;
        _areas.SelectedItem = area;
        if (changedArea) _search.Clear();
        _updating = false;
        UpdatePlaces();
        _surface.UpdateSize(); _surface.InvalidateVisual(); UpdateStatus();
        _connections.Children.Clear();
        foreach (var edge in area.Connections.Where(e => e.From == _selected))
        {
            // Targets are looked up in the edge's own area, so a connection can lead into another
            // area through Browse.
            var target = _atlas!.Areas[edge.Area].Locations[edge.To];
            var button = new System.Windows.Controls.Button { Content = new System.Windows.Controls.TextBlock { Text = $"{edge.Label} — {target.Name}", TextWrapping = TextWrapping.Wrap },
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left, Padding = new(6, 3, 6, 3), Margin = new(2) };
            button.Click += (_, _) => Browse(edge.Area, edge.To);
            _connections.Children.Add(button);
        }
        if (_connections.Children.Count == 0) _connections.Children.Add(new System.Windows.Controls.TextBlock { Text = "No public connections listed.", Margin = new(6) });
        if (center) CenterSelected();
        // Defers the first fit to Loaded priority, after layout has sized the viewport for the new
        // area.
        if (_fitFirstMap) Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, FitFirstMap);
    }

    void UpdatePlaces()
    {
        if (_surface.Area is not { } area) return;
        _updating = true;
        // An empty or whitespace search matches every place, sorted by name.
        _places.ItemsSource = area.Locations.Values.Where(p => p.Name.Contains(_search.Text.Trim(), StringComparison.OrdinalIgnoreCase)).OrderBy(p => p.Name).ToArray();
        // The selection becomes null when the filter hides the selected place.
        _places.SelectedItem = _selected is not null ? area.Locations.GetValueOrDefault(_selected) : null;
        _updating = false;
    }

    void UpdateStatus()
    {
        // Order matters: no mapped location shows the notice or a waiting line; following with a
        // notice shows the notice; otherwise the selected place's name is shown.
        if (!HasMappedLocation) { _status.Text = _notice ?? "Waiting for your map location."; return; }
        if (FollowsPlayer && _notice != null) { _status.Text = _notice; return; }
        var selectedName = _surface.Area is { } area && _selected != null ? area.Locations.GetValueOrDefault(_selected)?.Name : null;
        _status.Text = FollowsPlayer && _playerKey != null ? $"You are here: {selectedName}"
            : $"Browsing: {selectedName ?? "choose an area"}{(_playerKey == null ? " · No player marker" : " · Player marker follows live updates")}";
    }

    internal void SetZoom(double value)
    {
        // Clamps zoom to 0.05..2.5 and cancels the pending first fit so it cannot override a
        // manual zoom.
        _fitFirstMap = false; _surface.Zoom = Math.Clamp(value, .05, 2.5); _surface.UpdateSize(); _surface.InvalidateVisual(); CenterSelected();
    }

    internal void ZoomAt(double value, Point point)
    {
        // The anchor is kept inside the viewport so a wheel event at the edge cannot push offsets
        // far outside.
        point.X = Math.Clamp(point.X, 0, Math.Max(0, _viewport.ViewportWidth));
        point.Y = Math.Clamp(point.Y, 0, Math.Max(0, _viewport.ViewportHeight));
        // Converts the anchor to unzoomed coordinates so the same map point stays under the
        // pointer. Example: offset 100, pointer 50, Zoom 1 gives 150; at zoom 2 the new offset is
        // 300 − 50 = 250.
        double worldX = (_viewport.HorizontalOffset + point.X) / Zoom;
        double worldY = (_viewport.VerticalOffset + point.Y) / Zoom;
        _fitFirstMap = false;
        _centerVersion++;
        _surface.Zoom = Math.Clamp(value, .05, 2.5);
        // UpdateLayout makes the viewport take the new extent before the offsets are applied.
        _surface.UpdateSize(); _surface.InvalidateVisual(); _viewport.UpdateLayout();
        _viewport.ScrollToHorizontalOffset(worldX * Zoom - point.X);
        _viewport.ScrollToVerticalOffset(worldY * Zoom - point.Y);
    }

    void Fit()
    {
        if (_surface.Area == null) return;
        // Takes the smaller of the width and height ratios so the whole layout fits. Example:
        // viewport 800×600 and layout 1600×900 give min(0.5, 0.667) = 0.5.
        double fit = Math.Min(Math.Max(1, _viewport.ViewportWidth) / _surface.LayoutSize.Width,
            Math.Max(1, _viewport.ViewportHeight) / _surface.LayoutSize.Height);
        // Compact layout never enlarges above 1; the version bump cancels the centering that
        // SetZoom queued, leaving the map scrolled to the origin.
        SetZoom(_surface.CompactLayout ? Math.Min(1, fit) : fit); _centerVersion++; _viewport.ScrollToHome();
    }

    void CenterSelected()
    {
        // Deferred to Loaded priority so it runs after layout has applied the current zoom to the
        // scroll extent.
        int version = ++_centerVersion;
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
        {
            if (version != _centerVersion || _surface.Area is not { } area || _selected == null || !area.Locations.TryGetValue(_selected, out var place)) return;
            var center = _surface.RoomCenter(place);
            // Offsets are floored at zero. Example: room center x 100 at Zoom 1 in a 400-wide
            // viewport gives 100 − 200 = −100, so it scrolls to 0.
            _viewport.ScrollToHorizontalOffset(Math.Max(0, center.X * Zoom - _viewport.ViewportWidth / 2));
            _viewport.ScrollToVerticalOffset(Math.Max(0, center.Y * Zoom - _viewport.ViewportHeight / 2));
        });
    }

    internal void RefreshAppearance()
    {
        // ScrollViewer has hardcoded light defaults for normal controls. Resolve its filled
        // default corner through our theme without changing its accent, borders, or focus states.
        if (TryFindResource("Panel") is System.Windows.Media.Brush panel)
            _viewport.Resources[SystemColors.ControlBrushKey] = panel;
        // Forces the map surface to repaint with the current resources.
        _surface.InvalidateVisual();
    }
}
