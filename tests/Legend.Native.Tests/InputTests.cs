using System.IO;
using Legend.Native.Services;

namespace Legend.Native.Tests;

public sealed class InputTests
{
    [Fact]
    public void History_steps_back_and_forward_and_restores_the_draft()
    {
        var items = new List<string>();
        // The history writes straight into the given list, which is what the store persists.
        var history = new CommandHistory(items);
        history.Add("look");
        history.Add("north");
        history.Add("look");

        // Adding an existing command moves it to the newest end instead of keeping two copies.
        Assert.Equal(["north", "look"], items);
        // The first step back remembers "dra" as the draft that Next later returns.
        Assert.Equal("look", history.Previous("dra"));
        Assert.Equal("north", history.Previous("look"));
        // Stepping back past the oldest entry stays on it.
        Assert.Equal("north", history.Previous("north"));
        Assert.Equal("look", history.Next());
        Assert.Equal("dra", history.Next());
        // Next while not browsing returns the text passed in unchanged.
        Assert.Equal("typed", history.Next("typed"));
    }

    [Fact]
    public void History_keeps_the_newest_500_commands()
    {
        var items = new List<string>();
        var history = new CommandHistory(items);
        for (var i = 0; i < 501; i++) history.Add("c" + i);
        // After 501 adds only 500 remain; the oldest, "c0", is dropped.
        Assert.Equal(500, items.Count);
        Assert.Equal("c1", items[0]);
    }

    [Fact]
    public void Macro_template_expands_questions_lines_and_drafts()
    {
        // \? takes an answer, \r starts a new command, and \@ and \\ give a literal @ and
        // backslash.
        var macro = MacroTemplate.Parse(@"kill \?\rloot \@ \\ all");
        Assert.Equal(1, macro.PromptCount);
        Assert.Equal(["kill orc", @"loot @ \ all"], macro.Expand(["orc"]).Commands);

        var draft = MacroTemplate.Parse("say @ now").Expand([]);
        Assert.Empty(draft.Commands);
        // An unescaped @ marks the cursor: it is removed, "say " leaves the cursor at 4, and
        // nothing is sent.
        Assert.Equal(("say  now", 4), (draft.Draft, draft.Cursor));
        Assert.Empty(MacroTemplate.Parse(" ").Expand([]).Commands);
    }

    [Theory]
    [InlineData("a@b@")]
    [InlineData("say @\rlook")]
    [InlineData("bell\u0007")]
    public void Macro_template_rejects_bad_templates(string source) =>
        Assert.Throws<InvalidDataException>(() => MacroTemplate.Parse(source));

    [Fact]
    public void Macro_template_rejects_missing_or_multiline_answers()
    {
        var macro = MacroTemplate.Parse(@"say \?");
        // Too few answers is an argument error; an answer with a line break is invalid data.
        Assert.Throws<ArgumentException>(() => macro.Expand([]));
        Assert.Throws<InvalidDataException>(() => macro.Expand(["two\nlines"]));
    }

    [Fact]
    public async Task Script_runs_put_gosub_match_and_variables()
    {
        var sent = new List<string>();
        var echoes = new List<string>();
        WizardScriptEngine? engine = null;
        engine = new WizardScriptEngine(command =>
        {
            sent.Add(command);
            // The reply is fed during put, before the match line runs, yet the run still reaches
            // done.
            engine!.Feed("You killed the orc.\n");
            return Task.CompletedTask;
        }, echoes.Add);

        await engine.RunAsync("""
            setvariable target orc
            counter set 2
            gosub attack
            match done You killed
            matchwait 5
            echo failed
            exit
            attack:
            put kill %target %1 %c
            return
            done:
            echo victory %1
            """, "fast");

        // %target, %1 and %c expand to the variable, the first run argument and the counter.
        Assert.Equal(["kill orc fast 2"], sent);
        Assert.Equal(["victory fast\n"], echoes);
        Assert.Equal("Completed", engine.Status);
        Assert.False(engine.IsRunning);
    }

    [Fact]
    public async Task Script_errors_end_the_run_with_a_message()
    {
        var echoes = new List<string>();
        var engine = new WizardScriptEngine(_ => Task.CompletedTask, echoes.Add);
        await engine.RunAsync("frobnicate");
        // Errors upper-case the command, end the run, and report both in Status and as an echoed
        // line.
        Assert.Equal("Error: Unknown Wizard command on line 1: FROBNICATE", engine.Status);
        Assert.Equal(["[Script error] Unknown Wizard command on line 1: FROBNICATE\n"], echoes);

        await engine.RunAsync("goto nowhere");
        Assert.Equal("Error: Label not found: nowhere", engine.Status);
        // matchwait takes fractional seconds; on timeout the script continues with the next line.
        await engine.RunAsync("match a b\nmatchwait 0.05\necho timed out");
        Assert.Equal("timed out\n", echoes[^1]);
    }

    [Fact]
    public async Task Script_stop_cancels_a_waiting_run()
    {
        var engine = new WizardScriptEngine(_ => Task.CompletedTask, _ => { });
        // The run is not awaited, so Stop arrives while waitfor is pending.
        var run = engine.RunAsync("waitfor never");
        engine.Stop();
        await run;
        Assert.Equal("Stopped", engine.Status);
    }

    [Fact]
    public void Inspector_finds_hidden_characters_and_where_they_stand()
    {
        var inspection = InputCharacterInspector.Inspect("test\u200Bvalue\u00A0");
        Assert.Equal(2, inspection.Count);
        // Position is 1-based and Start 0-based: the space after "test" is at index 4, position 5.
        Assert.Equal(new InputCharacterIssue(5, "zero-width space (U+200B)", 4, 1), inspection.Issues[0]);
        Assert.Equal((11, 10), (inspection.Issues[1].Position, inspection.Issues[1].Start));

        // Ordinary emoji and accented letters are not reported; the shared Empty instance is
        // returned.
        Assert.Same(InputCharacterInspection.Empty, InputCharacterInspector.Inspect("say 😀 héllo"));
        var broken = InputCharacterInspector.Inspect("😀\ud800x\u202E");
        // Position counts an emoji as one character: the lone surrogate at index 2 is position 2,
        // and U+202E at index 4 is position 4.
        Assert.Equal([(2, 2, 1), (4, 4, 1)], broken.Issues.Select(issue => (issue.Position, issue.Start, issue.Length)));
    }
}
