/*
 * Draws a tracker's map state as a grid of coloured cells with claim, shop, vehicle, storage,
 * waypoint and player markers, and lets the user pan, zoom and inspect cells by mouse or arrow
 * keys. The outer control builds a heading, a row of buttons, a scrolling detail line and the
 * nested chart, and the chart sends every new cell description through a callback that writes the
 * detail text. Refresh must be called whenever the tracker changes: it rewrites the heading,
 * restores the legend when the character, world or map key changes, and lets the chart decide
 * whether to recenter, redraw or re-describe. Theme changes repaint the chart only while the pane
 * is loaded.
 */
namespace Legend.Native;

using Legend.Native.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

/// <summary>A zoomable, keyboard-inspectable field map.</summary>
internal sealed class WargaleMapPane : UserControl
{
    /// <summary>
    /// Fill for owned claims, used on charted cells and on the squares drawn for claims that have
    /// no charted cell.
    /// </summary>
    internal const string SharedClaimColor = "#C4A484";

    /// <summary>
    /// Claims count only on the surface map in shared mode, and both rendering and Describe use
    /// this test, so the colour and the "shared-world claim" text always agree.
    /// </summary>
    internal static bool IsOwnedClaim(WargaleTracker state, WargaleMapFeature feature)
        => state.MapKey == "surface" && state.Mode == "shared" && feature.OwnedClaim;

    /// <summary>
    /// Hides the cart when it stands on the player's own cell while state is known; with no state,
    /// every owned vehicle on the surface map shows. For example, with the player at (3,4), a
    /// vehicle at (3,4) is hidden and one at (3,5) is drawn.
    /// </summary>
    internal static bool ShowOwnedVehicle(WargaleTracker state, WargaleMapFeature feature) =>
        state.MapKey == "surface" && feature.OwnedVehicle && (!state.HasState || feature.X != state.MapX || feature.Y != state.MapY);

