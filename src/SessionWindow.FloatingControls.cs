/*
 * Tracks the game session's connection state to show a disconnection notice and optionally close
 * the window, and builds the floating panels (game output, command line, roundtime, hands,
 * compass, statuses) on the workspace canvas. Session state changes are marshalled onto the
 * dispatcher, and a version counter cancels queued closes once the state moves on.
 * InitializeFloatingControls is a no-op once panels exist or the session is closing, and
 * ShowControl and the reset handler call it first. Indicator changes drive RefreshIndicators,
 * which starts or stops the roundtime gauge timer. CloseFloatingControls unhooks these handlers
 * and removes all panels, and Game_KeyDown routes shortcuts, page scrolling and function-key
 * macros.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Legend.Native.Models;
using Legend.Native.Services;

using Clipboard = System.Windows.Clipboard;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;

namespace Legend.Native;

public partial class SessionWindow : Window
{
    /// <summary>
    /// While true, a Disconnected state is only recorded in _disconnectDuringConnect and no notice
    /// is shown.
    /// </summary>
    private bool _connectingSession;
    private bool _disconnectDuringConnect;
    /// <summary>
    /// Set by a Connected state, so the notice appears only for a disconnect that follows a real
    /// connection; a failed first attempt shows nothing.
    /// </summary>
    private bool _wasConnected;
    /// <summary>
    /// Incremented whenever the notice is cleared or shown. A queued close keeps the value it saw
    /// and gives up if it has changed, e.g. a reconnect between queueing at 3 and running bumps it
    /// to 4, so the close for 3 is dropped.
    /// </summary>
    private int _connectionNoticeVersion;
    /// <summary>
    /// Version of a close held back because the window was disabled; it is queued again when the
    /// window becomes enabled.
    /// </summary>
    private int? _pendingDisconnectClose;

    private void InitializeDisconnectionNotice()
    {
        // Dispatcher.Invoke blocks the raising thread until the UI update has run, so states are
        // handled in the order they arrive.
        _session.StateChanged += state => Dispatcher.Invoke(() => UpdateDisconnectionNotice(state));
        IsEnabledChanged += (_, _) =>
        {
            // Retries a close that was held back while the window was disabled, using the version
            // it was queued with.
            if (IsEnabled && _pendingDisconnectClose is { } version)
                QueueDisconnectClose(version);
        };
    }

    private void ClearDisconnectionNotice()
    {
        // Bumping the version makes any close already queued see a mismatch and skip.
        _connectionNoticeVersion++;
        _pendingDisconnectClose = null;
        DisconnectedNotice.Visibility = Visibility.Collapsed;
    }

    private void UpdateDisconnectionNotice(string state)
    {
        // Once the session is tearing down, state changes are ignored so the notice cannot
        // reappear.
        if (_sessionClosing) return;
        if (state == "Connected")
        {
            _wasConnected = true;
            ClearDisconnectionNotice();
            return;
        }

        // Any state starting with "Connecting", in any letter case, begins a fresh attempt: the
        // earlier connection and the disconnect-during-connect flag are forgotten.
        if (state.StartsWith("Connecting", StringComparison.OrdinalIgnoreCase))
        {
            _wasConnected = false;
            _disconnectDuringConnect = false;
            ClearDisconnectionNotice();
            return;
        }
        // Every other state leaves the notice as it is.
        if (state != "Disconnected") return;
        if (_connectingSession)
        {
            _disconnectDuringConnect = true;
            return;
        }
        _disconnectDuringConnect = false;
        // A disconnect that had no prior connection, such as a failed connect, shows no notice.
        if (!_wasConnected) return;

        _wasConnected = false;
        // Fresh version for this disconnect; the queued close compares against it.
        var version = ++_connectionNoticeVersion;
        DisconnectedNoticeText.Text = "You are no longer connected to the game.";
        DisconnectedNotice.Visibility = Visibility.Visible;
        SetStatus(StateText, "Disconnected", "Danger");
        // A leading newline is added only when output is mid-line, so the message always starts on
        // its own line.
        Append((_atLineStart ? "" : "\n") + "[Legend] Disconnected from the game.\n", true);
        if (_store.Settings.CloseWindowOnDisconnect)
            QueueDisconnectClose(version);
    }

    private void QueueDisconnectClose(int version)
    {
        _pendingDisconnectClose = version;
        // Background priority lets pending rendering and input run before the close check.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
        {
            // Cancels if the window is closing, the notice was cleared or replaced, a connect is
            // underway, the session reconnected, or the setting was turned off meanwhile. The
            // pending marker is cleared only while it still belongs to this version.
            if (_sessionClosing || version != _connectionNoticeVersion || _connectingSession || _session.IsConnected
                || !_store.Settings.CloseWindowOnDisconnect)
            {
                if (_pendingDisconnectClose == version) _pendingDisconnectClose = null;
                return;
            }
            // The pending marker stays set, so the IsEnabledChanged handler queues this close
            // again later.
            if (!IsEnabled) return;
            _pendingDisconnectClose = null;
            Close();
        }));
    }

    internal IReadOnlyDictionary<string, FloatingPanel> FloatingControls => _floating;
    internal SessionIndicators Indicators => _indicators;
    internal Canvas PanelWorkspace => Workspace;
    internal const double DefaultHandsWidth = 782;
    private TextBlock? _leftHandText;
    private TextBlock? _rightHandText;
    private TextBlock? _handDetails;

    internal Rect DefaultControlBounds(string kind)
    {
        // Math.Max(1, …) keeps the sizes positive before the canvas has been measured and
        // ActualWidth is still 0.
        var width = Math.Max(1, Workspace.ActualWidth);
        var height = Math.Max(1, Workspace.ActualHeight);
        // Example with a 1000×700 workspace: rtWidth = clamp(988 × 0.28 × 0.4 = 110.66, 104, 128)
        // = 110.66. handsWidth = clamp(883.3, 280, 782) = 782. secondaryTop = 602, so roundtime
        // sits at (0, 602) and hands at (116.66, 602).
        var rtWidth = Math.Clamp((width - 12) * 0.28 * 0.4, 104d, 128d);
        var handsWidth = Math.Clamp(width - rtWidth - 6, 280d, DefaultHandsWidth);
        // Bottom row for roundtime and hands, 98 above the bottom edge; statuses, timer, compass
        // and output are placed relative to it.
        var secondaryTop = Math.Max(0, height - 98);
        return kind switch
        {
            "output" => new Rect(0, 0, width, Math.Max(120, secondaryTop - 48)),
            "command" => new Rect(0, Math.Max(0, height - 56), width, 56),
            "roundtime" => new Rect(0, secondaryTop, rtWidth, 36),
            "hands" => new Rect(rtWidth + 6, secondaryTop, handsWidth, 36),
            "statuses" => new Rect(0, Math.Max(0, secondaryTop - 42), Math.Min(390, Math.Max(200, width - 166)), 36),
            "timer" => new Rect(Math.Max(0, (width - 220) / 2), Math.Max(0, secondaryTop - 82), Math.Min(220, width), 82),
            "compass" => new Rect(Math.Max(0, width - 132), Math.Max(0, secondaryTop - 60), 132, 100),
            "vitals" => new Rect(30, 30, Math.Min(300, width), Math.Min(110, height)),
            "wargale-journal" => new Rect(35, 25, Math.Min(390, width), Math.Min(460, height)),
            "wargale-conversations" => new Rect(60, 50, Math.Min(480, width), Math.Min(310, height)),
            "wargale-chat" => new Rect(60, 50, Math.Min(480, width), Math.Min(310, height)),
            "wargale-resources" => new Rect(Math.Max(0, width - 285), 0, Math.Min(280, width), Math.Min(215, height)),
            "wargale-storage" => new Rect(Math.Max(0, width - 285), Math.Min(220, Math.Max(0, height - 185)), Math.Min(280, width), Math.Min(185, height)),
            "wargale-weather" => new Rect(Math.Max(0, width - 285), Math.Min(410, Math.Max(0, height - 160)), Math.Min(235, width), Math.Min(132, height)),
            "wargale-worlds" => new Rect(Math.Max(0, width - 285), Math.Min(575, Math.Max(0, height - 115)), Math.Min(220, width), Math.Min(82, height)),
            "map" => new Rect(30, 20, Math.Min(700, width), Math.Min(520, height)),
            _ => new Rect(30, 30, Math.Min(520, width), Math.Min(320, height))
        };
    }

    private void InitializeFloatingControls()
    {
        // Runs once: later calls return while panels exist, and nothing is built after closing has
        // begun.
        if (_floating.Count > 0 || _sessionClosing) return;
        // The frames are detached from the staging container first because a WPF element can have
        // only one parent.
        ControlStaging.Children.Remove(TerminalFrame);
        ControlStaging.Children.Remove(CommandFrame);
        AddControl("output", "Game", TerminalFrame, new Size(240, 120));
        Output.ContextMenu = _floating["output"].BuildMenu(true);
        AddControl("command", "Command", CommandFrame, new Size(280, 50));
        CommandBox.ContextMenu = _floating["command"].BuildMenu(false, CommandBox);
        // The saved roundtime and hands layouts are read before those panels are added, for the
        // adjacency check below.
        var hasOldRoundtime = _store.WindowLayouts.TryGetValue(_profile.Id + ":floating:roundtime", out var oldRoundtime);
        _ = _store.WindowLayouts.TryGetValue(_profile.Id + ":floating:hands", out var oldHands);
        AddControl("roundtime", "RT", _gauge, new Size(104, 32));
        AddControl("hands", "Hands", HandsCard(), new Size(280, 32));
        AddControl("compass", "Compass", _compass, new Size(100, 80));
        AddControl("statuses", "Status", _statuses, new Size(150, 36));
        // If both saved layouts are layout version 2 or 3 and hands sat 6 px right of roundtime at
        // the same top (each within 2 px), hands is moved to stay 6 px right of roundtime's
        // restored bounds. Example: roundtime left 0, width 110 and hands left 116 gives a
        // difference of 0, so the check passes.
        if (hasOldRoundtime && oldRoundtime != null && oldRoundtime.LayoutVersion is >= 2 and < 4 && oldHands != null &&
            oldHands.LayoutVersion is >= 2 and < 4 &&
            Math.Abs(oldHands.Left - oldRoundtime.Left - oldRoundtime.Width - 6) <= 2 &&
            Math.Abs(oldHands.Top - oldRoundtime.Top) <= 2)
        {
            var roundtime = _floating["roundtime"].Bounds;
            var hands = _floating["hands"].Bounds;
            _floating["hands"].SetBounds(new Rect(roundtime.Right + 6, roundtime.Top, hands.Width, hands.Height));
        }
        // Adds an item to the hands panel's own context menu that opens the hand details panel.
        var details = new MenuItem { Header = "Hand update details…" };
        details.Click += HandUpdates_Click;
        _floating["hands"].ContextMenu!.Items.Add(details);
        _indicators.Changed += RefreshIndicators;
        _gaugeTimer.Tick += GaugeTick;
        // The first refresh fills the displays and starts the gauge timer if roundtime remains.
        RefreshIndicators();
        RestoreOptionalControls();
    }

    private void AddControl(string kind, string label, FrameworkElement content, Size minimum)
    {
        // The layout key is profile id + ":floating:" + kind, matching the keys read in
        // InitializeFloatingControls. The lambda lets the panel recompute defaults against the
        // current workspace size.
        var panel = new FloatingPanel(Workspace, _store, _profile.Id + ":floating:" + kind, kind, label, content, minimum, () => DefaultControlBounds(kind));
        panel.KeyboardAdjustmentStarted += mode => SetStatus(StateText, (mode == "move" ? "Move" : "Resize") + " " + label + ": arrow keys; Shift for smaller steps; Enter or Esc finishes.", "Info");
        panel.KeyboardAdjustmentFinished += () =>
        {
            SetStatus(StateText, "Layout saved.", "Info");
            _keyboardNavigation = false;
            // Ending a keyboard move or resize hands focus back to the command box.
            QueueCommandFocus();
        };
        // Dictionary.Add throws on a duplicate kind, so each kind can be added only once.
        _floating.Add(kind, panel);
        Workspace.Children.Add(panel);
        panel.Restore(DefaultControlBounds(kind), false);
    }

    private FrameworkElement HandsCard()
    {
        // Star columns split the width equally between the two hands, and the Auto middle column
        // holds a 1 px divider.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        // The out parameters keep the hand TextBlocks in fields so RefreshIndicators can update
        // them.
        var left = HandCard("L", out _leftHandText);
        grid.Children.Add(left);
        var divider = new Border { Width = 1, Margin = new Thickness(4, 3, 4, 3) };
        divider.SetResourceReference(Border.BackgroundProperty, "Line");
        Grid.SetColumn(divider, 1);
        grid.Children.Add(divider);
        var right = HandCard("R", out _rightHandText);
        Grid.SetColumn(right, 2);
        grid.Children.Add(right);
        return grid;
    }

    private static FrameworkElement HandCard(string letter, out TextBlock text)
    {
        var grid = new Grid { Margin = new Thickness(8, 0, 8, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(23) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        var label = new TextBlock
        {
            Text = letter,
            FontFamily = new FontFamily("Georgia"), FontSize = 18,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Screen readers announce "Left hand" or "Right hand" instead of the single letter.
        AutomationProperties.SetName(label, letter == "L" ? "Left hand" : "Right hand");
        label.SetResourceReference(TextBlock.ForegroundProperty, "Gold");
        grid.Children.Add(label);
        text = new TextBlock
        {
            Text = "Not reported yet", FontSize = 13, TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.None, VerticalAlignment = VerticalAlignment.Center
        };
        text.SetResourceReference(TextBlock.ForegroundProperty, "Text");
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        return grid;
    }

    /// <summary>
    /// Pushes every indicator value into its display. The hand fields are null until HandsCard
    /// runs, and the details field until the details panel is first opened, hence the checks.
    /// </summary>
    private void RefreshIndicators()
    {
        _gauge.Update(_indicators.Remaining, _indicators.Fraction, _indicators.HasRoundtime);
        _compass.Update(_indicators.Exits, _indicators.HasExitData);
        _statuses.Update(_indicators.Statuses, _indicators.HasStatusData);
        if (_leftHandText != null)
        {
            _leftHandText.Text = SessionIndicators.HandDisplay(_indicators.LeftHand);
            // The tooltip shows the raw reported value, or a hint when nothing has been received.
            _leftHandText.ToolTip = _indicators.LeftHand ?? "No left-hand update received. Right-click for details.";
        }
        if (_rightHandText != null)
        {
            _rightHandText.Text = SessionIndicators.HandDisplay(_indicators.RightHand);
            _rightHandText.ToolTip = _indicators.RightHand ?? "No right-hand update received. Right-click for details.";
        }
        if (_handDetails != null)
            _handDetails.Text = _indicators.HandStatusDetails;
        // The gauge timer runs only while roundtime remains and the session is open.
        if (_sessionClosing || _indicators.Remaining <= 0) _gaugeTimer.Stop();
        else _gaugeTimer.Start();
    }

    private void GaugeTick(object? sender, EventArgs e)
    {
        _gauge.Update(_indicators.Remaining, _indicators.Fraction, _indicators.HasRoundtime);
        // Stops at zero so the timer does not keep ticking with nothing to count down.
        if (_indicators.Remaining <= 0) _gaugeTimer.Stop();
    }

    private void ShowControl(string kind, bool focus = false)
    {
        InitializeFloatingControls();
        // Unknown kinds are ignored, so a missing panel simply does nothing.
        if (!_floating.TryGetValue(kind, out var panel)) return;
        panel.Show();
        if (!focus) return;
        // Window activation is skipped when LEGEND_VERIFY is "1". Focus goes to the command box
        // whichever panel was shown.
        if (Environment.GetEnvironmentVariable("LEGEND_VERIFY") != "1") Activate();
        CommandBox.Focus();
    }

    private void ShowOutput_Click(object s, RoutedEventArgs e) => ShowControl("output");
    private void ShowCommand_Click(object s, RoutedEventArgs e) => ShowControl("command", true);
    private void ShowRoundtime_Click(object s, RoutedEventArgs e) => ShowControl("roundtime");
    private void ShowHands_Click(object s, RoutedEventArgs e) => ShowControl("hands");
    private void ShowCompass_Click(object s, RoutedEventArgs e) => ShowControl("compass");
    private void ShowStatuses_Click(object s, RoutedEventArgs e) => ShowControl("statuses");

    private void HandUpdates_Click(object s, RoutedEventArgs e)
    {
        // The details panel is created on first request and reused afterwards.
        if (!_floating.ContainsKey("hand-details"))
        {
            _handDetails = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(12), FontSize = 13 };
            _handDetails.SetResourceReference(TextBlock.ForegroundProperty, "Text");
            AddControl("hand-details", "Hand update details", _handDetails, new Size(260, 200));
        }
        // Refreshing before showing fills the newly created TextBlock.
        RefreshIndicators();
        ShowControl("hand-details");
    }

    private void ResetFloating_Click(object s, RoutedEventArgs e)
    {
        InitializeFloatingControls();
        // Every existing panel, including hand details once created, returns to its default bounds
        // and is shown before the store is saved.
        foreach (var entry in _floating)
        {
            entry.Value.Restore(DefaultControlBounds(entry.Key), true);
            entry.Value.Show();
        }
        _store.Save();
    }

    private void Workspace_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Each panel is constrained to the resized workspace.
        foreach (var panel in _floating.Values) panel.Constrain();
    }

    private async void Game_KeyDown(object s, KeyEventArgs e)
    {
        // With Alt held, WPF reports Key.System and puts the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // Keys another handler already consumed are left alone.
        if (e.Handled) return;
        if (key == Key.R && Keyboard.Modifiers == ModifierKeys.Control)
        {
            e.Handled = true;
            ToggleRestMode();
            return;
        }
        if (key == Key.Escape && _scripts.IsRunning && _store.Settings.StopScriptsWithEscape)
        {
            e.Handled = true;
            _scripts.Stop();
            return;
        }
        // PageUp and PageDown without modifiers scroll the game output, except when focus is
        // inside one of these panes, which keep the keys.
        if ((key == Key.PageUp || key == Key.PageDown) && Keyboard.Modifiers == ModifierKeys.None
            && _pbrPane?.IsKeyboardFocusWithin != true && _wargaleJournal?.IsKeyboardFocusWithin != true
            && _wargaleConversations?.IsKeyboardFocusWithin != true && _wargaleChat?.IsKeyboardFocusWithin != true)
        {
            e.Handled = true;
            ScrollOutputPage(key == Key.PageUp ? -1 : 1);
            return;
        }
        // Numpad digits and operators return before macro lookup and shortcuts, unhandled.
        if (key is >= Key.NumPad0 and <= Key.NumPad9 or Key.Multiply or Key.Add or Key.Subtract or Key.Decimal or Key.Divide)
            return;
        // A macro fires only where the focused element allows it and a binding or default action
        // exists. e.IsRepeat is passed on for held keys.
        if (CanUseMacro(Keyboard.FocusedElement as System.Windows.DependencyObject) &&
            HandlesFunctionKey(key, Keyboard.Modifiers))
        {
            // Handled is set before the await because an async void handler returns to WPF at its
            // first await.
            e.Handled = true;
            await InvokeMacroAsync(MacroKeys.FromKey(key, Keyboard.Modifiers), e.IsRepeat);
            return;
        }
        if (key == Key.F && Keyboard.Modifiers == ModifierKeys.Control)
        {
            e.Handled = true;
            ShowOutputSearch();
            return;
        }
        if (key == Key.F6 && Keyboard.Modifiers == ModifierKeys.None)
        {
            e.Handled = true;
            ShowControl("command", true);
        }
    }

    private void CloseFloatingControls()
    {
        // The closing flag is set first so state updates, indicator refreshes and
        // InitializeFloatingControls all stop acting. Timers and event handlers are then detached
        // and the panels released and removed.
        _sessionClosing = true;
        _gaugeTimer.Stop();
        _gaugeTimer.Tick -= GaugeTick;
        _indicators.Changed -= RefreshIndicators;
        _customTimer.Stop();
        _customTimer.Tick -= CustomTimerTick;
        _customTimerClock.Reset();
        _customTimerRequest = null;
        foreach (var panel in _floating.Values) panel.Release();
        Workspace.Children.Clear();
        _floating.Clear();
    }
    internal Func<string, int, int, string>? MacroQuestionForVerification { get; set; }
    internal bool HandlesFunctionKey(Key key, ModifierKeys modifiers)
    {
        // True only when the key and modifiers map to a macro id that has a non-empty binding or a
        // default action.
        var id = MacroKeys.FromKey(key, modifiers);
        return id != null && HasMacro(id);
    }
    private void FunctionKeys_Click(object sender, RoutedEventArgs e)
    {
        new FunctionKeysWindow(_store, _profile) { Owner = this }.ShowDialog();
    }

    private bool HasMacro(string id)
    {
        // Bindings are fetched on every call, so edits made in the function keys window take
        // effect on the next key press.
        var bindings = MacroKeys.ReadBindings(_store, _profile.Id);
        var value = bindings.GetValueOrDefault(id);
        return value is { Length: > 0 } || MacroKeys.DefaultAction(id) != null;
    }
    /// <summary>
    /// Looks up the key with no modifiers.
    /// </summary>
    internal Task<bool> InvokeFunctionKeyAsync(Key key, bool repeat = false)
        => InvokeMacroAsync(MacroKeys.FromKey(key, ModifierKeys.None), repeat);
}
