/*
 * Runs rest mode, a repeating timer that sends the configured rest command to the game while the
 * session is connected. The timer is created on first start. Rest mode counts as active exactly
 * while that timer is enabled. Its interval and status texts are read from settings on each start
 * and whenever the mode indicators update. UpdateModeIndicators also decides whether the session
 * header shows, and script status changes reuse it.
 */
using Legend.Native.Services;

namespace Legend.Native;

public partial class SessionWindow
{
    /// <summary>
    /// This is false before the timer exists, because the null-conditional yields null and null ==
    /// true is false.
    /// </summary>
    private bool RestModeActive => _restTimer?.IsEnabled == true;

    private void InitializeRestMode()
    {
        _restTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background);
        _restTimer.Tick += RestTimer_Tick;
        // Stops the timer when the window closes, so no tick fires against a closed window.
        Closed += (_, _) => _restTimer.Stop();
    }

    private void ToggleRestMode_Click(object sender, RoutedEventArgs e) => ToggleRestMode();
    private void EndRestMode_Click(object sender, RoutedEventArgs e) => StopRestMode();

    private void ToggleRestMode()
    {
        if (RestModeActive)
            StopRestMode();
        else
            StartRestMode();
    }

    private void StartRestMode()
    {
        if (_restTimer is null) InitializeRestMode();
        ApplyRestModeOptions();
        _restTimer!.Start();
        Append($"[Legend] Rest mode started. {_store.Settings.RestCommand} will be sent every {_store.Settings.RestIntervalMinutes} {(_store.Settings.RestIntervalMinutes == 1 ? "minute" : "minutes")}. Press Ctrl+R or choose End rest to stop.\n");
        UpdateModeIndicators();
    }

    private void StopRestMode()
    {
        if (!RestModeActive) return;
        _restTimer!.Stop();
        Append("[Legend] Rest mode ended.\n");
        UpdateModeIndicators();
    }

    private void ApplyRestModeOptions()
    {
        if (_restTimer is null) return;
        // The interval is clamped to 1–1440 minutes: a setting of 0 runs every minute and 2000
        // runs every 1440 minutes. The texts below show the raw setting, so they can differ from
        // the real interval.
        _restTimer.Interval = TimeSpan.FromMinutes(Math.Clamp(_store.Settings.RestIntervalMinutes, 1, 1440));
        int minutes = _store.Settings.RestIntervalMinutes;
        RestModeText.Text = $"REST MODE · {_store.Settings.RestCommand} every {minutes} {(minutes == 1 ? "min" : "mins")}";
        RestStateText.Text = $"Rest: {_store.Settings.RestCommand} every {minutes} {(minutes == 1 ? "min" : "mins")}";
    }

    private async void RestTimer_Tick(object? sender, EventArgs e)
    {
        // A tick is skipped while an earlier send is still awaited, so a slow send can never
        // overlap the next one. The finally block clears the flag even if the send throws.
        if (_restCommandSending || !_session.IsConnected) return;
        _restCommandSending = true;
        try
        {
            string command = _store.Settings.RestCommand;
            if (await _session.SendCommandsAsync([command]))
            {
                // The echo is written only when the send reports success.
                if (_store.Settings.EchoCommands) Append("› " + command + "  →  rest mode\n");
            }
        }
        finally { _restCommandSending = false; }
    }

    private void UpdateScriptPresentation(string status)
    {
        bool running = _scripts.IsRunning;
        ScriptRunningIndicator.Visibility = running ? Visibility.Visible : Visibility.Collapsed;
        ScriptGlowBorder.Visibility = running ? Visibility.Visible : Visibility.Collapsed;
        UpdateModeIndicators();
    }

    private void UpdateModeIndicators()
    {
        bool restMode = RestModeActive;
        RestModeIndicator.Visibility = restMode ? Visibility.Visible : Visibility.Collapsed;
        RestStatusItem.Visibility = restMode ? Visibility.Visible : Visibility.Collapsed;
        RestStatusSeparator.Visibility = restMode ? Visibility.Visible : Visibility.Collapsed;
        // Refreshes the rest texts so they follow settings changed while rest mode runs.
        if (restMode) ApplyRestModeOptions();
        // The header shows whenever rest mode or a script is running. Otherwise it collapses only
        // when the compact-header setting is on.
        SessionHeader.Visibility = restMode || _scripts.IsRunning || !_store.Settings.CompactHeader
            ? Visibility.Visible
            : Visibility.Collapsed;
    }
}
