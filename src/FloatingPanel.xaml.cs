/*
 * Hosts a body element in a movable, resizable panel on a workspace Canvas and keeps its placement
 * in the store's window layouts under its layout key. Restore reads a saved layout, adjusts sizes
 * saved by older layout versions, and clamps the result to the workspace. Mouse drags and
 * arrow-key adjustment both go through SetBounds, and panels that can soft snap line up against
 * other visible snappable panels. Capture writes the bounds, visibility and stacking back as a
 * version 5 layout, and Save persists it. BringForward renumbers the stacking of ordinary panels,
 * while command panels stay on top at 10000.
 */
using Legend.Native.Models;
using Legend.Native.Services;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace Legend.Native;

public partial class FloatingPanel : UserControl
{
    /// <summary>
    /// Same text as the "hands" kind tested in the constructor and in Restore.
    /// </summary>
    public const string Hands = "hands";
    private readonly Canvas _workspace;
    private readonly AppStore _store;
    private readonly string _layoutKey;
    private readonly Size _minimum;
    private readonly Func<Rect> _defaultBounds;
    private Point _dragStart;
    private Rect _dragBounds;
    /// <summary>
    /// Bounds asked for before clamping. Constrain reapplies them, so a panel squeezed by a small
    /// workspace can regain its size when the workspace grows.
    /// </summary>
    private Rect? _preferredBounds;
    /// <summary>
    /// Null when no arrow-key adjustment is active. Panel_KeyDown treats "move" as moving and any
    /// other value as resizing.
    /// </summary>
    private string? _keyboardMode;

    internal bool IsKeyboardAdjusting => _keyboardMode is not null;
    internal event Action<string>? KeyboardAdjustmentStarted;
    internal event Action? KeyboardAdjustmentFinished;

    public string Kind { get; }
    public string Title { get; }
    /// <summary>
    /// The command panel cannot be closed, and Close returns early for it.
    /// </summary>
    public bool CanClose => Kind != "command";
    internal bool CanSoftSnap => ControlSnap.IsControl(Kind);
    public Rect Bounds => new(Canvas.GetLeft(this), Canvas.GetTop(this), Width, Height);
    public FloatingPanel(Canvas workspace, AppStore store, string layoutKey, string kind, string title, FrameworkElement body, Size minimum, Func<Rect> defaultBounds)
    {
        InitializeComponent();
        _workspace = workspace; _store = store; _layoutKey = layoutKey;
        _minimum = minimum; _defaultBounds = defaultBounds;
        Kind = kind; Title = title;
        Heading.Text = title;
        Body.Content = body;
        AutomationProperties.SetName(this, title);
        if (kind == "command")
        {
            HeaderFrame.Visibility = Visibility.Collapsed;
            CommandHandle.Visibility = Visibility.Visible;
        }
        else if (kind is "roundtime" or "hands" or "statuses")
        {
            // Status indicators occupy the same panel shell, presented as unobtrusive resident
            // microwidgets: consistent four-side breathing space and no heavy application chrome.
            Frame.Padding = new Thickness(3);
            // Status widgets dock the header to the left. A NaN height lets the header take the
            // panel's full height, and the roundtime widget gets a narrower grip.
            DockPanel.SetDock(HeaderFrame, Dock.Left);
            HeaderFrame.Height = double.NaN;
            HeaderFrame.Width = kind == "roundtime" ? 44 : 68;
            HeaderFrame.Margin = new Thickness(0, 0, 4, 0);
            HeaderFrame.Background = Brushes.Transparent;
            HeaderGrip.ToolTip = "Drag to move";
            ToolTipService.SetPlacement(HeaderGrip, PlacementMode.Top);
            ToolTipService.SetInitialShowDelay(HeaderGrip, 1200);
        }
        if (CanSoftSnap)
        {
            // Set after the status layout, so this longer tooltip replaces the shorter one on
            // snappable kinds.
            HeaderGrip.ToolTip = "Drag to move. Nearby controls gently line up. Hold Alt to move freely.";
        }
        ContextMenu = BuildMenu();
    }

