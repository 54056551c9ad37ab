    /*
     * Connects the session window to the Maravilla map protocol, keeps the output pane either
     * following new text or holding the reader's place, provides find-in-output, and hosts the PBR
     * communicator pane. Map tracking depends on several flags: host or identity detection, room
     * readiness, panel visibility, connection state and stopping. UpdateMapAvailability recomputes
     * these flags and then hands off to a single-flight SyncMapTrackingAsync loop, which applies
     * the protocol's Enabled state and writes any pending location request. Connection and request
     * version counters let async writes and deferred dispatcher callbacks detect that newer state
     * has replaced them. For output, user scrolling, selection and search all pause following,
     * appends count unread lines, and ResumeLiveOutput returns to the end.
     */
    using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Legend.Native.Models;
using Legend.Native.Services;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using Button = System.Windows.Controls.Button;

namespace Legend.Native;

public partial class SessionWindow : Window
{
    /// <summary>
    /// Each call attaches a full set of handlers, so this runs once per window. Detection starts
    /// from the profile host, but a later identity status can also set it.
    /// </summary>
    private void InitializeMaps()
    {
        _maravillaDetected = MaravillaMapProtocol.IsHost(_profile.Host);
        // Session state changes are marshalled through Dispatcher.Invoke, so the map flags are
        // only touched on the UI thread.
        _session.StateChanged += state => Dispatcher.Invoke(() =>
        {
            if (state == "Disconnected" || state.StartsWith("Connecting", StringComparison.OrdinalIgnoreCase))
            {
                // A refused or interrupted connection may still produce late bytes. Discard every
                // buffer and hidden handshake so the next attempt starts from a new session.
                ResetMapConnection();
                return;
            }
            // Only "Connected" triggers a recheck; other states such as an established login fall
            // through without action.
            if (state == "Connected") UpdateMapAvailability();
        });
        _session.MudStatusReceived += status => Dispatcher.Invoke(() =>
        {
            // Status lines that are not the Maravilla identity are ignored. An identity marks the
            // server as Maravilla whatever the configured host is.
            if (!MaravillaMapProtocol.IsIdentity(status)) return;
            _maravillaDetected = true;
            UpdateMapAvailability();
            // In "auto" wizard mode the identity starts a fire-and-forget wizard request, unless
            // one has already been requested.
            if (_profile.WizardMode == "auto" && !_indicators.WizardRequested) _ = RequestWizardUpdatesAsync();
        });
        _room.Changed += () =>
        {
            // A parsed room counts as proof of being in game only while connected to a detected
            // Maravilla server.
            if (!_room.HasRoom || !_session.IsConnected || !_maravillaDetected) return;
            _mapRoomReady = true;
            RequestMapLocation();
        };
        _mapReadiness.RoomObserved += () =>
        {
            // A room seen by the readiness detector proves readiness only when the loaded atlas
            // knows it as a public room, unless readiness was already established.
            if (!_mapRoomReady && (_mapProtocol.Atlas is not { } atlas || !_mapReadiness.HasPublicRoom(atlas))) return;
            _mapRoomReady = true;
            RequestMapLocation();
        };
        _mapProtocol.Location += (area, key, unknown) =>
        {
            // A location reply places the marker and also proves the player is in game.
            _mapPane?.SetLocation(area, key, unknown);
            _mapRoomReady = true;
            UpdateMapAvailability();
        };
        ThemeService.AppearanceChanged += RefreshMapAppearance;
        // AppearanceChanged is static, so removing the handler on Closed stops it from keeping
        // this window referenced.
        Closed += (_, _) => ThemeService.AppearanceChanged -= RefreshMapAppearance;
    }

    private void RefreshMapAppearance() => _mapPane?.RefreshAppearance();

    private void ShowMap_Click(object sender, RoutedEventArgs e) => ShowMap();

