/*
 * Runs a TelnetSession against a loopback TcpListener that acts as the server, sending raw
 * negotiation bytes and decoding the replies with its own TelnetParser. The checks cover first
 * negotiation, duplicate requests, the window size stored before connecting, withdrawal and
 * re-enabling of options, and refusal to send once the peer has closed. One 10-second token bounds
 * the accept and every read.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using static Legend.Native.Services.TelnetParser;

namespace Legend.Native.Services;

internal static class TelnetNegotiationChecks
{
    public static async Task<bool> Run()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        // Port 0 makes the system choose a free loopback port, which is read back from
        // LocalEndpoint.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        await using var session = new TelnetSession();
        try
        {
            // The size is set before connecting; the first window-size subnegotiation must still
            // carry 120 by 40.
            await session.SendWindowSizeAsync(120, 40);
            // The accept begins before ConnectAsync, so the incoming connection has a pending
            // accept to complete.
            var accepted = listener.AcceptTcpClientAsync(timeout.Token).AsTask();
            await session.ConnectAsync("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
            using var client = await accepted;
            var stream = client.GetStream();
            var parser = new TelnetParser();

            // Gathers frames until the requested negotiation and subnegotiation counts arrive; the
            // shared parser keeps sequences split across reads intact.
            async Task<TelnetFrame> ReadAsync(int negotiations, int subnegotiations)
            {
                var all = new TelnetFrame();
                var buffer = new byte[4096];
                while (all.Negotiations.Count < negotiations || all.Subnegotiations.Count < subnegotiations)
                {
                    var count = await stream.ReadAsync(buffer, timeout.Token);
                    if (count == 0) throw new IOException("Test peer closed unexpectedly.");
                    var current = parser.Process(buffer.AsSpan(0, count));
                    all.Negotiations.AddRange(current.Negotiations);
                    all.Subnegotiations.AddRange(current.Subnegotiations);
                    all.Text.AddRange(current.Text);
                }
                return all;
            }

            // Each request is sent twice, and TelnetOptions replies only when an option is newly
            // added, so one WILL and one DO are expected.
            await stream.WriteAsync((byte[])[Iac, Do, NegotiateAboutWindowSize, Iac, Do, NegotiateAboutWindowSize, Iac, Will, Gmcp, Iac, Will, Gmcp], timeout.Token);
            var initial = await ReadAsync(2, 3);
            if (initial.Negotiations.Count != 2 || initial.Subnegotiations.Count != 3 || !initial.Negotiations.Contains(new(Will, NegotiateAboutWindowSize)) || !initial.Negotiations.Contains(new(Do, Gmcp))) return VerificationFailure.At();
            // The window-size body holds width then height as 16-bit big-endian values, so 120 by
            // 40 is 0, 120, 0, 40.
            if (!initial.Subnegotiations.Single(sub => sub.Option == NegotiateAboutWindowSize).Data.SequenceEqual((byte[])[0, 120, 0, 40])) return VerificationFailure.At();
            if (initial.Subnegotiations.Count(sub => Encoding.UTF8.GetString(sub.Data).StartsWith("Core.Hello ")) != 1) return VerificationFailure.At();
            await Task.Delay(30);
            // After a short pause no further bytes may be waiting, which rules out late replies to
            // the duplicates.
            if (client.Available != 0) return VerificationFailure.At();

            await stream.WriteAsync((byte[])[Iac, Dont, NegotiateAboutWindowSize, Iac, Wont, Gmcp], timeout.Token);
            var response = await ReadAsync(2, 0);
            if (!response.Negotiations.Contains(new(Wont, NegotiateAboutWindowSize)) || !response.Negotiations.Contains(new(Dont, Gmcp))) return VerificationFailure.At();
            await session.SendWindowSizeAsync(100, 30);
            await session.SendGmcpAsync("Core.Ping");
            await Task.Delay(30);
            // With both options withdrawn, neither the window-size update nor the GMCP message may
            // produce bytes.
            if (client.Available != 0) return VerificationFailure.At();
            await stream.WriteAsync((byte[])[Iac, Do, NegotiateAboutWindowSize], timeout.Token);
            var resized = await ReadAsync(1, 1);
            // Re-enabling window size must send the latest size, 100 by 30, not the one first
            // reported.
            if (!resized.Subnegotiations.Single().Data.SequenceEqual((byte[])[0, 100, 0, 30])) return VerificationFailure.At();

            client.Close();
            while (session.IsConnected) await Task.Delay(10, timeout.Token);
            // Once the session sees the disconnect, SendCommandsAsync must report failure; a true
            // result returns VerificationFailure.At.
            return !await session.SendCommandsAsync(["must not send"]) || VerificationFailure.At();
        }
        finally
        {
            listener.Stop();
        }
    }
}