    public ContextMenu BuildMenu(bool outputActions = false, TextBox? commandInput = null)
    {
        var menu = new ContextMenu();
        // Output actions are added only when the body is a Border holding a Grid. The first
        // RichTextBox among the grid's children receives the copy, select and highlight items.
        if (outputActions && Body.Content is Border { Child: Grid { Children: var outputChildren } })
        {
            if (outputChildren.OfType<RichTextBox>().FirstOrDefault() is { } output)
            {
                Add("Copy selected text", output.Copy);
                Add("Select all text", output.SelectAll);
                HighlightSelectionMenu.AddTo(menu, output, _store);
            }
        }
        if (commandInput is not null)
        {
            foreach (var (label, command) in new (string Label, RoutedUICommand Command)[] { ("Undo", ApplicationCommands.Undo), ("Cut", ApplicationCommands.Cut), ("Copy", ApplicationCommands.Copy), ("Paste", ApplicationCommands.Paste), ("Select all", ApplicationCommands.SelectAll) })
            {
                // CommandTarget sends each edit command to the command input, not to whatever
                // element has focus when the menu opens.
                menu.Items.Add(new MenuItem { Header = label, Command = command, CommandTarget = commandInput });
            }
        }
        Add("Move with arrow keys", () => BeginKeyboardAdjustment("move"));
        Add("Resize with arrow keys", () => BeginKeyboardAdjustment("resize"));
        Add("Reset size and position", ResetLayout);
        if (CanClose) { Add($"Close {(Kind is "output" or "gmcp" or "room" or "map" ? "window" : "control")}", Close); }
        return menu;

        void Add(string label, Action action)
        {
            var item = new MenuItem { Header = label };
            item.Click += delegate { action(); };
            menu.Items.Add(item);
        }
    }

