using System;
using System.Collections.Generic;

namespace Legend.Native.Services;

/// <summary>
/// One resource stack in a Wargale location's public storage.
/// </summary>
internal sealed record WargaleResource(string Name, int Quantity);

/// <summary>
/// One storage-capable Wargale location. A negative Used value means the capacity use is unavailable.
/// </summary>
internal sealed record WargaleStorage(string Id, string Name, double Used, double Capacity, string UsedLabel, string CapacityLabel)
{
    /// <summary>
    /// Zero or negative use reads as 0, so the unavailable marker never yields a ratio; otherwise
    /// the result is clamped, e.g. 30 of 120 gives 25 and 150 of 120 gives 100.
    /// </summary>
    public double Percent => Used <= 0 ? 0 : Math.Clamp(Used / Capacity * 100, 0, 100);
    /// <summary>
    /// Only a negative Used shows the unavailable text; zero use still prints both labels with 0%.
    /// </summary>
    public string CapacityText => Used < 0 ? "Capacity use unavailable" : $"{UsedLabel} of {CapacityLabel} · {Percent:0}%";
}

/// <summary>
/// Shared weather/time snapshot for Wargales. It intentionally carries aggregate labels only.
/// </summary>
internal sealed record WargaleWeather(
    string Condition,
    string Key,
    string Temperature,
    string Season,
    string Time,
    int Wind,
    string Snow,
    string Flood,
    string Warning,
    int Light = 2);

/// <summary>
/// A server-reported map cell. X/Y are the real Wargale coordinates from scout status.
/// </summary>
internal sealed record WargaleCell(
    int X,
    int Y,
    string Name,
    string Biome,
    bool Water,
    bool Storage = false,
    IReadOnlyList<WargaleResource>? Resources = null,
    bool CanScout = false,
    bool Scouted = true);

/// <summary>
/// Saved coordinate shown in the Wargale app.
/// </summary>
internal sealed record WargaleWaypoint(int X, int Y, string Name);
