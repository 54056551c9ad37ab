/*
 * Appends a plain-text session transcript with start and end banners and timestamped event lines.
 * All writer access goes through one lock. A file error during a write or a close releases the
 * writer, and its message is reported through Failed after the lock is released.
 */
using System.IO;

namespace Legend.Native.Services {
    /// <summary>
    /// Writes a durable UTF-8 transcript. A write failure closes only the failed
    /// file and is reported through <see cref="Failed"/>.
    /// </summary>
    public sealed class SessionLogger : IDisposable {
        /// <summary>
        /// Strips ANSI codes before text reaches the file. Its state carries across calls until
        /// ResetStream or Stop.
        /// </summary>
        private readonly AnsiParser _plain = new();
        private readonly object _gate = new();
        private TextWriter? _writer;

        public event Action<string>? Failed;
        public bool IsActive { get { lock (_gate) { return _writer is not null; } } }
        public SessionLogger() { }
        // Test seam: lets a test inject a failing writer to exercise the file-failure path.
        internal SessionLogger(TextWriter writer) => _writer = writer;

        /// <summary>
        /// Any open log is closed first. If writing the start banner throws, the new writer is
        /// disposed and the exception rethrown, so the logger stays inactive.
        /// </summary>
        public void Start(string path, string world) {
            Stop();
            lock (_gate) {
                var full = Path.GetFullPath(path);
                var directory = Path.GetDirectoryName(full);
                if (!string.IsNullOrWhiteSpace(directory)) {
                    Directory.CreateDirectory(directory);
                }
                var writer = new StreamWriter(full, append: true) { AutoFlush = true };
                try {
                    writer.WriteLine($"=== Legend log started {DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz} — {world} ===");
                } catch {
                    try { writer.Dispose(); } catch (IOException) { }
                    throw;
                }
                _writer = writer;
            }
        }

        public void WriteText(string text) => Write(writer => {
            // The parser keeps ANSI state across arbitrary transport chunks.
            writer.Write(string.Concat(_plain.Parse(text).Select(span => span.Text)));
        });

        public void WriteEvent(string message) => Write(writer =>
            writer.WriteLine($"\n--- {DateTimeOffset.Now:HH:mm:ss} {message} ---"));

        public void ResetStream() { lock (_gate) { _plain.Reset(); } }

        /// <summary>
        /// Does nothing when no log is open. Only IOException, UnauthorizedAccessException and
        /// ObjectDisposedException release the writer. Any other exception propagates, and the
        /// writer is kept.
        /// </summary>
        private void Write(Action<TextWriter> write) {
            string? failure = null;
            lock (_gate) {
                if (_writer is null) {
                    return;
                }
                try {
                    write(_writer);
                    _writer.Flush();
                } catch (Exception ex) when (IsFileFailure(ex)) {
                    failure = ex.Message;
                    ReleaseWriter();
                }
            }
            // Raising Failed outside the lock means a handler never runs while the lock is held.
            if (failure is { } message) {
                Failed?.Invoke(message);
            }
        }

        public void Stop() {
            string? failure = null;
            lock (_gate) {
                _plain.Reset();
                if (_writer is null) {
                    return;
                }
                try {
                    _writer.WriteLine($"\n=== Legend log ended {DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz} ===");
                    _writer.Flush();
                } catch (Exception ex) when (IsFileFailure(ex)) {
                    failure = ex.Message;
                }
                // The writer is released even if the end banner failed. A banner error is reported
                // in preference to a dispose error.
                var releaseFailure = ReleaseWriter();
                failure ??= releaseFailure;
            }
            if (failure is { } message) {
                Failed?.Invoke(message);
            }
        }

        /// <summary>
        /// The field is cleared before disposing, so the logger becomes inactive even when Dispose
        /// throws.
        /// </summary>
        private string? ReleaseWriter() {
            var writer = _writer;
            _writer = null;
            try {
                writer?.Dispose();
                return null;
            } catch (Exception ex) when (IsFileFailure(ex)) {
                return ex.Message;
            }
        }

        private static bool IsFileFailure(Exception ex) =>
            ex is IOException or UnauthorizedAccessException or ObjectDisposedException;

        public void Dispose() => Stop();
    }
}
