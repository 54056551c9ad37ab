/*
 * Runs a telnet client over TCP. ConnectAsync opens the socket and starts a read loop that feeds
 * each read through TelnetParser, answers negotiations through TelnetOptions, handles GMCP, TTYPE
 * and option 70 subnegotiations, decodes text with GameTextDecoder and raises events. All writes
 * pass one at a time through a semaphore and are checked against the stream that is current, so a
 * write that started on a replaced connection returns false. The GMCP and NAWS flags follow the
 * options after each reply, and turning either on sends its greeting or window size.
 * DisconnectAsync tears everything down and resets per-connection state.
 */
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace Legend.Native.Services;

public sealed class TelnetSession : IAsyncDisposable
{
    private TelnetOptions _options = new();
    private const byte Gmcp = 201, Naws = 31, Ttype = 24, TtypeIs = 0, TtypeSend = 1;
    private int _columns = 80, _rows = 24;
    private TelnetParser _parser = new();
    private GameTextDecoder _decoder = new GameTextDecoder();
    private Task? _readTask;
    private TcpClient? _client;
    private NetworkStream? _stream;
    private CancellationTokenSource? _cts;
    private readonly SemaphoreSlim _writeGate = new(1, 1);
    private bool _gmcp, _naws;
    private volatile bool _connected;
    private volatile string? _lastTypedCommand;
    public event Action<string>? TextReceived;
    public event Action<string, string?>? GmcpReceived;
    public event Action<string>? StateChanged;
    public event Action<IReadOnlyDictionary<string, string>>? MudStatusReceived;
    public bool IsConnected => _connected;
    internal string? LastTypedCommand => _lastTypedCommand;
    /// <summary>Writes the commands, each ending in CRLF, as one IAC-escaped UTF-8 packet.</summary>
    public async Task<bool> SendCommandsAsync(IReadOnlyList<string> commands, bool rememberForRepeat = false)
    {
        if (commands.Count == 0) return false;
        // Each command gets CRLF appended and the whole batch becomes one UTF-8 buffer, so the
        // lines go out in a single write.
        var packet = Encoding.UTF8.GetBytes(string.Concat(commands.Select(static command => command + "\r\n")));
        // Only the last line of the last command is kept for repeat. For example, commands ["n",
        // "look\r\nsay hi"] store "say hi".
        var lastLine = commands[^1].Replace("\r\n", "\n").Replace('\r', '\n').Split('\n')[^1];
        return await WritePacketAsync(EscapeIac(packet), rememberForRepeat ? lastLine : null);
    }

    /// <summary>Serializes telnet writes and optional repeat-state updates after the packet reaches this exact socket stream.</summary>
    private async Task<bool> WritePacketAsync(byte[] packet, string? repeatCommand = null)
    {
        // The stream is captured before waiting on the gate so that it can be compared afterwards.
        // If a reconnect replaced the stream meanwhile, the packet is not written.
        var stream = _stream;
        if (stream is null || !_connected) return false;
        await _writeGate.WaitAsync();
        try
        {
            if (!ReferenceEquals(stream, _stream)) return false;
            await stream.WriteAsync(packet);
            // A disconnect or reconnect may have happened during the write. In that case the
            // repeat command is left untouched and the call reports failure.
            if (!ReferenceEquals(stream, _stream) || !_connected) return false;
            if (repeatCommand is not null) _lastTypedCommand = repeatCommand;
            return true;
        }
        catch (Exception exception) when (exception is IOException or SocketException or ObjectDisposedException)
        {
            // Only a failure on the current stream tears the connection down. A failure on a stale
            // stream just returns false, so it cannot disturb a newer connection.
            if (ReferenceEquals(stream, _stream))
            {
                _connected = false;
                _lastTypedCommand = null;
                _cts?.Cancel();
                StateChanged?.Invoke("Connection lost while sending.");
            }
            return false;
        }
        finally { _writeGate.Release(); }
    }

