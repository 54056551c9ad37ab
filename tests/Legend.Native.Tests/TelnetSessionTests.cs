/*
 * Drives TelnetSession against a loopback TcpListener that plays the game server, and decodes the
 * client's bytes with a separate TelnetParser. The first test follows one connection through
 * option replies, the NAWS and GMCP hello, a resize, and a mixed burst of GMCP, MSSP and text,
 * ending with the server closing. The other tests cover a refused connect and the parser alone on
 * split or oversized subnegotiations.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Legend.Native.Services;

namespace Legend.Native.Tests;

public sealed class TelnetSessionTests
{
    /// <summary>
    /// Keeps one parser across reads, so telnet sequences split between reads still decode. Each
    /// parsed chunk is merged into one frame until the predicate holds, a zero-byte read shows the
    /// client closed, or the ten-second token cancels.
    /// </summary>
    private static async Task<TelnetFrame> ReadUntil(NetworkStream stream, TelnetParser parser, Func<TelnetFrame, bool> done)
    {
        var total = new TelnetFrame();
        var buffer = new byte[4096];
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        while (!done(total))
        {
            var count = await stream.ReadAsync(buffer, timeout.Token);
            if (count == 0) break;
            var frame = parser.Process(buffer.AsSpan(0, count));
            total.Text.AddRange(frame.Text);
            total.Negotiations.AddRange(frame.Negotiations);
            total.Subnegotiations.AddRange(frame.Subnegotiations);
        }
        return total;
    }

    [Fact]
    public async Task Session_negotiates_sends_naws_and_hello_and_routes_gmcp_mssp_and_text()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        await using var session = new TelnetSession();
        var states = new List<string>();
        // RunContinuationsAsynchronously keeps test code from running inline inside the session's
        // event handlers.
        var disconnected = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var gmcp = new TaskCompletionSource<(string, string?)>(TaskCreationOptions.RunContinuationsAsynchronously);
        var mssp = new TaskCompletionSource<IReadOnlyDictionary<string, string>>(TaskCreationOptions.RunContinuationsAsynchronously);
        var text = new StringBuilder();
        // Handlers may fire on the session's reading side, so the shared list and builder are
        // locked.
        session.StateChanged += state => { lock (states) states.Add(state); if (state == "Disconnected") disconnected.TrySetResult(); };
        session.GmcpReceived += (module, payload) => gmcp.TrySetResult((module, payload));
        session.MudStatusReceived += status => mssp.TrySetResult(status);
        session.TextReceived += value => { lock (text) text.Append(value); };

        var accept = listener.AcceptTcpClientAsync();
        await session.ConnectAsync("127.0.0.1", port);
        using var server = await accept;
        var stream = server.GetStream();
        // In telnet terms this is IAC WILL 201, IAC DO 31, IAC WILL 70 and IAC DO 1. The client
        // must accept the first three and refuse option 1 with WONT.
        await stream.WriteAsync(new byte[] { 255, 251, 201, 255, 253, 31, 255, 251, 70, 255, 253, 1 });
        var reply = await ReadUntil(stream, new TelnetParser(), frame => frame.Negotiations.Count >= 4 && frame.Subnegotiations.Count >= 3);

        Assert.Equal(
            [new(TelnetParser.Do, TelnetParser.Gmcp), new(TelnetParser.Will, TelnetParser.NegotiateAboutWindowSize),
             new(TelnetParser.Do, 70), new(TelnetParser.Wont, 1)],
            reply.Negotiations);
        var gmcpBodies = reply.Subnegotiations.Where(sub => sub.Option == TelnetParser.Gmcp)
            .Select(sub => Encoding.UTF8.GetString(sub.Data)).ToList();
        Assert.Single(gmcpBodies, body => body.StartsWith("Core.Hello {\"client\":\"Legend Native\""));
        Assert.Contains("Core.Supports.Set [\"Char 1\",\"Room 1\",\"Comm 1\",\"Group 1\"]", gmcpBodies);
        // NAWS carries width and height as two big-endian 16-bit values: 80 columns by 24 rows
        // before any resize.
        Assert.Equal(new byte[] { 0, 80, 0, 24 }, reply.Subnegotiations.Single(sub => sub.Option == 31).Data);

        await session.SendWindowSizeAsync(120, 40);
        var resized = await ReadUntil(stream, new TelnetParser(), frame => frame.Subnegotiations.Count >= 1);
        Assert.Equal(new byte[] { 0, 120, 0, 40 }, resized.Subnegotiations[0].Data);

        // Both frames are IAC SB … IAC SE. In the MSSP body, byte 1 marks a variable name and byte
        // 2 its value.
        byte[] gmcpFrame = [255, 250, 201, .. "Char.Vitals {\"hp\":5}"u8, 255, 240];
        byte[] msspFrame = [255, 250, 70, 1, .. "NAME"u8, 2, .. "Maravilla"u8, 255, 240];
        // One write carries all three parts, so the session must split a single read into GMCP,
        // MSSP and text events.
        byte[] burst = [.. gmcpFrame, .. msspFrame, .. "Welcome\r\n"u8];
        await stream.WriteAsync(burst);
        Assert.Equal(("Char.Vitals", "{\"hp\":5}"), await gmcp.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal("Maravilla", (await mssp.Task.WaitAsync(TimeSpan.FromSeconds(10)))["NAME"]);
        Assert.True(session.IsConnected);
        server.Close();
        // Text is checked only after Disconnected, so the whole burst has been read by then.
        await disconnected.Task.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal("Welcome\r\n", text.ToString());
        Assert.Equal(["Connecting…", "Connected", "Disconnected"], states);
        Assert.False(session.IsConnected);
        // After disconnect, sending returns false rather than throwing.
        Assert.False(await session.SendCommandsAsync(["look"]));
    }

    [Fact]
    public async Task Refused_connection_throws_and_leaves_the_session_disconnected()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        // Stopping the probe leaves a port with no listener, so the connect is refused.
        probe.Stop();
        await using var session = new TelnetSession();
        var states = new List<string>();
        session.StateChanged += states.Add;

        await Assert.ThrowsAnyAsync<SocketException>(() => session.ConnectAsync("127.0.0.1", port));

        Assert.False(session.IsConnected);
        // A failed connect raises only the Connecting… state.
        Assert.Equal(["Connecting…"], states);
        Assert.False(await session.SendCommandsAsync(["look"]));
    }

    [Fact]
    public void Parser_joins_a_split_subnegotiation_and_drops_an_oversized_one()
    {
        var parser = new TelnetParser();
        // The body ends on a lone IAC, so nothing is emitted yet. In the next call, IAC IAC
        // becomes one 255 data byte, IAC SE closes the body, and "ok" is left as text.
        Assert.Empty(parser.Process(new byte[] { 255, 250, 201, (byte)'C', 255 }).Subnegotiations);
        var joined = parser.Process(new byte[] { 255, (byte)'x', 255, 240, (byte)'o', (byte)'k' });
        Assert.Equal(new byte[] { (byte)'C', 255, (byte)'x' }, joined.Subnegotiations.Single().Data);
        Assert.Equal("ok"u8.ToArray(), joined.Text);

        var oversized = new byte[TelnetParser.MaximumSubnegotiationBytes + 8];
        // A body larger than MaximumSubnegotiationBytes is dropped whole, the text after IAC SE
        // still comes through, and the buffer ends empty.
        var frame = parser.Process([255, 250, 201, .. oversized, 255, 240, (byte)'!']);
        Assert.Empty(frame.Subnegotiations);
        Assert.Equal("!"u8.ToArray(), frame.Text);
        Assert.Equal(0, parser.BufferedSubnegotiationBytes);
    }
}
