/*
 * Feeds each protocol parser more than it may hold, then checks that it dropped or cut the excess
 * and still handles what follows. Each block uses a fresh instance, in this order: TelnetParser,
 * MsspStatusParser, AnsiParser, WizardTagFilter, RoomTracker and MaravillaMapProtocol. The first
 * mismatch returns through VerificationFailure.At().
 */
using System.Text;

namespace Legend.Native.Services;

/// <summary>
/// What a game sends cannot make the client hold unbounded state: oversized Telnet subnegotiations,
/// MSSP tables, unterminated ANSI sequences, Wizard frames, room captures and map lines are cut off
/// or dropped, and ordinary text after them still arrives.
/// </summary>
internal static class ProtocolBoundsChecks
{
    public static bool Run()
    {
        var telnet = new TelnetParser();
        // One byte more than MaximumSubnegotiationBytes must be discarded, leaving nothing
        // buffered and no subnegotiation reported.
        var oversized = telnet.Process([TelnetParser.Iac, TelnetParser.Sb, TelnetParser.Gmcp, .. new byte[TelnetParser.MaximumSubnegotiationBytes + 1]]);
        if (oversized.Subnegotiations.Count != 0 || telnet.BufferedSubnegotiationBytes != 0) return VerificationFailure.At();
        // The IAC SE ends the dropped subnegotiation. "ok" must then arrive as text, and the short
        // option-70 table after it as one complete subnegotiation.
        var after = telnet.Process([TelnetParser.Iac, TelnetParser.Se, (byte)'o', (byte)'k', TelnetParser.Iac, TelnetParser.Sb, 70, 1, (byte)'A', 2, (byte)'B', TelnetParser.Iac, TelnetParser.Se]);
        if (after.Subnegotiations.Count != 1 || Encoding.ASCII.GetString([.. after.Text]) != "ok") return VerificationFailure.At();

        // 100 pairs from K0 to K99, of which the parser keeps 64. A buffer one byte over 16 KiB,
        // or a table with a 65-character name or a 1025-character value, must yield no entries at
        // all.
        var table = string.Concat(Enumerable.Range(0, 100).Select(index => $"\u0001K{index}\u0002V"));
        if (MsspStatusParser.Parse(Encoding.UTF8.GetBytes(table)).Count != 64
            || MsspStatusParser.Parse(new byte[16 * 1024 + 1]).Count != 0
            || MsspStatusParser.Parse(Encoding.UTF8.GetBytes("\u0001" + new string('N', 65) + "\u0002V\u0001NAME\u0002" + new string('x', 1025))).Count != 0)
            return VerificationFailure.At();

        var ansi = new AnsiParser();
        // After 2000 parameter digits nothing is buffered. The parser still reads "9;9m" as the
        // end of that sequence, so only "visible" comes out.
        ansi.Parse("\u001b[" + new string('1', 2000));
        if (ansi.BufferedCharacters != 0 || string.Concat(ansi.Parse("9;9mvisible").Select(span => span.Text)) != "visible")
            return VerificationFailure.At();
        // An ordinary unfinished sequence must still be held, in more than zero and at most 1024
        // characters.
        ansi.Parse("\u001b[38;5");
        if (ansi.BufferedCharacters == 0 || ansi.BufferedCharacters > 1024) return VerificationFailure.At();

        var wizard = new WizardTagFilter();
        // Of the 5000 digits after the A frame marker, the first 4096 are consumed and the
        // remaining 904 come out as text. The next line must pass unchanged.
        if (wizard.Process("\u001CGSA" + new string('7', 5000)) != new string('7', 5000 - 4096) || wizard.Process("\r\nNext") != "\r\nNext")
            return VerificationFailure.At();

        var room = new RoomTracker();
        // A 3000-character title and a 40,000-character description. The title is cut to 2048
        // characters, and the description to at most 32,768 plus the shortening note.
        room.FeedText("\u001CGSo" + new string('T', 3000) + "\u001CGSp\u001CGSH" + new string('d', 40_000) + "\u001CGSI");
        if (room.Title.Length != 2048 || !room.Description.EndsWith("[Room description shortened.]")
            || room.Description.Length > 32_768 + 40) return VerificationFailure.At();

        var map = new MaravillaMapProtocol { Enabled = true };
        // A "[MAP" line of over 600 characters is not consumed and must come back unchanged.
        var line = "[MAP " + new string('x', 600) + "\r\n";
        return map.Process(line) == line || VerificationFailure.At();
    }
}