    internal void ShowMap()
    {
        // Wargale mode uses its own map and never creates the MapPane.
        if (WargaleMode) { ShowWargaleMap(); return; }
        InitializeFloatingControls();
        // The pane and its handlers are created only once and then reused on every later show.
        if (_mapPane is null)
        {
            // The compact preference is keyed by the profile id string; a profile without a saved
            // entry gets the dictionary's default value.
            _mapPane = new MapPane(_store.CompactMapWorlds.GetValueOrDefault(_profile.Id.ToString()));
            _mapPane.DisplayModeChanged += compact =>
            {
                _store.CompactMapWorlds[_profile.Id.ToString()] = compact;
                // IO and access failures while saving are reported in the status bar instead of
                // being thrown; any other exception propagates.
                try { _store.Save(); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { SetStatus(StateText, "Map view changed, but the preference could not be saved.", "Danger"); }
            };
            _mapPane.StartTrackingRequested += () =>
            {
                if (!_session.IsConnected || !_maravillaDetected) return;
                // The dialog defaults to No. Only an explicit Yes marks the room ready by hand and
                // queues a request.
                if (MessageBox.Show(this,
                    "Are you already logged into your character?\n\nChoose Yes to ask Maravilla for your map location. Do not do this at a login or password prompt.",
                    "Start map tracking", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
                _mapRoomReady = true;
                RequestMapLocation();
            };
            _mapPane.RefreshRequested += () =>
            {
                RequestMapLocation();
                // A refresh both asks for a new location and reloads the atlas with refresh set.
                _ = LoadMapsAsync(refresh: true);
            };
            AddControl("map", "Map", _mapPane, new Size(340, 380));
            // Hiding or showing the floating map rechecks availability, and hiding it cancels
            // tracking.
            _floating["map"].IsVisibleChanged += (_, _) => UpdateMapAvailability();
        }
        ShowControl("map");
        UpdateMapAvailability();
    }

    private void UpdateMapAvailability()
    {
        if (WargaleMode) { _mapProtocol.Enabled = false; return; }
        // The atlas can finish loading after a public room was already seen, so readiness is
        // checked again here.
        if (!_mapRoomReady && _maravillaDetected && _session.IsConnected && _mapProtocol.Atlas is { } atlas && _mapReadiness.HasPublicRoom(atlas))
            _mapRoomReady = true;
        // Decoding runs only with the panel open, no stop in progress, a live connection, a
        // detected Maravilla server and a loaded atlas.
        _mapProtocol.Enabled = MapOpen && !_mapStopping && _session.IsConnected && _maravillaDetected && _mapProtocol.Atlas is not null;
        // The Start tracking offer appears only while connected to Maravilla with no proof of
        // being in game.
        _mapPane?.OfferStartTracking(_maravillaDetected && _session.IsConnected && !_mapRoomReady);
        if (!MapOpen)
        {
            // Cancel location requests while the panel is closed. The atlas remains cached.
            _mapLocationRequested = _mapLocationRequestPending = false;
            // Bumping the request version stops an in-flight send from clearing a request that is
            // made later.
            _mapRequestVersion++;
            _mapLoadCancellation?.Cancel();
            var flushedMap = _mapProtocol.Flush();
            // Partly decoded protocol text is shown as ordinary output instead of being lost,
            // except while the session is closing.
            if (flushedMap.Length > 0 && !_sessionClosing) Append(flushedMap, false);
            _mapPane?.SetLocation(null, null, false);
        }
        else if (!_maravillaDetected)
        {
            _mapPane?.SetNotice("Maps are available for Maravilla. Connect to MO to enable live location tracking.");
        }
        else
        {
            // The atlas loads lazily the first time the open panel sees a Maravilla server.
            if (_mapProtocol.Atlas is null) _ = LoadMapsAsync(false);
            if (!_session.IsConnected) _mapPane?.SetNotice("Connect and log in to Maravilla to show your map.");
            else if (!_mapRoomReady) _mapPane?.SetNotice("Your map appears after you enter the game. Already logged in? Choose Start tracking.");
        }
        // Every recomputation ends by syncing, which applies Enabled and sends any pending
        // request.
        _ = SyncMapTrackingAsync();
    }

    private void ObserveMapReadiness(string text)
    {
        // Incoming text reaches the readiness detector only while connected to a detected
        // Maravilla server.
        if (!_maravillaDetected || !_session.IsConnected) return;
        _mapReadiness.Feed(text);
        if (_mapProtocol.Atlas is not { } atlas || !_mapReadiness.HasPublicRoom(atlas)) return;
        _mapRoomReady = true;
        UpdateMapAvailability();
    }

    /// <summary>
    /// Requests are ignored until readiness is proven. This method only marks a request pending and
    /// bumps its version; the actual write happens in the sync loop started through
    /// UpdateMapAvailability.
    /// </summary>
    private void RequestMapLocation()
    {
        if (!_mapRoomReady || !_session.IsConnected || !_maravillaDetected) return;
        _mapLocationRequestPending = true;
        _mapRequestVersion++;
        if (MapOpen)
        {
            _mapPane?.SetLocation(null, null, false);
            _mapPane?.SetNotice("Requesting your location from Maravilla…");
        }
        UpdateMapAvailability();
    }

    /// <summary>
    /// While a sync is still running, callers receive the same task. The loop rereads every flag on
    /// each pass, so changes made in the meantime are picked up.
    /// </summary>
    private Task SyncMapTrackingAsync() => _mapSyncTask is { IsCompleted: false } ? _mapSyncTask : _mapSyncTask = SyncMapTrackingCoreAsync();

    /// <summary>
    /// Each pass snapshots the versions, applies Enabled, flushes on disable, and sends one request
    /// if one is pending. For example, the snapshot holds request version 4; while the write is
    /// awaited, a new request makes it 5. Pending then stays true and the next pass sends again.
    /// </summary>
    private async Task SyncMapTrackingCoreAsync()
    {
        while (true)
        {
            var connectionVersion = _mapConnectionVersion;
            var requestVersion = _mapRequestVersion;
            var requesting = _mapLocationRequestPending;
            var allowed = _session.IsConnected && MapOpen && !_mapStopping && _maravillaDetected && _mapProtocol.Atlas is not null;
            if (allowed != _mapProtocol.Enabled)
            {
                _mapProtocol.Enabled = allowed;
                if (!allowed)
                {
                    var leftoverMap = _mapProtocol.Flush();
                    if (leftoverMap.Length > 0 && !_sessionClosing) Append(leftoverMap, false);
                }
            }
            // Compare request versions after the write completes so a newer request made
            // meanwhile is not mistaken for the request that was just sent.
            if (!allowed || connectionVersion != _mapConnectionVersion || !requesting) return;
            var sent = await _session.WriteAsync(_mapProtocol.LocationRequest).ConfigureAwait(true);
            // If the connection was reset during the write, the result is dropped, because
            // ResetMapConnection has already cleared the state.
            if (connectionVersion != _mapConnectionVersion) return;
            // A failed write clears both request flags so no retry happens until something asks
            // again.
            if (!sent)
            {
                _mapLocationRequested = _mapLocationRequestPending = false;
                _mapPane?.SetNotice("Map location was not requested because the session is no longer connected.");
                return;
            }
            _mapLocationRequested = true;
            // Pending is cleared only if no newer request arrived during the write.
            if (requestVersion == _mapRequestVersion) _mapLocationRequestPending = false;
        }
    }

    private void ResetMapConnection()
    {
        // Flush partially decoded text before resetting so it is displayed rather than carried
        // into a later connection.
        var flushedMap = _mapProtocol.Flush();
        if (flushedMap.Length > 0 && !_sessionClosing) Append(flushedMap, false);
        // The new connection version makes any in-flight sync return after its write without
        // touching the new state.
        _mapConnectionVersion++;
        _mapRequestVersion++;
        _mapRoomReady = _mapLocationRequested = _mapLocationRequestPending = false;
        _mapStopping = false;
        // Detection falls back to the host check, so other hosts must send the identity again
        // after reconnecting.
        _maravillaDetected = MaravillaMapProtocol.IsHost(_profile.Host);
        _mapProtocol.Reset();
        _mapReadiness.Reset();
        _mapPane?.SetLocation(null, null, false);
        UpdateMapAvailability();
    }

    /// <summary>
    /// The stopping flag keeps Enabled false in both UpdateMapAvailability and the sync loop until
    /// ResetMapConnection clears it. Awaiting the sync waits for any in-flight write to finish.
    /// </summary>
    private async Task StopMapsAsync()
    {
        _mapStopping = true;
        _mapLoadCancellation?.Cancel();
        _mapProtocol.Enabled = false;
        await SyncMapTrackingAsync();
    }

    private async Task DisposeSessionAsync()
    {
        // Maps stop first so no location write is still running when the session is disposed.
        await StopMapsAsync();
        await _session.DisposeAsync();
    }

    internal async Task DisconnectMapsAndSessionAsync()
    {
        await StopMapsAsync();
        // Maps stop first so no location write is still running when the session disconnects.
        await _session.DisconnectAsync();
    }
    internal bool FollowingOutput => _followingOutput;
    /// <summary>
    /// Uses a 2-pixel tolerance, and content shorter than the viewport always counts. With extent
    /// 1000 and viewport 400, an offset of 598 is at the bottom.
    /// </summary>
    private bool OutputAtBottom =>
        Output.ExtentHeight <= Output.ViewportHeight + 2 ||
        Output.VerticalOffset >= Output.ExtentHeight - Output.ViewportHeight - 2;

    private void InitializeOutputReading()
    {
        WordSelection.Attach(Output);
        // Layout changes that leave a following view off the bottom queue another follow, except
        // during this window's own appends.
        Output.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler((_, e) =>
        {
            if (!_changingOutput && _followingOutput && !OutputAtBottom) QueueFollowOutput();
        }));
        // Wheel, scrollbar, scroll commands, navigation keys, touch and manipulation all mark
        // scroll intent. Passing true means events that are already handled still count.
        Output.AddHandler(Mouse.PreviewMouseWheelEvent, new MouseWheelEventHandler(Output_MouseWheel), true);
        Output.AddHandler(System.Windows.Controls.Primitives.ScrollBar.ScrollEvent,
            new System.Windows.Controls.Primitives.ScrollEventHandler((_, e) => { if (e.OriginalSource is System.Windows.Controls.Primitives.ScrollBar { Orientation: Orientation.Vertical }) BeginOutputScroll(); }), true);
        Output.AddHandler(CommandManager.PreviewExecutedEvent, new ExecutedRoutedEventHandler((_, e) =>
        {
            if (e.Command == System.Windows.Controls.Primitives.ScrollBar.LineUpCommand ||
                e.Command == System.Windows.Controls.Primitives.ScrollBar.LineDownCommand ||
                e.Command == System.Windows.Controls.Primitives.ScrollBar.PageUpCommand ||
                e.Command == System.Windows.Controls.Primitives.ScrollBar.PageDownCommand ||
                e.Command == System.Windows.Controls.Primitives.ScrollBar.ScrollToTopCommand ||
                e.Command == System.Windows.Controls.Primitives.ScrollBar.ScrollToBottomCommand ||
                e.Command == System.Windows.Controls.Primitives.ScrollBar.ScrollToVerticalOffsetCommand ||
                e.Command == System.Windows.Controls.Primitives.ScrollBar.DeferScrollToVerticalOffsetCommand) BeginOutputScroll();
        }), true);
        Output.PreviewKeyDown += (_, e) =>
        {
            if (e.Key is Key.Up or Key.Down or Key.PageUp or Key.PageDown or Key.Home or Key.End or Key.Left or Key.Right)
                BeginOutputScroll();
        };
        Output.PreviewTouchMove += (_, _) => BeginOutputScroll();
        Output.AddHandler(UIElement.ManipulationDeltaEvent,
            new EventHandler<ManipulationDeltaEventArgs>((_, _) => BeginOutputScroll()), true);
        // A non-empty selection pauses following so new output does not pull the view away from
        // the selected text.
        Output.SelectionChanged += (_, _) =>
        {
            if (_changingOutput || Output.Selection.IsEmpty) return;
            _followingOutput = false;
            UpdateReadingNotice();
        };
    }

    /// <summary>
    /// Handles the wheel itself: each 120 units of delta scroll WheelScrollLines × 16 pixels, or
    /// 90% of the viewport when the setting is negative (page mode). With 3 lines and delta 120,
    /// the target is the offset minus 48. Targets accumulate in _pendingWheelOffset, so quick
    /// notches add up before layout updates VerticalOffset.
    /// </summary>
    private void Output_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (e.Handled || e.Delta == 0) return;
        e.Handled = true;
        var lines = SystemParameters.WheelScrollLines;
        // A setting of zero turns wheel scrolling off; the event stays handled.
        if (lines == 0) return;
        var amount = lines < 0 ? Output.ViewportHeight * 0.9 : lines * 16.0;
        var maximum = Math.Max(0, Output.ExtentHeight - Output.ViewportHeight);
        var target = Math.Clamp((_pendingWheelOffset ?? Output.VerticalOffset) - e.Delta / 120.0 * amount, 0, maximum);
        // At an edge with nothing pending, the wheel leaves following untouched.
        if (target == Output.VerticalOffset && _pendingWheelOffset is null) return;
        BeginOutputScroll();
        _followingOutput = false;
        _pendingWheelOffset = target;
        Output.ScrollToVerticalOffset(target);
        UpdateReadingNotice();
    }

    /// <summary>
    /// Raises the intent flag with a new version. At ContextIdle, after input and layout, only the
    /// newest call settles the state, and following resumes only at the bottom with no selection.
    /// </summary>
    private void BeginOutputScroll()
    {
        _outputScrollIntent = true;
        var version = ++_outputScrollIntentVersion;
        Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, () =>
        {
            if (_sessionClosing || version != _outputScrollIntentVersion) return;
            _outputScrollIntent = false;
            _pendingWheelOffset = null;
            _followingOutput = OutputAtBottom && Output.Selection.IsEmpty;
            if (_followingOutput) _unreadOutputLines = 0;
            UpdateReadingNotice();
            if (_followingOutput) QueueFollowOutput();
        });
    }

