/*
 * Exercises the Maravilla map support from atlas to live session and stops at the first failed
 * check through VerificationFailure.At(). It checks the bundled atlas and that Parse throws
 * JsonException on malformed data. It then feeds a MAP LOCATION reply to a standalone
 * MaravillaMapProtocol, first disabled and then enabled. Finally a TcpListener on a loopback port
 * plays the game for a hidden SessionWindow: it offers MSSP, sends a Maravilla identity, opens the
 * map, sends a room title and answers the location request.
 */
using System.Net;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Legend.Native.Models;

namespace Legend.Native.Services;

/// <summary>
/// The bundled Maravilla atlas loads and rejects broken data, map lines are hidden only while the
/// map listens, and a live loopback session goes from the MSSP identity and a recognised room title
/// to a location request and the player's place on the open map, with the reply kept out of the game text.
/// </summary>
internal static class MaravillaMapChecks
{
    public static async Task<bool> Run()
    {
        var atlas = MaravillaAtlas.Bundled();
        var area = atlas.Areas.Values.First();
        var place = area.Locations.Values.First();
        // The bundled atlas must carry a version, and every area must have at least one location.
        if (atlas.Version.Length == 0 || atlas.Areas.Values.Any(item => item.Locations.Count == 0)) return VerificationFailure.At();
        // Two inputs: truncated JSON, and well-formed JSON whose area key contains a space. Parse
        // must throw JsonException for both, so returning normally fails the check.
        foreach (var broken in new[] { "{", """{"version":"1","areas":[{"key":"Bad Key","name":"x","locations":[],"connections":[]}]}""" })
        {
            try { MaravillaAtlas.Parse(broken); return VerificationFailure.At(); }
            catch (System.Text.Json.JsonException) { }
        }

        var protocol = new MaravillaMapProtocol { Atlas = atlas };
        (string?, string?, bool)? reported = null;
        protocol.Location += (areaKey, placeKey, unknown) => reported = (areaKey, placeKey, unknown);
        var reply = $"Before\r\n[MAP LOCATION {area.Key} {place.Key}]\r\nAfter\r\n";
        // While Enabled is false, Process must return the text unchanged and raise no Location
        // event.
        if (protocol.Process(reply) != reply || reported is not null) return VerificationFailure.At();
        protocol.Enabled = true;
        // Feeding one character per call checks that a partial "[MAP" line is held across calls
        // and removed whole, leaving "Before" and "After". The event must report the area and
        // place keys with unknown false.
        if (string.Concat(reply.Select(character => protocol.Process(character.ToString()))) != "Before\r\nAfter\r\n"
            || reported != (area.Key, place.Key, false)) return VerificationFailure.At();

        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        // Port 0 lets the system choose a free port, and the profile reads it back from
        // LocalEndpoint.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var profile = new ConnectionProfile { Name = "Map checks", Host = "127.0.0.1", Port = ((IPEndPoint)listener.LocalEndpoint).Port, WizardMode = "off" };
        // Shown without activation and fully transparent, so the check does not take focus or show
        // a window.
        var game = new SessionWindow(profile, new AppStore()) { ShowActivated = false, Opacity = 0 };
        try
        {
            game.Show();
            // The accept is started before ConnectAsync so the client's connection finds it
            // waiting. It is bounded by the ten-second token.
            var accepting = listener.AcceptTcpClientAsync(timeout.Token).AsTask();
            await game.ConnectAsync();
            using var peer = await accepting;
            var stream = peer.GetStream();
            using var reader = new StreamReader(stream, leaveOpen: true);
            // IAC WILL 70 offers MSSP. The three bytes the client sends back are read and not
            // inspected.
            await stream.WriteAsync(new byte[] { TelnetParser.Iac, TelnetParser.Will, 70 }, timeout.Token);
            var agreed = new byte[3];
            await stream.ReadExactlyAsync(agreed, timeout.Token);
            // Bytes 1 and 2 are the MSSP VAR and VAL markers framing NAME and HOSTNAME;
            // MaravillaDetected is awaited right after.
            byte[] identity = [TelnetParser.Iac, TelnetParser.Sb, 70, .. "\u0001NAME\u0002Maravilla\u0001HOSTNAME\u0002mo.rpgn.games"u8, TelnetParser.Iac, TelnetParser.Se];
            await stream.WriteAsync(identity, timeout.Token);
            await Until(() => game.MaravillaDetected);
            game.ShowMap();
            await Until(() => game.Maps?.HasAtlas == true);

            // The place name is sent in brackets as a room title, with semicolons turned to
            // commas. The client must answer with exactly one line equal to
            // protocol.LocationRequest.
            await stream.WriteAsync(System.Text.Encoding.UTF8.GetBytes($"[{place.Name.Replace(';', ',')}]\r\n"), timeout.Token);
            if (await reader.ReadLineAsync(timeout.Token) != protocol.LocationRequest) return VerificationFailure.At();
            await stream.WriteAsync(System.Text.Encoding.UTF8.GetBytes($"[MAP LOCATION {area.Key} {place.Key}]\r\nThe square is busy.\r\n"), timeout.Token);
            // Waits until the reply has moved the map to the place and the ordinary line after it
            // has reached the output.
            await Until(() => game.Maps!.CurrentLocation == place.Key && GameText(game).Contains("The square is busy."));
            // The map must show the place's area, and no MAP LOCATION text may appear in the game
            // output.
            return game.Maps!.DisplayedArea == area.Key && !GameText(game).Contains("[MAP LOCATION") || VerificationFailure.At();
        }
        finally
        {
            // Runs on success, failure or timeout, so the window and listener never outlive the
            // check.
            game.Close();
            listener.Stop();
        }
    }

    private static string GameText(SessionWindow game)
    {
        // FindName works here because SessionWindow registers its internal element fields by name.
        var output = (RichTextBox)game.FindName("Output")!;
        return new TextRange(output.Document.ContentStart, output.Document.ContentEnd).Text;
    }

    private static async Task Until(Func<bool> condition)
    {
        // Polls up to 100 times, 20 ms apart. After each wait an empty ContextIdle invoke lets
        // higher-priority dispatcher work, such as bindings and layout, finish first. If the
        // condition is still false afterwards, an InvalidOperationException ends the check.
        for (var attempt = 0; attempt < 100 && !condition(); attempt++)
        {
            await Task.Delay(20);
            await Application.Current.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ContextIdle);
        }
        if (!condition()) throw new InvalidOperationException("Map verification timed out.");
    }
}
