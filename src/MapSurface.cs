using System.Globalization;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Legend.Native.Services;

namespace Legend.Native;

/// <summary>Draws one Maravilla map area for MapPane: places, passages, the selected place and the player's place.</summary>
/// <remarks>Layout units are atlas units times LayoutScale; the element is LayoutSize times Zoom in size.</remarks>
internal sealed class MapSurface : FrameworkElement
{
    // Space around the outermost places, in atlas units.
    const double Edge = .8;
    MapArea? _area;
    Rect _extent;
    Point? _press, _last;
    bool _dragging;

    internal event Action<string>? LocationChosen;
    internal event Action<Vector>? PanRequested;

    internal MapArea? Area
    {
        get => _area;
        set
        {
            _area = value;
            _extent = value is null ? Rect.Empty : new Rect(
                new Point(value.Locations.Values.Min(place => place.X), value.Locations.Values.Min(place => place.Y)),
                new Point(value.Locations.Values.Max(place => place.X), value.Locations.Values.Max(place => place.Y)));
        }
    }
    internal double Zoom { get; set; } = 1;
    internal bool CompactLayout { get; set; }
    internal string? SelectedKey { get; set; }
    internal string? CurrentKey { get; set; }
    internal double LayoutScale => CompactLayout ? 24 : 110;
    internal Size LayoutSize => _area is null ? new Size() : new Size((_extent.Width + 2 * Edge) * LayoutScale, (_extent.Height + 2 * Edge) * LayoutScale);
    Size RoomSize => CompactLayout ? new Size(12, 12) : new Size(92, 36);

    internal void UpdateSize()
    {
        Width = LayoutSize.Width * Zoom;
        Height = LayoutSize.Height * Zoom;
    }

    internal Point RoomCenter(MapLocation place) => new((place.X - _extent.X + Edge) * LayoutScale, (place.Y - _extent.Y + Edge) * LayoutScale);

    internal Rect RoomBounds(MapLocation place)
    {
        var center = RoomCenter(place);
        return new Rect(center.X - RoomSize.Width / 2, center.Y - RoomSize.Height / 2, RoomSize.Width, RoomSize.Height);
    }

    Brush Resource(string key) => TryFindResource(key) as Brush ?? Brushes.Gray;

    FormattedText Label(string text, Brush brush, double width) => new(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
        new Typeface(TextElement.GetFontFamily(this), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal), 11, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip)
    {
        MaxTextWidth = width, MaxLineCount = 2, TextAlignment = TextAlignment.Center, Trimming = TextTrimming.CharacterEllipsis
    };

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        // A transparent floor lets empty parts of the map take clicks and drags.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
        if (_area is not { } area) return;
        Brush text = Resource("Text"), muted = Resource("Muted"), gold = Resource("Gold"), line = Resource("Line"), panel = Resource("Panel");
        var passage = new Pen(muted, 1.5) { DashStyle = DashStyles.Dash };
        dc.PushTransform(new ScaleTransform(Zoom, Zoom));
        var middle = new Point(area.Locations.Values.Average(place => RoomCenter(place).X), area.Locations.Values.Average(place => RoomCenter(place).Y));
        var exits = new List<(Point At, string Label)>();
        foreach (var edge in area.Connections)
        {
            var start = RoomCenter(area.Locations[edge.From]);
            if (edge.Area == area.Key)
            {
                dc.DrawLine(passage, start, RoomCenter(area.Locations[edge.To]));
                continue;
            }
            // A passage to another area leads away from the middle of this one.
            var away = start - middle;
            if (away.Length < 1) away = new Vector(1, 0);
            away.Normalize();
            var end = start + away * LayoutScale * .55;
            dc.DrawLine(passage, start, end);
            dc.DrawEllipse(Resource("Ink"), new Pen(muted, 1.5), end, 3, 3);
            exits.Add((end, edge.Label));
        }
        foreach (var place in area.Locations.Values)
        {
            var bounds = RoomBounds(place);
            bool current = place.Key == CurrentKey, selected = place.Key == SelectedKey;
            double radius = CompactLayout ? 2 : 5;
            dc.DrawRoundedRectangle(current ? gold : panel, null, bounds, radius, radius);
            if (selected && !current) dc.DrawRoundedRectangle(Resource("AccentSoft"), null, bounds, radius, radius);
            dc.DrawRoundedRectangle(null, new Pen(selected || current ? gold : line, selected ? 2.5 : 1), bounds, radius, radius);
            if (CompactLayout) continue;
            var name = Label(place.Name, current ? Resource("AccentOn") : text, bounds.Width - 8);
            name.MaxTextHeight = Math.Max(1, bounds.Height - 4);
            dc.DrawText(name, new Point(bounds.X + 4, bounds.Y + (bounds.Height - name.Height) / 2));
        }
        if (!CompactLayout)
        {
            foreach (var (at, label) in exits)
            {
                var caption = Label(label, muted, RoomSize.Width);
                dc.DrawText(caption, new Point(at.X - RoomSize.Width / 2, at.Y + 5));
            }
        }
        dc.Pop();
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        if (_area is null) return;
        Focus();
        // Measured against the scrolling parent, which stays put while the map moves under the pointer.
        _press = _last = e.GetPosition(Parent as IInputElement);
        _dragging = false;
        CaptureMouse();
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (_press is not { } press || _last is not { } last) return;
        var point = e.GetPosition(Parent as IInputElement);
        if (!_dragging && Math.Abs(point.X - press.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(point.Y - press.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        _dragging = true;
        _last = point;
        PanRequested?.Invoke(point - last);
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        if (_press is null) return;
        var click = !_dragging;
        ReleaseMouseCapture();
        e.Handled = true;
        if (!click || _area is not { } area) return;
        var point = e.GetPosition(this);
        point = new Point(point.X / Zoom, point.Y / Zoom);
        var place = area.Locations.Values.LastOrDefault(place => Rect.Inflate(RoomBounds(place), 4, 4).Contains(point));
        if (place != null) LocationChosen?.Invoke(place.Key);
    }

    protected override void OnLostMouseCapture(MouseEventArgs e)
    {
        base.OnLostMouseCapture(e);
        _press = _last = null;
        _dragging = false;
    }
}
