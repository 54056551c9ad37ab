using Legend.Native.Models;
using Legend.Native.Services;

namespace Legend.Native.Tests;

public sealed class IndicatorTests
{
    [Fact]
    public void Indicators_read_wizard_frames_gmcp_and_roundtime()
    {
        var now = 100.0;
        // The clock is a variable the test advances, so roundtime arithmetic is deterministic.
        var indicators = new SessionIndicators(() => now);
        var changes = 0;
        indicators.Changed += () => changes++;

        indicators.FeedText("\u001cGSjACIK\r\n\u001cGSPBO");
        // The frame's closing line break arrives in the next call, so frames are read across
        // chunks.
        indicators.FeedText("\r\nRoundtime: 4 seconds\n");
        indicators.FeedGmcp("Char.Hands", "{\"left\":\"a sword\",\"right\":null}");

        Assert.Equal(ExitDirection.North | ExitDirection.East | ExitDirection.Up | ExitDirection.Out, indicators.Exits);
        Assert.Equal(CharacterStatus.Dead | CharacterStatus.Bleeding, indicators.Statuses);
        Assert.Equal("Dead, Bleeding", CharacterStatuses.Describe(indicators.Statuses, indicators.HasStatusData));
        // A null hand in GMCP becomes an empty string, which HandDisplay shows as "Empty".
        Assert.Equal(("a sword", ""), (indicators.LeftHand, indicators.RightHand));
        Assert.Equal("Empty", SessionIndicators.HandDisplay(indicators.RightHand));
        Assert.True(indicators.HasRoundtime);
        now += 1;
        // Four seconds of roundtime with one second elapsed leaves 3 of 4, a fraction of 0.75.
        Assert.Equal(0.75, indicators.Fraction, 3);
        // Each fed frame and GMCP message raises Changed, so at least five events are counted.
        Assert.True(changes >= 5);
    }

    [Fact]
    public void Gmcp_conditions_and_exits_override_and_bad_payloads_are_ignored()
    {
        var indicators = new SessionIndicators(() => 0);
        indicators.FeedGmcp("Char.Status", "{\"conditions\":[\"sitting\",\"hidden\"]}");
        // A later Wizard status frame does not replace the statuses GMCP already gave.
        indicators.FeedText("\u001cGSPB\r\n");
        // Unknown exit names such as "portal" are dropped; short and long direction names are both
        // read.
        indicators.FeedGmcp("Room.Info", "{\"exits\":[\"n\",\"southwest\",\"portal\"]}");
        // A truncated JSON body and an out-of-range roundtime are ignored, leaving no roundtime.
        indicators.FeedGmcp("Char.Vitals", "{\"roundtime\":");
        indicators.FeedGmcp("Char.Roundtime", "1e9");

        Assert.Equal(CharacterStatus.Sitting | CharacterStatus.Hidden, indicators.Statuses);
        Assert.Equal(ExitDirection.North | ExitDirection.Southwest, indicators.Exits);
        Assert.False(indicators.HasRoundtime);
        Assert.Equal("Waiting for game status", CharacterStatuses.Describe(CharacterStatus.None, false));
    }

    [Fact]
    public void Room_tracker_reads_wizard_room_tags_and_gmcp_room_info()
    {
        var room = new RoomTracker();
        // The title arrives split across two calls and is joined before its closing tag.
        room.FeedText("\u001cGSoThe Sq");
        room.FeedText("uare\u001cGSp\r\n\u001cGSH\u001b[32mA busy\u001b[0m place.\u001cGSI\r\n");
        Assert.Equal(("The Square", "A busy place."), (room.Title, room.Description));
        // The plain description has its escape codes removed; the styled copy keeps them.
        Assert.Contains("\u001b[32m", room.StyledDescription);

        room.FeedGmcp("Room.Info", "{\"name\":\"Gate\",\"num\":7,\"desc\":\"Tall.\"}");
        Assert.Equal(("Gate", "Tall."), (room.Title, room.Description));
        room.FeedGmcp("Room.Info", "{\"num\":8}");
        // A Room.Info without name or description clears both rather than keeping the previous
        // room's.
        Assert.Equal(("", ""), (room.Title, room.Description));
        // Unparseable JSON is ignored; only Reset clears the room.
        room.FeedGmcp("Room.Info", "not json");
        room.Reset();
        Assert.False(room.HasRoom);
    }

    [Fact]
    public void Highlights_colour_matches_and_sound_once_per_line_across_chunks()
    {
        var rule = new HighlightRule { Text = "dragon", SoundFile = "Assets/Sounds/bell.wav" };
        var whole = new HighlightRule { Text = "ORC", CaseSensitive = true, HighlightWholeLine = true };
        // A whole-line rule colours every character, overriding the per-word match at index 2.
        var matches = HighlightMatcher.Match("a dragon and an ORC", [rule, whole]);
        Assert.All(matches, match => Assert.NotNull(match));
        Assert.Same(whole, matches[2]);
        // The case-sensitive rule "ORC" does not match "orc", so index 3 is left null.
        Assert.Null(HighlightMatcher.Match("an orc", [whole])[3]);

        var played = new List<HighlightRule>();
        var trigger = new HighlightSoundTrigger(played.Add);
        trigger.Feed("a dra", [rule, whole]);
        // Four dragon matches over two lines, one split across chunks, play the sound twice: once
        // per line.
        trigger.Feed("gon, another dragon\nthe DRAGON", [rule, whole]);
        // This chunk continues the second line, so its match does not play again.
        trigger.Feed(" again dragon", [rule]);
        Assert.Equal(2, played.Count);
    }
}
