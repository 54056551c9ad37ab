using System.Net;
using System.Net.Sockets;
using System.Text;
using Legend.Native.Services;

namespace Legend.Native.Tests;

public sealed class LogicTests
{
    /// <summary>
    /// Every routed span must keep this red bold style.
    /// </summary>
    private static AnsiSpan Span(string text) => new(text, "#FF0000", true, WizardHighlight.None, null);

    [Fact]
    public void Gmcp_vitals_take_the_game_labels_and_drop_unused_stamina_until_reset()
    {
        var vitals = new VitalsTracker();
        var changes = 0;
        vitals.Changed += () => changes++;

        // With uses_stamina false the stamina values are dropped; a max given as the string "90"
        // is still read.
        vitals.FeedGmcp("Char.Vitals", """
            {"game":"Wargale","hp":84,"maxhp":100,"health_label":"Integrity","uses_stamina":false,"stamina":9,"maxstamina":10,"mana":72,"maxmana":"90","energy_label":"Devotion"}
            """);
        Assert.Equal([new("Integrity", 84, 100), new("Devotion", 72, 90)], vitals.Values);

        // Module names ignore case, and a partial update keeps the earlier label and maximum.
        vitals.FeedGmcp("char.vitals", """{"hp":80}""");
        Assert.Equal(new VitalValue("Integrity", 80, 100), vitals.Values[0]);

        vitals.Reset();
        Assert.Empty(vitals.Values);
        vitals.FeedGmcp("Char.Vitals", """{"hp":50,"maxhp":100,"mana":40,"maxmana":100,"stamina":80,"maxstamina":100}""");
        // After Reset the default labels return, ordered Health, Stamina, Mana.
        Assert.Equal([new("Health", 50, 100), new("Stamina", 80, 100), new("Mana", 40, 100)], vitals.Values);
        // Four events: the two updates, the reset and the last update.
        Assert.Equal(4, changes);
    }

    [Fact]
    public void WinMoo_vitals_frame_reaches_the_tracker_through_the_tag_filter_one_character_at_a_time()
    {
        var filter = new WizardTagFilter(winMoo: true);
        var vitals = new VitalsTracker();
        filter.Metadata += vitals.FeedWizard;
        // Eight numbers of ten digits each, 80 digits in all; pairs one to three become Health,
        // Mana and Stamina.
        var numbers = string.Concat(new[] { 75, 100, 40, 50, 8, 9, 1, 2 }.Select(number => number.ToString("D10")));
        // Each character goes in separately, so the frame is held until its line break ends it.
        var shown = string.Concat(("\x1cGSV" + numbers + "\r\nWelcome\r\n").Select(ch => filter.Process(ch.ToString())));

        Assert.Equal("Welcome\r\n", shown);
        Assert.Equal([new("Health", 75, 100), new("Stamina", 8, 9), new("Mana", 40, 50)], vitals.Values);
    }

    [Fact]
    public void Bad_vitals_payloads_and_other_frames_are_ignored()
    {
        var vitals = new VitalsTracker();
        // Changed is subscribed after the baseline values are set, so the baseline adds no event.
        vitals.FeedGmcp("Char.Vitals", """{"hp":5,"maxhp":10}""");
        var changes = 0;
        vitals.Changed += () => changes++;

        vitals.FeedGmcp("Char.Vitals", "{\"hp\":");
        vitals.FeedGmcp("Char.Vitals", "[1,2]");
        vitals.FeedGmcp("Char.Vitals", "");
        vitals.FeedGmcp("Room.Info", """{"hp":1,"maxhp":1}""");
        vitals.FeedGmcp("Char.Vitals", """{"hp":"lots","maxhp":{},"health_label":7,"uses_stamina":"no"}""");
        var filter = new WizardTagFilter();
        filter.Metadata += vitals.FeedWizard;
        // Frames of 20 digits and of 59 digits followed by a letter are not valid vitals frames.
        filter.Process("\x1cGSV" + new string('1', 20) + "\r\n\x1cGSV" + new string('9', 59) + "x\x1cGSQ0000002000");

        // Truncated, non-object, empty, other-module and wrongly typed payloads leave the baseline
        // 5/10 unchanged.
        Assert.Equal([new VitalValue("Health", 5, 10)], vitals.Values);
        Assert.Equal(1, changes);
    }