    private readonly TextBlock _heading = new() { Margin = new(8, 4, 8, 4), TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _details = new() { Margin = new(8), TextWrapping = TextWrapping.Wrap, FontSize = 11 };
    private readonly FieldChart _chart;
    /// <summary>
    /// Last character|world|map key seen by Refresh; it starts null, so the first Refresh always
    /// writes the legend.
    /// </summary>
    private string? _context;

    internal WargaleMapPane(WargaleTracker tracker)
    {
        // The chart's callback overwrites the legend as soon as a cell is hovered or selected.
        _chart = new FieldChart(tracker, text => { _details.Text = text; });
        DockPanel root = new();
        _heading.SetResourceReference(TextBlock.ForegroundProperty, "Gold");
        _details.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
        DockPanel.SetDock(_heading, Dock.Top);
        root.Children.Add(_heading);

        // Zoom in and out use reciprocal factors, so one press of each returns to the same scale
        // unless the chart's clamp intervened.
        WrapPanel tools = new() { Margin = new(4) };
        (string Label, Action Action)[] actions =
        {
            ("Center on me", () => _chart.Center()),
            ("Zoom in", () => _chart.Zoom(1.25)),
            ("Zoom out", () => _chart.Zoom(1 / 1.25))
        };
        // Each loop pass deconstructs a fresh action variable, so every button's lambda invokes
        // its own action.
        foreach ((string label, Action action) in actions)
        {
            Button button = new() { Content = label, Padding = new(8, 3, 8, 3) };
            button.Click += (_, _) => action();
            tools.Children.Add(button);
        }

        DockPanel.SetDock(tools, Dock.Top);
        root.Children.Add(tools);
        ScrollViewer detailScroller = new()
        {
            Content = _details,
            Height = 64,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        AutomationProperties.SetName(detailScroller, "Selected map cell details");
        DockPanel.SetDock(detailScroller, Dock.Bottom);
        root.Children.Add(detailScroller);
        // Added last and without a dock, so the chart takes the space left between the top rows
        // and the bottom detail area.
        root.Children.Add(_chart);
        Content = root;
        AutomationProperties.SetName(this, "Wargale field map of scouted places, owned claims and vehicles, and player shops");
        // A polite live region lets screen readers announce new details without interrupting
        // current speech.
        AutomationProperties.SetLiveSetting(_details, AutomationLiveSetting.Polite);
        // Subscribing on Loaded and unsubscribing on Unloaded means a pane removed from the tree
        // stops repainting, and one that is loaded again resubscribes.
        Loaded += (_, _) => ThemeService.AppearanceChanged += Repaint;
        Unloaded += (_, _) => ThemeService.AppearanceChanged -= Repaint;
        Refresh(tracker);
    }

    private void Repaint() => _chart.InvalidateVisual();

    internal void Refresh(WargaleTracker tracker)
    {
        _heading.Text = !tracker.HasState
            ? "Your field map appears after entering Wargale."
            : $"{tracker.CharacterName} · {(tracker.Mode == "shared" ? "Shared world" : "Private world")} · {tracker.MapName} · {tracker.MapX}, {tracker.MapY}";
        // Moving within the same map keeps this key unchanged, so the current cell description
        // stays instead of the legend returning.
        string context = $"{tracker.Character}|{tracker.World}|{tracker.MapKey}";
        if (_context != context)
        {
            _context = context;
            _details.Text = "Light umber: your shared claim. Cart: your vehicle away from you. $: a player shop, including uncharted rooms. Folded corner: accessible storage. Drag to pan; scroll to zoom. Arrow keys inspect cells.";
        }
        _chart.Refresh();
    }

    /// <summary>
    /// Describe calls back synchronously, so the detail text holds the result with line breaks
    /// turned into " · ". If the description equals the previous one, no callback happens and
    /// whatever the details already show is returned. Keyboard selection is left untouched.
    /// </summary>
    internal string InspectCell(int x, int y)
    {
        _chart.Describe(x, y);
        return _details.Text;
    }

    private sealed class FieldChart : FrameworkElement
    {
        private readonly WargaleTracker _state;
        private readonly Action<string> _describe;
        /// <summary>
        /// Center is in map coordinates and can be fractional after a drag; scale is pixels per
        /// cell and stays within 12–100 after any zoom.
        /// </summary>
        private double _centerX, _centerY, _scale;
        private string? _world, _character, _map;
        private Point? _drag;
        /// <summary>
        /// int.MinValue makes the first position comparison in Refresh differ, so the chart draws
        /// even if the world, character and map key start out equal to the tracker's.
        /// </summary>
        private int _lastMapX = int.MinValue, _lastMapY;
        /// <summary>
        /// Last seen collection instances, compared by reference: a redraw is triggered when the
        /// tracker supplies a new collection object.
        /// </summary>
        private object? _cells, _marks, _features;
        /// <summary>
        /// Last pointer position in pixels, re-described on Refresh when there is no keyboard
        /// selection.
        /// </summary>
        private Point? _hover;
        /// <summary>
        /// Keyboard-selected cell; it takes precedence over hover and is cleared by a click, a
        /// mouse move or a change of map context.
        /// </summary>
        private (int X, int Y)? _selection;
        /// <summary>
        /// Last full description, kept so unchanged text does not re-fire the callback, tooltip or
        /// automation name.
        /// </summary>
        private string _description = "";

        public FieldChart(WargaleTracker state, Action<string> describe)
        {
            _state = state;
            _describe = describe;
            _scale = 35;
        }

        internal void Center()
        {
            _centerX = _state.MapX;
            _centerY = _state.MapY;
            InvalidateVisual();
        }

        internal void Zoom(double factor)
        {
            // For example, 35 × 1.25 gives 43.75, while 90 × 1.25 is capped at 100; shrinking
            // stops at 12.
            _scale = Math.Clamp(_scale * factor, 12, 100);
            InvalidateVisual();
        }

        internal void Refresh()
        {
            // Set here rather than in the constructor, so the chart only takes keyboard focus once
            // it has been refreshed.
            Focusable = true;
            AutomationProperties.SetName(this, "Field map. Arrow keys inspect cells and their resources.");
            // A new world, character or map recenters on the player and drops selection and hover,
            // so old coordinates are not described against a different map.
            bool fresh = _world != _state.World || _character != _state.Character || _map != _state.MapKey;
            if (fresh)
            {
                _world = _state.World;
                _character = _state.Character;
                _map = _state.MapKey;
                _centerX = _state.MapX;
                _centerY = _state.MapY;
            }

            if (fresh)
            {
                _selection = null; _hover = null; ToolTip = null; _description = "";
            }

            // Redraws when the context, the player's position or any collection instance has
            // changed.
            if (fresh || _lastMapX != _state.MapX || _lastMapY != _state.MapY || !ReferenceEquals(_cells, _state.Cells) || !ReferenceEquals(_marks, _state.Waypoints) || !ReferenceEquals(_features, _state.Features))
            {
                _lastMapX = _state.MapX; _lastMapY = _state.MapY;
                _cells = _state.Cells; _marks = _state.Waypoints; _features = _state.Features;
                InvalidateVisual();
            }

            // Re-describing refreshes the text against new data; Describe returns early when the
            // text comes out the same.
            if (_selection is { } selection)
            {
                Describe(selection.X, selection.Y);
            }
            else if (_hover is { } position)
            {
                DescribeAt(position);
            }
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo info)
        {
            base.OnRenderSizeChanged(info);
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            // Converts map to screen coordinates with Y inverted, so larger Y is drawn higher.
            // With a 400×300 area, scale 35 and center (0,0), cell (2,1) lands at (270,115).
            Point At(double x, double y) => new(ActualWidth / 2 + (x - _centerX) * _scale, ActualHeight / 2 - (y - _centerY) * _scale);

            base.OnRender(dc);
            bool night = ThemeService.CurrentSettings.NightMode;
            SolidColorBrush empty = new((Color)ColorConverter.ConvertFromString(night ? "#242B25" : "#E8DFC8"));
            Pen grid = new(new SolidColorBrush(night ? Color.FromRgb(63, 72, 58) : Color.FromRgb(199, 184, 149)), .6);
            // Clips everything, including culled-but-partial cells and waypoints, to the control's
            // bounds; Pop at the end balances it.
            dc.PushClip(new RectangleGeometry(new Rect(RenderSize)));
            dc.DrawRectangle(empty, null, new(RenderSize));
            // Grid lines fall on cell edges, half a cell from each center, shifted by the center's
            // fractional part. With center X 0.4, width 400 and scale 35, the start is 200 + 17.5
            // − 14 = 203.5, the right edge of cell 0.
            double vertical = ActualWidth / 2 + _scale / 2 - (_centerX - Math.Floor(_centerX)) * _scale;
            for (; vertical < ActualWidth; vertical += _scale) dc.DrawLine(grid, new(vertical, 0), new(vertical, ActualHeight));
            for (vertical = ActualWidth / 2 + _scale / 2 - (_centerX - Math.Floor(_centerX)) * _scale; vertical > 0; vertical -= _scale) dc.DrawLine(grid, new(vertical, 0), new(vertical, ActualHeight));
            // Adds the fraction instead of subtracting it because screen Y runs opposite to map Y.
            double horizontal = ActualHeight / 2 + _scale / 2 + (_centerY - Math.Floor(_centerY)) * _scale;
            for (; horizontal < ActualHeight; horizontal += _scale) dc.DrawLine(grid, new(0, horizontal), new(ActualWidth, horizontal));
            for (horizontal = ActualHeight / 2 + _scale / 2 + (_centerY - Math.Floor(_centerY)) * _scale; horizontal > 0; horizontal -= _scale) dc.DrawLine(grid, new(0, horizontal), new(ActualWidth, horizontal));

            // Feature coordinates must be distinct: ToDictionary throws on a duplicate key.
            Dictionary<(int X, int Y), WargaleMapFeature> featureAt = _state.Features.ToDictionary(f => (f.X, f.Y));
            // Used in the feature pass to draw claim squares only where no charted cell was drawn.
            HashSet<(int X, int Y)> scouted = _state.Cells.Select(c => (c.X, c.Y)).ToHashSet();
            foreach (WargaleCell cell in _state.Cells)
            {
                Point point = At(cell.X, cell.Y);
                // Skips cells whose centers lie more than one cell outside the visible area.
                if (point.X < -_scale || point.Y < -_scale || point.X > ActualWidth + _scale || point.Y > ActualHeight + _scale)
                {
                    continue;
                }

                bool sharedClaim = featureAt.TryGetValue((cell.X, cell.Y), out WargaleMapFeature? claim) && IsOwnedClaim(_state, claim);
                // Biomes match case-insensitively and unknown names get the default green; jungle
                // and pinewood share an arm but get different shades.
                string color = cell.Biome.ToLowerInvariant() switch
                {
                    "forest" or "woods" or "woodland" => "#506A45",
                    "highlands" or "hills" or "highland" or "upland" => "#9B956C",
                    "mountains" or "mountain" => "#777B80",
                    "ridge" => "#8B8477",
                    "desert" => "#D4B777",
                    "canyon" => "#B2764E",
                    "volcanic" => "#625B59",
                    "glacier" => "#C6DFE5",
                    "tundra" => "#A3AA8A",
                    "savanna" => "#B8AC67",
                    "jungle" or "pinewood" => cell.Biome.Equals("Pinewood", StringComparison.OrdinalIgnoreCase) ? "#365B48" : "#365F3D",
                    "marsh" or "wetland" => "#6F8B75",
                    "riverbank" => "#8DAB83",
                    "lakeshore" => "#A8AE8B",
                    "coast" => "#C7B886",
                    "heath" => "#9B9688",
                    _ => "#8C9860"
                };
                // Precedence: owned claim, then the grey of any "delve:" map, then water, then
                // biome colour.
                string fill = sharedClaim
                    ? SharedClaimColor
                    : _state.MapKey.StartsWith("delve:", StringComparison.Ordinal)
                    ? "#838277"
                    : cell.Water
                        ? "#4B7882"
                        : color;
                // Scoutable cells that are not fully scouted are drawn hollow with an accent
                // border, except that claims keep their fill while still taking the accent border.
                dc.DrawRoundedRectangle(
                    cell.CanScout && !cell.Scouted && !sharedClaim ? null : new SolidColorBrush((Color)ColorConverter.ConvertFromString(fill)),
                    cell.CanScout && !cell.Scouted ? new Pen(WargaleAppearance.Accent(night), 1.3) : grid, new(point.X - _scale / 2 + 2, point.Y - _scale / 2 + 2, _scale - 4, _scale - 4), 2, 2);
                // Storage shows as a filled triangle folded into the cell's top-right corner, its
                // size clamped to 5–13 pixels.
                if (cell.Storage)
                {
                    double right = point.X + _scale / 2 - 2;
                    double top = point.Y - _scale / 2 + 2;
                    double fold = Math.Clamp(_scale * .27, 5, 13);
                    StreamGeometry corner = new();
                    using (StreamGeometryContext geometry = corner.Open())
                    {
                        geometry.BeginFigure(new(right - fold, top), true, true);
                        geometry.LineTo(new(right, top + fold), true, false);
                        geometry.LineTo(new(right, top), true, false);
                    }
                    dc.DrawGeometry(WargaleAppearance.Accent(night), new Pen(Brushes.Black, .8), corner);
                }
            }

            // Features are drawn after cells so their markers sit on top of cell fills.
            foreach (WargaleMapFeature feature in _state.Features)
            {
                Point point = At(feature.X, feature.Y);
                if (point.X < -_scale || point.Y < -_scale || point.X > ActualWidth + _scale || point.Y > ActualHeight + _scale)
                {
                    continue;
                }

                // A claim on an uncharted cell still gets its square, since the cell pass never
                // reached it.
                if (IsOwnedClaim(_state, feature) && !scouted.Contains((feature.X, feature.Y)))
                {
                    dc.DrawRoundedRectangle(new SolidColorBrush((Color)ColorConverter.ConvertFromString(SharedClaimColor)), grid, new(point.X - _scale / 2 + 2, point.Y - _scale / 2 + 2, _scale - 4, _scale - 4), 2, 2);
                }

                // The shop badge sits in the top-left corner, away from the cart drawn
                // bottom-right.
                if (feature.PlayerShop)
                {
                    double size = Math.Clamp(_scale * .38, 7, 18);
                    double left = point.X - _scale / 2 + 2;
                    double top = point.Y - _scale / 2 + 2;
                    dc.DrawRoundedRectangle(Brushes.Cornsilk, null, new(left, top, size * .8, size * 1.1), 2, 2);
                    dc.DrawText(Text("$", Brushes.Black, size), new(left + size * .1, top - size * .04));
                }

                if (ShowOwnedVehicle(_state, feature))
                {
                    DrawCart(dc, point);
                }
            }

            Brush labelBrush = (Brush)Application.Current.Resources["Text"];
            // Waypoints are not culled and rely on the clip; names appear only above 25 pixels per
            // cell to avoid clutter.
            foreach (WargaleWaypoint mark in _state.Waypoints)
            {
                Point point = At(mark.X, mark.Y);
                dc.DrawEllipse(WargaleAppearance.Accent(night), new Pen(Brushes.Black, 1), point, 4, 4);
                if (_scale > 25)
                {
                    dc.DrawText(Text(mark.Name, labelBrush, 10), new(point.X + 7, point.Y - 7));
                }
            }

            // The player marker is drawn last so nothing covers it; the short tick points up the
            // screen.
            if (_state.HasState)
            {
                Point current = At(_state.MapX, _state.MapY);
                dc.DrawEllipse(Brushes.White, new Pen(Brushes.Black, 2), current, 6, 6);
                dc.DrawLine(new Pen(Brushes.Black, 2), new(current.X, current.Y - 6), new(current.X, current.Y - 12));
            }

            // Fixed in the corner because the map never rotates and up is always +Y.
            dc.DrawText(Text("N ↑", WargaleAppearance.Accent(night), 13), new(10, 8));
            dc.Pop();
        }

        /// <summary>
        /// The cart sits in the cell's bottom-right, on a cornsilk backing, sized 6–22 pixels with
        /// a line width scaled to match.
        /// </summary>
        private void DrawCart(DrawingContext dc, Point cell)
        {
            double size = Math.Clamp(_scale * .38, 6, 22);
            double left = cell.X + _scale / 2 - size - 3, top = cell.Y + _scale / 2 - size * .8 - 3;
            Pen outline = new(Brushes.Black, Math.Clamp(size * .08, .8, 1.6));
            dc.DrawRoundedRectangle(Brushes.Cornsilk, null, new(left - 1, top - 2, size + 2, size * .85 + 3), 2, 2);
            dc.DrawRectangle(Brushes.BurlyWood, outline, new(left, top, size * .7, size * .4));
            dc.DrawLine(outline, new(left + size * .7, top + size * .25), new(left + size * .94, top - size * .15));
            dc.DrawLine(outline, new(left + size * .94, top - size * .15), new(left + size, top - size * .15));
            dc.DrawEllipse(Brushes.Black, null, new(left + size * .15, top + size * .62), size * .11, size * .11);
            dc.DrawEllipse(Brushes.Black, null, new(left + size * .57, top + size * .62), size * .11, size * .11);
        }

        /// <summary>
        /// Passes the control's DPI so text stays crisp on scaled displays.
        /// </summary>
        private FormattedText Text(string text, Brush brush, double size) =>
            new(text, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new("Segoe UI"), size, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip);

        /// <summary>
        /// Each wheel notch zooms by a fixed 1.15 factor whatever the delta's size, and zooms about
        /// the view center, not the pointer.
        /// </summary>
        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            Zoom(e.Delta > 0 ? 1.15 : 1 / 1.15);
            e.Handled = true;
        }

        /// <summary>
        /// Capturing the mouse keeps the drag going when the pointer leaves the control; the click
        /// also takes focus for arrow-key inspection.
        /// </summary>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            Focus();
            _selection = null;
            _drag = e.GetPosition(this);
            CaptureMouse();
            e.Handled = true;
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            _drag = null;
            ReleaseMouseCapture();
        }

        /// <summary>
        /// Ends the drag whenever capture is lost, not only on button release.
        /// </summary>
        protected override void OnLostMouseCapture(MouseEventArgs e) => _drag = null;

        protected override void OnMouseMove(MouseEventArgs e)
        {
            Point current = e.GetPosition(this);
            if (_drag is { } previous)
            {
                // Dragging moves the map with the pointer: 70 pixels right at scale 35 moves the
                // center 2 cells left, and Y's sign is flipped for the inverted axis.
                _centerX -= (current.X - previous.X) / _scale;
                _centerY += (current.Y - previous.Y) / _scale;
                _drag = current;
                InvalidateVisual();
            }
            else
            {
                // Hovering cancels any keyboard selection so the description follows the pointer.
                _hover = current; _selection = null; DescribeAt(current);
            }
        }

        private void DescribeAt(Point point)
        {
            // Inverse of At, rounded to the nearest cell center: with the earlier example, pixel X
            // 270 maps back to cell 2.
            int x = (int)Math.Round(_centerX + (point.X - ActualWidth / 2) / _scale);
            int y = (int)Math.Round(_centerY - (point.Y - ActualHeight / 2) / _scale);
            Describe(x, y);
        }

        internal void Describe(int x, int y)
        {
            WargaleCell? cell = _state.Cells.FirstOrDefault(c => c.X == x && c.Y == y);
            IEnumerable<string> markers = _state.Waypoints.Where(m => m.X == x && m.Y == y).Select(m => m.Name);
            WargaleMapFeature? feature = _state.Features.FirstOrDefault(f => f.X == x && f.Y == y);
            // Live room resources replace the cell's stored ones only for the player's cell when
            // surroundings are known.
            bool current = x == _state.MapX && y == _state.MapY && _state.HasSurroundings;
            IReadOnlyList<WargaleResource>? visibleResources = current ? _state.Resources : cell?.Resources;
            // An uncharted cell is named as the current room when the player is standing on it.
            string scope = cell is null ? current ? "Your current room" : "Uncharted" : cell.Name + " · " + cell.Biome;
            string text = $"{x}, {y} · {scope}" +
                (markers.Any() ? " · " + string.Join(", ", markers) : "");
            if (feature is not null)
            {
                if (IsOwnedClaim(_state, feature))
                {
                    text += "\nYour shared-world claim.";
                }

                if (ShowOwnedVehicle(_state, feature))
                {
                    text += "\nYour vehicle is here.";
                }

                if (feature.PlayerShop)
                {
                    text += "\nPlayer shop present.";
                }
            }

            // Scouting status is reported only for cells that can be scouted.
            if (cell?.CanScout == true)
            {
                text += "\n" + (cell.Scouted ? "Fully scouted." : "Not fully scouted.");
            }

            // A null resource list means no data, which is distinct from an empty list meaning no
            // discovered deposits.
            if (cell is not null || current)
            {
                text += "\n" + (visibleResources is null
                    ? "Deposit details are not available."
                    : visibleResources.Count == 0
                        ? "No discovered deposits."
                        : string.Join("\n", visibleResources.Select(resource => $"{WargalePaneStyle.Title(resource.Name)}: {resource.Quantity:N0} units")));
                if (cell?.Storage == true || (current && _state.Storage.Count > 0))
                {
                    text += "\nAccessible storage nearby.";
                }
            }

            // Skipping unchanged text avoids repeated screen-reader announcements and tooltip
            // resets while the pointer moves within one cell.
            if (text == _description)
            {
                return;
            }

            _description = text;
            ToolTip = text;
            // The detail line gets a flattened version, while the tooltip and automation name keep
            // line breaks.
            _describe(text.Replace("\n", " · "));
            AutomationProperties.SetName(this, "Field map selection. " + text);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Arrow navigation starts from the current selection, or from the player's cell; Up
            // increases Y to match the inverted axis.
            var selection = _selection ?? (_state.MapX, _state.MapY);
            (int X, int Y) next = e.Key switch
            {
                Key.Left => (selection.X - 1, selection.Y),
                Key.Right => (selection.X + 1, selection.Y),
                Key.Up => (selection.X, selection.Y + 1),
                Key.Down => (selection.X, selection.Y - 1),
                _ => selection
            };
            // Other keys go to the base handler unhandled, so focus navigation such as Tab keeps
            // working.
            if (e.Key is not (Key.Left or Key.Right or Key.Up or Key.Down))
            {
                base.OnKeyDown(e);
                return;
            }

            _selection = next;
            Describe(next.X, next.Y);
            e.Handled = true;
        }
    }
}
