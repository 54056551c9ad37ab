/*
 * Handles the input side of a session window and repaints output lines with highlights. RenderLine
 * splits each line's runs by the highlight rule that covers each character. SendCurrent sends
 * typed text to one of three places, in this order: timer commands, script invocations, or alias
 * expansion and then the session. AcceptTypedCommand is the one point where a command is committed
 * to history. The _sendingCommand flag stops a second send from starting while one is still
 * awaiting. The remaining handlers refresh options, draw the static caret and open tool windows.
 */
using Legend.Native.Models;
using Legend.Native.Services;

namespace Legend.Native;

public partial class SessionWindow
{
    /// <summary>
    /// These attached properties store a resource key string on each Run. RenderLine reads them
    /// back and passes them to ThemeRun with every piece it splits off.
    /// </summary>
    private static readonly DependencyProperty ColorResourceProperty =
        DependencyProperty.RegisterAttached("ColorResource", typeof(string), typeof(SessionWindow));
    private static readonly DependencyProperty WeightResourceProperty =
        DependencyProperty.RegisterAttached("WeightResource", typeof(string), typeof(SessionWindow));

    /// <summary>
    /// Splits each run into the longest stretches that share the same rule object (reference
    /// equality), so no piece ever crosses a run boundary. For example, runs "ab" and "cd" with a
    /// rule R on "bc" give rules [null,R,R,null] and four pieces: "a" plain, "b" R, "c" R, "d"
    /// plain.
    /// </summary>
    private void RenderLine(Paragraph paragraph, IReadOnlyList<Run> runs)
    {
        var runText = string.Concat(runs.Select(run => run.Text));
        var rules = HighlightMatcher.Match(runText, _store.Highlights);
        paragraph.Inlines.Clear();

        int index = 0;
        foreach (var run in runs)
        {
            int start = 0;
            while (start < run.Text.Length)
            {
                // The rules list is indexed by position in the joined line text, so it needs one
                // entry for every character of runText.
                var rule = rules[index + start];
                int next = start + 1;
                while (next < run.Text.Length && ReferenceEquals(rules[index + next], rule)) next++;
                // A matched piece takes its colours from the rule and drops the colour resource
                // key. An unmatched piece keeps the run's colours and its key. The weight key is
                // always carried over.
                paragraph.Inlines.Add(ThemeRun(new Run(run.Text[start..next])
                {
                    Foreground = rule is null ? run.Foreground : BrushFrom(rule.Foreground),
                    Background = rule is null ? run.Background : BrushFrom(rule.Background),
                    FontWeight = run.FontWeight,
                    FontSize = run.FontSize,
                }, rule is null ? run.GetValue(ColorResourceProperty) as string : null,
                   run.GetValue(WeightResourceProperty) as string));
                start = next;
            }
            index += run.Text.Length;
        }
    }

    /// <summary>
    /// Any value that BrushConverter cannot parse falls back to Gainsboro rather than throwing.
    /// </summary>
    private static Brush BrushFrom(string value)
    {
        try { return (Brush)new BrushConverter().ConvertFromString(value)!; }
        catch { return Brushes.Gainsboro; }
    }

    private Brush? FindBrush(string key) => (Brush?)Application.Current.Resources[key];

    /// <summary>
    /// Only the text before the first space is looked up, ignoring case. LastOrDefault means the
    /// later alias wins when two share a name. With expansion "kill {0}", input "k goblin two"
    /// becomes "kill goblin two". Without {0}, "ex box" becomes "examine box", and a bare "ex"
    /// becomes "examine".
    /// </summary>
    private string ExpandAlias(string command)
    {
        int space = command.IndexOf(' ');
        string verb = space < 0 ? command : command[..space];
        string trailing = space < 0 ? "" : command[(space + 1)..];
        var alias = _store.Aliases.LastOrDefault(a => a.Alias.Equals(verb, StringComparison.OrdinalIgnoreCase));
        if (alias is null) return command;
        return alias.Expansion.Contains("{0}", StringComparison.Ordinal)
            ? alias.Expansion.Replace("{0}", trailing, StringComparison.Ordinal)
            : string.IsNullOrWhiteSpace(trailing) ? alias.Expansion : $"{alias.Expansion} {trailing}";
    }

