using System.Windows.Controls;
using Legend.Native.Services;

namespace Legend.Native;

// Maravilla's PBR channels in their own pane; "PBR only" keeps them out of the game output.
internal sealed class PbrCommunicatorPane(Action<bool> onlyChanged, Action<Paragraph, IReadOnlyList<Run>> render, Func<AnsiSpan, Run> makeRun)
    : ChannelMessagePane("PBR", "PBR only (hide transmissions from Game)", "Transmissions on PBR channels 1 to 20 appear here, even while this panel is closed.", onlyChanged, render, makeRun)
{
    internal CheckBox OnlyBox => DisplayOption;
}
