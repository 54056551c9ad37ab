/*
 * Draws a compass of exit indicators: eight rotated arrows around a center dot for Out in a 3×3
 * grid, a thin separator, and stacked Up and Down arrows with text labels, all scaled together by
 * a Viewbox. Cell registers each indicator once in _directions. Update walks that map to color,
 * fade and describe every indicator from a set of exit flags. Colors come from resource keys such
 * as Gold, Muted and AccentSoft, set as resource references so they follow resource changes. The
 * control only displays exits and handles no input.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;
using Legend.Native.Services;

namespace Legend.Native;

public sealed class CompassControl : UserControl
{
    /// <summary>
    /// Maps each direction to its cell border and icon. Cell adds to it, so registering a direction
    /// twice would throw, and Update reaches indicators only through this map.
    /// </summary>
    private readonly Dictionary<ExitDirection, (Border Border, Shape Icon)> _directions = new();
    public ExitDirection HighlightedDirections { get; private set; } = ExitDirection.None;
    public bool HasExitData { get; private set; }

    public CompassControl()
    {
        // Fixed 120×72 design size: a 72-wide square compass, a 9-wide separator column and 39 for
        // Up and Down. The Viewbox scales this whole layout uniformly.
        var root = new Grid { Width = 120, Height = 72 };
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(72) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(9) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(39) });

        var compass = new Grid();
        for (var i = 0; i < 3; i++) { compass.RowDefinitions.Add(new RowDefinition()); compass.ColumnDefinitions.Add(new ColumnDefinition()); }
        root.Children.Add(compass);

        // Angles turn the upward arrow clockwise in 45-degree steps to match each grid cell. For
        // example, Southeast sits at row 2, column 2 and turns 135 degrees.
        foreach (var (direction, row, col, angle) in new[]
        {
            (ExitDirection.North, 0, 1, 0), (ExitDirection.Northeast, 0, 2, 45), (ExitDirection.East, 1, 2, 90), (ExitDirection.Southeast, 2, 2, 135),
            (ExitDirection.South, 2, 1, 180), (ExitDirection.Southwest, 2, 0, 225), (ExitDirection.West, 1, 0, 270), (ExitDirection.Northwest, 0, 0, 315)
        })
        {
            var cell = Cell(direction, Arrow(angle));
            Grid.SetRow(cell, row);
            Grid.SetColumn(cell, col);
            compass.Children.Add(cell);
        }
        Ellipse centerDot = new() { Width = 10, Height = 10, StrokeThickness = 1.2, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        // The center dot is registered as Out, so Update colors and describes it like any arrow.
        var centerCell = Cell(ExitDirection.Out, centerDot);
        Grid.SetRow(centerCell, 1); Grid.SetColumn(centerCell, 1); compass.Children.Add(centerCell);

        var separator = new Border { Width = 1, Margin = new Thickness(0, 6, 0, 6 ) };
        separator.SetResourceReference(Border.BackgroundProperty, "Line");
        Grid.SetColumn(separator, 1);
        root.Children.Add(separator);

        var vertical = new Grid();
        vertical.RowDefinitions.Add(new RowDefinition());
        vertical.RowDefinitions.Add(new RowDefinition());
        Grid.SetColumn(vertical, 2);
        root.Children.Add(vertical);

        foreach (var (direction, row, label, angle) in new[] { (ExitDirection.Up, 0, "UP", 0), (ExitDirection.Down, 1, "DN", 180) })
        {
            var icon = Arrow(angle);
            var cell = Cell(direction, icon);
            var content = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            // Replacing Child detaches the icon that Cell put there. This must happen before the
            // icon is added to the StackPanel, since an element can have only one visual parent.
            // The icon stays in _directions, so Update still colors it.
            cell.Child = content;
            content.Children.Add(icon);
            var text = new TextBlock { Text = label, FontSize = 9, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(3, 0, 0, 0) };
            text.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
            content.Children.Add(text);
            Grid.SetRow(cell, row);
            vertical.Children.Add(cell);
        }

        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        VerticalContentAlignment = VerticalAlignment.Stretch;
        Content = new Viewbox { Stretch = Stretch.Uniform, StretchDirection = StretchDirection.Both, Child = root, Margin = new Thickness(1) };
        // Starts in the unknown state, so every indicator is muted and the tooltips say the
        // control is waiting for exit data.
        Update(ExitDirection.None, false);
    }

    /// <summary>
    /// One upward arrow path in a 16×16 box, rotated about its center so every direction shares the
    /// same geometry.
    /// </summary>
    private static Shape Arrow(int angle) => new Path
    {
        Data = Geometry.Parse("M 8,1 L 15,8 L 11,8 L 11,16 L 5,16 L 5,8 L 1,8 Z"), Width = 16, Height = 16, Stretch = Stretch.Uniform,
        StrokeThickness = 1, RenderTransform = new RotateTransform(angle), RenderTransformOrigin = new Point(.5, .5),
        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
    };

    private Border Cell(ExitDirection direction, Shape icon)
    {
        var border = new Border { CornerRadius = new CornerRadius(4), Margin = new Thickness(1), Child = icon };
        _directions.Add(direction, (border, icon));
        return border;
    }

    public void Update(ExitDirection exits, bool known)
    {
        HighlightedDirections = exits;
        HasExitData = known;
        foreach (var (direction, cell) in _directions)
        {
            // Nothing is active until exit data is known, even if flags are passed. HasFlag tests
            // this direction's bits against the combined exits.
            var active = known && exits.HasFlag(direction);
            cell.Icon.SetResourceReference(Shape.StrokeProperty, active ? "Gold" : "Muted");
            if (active)
            {
                cell.Icon.SetResourceReference(Shape.FillProperty, "Gold");
                cell.Border.SetResourceReference(Border.BackgroundProperty, "AccentSoft");
            }
            else
            {
                // Inactive cells get fixed transparent brushes, which replace the Gold and
                // AccentSoft references set while active.
                cell.Icon.Fill = Brushes.Transparent;
                cell.Border.Background = Brushes.Transparent;
            }
            cell.Icon.Opacity = active ? 1 : .55;
            // With known data and North not among the exits, this reads "North — no exit
            // reported".
            cell.Border.ToolTip = $"{direction} — {(active ? "exit available" : known ? "no exit reported" : "waiting for exit updates from the game")}";
            if (direction == ExitDirection.Out) cell.Border.ToolTip += " (center dot)";
            AutomationProperties.SetName(cell.Border, cell.Border.ToolTip.ToString()!);
        }
        // Example: known data with North and Up set names both, in the order _directions.Keys
        // enumerates them. Known data with None reports no exits.
        var available = !known ? "Waiting for exit updates from the game." : exits == ExitDirection.None ? "No exits reported." : "Available exits: " + string.Join(", ", _directions.Keys.Where(d => exits.HasFlag(d))) + ".";
        AutomationProperties.SetName(this, "Compass. " + available);
        ToolTip = available + " Filled arrows show exits. The center dot means out. This display does not move your character.";
    }
}