    internal async Task SendCurrent()
    {
        var typed = CommandBox.Text;
        // Blank input and a send already in flight are both ignored. Nothing is cleared in either
        // case.
        if (_sendingCommand || string.IsNullOrWhiteSpace(typed)) return;
        if (TryHandleTimerCommand(typed)) { AcceptTypedCommand(typed); QueueCommandFocus(); return; }
        // Script invocations return before the connection check, so they run even while
        // disconnected. RunAsync is started and not awaited.
        if (ScriptLibrary.TryInvocation(typed, _store.Settings.ScriptPrefix, out string name, out string scriptArg))
        {
            string? path = ScriptLibrary.Resolve(_store, name);
            if (path is null) { Append($"[Legend] Script '{name}' was not found. Open it in Script Center first.\n", true); return; }
            try
            {
                string source = File.ReadAllText(path);
                // Committing the command after ReadAllText means a file error leaves the text in
                // the box.
                AcceptTypedCommand(typed);
                _scripts.RunAsync(source, scriptArg);
            }
            catch (Exception error) { Append($"[Legend] Could not open the script: {error.Message}\n", true); }
            return;
        }
        // When disconnected, the text stays in CommandBox because AcceptTypedCommand is not
        // reached.
        if (!_session.IsConnected) { SetStatus(StateText, "Connect to the world before sending. Your command is still here.", "Danger"); return; }
        _sendingCommand = true;
        try
        {
            string command = ExpandAlias(typed);
            // The expanded command is sent, but history records what was typed. A failed send
            // leaves the box untouched.
            if (!await _session.SendCommandsAsync([command], true)) { SetStatus(StateText, "Connection lost while sending. Check before sending this command again.", "Danger"); return; }
            AcceptTypedCommand(typed);
            // The arrow and the expansion appear in the echo only when the alias actually changed
            // the text.
            if (_store.Settings.EchoCommands) Append($"› {typed}{(command == typed ? "" : $"  →  {command}")}\n", true);
        }
        finally { _sendingCommand = false; QueueCommandFocus(); }
    }

    private void AcceptTypedCommand(string typed)
    {
        _history.Add(typed);
        // The box is cleared only if its text still matches, so anything typed during the awaited
        // send is kept.
        if (CommandBox.Text == typed) CommandBox.Clear();
        if (_store.Settings.ResumeLiveOutputOnCommand) ResumeLiveOutput();
        _store.Save();
    }

    public void ApplyOptions()
    {
        // Any style other than "flashing" hides the native caret by making its brush transparent.
        // StaticCaret then takes over when the style is "visible".
        CommandBox.CaretBrush = _store.Settings.CursorStyle == "flashing" ? CommandBox.Foreground : Brushes.Transparent;
        if (Application.Current.Resources["Gold"] is SolidColorBrush gold) ScriptGlowEffect.Color = gold.Color;
        UpdateStaticCaret();
        ApplyRestModeOptions();
        UpdateModeIndicators();
        ApplyPbrOptions();
        ApplyWargaleChatOptions();
    }

    private void CommandBox_CaretChanged(object sender, RoutedEventArgs e) => UpdateStaticCaret();

    private void UpdateStaticCaret()
    {
        // The caret events are wired in InitializeComponent before StaticCaret exists, so each
        // field is checked first.
        if (StaticCaret is null || CommandBox is null || _store is null) return;
        StaticCaret.Visibility = _store.Settings.CursorStyle == "visible" && CommandBox.IsKeyboardFocused && CommandBox.SelectionLength == 0
            ? Visibility.Visible : Visibility.Collapsed;
        if (StaticCaret.Visibility != Visibility.Visible) return;
        var caret = CommandBox.GetRectFromCharacterIndex(CommandBox.CaretIndex, true);
        // An empty rect means no caret position could be measured, so the overlay stays hidden
        // instead of being placed at a wrong spot.
        if (caret.IsEmpty) { StaticCaret.Visibility = Visibility.Collapsed; return; }
        StaticCaret.Height = caret.Height;
        StaticCaret.VerticalAlignment = VerticalAlignment.Top;
        // The overlay is placed from the caret rectangle's top-left corner, with negative offsets
        // clamped to zero.
        StaticCaret.Margin = new Thickness(Math.Max(0, caret.X), Math.Max(0, caret.Y), 0, 0);
        StaticCaret.Background = CommandBox.Foreground;
    }

