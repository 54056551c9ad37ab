using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Media;

namespace Legend.Native;

// A countdown bar drawn in OnRender; theme brushes are looked up at render time,
// so an appearance change only needs InvalidateVisual.
public abstract class CountdownGauge : FrameworkElement
{
    private double _fraction;
    private string _text = "";
    private Brush? _fill;
    private bool _waiting;

    protected void Show(double fraction, string text, Brush? fill, string description, bool waiting = false)
    {
        // NaN and infinities draw as empty; other values are held to 0..1.
        _fraction = double.IsFinite(fraction) ? Math.Clamp(fraction, 0, 1) : 0;
        _text = text;
        _fill = fill;
        _waiting = waiting;
        ToolTip = description;
        AutomationProperties.SetName(this, description);
        InvalidateVisual();
    }

    /// <summary>
    /// Negative time shows as 0.0 s.
    /// </summary>
    protected static string Seconds(double remaining) => Math.Max(0, remaining).ToString("0.0", CultureInfo.CurrentCulture) + " s";

    protected override void OnRender(DrawingContext context)
    {
        // Too small to draw a framed track.
        if (ActualWidth < 6 || ActualHeight < 6) return;
        // The bar is at most 30 high and centred. The half-pixel offset keeps the 1 px border
        // sharp.
        var height = Math.Min(ActualHeight - 1, 30);
        var track = new Rect(.5, (ActualHeight - height) / 2, ActualWidth - 1, height);
        var radius = Math.Min(4, height / 2);
        var fill = _fill ?? Resource("Gold", Brushes.Goldenrod);
        context.DrawRoundedRectangle(Resource("Panel", Brushes.Transparent), new Pen(Resource("Line", Brushes.Gray), 1), track, radius, radius);
        if (_fraction > 0)
        {
            // Draws the fill at 45% opacity plus a solid 3 px strip along the bottom, both clipped
            // to the rounded track. The two Pops undo the opacity first, then the clip.
            var done = new Rect(track.X, track.Y, track.Width * _fraction, track.Height);
            context.PushClip(new RectangleGeometry(track, radius, radius));
            context.PushOpacity(.45);
            context.DrawRectangle(fill, null, done);
            context.Pop();
            context.DrawRectangle(fill, null, new Rect(done.X, done.Bottom - 3, done.Width, 3));
            context.Pop();
        }
        if (track.Width <= 10 || _text.Length == 0) return;
        var typeface = new Typeface(TryFindResource("UiFontFamily") as FontFamily ?? new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
        // Font size is half the bar height, held to 9..14: a 30 px bar gives 14, a 20 px bar gives
        // 10.
        var text = new FormattedText(_text, CultureInfo.CurrentUICulture, FlowDirection, typeface, Math.Clamp(height * .5, 9, 14),
            Resource(_waiting ? "Muted" : "Text", Brushes.Gray), VisualTreeHelper.GetDpi(this).PixelsPerDip)
        {
            MaxTextWidth = track.Width - 8, MaxLineCount = 1, Trimming = TextTrimming.CharacterEllipsis, TextAlignment = TextAlignment.Center
        };
        context.DrawText(text, new Point(track.X + 4, track.Y + (track.Height - text.Height) / 2));
    }

    private Brush Resource(string key, Brush fallback) => TryFindResource(key) as Brush ?? fallback;
}

public sealed class RoundtimeGauge : CountdownGauge
{
    public RoundtimeGauge() => Update(0, 0, false);

    public void Update(double remaining, double fraction, bool hasRoundtime)
    {
        // Shows the countdown while time remains, then Ready once roundtime has been seen,
        // otherwise a muted Waiting.
        if (remaining > 0) Show(fraction, Seconds(remaining), null, $"Roundtime: {Seconds(remaining)} left.");
        else if (hasRoundtime) Show(0, "Ready", null, "Ready: no roundtime left.");
        else Show(0, "Waiting", null, "Waiting for roundtime updates from the game.", true);
    }
}

public sealed class TimerGauge : CountdownGauge
{
    public void Update(double remaining, double fraction, string name, Color color)
    {
        // A blank name shows bare seconds in the bar and "Timer" in the description.
        var title = string.IsNullOrWhiteSpace(name) ? "Timer" : name;
        Show(fraction, string.IsNullOrWhiteSpace(name) ? Seconds(remaining) : $"{name} · {Seconds(remaining)}",
            new SolidColorBrush(color), $"{title}: {Seconds(remaining)} left.");
    }
}
