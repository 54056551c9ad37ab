/*
 * Handles the /TIMER command and a floating countdown gauge. TryHandleTimerCommand parses a line
 * and then prints help or error text, stops a timer or starts one. SendScriptCommandAsync sends
 * script lines either to that handler on the dispatcher or to the game. A running timer is held in
 * _customTimerRequest, measured by the _customTimerClock stopwatch and redrawn on each
 * _customTimer tick; StopCustomTimer clears all three and closes the panel. VerifyTimerScriptAsync
 * exercises this path as a self-check with Debug.Assert.
 */
using System.Diagnostics;

namespace Legend.Native;

public partial class SessionWindow
{
    private void PauseScript_Click(object sender, RoutedEventArgs e) => _scripts.Pause();
    private void ResumeScript_Click(object sender, RoutedEventArgs e) => _scripts.Resume();

    internal bool HasActiveTimer => _customTimerRequest is not null;

    private bool TryHandleTimerCommand(string command)
    {
        // Returning false lets the caller treat the line as an ordinary command. Every recognised
        // kind, including errors, returns true, meaning the line was consumed.
        if (!_store.Settings.EnableTimerCommand) return false;
        var result = Services.TimerCommand.Parse(command);
        switch (result.Kind)
        {
            case Services.TimerCommandKind.None:
                return false;
            case Services.TimerCommandKind.Help:
            case Services.TimerCommandKind.Error:
                Append("[Legend] " + result.Message + "\n");
                break;
            case Services.TimerCommandKind.Stop:
                StopCustomTimer();
                break;
            case Services.TimerCommandKind.Start:
                StartCustomTimer(result.Request!);
                break;
        }
        return true;
    }

    private async Task SendScriptCommandAsync(string command)
    {
        // The line is parsed here only to choose the route. The handler parses it again inside
        // Dispatcher.InvokeAsync, so its control updates run on the window's dispatcher thread.
        if (_store.Settings.EnableTimerCommand && Services.TimerCommand.Parse(command).Kind != Services.TimerCommandKind.None)
        {
            await Dispatcher.InvokeAsync(() => TryHandleTimerCommand(command));
            return;
        }
        await _session.SendLineAsync(command);
    }

    internal async Task<bool> VerifyTimerScriptAsync()
    {
        // The two settings are saved and then forced for the test. The finally block restores them
        // and stops any timer, even when an await throws.
        int previousEchoDuration = _store.Settings.CommandEchoDurationMs;
        bool previousEnabled = _store.Settings.EnableTimerCommand;
        _store.Settings.CommandEchoDurationMs = 0;
        _store.Settings.EnableTimerCommand = true;
        try
        {
            await SendScriptCommandAsync("/TIMER 5 \"\" \"\" loop");
            // Polls up to 20 times at 50 ms, about one second, for the timer to appear.
            for (int i = 0; i < 20 && !HasActiveTimer; i++) await Task.Delay(50);
            // Debug.Assert checks run only in builds with DEBUG defined. Elsewhere this method
            // just runs the sequence and returns true.
            Debug.Assert(HasActiveTimer && _customTimerRequest is { Loop: true, Seconds: 5 });
            // After a further 450 ms the looping request must still be in place.
            await Task.Delay(450);
            Debug.Assert(_customTimerRequest is { Loop: true, Seconds: 5 });
            await SendScriptCommandAsync("/TIMER STOP");
            Debug.Assert(!HasActiveTimer);
            await SendScriptCommandAsync("/TIMER 1 \"Repeat test\"");
            Debug.Assert(HasActiveTimer && _customTimerRequest is { Loop: false, Seconds: 1 } && _customTimerRequest.Name == "Repeat test");
            StopCustomTimer();
            return true;
        }
        finally
        {
            _store.Settings.CommandEchoDurationMs = previousEchoDuration;
            _store.Settings.EnableTimerCommand = previousEnabled;
            StopCustomTimer();
        }
    }

    internal void StartCustomTimer(Services.TimerRequest request)
    {
        InitializeFloatingControls();
        if (!_floating.ContainsKey("timer"))
        {
            _customTimerGauge = new TimerGauge();
            AddControl("timer", "Timer", _customTimerGauge, new System.Windows.Size(160, 58));
        }
        _customTimerRequest = request;
        _customTimerClock.Restart();
        // Removing the handler before adding it keeps exactly one subscription when a timer is
        // started while another runs.
        _customTimer.Tick -= CustomTimerTick;
        _customTimer.Tick += CustomTimerTick;
        _customTimer.Start();
        UpdateCustomTimer();
        _floating["timer"].Show();
        // The 0.### format trims zeros: 5 prints as "5" and 2.5 as "2.5".
        Append($"[Legend] Timer started for {request.Seconds:0.###} seconds{(string.IsNullOrWhiteSpace(request.Name) ? "" : ": " + request.Name)}{(request.Loop ? " (repeating)" : "")}.\n");
    }

    private void CustomTimerTick(object? sender, EventArgs e) => UpdateCustomTimer();

    private void UpdateCustomTimer()
    {
        var request = _customTimerRequest;
        if (request is null || _customTimerGauge is null) return;
        double elapsed = _customTimerClock.Elapsed.TotalSeconds;
        // A one-shot timer stops silently once elapsed time reaches its length.
        if (!request.Loop && elapsed >= request.Seconds)
        {
            StopCustomTimer(false);
            return;
        }
        // A looping timer counts within the current cycle. For example, a 5 s loop at 12.3 s
        // elapsed gives a cycle of 2.3, remaining 2.7 and a gauge fraction of 0.54.
        double cycle = request.Loop ? elapsed % request.Seconds : elapsed;
        double remaining = Math.Max(0, request.Seconds - cycle);
        _customTimerGauge.Update(remaining, remaining / request.Seconds, request.Name, request.Color);
    }

    private void StopCustomTimer(bool announce = true)
    {
        // The active state is read before clearing, so the right message can be chosen.
        bool wasActive = _customTimerRequest is not null;
        _customTimer.Stop();
        _customTimerClock.Reset();
        _customTimerRequest = null;
        if (_floating.TryGetValue("timer", out var panel)) panel.Close();
        if (announce) Append(wasActive ? "[Legend] Timer stopped.\n" : "[Legend] No timer is running.\n");
    }

    private void Timer_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new TimerWindow { Owner = this };
        if (dialog.ShowDialog() != true) return;
        // A stop request takes precedence over any request the dialog also holds.
        if (dialog.StopRequested) StopCustomTimer();
        else if (dialog.Request is not null) StartCustomTimer(dialog.Request);
    }

    private void StopTimer_Click(object sender, RoutedEventArgs e) => StopCustomTimer();
}
