/*
 * Connects the room, vitals and Wargale trackers to this window and manages the Wargale floating
 * panes. Every GMCP message goes to all three trackers. WargaleMode is on for profiles set up for
 * it, or once the Wargale tracker holds state. RefreshWargale then shows or hides the Wargale and
 * Maravilla menus, updates the title and context line, and refreshes whichever Wargale panes
 * exist. Each Show method creates its pane once under a fixed key, refreshes it and shows it. The
 * Wargale Show methods other than the map return early outside Wargale mode.
 */
using System.Linq;
using System.Windows.Controls;
using Legend.Native.Services;

namespace Legend.Native;

public partial class SessionWindow
{
    internal VitalsTracker Vitals => _vitals;
    /// <summary>
    /// The Wargale path also refreshes the window when its tracker reports a change.
    /// </summary>
    private void FeedRoomAndVitals(string module, string payload) { _room.FeedGmcp(module, payload); _vitals.FeedGmcp(module, payload); FeedWargale(module, payload); }
    private void ResetRoomAndVitals() { _room.Reset(); _vitals.Reset(); _wargale.Reset(); }
    private void ShowVitals_Click(object sender, RoutedEventArgs e) => ShowVitals();
    internal void ShowVitals()
    {
        InitializeFloatingControls();
        if (!_floating.ContainsKey("vitals"))
        {
            _vitalsControl = new VitalsControl();
            // The tracker's Changed event is subscribed only when the panel is first created, so
            // later vitals changes redraw it.
            _vitals.Changed += RefreshVitals;
            AddControl("vitals", "Vitals", _vitalsControl, new System.Windows.Size(185, 100));
        }
        RefreshVitals();
        ShowControl("vitals");
    }
    /// <summary>
    /// Does nothing until the vitals panel exists.
    /// </summary>
    private void RefreshVitals() => _vitalsControl?.Update(_vitals.Values);
    /// <summary>
    /// A profile not configured for Wargale still switches into this mode once GMCP has given the
    /// tracker state.
    /// </summary>
    internal bool WargaleMode => _profile.UsesWargaleMode || _wargale.HasState;
    internal WargaleTracker Wargale => _wargale;
    private void InitializeWargale()
    {
        // Wargale's own page arrangement should be used the first time its
        // profile is opened. Later user layouts continue to override it.
        bool newLayout = _profile.HasWargaleLook && !_store.WindowLayouts.ContainsKey($"{_profile.Id}:floating:output");
        // The pause timeout fires once: it stops itself, clears the pending pause and refreshes
        // the display.
        _pauseTimeout.Tick += (_, _) => { _pauseTimeout.Stop(); _pausePending = null; RefreshWargale(); };
        Closed += (_, _) => _pauseTimeout.Stop();
        _wargale.Changed += RefreshWargale;
        // Unsubscribing on close stops the tracker from calling into a closed window.
        Closed += (_, _) => _wargale.Changed -= RefreshWargale;
        Loaded += (_, _) =>
        {
            RefreshWargale();
            // The default arrangement is applied only when the workspace is at least 900 wide. For
            // a width of 1200, the output becomes max(400, 880) = 880 wide and the vitals panel
            // sits at x = 895, with a width of 300 that ends 5 px from the right edge.
            if (newLayout && Workspace.ActualWidth >= 900)
            { ShowVitals(); double workspaceWidth = Workspace.ActualWidth; var output = _floating["output"].Bounds;
                _floating["output"].SetBounds(new Rect(output.X, output.Y, Math.Max(400, workspaceWidth - 320), output.Height));
                _floating["vitals"].SetBounds(new Rect(workspaceWidth - 305, 0, 300, 110)); }
        };
        RefreshWargale();
    }
    private void RefreshWargale()
    {
        bool wargale = WargaleMode;
        // The chained assignment gives all four items the same visibility.
        WargaleContextItem.Visibility = WargaleChatMenu.Visibility = WargaleJournalMenu.Visibility = WargaleConversationMenu.Visibility = wargale ? Visibility.Visible : Visibility.Collapsed;
        WargaleStorageMenu.Visibility = WargaleResourcesMenu.Visibility = WargaleWeatherMenu.Visibility = WargaleWorldsMenu.Visibility = wargale ? Visibility.Visible : Visibility.Collapsed;
        WargaleMenu.Visibility = wargale ? Visibility.Visible : Visibility.Collapsed;
        // The Maravilla menu does the opposite and shows only outside Wargale mode.
        MaravillaMenu.Visibility = wargale ? Visibility.Collapsed : Visibility.Visible;
        Title = $"Legend — {_profile.Name}{(_wargale.HasState ? $" ({_wargale.Mode})" : "")}";
        RefreshWargalePause(); WargaleContextText.Text = _wargale.HasState ? $"{_wargale.CharacterName} · {(_wargale.Mode == "shared" ? "Shared world" : "Private world")} · Day {_wargale.Day} · {(_wargale.Running ? "Time flows" : "Paused")}" : "Wargale · enter a character to open your fieldbook";
        _statuses.SetWargaleMode(wargale);
        _wargaleMap?.Refresh(_wargale);
        _wargaleJournal?.Refresh(_wargale);
        _wargaleConversations?.Refresh();
        // Each pane is refreshed only if it has been created. The worlds pane also receives the
        // connection state.
        _wargaleResources?.Refresh(_wargale); _wargaleStorage?.Refresh(_wargale); _wargaleWeather?.Refresh(_wargale); _wargaleWorlds?.Refresh(_wargale, _session.IsConnected);
        // Reopens the chat pane automatically in Wargale mode when it has not been created yet,
        // the output panel exists and the saved layout for wargale-chat was visible.
        if (wargale && _wargaleChat is null && _floating.ContainsKey("output") &&
            (_store.WindowLayouts.GetValueOrDefault($"{_profile.Id}:floating:wargale-chat")?.IsVisible ?? false)) ShowWargaleChat();
    }
    internal void FeedWargale(string module, string payload)
    {
        // The display refreshes only when Feed returns true.
        if (_wargale.Feed(module, payload))
            RefreshWargale();
    }

