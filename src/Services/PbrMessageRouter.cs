/*
 * Supplies the prefixed router with one header for each channel from 1 through 20.
 */
namespace Legend.Native.Services;

internal sealed class PbrMessageRouter() : PrefixedMessageRouter(
    Enumerable.Range(1, 20).Select(channel => $"[PBR Channel {channel}] ").ToArray());
