/*
 * Plays highlight sounds one at a time through a single MediaPlayer. Play resolves the reference
 * and reports a missing file through Failed at once. It drops requests that are already playing or
 * queued, and caps the queue at eight. StartNext opens the next path, and Finish, which runs on
 * end or failure, closes the media and starts the one after it. Stop clears everything, and
 * Dispose also blocks any later start.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;

namespace Legend.Native.Services;

/// <summary>One native media session shared by all rules; queued notifications never overlap.</summary>
internal sealed class HighlightSoundPlayer : IDisposable
{
    private readonly MediaPlayer _player = new();
    private readonly Queue<string> _pending = [];
    private string? _current;
    private bool _disposed;
    internal event Action? Opened;
    internal event Action<string>? Failed;

    internal HighlightSoundPlayer()
    {
        // Volume is 0 when LEGEND_VERIFY is "1" and 0.65 otherwise.
        _player.Volume = Environment.GetEnvironmentVariable("LEGEND_VERIFY") == "1" ? 0 : .65;
        _player.MediaEnded += (_, _) => Finish();
        _player.MediaOpened += (_, _) => Opened?.Invoke();
        _player.MediaFailed += (_, _) =>
        {
            Failed?.Invoke("Windows could not play this sound. Try a WAV or MP3 file, or choose a bundled sound.");
            Finish();
        };
    }

    internal void Play(string? file)
    {
        if (_disposed || string.IsNullOrWhiteSpace(file)) return;
        var resolved = HighlightSounds.Resolve(file);
        if (resolved == null || !File.Exists(resolved))
        {
            Failed?.Invoke("Sound file not found. Choose another sound or select the file again.");
            return;
        }
        // The comparison ignores case, so "A.WAV" and "a.wav" count as the same sound; requests
        // beyond eight pending are dropped.
        if (string.Equals(resolved, _current, StringComparison.OrdinalIgnoreCase) ||
            _pending.Contains(resolved, StringComparer.OrdinalIgnoreCase) || _pending.Count >= 8) return;
        _pending.Enqueue(resolved);
        // Only an idle player starts at once; otherwise Finish picks the item up later.
        if (_current == null) StartNext();
    }

    private void StartNext()
    {
        if (_disposed || !_pending.TryDequeue(out var file)) return;
        _current = file;
        try
        {
            _player.Open(new Uri(file, UriKind.Absolute));
            _player.Play();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or
                                        InvalidOperationException or NotSupportedException or
                                        System.Runtime.InteropServices.COMException)
        {
            // The failure is reported and Finish moves on, so one bad file does not stall the
            // queue.
            Failed?.Invoke("This sound could not be played. Choose another sound or select the file again.");
            Finish();
        }
    }

    private void Finish()
    {
        _player.Close();
        _current = null;
        if (!_disposed) StartNext();
    }

    internal void Stop()
    {
        _pending.Clear();
        _player.Close();
        _current = null;
    }

    public void Dispose()
    {
        // Set before Stop so that a late Finish from the player starts nothing.
        _disposed = true;
        Stop();
    }
}
