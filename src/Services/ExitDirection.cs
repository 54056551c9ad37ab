namespace Legend.Native.Services;

/// <summary>Room exits; the bit order follows the Wizard exit codes A..K.</summary>
[Flags]
public enum ExitDirection
{
    /// <summary>
    /// Eleven flags occupy bits 0 to 10, so all exits together equal 2047.
    /// </summary>
    None = 0,
    North = 1 << 0,
    Northeast = 1 << 1,
    East = 1 << 2,
    Southeast = 1 << 3,
    South = 1 << 4,
    Southwest = 1 << 5,
    West = 1 << 6,
    Northwest = 1 << 7,
    Up = 1 << 8,
    Down = 1 << 9,
    Out = 1 << 10
}
