namespace Legend.Native.Services;

internal static class WizardDisplayChecks
{
    public static bool Run()
    {
        const string plain = "normal \u001B[31mred \u001CGSMa creature\u001CGSN red again\u001B[0m plain \u001CGSKfamiliar\u001CGSL.\r\n";
        var filter = new WizardTagFilter();
        var parser = new AnsiParser();
        var spans = parser.Parse(filter.Process(plain));
        if (string.Concat(spans.Select(static span => span.Text)) != "normal red a creature red again plain familiar.\r\n")
            return VerificationFailure.At();
        var monster = spans.Single(static span => span.Text == "a creature");
        if (monster.Bold != true || monster.Highlight != WizardHighlight.Monster) return VerificationFailure.At();
        var colored_after = spans.Single(static span => span.Text == " red again");
        if (colored_after.Bold || colored_after.Foreground != "#D76C6C" || colored_after.Highlight != WizardHighlight.None) return VerificationFailure.At();
        var familiar = spans.Single(static span => span.Text == "familiar");
        if (familiar.Bold != true || familiar.Highlight != WizardHighlight.Familiar) return VerificationFailure.At();
        // Exercise all partial-read boundaries inside a single decoded text frame.
        for (var split = 0; split <= plain.Length; split++)
        {
            var split_filter = new WizardTagFilter();
            var split_parser = new AnsiParser();
            var split_spans = split_parser.Parse(split_filter.Process(plain[..split]))
                .Concat(split_parser.Parse(split_filter.Process(plain[split..]))); // Same parser state, not a separate connection.
            if (!Project(spans).SequenceEqual(Project(split_spans)))
                return VerificationFailure.At();
        }
        var single_filter = new WizardTagFilter();
        var single_parser = new AnsiParser();
        if (!Project(spans).SequenceEqual(Project(plain.SelectMany(character => single_parser.Parse(single_filter.Process(character.ToString()))))))
            return VerificationFailure.At();
        // Highlight tags survive a colour reset and switch directly between kinds.
        if (!new AnsiParser().Parse("\u001CGSKone\u001CGSMtwo\u001B[0mstill\u001CGSfthree\u001CGSLfour")
                .Select(static span => span.Highlight)
                .SequenceEqual([WizardHighlight.Familiar, WizardHighlight.Monster, WizardHighlight.Monster,
                    WizardHighlight.Familiar, WizardHighlight.None]))
        { return VerificationFailure.At(); }

        // Reconnect/reset must not carry a half-complete color sequence or the last highlight
        // color into the next transport generation.
        var reset_parser = new AnsiParser();
        reset_parser.Parse("\u001CGSMunfinished\u001B[");
        reset_parser.Reset();
        var after_reset = reset_parser.Parse("normal").Single();
        if (after_reset.Text != "normal" || after_reset.Bold || after_reset.Foreground is not null || after_reset.Highlight != WizardHighlight.None)
            return VerificationFailure.At();
        var hand_one = "ABCDEFGHIJK";
        var hand_two = "\u001CGSj" + "ACIK".PadRight(20) + "\r\n";
        for (var split = 0; split <= hand_two.Length; split++)
        {
            var exit_indicators = new SessionIndicators(null);
            exit_indicators.FeedText(hand_two[..split]);
            exit_indicators.FeedText(hand_two[split..]);
            if (!exit_indicators.HasExitData || exit_indicators.Exits != (ExitDirection.North | ExitDirection.East | ExitDirection.Up | ExitDirection.Out))
                return VerificationFailure.At();

            foreach (var one_letter in hand_one)
            {
                var one_frame = "\u001CGSj" + $"{one_letter}".PadRight(20);
                foreach (var character in one_frame)
                    exit_indicators.FeedText(character.ToString());
                if (exit_indicators.Exits != (ExitDirection)(1 << (one_letter - 'A')))
                    return VerificationFailure.At();
            }
            exit_indicators.FeedText("\u001CGSj" + "".PadRight(20));
            if (!exit_indicators.HasExitData || exit_indicators.Exits != ExitDirection.None)
                return VerificationFailure.At();

            exit_indicators.Reset();
            if (exit_indicators.HasExitData || exit_indicators.Exits != ExitDirection.None)
                return VerificationFailure.At();
        }

        var first_exit = new SessionIndicators(null);
        first_exit.FeedText("\u001CGSjAI");
        if (first_exit.HasExitData)
            return VerificationFailure.At();
        first_exit.FeedText("\r\n");
        if (first_exit.Exits != (ExitDirection.North | ExitDirection.Up))
            return VerificationFailure.At();
        first_exit.FeedText("\u001CGSJ" + "B".PadRight(30));
        if (first_exit.Exits != (ExitDirection.North | ExitDirection.Up))
            return VerificationFailure.At();
        first_exit.FeedGmcp("Room.Info", "{\"exits\":{\"n\":42,\"down\":43,\"out\":44}}");
        if (first_exit.Exits != (ExitDirection.North | ExitDirection.Down | ExitDirection.Out))
            return VerificationFailure.At();
        // GMCP exits may also arrive as a list of direction names.
        first_exit.FeedGmcp("Room.Info", "{\"exits\":[\"ne\",\"w\",\"up\"]}");
        if (first_exit.Exits != (ExitDirection.Northeast | ExitDirection.West | ExitDirection.Up))
            return VerificationFailure.At();
        first_exit.FeedGmcp("Room.Info", "{\"exits\":{}}");
        if (!first_exit.HasExitData || first_exit.Exits != ExitDirection.None)
            return VerificationFailure.At();

        var log_path = Path.Combine(Environment.CurrentDirectory, "dist", $"wizard-style-log-check-{Guid.NewGuid():N}.txt");
        using (var logger = new SessionLogger())
        {
            logger.Start(log_path, "Style verification");
            var log_filter = new WizardTagFilter();
            foreach (var character in plain + hand_two)
                logger.WriteText(log_filter.Process(character.ToString()));
        }
        var log = File.ReadAllText(log_path);
        return // The log must never contain the wizard control bytes or colour escapes.
        (!log.Contains('\u001C') && !log.Contains('\u001B') && log.Contains("normal red a creature red again plain familiar.")) || VerificationFailure.At();
    }

    private static IEnumerable<(char Character, string? Foreground, bool Bold, WizardHighlight Highlight)> Project(IEnumerable<AnsiSpan> spans) =>
        spans.SelectMany(static span => span.Text.Select(character => (character, span.Foreground, span.Bold, span.Highlight)));
}
