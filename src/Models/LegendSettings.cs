/*
 * Holds the plain data shapes that are serialized for saved worlds, highlight and alias rules,
 * app-wide appearance and behaviour settings, and window placement. Property initializers supply
 * the defaults, so a JSON object that omits a key keeps that default when read back.
 * ConnectionProfile adds JsonIgnore flags that are computed from Host, ConnectionLook, WizardMode
 * and WizardFormat on every read. Those flags therefore follow edits to the fields and are never
 * stored.
 */
using System.Text.Json.Serialization;

namespace Legend.Native.Models;

public sealed class ConnectionProfile
{
    /// <summary>
    /// Each constructed profile gets a new Guid. A loaded profile keeps its stored Id, and JSON
    /// without an Id gets a fresh one.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "New world";
    public string Host { get; set; } = "";
    public int Port { get; set; } = 23;
    public string Character { get; set; } = "";
    public string AccentColor { get; set; } = "";
    /// <summary>
    /// The flags below compare this with exact, case-sensitive equality. Only "maravilla" and
    /// "wargale" switch on a look, so "standard" or any other value gives neither.
    /// </summary>
    public string ConnectionLook { get; set; } = "standard";
    public bool AutoLog { get; set; }
    public string LogFilePath { get; set; } = "";
    /// <summary>
    /// RequestsWizardUpdates reads this: "on" forces updates, "auto" decides by host and look, and
    /// any other value turns them off.
    /// </summary>
    public string WizardMode { get; set; } = "auto";
    /// <summary>
    /// UsesWinMooWizard reads this: "winmoo" forces that format, "auto" decides by host and look,
    /// and anything else turns it off.
    /// </summary>
    public string WizardFormat { get; set; } = "auto";

    // Curated backgrounds and washes for this world only. These are never saved
    // into the profile.
    [JsonIgnore]
    public bool HasBeachLook => ConnectionLook == "maravilla";
    [JsonIgnore]
    public bool HasWargaleLook => ConnectionLook == "wargale";

    /// <summary>
    /// Trims surrounding whitespace and any trailing dots before a case-insensitive match, so "
    /// WG.rpgn.games. " counts. The host checks in the two flags below compare Host untrimmed.
    /// </summary>
    [JsonIgnore]
    public bool IsWargaleWorld =>
        Host.Trim().TrimEnd('.').Equals("wg.rpgn.games", StringComparison.OrdinalIgnoreCase) ||
        Host.Trim().TrimEnd('.').Equals("wargale.rpgn.games", StringComparison.OrdinalIgnoreCase);
    [JsonIgnore]
    public bool UsesWargaleMode => HasWargaleLook || IsWargaleWorld;

    /// <summary>
    /// With WizardFormat "auto" and Host "mo.rpgn.games", the ".rpgn.games" suffix makes
    /// IsRpgnWorld true, so this is true as well.
    /// </summary>
    [JsonIgnore]
    public bool UsesWinMooWizard =>
        WizardFormat == "winmoo" || (WizardFormat == "auto" && (IsRpgnWorld || HasWargaleLook));