    public void Restore(Rect defaults, bool reset = false)
    {
        var bounds = defaults;
        // A saved layout is used only if it is version 2 or later, has finite coordinates and has
        // a positive size. Otherwise the panel falls back to the defaults.
        if (!reset && _store.WindowLayouts.TryGetValue(_layoutKey, out var saved) && saved.LayoutVersion >= 2 && double.IsFinite(saved.Left) && double.IsFinite(saved.Top) && double.IsFinite(saved.Width) && double.IsFinite(saved.Height) && saved.Width > 0 && saved.Height > 0)
        {
            // Roundtime widths saved at version 2 shrink to 40 percent, so a width of 300 becomes
            // 120.
            var savedWidth = Kind == "roundtime" && saved.LayoutVersion == 2 ? saved.Width * 0.4 : saved.Width;
            var savedHeight = saved.Height;
            if (saved.LayoutVersion < 4 && Kind is "roundtime" or "hands")
            {
                savedWidth = Math.Min(savedWidth, Kind == "roundtime" ? 128 : 640);
                savedHeight = Math.Min(savedHeight, 36);
            }
            if (Kind == "hands" && saved.LayoutVersion < 5)
            {
                // For hands widths, any width beyond 167 grows by 1.3. A saved width of 267
                // becomes 167 + 100 × 1.3 = 297.
                savedWidth = Math.Round(167 + Math.Max(0, savedWidth - 167) * 1.3);
            }
            bounds = new Rect(saved.Left, saved.Top, savedWidth, savedHeight);
        }
        // On reset the layout is null, so the panel ends up visible and is brought forward instead
        // of taking a saved stacking order.
        var layout = reset ? null : _store.WindowLayouts.GetValueOrDefault(_layoutKey);
        // The unclamped bounds are stored before Constrain, so a small workspace at startup does
        // not permanently shrink the saved size.
        _preferredBounds = bounds; Constrain();
        // A missing layout or a null IsVisible counts as visible. Only an explicit false hides a
        // panel, and the command panel is always shown.
        Visibility = Kind == "command" || layout?.IsVisible is not false ? Visibility.Visible : Visibility.Collapsed;
        if (layout?.ZIndex >= 0)
        {
            // Keep every rendered panel above the workspace content; the command panel uses 10000 below.
            Panel.SetZIndex(this, Kind == "command" ? 10000 : Math.Clamp(layout.ZIndex, 0, 9999));
        }
        else { BringForward(); }
        // Rewrites the entry as version 5, so once the store is saved the older-version
        // adjustments above are not applied again.
        Capture();
    }
    public void SetBounds(Rect bounds)
    {
        // Non-finite input is ignored entirely rather than partly applied.
        if (!double.IsFinite(bounds.X) || !double.IsFinite(bounds.Y) || !double.IsFinite(bounds.Width) || !double.IsFinite(bounds.Height)) { return; }
        // The preferred bounds become the clamped result, so later calls to Constrain keep what
        // the user actually sees.
        ApplyBounds(bounds); _preferredBounds = Bounds; Capture();
    }
    private void ApplyBounds(Rect bounds)
    {
        // Before layout the actual size can be 0. A floor of 1 keeps the clamp ranges valid.
        var workspaceWidth = Math.Max(1, _workspace.ActualWidth);
        var workspaceHeight = Math.Max(1, _workspace.ActualHeight);
        // Capping the minimum at the workspace size keeps the clamp's lower bound from exceeding
        // its upper bound, which Math.Clamp rejects.
        Width = Math.Clamp(bounds.Width, Math.Min(_minimum.Width, workspaceWidth), workspaceWidth);
        Height = Math.Clamp(bounds.Height, Math.Min(_minimum.Height, workspaceHeight), workspaceHeight);
        // Position is clamped after size, so the right and bottom edges stay inside the workspace.
        Canvas.SetLeft(this, Math.Clamp(bounds.X, 0, Math.Max(0, workspaceWidth - Width)));
        Canvas.SetTop(this, Math.Clamp(bounds.Y, 0, Math.Max(0, workspaceHeight - Height)));
    }
    public void Constrain() => ApplyBounds(_preferredBounds ?? Bounds);
    public void ResetLayout()
    {
        // Ends any arrow-key mode first, then restores from the defaults while ignoring the saved
        // layout, and persists the result.
        FinishKeyboardAdjustment(); Restore(_defaultBounds(), reset: true); BringForward(); _store.Save();
    }
    public void MoveBy(double x, double y) => SetBounds(new Rect(Bounds.X + x, Bounds.Y + y, Width, Height));
    private bool SnappingEnabled => CanSoftSnap && _store.Settings.SnapControls;
    private List<Rect> SnapTargets() => _workspace.Children.OfType<FloatingPanel>().Where(panel => !ReferenceEquals(panel, this) && panel.CanSoftSnap && panel.Visibility == Visibility.Visible).Select(panel => panel.Bounds).ToList();
    internal void DragTo(Rect proposed, bool bypassSnap = false)
    {
        // The clamped proposal is applied first, so snapping starts from bounds already inside the
        // workspace.
        SetBounds(proposed);
        if (SnappingEnabled && !bypassSnap)
        {
            SetBounds(ControlSnap.Move(Bounds, SnapTargets(), new Size(_workspace.ActualWidth, _workspace.ActualHeight)));
        }
    }
    /// <summary>
    /// Drag resizes measure from the bounds at drag start. ResizeBy measures from the current
    /// bounds and never snaps.
    /// </summary>
    internal void DragResize(Rect start, string edge, double x, double y, bool bypassSnap = false) => ResizeFrom(start, edge, x, y, !bypassSnap);
    public void ResizeBy(string edge, double x, double y) => ResizeFrom(Bounds, edge, x, y, false);
    private void ResizeFrom(Rect bounds, string edge, double x, double y, bool softSnap = false)
    {
        var workspaceWidth = Math.Max(1, _workspace.ActualWidth);
        var workspaceHeight = Math.Max(1, _workspace.ActualHeight);
        var minWidth = Math.Min(_minimum.Width, workspaceWidth);
        var minHeight = Math.Min(_minimum.Height, workspaceHeight);
        var left = bounds.Left; var top = bounds.Top; var right = bounds.Right; var bottom = bounds.Bottom;
        // The edge is matched by substring, so "bottom-right" moves two edges. With right at 500
        // and a minimum width of 100, left is held within 0 to 400.
        if (edge.Contains("left")) { left = Math.Clamp(left + x, 0, Math.Max(0, right - minWidth)); }
        if (edge.Contains("right")) { right = Math.Clamp(right + x, Math.Min(workspaceWidth, left + minWidth), workspaceWidth); }
        if (edge.Contains("top")) { top = Math.Clamp(top + y, 0, Math.Max(0, bottom - minHeight)); }
        if (edge.Contains("bottom")) { bottom = Math.Clamp(bottom + y, Math.Min(workspaceHeight, top + minHeight), workspaceHeight); }
        // Width and height are floored at 1 so the Rect stays valid.
        SetBounds(new Rect(left, top, Math.Max(1, right - left), Math.Max(1, bottom - top)));
        if (softSnap && SnappingEnabled)
        {
            SetBounds(ControlSnap.Resize(Bounds, edge, SnapTargets(), new Size(workspaceWidth, workspaceHeight), new Size(minWidth, minHeight)));
        }
    }
    /// <summary>
    /// Stores the preferred bounds when they exist, so a layout clamped by a temporarily small
    /// workspace is saved at its intended size.
    /// </summary>
    public void Capture() { var b = _preferredBounds ?? Bounds; _store.WindowLayouts[_layoutKey] = new WindowLayout { LayoutVersion = 5, Left = b.Left, Top = b.Top, Width = b.Width, Height = b.Height, IsVisible = Visibility == Visibility.Visible, ZIndex = Panel.GetZIndex(this) }; }
    public void Show() { Visibility = Visibility.Visible; Constrain(); BringForward(); Capture(); _store.Save(); }
    public void Close() { if (!CanClose) { return; } FinishKeyboardAdjustment(); Visibility = Visibility.Collapsed; Capture(); _store.Save(); }
    /// <summary>
    /// Saves the layout, then detaches the body from the panel.
    /// </summary>
    public void Release() { Capture(); Body.Content = null; }
    public void BringForward()
    {
        // Orders panels by their current stacking, moves this panel to the end and renumbers from
        // 0. With stacking values 0, 5 and 9 and this panel at 0, the others become 0 and 1 and
        // this panel becomes 2.
        var ordinary = _workspace.Children.OfType<FloatingPanel>().Where(panel => panel.Kind != "command").OrderBy(Panel.GetZIndex).ToList();
        ordinary.Remove(this); ordinary.Add(this);
        for (var index = 0; index < ordinary.Count; index++) { Panel.SetZIndex(ordinary[index], index); }
        foreach (var commandPanel in _workspace.Children.OfType<FloatingPanel>().Where(panel => panel.Kind == "command")) { Panel.SetZIndex(commandPanel, 10000); }
    }
    private void Panel_MouseDown(object sender, MouseButtonEventArgs e) => BringForward();
    /// <summary>
    /// Records the mouse position and bounds at drag start. Each delta is measured from this start
    /// point, so snapped positions do not accumulate drift.
    /// </summary>
    private void Grip_Start(object sender, DragStartedEventArgs e) { FinishKeyboardAdjustment(); BringForward(); _dragStart = Mouse.GetPosition(_workspace); _dragBounds = Bounds; }
    private void Grip_Delta(object sender, DragDeltaEventArgs e)
    {
        var current = Mouse.GetPosition(_workspace);
        var dx = current.X - _dragStart.X; var dy = current.Y - _dragStart.Y;
        // Each grip's Tag names what it does: "move" or the edges it resizes.
        var edge = ((Thumb)sender).Tag!.ToString()!;
        // Holding Alt during a drag skips soft snapping.
        var bypassSnap = Keyboard.Modifiers.HasFlag(ModifierKeys.Alt);
        if (edge == "move") { DragTo(new Rect(_dragBounds.X + dx, _dragBounds.Y + dy, _dragBounds.Width, _dragBounds.Height), bypassSnap); }
        else { DragResize(_dragBounds, edge, dx, dy, bypassSnap); }
    }
    /// <summary>
    /// The layout is persisted once at drag end, not on every delta.
    /// </summary>
    private void Grip_End(object sender, DragCompletedEventArgs e) { Capture(); _store.Save(); }

