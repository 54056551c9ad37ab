/*
 * Checks that a GOOD acknowledgment line is swallowed exactly once after RequestWizardUpdates, for
 * every line ending, every chunking and with tag handling off or on. Ordinary lines, lowercase and
 * partial variants must pass through unchanged. A second GOOD must stay visible, and Reset must
 * drop the pending request along with any partial text it held back.
 */
namespace Legend.Native.Services;

internal static class WizardAcknowledgmentChecks
{
    // A GOOD line must not suppress Legend's later request field.
    public static bool Run()
    {
        foreach (var enabled in new[] { false, true })
        {
            // A bare CR must also end the acknowledgment line.
            var endings = new[] { "\r\n", "\n", "\r" };
            foreach (var ending in endings)
            {
                var wire = $"WARGALE\r\nLOGIN account\r\nGOOD{ending}Character name: ";
                var expected = "WARGALE\r\nLOGIN account\r\nCharacter name: ";
                // Every split point, including inside GOOD or between CR and LF, must give the
                // same output.
                for (var split = 0; split <= wire.Length; split++)
                {
                    var filter = new WizardTagFilter(enabled, false);
                    filter.RequestWizardUpdates();
                    var value = filter.Process(wire[..split]) + filter.Process(wire[split..]);
                    if (value != expected) return false;
                }

                var singleCharacterFilter = new WizardTagFilter(enabled, false);
                singleCharacterFilter.RequestWizardUpdates();
                var singleCharacterValue = string.Concat(wire.Select(character => singleCharacterFilter.Process(character.ToString())));
                if (singleCharacterValue != expected) return false;
            }

            // These lines must pass unchanged even with a request pending; "GOOD\r\n" is skipped
            // there because a pending request would swallow it.
            foreach (var ordinary in new[] { "GOOD\r\n", "GOODNESS\r\n", "GO\r\n", "good\n", "They say GOOD.\r\n", "Prompt>GOOD\r\n", "\r\n\r\n" })
            {
                if (new WizardTagFilter(enabled, false).Process(ordinary) != ordinary) return false;
                if (ordinary == "GOOD\r\n") continue;
                var filter = new WizardTagFilter(enabled, false);
                filter.RequestWizardUpdates();
                var singleCharacterValue = string.Concat(ordinary.Select(character => filter.Process(character.ToString())));
                if (singleCharacterValue != ordinary) return false;
            }

            var duplicate = new WizardTagFilter(enabled, false);
            duplicate.RequestWizardUpdates();
            // The request is one-shot: only the first GOOD is removed.
            if (duplicate.Process("GOOD\r\nGOOD\r\n") != "GOOD\r\n") return false;

            // After Reset, with no new request, GOOD passes through.
            duplicate.Reset();
            if (duplicate.Process("GOOD\r\n") != "GOOD\r\n") return false;

            duplicate.RequestWizardUpdates();
            if (duplicate.Process("GOOD\r\n") != "") return false;

            // "GO" is held back while a request is pending; Reset must discard both the held text
            // and the request, so "OD\r\n" passes as is.
            var chunked = new WizardTagFilter(enabled, false);
            chunked.RequestWizardUpdates();
            if (chunked.Process("GO") != "") return false;
            chunked.Reset();
            if (chunked.Process("OD\r\n") != "OD\r\n") return false;
        }

        return true;
    }
}
