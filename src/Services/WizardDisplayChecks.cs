/*
 * Pushes a wire frame through WizardTagFilter and AnsiParser and checks that the text, bold,
 * colour and highlight of each span stay the same however the input is split. It also checks that
 * Reset clears half-read state, that SessionIndicators reads exits from both text frames and GMCP
 * Room.Info, and that SessionLogger writes only plain text.
 */
namespace Legend.Native.Services;

internal static class WizardDisplayChecks
{
    public static bool Run()
    {
        // The frame mixes ANSI colour codes with monster (M…N) and familiar (K…L) highlight tags,
        // so both parsers must keep their state across each other's markup.
        const string wire = "normal \u001B[31mred \u001CGSMa creature\u001CGSN red again\u001B[0m plain \u001CGSKfamiliar\u001CGSL.\r\n";
        var filter = new WizardTagFilter();
        var parser = new AnsiParser();
        var spans = parser.Parse(filter.Process(wire));
        if (string.Concat(spans.Select(static span => span.Text)) != "normal red a creature red again plain familiar.\r\n")
            return VerificationFailure.At();
        var monster = spans.Single(static span => span.Text == "a creature");
        if (monster.Bold != true || monster.Highlight != WizardHighlight.Monster) return VerificationFailure.At();
        var coloredAfter = spans.Single(static span => span.Text == " red again");
        // " red again" must keep the SGR 31 colour that was active before the monster tag, without
        // the tag's bold or highlight, and only the later ESC[0m clears it.
        if (coloredAfter.Bold || coloredAfter.Foreground != "#D76C6C" || coloredAfter.Highlight != WizardHighlight.None) return VerificationFailure.At();
        var familiar = spans.Single(static span => span.Text == "familiar");
        if (familiar.Bold != true || familiar.Highlight != WizardHighlight.Familiar) return VerificationFailure.At();
        // Exercise all partial-read boundaries inside a single decoded text frame.
        for (var split = 0; split <= wire.Length; split++)
        {
            var splitFilter = new WizardTagFilter();
            var splitParser = new AnsiParser();
            // One filter and one parser are shared by both halves, so any tag or escape cut at the
            // split point must be held until the second call finishes it.
            var splitSpans = splitParser.Parse(splitFilter.Process(wire[..split]))
                .Concat(splitParser.Parse(splitFilter.Process(wire[split..]))); // Same parser state, not a separate connection.
            if (!Project(spans).SequenceEqual(Project(splitSpans)))
                return VerificationFailure.At();
        }
        var singleFilter = new WizardTagFilter();
        var singleParser = new AnsiParser();
        // Feeding one character at a time is the harshest split: every tag and escape arrives in
        // pieces.
        if (!Project(spans).SequenceEqual(Project(wire.SelectMany(character => singleParser.Parse(singleFilter.Process(character.ToString()))))))
            return VerificationFailure.At();
        // Highlight tags survive a colour reset and switch directly between kinds.
        if (!new AnsiParser().Parse("\u001CGSKone\u001CGSMtwo\u001B[0mstill\u001CGSfthree\u001CGSLfour")
                .Select(static span => span.Highlight)
                .SequenceEqual([WizardHighlight.Familiar, WizardHighlight.Monster, WizardHighlight.Monster,
                    WizardHighlight.Familiar, WizardHighlight.None]))
        { return VerificationFailure.At(); }

        // Reconnect/reset must not carry a half-complete color sequence or the last highlight
        // color into the next transport generation.
        var resetParser = new AnsiParser();
        // Leaves an open monster highlight and an unfinished CSI sequence pending before the
        // reset.
        resetParser.Parse("\u001CGSMunfinished\u001B[");
        resetParser.Reset();
        var afterReset = resetParser.Parse("normal").Single();
        if (afterReset.Text != "normal" || afterReset.Bold || afterReset.Foreground is not null || afterReset.Highlight != WizardHighlight.None)
            return VerificationFailure.At();
        // Each letter maps to bit (letter - 'A'): 'A' is bit 0 and 'K' is bit 10, so "ACIK" sets
        // bits 0, 2, 8 and 10, which the check expects to be North, East, Up and Out.
        var exitLetters = "ABCDEFGHIJK";
        var exitFrame = "\u001CGSj" + "ACIK".PadRight(20) + "\r\n";
        for (var split = 0; split <= exitFrame.Length; split++)
        {
            var exitIndicators = new SessionIndicators(null);
            exitIndicators.FeedText(exitFrame[..split]);
            exitIndicators.FeedText(exitFrame[split..]);
            if (!exitIndicators.HasExitData || exitIndicators.Exits != (ExitDirection.North | ExitDirection.East | ExitDirection.Up | ExitDirection.Out))
                return VerificationFailure.At();

            foreach (var oneLetter in exitLetters)
            {
                // A frame padded to its full 20-character payload takes effect with no trailing
                // line ending, and each new frame replaces the exit set rather than adding to it.
                var oneFrame = "\u001CGSj" + $"{oneLetter}".PadRight(20);
                foreach (var character in oneFrame)
                    exitIndicators.FeedText(character.ToString());
                if (exitIndicators.Exits != (ExitDirection)(1 << (oneLetter - 'A')))
                    return VerificationFailure.At();
            }
            // An all-blank payload still counts as exit data, but with no directions set.
            exitIndicators.FeedText("\u001CGSj" + "".PadRight(20));
            if (!exitIndicators.HasExitData || exitIndicators.Exits != ExitDirection.None)
                return VerificationFailure.At();

            // Reset must clear HasExitData as well as the bits, so a new session starts with no
            // exits shown.
            exitIndicators.Reset();
            if (exitIndicators.HasExitData || exitIndicators.Exits != ExitDirection.None)
                return VerificationFailure.At();
        }

        var firstExit = new SessionIndicators(null);
        // A short frame is not complete until its line ending arrives; until then HasExitData
        // stays false.
        firstExit.FeedText("\u001CGSjAI");
        if (firstExit.HasExitData)
            return VerificationFailure.At();
        firstExit.FeedText("\r\n");
        if (firstExit.Exits != (ExitDirection.North | ExitDirection.Up))
            return VerificationFailure.At();
        // An uppercase J frame must leave the exits from the lowercase j frame unchanged.
        firstExit.FeedText("\u001CGSJ" + "B".PadRight(30));
        if (firstExit.Exits != (ExitDirection.North | ExitDirection.Up))
            return VerificationFailure.At();
        // GMCP exits given as a name-to-room object replace the whole set, so Up from the text
        // frame is dropped.
        firstExit.FeedGmcp("Room.Info", "{\"exits\":{\"n\":42,\"down\":43,\"out\":44}}");
        if (firstExit.Exits != (ExitDirection.North | ExitDirection.Down | ExitDirection.Out))
            return VerificationFailure.At();
        // GMCP exits may also arrive as a list of direction names.
        firstExit.FeedGmcp("Room.Info", "{\"exits\":[\"ne\",\"w\",\"up\"]}");
        if (firstExit.Exits != (ExitDirection.Northeast | ExitDirection.West | ExitDirection.Up))
            return VerificationFailure.At();
        // An empty exits object counts as exit data with no directions.
        firstExit.FeedGmcp("Room.Info", "{\"exits\":{}}");
        if (!firstExit.HasExitData || firstExit.Exits != ExitDirection.None)
            return VerificationFailure.At();

        // A fresh GUID in the file name keeps repeated runs from reading an older log.
        var logPath = Path.Combine(Environment.CurrentDirectory, "dist", $"wizard-style-log-check-{Guid.NewGuid():N}.txt");
        using (var logger = new SessionLogger())
        {
            logger.Start(logPath, "Style verification");
            var logFilter = new WizardTagFilter();
            // The log gets only what the filter returns, one character at a time, including the
            // exit frame, which must not show up in the log.
            foreach (var character in wire + exitFrame)
                logger.WriteText(logFilter.Process(character.ToString()));
        }
        var log = File.ReadAllText(logPath);
        return // The log must never contain the wizard control bytes or colour escapes.
        (!log.Contains('\u001C') && !log.Contains('\u001B') && log.Contains("normal red a creature red again plain familiar.")) || VerificationFailure.At();
    }

    /// <summary>
    /// Flattens spans into one tuple per character, so two parses that cut their spans at different
    /// points compare equal when each character keeps the same colour, bold and highlight.
    /// </summary>
    private static IEnumerable<(char Character, string? Foreground, bool Bold, WizardHighlight Highlight)> Project(IEnumerable<AnsiSpan> spans) =>
        spans.SelectMany(static span => span.Text.Select(character => (character, span.Foreground, span.Bold, span.Highlight)));
}