    [Fact]
    public void Pbr_and_chat_lines_split_character_by_character_are_routed_as_the_session_joins_the_routers()
    {
        const string pbr = "[pbr channel 7] Marina transmits, \"Hi\"\r\n";
        const string chat = "[Chat] Rowan: hello\r\n";
        const string other = "Not [Chat] here.\r\n[PBR Channel 21] nine\r\nPrompt>";
        // The modes tried: routing enabled and exclusive, enabled but copied, and disabled.
        foreach (var (enabled, exclusive) in new[] { (true, true), (true, false), (false, true) })
        {
            var pbrRouter = new PbrMessageRouter();
            var chatRouter = new PrefixedMessageRouter("[Chat] ");
            StringBuilder game = new(), pbrPane = new(), chatPane = new();
            // Character-by-character feeding makes both routers hold a possible prefix until it
            // matches or fails.
            foreach (var ch in pbr + chat + other)
                pbrRouter.Feed(Span(ch.ToString()), enabled, exclusive,
                    routed => chatRouter.Feed(routed, enabled, exclusive, span => game.Append(span.Text), span => chatPane.Append(span.Text)),
                    span => { Assert.True(span.Bold); pbrPane.Append(span.Text); });

            // Only exclusive routing removes the lines from the game; "Not [Chat] here." stays, as
            // its prefix is mid-line.
            Assert.Equal(enabled && exclusive ? other : pbr + chat + other, game.ToString());
            Assert.Equal(enabled ? pbr : "", pbrPane.ToString());
            Assert.Equal(enabled ? chat : "", chatPane.ToString());
            // After complete lines neither router may keep characters buffered.
            Assert.Equal(0, pbrRouter.BufferedCharacters + chatRouter.BufferedCharacters);
        }
    }

    [Fact]
    public void Disconnect_flushes_a_held_prefix_and_the_next_connection_starts_a_new_line()
    {
        var router = new PbrMessageRouter();
        var game = new StringBuilder();
        var copies = new StringBuilder();
        void Feed(string text) => router.Feed(Span(text), true, true, span => game.Append(span.Text), span => copies.Append(span.Text));

        Feed("Room.\r\n[PBR Ch");
        // The partial prefix "[PBR Ch" is seven characters held back.
        Assert.Equal(("Room.\r\n", 7), (game.ToString(), router.BufferedCharacters));
        // Flushing releases the held prefix to the game unrouted.
        router.Flush(span => game.Append(span.Text));
        Assert.Equal(("Room.\r\n[PBR Ch", 0), (game.ToString(), router.BufferedCharacters));

        Feed("Prompt>");
        router.Flush(span => game.Append(span.Text));
        // The flush after an unterminated prompt treats the next text as a line start, so its
        // prefix routes.
        Feed("[PBR Channel 2] After reconnect.\n");
        Assert.Equal("[PBR Channel 2] After reconnect.\n", copies.ToString());
    }

    private static async Task OverLoopback(Func<TelnetSession, StreamReader, Task> body)
    {
        // Port 0 lets the system pick a free port.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        await using var session = new TelnetSession();
        // Accept is started before connecting so the connection is not missed.
        var accept = listener.AcceptTcpClientAsync();
        await session.ConnectAsync("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
        using var server = await accept;
        await body(session, new StreamReader(server.GetStream(), Encoding.UTF8));
    }

    [Fact]
    public Task Hidden_read_command_goes_out_as_one_line_and_is_not_kept_for_repeat() => OverLoopback(async (session, reader) =>
    {
        await session.SendLineAsync("look", true);
        // A read-input command is written but not remembered as the last typed command.
        Assert.True(await session.SendLineAsync("fieldbook", "", markReadInput: true));

        Assert.Equal("look", await reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal("fieldbook", await reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal("look", session.LastTypedCommand);
    });

    [Fact]
    public Task Map_location_request_is_written_while_connected_and_reports_a_closed_session() => OverLoopback(async (session, reader) =>
    {
        Assert.True(await session.WriteAsync("MAP"));
        Assert.Equal("MAP", await reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(10)));
        // Raw writes are never recorded as typed commands.
        Assert.Null(session.LastTypedCommand);

        await session.DisconnectAsync();
        // After disconnect the write reports false instead of throwing.
        Assert.False(await session.WriteAsync("MAP"));
    });
}
