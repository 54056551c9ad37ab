using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Legend.Native.Services;

namespace Legend.Native;

// One row per vital: label, bar (track and fill) and value; the bars grow with the panel.
public sealed class VitalsControl : UserControl
{
    private static readonly string[] Roles = ["Danger", "Info", "Success"];
    private readonly Grid _rows = new() { Margin = new Thickness(6, 2, 6, 2) };
    private readonly List<(Grid Row, Grid Bar, Border Fill, TextBlock Value)> _parts = new();
    private string _names = "";

    public VitalsControl()
    {
        Grid.SetIsSharedSizeScope(_rows, true);
        Content = _rows;
        Update([]);
    }

    public void Update(IEnumerable<VitalValue> vitals)
    {
        var values = vitals.ToList();
        var names = string.Join("\n", values.Select(vital => vital.Name));
        if (names != _names || _rows.Children.Count == 0) Build(values);
        _names = names;
        for (var index = 0; index < values.Count; index++)
        {
            var vital = values[index];
            var (row, bar, fill, value) = _parts[index];
            fill.Tag = vital.Maximum > 0 ? Math.Clamp(vital.Current / vital.Maximum, 0, 1) : 0d;
            Resize(bar, fill);
            value.Text = $"{vital.Current.ToString("0", CultureInfo.CurrentCulture)}/{vital.Maximum.ToString("0", CultureInfo.CurrentCulture)}";
            row.ToolTip = $"{vital.Name}: {value.Text.Replace("/", " of ")}";
            AutomationProperties.SetName(row, row.ToolTip.ToString()!);
        }
    }

    private void Build(IReadOnlyList<VitalValue> values)
    {
        _rows.Children.Clear();
        _rows.RowDefinitions.Clear();
        _parts.Clear();
        if (values.Count == 0)
        {
            var waiting = new TextBlock { Text = "Waiting for vitals from the game.", TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, FontSize = 12 };
            waiting.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
            _rows.Children.Add(waiting);
            return;
        }
        for (var index = 0; index < values.Count; index++)
        {
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, SharedSizeGroup = "Label" });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, SharedSizeGroup = "Value" });
            var label = new TextBlock { Text = values[index].Name, FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
            label.SetResourceReference(TextBlock.ForegroundProperty, "Text");
            var bar = new Grid { Margin = new Thickness(6, 2, 6, 2) };
            var track = new Border();
            track.SetResourceReference(Border.BackgroundProperty, "Line");
            track.SetResourceReference(Border.CornerRadiusProperty, "SmallRadius");
            var fill = new Border { HorizontalAlignment = HorizontalAlignment.Left, Width = 0, Tag = 0d };
            fill.SetResourceReference(Border.BackgroundProperty, Roles[index % Roles.Length]);
            fill.SetResourceReference(Border.CornerRadiusProperty, "SmallRadius");
            bar.Children.Add(track);
            bar.Children.Add(fill);
            bar.SizeChanged += (_, _) => Resize(bar, fill);
            Grid.SetColumn(bar, 1);
            var value = new TextBlock { FontSize = 12, VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Right };
            value.SetResourceReference(TextBlock.ForegroundProperty, "Text");
            Grid.SetColumn(value, 2);
            row.Children.Add(label);
            row.Children.Add(bar);
            row.Children.Add(value);
            _rows.RowDefinitions.Add(new RowDefinition());
            Grid.SetRow(row, index);
            _rows.Children.Add(row);
            _parts.Add((row, bar, fill, value));
        }
    }

    private static void Resize(Grid bar, Border fill) => fill.Width = (double)fill.Tag * bar.ActualWidth;
}
