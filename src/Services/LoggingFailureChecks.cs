/*
 * Checks that a session logger stops itself after its first writer failure, whether a text write,
 * an event write or the close fails.
 */
using System;
using System.Text;

namespace Legend.Native.Services;

internal static class LoggingFailureChecks
{
    public static bool Run()
    {
        foreach (string operation in new[] { "text", "event", "close" })
        {
            FailingWriter writer = new();
            using var logger = new SessionLogger(writer);
            int failures = 0;
            // The handler also asserts the logger is already inactive when Failed is raised.
            logger.Failed += message =>
            {
                if (message.Contains("simulated"))
                    failures++;
                if (logger.IsActive)
                    throw new InvalidOperationException("Failed log remained active.");
            };

            if (operation == "text")
                logger.WriteText("Game output continues.");
            else if (operation == "event")
                logger.WriteEvent("Disconnected");
            else
                logger.Stop();

            // Later writes and Stop must not raise Failed again, leaving exactly one counted
            // failure and a disposed writer.
            logger.WriteText("Later output.");
            logger.Stop();
            if (logger.IsActive || failures != 1 || !writer.Disposed)
                return VerificationFailure.At();
        }

        return true;
    }

    private sealed class FailingWriter : System.IO.TextWriter
    {
        public bool Disposed { get; private set; }
        public override Encoding Encoding => Encoding.UTF8;

        public override void Write(char value) =>
            throw new System.IO.IOException("A simulated log drive failure.");

        /// <summary>
        /// Disposed is set before throwing, so a failed close still counts as disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            Disposed = true;
            throw new System.IO.IOException("A simulated close failure.");
        }
    }
}
