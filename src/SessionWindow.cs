/*
 * Hosts one telnet game session in a window and turns what the connection delivers into styled,
 * themed text. Session events arrive off the UI thread and are marshalled through the Dispatcher.
 * Incoming text passes through the indicator, room, wizard-tag and map-protocol stages before ANSI
 * spans become Runs in the output document. A shared state string ("Disconnected", "Connecting…",
 * "Connected…") resets those parsers and trackers, layout and settings persist through the store,
 * and Wargale profiles get world-switch and pause controls that track pending requests against the
 * tracker's latest state.
 */
using Legend.Native.Models;
using Legend.Native.Services;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
namespace Legend.Native;

public partial class SessionWindow : Window
{
    /// <summary>
    /// Read only in the Loaded handler, so it must be set before the window loads to connect
    /// automatically once options and auto-logging are set up.
    /// </summary>
    public bool ConnectOnLoaded { get; set; }
    readonly SessionIndicators _indicators = new(null);
    readonly Dictionary<string, FloatingPanel> _floating = new();
    readonly DispatcherTimer _gaugeTimer = new(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(100) };
    readonly RoundtimeGauge _gauge = new();
    readonly CompassControl _compass = new();
    readonly StatusControl _statuses = new();
    InputCharacterInspection _inputInspection = InputCharacterInspection.Empty;
    readonly HighlightSoundPlayer _highlightSoundPlayer = new();
    readonly HashSet<MenuItem> _openInputMenus = new();
    readonly MaravillaMapProtocol _mapProtocol = new();
    readonly MaravillaRoomReadiness _mapReadiness = new();
    bool _followingOutput = true;
    int _lastSearchStart = -1;
    readonly PbrMessageRouter _pbrRouter = new();

    readonly DispatcherTimer _customTimer = new(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(100) };
    readonly Stopwatch _customTimerClock = new();
    readonly VitalsTracker _vitals = new();
    readonly WargaleTracker _wargale = new();
    /// <summary>
    /// Started together with _pausePending when a pause is sent, and stopped whenever that pending
    /// request is cleared.
    /// </summary>
    readonly DispatcherTimer _pauseTimeout = new() { Interval = TimeSpan.FromSeconds(8) };
    readonly PrefixedMessageRouter _wargaleChatRouter = new("[Chat] ");

    /// <summary>
    /// Sends "go &lt;mode&gt;", adding the character name only for "private", for example "go
    /// private &lt;name&gt;" or "go shared". Returns true once the line is sent, and false when
    /// there is no connection or tracker state, or when the send fails.
    /// </summary>
    async Task<bool> SwitchWargaleWorld(string mode)
    {
        if (!_session.IsConnected || !_wargale.HasState)
        {
            SetStatus(StateText, "Enter your character before entering the public world.", "Muted");
            return false;
        }
        var previous = _wargale.Mode;
        // Used only in the "Leaving" message: a private world is reported as "world 1", any other
        // as the tracker's World.
        var scope = _wargale.InPrivateWorld ? "world 1" : _wargale.World;
        if (mode == "private")
            _wargale.BeginPrivateChange();
        try
        {
            Append($"[Solo world] Leaving {scope}…\n", true);
            // The profile name is preferred, and the tracker's character is used when it is blank
            // or holds control characters, so such characters are never placed in the command
            // line.
            var name = _profile.Character?.Trim();
            if (string.IsNullOrWhiteSpace(name) || name.Any(char.IsControl))
                name = _wargale.Character;
            await _session.SendLineAsync($"go {mode}{(mode == "private" && !string.IsNullOrWhiteSpace(name) ? " " + name : "")}", true);
            return true;
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or ObjectDisposedException or OperationCanceledException)
        {
            if (mode == "private")
                _wargale.CancelPrivateChange(previous);
            SetStatus(StateText, "The connection ended before the world command could be sent.", "Muted");
            return false;
        }
    }
    readonly TelnetSession _session = new();
    readonly SessionLogger _logger = new();
    readonly AnsiParser _ansi = new();
    readonly ObservableCollection<GmcpDisplayEntry> _gmcpItems = new();
    /// <summary>
    /// Stays true until the first text of a new output line is appended, which is when the optional
    /// timestamp is added.
    /// </summary>
    bool _atLineStart = true;
    /// <summary>
    /// Holds the Runs of the output line being built; RenderLine redraws the paragraph from this
    /// list, and it is cleared whenever a new paragraph starts.
    /// </summary>
    readonly List<Run> _lineRuns = new();