    /// <summary>
    /// Matches the two named domains and their subdomains, but only subdomains of rpgn.games. A
    /// bare "rpgn.games" has no leading dot before the suffix, so it fails.
    /// </summary>
    [JsonIgnore]
    public bool IsRpgnWorld =>
        IsWargaleWorld ||
        Host.Equals("haelrahv.com", StringComparison.OrdinalIgnoreCase) ||
        Host.EndsWith(".haelrahv.com", StringComparison.OrdinalIgnoreCase) ||
        Host.Equals("eaxia.com", StringComparison.OrdinalIgnoreCase) ||
        Host.EndsWith(".eaxia.com", StringComparison.OrdinalIgnoreCase) ||
        Host.EndsWith(".rpgn.games", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Under "auto" the host list repeats the one in IsRpgnWorld, so the result there equals
    /// IsRpgnWorld || HasWargaleLook. Changing one list without the other makes the two flags
    /// disagree.
    /// </summary>
    [JsonIgnore]
    public bool RequestsWizardUpdates =>
        WizardMode == "on" || (WizardMode == "auto" &&
            (IsWargaleWorld ||
             Host.Equals("haelrahv.com", StringComparison.OrdinalIgnoreCase) ||
             Host.EndsWith(".haelrahv.com", StringComparison.OrdinalIgnoreCase) ||
             Host.Equals("eaxia.com", StringComparison.OrdinalIgnoreCase) ||
             Host.EndsWith(".eaxia.com", StringComparison.OrdinalIgnoreCase) ||
             Host.EndsWith(".rpgn.games", StringComparison.OrdinalIgnoreCase) ||
             HasWargaleLook));
}

public sealed class HighlightRule
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Text { get; set; } = "";
    public bool CaseSensitive { get; set; }
    public bool HighlightWholeLine { get; set; }
    public string Foreground { get; set; } = "#FFD166";
    public string Background { get; set; } = "#3B2A08";
    public string SoundFile { get; set; } = "";
}

public sealed class AliasRule
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Alias { get; set; } = "";
    public string Expansion { get; set; } = "";
}

/// <summary>
/// App-wide settings that are passed to ThemeService.Apply. An instance built with an object
/// initializer takes every property it does not set from these defaults.
/// </summary>
public sealed class LegendSettings
{
    public bool CloseWindowOnDisconnect { get; set; }
    public bool PbrCommunicatorOnly { get; set; }
    public bool WargaleChatInGame { get; set; }

    public bool AutoFocusCommand { get; set; } = true;
    public bool SnapControls { get; set; } = true;
    public bool StopScriptsWithEscape { get; set; } = true;
    public bool ResumeLiveOutputOnCommand { get; set; } = true;
    public bool EnableTimerCommand { get; set; } = true;
    public int CommandEchoDurationMs { get; set; }
    public string RestCommand { get; set; } = "LOOK";
    public int RestIntervalMinutes { get; set; } = 2;
    public string SpecialHighlightColor { get; set; } = "#FFFF00";
    public bool SpecialHighlightBold { get; set; } = true;
    public bool NightMode { get; set; } = true;
    public string Theme { get; set; } = "atlas";
    public string UiFont { get; set; } = "Segoe UI";
    public double UiFontSize { get; set; } = 12;
    public string UiDensity { get; set; } = "comfortable";
    public double CornerRadius { get; set; } = 5;
    public double FontSize { get; set; } = 15;
    public string TerminalFont { get; set; } = "Cascadia Mono";
    public string TerminalFontWeight { get; set; } = "regular";
    public string CommandTextStyle { get; set; } = "accent";
    public string TerminalFrameStyle { get; set; } = "subtle";
    public string CursorStyle { get; set; } = "flashing";
    public string ScriptPrefix { get; set; } = ".";
    public double LineSpacing { get; set; } = 1.25;
    public double TerminalPadding { get; set; } = 16;
    public double TerminalOpacity { get; set; } = 1;
    public double ReadingWidth { get; set; }
    public bool CompactHeader { get; set; }
    public bool ShowStatusBar { get; set; } = true;
    public bool UseTexture { get; set; } = true;
    public double TextureOpacity { get; set; } = 0.18;
    public string AccentColor { get; set; } = "";
    public string TerminalTextColor { get; set; } = "";
    public string TerminalBackgroundColor { get; set; } = "";
    public bool EchoCommands { get; set; } = true;
    public bool Timestamps { get; set; }
}

public sealed class WindowLayout
{
    public bool IsVisible { get; set; } = true;
    public int ZIndex { get; set; } = -1;
    public double Left { get; set; } = -1;
    public double Top { get; set; } = -1;
    public double Width { get; set; } = 1180;
    public double Height { get; set; } = 760;
    public int LayoutVersion { get; set; }
    public double SidePanelWidth { get; set; }
    public bool IsMaximized { get; set; }
}
