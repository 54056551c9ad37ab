using System.Text;
using Legend.Native.Services;

namespace Legend.Native.Tests;

public sealed class GameTextTests
{
    /// <summary>
    /// One WinMoo stream holding a framed metadata line, colour bytes around a tagged word, and two
    /// GOOD lines, of which the filter swallows one.
    /// </summary>
    private static readonly byte[] WinMooStream =
    [
        .. "GOOD\r\n"u8,
        0x1C, (byte)'G', (byte)'S', (byte)'P', .. Encoding.ASCII.GetBytes(new string('-', 30)), (byte)'\r', (byte)'\n',
        0x8C, .. "A "u8, 0x1C, (byte)'G', (byte)'S', (byte)'N', .. "orc"u8, 0x1C, (byte)'G', (byte)'S', (byte)'O',
        0xA0, .. " waits.\r\nGOOD\r\n"u8
    ];

    /// <summary>
    /// Runs each chunk through the same decoder, tag filter and parser, so any state held between
    /// chunks is exercised.
    /// </summary>
    private static List<AnsiSpan> Receive(IEnumerable<byte[]> chunks, List<(char, string)>? metadata = null)
    {
        var decoder = new GameTextDecoder(winMooColors: true);
        var filter = new WizardTagFilter(winMoo: true);
        if (metadata is not null) filter.Metadata += (op, value) => metadata.Add((op, value));
        // The WinMoo filter swallows one GOOD only after updates have been requested.
        filter.RequestWizardUpdates();
        var parser = new AnsiParser();
        return chunks.SelectMany(chunk => parser.Parse(filter.Process(decoder.Decode(chunk)))).ToList();
    }

    [Fact]
    public void WinMoo_bytes_become_colours_frames_vanish_and_one_GOOD_is_swallowed()
    {
        var metadata = new List<(char, string)>();
        var spans = Receive([WinMooStream], metadata);

        Assert.Equal("A orc waits.\r\nGOOD\r\n", string.Concat(spans.Select(span => span.Text)));
        // The framed line carries 30 dashes and reaches only the metadata event, never the visible
        // text.
        Assert.Equal(('P', new string('-', 30)), metadata.Single());
        var orc = spans.Single(span => span.Text == "orc");
        Assert.Equal(WizardHighlight.Monster, orc.Highlight);
        Assert.Equal(WizardHighlight.ModelText, orc.Highlight);
        Assert.Equal("#FF0000", orc.Foreground);
        Assert.True(orc.Bold);
        // The colour and highlight end with the tagged word; the trailing GOOD line is plain.
        Assert.Null(spans.Last().Foreground);
        Assert.Equal(WizardHighlight.None, spans.Last().Highlight);
    }

    [Fact]
    public void The_result_does_not_depend_on_how_the_stream_is_split()
    {
        static List<(char, string?, WizardHighlight)> Styled(List<AnsiSpan> spans) =>
            spans.SelectMany(span => span.Text.Select(character => (character, span.Foreground, span.Highlight))).ToList();
        // Feeding one byte at a time must give the same character, colour and highlight sequence
        // as the whole stream.
        Assert.Equal(Styled(Receive([WinMooStream])), Styled(Receive(WinMooStream.Select(value => new[] { value }))));
    }

    [Fact]
    public void Ansi_parser_reads_sgr_colours_and_keeps_a_truncated_sequence_for_the_next_chunk()
    {
        var parser = new AnsiParser();
        // The cut-off escape is held back; only the text before it is returned.
        Assert.Equal("plain ", Assert.Single(parser.Parse("plain \u001b[1;3")).Text);
        var spans = parser.Parse("1mred\u001b[38;5;196mindexed\u001b[0m done");
        Assert.Equal(("red", "#D76C6C", true), (spans[0].Text, spans[0].Foreground, spans[0].Bold));
        Assert.Equal(("indexed", "#FF0000"), (spans[1].Text, spans[1].Foreground));
        Assert.Equal((" done", null, false), (spans[2].Text, spans[2].Foreground, spans[2].Bold));
        Assert.Equal(WizardHighlight.Familiar, parser.Parse("\u001cGSKhelp\u001cGSL").Single().Highlight);
        // An operating-system command such as a title set produces no visible text.
        Assert.Equal("", string.Concat(parser.Parse("\u001b]0;title\a").Select(span => span.Text)));
    }

    [Fact]
    public void Plain_decoder_keeps_utf8_split_across_chunks_and_replaces_colour_bytes()
    {
        var decoder = new GameTextDecoder();
        var euro = "€"u8.ToArray();
        // Two of the three UTF-8 bytes of the euro sign decode to nothing until the last byte
        // arrives.
        Assert.Equal("", decoder.Decode(euro.AsSpan(0, 2)));
        // Without WinMoo colours, byte 0x8C is not valid UTF-8 and becomes U+FFFD.
        Assert.Equal("€\uFFFD", decoder.Decode([euro[2], 0x8C]));
    }
}