    private void ShowWargaleMap()
    {
        InitializeFloatingControls();
        if (_wargaleMap is null)
        {
            // Any existing map panel under the "map" key is released, taken off the workspace and
            // its field cleared, so the Wargale map takes over that key.
            if (_floating.Remove("map", out var old)) { old.Release(); Workspace.Children.Remove(old); _mapPane = null; }
            _wargaleMap = new WargaleMapPane(_wargale);
            AddControl("map", "Field map", _wargaleMap, new System.Windows.Size(300, 260));
        }
        _wargaleMap.Refresh(_wargale);
        ShowControl("map");
    }

    internal void ShowWargaleJournal()
    {
        if (!WargaleMode) return;
        InitializeFloatingControls();
        if (_wargaleJournal is null)
        {
            // The journal sends its commands through SendWargaleReadCommand.
            _wargaleJournal = new WargaleJournalPane(command => SendWargaleReadCommand(command));
            AddControl("wargale-journal", "Field journal", _wargaleJournal, new System.Windows.Size(280, 220));
        }
        _wargaleJournal.Refresh(_wargale);
        ShowControl("wargale-journal");
    }
    internal void ShowWargaleConversations()
    {
        if (!WargaleMode) return;
        InitializeFloatingControls();
        if (_wargaleConversations is null)
        {
            _wargaleConversations = new WargaleConversationPane(_wargale);
            AddControl("wargale-conversations", "Conversations", _wargaleConversations, new System.Windows.Size(300, 200));
        }
        _wargaleConversations.Refresh();
        ShowControl("wargale-conversations");
    }
    internal void ShowWargaleChat()
    {
        if (!WargaleMode) return;
        InitializeFloatingControls();
        if (_wargaleChat is null)
        {
            _wargaleChat = new ChannelMessagePane(
                "Wargale Chat",
                "Also show global chat in Game",
                "Use CHAT message in the command bar to speak to players in every Wargale world.",
                showBoth =>
                {
                    // The option is saved and then applied to every open session window, so all
                    // chat panes agree.
                    _store.Settings.WargaleChatInGame = showBoth;
                    _store.Save();
                    foreach (var window in System.Windows.Application.Current.Windows.OfType<SessionWindow>())
                        window.ApplyWargaleChatOptions();
                },
                RenderLine,
                CreateChannelRun);
            AddControl("wargale-chat", "Wargale Chat", _wargaleChat, new System.Windows.Size(280, 190));
            // A newly built pane takes the current setting at once.
            ApplyWargaleChatOptions();
        }
        ShowControl("wargale-chat");
    }

