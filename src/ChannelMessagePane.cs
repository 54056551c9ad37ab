/*
 * Shows one channel's messages in a read-only rich text box, with an option checkbox, a notice
 * shown while the pane is empty, and buttons to jump to the newest messages or clear them. Append
 * splits incoming spans into lines, caps each line's length, and drops the oldest lines once the
 * line or character limits are passed. The view stays pinned to the end until the user scrolls or
 * selects text. User input goes through BeginUserScroll, whose idle-time check decides whether the
 * view is back at the bottom. QueueScroll merges all scroll requests into one dispatcher callback.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Legend.Native.Models;
using Legend.Native.Services;

namespace Legend.Native;
internal class ChannelMessagePane : Grid
{
    internal const int MaxLines = 1000;
    internal const int MaxLineCharacters = 16384;
    internal const int MaxCharacters = 128000;
    private readonly TextBlock _notice; private readonly Action<Paragraph, IReadOnlyList<Run>> _render; private readonly Func<AnsiSpan, Run> _makeRun; private readonly List<Run> _runs = new();
    /// <summary>
    /// _scrollVersion lets only the newest BeginUserScroll callback act. _pendingOffset means
    /// _offset holds a ScrollBy target rather than a saved position. _truncated records that the
    /// current line already has its truncation marker.
    /// </summary>
    private Paragraph? _paragraph; private int _characters, _lineCharacters; private bool _updating, _following = true, _scrollQueued, _userScrollIntent, _pendingOffset, _truncated; private int _scrollVersion; private double _offset;
    internal RichTextBox Output { get; }
    internal CheckBox DisplayOption { get; }
    internal ChannelMessagePane(string channelName, string optionText, string notice, Action<bool> changeOption, Action<Paragraph, IReadOnlyList<Run>> render, Func<AnsiSpan, Run> makeRun)
    {
        Output = new RichTextBox { IsReadOnly = true, IsDocumentEnabled = false, IsInactiveSelectionHighlightEnabled = true, Document = new FlowDocument(), BorderThickness = new Thickness(0), VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        DisplayOption = new CheckBox { Margin = new Thickness(8, 6, 8, 4) };
        _notice = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8, 4, 8, 6) };
        _render = render; _makeRun = makeRun;
        DisplayOption.Content = new TextBlock { Text = optionText, TextWrapping = TextWrapping.Wrap };
        _notice.Text = notice;
        RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); RowDefinitions.Add(new RowDefinition()); RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Children.Add(DisplayOption); Grid.SetRow(_notice, 1); Children.Add(_notice); Grid.SetRow(Output, 2); Children.Add(Output);
        var buttons = new WrapPanel { Margin = new Thickness(4) };
        var latest = new Button { Content = "Latest messages", Padding = new Thickness(8, 4, 8, 4) };
        var clear = new Button { Content = "Clear messages", Padding = new Thickness(8, 4, 8, 4) };
        // Raising the version makes any pending BeginUserScroll callback return early, so it
        // cannot turn following back off.
        latest.Click += (_, _) => { _scrollVersion++; _userScrollIntent = _pendingOffset = false; _following = true; QueueScroll(); };
        clear.Click += (_, _) => ClearMessages();
        buttons.Children.Add(latest); buttons.Children.Add(clear);
        Grid.SetRow(buttons, 3); Children.Add(buttons);
        // _updating is set only inside ApplyAppearance, so setting the checkbox from code does not
        // call changeOption back.
        DisplayOption.Checked += (_, _) => { if (!_updating) changeOption(true); };
        DisplayOption.Unchecked += (_, _) => { if (!_updating) changeOption(false); };
        AutomationProperties.SetName(Output, channelName + " messages");
        _notice.SetResourceReference(TextBlock.ForegroundProperty, "Muted"); Output.SetResourceReference(Control.BackgroundProperty, "TerminalSurface"); Output.SetResourceReference(Control.ForegroundProperty, "TerminalText");
        // The default wheel handling is replaced, and one notch of 120 moves the view by lines ×
        // 16 px. For example, Delta 120 with 3 lines moves it by −48. A negative WheelScrollLines
        // means page scrolling, so 90% of the viewport is used instead.
        Output.PreviewMouseWheel += (_, e) => { e.Handled = true; var lines = SystemParameters.WheelScrollLines; if (lines == 0 || e.Delta == 0) return; ScrollBy(-(double)e.Delta / 120 * (lines < 0 ? Math.Max(16, Output.ViewportHeight * .9) : lines * 16)); };
        Output.PreviewKeyDown += (_, e) => { if (Keyboard.Modifiers != ModifierKeys.None || e.Key is not (Key.PageUp or Key.PageDown)) return; e.Handled = true; ScrollBy((e.Key == Key.PageUp ? -1 : 1) * Math.Max(16, Output.ViewportHeight * .9)); };
        Output.AddHandler(ScrollBar.ScrollEvent, new ScrollEventHandler((_, e) => { if (e.OriginalSource is ScrollBar { Orientation: Orientation.Vertical }) BeginUserScroll(); }), true);
        // Registering with handledEventsToo lets scrollbar commands mark user intent even after
        // the scrollbar has handled them.
        Output.AddHandler(CommandManager.PreviewExecutedEvent, new ExecutedRoutedEventHandler((_, e) => { if (ReferenceEquals(e.Command, ScrollBar.LineUpCommand) || ReferenceEquals(e.Command, ScrollBar.LineDownCommand) || ReferenceEquals(e.Command, ScrollBar.PageUpCommand) || ReferenceEquals(e.Command, ScrollBar.PageDownCommand) || ReferenceEquals(e.Command, ScrollBar.ScrollToTopCommand) || ReferenceEquals(e.Command, ScrollBar.ScrollToBottomCommand) || ReferenceEquals(e.Command, ScrollBar.ScrollToVerticalOffsetCommand) || ReferenceEquals(e.Command, ScrollBar.DeferScrollToVerticalOffsetCommand)) BeginUserScroll(); }), true);
        // Page keys were already handled by the earlier handler, so they skip this one and do not
        // start a second user scroll.
        Output.PreviewKeyDown += (_, e) => { if (!e.Handled && e.Key is Key.Up or Key.Down or Key.Home or Key.End) BeginUserScroll(); };
        Output.PreviewTouchMove += (_, _) => BeginUserScroll();
        // A non-empty selection stops auto-follow so new output does not scroll it away.
        Output.SelectionChanged += (_, _) => { if (!Output.Selection.IsEmpty) { _following = false; _offset = Output.VerticalOffset; } };
        IsVisibleChanged += (_, _) => { if (IsVisible) QueueScroll(); };
    }
    internal void ApplyAppearance(bool option)
    {
        _updating = true; DisplayOption.IsChecked = option; _updating = false; var settings = ThemeService.CurrentSettings;
        Output.FontFamily = ThemeService.ResolveTerminalFont(settings.TerminalFont); Output.FontSize = settings.FontSize;
        Output.FontWeight = ThemeService.ResolveFontWeight(settings.TerminalFontWeight); Output.Padding = new Thickness(settings.TerminalPadding);
        Output.Document.LineHeight = settings.FontSize * settings.LineSpacing;
        // Runs already in the document and the runs of the open line both take the new size.
        foreach (var run in Output.Document.Blocks.OfType<Paragraph>().SelectMany(p => p.Inlines.OfType<Run>())) run.FontSize = settings.FontSize;
        foreach (var r in _runs) r.FontSize = settings.FontSize;
    }
    internal void Append(AnsiSpan span)
    {
        _notice.Visibility = Visibility.Collapsed;
        // The offset is captured only when no scroll is queued and no user scroll is active, so a
        // pending target is not overwritten.
        if (!_scrollQueued && !_userScrollIntent) _offset = Output.VerticalOffset;
        // Each '\n' ends a line. "a\nb" gives ["a","b"], and a trailing '\n' leaves an empty last
        // fragment, so the next span opens a new paragraph.
        var fragments = span.Text.Replace("\r", "").Split('\n');
        for (var fragmentIndex = 0; fragmentIndex < fragments.Length; fragmentIndex++)
        {
            // The Tag holds the paragraph's counted characters, and trimming later subtracts that
            // count.
            if (_paragraph == null) { _paragraph = new Paragraph { Margin = new Thickness(0), Tag = 0 }; Output.Document.Blocks.Add(_paragraph); }
            var remaining = Math.Max(0, MaxLineCharacters - _lineCharacters);
            // With 16380 characters already on the line and a 10-character fragment, remaining is
            // 4, so 4 characters are kept and the marker is added once.
            var fragment = fragments[fragmentIndex][..Math.Min(remaining, fragments[fragmentIndex].Length)];
            if (fragment.Length > 0)
            {
                _runs.Add(_makeRun(span with { Text = fragment })); _lineCharacters += fragment.Length; _characters += fragment.Length; _paragraph.Tag = _lineCharacters; _render(_paragraph, _runs);
            }
            if (fragments[fragmentIndex].Length > remaining && !_truncated)
            {
                _truncated = true; _runs.Add(new Run(" [long message truncated]") { Foreground = Output.Foreground, FontSize = Output.FontSize }); _render(_paragraph, _runs);
            }
            // The final fragment's paragraph stays open, so the next Append continues the same
            // line.
            if (fragmentIndex < fragments.Length - 1) { _paragraph = null; _runs.Clear(); _lineCharacters = 0; _truncated = false; }
        }
        // At least one block always survives, even if it alone exceeds the limits. Marker text is
        // not counted in _characters.
        while (Output.Document.Blocks.Count > 1 && (Output.Document.Blocks.Count > MaxLines || _characters > MaxCharacters))
        {
            var oldest = Output.Document.Blocks.FirstBlock; _characters -= oldest.Tag is int n ? n : 0; Output.Document.Blocks.Remove(oldest);
        }
        QueueScroll();
    }
    internal void ClearMessages()
    {
        // Raising the version cancels pending user-scroll checks, and the notice returns because
        // the pane is now empty.
        Output.Document.Blocks.Clear(); _runs.Clear(); _paragraph = null; _characters = _lineCharacters = 0; _scrollVersion++; _userScrollIntent = _pendingOffset = _truncated = false; _following = true; _offset = 0; _notice.Visibility = Visibility.Visible;
    }
    private void ScrollBy(double amount)
    {
        // Repeated ScrollBy calls before the queued scroll runs add up on _offset instead of
        // restarting from the current offset.
        if (!_pendingOffset) _offset = Output.VerticalOffset;
        BeginUserScroll(); _pendingOffset = true; _offset = Math.Clamp(_offset + amount, 0, Math.Max(0, Output.ExtentHeight - Output.ViewportHeight)); QueueScroll();
    }
    private void BeginUserScroll()
    {
        // The check runs at ContextIdle, after input has been processed. It resumes following only
        // if there is no selection and the offset is within 1 px of the bottom.
        _following = false; _userScrollIntent = true; var version = ++_scrollVersion;
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, () =>
        {
            if (version != _scrollVersion) return; _userScrollIntent = _pendingOffset = false; _offset = Output.VerticalOffset; _following = Output.Selection.IsEmpty && _offset >= Math.Max(0, Output.ExtentHeight - Output.ViewportHeight) - 1;
        });
    }
    private void QueueScroll()
    {
        // Only one callback is ever queued, and later requests reuse it.
        if (_scrollQueued) return; _scrollQueued = true;
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () =>
        {
            // UpdateLayout refreshes the extent after new paragraphs are added. During an active
            // user scroll with no ScrollBy target, the native scroll position is left alone.
            Output.UpdateLayout(); if (_following && Output.Selection.IsEmpty && !_userScrollIntent) Output.ScrollToEnd(); else if (!_userScrollIntent || _pendingOffset) Output.ScrollToVerticalOffset(_offset); _scrollQueued = false;
        });
    }
}
