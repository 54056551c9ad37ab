/*
 * Modal dialog for choosing a color in three ways: from a fixed palette of named swatches, from
 * red, green, blue and alpha sliders, or by typing a color code. All three inputs and a preview
 * stay in step. SetColor is the one path that writes every control, and the slider and text
 * handlers feed user changes back through it. The _updating flag stops those handlers from
 * reacting to the writes SetColor itself makes. The caller reads SelectedColor once the dialog
 * closes with DialogResult true.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Legend.Native.Services;

namespace Legend.Native;

public partial class ColorPickerWindow : Window
{
    public Color SelectedColor { get; private set; }
    /// <summary>
    /// Starts true so slider and text events raised while InitializeComponent builds the controls
    /// are ignored until the constructor's SetColor call clears it.
    /// </summary>
    private bool _updating = true;

    public ColorPickerWindow(Color initialColor, string title)
    {
        InitializeComponent();
        Title = "Legend — " + title;
        PickerHeading.Text = title.ToUpperInvariant();
        (string Name, string Hex)[] swatches =
        {
            ("Black", "#000000"), ("Charcoal", "#303030"), ("Gray", "#808080"), ("Silver", "#C0C0C0"), ("White", "#FFFFFF"),
            ("Red", "#FF0000"), ("Coral", "#FF7F50"), ("Orange", "#FFA500"), ("Gold", "#FFD166"), ("Yellow", "#FFFF00"),
            ("Dark green", "#006400"), ("Green", "#008000"), ("Lime", "#00FF00"), ("Mint", "#98FF98"),
            ("Teal", "#008080"), ("Cyan", "#00FFFF"), ("Sky blue", "#87CEEB"), ("Blue", "#0000FF"), ("Navy", "#000080"),
            ("Indigo", "#4B0082"), ("Purple", "#800080"), ("Violet", "#AF7FFF"), ("Magenta", "#FF00FF"), ("Pink", "#FF99CC"), ("Brown", "#8B4513")
        };
        foreach (var (name, hex) in swatches)
        {
            var color = (Color)ColorConverter.ConvertFromString(hex);
            // Tag carries the parsed color, and the click handler captures this iteration's own
            // color variable, so each swatch applies the color it shows.
            var button = new Button { Content = name, ToolTip = name, Tag = color, Background = new SolidColorBrush(color), Style = (Style)FindResource("ColorSwatchButton") };
            AutomationProperties.SetName(button, name);
            button.Click += (_, _) => SetColor(color);
            Palette.Children.Add(button);
        }
        SetColor(initialColor);
    }

    private void SetColor(Color color)
    {
        // Raised while the sliders and code box are written so their change handlers return early
        // instead of re-entering SetColor once per channel.
        _updating = true;
        SelectedColor = color;
        RedSlider.Value = color.R;
        GreenSlider.Value = color.G;
        BlueSlider.Value = color.B;
        AlphaSlider.Value = color.A;
        ColorCodeBox.Text = FormatColor(color);
        ColorPreview.Background = new SolidColorBrush(color);
        SetValid(true);
        _updating = false;
    }

    /// <summary>
    /// Opaque colors drop alpha, so (A 255, R 255, G 127, B 80) gives #FF7F50. Any other alpha uses
    /// Color.ToString's #AARRGGBB form, so alpha 128 gives #80FF7F50.
    /// </summary>
    internal static string FormatColor(Color color) => color.A == 255 ? $"#{color.R:X2}{color.G:X2}{color.B:X2}" : color.ToString();

    private void Channels_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_updating) return;
        // The casts truncate the slider doubles to bytes. Going through SetColor also rewrites the
        // code box with the formatted value.
        SetColor(Color.FromArgb((byte)AlphaSlider.Value, (byte)RedSlider.Value, (byte)GreenSlider.Value, (byte)BlueSlider.Value));
    }

    private void Code_Changed(object sender, TextChangedEventArgs e)
    {
        if (_updating) return;
        // An unparsable code disables Accept and shows the error, but leaves SelectedColor, the
        // sliders and the preview at the last valid color.
        if (!ThemeService.TryColor(ColorCodeBox.Text.Trim(), out var color)) { SetValid(false); return; }
        // Mirrors SetColor but leaves ColorCodeBox.Text alone, so the user's typing is not
        // reformatted mid-edit. The finally block resets the flag even if a write throws.
        try { _updating = true; SelectedColor = color; RedSlider.Value = color.R; GreenSlider.Value = color.G; BlueSlider.Value = color.B; AlphaSlider.Value = color.A; ColorPreview.Background = new SolidColorBrush(color); SetValid(true); }
        finally { _updating = false; }
    }

    private void SetValid(bool valid)
    {
        AcceptButton.IsEnabled = valid;
        ErrorText.Text = valid ? "" : "Choose a swatch or enter a color such as #FF7F50.";
        ErrorText.Visibility = valid ? Visibility.Collapsed : Visibility.Visible;
        // ClearValue drops the local red brush so the border falls back to its styled value.
        if (valid) ColorCodeBox.ClearValue(System.Windows.Controls.Border.BorderBrushProperty);
        else ColorCodeBox.BorderBrush = Brushes.IndianRed;
    }

    private void Accept_Click(object sender, RoutedEventArgs e) => DialogResult = true;
    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
