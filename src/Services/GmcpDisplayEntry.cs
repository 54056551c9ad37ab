namespace Legend.Native.Services;

/// <summary>One received GMCP message as the GMCP inspector lists it.</summary>
public sealed class GmcpDisplayEntry(string module, string payload)
{
    /// <summary>
    /// Both values are fixed at construction; the inspector only reads them.
    /// </summary>
    public string Module { get; } = module;
    public string Payload { get; } = payload;
}
