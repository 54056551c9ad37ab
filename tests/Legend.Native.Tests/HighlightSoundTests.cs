using System.IO;
using Legend.Native.Services;

namespace Legend.Native.Tests;

public sealed class HighlightSoundTests
{
    [Fact]
    public void Sound_references_resolve_only_to_presets_and_files_on_this_computer()
    {
        var bell = Path.Combine(AppContext.BaseDirectory, "Assets", "Sounds", "bell.wav");
        // Bundled sounds resolve to the application folder regardless of slash direction or letter
        // case.
        Assert.Equal(bell, HighlightSounds.Resolve("Assets/Sounds/bell.wav"));
        Assert.Equal(bell, HighlightSounds.Resolve("assets\\sounds\\BELL.wav"));
        var picked = Path.Combine(TestSettings.TemporaryFolder(), "picked.mp3");
        Assert.Equal(picked, HighlightSounds.Resolve(picked));

        // Empty, missing, parent-relative and web references all resolve to null, so nothing
        // outside the computer is played.
        Assert.Null(HighlightSounds.Resolve(""));
        Assert.Null(HighlightSounds.Resolve("missing-player-sound.wav"));
        Assert.Null(HighlightSounds.Resolve("../sound.wav"));
        Assert.Null(HighlightSounds.Resolve("https://example.com/sound.mp3"));
    }
}
