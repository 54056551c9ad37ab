/*
 * Runs a chain of self-checks over command input and output features and reports whether they all
 * held, returning false at the first mismatch without running later checks. The other check
 * classes run first, then command history, highlight matching, script invocation and lookup, and
 * finally a live SessionWindow. One HighlightRule instance is shared and mutated across the
 * matcher and window checks, so its flags are reset before it goes into the store.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using Legend.Native.Models;

namespace Legend.Native.Services;

internal static class InputFeatureChecks
{
    /// <summary>
    /// Awaited only because the sound checks are asynchronous; each other check runs synchronously
    /// in order.
    /// </summary>
    public static async Task<bool> Run()
    {
        if (!FontFallbackChecks.Run())
            return false;

        if (!LoggingFailureChecks.Run())
            return false;

        if (!InputCharacterChecks.Run())
            return false;

        if (!TimerCommandChecks())
            return false;

        if (!HighlightColorChecks.Run())
            return false;

        if (!HighlightSelectionChecks.Run())
            return false;

        if (!WordSelectionChecks.Run())
            return false;

        if (!await HighlightSoundChecks.Run())
            return false;

        // Previous from "say unfinished" must give "look", then "north", and two Next calls must
        // come back to the text held before browsing.
        var history = new CommandHistory(new List<string> { "north", "look" });
        if (history.Previous("say unfinished") != "look" ||
            history.Previous("look") != "north" ||
            history.Next("north") != "look" ||
            history.Next("look") != "say unfinished")
            return false;

        // Text passed when stepping past the newest entry replaces the saved draft, so going back
        // to "look" and forward again yields "say edited".
        if (history.Next("say edited") != "say edited" ||
            history.Previous("say edited") != "look" ||
            history.Next("look") != "say edited")
            return false;

        // After Reset, browsing starts again from the newest entry and the draft is whatever was
        // passed in, here empty.
        history.Reset();
        if (history.Previous("") != "look" || history.Next("") != "")
            return false;

        var emptyHistory = new CommandHistory(new List<string>());
        if (emptyHistory.Previous("draft") != "draft" ||
            emptyHistory.Next("draft") != "draft")
            return false;

        HighlightRule phrase = new() { Text = "red dragon" };
        var rules = new HighlightRule[] { phrase };
        // The result is read as one slot per character: "red dragon" has 10 characters and appears
        // twice, so 20 slots must hold the rule, while the leading "A" and the final "." stay
        // null.
        HighlightRule?[] matched = HighlightMatcher.Match(
            "A red dragon and red dragon.", rules);
        if (matched.Count(item => ReferenceEquals(item, phrase)) != 20 ||
            matched[0] is not null || matched[^1] is not null)
            return false;

        // With whole-line mode every slot must hold the rule, and upper-case text still matches
        // because CaseSensitive is false here.
        phrase.HighlightWholeLine = true;
        if (HighlightMatcher.Match("A RED DRAGON arrives.", rules)
                .Any(item => !ReferenceEquals(item, phrase)))
            return false;

        phrase.CaseSensitive = true;
        if (HighlightMatcher.Match("RED DRAGON", rules).Any(item => item is not null))
            return false;

        if (!ScriptLibrary.TryInvocation(".heal friend", ".", out string name,
                out string arguments) ||
            name != "heal" || arguments != "friend")
            return false;

        if (!ScriptLibrary.TryInvocation("!heal friend", "!", out name, out arguments) ||
            name != "heal" || arguments != "friend" ||
            ScriptLibrary.TryInvocation("look", ".", out _, out _))
            return false;

        // A unique temporary name avoids clashes, and the finally block deletes the file even when
        // a check returns early.
        string scriptPath = Path.Combine(Path.GetTempPath(),
            $"legend-check-{Guid.NewGuid():N}.cmd");
        try
        {
            File.WriteAllText(scriptPath, "echo hello");
            var scriptStore = new AppStore();
            scriptStore.RememberScriptFile(scriptPath);
            if (ScriptLibrary.Resolve(scriptStore,
                    Path.GetFileNameWithoutExtension(scriptPath)) != scriptPath)
                return false;
        }
        finally
        {
            if (File.Exists(scriptPath))
                File.Delete(scriptPath);
        }

        var store = new AppStore();
        // Both flags changed above are restored so the window test starts from a plain,
        // case-insensitive match.
        phrase.CaseSensitive = false;
        phrase.HighlightWholeLine = false;
        store.Highlights.Add(phrase);
        var window = new SessionWindow(new ConnectionProfile(), store);
        try
        {
            // Append is private, so it is reached by reflection; the two chunks split the phrase
            // around an ANSI color sequence, and the runs given a background must still join to
            // "red dragon".
            MethodInfo append = typeof(SessionWindow).GetMethod(
                "Append", BindingFlags.NonPublic | BindingFlags.Instance)!;
            append.Invoke(window, new object[] { "A red ", false });
            append.Invoke(window, new object[] { "\u001B[31mdragon arrives.", false });
            var output = (RichTextBox)window.FindName("Output");
            string highlighted = string.Concat(
                ((Paragraph)output.Document.Blocks.LastBlock).Inlines
                    .OfType<Run>().ToList()
                    .Where(run => run.Background is not null)
                    .Select(run => run.Text));
            if (highlighted != "red dragon")
                return false;

            // The store holds this same instance, so switching it to whole-line mode affects the
            // next appended line, whose runs must all carry a background.
            phrase.HighlightWholeLine = true;
            append.Invoke(window, new object[] { "\nA red ", false });
            append.Invoke(window, new object[] { "dragon arrives.", false });
            var paragraph = (Paragraph)output.Document.Blocks.LastBlock;
            if (paragraph.Inlines.OfType<Run>().ToList().Any(
                    run => run.Background is null))
                return false;

            // A hidden cursor must appear as a fully transparent caret brush after ApplyOptions.
            store.Settings.CursorStyle = "hidden";
            window.ApplyOptions();
            var commandBox = (TextBox)window.FindName("CommandBox");
            if (((SolidColorBrush)commandBox.CaretBrush).Color.A != 0)
                return false;

            var toggleRestMode = typeof(SessionWindow).GetMethod(
                "ToggleRestMode", BindingFlags.NonPublic | BindingFlags.Instance)!;
            toggleRestMode.Invoke(window, null);
            var indicator = (Border)window.FindName("RestModeIndicator");
            var indicatorText = (TextBlock)window.FindName("RestModeText");
            if (indicator.Visibility != System.Windows.Visibility.Visible ||
                !indicatorText.Text.Contains("LOOK every 2 mins"))
                return false;
            toggleRestMode.Invoke(window, null);
            if (indicator.Visibility != System.Windows.Visibility.Collapsed)
                return false;
            return true;
        }
        finally
        {
            // Closing in finally releases the window on every path, including early false returns.
            window.Close();
        }
    }

    private static bool TimerCommandChecks()
    {
        // Only the exact /timer word counts, so plain text and a longer word such as /timerish are
        // not timer commands.
        if (TimerCommand.Parse("look").Kind != TimerCommandKind.NotATimerCommand ||
            TimerCommand.Parse("say \"unfinished").Kind != TimerCommandKind.NotATimerCommand ||
            TimerCommand.Parse("/timerish 5").Kind != TimerCommandKind.NotATimerCommand)
            return false;

        if (TimerCommand.Parse("/timer").Kind != TimerCommandKind.Help ||
            TimerCommand.Parse("/TiMeR stop").Kind != TimerCommandKind.Stop)
            return false;

        // With only seconds given, the defaults are an empty name, blue and no loop.
        TimerCommandResult simple = TimerCommand.Parse("/timer 2");
        if (simple.Kind != TimerCommandKind.Start ||
            simple.Request is null ||
            simple.Request.Seconds != 2 ||
            simple.Request.Name != "" ||
            simple.Request.Color != Colors.Blue ||
            simple.Request.Loop)
            return false;

        TimerCommandResult fancy =
            TimerCommand.Parse("/TIMER 2.5 \"Tea time\" Coral loop");
        if (fancy.Kind != TimerCommandKind.Start ||
            fancy.Request is null ||
            fancy.Request.Name != "Tea time" ||
            fancy.Request.Color != Colors.Coral ||
            !fancy.Request.Loop)
            return false;

        // Zero seconds, unquoted extra words and an unclosed quoted name must each be errors.
        return TimerCommand.Parse("/timer 0").Kind == TimerCommandKind.Error &&
               TimerCommand.Parse("/timer 5 name nope").Kind == TimerCommandKind.Error &&
               TimerCommand.Parse("/timer 5 \"bad").Kind == TimerCommandKind.Error;
    }
}