    /// <summary>
    /// Handlers attached here use Dispatcher.Invoke, which blocks the session's calling thread
    /// until the UI has handled each event. Handlers registered later on the same event run after
    /// earlier ones.
    /// </summary>
    public SessionWindow(ConnectionProfile profile, AppStore store)
    {
        InitializeMacroInput();
        _room = new RoomTracker(profile.UsesWinMooWizard);
        _room.Changed += RefreshRoom;
        // A second GmcpReceived handler below feeds the indicators and the debug list, so every
        // GMCP message reaches both.
        _session.GmcpReceived += (module, payload) => Dispatcher.Invoke(() => FeedRoomAndVitals(module, payload));
        // Clears room and vitals data when a connection ends or a new one starts, so values from
        // the previous connection are not shown.
        _session.StateChanged += state =>
        {
            if (state == "Disconnected" || state.StartsWith("Connecting", StringComparison.OrdinalIgnoreCase))
                Dispatcher.Invoke(() => ResetRoomAndVitals());
        };
        // ThemeService's event is static and would keep this window referenced, which is why the
        // handler is removed on Closed.
        ThemeService.AppearanceChanged += ApplyRoomAppearance;
        Closed += (_, _) => ThemeService.AppearanceChanged -= ApplyRoomAppearance;
        // Uses BeginInvoke, so the logger does not wait for the UI, and a failure during shutdown
        // is not reported.
        _logger.Failed += message => Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!_sessionClosing)
                SetStatus(LoggingStateText, "Log stopped: " + message, "Danger");
        }));
        _wizardTags = new WizardTagFilter(profile.UsesWinMooWizard, false);
        _wizardTags.Metadata += _vitals.FeedWizard;
        InitializeComponent();
        InitializeHiddenInput();
        InitializeCommandFocus();
        InitializeOutputReading();
        _profile = profile;
        _store = store;
        _history = new CommandHistory(store.HistoryFor(profile.Id));
        // The engine is given the send callback, an output callback that echoes text on the UI
        // thread with a "[Script] " prefix, and the store's script variables.
        _scripts = new WizardScriptEngine(SendScriptCommandAsync, text => Dispatcher.Invoke(() => Append("[Script] " + text, true)), store.ScriptVariables);
        InitializeRestMode();
        Title = "Legend — " + profile.Name;
        WorldName.Text = profile.Name;
        // Shows "host:port", or "Unsaved session" when no host is set.
        ProfileText.Text = HeaderEndpoint.Text = string.IsNullOrWhiteSpace(profile.Host) ? "Unsaved session" : $"{profile.Host}:{profile.Port}";
        ApplyAppearance();
        ApplyWorldAccent();
        GmcpList.ItemsSource = _gmcpItems;
        RestoreLayout();
        _session.TextReceived += s => Dispatcher.Invoke(() => ReceiveGameText(s));
        _session.StateChanged += s =>
        {
            // The state is logged on the session's thread before the UI update is dispatched.
            _logger.WriteEvent(s);
            Dispatcher.Invoke(() => UpdateConnectionState(s));
        };
        _scripts.StatusChanged += s => Dispatcher.Invoke(() =>
        {
            // Maps the script status to a colour: "Completed" gives Success, any status containing
            // "error" gives Danger, "Stopped" gives Muted, and all others give Info.
            SetStatus(ScriptStateText, "Script: " + s.ToLowerInvariant(),
                s.Equals("Completed", StringComparison.OrdinalIgnoreCase) ? "Success"
                : s.Contains("error", StringComparison.OrdinalIgnoreCase) ? "Danger"
                : s.Equals("Stopped", StringComparison.OrdinalIgnoreCase) ? "Muted"
                : "Info");
            UpdateScriptPresentation(s);
            if (s is "Completed" or "Stopped")
            {
                Append(s == "Completed" ? "[Legend] Script finished.\n" : "[Legend] Script stopped.\n", true);
                // Saves the store that holds the script variables once a script ends, whether it
                // completed or was stopped.
                _store.Save();
            }
        });
        _session.GmcpReceived += (module, payload) => Dispatcher.Invoke(() =>
        {
            _indicators.FeedGmcp(module, payload);
            // Newest entries go first, and the list is trimmed to 200 entries; a null payload is
            // shown as empty text.
            _gmcpItems.Insert(0, new GmcpDisplayEntry(module, payload ?? ""));
            while (_gmcpItems.Count > 200)
                _gmcpItems.RemoveAt(_gmcpItems.Count - 1);
        });
        CommandBox.LayoutUpdated += (_, _) => UpdateStaticCaret();
        CommandBox.GotKeyboardFocus += CommandBox_CaretChanged;
        CommandBox.LostKeyboardFocus += CommandBox_CaretChanged;
        ThemeService.AppearanceChanged += ApplyAppearance;
        // Floating controls, the command box and options are set up before any connection. The
        // window size is sent after the connect attempt, whether or not ConnectOnLoaded was set.
        Loaded += async (_, _) =>
        {
            InitializeFloatingControls();
            ShowControl("command", true);
            CommandBox.Focus();
            ApplyOptions();
            if (_profile.AutoLog && !string.IsNullOrWhiteSpace(_profile.LogFilePath))
            {
                try
                {
                    _logger.Start(_profile.LogFilePath, _profile.Name);
                    SetStatus(LoggingStateText, "Log: automatic", "Success");
                }
                catch (Exception ex)
                {
                    SetStatus(LoggingStateText, "Log failed: " + ex.Message, "Danger");
                }
            }
            if (ConnectOnLoaded)
                await ConnectAsync();
            await SendWindowSize();
        };
        SizeChanged += async (_, _) => await SendWindowSize();
        // An open script window may veto the close, and then nothing is saved or torn down;
        // otherwise floating controls close and the layout is saved while the window still has its
        // bounds.
        Closing += (_, e) =>
        {
            if (_scriptWindow is not null && !_scriptWindow.ApproveOwnerClose())
            {
                e.Cancel = true;
                return;
            }
            CloseFloatingControls();
            SaveLayout();
        };
        // Teardown stops scripts and logging before the session is disposed asynchronously.
        Closed += async (_, _) =>
        {
            ThemeService.AppearanceChanged -= ApplyAppearance;
            _scripts.Stop();
            _scriptWindow?.Close();
            _logger.Dispose();
            await DisposeSessionAsync();
        };
        InitializeMaps();
        InitializeWargale();
        InitializeDisconnectionNotice();
        Closed += (_, _) => _highlightSoundPlayer.Dispose();
        // Resets the highlight sound trigger and stops any playing sound whenever a connection
        // ends or a new one starts.
        _session.StateChanged += state =>
        {
            if (state == "Disconnected" || state.StartsWith("Connecting", StringComparison.OrdinalIgnoreCase))
                Dispatcher.Invoke(() =>
                {
                    _highlightSoundTrigger?.Reset();
                    _highlightSoundPlayer.Stop();
                });
        };
    }

    void RestoreLayout() => ApplyWindowPlacement(_store.LayoutFor(_profile.Id));

    /// <summary>
    /// Special looks get explicit brushes that are recomputed on every AppearanceChanged, with
    /// Wargale taking precedence over the beach look. The default look uses resource references
    /// that follow the theme on their own.
    /// </summary>
    void ApplyAppearance()
    {
        var settings = ThemeService.CurrentSettings;
        SessionRoot.Background = _profile.HasWargaleLook ? WargaleAppearance.Background(settings)
            : _profile.HasBeachLook ? MaravillaAppearance.Background(settings)
            : ThemeService.CreateBackground(settings);
        if (_profile.HasWargaleLook)
        {
            SessionHeader.Background = WargaleAppearance.Header(settings);
            SessionHeader.BorderBrush = WargaleAppearance.Accent(settings.NightMode);
        }
        else if (_profile.HasBeachLook)
        {
            SessionHeader.Background = MaravillaAppearance.Header(settings);
            SessionHeader.BorderBrush = MaravillaAppearance.Accent(settings.NightMode);
        }
        else
        {
            SessionHeader.SetResourceReference(Border.BackgroundProperty, "Panel");
            SessionHeader.SetResourceReference(Border.BorderBrushProperty, "Line");
        }
        ApplyWorldAccent();
        var font = ThemeService.ResolveTerminalFont(settings.TerminalFont);
        var weight = ThemeService.ResolveFontWeight(settings.TerminalFontWeight);
        Output.FontFamily = font;
        CommandBox.FontFamily = font;
        CommandPrompt.FontFamily = font;
        CommandPrompt.FontWeight = weight;
        CommandPrompt.FontSize = settings.FontSize;
        _gauge.InvalidateVisual();
        Output.FontWeight = weight;
        CommandBox.FontWeight = weight;
        CommandBox.SetResourceReference(Control.ForegroundProperty, settings.CommandTextStyle switch
        {
            "terminal" => "TerminalText",
            "muted" => "Muted",
            _ => "CommandTextAccent"
        });
        // Frame style "none" removes the border, and any other style gives 1; "defined" uses the
        // Gold brush, otherwise the Line brush is used.
        var frame = settings.TerminalFrameStyle == "none" ? new Thickness(0) : new Thickness(1);
        TerminalFrame.BorderThickness = frame;
        CommandFrame.BorderThickness = frame;
        var frameBrush = settings.TerminalFrameStyle == "defined" ? "Gold" : "Line";
        TerminalFrame.SetResourceReference(Border.BorderBrushProperty, frameBrush);
        CommandFrame.SetResourceReference(Border.BorderBrushProperty, frameBrush);
        Output.FontSize = settings.FontSize;
        CommandBox.FontSize = settings.FontSize;
        Output.Padding = new Thickness(settings.TerminalPadding);
        // For example, font size 14 with spacing 1.2 gives a line height of 16.8.
        Output.Document.LineHeight = settings.FontSize * settings.LineSpacing;
        // A width of 0 or less leaves the column unbounded and stretched. Any positive width is
        // clamped to 640–1800 and centred, so 500 becomes 640 and 2000 becomes 1800.
        ReadingColumn.MaxWidth = settings.ReadingWidth > 0 ? Math.Clamp(settings.ReadingWidth, 640, 1800) : double.PositiveInfinity;
        ReadingColumn.HorizontalAlignment = settings.ReadingWidth > 0 ? HorizontalAlignment.Center : HorizontalAlignment.Stretch;
        SessionHeader.Visibility = settings.CompactHeader ? Visibility.Collapsed : Visibility.Visible;
        SessionStatusBar.Visibility = Visibility.Visible;
        ApplyOptions();
    }

    void ApplyWorldAccent()
    {
        HeaderWorldName.Text = _profile.HasWargaleLook ? "WARGALE" : "LEGEND";
        // An accent colour on the profile that parses wins; otherwise the look's accent is used,
        // then the theme's Gold brush.
        Brush accent = ThemeService.TryColor(_profile.AccentColor, out var color) ? new SolidColorBrush(color)
            : _profile.HasWargaleLook ? WargaleAppearance.Accent(ThemeService.CurrentSettings.NightMode)
            : _profile.HasBeachLook ? MaravillaAppearance.Accent(ThemeService.CurrentSettings.NightMode)
            : FindBrush("Gold");
        HeaderWorldName.Foreground = accent;
        WorldName.Foreground = accent;
    }

    /// <summary>
    /// The indicator and room trackers see the raw text including wizard tags. The logger, scripts
    /// and map-readiness check see only the text left after the tags are stripped, and the map
    /// protocol may remove more before display.
    /// </summary>
    internal void ReceiveGameText(string text)
    {
        _indicators.FeedText(text);
        _room.FeedText(text);
        var visible = _wizardTags.Process(text);
        // Text made only of wizard tags stops here, so it is neither logged, scripted nor shown.
        if (visible.Length == 0) return;
        ObserveMapReadiness(visible);
        _logger.WriteText(visible);
        _scripts.Feed(visible);
        var shown = _mapProtocol.Process(visible);
        if (shown.Length > 0)
            AppendIncoming(shown);
    }

    void UpdateConnectionState(string state)
    {
        // Per-stream parser state is cleared at the end of a connection and at the start of a new
        // one, so a partial sequence from the old stream cannot carry into the new one.
        if (state == "Disconnected" || state.StartsWith("Connecting", StringComparison.OrdinalIgnoreCase))
        {
            ResetPbrStream();
            _indicators.Reset();
            _wizardTags.Reset();
            _ansi.Reset();
            _logger.ResetStream();
        }
        ConnectionDot.ToolTip = state;
        // For example, "Connected…" gives Success and "Connecting…" gives Gold. "Disconnected"
        // gives Muted, because it neither starts with "Connected" nor contains "fail" or "error".
        var resource = state.StartsWith("Connected", StringComparison.OrdinalIgnoreCase) ? "Success"
            : state.StartsWith("Connecting", StringComparison.OrdinalIgnoreCase) ? "Gold"
            : state.Contains("fail", StringComparison.OrdinalIgnoreCase) || state.Contains("error", StringComparison.OrdinalIgnoreCase) ? "Danger"
            : "Muted";
        ConnectionDot.SetResourceReference(Border.BackgroundProperty, resource);
        SetStatus(StateText, state, resource);
    }

    /// <summary>
    /// Uses a resource reference rather than a brush, so the colour follows theme changes.
    /// </summary>
    static void SetStatus(TextBlock target, string text, string resource)
    {
        target.Text = text;
        target.SetResourceReference(TextBlock.ForegroundProperty, resource);
    }

    void SaveLayout()
    {
        var layout = _store.LayoutFor(_profile.Id);
        // RestoreBounds keeps the normal size of a maximized window, and values that are not
        // finite or not positive are skipped, leaving the stored ones.
        var bounds = RestoreBounds;
        if (double.IsFinite(bounds.Left) && double.IsFinite(bounds.Top))
        {
            layout.Left = bounds.Left;
            layout.Top = bounds.Top;
        }
        if (double.IsFinite(bounds.Width) && bounds.Width > 0)
            layout.Width = bounds.Width;
        if (double.IsFinite(bounds.Height) && bounds.Height > 0)
            layout.Height = bounds.Height;
        // Falls back to 290 when the side column width is not a finite number.
        layout.SidePanelWidth = double.IsFinite(SideColumn.Width.Value) ? SideColumn.Width.Value : 290;
        layout.IsMaximized = WindowState == WindowState.Maximized;
        _store.Save();
    }

    /// <summary>
    /// Re-entry is refused while a connect is running or the window is closing, and a blank host
    /// stops before any state is changed.
    /// </summary>
    internal async Task ConnectAsync()
    {
        if (_connectingSession || _sessionClosing) return;
        if (string.IsNullOrWhiteSpace(_profile.Host))
        {
            StateText.Text = "Set a host in Connection Manager first.";
            return;
        }
        _connectingSession = true;
        _disconnectDuringConnect = false;
        ClearDisconnectionNotice();
        try
        {
            await StopMapsAsync();
            await _session.ConnectAsync(_profile.Host, _profile.Port, _profile.UsesWinMooWizard);
            // The window may have started closing while the connect was awaited, so the new
            // connection is dropped at once.
            if (_sessionClosing)
            {
                await _session.DisconnectAsync();
                return;
            }
            if (_profile.RequestsWizardUpdates)
                await RequestWizardUpdatesAsync();
        }
        catch (Exception ex)
        {
            if (!_sessionClosing)
            {
                SetStatus(StateText, ex.Message, "Danger");
                DisconnectedNoticeText.Text = "Could not connect. Check the connection details and try again.";
                DisconnectedNotice.Visibility = Visibility.Visible;
            }
        }
        finally
        {
            _connectingSession = false;
            // A disconnect reported during the connect attempt only sets a flag; the notice is
            // updated here once the attempt is over.
            if (_disconnectDuringConnect)
                UpdateDisconnectionNotice("Disconnected");
        }
    }

    /// <summary>
    /// The indicators and the tag filter are both flagged before "/FE:WIZARD" is sent, so any reply
    /// finds them ready.
    /// </summary>
    Task RequestWizardUpdatesAsync()
    {
        _indicators.RequestWizardUpdates();
        _wizardTags.RequestWizardUpdates();
        return _session.SendLineAsync("/FE:WIZARD", false);
    }

    async void Output_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // _store is assigned after InitializeComponent, so this skips size events raised before
        // construction finishes.
        if (_store is not null)
            await SendWindowSize();
    }

    async Task SendWindowSize()
    {
        // Estimates the character grid from the font size. For example, width 800 with font 14
        // gives 800 / 8.68 ≈ 92 columns, and height 400 gives 400 / 20.3 ≈ 19 rows, with floors of
        // 20 columns and 5 rows.
        var columns = (int)Math.Max(20, Output.ActualWidth / (Output.FontSize * 0.62));
        var rows = (int)Math.Max(5, Output.ActualHeight / (Output.FontSize * 1.45));
        await _session.SendWindowSizeAsync(columns, rows);
    }

    void Append(string text, bool echo = false)
    {
        BeginOutputAppend(out var following, out var offset);
        try
        {
            // Echoed text skips the ANSI parser and becomes one plain span, so parser state is not
            // touched by local echoes.
            IReadOnlyList<AnsiSpan> spans = echo
                ? new[] { new AnsiSpan(text, null, false, WizardHighlight.None, null) }
                : _ansi.Parse(text);
            foreach (var span in spans)
                AppendSpan(span, echo);
        }
        finally
        {
            // Runs in finally, so the append is always closed, even if parsing or rendering
            // throws.
            EndOutputAppend(text, following, offset);
        }
    }

    /// <summary>
    /// Splits on "\n" after removing "\r", and each piece after the first starts a new paragraph.
    /// For example, "a\nb" adds "a" to the last paragraph and then "b" to a fresh one. Empty pieces
    /// only end lines, and every non-empty piece re-renders the whole current line.
    /// </summary>
    void AppendSpan(AnsiSpan span, bool echo = false)
    {
        var lines = span.Text.Replace("\r", "").Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            if (i > 0)
            {
                Output.Document.Blocks.Add(new Paragraph { Margin = new Thickness(0) });
                _atLineStart = true;
                _lineRuns.Clear();
                _currentParagraph = null;
            }
            if (lines[i].Length == 0) continue;
            var paragraph = Output.Document.Blocks.LastBlock as Paragraph ?? new Paragraph { Margin = new Thickness(0) };
            if (paragraph.Parent is null)
                Output.Document.Blocks.Add(paragraph);
            // If the last block is no longer the paragraph being built, the collected runs belong
            // to another line and are discarded.
            if (paragraph != _currentParagraph)
            {
                _lineRuns.Clear();
                _currentParagraph = paragraph;
            }
            if (_atLineStart && _store.Settings.Timestamps)
                _lineRuns.Add(ThemeRun(new Run($"{DateTime.Now:HH:mm:ss}  ") { FontSize = Output.FontSize * 0.78 }, "Muted"));
            _atLineStart = false;
            var run = new Run(lines[i])
            {
                Foreground = span.Foreground is null ? FindBrush("TerminalText") : BrushFrom(span.Foreground),
                Background = span.Background is null ? null : BrushFrom(span.Background),
                FontWeight = span.Highlight != WizardHighlight.None ? FontWeights.Bold : span.Bold ? FontWeights.SemiBold : Output.FontWeight,
                FontSize = Output.FontSize
            };
            // Echo text is Gold. A Monster highlight, or any highlight on a WinMoo wizard profile,
            // is MonsterText, and Familiar is FamiliarText. Spans without a colour use
            // TerminalText, and a null key keeps the span's own brush.
            var colorKey = echo ? "Gold"
                : span.Highlight == WizardHighlight.Monster || (_profile.UsesWinMooWizard && span.Highlight != WizardHighlight.None) ? "MonsterText"
                : span.Highlight == WizardHighlight.Familiar ? "FamiliarText"
                : span.Foreground is null ? "TerminalText"
                : null;
            _lineRuns.Add(ThemeRun(run, colorKey, span.Highlight != WizardHighlight.None ? "SpecialTextWeight" : null));
            RenderCurrentLine(paragraph);
        }
    }

    void RenderCurrentLine(Paragraph paragraph) => RenderLine(paragraph, _lineRuns);

    void RefreshWargalePause()
    {
        // The pending pause is dropped once the connection ends or the tracker's character, world
        // or running state differs from the snapshot taken at the click.
        if (_pausePending is { } pending && (!_session.IsConnected || !_wargale.HasState || pending.Character != _wargale.Character || pending.World != _wargale.World || pending.Running != _wargale.Running))
        {
            _pausePending = null;
            _pauseTimeout.Stop();
        }
        WargalePauseButton.Visibility = WargaleMode ? Visibility.Visible : Visibility.Collapsed;
        // Highlighted when the world is currently paused, because the button would then resume it.
        var available = _wargale.HasState && !_wargale.Running;
        var foreground = available ? new SolidColorBrush(Color.FromRgb(0x6f, 0xdc, 0xff)) : (Brush)FindResource("Muted");
        WargalePauseIcon.Stroke = WargalePauseIcon.Fill = foreground;
        WargalePauseIcon.Opacity = available ? 1 : .42;
        // Enabled only for a connected private world with no pause request waiting.
        WargalePauseButton.IsEnabled = _session.IsConnected && _wargale.HasState && _wargale.Mode == "private" && _pausePending is null;
        var tip = !_wargale.HasState ? "Enter your character to control solo time." : _wargale.Mode == "shared" ? "Shared world time cannot be paused." : _pausePending is not null ? "Waiting for the world clock…" : available ? "Resume your private world (paused)" : "Pause your private world (running)";
        WargalePauseButton.ToolTip = tip;
        AutomationProperties.SetName(WargalePauseButton, tip);
    }

    async void WargalePause_Click(object sender, RoutedEventArgs e)
    {
        // Repeats the enable conditions, because the click may arrive after the state changed.
        if (!WargalePauseButton.IsEnabled || !_session.IsConnected || !_wargale.HasState || _wargale.Mode != "private" || _pausePending is not null) return;
        // Snapshots the current state so RefreshWargalePause can tell when the server's answer has
        // changed it.
        _pausePending = (_wargale.Character, _wargale.World, _wargale.Running);
        _pauseTimeout.Start();
        RefreshWargalePause();
        try { await _session.SendLineAsync("pause"); }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or OperationCanceledException)
        {
            // If the send fails, the pending request and its timeout are cleared so the button
            // becomes usable again.
            _pausePending = null; _pauseTimeout.Stop(); RefreshWargalePause();
            SetStatus(StateText, "Connection ended before the pause request could be sent.", "Muted");
        }
    }
    void WargaleResources_Click(object s, RoutedEventArgs e) => ShowWargaleResources();
    void WargaleStorage_Click(object s, RoutedEventArgs e) => ShowWargaleStorage();
    void WargaleWeather_Click(object s, RoutedEventArgs e) => ShowWargaleWeather();
    void WargaleWorlds_Click(object s, RoutedEventArgs e) => ShowWargaleWorlds();

    /// <summary>
    /// Stores the resource keys on the run and binds colour and weight to them, so they follow
    /// theme changes; a null key leaves that property as it is.
    /// </summary>
    static Run ThemeRun(Run run, string? key, string? weightKey = null)
    {
        if (key is not null)
        {
            run.SetValue(ColorResourceProperty, key);
            run.SetResourceReference(TextElement.ForegroundProperty, key);
        }
        if (weightKey is not null)
        {
            run.SetValue(WeightResourceProperty, weightKey);
            run.SetResourceReference(TextElement.FontWeightProperty, weightKey);
        }
        return run;
    }
}