    private void BeginKeyboardAdjustment(string mode)
    {
        _keyboardMode = mode;
        BringForward();
        Focus();
        KeyboardAdjustmentStarted?.Invoke(mode);
        // The generated context menu restores focus during its own close. Move focus after that
        // one-time close handler so arrow keys reach this panel only after the explicit command.
        Dispatcher.BeginInvoke(() => { if (_keyboardMode == mode && IsVisible && (Window.GetWindow(this)?.IsActive ?? false)) { Focus(); } },
            System.Windows.Threading.DispatcherPriority.Input);
    }

    internal void FinishKeyboardAdjustment()
    {
        // Returns early when no mode is active, so repeated calls save and notify only once.
        if (_keyboardMode is null) { return; }
        _keyboardMode = null; _store.Save(); KeyboardAdjustmentFinished?.Invoke();
    }

    private void Panel_KeyDown(object sender, KeyEventArgs e)
    {
        // Keys are handled only while a mode is active and the panel itself holds keyboard focus.
        if (_keyboardMode is null || !IsKeyboardFocused) { return; }
        if (e.Key is Key.Escape or Key.Enter) { FinishKeyboardAdjustment(); e.Handled = true; return; }
        // Shift gives 1-pixel steps, otherwise 10.
        var step = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? 1 : 10;
        var dx = e.Key == Key.Left ? -step : e.Key == Key.Right ? step : 0;
        var dy = e.Key == Key.Up ? -step : e.Key == Key.Down ? step : 0;
        if (dx == 0 && dy == 0) { return; }
        // Resizing always moves the bottom-right corner, so Left and Up shrink the panel.
        if (_keyboardMode == "move") { MoveBy(dx, dy); }
        else { ResizeBy("bottom-right", dx, dy); }
        e.Handled = true;
    }
}