    public async Task ConnectAsync(string host, int port, bool winMooColors = false)
    {
        // Disconnecting first waits for any previous read loop to end and resets the parser,
        // options and flags before the new socket opens.
        await DisconnectAsync();
        _decoder = new GameTextDecoder(winMooColors);
        _client = new TcpClient { NoDelay = true };
        _cts = new CancellationTokenSource();
        StateChanged?.Invoke("Connecting…");
        await _client.ConnectAsync(host, port, _cts.Token);
        _stream = _client.GetStream(); _connected = true;
        StateChanged?.Invoke("Connected");
        // The read loop gets the stream and token as arguments rather than reading the fields,
        // which DisconnectAsync nulls and replaces.
        _readTask = ReadLoopAsync(_stream, _cts.Token);
    }
    public async Task SendLineAsync(string text, bool rememberForRepeat = false) =>
        await SendCommandsAsync([text], rememberForRepeat);
    /// <summary>Sends a line the user did not type, so it is not kept for repeat. Echo and read marking are not done here; the line goes out as it is.</summary>
    public Task<bool> SendLineAsync(string text, string? echo, bool markReadInput) => SendCommandsAsync([text]);
    /// <summary>Sends one protocol command line that is not remembered for repeat.</summary>
    public Task<bool> WriteAsync(string command) => SendCommandsAsync([command]);
    public async Task SendGmcpAsync(string module, object? data = null)
    {
        if (!_gmcp) return;
        var body = Encoding.UTF8.GetBytes(module + (data is null ? "" : " " + JsonSerializer.Serialize(data)));
        await SendSubnegotiation(Gmcp, body);
    }
    public async Task SendWindowSizeAsync(int columns, int rows)
    {
        // NAWS carries each size as two big-endian bytes, hence the clamp to 1..65535. For
        // example, 300 columns sends 0x01 0x2C. Sizes are stored even while NAWS is off, so they
        // can be sent once it turns on.
        _columns = columns = Math.Clamp(columns, 1, ushort.MaxValue);
        _rows = rows = Math.Clamp(rows, 1, ushort.MaxValue);
        if (!_naws) return;
        await SendSubnegotiation(Naws, [(byte)(columns >> 8), (byte)columns, (byte)(rows >> 8), (byte)rows]);
    }
    private async Task SendSubnegotiation(byte option, byte[] body)
    {
        if (_stream is null) return;
        var escaped = EscapeIac(body);
        // The five extra bytes are IAC SB option at the front and IAC SE at the end. Only the body
        // is escaped.
        var packet = new byte[escaped.Length + 5];
        packet[0] = TelnetParser.Iac; packet[1] = TelnetParser.Sb; packet[2] = option;
        escaped.CopyTo(packet, 3);
        packet[^2] = TelnetParser.Iac; packet[^1] = TelnetParser.Se;
        await WritePacketAsync(packet);
    }
    /// <summary>
    /// Doubles each 255 so the peer reads it as data, not as the start of a command.
    /// </summary>
    private static byte[] EscapeIac(byte[] input)
    {
        var output = new List<byte>(input.Length);
        foreach (var value in input) { output.Add(value); if (value == TelnetParser.Iac) output.Add(value); }
        return [.. output];
    }
    private async Task Reply(TelnetNegotiation n)
    {
        if (_stream is null) return;
        // The flags before the reply are kept to detect an off-to-on change. The GMCP hello and
        // the first window size are then sent once per enable, not on every repeated negotiation.
        var wasGmcp = _gmcp; var wasNaws = _naws;
        var reply = _options.Reply(n);
        _gmcp = _options.Gmcp;
        _naws = _options.WindowSize;
        // A zero reply byte means the options produced no answer, so nothing is written.
        if (reply > 0) await WritePacketAsync([TelnetParser.Iac, reply, n.Option]);
        if (_gmcp && !wasGmcp)
        {
            await SendGmcpAsync("Core.Hello", new { client = "Legend Native", version = typeof(TelnetSession).Assembly.GetName().Version?.ToString(3) ?? "0.0.0" });
            await SendGmcpAsync("Core.Supports.Set", new[] { "Char 1", "Room 1", "Comm 1", "Group 1" });
        }
        if (_naws && !wasNaws) await SendWindowSizeAsync(_columns, _rows);
    }

