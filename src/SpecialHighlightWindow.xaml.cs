/*
 * Lets the user pick the special highlight colour from presets or a typed value, together with a
 * bold option, shows a preview and saves the result to the store's settings. The constructor
 * selects the preset whose colour equals the saved one, or else Custom with the saved text, and
 * only then sets _ready. Every change handler calls Refresh, which shows the custom box, enables
 * Save only for a colour that ThemeService.TryColor accepts, and updates the preview. Save applies
 * the settings through ThemeService.Apply before saving the store and closing.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Legend.Native.Services;

namespace Legend.Native;

public partial class SpecialHighlightWindow : Window
{
    private readonly AppStore _store;
    /// <summary>
    /// The last entry, with an empty Hex, is the Custom choice. Custom and the constructor's
    /// fallback both rely on it being last and the only empty one.
    /// </summary>
    private readonly ColorChoice[] _choices =
    [
        new("Yellow", "#FFFF00"), new("Gold", "#FFD166"), new("Orange", "#FFA94D"), new("Coral", "#FF907D"),
        new("Pink", "#FF99CC"), new("Violet", "#C3A6FF"), new("Sky blue", "#87CEEB"), new("Mint", "#98FF98"),
        new("White", "#FFFFFF"), new("Custom…", "")
    ];
    /// <summary>
    /// Stays false while the constructor fills the controls, so the change events those assignments
    /// raise do nothing until every control holds its starting value.
    /// </summary>
    private bool _ready;

    public SpecialHighlightWindow(AppStore store)
    {
        InitializeComponent();
        _store = store;
        ColorBox.ItemsSource = _choices;
        var saved = store.Settings.SpecialHighlightColor;
        // Presets are compared as parsed colours, not as strings, so a saved value written
        // differently but naming the same colour still selects the preset. A value that matches no
        // preset, or does not parse, selects Custom.
        var choice = _choices.FirstOrDefault(item => item.Hex.Length > 0 && ThemeService.TryColor(saved, out var current)
            && ThemeService.TryColor(item.Hex, out var preset) && current == preset) ?? _choices[^1];
        ColorBox.SelectedItem = choice;
        if (choice.Hex.Length == 0) CustomColorBox.Text = saved;
        BoldBox.IsChecked = store.Settings.SpecialHighlightBold;
        _ready = true;
        Refresh();
    }

    private bool Custom => ColorBox.SelectedItem is ColorChoice { Hex: "" };

    private string SelectedText => Custom ? CustomColorBox.Text.Trim() : ((ColorChoice)ColorBox.SelectedItem).Hex;

    private void Refresh()
    {
        if (!_ready) return;
        CustomColorPanel.Visibility = Custom ? Visibility.Visible : Visibility.Collapsed;
        var valid = ThemeService.TryColor(SelectedText, out var color);
        SaveButton.IsEnabled = valid;
        // The red border appears only for a custom value that does not parse, and choosing a
        // preset clears it.
        if (valid || !Custom) CustomColorBox.ClearValue(Border.BorderBrushProperty);
        else CustomColorBox.BorderBrush = Brushes.IndianRed;
        if (!valid) return;
        PreviewMonster.Foreground = new SolidColorBrush(ThemeService.SpecialHighlightInk(color));
        // With bold unticked, the preview uses the terminal's configured font weight, so it looks
        // like ordinary output.
        PreviewMonster.FontWeight = BoldBox.IsChecked == true ? FontWeights.Bold : ThemeService.ResolveFontWeight(_store.Settings.TerminalFontWeight);
    }

    private void Choice_Changed(object sender, SelectionChangedEventArgs e)
    {
        Refresh();
        // Focus moves to the text box only when the user picks Custom, not while the constructor
        // selects it.
        if (_ready && Custom) { CustomColorBox.Focus(); CustomColorBox.SelectAll(); }
    }

    private void Custom_Changed(object sender, TextChangedEventArgs e) => Refresh();

    private void Bold_Changed(object sender, RoutedEventArgs e) => Refresh();

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Nothing is stored for a colour that does not parse.
        if (!ThemeService.TryColor(SelectedText, out _)) return;
        // A custom value is stored trimmed, as typed, and a preset stores its hex string.
        _store.Settings.SpecialHighlightColor = SelectedText;
        _store.Settings.SpecialHighlightBold = BoldBox.IsChecked == true;
        ThemeService.Apply(_store.Settings);
        _store.Save();
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();

    public sealed record ColorChoice(string Name, string Hex)
    {
        /// <summary>
        /// Custom has an empty Hex and shows a transparent swatch; each read for a preset builds a
        /// new brush.
        /// </summary>
        public Brush Swatch => Hex.Length > 0 ? new SolidColorBrush((Color)ColorConverter.ConvertFromString(Hex)) : Brushes.Transparent;
    }
}
