/*
 * Checks WizardScriptEngine's script language on one reused engine whose text output is appended
 * to a string. It covers argument substitution and shifting, argument-count conditionals, counter
 * arithmetic, values carried across runs, error reporting in Status, regular-expression waits and
 * matches fed in fragments, and that bad or runaway patterns end only the current script with an
 * "Error:" status.
 */
namespace Legend.Native.Services;

internal static class ScriptCompatibilityChecks
{
    public static async Task<bool> Run()
    {
        string output = "";
        var engine = new WizardScriptEngine(_ => Task.CompletedTask, text => output += text);
        // The quoted argument stays one value, and %0 prints all arguments. Each pass prints %1
        // and shifts, so "blue herb" and then "stone" are printed, and if_1 fails once none
        // remain.
        await engine.RunAsync("echo %0\nloop:\nif_1 goto item\nexit\nitem:\necho item=%1\nshift\ngoto loop",
            "\"blue herb\" stone");
        if (output != "blue herb stone\nitem=blue herb\nitem=stone\n" || engine.Status != "Completed")
        {
            return VerificationFailure.At();
        }

        output = "";
        // With one argument, if_2 is false, if_1 is true and the absent %2 expands to nothing.
        await engine.RunAsync("if_2 echo wrong\nif_1 echo supplied\necho missing=[%2]\nexit", "one");
        if (output != "supplied\nmissing=[]\n")
        {
            return VerificationFailure.At();
        }

        output = "";
        // 11 times 3 is 33, and dividing by 2 gives 16, so division truncates to whole numbers.
        await engine.RunAsync("counter set 11\ncounter multiply 3\ncounter divide 2\necho %c\nsave \"a blue herb\"\nexit");
        if (output != "16\n")
        {
            return VerificationFailure.At();
        }

        output = "";
        // A new run sees the counter back at 0, while the saved text persists without its quotes.
        await engine.RunAsync("echo %c %s\nexit");
        if (output != "0 a blue herb\n")
        {
            return VerificationFailure.At();
        }

        // Script errors are ordinary script failures, not engine failures.
        await engine.RunAsync("counter divide 0\nexit");
        if (!engine.Status.Contains("cannot divide by zero"))
        {
            return VerificationFailure.At();
        }
        await engine.RunAsync("counter set not-a-number\nexit");
        if (!engine.Status.Contains("whole number"))
        {
            return VerificationFailure.At();
        }

        string[] modernScripts =
        [
            "waitforre /red (dragon|orc)/i\necho matched\nexit",
            "matchre yes /red (dragon|orc)/i\nmatchwait\nyes:\necho matched\nexit",
            "waitforre red (dragon|orc)\necho matched\nexit"
        ];
        // Each pattern must match text that arrives in two fragments; the bare form without
        // slashes matches the upper-case text too, so it also ignores case.
        foreach (string modernScript in modernScripts)
        {
            output = "";
            Task modern = engine.RunAsync(modernScript);
            engine.Feed("A RED DRA");
            engine.Feed("GON appears.\n");
            await modern.WaitAsync(TimeSpan.FromSeconds(2));
            if (output != "matched\n")
            {
                return VerificationFailure.At();
            }
        }

        output = "";
        // Slash-delimited without the i flag is case-sensitive, so "RED DRAGON" must not match and
        // only the lower-case line completes the run.
        Task caseSensitive = engine.RunAsync("waitforre /red dragon/\necho matched\nexit");
        engine.Feed("RED DRAGON\n");
        await Task.Delay(25);
        if (caseSensitive.IsCompleted || output != "")
        {
            return VerificationFailure.At();
        }
        engine.Feed("red dragon\n");
        await caseSensitive.WaitAsync(TimeSpan.FromSeconds(2));
        if (output != "matched\n")
        {
            return VerificationFailure.At();
        }

        // Invalid patterns and catastrophic patterns stop only this script.
        await engine.RunAsync("matchre yes /[/\nmatchwait\nyes:\nexit")
            .WaitAsync(TimeSpan.FromSeconds(2));
        if (!engine.Status.StartsWith("Error:"))
        {
            return VerificationFailure.At();
        }
        // Nested quantifiers against a long run of "a" ending in "!" cause heavy backtracking, and
        // the run must still end within three seconds with an error status.
        Task catastrophic = engine.RunAsync("waitforre /(a+)+$/\nexit");
        engine.Feed(new string('a', 20 * 1000) + "!");
        await catastrophic.WaitAsync(TimeSpan.FromSeconds(3));
        // && binds tighter than ||, so VerificationFailure.At() is called only when the check
        // fails.
        return engine.Status.StartsWith("Error:") && !engine.IsRunning || VerificationFailure.At();
    }
}