    /// <summary>
    /// Option 70 data goes only to MsspStatusParser. GMCP data becomes an event, and a TTYPE SEND
    /// request is answered with IS "LEGEND". Other options are ignored.
    /// </summary>
    private async Task HandleSubnegotiation(TelnetSubnegotiation sub)
    {
        if (sub.Option == 70)
        {
            MudStatusReceived?.Invoke(MsspStatusParser.Parse(sub.Data));
            return;
        }
        if (sub.Option == Gmcp)
        {
            var message = Encoding.UTF8.GetString(sub.Data);
            // The message splits at its first space into module and JSON text. For example,
            // "Char.Vitals {\"hp\":5}" gives ("Char.Vitals", "{\"hp\":5}"), and a message with no
            // space gives a null payload.
            var split = message.IndexOf(' ');
            GmcpReceived?.Invoke(split < 0 ? message : message[..split],
                split < 0 ? null : message[(split + 1)..]);
        }
        else if (sub.Option == Ttype && sub.Data.Length > 0 && sub.Data[0] == TtypeSend)
            await SendSubnegotiation(Ttype, [TtypeIs, .. Encoding.ASCII.GetBytes("LEGEND")]);
    }

    private async Task ReadLoopAsync(NetworkStream stream, CancellationToken token)
    {
        var buffer = new byte[16 * 1024];
        try
        {
            while (!token.IsCancellationRequested)
            {
                var count = await stream.ReadAsync(buffer, token);
                // A zero-byte read means the peer closed the stream. A final decode with the end
                // flag releases any bytes the decoder was still holding.
                if (count == 0)
                {
                    var final = _decoder.Decode([], true);
                    if (final.Length > 0) TextReceived?.Invoke(final);
                    break;
                }
                var frame = _parser.Process(buffer.AsSpan(0, count));
                // Within one read, negotiations are answered before subnegotiations are handled
                // and before text is raised, whatever their order on the wire.
                foreach (var negotiation in frame.Negotiations) await Reply(negotiation);
                foreach (var sub in frame.Subnegotiations) await HandleSubnegotiation(sub);
                if (frame.Text.Count > 0)
                {
                    // CollectionsMarshal.AsSpan exposes the list's backing array without copying
                    // it.
                    var text = _decoder.Decode(System.Runtime.InteropServices.CollectionsMarshal.AsSpan(frame.Text));
                    if (text.Length > 0) TextReceived?.Invoke(text);
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (ObjectDisposedException) when (token.IsCancellationRequested) { }
        catch (Exception ex) { StateChanged?.Invoke(ex.Message); }
        finally
        {
            // Every exit path clears the connected flag and the repeat command, so writes fail
            // fast after the loop ends.
            _connected = false;
            _lastTypedCommand = null;
            StateChanged?.Invoke("Disconnected");
        }
    }
    public async Task DisconnectAsync()
    {
        _connected = false;
        _lastTypedCommand = null;
        _cts?.Cancel();
        // Disposing the stream ends a pending ReadAsync. Awaiting the read task afterwards lets
        // its finally block run before the fields are reset.
        if (_stream is not null) await _stream.DisposeAsync();
        _client?.Dispose(); _stream = null; _client = null;
        if (_readTask is not null) await _readTask;
        _readTask = null; _cts?.Dispose(); _cts = null;
        // A new parser drops any half-read sequence, and new options restart negotiation from
        // scratch for the next connection.
        _gmcp = _naws = false; _options = new(); _parser = new();
        _decoder = new GameTextDecoder();
    }
    public async ValueTask DisposeAsync() => await DisconnectAsync();
}
