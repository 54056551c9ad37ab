/*
 * Exercises map handling: MaravillaMapProtocol takes `[MAP LOCATION area key]` lines out of game
 * text and raises Location, MaravillaRoomReadiness reads bracketed room headers and checks them
 * against the bundled atlas, and MaravillaAtlas.Parse refuses malformed atlas JSON. Each test
 * builds its own objects, so no state carries between tests.
 */
using System.Text.Json;
using Legend.Native.Services;

namespace Legend.Native.Tests;

public sealed class MaravillaTests
{
    [Fact]
    public void Map_location_line_from_the_game_is_hidden_and_reported_against_the_bundled_atlas()
    {
        var atlas = MaravillaAtlas.Bundled();
        var area = atlas.Areas.Values.First();
        var place = area.Locations.Keys.First();
        var protocol = new MaravillaMapProtocol { Atlas = atlas, Enabled = true };
        (string? Area, string? Key, bool Unknown)? reported = null;
        protocol.Location += (a, k, unknown) => reported = (a, k, unknown);

        // The tag is split across two Process calls. The protocol must hold the partial line, then
        // return only the text around it once the closing bracket and line end arrive.
        var visible = protocol.Process($"You walk.\r\n[MAP LOCATION {area.Key} ") + protocol.Process($"{place}]\r\nObvious exits: east.\r\n");

        Assert.Equal("You walk.\r\nObvious exits: east.\r\n", visible);
        Assert.Equal((area.Key, place, false), reported);
        // After the location line, LocationRequest holds the game command that turns location
        // tracking on.
        Assert.Equal("MAP TRACK ON", protocol.LocationRequest);
    }

    [Fact]
    public void Unknown_map_location_is_reported_as_unknown_and_left_visible()
    {
        var protocol = new MaravillaMapProtocol { Atlas = MaravillaAtlas.Bundled(), Enabled = true };
        (string? Area, string? Key, bool Unknown)? reported = null;
        protocol.Location += (a, k, unknown) => reported = (a, k, unknown);

        var visible = protocol.Process("[MAP LOCATION village nowhere]\n");

        // A key that is not in the atlas leaves the line visible and reports null area and key
        // with the unknown flag set.
        Assert.Equal("[MAP LOCATION village nowhere]\n", visible);
        Assert.Equal((null, null, true), reported);
    }

    [Fact]
    public void Room_header_matches_an_atlas_place_whose_name_writes_semicolon_for_comma()
    {
        var atlas = MaravillaAtlas.Bundled();
        var readiness = new MaravillaRoomReadiness();

        readiness.Feed("[Somewhere Unmapped]\r\n");
        Assert.False(readiness.HasPublicRoom(atlas));

        // The header still matches with ANSI bold codes around it and a trailing (#12) after the
        // name.
        readiness.Feed("\u001b[1m[Shore, Old Dock (#12)]\u001b[0m\r\nWaves break on old pilings.\r\n");
        Assert.True(readiness.HasPublicRoom(atlas));
    }

    [Theory]
    [InlineData("""{"version":"1","areas":[{"key":"a","name":"A","locations":[{"key":"p","name":"P","x":0,"y":0}],"connections":[{"from":"p","to":"q","area":"b","label":"Out"}]}]}""")]
    [InlineData("""{"version":"1","areas":[{"key":"Bad Area","name":"A","locations":[{"key":"p","name":"P","x":0,"y":0}],"connections":[]}]}""")]
    [InlineData("""{"version":"1","areas":[{"key":"a","name":"A","locations":[""")]
    public void Invalid_atlas_is_rejected_with_an_error_the_session_handles(string json)
    {
        var error = Record.Exception(() => MaravillaAtlas.Parse(json));

        // The inputs are a connection into an area the file lacks, an area key with a space and
        // capitals, and truncated JSON. Any listed exception type passes; no exception at all
        // leaves error null and fails.
        Assert.True(error is JsonException or InvalidOperationException or KeyNotFoundException or ArgumentException, error?.ToString());
    }
}
