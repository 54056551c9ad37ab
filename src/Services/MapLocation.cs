/*
 * Holds a map location's key, name and X/Y coordinates as immutable values.
 */
namespace Legend.Native.Services;

/// <summary>
/// Record equality compares all four values, not just Key.
/// </summary>
internal sealed record MapLocation(string Key, string Name, double X, double Y);
