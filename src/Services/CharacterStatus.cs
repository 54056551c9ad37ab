namespace Legend.Native.Services;

/// <summary>Character conditions reported by Wizard status rows or GMCP.</summary>
[Flags]
public enum CharacterStatus
{
    /// <summary>
    /// Each member is a separate bit, so several conditions combine in one value. None (0) means no
    /// condition.
    /// </summary>
    None = 0,
    Dead = 1 << 0,
    Stunned = 1 << 1,
    Webbed = 1 << 2,
    Bleeding = 1 << 3,
    LyingDown = 1 << 4,
    Sitting = 1 << 5,
    Kneeling = 1 << 6,
    Hidden = 1 << 7,
    Invisible = 1 << 8,
    Grouped = 1 << 9,
    Incapacitated = 1 << 10,
    Resting = 1 << 11,
    Slowed = 1 << 12,
    Injured = 1 << 13,
    Performing = 1 << 14
}
