/*
 * Builds fresh profile presets for two RPGN worlds, and every call returns a new object with its
 * own Id.
 */
using Legend.Native.Models;

namespace Legend.Native.Services;

/// <summary>
/// Keeps the RPGN game-specific settings out of the manager form.
/// </summary>
internal static class WorldPresets
{
    internal static ConnectionProfile Wargale() => new()
    {
        Name = "Wargale",
        Host = "wg.rpgn.games",
        Port = 7786,
        ConnectionLook = "wargale",
        WizardMode = "on",
        WizardFormat = "winmoo"
    };

    /// <summary>
    /// Wizard settings stay "auto", and the ".rpgn.games" host turns both on.
    /// </summary>
    internal static ConnectionProfile Maravilla() => new()
    {
        Name = "Maravilla Oculta",
        Host = "mo.rpgn.games",
        Port = 3010,
        ConnectionLook = "maravilla",
        WizardMode = "auto",
        WizardFormat = "auto"
    };
}
