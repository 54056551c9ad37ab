using System.Net.Sockets;

namespace Legend.Native.Services;

/// <summary>Minimal Telnet option state for the options the client supports.</summary>
internal sealed class TelnetOptions
{
    /// <summary>
    /// Options the peer has enabled. Reply answers DO only when the option is newly added, so a
    /// repeated WILL gets no reply and negotiation cannot loop.
    /// </summary>
    private readonly HashSet<byte> _remote = [];
    /// <summary>
    /// Options this side agreed to perform. A DONT gets WONT only if the option was enabled here.
    /// </summary>
    private readonly HashSet<byte> _local = [];

    /// <summary>
    /// True when either side has enabled GMCP.
    /// </summary>
    public bool Gmcp => _remote.Contains(TelnetParser.Gmcp) || _local.Contains(TelnetParser.Gmcp);
    public bool WindowSize => _local.Contains(TelnetParser.NegotiateAboutWindowSize);
    public bool TerminalType => _local.Contains(TelnetParser.TerminalType);

    /// <summary>Returns a response command for one peer request (0 for no response).</summary>
    public byte Reply(TelnetNegotiation request) => request.Command switch
    {
        TelnetParser.Will => request.Option is 3 or 70 or TelnetParser.Gmcp ? (_remote.Add(request.Option) ? TelnetParser.Do : (byte)0) : TelnetParser.Dont,
        TelnetParser.Do => request.Option is 3 or TelnetParser.TerminalType or TelnetParser.NegotiateAboutWindowSize or TelnetParser.Gmcp ? (_local.Add(request.Option) ? TelnetParser.Will : (byte)0) : TelnetParser.Wont,
        TelnetParser.Wont => _remote.Remove(request.Option) ? TelnetParser.Dont : (byte)0,
        TelnetParser.Dont => _local.Remove(request.Option) ? TelnetParser.Wont : (byte)0,
        _ => 0
    };
}

/// <summary>A Telnet option negotiation command and the option it concerns.</summary>
public readonly record struct TelnetNegotiation(byte Command, byte Option);

/// <summary>A complete Telnet subnegotiation body.</summary>
public readonly record struct TelnetSubnegotiation(byte Option, byte[] Data);

/// <summary>Result of processing one received byte buffer.</summary>
public sealed class TelnetFrame
{
    public List<byte> Text { get; } = [];
    public List<TelnetNegotiation> Negotiations { get; } = [];
    public List<TelnetSubnegotiation> Subnegotiations { get; } = [];
}
