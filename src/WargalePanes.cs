/*
 * Three WPF panes show state from a WargaleTracker: a weather summary with a hand-drawn glyph, two
 * buttons for switching between private and shared worlds, and a read-only field journal. The
 * owner calls each pane's Refresh with the current tracker, and the weather and journal panes skip
 * work when nothing they display has changed. The worlds pane passes the chosen mode to an
 * injected async delegate and holds it as pending until the tracker reports that mode, the
 * connection or state goes away, the delegate returns false, or an eight-second timer fires. The
 * journal's bookmark buttons send fixed command words through an injected action.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Legend.Native.Services;

namespace Legend.Native;

internal sealed class WargaleWeatherPane : UserControl
{
    readonly TextBlock _temperature = WargalePaneStyle.Text("—", "Gold", 18);
    readonly TextBlock _condition = WargalePaneStyle.Text("", "Text", 13);
    readonly TextBlock _details = WargalePaneStyle.Text("", "Muted", 11);
    readonly TextBlock _warning = WargalePaneStyle.Text("", "Text", 11);
    /// <summary>
    /// The glyph draws in a 44 by 40 coordinate space, and the Viewbox scales it into the smaller
    /// icon slot.
    /// </summary>
    readonly WeatherGlyph _glyph = new() { Width = 44, Height = 40 };
    readonly Viewbox _weatherIcon = new() { Width = 28, Height = 26, Margin = new Thickness(0, 0, 6, 0) };
    readonly Grid _weatherRoot;
    /// <summary>
    /// Holds the weather last painted; Refresh compares it with == against the tracker's weather.
    /// </summary>
    WargaleWeather? _weather;
    internal WargaleWeatherPane()
    {
        var root = new Grid { Margin = new Thickness(6, 2, 6, 3) };
        _weatherRoot = root;
        var stack = new StackPanel();
        var currentWeather = new DockPanel();
        _weatherIcon.Child = _glyph;
        DockPanel.SetDock(_weatherIcon, Dock.Left);
        currentWeather.Children.Add(_weatherIcon);
        currentWeather.Children.Add(_temperature);
        stack.Children.Add(currentWeather);
        _condition.FontSize = 12;
        stack.Children.Add(_condition);
        stack.Children.Add(_details);
        _warning.Margin = new Thickness(0, 3, 0, 0);
        stack.Children.Add(_warning);
        root.Children.Add(WargalePaneStyle.Scroll(stack));
        Content = root;
        // Scales text and icon with the smaller of the width and height ratios, clamped to
        // 0.9–1.5. For example, 470×190 gives min(2, 2) = 2, clamped to 1.5, so the icon becomes
        // 42×39 and the temperature 27; 200×95 gives 0.85, raised to 0.9.
        SizeChanged += (_, _) => { var zoom = Math.Clamp(Math.Min(ActualWidth / 235, ActualHeight / 95), .9, 1.5); _weatherIcon.Width = 28 * zoom; _weatherIcon.Height = 26 * zoom; _temperature.FontSize = 18 * zoom; _condition.FontSize = 12 * zoom; _details.FontSize = _warning.FontSize = 11d * zoom; };
        AutomationProperties.SetName(this, "Current weather conditions");
        // The glyph looks up its theme brushes in OnRender, so an invalidation is enough to pick
        // up new colours. The handler is removed on Unloaded so the service event stops holding
        // the pane.
        Loaded += (_, _) => ThemeService.AppearanceChanged += Repaint;
        Unloaded += (_, _) => ThemeService.AppearanceChanged -= Repaint;
    }

    void Repaint() { _glyph.InvalidateVisual(); }

    internal void Refresh(WargaleTracker state)
    {
        // _condition starts empty and every painted state sets it to non-empty text, so the first
        // call always paints, even when the weather is null.
        if (_weather == state.Weather && _condition.Text != "") return;
        _weather = state.Weather;
        _temperature.Text = _weather?.Temperature ?? "—";
        _condition.Text = _weather is null ? "Weather appears after entering Wargale." : WargalePaneStyle.Title(_weather.Condition);
        _glyph.Key = _weather?.Key ?? "";
        // With no weather, Light falls back to 2; the glyph treats only 0 specially.
        _glyph.Light = _weather?.Light ?? 2;
        _glyph.InvalidateVisual();
        // Joins the non-empty parts with " · ". A wind of 7 is capped at index 4 and reads "Wind
        // severe", while 0 or less reads "Calm". Empty season, time, snow or flood parts are
        // dropped.
        _details.Text = _weather is null ? "" : string.Join(" · ",
            new[] { _weather.Season, _weather.Time,
                _weather.Wind > 0 ? "Wind " + (new[] { "calm", "light", "fresh", "strong", "severe" })[Math.Min(4, _weather.Wind)] : "Calm",
                _weather.Snow != "" ? "Snow " + _weather.Snow : "",
                _weather.Flood != "" ? "Floodwater " + _weather.Flood : "" }.Where(s => s != ""));
        _warning.Text = _weather?.Warning ?? "";
        // Collapsing an empty warning also removes its top margin from the layout.
        _warning.Visibility = _warning.Text == "" ? Visibility.Collapsed : Visibility.Visible;
        // The tooltip repeats every non-empty line, one per row.
        ToolTip = string.Join("\n", new[] { _temperature.Text, _condition.Text, _details.Text, _warning.Text }.Where(s => s != ""));
    }

    sealed class WeatherGlyph : FrameworkElement
    {
        internal string Key = "";
        internal int Light = 2;
        protected override void OnRender(System.Windows.Media.DrawingContext dc)
        {
            base.OnRender(dc);
            // An empty key leaves the glyph blank.
            if (Key == "") return;
            var gold = (System.Windows.Media.Brush)FindResource("Gold");
            var muted = (System.Windows.Media.Brush)FindResource("Muted");
            if (Key is "clear" or "fair" or "heatwave" or "drought" or "frost")
            {
                dc.DrawEllipse(gold, null, new Point(22, 19), 8, 8);
                // When Light is 0, a disc in the panel colour is drawn offset over the gold disc
                // and covers part of it; otherwise eight rays are drawn.
                if (Light == 0) dc.DrawEllipse((System.Windows.Media.Brush)FindResource("Panel"), null, new Point(26, 16), 8, 8);
                else for (var i = 0; i < 8; i++)
                {
                    // Rays sit every 45° between radius 12 and 16 around (22, 19); i = 2 gives
                    // π/2, a vertical line from (22, 31) to (22, 35).
                    var angle = i * Math.PI / 4;
                    dc.DrawLine(new System.Windows.Media.Pen(gold, 1.5), new Point(22 + 12 * Math.Cos(angle), 19 + 12 * Math.Sin(angle)), new Point(22 + 16 * Math.Cos(angle), 19 + 16 * Math.Sin(angle)));
                }
                return;
            }
            // Three overlapping muted ellipses form a cloud. Any key that is not a sun key gets
            // this cloud, and keys not matched below get nothing more.
            dc.DrawEllipse(muted, null, new Point(15, 18), 10, 8);
            dc.DrawEllipse(muted, null, new Point(25, 14), 10, 10);
            dc.DrawEllipse(muted, null, new Point(34, 20), 8, 7);
            // x takes the values 12, 22 and 32. Each gets a vertical stroke crossed by two
            // diagonals, making three flakes.
            if (Key is "snow" or "blizzard" or "sleet" or "hail")
                for (var x = 12; x <= 36; x += 10) { dc.DrawLine(new System.Windows.Media.Pen(gold, 1.5), new Point(x, 29), new Point(x, 37)); dc.DrawLine(new System.Windows.Media.Pen(gold, 1.5), new Point(x - 3, 31), new Point(x + 3, 35)); dc.DrawLine(new System.Windows.Media.Pen(gold, 1.5), new Point(x - 3, 35), new Point(x + 3, 31)); }
            else if (Key is "drizzle" or "rain" or "downpour" or "thunderstorm")
                for (var x = 12; x <= 36; x += 10) dc.DrawLine(new System.Windows.Media.Pen(gold, 2), new Point(x, 29), new Point(x - 3, 36));
            else if (Key is "fog" or "gale")
                for (var y = 29; y <= 36; y += 6) dc.DrawLine(new System.Windows.Media.Pen(gold, 1.5), new Point(9, y), new Point(36, y));
        }
    }
}

internal sealed class WargaleWorldsPane : UserControl
{
    /// <summary>
    /// Receives "private" or "shared"; a false result means the switch did not start, and the
    /// pending state is rolled back.
    /// </summary>
    readonly Func<string, Task<bool>> _switch;
    WargaleTracker? _state;
    bool _connected;
    /// <summary>
    /// Mode requested but not yet confirmed by the tracker; while set, both buttons stay disabled.
    /// </summary>
    string? _pending;
    readonly Button _private = new();
    readonly Button _shared = new();
    readonly TextBlock _privateLabel = WargalePaneStyle.Text("", "Text", 13);
    readonly TextBlock _sharedLabel = WargalePaneStyle.Text("", "Text", 13);
    readonly System.Windows.Threading.DispatcherTimer _timeout = new() { Interval = TimeSpan.FromSeconds(8) };
    internal WargaleWorldsPane(Func<string, Task<bool>> change)
    {
        _switch = change;
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        Make(_private, _privateLabel, false);
        Make(_shared, _sharedLabel, true);
        Grid.SetColumn(_shared, 1);
        grid.Children.Add(_private);
        grid.Children.Add(_shared);
        Content = grid;
        _private.Click += async (_, _) => await Change("private");
        _shared.Click += async (_, _) => await Change("shared");
        // If no confirmation arrives within eight seconds, pending is cleared and the buttons are
        // re-enabled.
        _timeout.Tick += (_, _) => { _timeout.Stop(); _pending = null; Paint(); };
        // Clears the pending request without repainting, since the pane is leaving the tree.
        Unloaded += (_, _) => { _timeout.Stop(); _pending = null; };
        AutomationProperties.SetName(this, "Choose private or shared Wargale world");
    }
    static void Make(Button button, TextBlock label, bool shared)
    {
        button.Padding = new Thickness(0);
        button.Margin = new Thickness(2);
        button.BorderThickness = new Thickness(2);
        button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        button.VerticalContentAlignment = VerticalAlignment.Stretch;
        // A named Border carries the button's Background, BorderBrush and BorderThickness through
        // TemplatedParent bindings, so triggers can target it by name.
        var border = new FrameworkElementFactory(typeof(Border), "WorldChrome");
        foreach (var (property, path) in new[] { (Border.BackgroundProperty, "Background"), (Border.BorderBrushProperty, "BorderBrush"), (Border.BorderThicknessProperty, "BorderThickness") })
            border.SetBinding(property, new System.Windows.Data.Binding(path) { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
        border.SetResourceReference(Border.CornerRadiusProperty, "ControlRadius");
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
        presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Stretch);
        presenter.SetBinding(ContentPresenter.ContentProperty, new System.Windows.Data.Binding("Content") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
        border.AppendChild(presenter);
        var template = new ControlTemplate(typeof(Button)) { VisualTree = border };
        var focus = new Trigger { Property = UIElement.IsKeyboardFocusedProperty, Value = true };
        // Keyboard focus thickens only the chrome border to 3.
        focus.Setters.Add(new Setter(Border.BorderThicknessProperty, new Thickness(3), "WorldChrome"));
        template.Triggers.Add(focus);
        var disabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
        // This setter has no target name, so disabling fades the whole button.
        disabled.Setters.Add(new Setter(UIElement.OpacityProperty, .45));
        template.Triggers.Add(disabled);
        var pressed = new Trigger { Property = System.Windows.Controls.Primitives.ButtonBase.IsPressedProperty, Value = true };
        pressed.Setters.Add(new Setter(UIElement.OpacityProperty, .8, "WorldChrome"));
        template.Triggers.Add(pressed);
        button.Template = template;
        var surface = new Grid();
        surface.Background = Legend.Native.Services.WargaleAppearance.WorldBackground(shared);
        surface.MinHeight = 32;
        // The gradient runs from almost clear at the top to mostly opaque dark green at the
        // bottom, behind the white bottom-aligned label.
        surface.Children.Add(new Border { Background = new System.Windows.Media.LinearGradientBrush(System.Windows.Media.Color.FromArgb(10, 0, 0, 0), System.Windows.Media.Color.FromArgb(220, 5, 16, 12), 90) });
        label.Foreground = System.Windows.Media.Brushes.White;
        label.FontWeight = FontWeights.SemiBold;
        label.TextAlignment = TextAlignment.Center;
        label.VerticalAlignment = VerticalAlignment.Bottom;
        label.Margin = new Thickness(3, 3, 3, 4);
        surface.Children.Add(label);
        button.Content = surface;
        button.ToolTip = shared ? "Enter the shared world with other adventurers." : "Return to this character's private world.";
    }
    internal void Refresh(WargaleTracker state, bool connected)
    {
        _state = state; _connected = connected;
        // Pending ends when the tracker reports the requested mode, the connection drops, or no
        // state is available; otherwise it waits for the timer.
        if (_pending == state.Mode || !connected || !state.HasState) { _pending = null; _timeout.Stop(); }
        Paint();
    }
    private void Paint()
    {
        foreach (var (button, label, mode) in new[] { (_private, _privateLabel, "private"), (_shared, _sharedLabel, "shared") })
        {
            var current = _state?.HasState == true && _state.Mode == mode;
            // A pending mode shows " …" in place of the check mark.
            label.Text = (mode == "private" ? "Private" : "Shared") + (_pending == mode ? " …" : current ? " ✓" : "");
            button.SetResourceReference(Control.BorderBrushProperty, current ? "Gold" : "Line");
            // Buttons need a connection and state, and both are disabled while any switch is
            // pending.
            button.IsEnabled = _connected && _state?.HasState == true && _pending is null;
            AutomationProperties.SetName(button, (mode == "private" ? "Private world" : "Shared world") + (current ? ", current world" : ", switch worlds"));
        }
    }
    private async Task Change(string mode)
    {
        // Ignores clicks while disconnected, without state, already pending, or already in that
        // mode.
        if (!_connected || _state?.HasState != true || _pending is not null || _state.Mode == mode) return;
        // Pending is set and painted before the await so the buttons disable at once and a second
        // click is rejected.
        _pending = mode; Paint(); _timeout.Start();
        // A true result leaves pending set until Refresh sees the new mode or the timeout fires.
        if (!await _switch(mode)) { _timeout.Stop(); _pending = null; Paint(); }
    }
}

internal sealed class WargaleJournalPane : UserControl
{
    readonly RichTextBox _output = new()
    {
        IsReadOnly = true,
        BorderThickness = new Thickness(0),
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        Padding = new Thickness(12),
    };
    string? _rendered;
    internal WargaleJournalPane(Action<string> command)
    {
        // Starting from "" makes the first Refresh render, because every composed text is
        // non-empty.
        _rendered = "";
        _output.SetResourceReference(Control.BackgroundProperty, "TerminalSurface");
        _output.SetResourceReference(Control.ForegroundProperty, "TerminalText");
        var root = new DockPanel();
        var bookmarks = new WrapPanel { Margin = new Thickness(4) };
        // Each bookmark sends its lowercase command word, such as "guide" for Next step.
        foreach (var (label, text) in new[] { ("Next step", "guide"), ("Journey", "journey"), ("Home point", "home"), ("Fieldbook", "fieldbook") })
        {
            var button = new Button { Content = label, Padding = new Thickness(8, 3, 8, 3) };
            button.Click += (_, _) => command(text);
            bookmarks.Children.Add(button);
        }
        DockPanel.SetDock(bookmarks, Dock.Top);
        root.Children.Add(bookmarks);
        root.Children.Add(_output);
        Content = root;
    }
    internal void Refresh(WargaleTracker state)
    {
        // The recovery line shows a countdown while RecoveryWait is positive; only when it is zero
        // or less does an incapacitated condition show the recovery choices.
        var text = state.HasState
            ? $"{state.CharacterName} — {state.Race} {state.Calling}\n{state.WorldName}\nDay {state.Day} · {(state.Running ? "Time flows" : "Private time paused")} · {state.X}, {state.Y}\n\n" +
              $"Home\n{state.Home}\n\nCondition\n{(state.Conditions.Length == 0 ? "No active conditions" : string.Join(", ", state.Conditions))}" +
              (state.RecoveryWait > 0
                  ? $"\nRecovery available in {state.RecoveryWait} seconds."
                  : state.Conditions.Contains("incapacitated") ? "\nYou may RECOVER or REVIVE. HELP RECOVERY explains the choices." : "") +
              (state.Slowness > 0 ? $"\nRevival sickness: {state.Slowness} active seconds." : "") +
              $"\n\nFirst camp · {state.Milestones.Count(s => s.Cleared)}/{state.Milestones.Count}\n{string.Join("\n", state.Milestones.Select(s => (s.Cleared ? "✓ " : "○ ") + s.Name))}\n\nDirection: {state.Focus}\nUse Next step for contextual guidance.\n\nPlace notes\n{(state.Notes.Length == 0 ? "Use NOTE text to record something about this place." : string.Join("\n", state.Notes))}"
            : "Your field journal appears after entering Wargale.";
        // Identical text skips the rebuild, keeping the reader's selection and scroll position.
        if (text == _rendered) return;
        _rendered = text;
        // The scroll offset is saved before the blocks are replaced and restored afterwards, so a
        // refresh does not jump back to the top.
        var offset = _output.VerticalOffset;
        _output.Document.Blocks.Clear();
        _output.Document.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(text)) { Margin = new Thickness(0) });
        _output.ScrollToVerticalOffset(offset);
    }
}