    private void ApplyWargaleChatOptions() =>
        _wargaleChat?.ApplyAppearance(_store.Settings.WargaleChatInGame);

    private void WargaleChat_Click(object sender, RoutedEventArgs e) => ShowWargaleChat();

    private async Task SendWargaleReadCommand(string command)
    {
        string? hidden = NextReadCommandHidden();
        // When NextReadCommandHidden gives text, that text is sent instead of the pane's command.
        // On Wargale-mode profiles with non-blank text the echo is an empty string rather than
        // null.
        string? echo = _profile.UsesWargaleMode && !string.IsNullOrWhiteSpace(hidden) ? "" : null;
        await _session.SendLineAsync(hidden ?? command, echo, markReadInput: true);
    }
    private void WargaleJournal_Click(object sender, RoutedEventArgs e) => ShowWargaleJournal();
    private void WargaleConversation_Click(object sender, RoutedEventArgs e) => ShowWargaleConversations();

    internal void ShowWargaleResources()
    {
        if (!WargaleMode) return;
        InitializeFloatingControls();
        if (_wargaleResources is null)
        {
            // The resources, storage, weather and worlds panes are kept in fields, so
            // RefreshWargale updates them after their first creation.
            _wargaleResources = new WargaleResourcesPane();
            AddControl("wargale-resources", "Local resources", _wargaleResources, new System.Windows.Size(180, 100));
        }
        _wargaleResources.Refresh(_wargale);
        ShowControl("wargale-resources");
    }
    internal void ShowWargaleStorage()
    {
        if (!WargaleMode) return;
        InitializeFloatingControls();
        if (_wargaleStorage is null)
        {
            _wargaleStorage = new WargaleStoragePane();
            AddControl("wargale-storage", "Nearby storage", _wargaleStorage, new System.Windows.Size(210, 100));
        }
        _wargaleStorage.Refresh(_wargale);
        ShowControl("wargale-storage");
    }
    internal void ShowWargaleWeather()
    {
        if (!WargaleMode) return;
        InitializeFloatingControls();
        if (_wargaleWeather is null)
        {
            _wargaleWeather = new WargaleWeatherPane();
            AddControl("wargale-weather", "Weather", _wargaleWeather, new System.Windows.Size(165, 105));
        }
        _wargaleWeather.Refresh(_wargale);
        ShowControl("wargale-weather");
    }
    internal void ShowWargaleWorlds()
    {
        if (!WargaleMode) return;
        InitializeFloatingControls();
        if (_wargaleWorlds is null)
        {
            // The worlds pane calls SwitchWargaleWorld when a world is chosen.
            _wargaleWorlds = new WargaleWorldsPane(SwitchWargaleWorld);
            AddControl("wargale-worlds", "Worlds", _wargaleWorlds, new System.Windows.Size(170, 78));
        }
        _wargaleWorlds.Refresh(_wargale, _session.IsConnected);
        ShowControl("wargale-worlds");
    }
}