    private void Options_Click(object s, RoutedEventArgs e)
    {
        // Accepting the dialog makes every open SessionWindow reapply its options, not only this
        // one.
        if (new OptionsWindow(_store) { Owner = this }.ShowDialog() == true)
            foreach (var window in Application.Current.Windows.OfType<SessionWindow>()) window.ApplyOptions();
    }
    private async void Send_Click(object s, RoutedEventArgs e) => await SendCurrent();
    private async void Connect_Click(object s, RoutedEventArgs e) => await ConnectAsync();
    private async void Disconnect_Click(object s, RoutedEventArgs e) => await DisconnectMapsAndSessionAsync();
    private void Close_Click(object s, RoutedEventArgs e) => Close();

    private void Clear_Click(object s, RoutedEventArgs e)
    {
        // The rendering state is reset together with the blocks, so the next output starts a fresh
        // paragraph and a find starts over.
        Output.Document.Blocks.Clear();
        _lineRuns.Clear();
        _currentParagraph = null;
        _atLineStart = true;
        _lastSearchStart = -1;
        ResumeLiveOutput();
    }

    private async void CommandBox_KeyDown(object s, KeyEventArgs e)
    {
        // Up and Down pass the current text to the history and then move the caret to the end of
        // the recalled entry.
        if (e.Key == Key.Enter) { e.Handled = true; await SendCurrent(); }
        else if (e.Key == Key.Escape) { CommandBox.Clear(); _history.Reset(); e.Handled = true; }
        else if (e.Key == Key.Up) { CommandBox.Text = _history.Previous(CommandBox.Text); CommandBox.CaretIndex = CommandBox.Text.Length; e.Handled = true; }
        else if (e.Key == Key.Down) { CommandBox.Text = _history.Next(CommandBox.Text); CommandBox.CaretIndex = CommandBox.Text.Length; e.Handled = true; }
    }

    /// <summary>
    /// Toggles the side column between hidden (width 0) and 290.
    /// </summary>
    private void ToggleSide_Click(object s, RoutedEventArgs e) => SideColumn.Width = SideColumn.Width.Value > 0 ? new GridLength(0) : new GridLength(290);

    private void FloatGmcp_Click(object s, RoutedEventArgs e)
    {
        // The floating list is built once under the key "gmcp". It shares _gmcpItems and the side
        // list's template, so both show the same entries.
        if (!_floating.ContainsKey("gmcp"))
        {
            var list = new System.Windows.Controls.ListBox { ItemsSource = _gmcpItems, ItemTemplate = GmcpList.ItemTemplate, Padding = new Thickness(8) };
            list.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "Ink");
            list.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "Text");
            AddControl("gmcp", "GMCP Inspector", list, new Size(240, 160));
        }
        ShowControl("gmcp", false);
    }

    private void Highlights_Click(object s, RoutedEventArgs e) => new HighlightWindow(_store, null) { Owner = this }.Show();
    private void Aliases_Click(object s, RoutedEventArgs e) => new AliasWindow(_store) { Owner = this }.Show();
    private void Appearance_Click(object s, RoutedEventArgs e) { if (new AppearanceWindow(_store) { Owner = this }.ShowDialog() == true) ApplyAppearance(); }
    private void NewWindow_Click(object s, RoutedEventArgs e) => new SessionWindow(_profile, _store).Show();

    private void Scripts_Click(object s, RoutedEventArgs e)
    {
        // Only one ScriptWindow is kept. Closing it clears the field, so the next click builds a
        // new one.
        if (_scriptWindow is null || !_scriptWindow.IsLoaded)
        {
            _scriptWindow = new ScriptWindow(_scripts, _store, _profile.Id) { Owner = this };
            _scriptWindow.Closed += (_, _) => _scriptWindow = null;
            _scriptWindow.Show();
        }
        else _scriptWindow.Activate();
    }

    private void StopScript_Click(object s, RoutedEventArgs e) => _scripts.Stop();
    private void StartLog_Click(object s, RoutedEventArgs e)
    {
        // The suggested file name combines the profile name and today's date.
        var dialog = new Microsoft.Win32.SaveFileDialog { FileName = $"{_profile.Name}-{DateTime.Now:yyyy-MM-dd}.txt", Filter = "Text log|*.txt|All files|*.*" };
        if (dialog.ShowDialog(this) != true) return;
        try { _logger.Start(dialog.FileName, _profile.Name); SetStatus(LoggingStateText, "Log: active", "Success"); }
        catch (Exception ex) { SetStatus(LoggingStateText, "Log failed: " + ex.Message, "Danger"); }
    }
    private void StopLog_Click(object s, RoutedEventArgs e) { _logger.Stop(); SetStatus(LoggingStateText, "Log: off", "Muted"); }
}