    internal void ScrollOutputPage(int direction)
    {
        var maximum = Math.Max(0, Output.ExtentHeight - Output.ViewportHeight);
        // A positive direction pages forward; paging forward at the bottom does nothing.
        if (direction > 0 && Output.VerticalOffset >= maximum - 2) return;
        // Coalesce direct repeated clicks so an earlier pending clear intent cannot restore live
        // position after a later backward page has made Reading paused visible.
        _outputScrollIntent = true;
        _pendingWheelOffset = null;
        var version = ++_outputScrollIntentVersion;
        _followingOutput = false;
        // Pages by 90% of the viewport, and by at least one pixel.
        var amount = Math.Max(1, Output.ViewportHeight * 0.9);
        Output.ScrollToVerticalOffset(Math.Clamp(Output.VerticalOffset + direction * amount, 0, maximum));
        UpdateReadingNotice();
        Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, () =>
        {
            if (_sessionClosing || version != _outputScrollIntentVersion) return;
            _outputScrollIntent = false;
            // Only forward paging that reaches the bottom resumes following; backward paging
            // always stays paused.
            _followingOutput = direction > 0 && OutputAtBottom && Output.Selection.IsEmpty;
            if (_followingOutput) { _unreadOutputLines = 0; QueueFollowOutput(); }
            UpdateReadingNotice();
        });
    }

    private void QueueFollowOutput()
    {
        // At most one follow is queued, and every condition is checked again when it runs.
        if (_followOutputQueued || !_followingOutput || _outputScrollIntent || _sessionClosing) return;
        _followOutputQueued = true;
        // Loaded priority runs after layout, so ScrollToEnd sees the extent that includes the
        // appended text.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            _followOutputQueued = false;
            // Scrolling and an automatic ScrollToEnd can form a feedback loop.
            // Never issue this automatic command while the user has explicit scroll intent.
            if (!_followingOutput || _outputScrollIntent || _sessionClosing || !Output.Selection.IsEmpty) return;
            Output.ScrollToEnd();
        });
    }

    /// <summary>
    /// Must be paired with EndOutputAppend. _changingOutput makes the scroll and selection handlers
    /// ignore the append's own changes.
    /// </summary>
    private void BeginOutputAppend(out bool follow, out double offset)
    {
        follow = _followingOutput && Output.Selection.IsEmpty;
        // RichTextBox mutation can move the selected range, so remember it before appending
        // and restore it in EndOutputAppend.
        _selectedOutputRange = null;
        if (!Output.Selection.IsEmpty)
        {
            var oldParagraph = Output.Document.Blocks.LastBlock as Paragraph;
            // Only a selection reaching into the last paragraph, which the append may change, is
            // saved as character indexes. The end index is clamped to the last character.
            if (oldParagraph is null || Output.Selection.End.CompareTo(oldParagraph.ContentStart) >= 0)
            {
                var search = new OutputTextSearch(Output.Document);
                _selectedOutputRange = (search.IndexOf(Output.Selection.Start),
                    Math.Min(search.IndexOf(Output.Selection.End), Math.Max(0, search.Text.Length - 1)));
            }
        }
        offset = Output.VerticalOffset;
        _changingOutput = true;
    }

    private void EndOutputAppend(string text, bool follow, double offset)
    {
        try
        {
            // Restores the saved selection from its character indexes.
            if (_selectedOutputRange is { } range && range.End >= range.Start)
            {
                var selected = new OutputTextSearch(Output.Document).Range(range.Start, range.End - range.Start);
                Output.Selection.Select(selected.Start, selected.End);
            }
            if (!follow || _outputScrollIntent)
                _unreadOutputLines = (int)Math.Min(int.MaxValue, (long)_unreadOutputLines + text.Count(ch => ch == '\n'));
            if (follow) QueueFollowOutput();
            else
            {
                _followingOutput = false;
                // The saved offset is restored only when the user is not in the middle of
                // scrolling.
                if (!_outputScrollIntent) Output.ScrollToVerticalOffset(offset);
            }
            UpdateReadingNotice();
        }
        finally
        {
            // The finally block clears both values even if restoring the selection throws.
            _changingOutput = false;
            _selectedOutputRange = null;
        }
    }

    private void UpdateReadingNotice()
    {
        ReadingNotice.Visibility = _followingOutput ? Visibility.Collapsed : Visibility.Visible;
        // N0 adds digit grouping for the current culture, so 1234 shows as "1,234 new lines".
        ReadingNoticeText.Text = _unreadOutputLines <= 0
            ? "Reading paused · new output will not move your place"
            : $"Reading paused · {_unreadOutputLines:N0} new {(_unreadOutputLines == 1 ? "line" : "lines")}";
    }

    internal void ResumeLiveOutput()
    {
        _outputScrollIntent = false;
        _pendingWheelOffset = null;
        // Bumping the version discards settle callbacks that earlier scrolls have still queued.
        _outputScrollIntentVersion++;
        _followingOutput = true;
        _unreadOutputLines = 0;
        // Collapsing the selection to the end satisfies the empty-selection condition that
        // following requires.
        Output.Selection.Select(Output.Document.ContentEnd, Output.Document.ContentEnd);
        UpdateReadingNotice();
        QueueFollowOutput();
    }

    private void ResumeOutput_Click(object sender, RoutedEventArgs e)
    {
        ResumeLiveOutput();
        QueueCommandFocus();
    }

    private void FindOutput_Click(object sender, RoutedEventArgs e) => ShowOutputSearch();

    private void ShowOutputSearch()
    {
        ShowControl("output");
        FindBar.Visibility = Visibility.Visible;
        FindTextBox.Focus();
        FindTextBox.SelectAll();
    }

    private void CloseOutputSearch_Click(object sender, RoutedEventArgs e)
    {
        FindBar.Visibility = Visibility.Collapsed;
        CommandBox.Focus();
    }

    private void FindTextChanged(object sender, RoutedEventArgs e)
    {
        // Changed text resets the position, so the next search starts again from the first match.
        _lastSearchStart = -1;
        if (FindStatusText is not null) FindStatusText.Text = "Enter a word or phrase, then press Enter.";
    }

    private void FindNext_Click(object sender, RoutedEventArgs e) => FindOutput(false);
    private void FindPrevious_Click(object sender, RoutedEventArgs e) => FindOutput(true);

    private void FindText_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) { e.Handled = true; FindOutput(Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)); }
        else if (e.Key == Key.Escape) { e.Handled = true; FindBar.Visibility = Visibility.Collapsed; CommandBox.Focus(); }
    }

    /// <summary>
    /// All matches are recomputed from the document on each call. Next picks the first start after
    /// _lastSearchStart; previous picks the last start before it, or the last match when there is
    /// no earlier hit. With matches at 10, 40 and 90 and the last hit at 40, next gives 90; next
    /// again finds nothing and wraps to 10.
    /// </summary>
    internal bool FindOutput(bool previous)
    {
        var query = FindTextBox.Text;
        if (query.Length == 0) { FindStatusText.Text = "Type a word or phrase to find."; return false; }
        var search = new OutputTextSearch(Output.Document);
        var matchCase = FindMatchCase.IsChecked == true;
        var matches = search.Matches(query, matchCase);
        if (matches.Count == 0) { FindStatusText.Text = "No matches in the current output."; _lastSearchStart = -1; return false; }

        var index = previous
            ? matches.ToList().FindLastIndex(value => _lastSearchStart < 0 || value < _lastSearchStart)
            : matches.ToList().FindIndex(value => value > _lastSearchStart);
        var wrapped = index < 0;
        if (wrapped) index = previous ? matches.Count - 1 : 0;
        _lastSearchStart = matches[index];
        var range = search.Range(_lastSearchStart, query.Length);
        // Pausing following keeps the found match in place when new output arrives.
        _followingOutput = false;
        Output.Selection.Select(range.Start, range.End);
        range.Start.Paragraph?.BringIntoView();
        var selectedStart = _lastSearchStart;
        // Verify that the selection actually reached the visible output viewport and,
        // if it did not, scroll its character rectangle into view.
        Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, () =>
        {
            if (_sessionClosing || selectedStart != _lastSearchStart ||
                !string.Equals(Output.Selection.Text, query, matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase)) return;
            Output.UpdateLayout();
            var rectangle = Output.Selection.Start.GetCharacterRect(LogicalDirection.Forward);
            if (!rectangle.IsEmpty && (rectangle.Top < 0 || rectangle.Bottom > Output.ActualHeight))
                Output.ScrollToVerticalOffset(Math.Max(0, Output.VerticalOffset + rectangle.Top - Output.ViewportHeight / 2));
        });
        UpdateReadingNotice();
        FindStatusText.Text = $"Match {index + 1} of {matches.Count}" + (wrapped ? " · wrapped" : "");
        return true;
    }
    internal PbrCommunicatorPane? Communicator => _pbrPane;

    /// <summary>
    /// The pane is created lazily once. Its callback stores the communicator-only flag in the
    /// shared settings and reapplies it to every open SessionWindow.
    /// </summary>
    private PbrCommunicatorPane EnsureCommunicator()
    {
        if (_pbrPane is null)
        {
            _pbrPane = new PbrCommunicatorPane(only =>
            {
                _store.Settings.PbrCommunicatorOnly = only;
                _store.Save();
                foreach (var window in Application.Current.Windows.OfType<SessionWindow>()) window.ApplyPbrOptions();
            }, RenderLine, CreateChannelRun);
            ApplyPbrOptions();
        }
        return _pbrPane;
    }

    /// <summary>
    /// Missing colours fall back to the theme's TerminalText, and only that default colour key is
    /// passed to ThemeRun. Bold uses SemiBold; other text uses the configured terminal weight.
    /// </summary>
    private Run CreateChannelRun(AnsiSpan span)
    {
        var run = new Run(span.Text)
        {
            Foreground = span.Foreground is null ? FindBrush("TerminalText") : BrushFrom(span.Foreground),
            Background = span.Background is null ? null : BrushFrom(span.Background),
            FontWeight = span.Bold ? FontWeights.SemiBold : ThemeService.ResolveFontWeight(_store.Settings.TerminalFontWeight),
            FontSize = _store.Settings.FontSize
        };
        return ThemeRun(run, span.Foreground is null ? "TerminalText" : null, null);
    }

    private void ApplyPbrOptions() => _pbrPane?.ApplyAppearance(_store.Settings.PbrCommunicatorOnly);

    internal void ShowPbrCommunicator()
    {
        InitializeFloatingControls();
        // The floating control and its menu are built once. Copy and select-all are inserted at
        // the top and target the pane's output, then the highlight items are added and the menu
        // becomes that output's context menu.
        if (!_floating.ContainsKey("pbr"))
        {
            AddControl("pbr", "PBR communicator", EnsureCommunicator(), new Size(300, 210));
            var menu = _floating["pbr"].BuildMenu();
            menu.Items.Insert(0, new MenuItem
            {
                Header = "Copy selected text",
                Command = ApplicationCommands.Copy,
                CommandTarget = _pbrPane!.Output
            });
            menu.Items.Insert(1, new MenuItem
            {
                Header = "Select all messages",
                Command = ApplicationCommands.SelectAll,
                CommandTarget = _pbrPane.Output
            });
            HighlightSelectionMenu.AddTo(menu, _pbrPane.Output, _store);
            _pbrPane.Output.ContextMenu = menu;
        }
        ShowControl("pbr");
    }

    private void ShowPbrCommunicator_Click(object sender, RoutedEventArgs e) => ShowPbrCommunicator();
}
