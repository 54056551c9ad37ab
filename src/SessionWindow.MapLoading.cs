/*
 * Supports a session window by merging decoded ANSI spans, loading the map atlas, asking the game
 * for the player's location, and checking the script timer panel. Map loading keeps its
 * cancellation source in a shared field, so a new load cannot start while one is under way.
 * Location requests read version counters around a short delay, so that changes made during the
 * wait restart the wait before a single MAP command is sent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using Legend.Native.Models;
using Legend.Native.Services;

namespace Legend.Native;

/// <summary>A tabbed window hosting one game connection's output, input, and tools.</summary>
public partial class SessionWindow
{
    #region ANSI rendering

    /// <summary>
    /// Adds a decoded span, coalescing it into the preceding span when everything
    /// but the text is identical.
    /// </summary>
    internal static void AppendCoalesced(List<AnsiSpan> spans, AnsiSpan span)
    {
        if (spans.Count > 0)
        {
            var prev = spans[spans.Count - 1];
            // Blanking Text on both copies lets record equality compare every other field; for
            // example, spans "ab" and "c" with the same styling become one span "abc".
            if ((prev with { Text = "" }) == (span with { Text = "" }))
            {
                spans[spans.Count - 1] = prev with { Text = prev.Text + span.Text };
                return;
            }
        }
        spans.Add(span);
    }

    #endregion

    #region Maps

    /// <summary>
    /// Loads the included atlas when none is present, then tries to replace it with
    /// the online atlas.
    /// </summary>
    private async Task LoadMapsAsync(bool refresh)
    {
        // A non-null cancellation field means a load is already running. Without refresh, an
        // existing atlas is kept.
        if (!MapOpen || !_maravillaDetected || _mapLoadCancellation != null || (!refresh && _mapProtocol.Atlas != null))
            return;

        using var cancellation = new CancellationTokenSource();
        // Publishing the source here makes the guard above block overlapping loads.
        _mapLoadCancellation = cancellation;
        try
        {
            if (_mapProtocol.Atlas == null)
            {
                var bundled = await Task.Run(() => MaravillaAtlas.Bundled(), cancellation.Token);
                // If cancellation was requested during the await, the result is discarded rather
                // than installed.
                cancellation.Token.ThrowIfCancellationRequested();
                _mapProtocol.Atlas = bundled;
                _mapPane?.SetAtlas(bundled, "Included public atlas " + bundled.Version);
                UpdateMapAvailability();
            }

            // When LEGEND_VERIFY is "1", only the included atlas is used and nothing is
            // downloaded.
            if (Environment.GetEnvironmentVariable("LEGEND_VERIFY") == "1")
                return;

            var online = await MaravillaAtlas.DownloadAsync(cancellation.Token);
            cancellation.Token.ThrowIfCancellationRequested();
            _mapProtocol.Atlas = online;
            _mapPane?.SetAtlas(online, "Public atlas " + online.Version);
            UpdateMapAvailability();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex) when (ex is IOException or HttpRequestException or JsonException
                                       or InvalidOperationException or KeyNotFoundException or ArgumentException)
        {
            if (MapOpen)
            {
                var atlas = _mapProtocol.Atlas;
                if (atlas != null)
                    _mapPane?.SetAtlas(atlas, "Using included maps; online update unavailable");
                else
                    _mapPane?.SetNotice("Maps could not load. Choose Refresh to try again.");
            }
        }
        finally
        {
            // The field is cleared only if it still holds this load's source, so a later load's
            // source is left in place.
            if (ReferenceEquals(_mapLoadCancellation, cancellation))
                _mapLoadCancellation = null;
            // A cancelled load that left no atlas restarts without refresh, as long as the map
            // still needs one and the session is not closing.
            if (cancellation.IsCancellationRequested && MapOpen && _maravillaDetected && _mapProtocol.Atlas == null && !_sessionClosing)
                _ = LoadMapsAsync(false);
        }
    }

    /// <summary>Asks the game for the player's location while the map is open and ready.</summary>
    private async Task RequestMapLocationAsync()
    {
        while (_session.IsConnected && _maravillaDetected && _mapRoomReady && MapOpen && !_mapStopping && _mapProtocol.Atlas != null)
        {
            // The loop stops once a request has been made and no new one is pending.
            if (_mapLocationRequested && !_mapLocationRequestPending)
                return;

            // If the version changes during the 150 ms delay, the loop starts over and waits
            // again.
            var requestVersion = _mapRequestVersion;
            await Task.Delay(150);
            if (requestVersion != _mapRequestVersion)
                continue;

            // Connection and map state are checked again because they may have changed during the
            // delay.
            if (!_session.IsConnected || !_mapRoomReady || !MapOpen || _mapStopping)
                return;

            var connectionVersion = _mapConnectionVersion;
            _mapLocationRequestPending = false;
            _mapLocationRequested = true;
            if (_mapPane?.CurrentLocation == null)
                _mapPane?.SetNotice("Requesting your location from Maravilla…");

            // The reply is marked as expected before sending, and that mark is withdrawn below if
            // sending fails.
            _mapProtocol.ExpectReply();
            var sent = await _session.SendCommandsAsync(["MAP"], false);
            // A failed send is reported only if the connection version did not change while
            // sending.
            if (connectionVersion == _mapConnectionVersion && !sent)
            {
                _mapProtocol.CancelExpectedReply();
                _mapPane?.SetNotice("Your location could not be requested. Reconnect, then choose Refresh.");
                return;
            }
        }
    }

    #endregion

    #region Timer

    /// <summary>
    /// Starts and stops a script timer and reports whether the timer panel appeared
    /// while it ran and was hidden again afterwards.
    /// </summary>
    private async Task<bool> VerifyTimerPanelAsync()
    {
        await _scripts.RunAsync("put /TiMeR 5 \"Script timer\" Gold loop\nexit", "");
        _floating.TryGetValue("timer", out var panel);
        // Right after starting, the timer must be active and its floating panel visible.
        var shownWhileActive = HasActiveTimer && panel?.Visibility == Visibility.Visible;

        await _scripts.RunAsync("put /timer STOP\nexit", "");
        // The check passes only if the panel was shown while the timer ran, and after STOP the
        // timer is inactive, the panel is collapsed, and this profile's saved layout marks it
        // hidden.
        return shownWhileActive && !HasActiveTimer && panel?.Visibility == Visibility.Collapsed
            && _store.WindowLayouts.TryGetValue($"{_profile.Id}:floating:timer", out var layout)
            && !layout.IsVisible;
    }

    #endregion
}
