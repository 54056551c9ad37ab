/*
 * Interprets a line-based text script against a live text stream: RunAsync first records label
 * lines, then loads numbered argument variables, then walks a program counter through the lines
 * and dispatches on each line's first word. Commands send text through the send delegate, print
 * through echo, or wait on text that callers push in through Feed. Feed strips ANSI codes and
 * either completes the single pending NextInput wait or queues the text. A one-slot semaphore runs
 * one script at a time. _gate guards the input, pause and cancellation state shared with callers
 * on other threads, and Pause/Resume gate the loop before each line.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Legend.Native.Services;

/// <summary>Runs classic Wizard-style text automation one line at a time.</summary>
public sealed class WizardScriptEngine
{
    /// <summary>
    /// Guards _pendingInput, _input, _inputAnsi, _resume and the cancellation swap, which Feed,
    /// Pause, Resume and Stop touch from outside the running loop.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// A new run calls Stop on the old one and then waits here until the old run's finally block
    /// releases it.
    /// </summary>
    private readonly SemaphoreSlim _execution = new(1, 1);
    private readonly Func<string, Task> _send;
    private readonly Action<string> _echo;
    /// <summary>
    /// Visible text that arrived while no wait was active; Feed keeps only the newest 512 chunks.
    /// </summary>
    private readonly Queue<string> _pendingInput = new();
    /// <summary>
    /// A caller-supplied dictionary keeps its own comparer; only the default is case-insensitive.
    /// Numeric keys hold script arguments and are rebuilt on every run.
    /// </summary>
    private readonly Dictionary<string, string> _variables;
    private AnsiParser _inputAnsi = new();
    /// <summary>
    /// Non-null only while NextInput is awaiting, so Feed hands the next chunk straight to it
    /// instead of queuing it.
    /// </summary>
    private TaskCompletionSource<string>? _input;
    private CancellationTokenSource? _runCancellation;
    /// <summary>
    /// Non-null means paused; the loop awaits its task before each line.
    /// </summary>
    private TaskCompletionSource? _resume;
    /// <summary>
    /// MATCH/MATCHRE entries in the order added; cleared when MATCHWAIT returns or times out, and
    /// at the start and end of a run.
    /// </summary>
    private List<(string Label, string Text, Regex? Pattern)> _matches = [];
    private int _counter;
    private string _saved = "";

    public WizardScriptEngine(Func<string, Task> send, Action<string> echo, Dictionary<string, string>? variables = null)
    {
        _send = send;
        _echo = echo;
        _variables = variables ?? new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Removes every numeric key, then sets "0" to all arguments joined by spaces and fills "1" to
    /// "9" at least, with blanks where an argument is missing. For example, ["a","b"] gives 0="a
    /// b", 1="a", 2="b" and 3–9="". Twelve arguments fill 1–12.
    /// </summary>
    private void SetArguments(IReadOnlyList<string> arguments)
    {
        foreach (var key in _variables.Keys.Where(key => int.TryParse(key, out _)).ToArray()) _variables.Remove(key);
        _variables["0"] = string.Join(" ", arguments);
        for (var index = 0; index < Math.Max(9, arguments.Count); index++)
            _variables[(index + 1).ToString(CultureInfo.InvariantCulture)] = index < arguments.Count ? arguments[index] : "";
    }

    /// <summary>
    /// Strips leading IF_n prefixes one at a time, keeping the rest only while argument n is
    /// non-empty. A failed check yields "", which stops the next pass and skips the line. For
    /// example, "IF_1 IF_2 SEND x" with only 1 set becomes "". Thirty-two satisfied prefixes in a
    /// row throw.
    /// </summary>
    private string ApplyArgumentCondition(string command)
    {
        for (var pass = 0; pass < 32; pass++)
        {
            var match = Regex.Match(command, @"^IF_([1-9])\s+(.+)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (!match.Success) return command;
            command = _variables.TryGetValue(match.Groups[1].Value, out var value) && value.Length > 0 ? match.Groups[2].Value : "";
        }
        throw new InvalidOperationException("Too many nested IF_ argument checks on one line.");
    }

    /// <summary>
    /// Plain text becomes a case-insensitive pattern. "/pat/" is case-sensitive and "/pat/i" is
    /// not, with the text between the first and last slash used as the pattern. "/x" throws because
    /// its last slash is also its first. The 250 ms timeout makes a slow match throw, and RunAsync
    /// reports that as a script error.
    /// </summary>
    private static Regex ScriptExpression(string source)
    {
        var pattern = source;
        var options = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
        if (source.StartsWith('/'))
        {
            var last = source.LastIndexOf('/');
            if (last <= 0) throw new InvalidOperationException("A script pattern starting with / also needs a closing /.");
            var flags = source[(last + 1)..];
            if (flags.Length > 0 && !flags.Equals("i", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Only the i option is supported after a script pattern.");
            pattern = source[1..last];
            options = RegexOptions.CultureInvariant | (flags.Length > 0 ? RegexOptions.IgnoreCase : 0);
        }
        return new Regex(pattern, options, TimeSpan.FromMilliseconds(250));
    }

    public bool IsPaused { get { lock (_gate) return _resume != null; } }

    /// <summary>
    /// Takes effect at the next line boundary. A command already awaiting a delay or input keeps
    /// waiting.
    /// </summary>
    public void Pause()
    {
        lock (_gate)
        {
            if (!IsRunning || _resume != null) return;
            _resume = new(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        ReportStatus("Paused");
    }

    /// <summary>
    /// Swaps the source out under the lock and completes it outside the lock. Because it was
    /// created with asynchronous continuations, the loop does not resume on the caller's thread.
    /// </summary>
    public void Resume()
    {
        TaskCompletionSource? resume;
        lock (_gate) { resume = _resume; _resume = null; }
        if (resume == null) return;
        ReportStatus(IsRunning ? "Running" : "Stopped");
        resume.TrySetResult();
    }

    /// <summary>
    /// Called at the start and end of each run so a leftover pause cannot block a later run.
    /// </summary>
    private void ResetPause()
    {
        TaskCompletionSource? resume;
        lock (_gate) { resume = _resume; _resume = null; }
        resume?.TrySetResult();
    }

    /// <summary>
    /// Awaiting with the token lets Stop end a paused run.
    /// </summary>
    private Task WaitUntilResumed(CancellationToken token)
    {
        lock (_gate)
            return _resume == null ? Task.CompletedTask : _resume.Task.WaitAsync(token);
    }

    public event Action<string>? StatusChanged;
    public string Status { get; private set; } = "Ready";
    /// <summary>
    /// Handlers run synchronously on whichever thread reports the status.
    /// </summary>
    private void ReportStatus(string status) { Status = status; StatusChanged?.Invoke(status); }

    public bool IsRunning => _runCancellation != null;

    public async Task RunAsync(string source, string arguments = "")
    {
        // Cancels any earlier run; that run's finally block releases the semaphore awaited below.
        Stop();
        var cancellation = new CancellationTokenSource();
        // Set before queuing on the semaphore, so Stop issued while waiting cancels this run, and
        // the token check below then ends it as "Stopped".
        _runCancellation = cancellation;
        var token = cancellation.Token;
        await _execution.WaitAsync();
        var outcome = "Stopped";
        try
        {
            token.ThrowIfCancellationRequested();
            lock (_gate) { _pendingInput.Clear(); _inputAnsi = new(); }
            _matches.Clear();
            _counter = 0;
            ResetPause();
            // Labels are collected first so GOTO can jump forward. A repeated label keeps its last
            // position, and the jump lands on the label line itself, which the loop then skips.
            var lines = source.Replace("\r", "").Split('\n');
            var labels = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (var index = 0; index < lines.Length; index++)
            {
                var text = lines[index].Trim();
                if (IsLabel(text)) labels[text[..^1].Trim()] = index;
            }
            foreach (var key in _variables.Keys.Where(key => int.TryParse(key, out _)).ToList()) _variables.Remove(key);
            var args = SplitArguments(arguments);
            SetArguments(args);
            var calls = new Stack<int>();
            ReportStatus("Running");
            for (var pc = 0; pc < lines.Length; pc++)
            {
                // Yields every 128 lines so a tight GOTO loop gives other work a chance to run.
                if (pc % 128 == 0) await Task.Yield();
                await WaitUntilResumed(token);
                token.ThrowIfCancellationRequested();
                var raw = lines[pc].Trim();
                if (raw.Length == 0 || raw.StartsWith('#') || IsLabel(raw)) continue;
                raw = ApplyArgumentCondition(raw);
                if (raw.Length == 0) continue;
                var space = raw.IndexOfAny([' ', '\t']);
                var command = (space < 0 ? raw : raw[..space]).ToUpperInvariant();
                var rest = space < 0 ? "" : raw[(space + 1)..].Trim();
                // The rest of the line is expanded before dispatch, so labels, patterns and
                // variable names can contain %-references too.
                var arg = Expand(rest);
                switch (command)
                {
                    // Clearing queued text first means later waits only see output that arrives
                    // after this send.
                    case "PUT"or"SEND": ClearInput(); await _send(arg); break;
                    case "MOVE": ClearInput(); await _send(arg); await NextInput(token); break;
                    case "ECHO": _echo(arg + "\n"); break;
                    // Unparsable text waits 1 second; negative values are clamped to 0.
                    case "PAUSE"or"DELAY": await Task.Delay(TimeSpan.FromSeconds(ParseSeconds(arg)), token); break;
                    case "WAIT": await NextInput(token); break;
                    // Subtracting one cancels the loop's increment, so execution continues at the
                    // label line, which is skipped as a label.
                    case "GOTO": pc = Jump(labels, arg) - 1; break;
                    // The pushed index is the GOSUB line, so RETURN continues on the line after
                    // it.
                    case "GOSUB": calls.Push(pc); pc = Jump(labels, arg) - 1; break;
                    case "RETURN": if (calls.Count == 0) throw new InvalidOperationException("RETURN has no matching GOSUB."); pc = calls.Pop(); break;
                    case "IF":
                        if (TryConditionalGoto(arg, out var target)) pc = Jump(labels, target) - 1;
                        break;
                    case "MATCH": AddMatch(arg, false); break;
                    case "MATCHRE": AddMatch(arg, true); break;
                    case "MATCHWAIT":
                        var matched = await WaitForMatch(token, arg);
                        if (matched != null) pc = Jump(labels, matched) - 1;
                        break;
                    case "WAITFOR": await WaitFor(arg, false, token); break;
                    case "WAITFORRE": await WaitFor(arg, true, token); break;
                    // Drops the first argument and rebuilds %0–%9, so %1 takes the old %2 and %0
                    // joins the remaining arguments.
                    case "SHIFT": if (args.Count > 0) args.RemoveAt(0); SetArguments(args); break;
                    case "SAVE": _saved = arg.Trim('\"'); break;
                    case "SETVARIABLE": SetVariable(arg); break;
                    case "DELETEVARIABLE": _variables.Remove(arg.TrimStart('%')); break;
                    case "COUNTER": SetCounter(arg); break;
                    // The return still runs the finally block, which reports "Completed".
                    case "EXIT": outcome = "Completed"; return;
                    default: throw new InvalidOperationException($"Unknown Wizard command on line {pc + 1}: {command}");
                }
            }
            outcome = "Completed";
        }
        catch (OperationCanceledException) { outcome = "Stopped"; }
        catch (Exception ex) { outcome = "Error: " + ex.Message; _echo("[Script error] " + ex.Message + "\n"); }
        finally
        {
            // Cancels a pending input wait. _runCancellation is cleared only if it is still this
            // run's, because a newer RunAsync may already have replaced it.
            lock (_gate) { _input?.TrySetCanceled(); _input = null; if (ReferenceEquals(_runCancellation, cancellation)) _runCancellation = null; }
            cancellation.Dispose();
            _matches.Clear();
            ResetPause();
            // Releases the semaphore even if a StatusChanged handler throws.
            try { ReportStatus(outcome); }
            finally { _execution.Release(); }
        }
    }

    public void Stop() { lock (_gate) _runCancellation?.Cancel(); }

    /// <summary>
    /// Text is ignored when no run is active, and chunks with no visible characters after ANSI
    /// parsing are dropped.
    /// </summary>
    public void Feed(string text)
    {
        lock (_gate)
        {
            if (_runCancellation == null) return;
            var visible = string.Concat(_inputAnsi.Parse(text).Select(span => span.Text));
            if (visible.Length == 0) return;
            if (_input != null)
            {
                var source = _input;
                _input = null;
                source.TrySetResult(visible);
                return;
            }
            _pendingInput.Enqueue(visible);
            while (_pendingInput.Count > 512) _pendingInput.Dequeue();
        }
    }

    private void ClearInput() { lock (_gate) _pendingInput.Clear(); }

    /// <summary>
    /// "start:" is a label; "a b:" and ":" are not.
    /// </summary>
    private static bool IsLabel(string text) => text.Length > 1 && text.EndsWith(':') && !text.Any(char.IsWhiteSpace);

    /// <summary>
    /// Queued text is returned first; otherwise a source is published for Feed to complete. The
    /// finally block unpublishes it only if it is still current, so Feed never completes an
    /// abandoned wait.
    /// </summary>
    private async Task<string> NextInput(CancellationToken token)
    {
        TaskCompletionSource<string> source;
        lock (_gate)
        {
            token.ThrowIfCancellationRequested();
            if (_pendingInput.Count > 0) return _pendingInput.Dequeue();
            source = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            _input = source;
        }
        using var registration = token.Register(() => source.TrySetCanceled(token));
        try { return await source.Task; }
        finally { lock (_gate) if (ReferenceEquals(_input, source)) _input = null; }
    }

    /// <summary>
    /// Joins chunks until the pattern appears, so a match that spans chunks is still found. Plain
    /// text is a case-insensitive substring test, and only the newest 65536 characters are kept.
    /// </summary>
    private async Task WaitFor(string pattern, bool regex, CancellationToken token)
    {
        var expression = regex ? ScriptExpression(pattern) : null;
        var buffer = "";
        do
        {
            buffer += await NextInput(token);
            if (buffer.Length > 65536) buffer = buffer[^65536..];
        } while (!(expression?.IsMatch(buffer) ?? buffer.Contains(pattern, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// A positive, finite number of seconds adds a timeout; other text waits until input matches or
    /// the run stops. Entries are tested in list order, so the first one added wins. A timeout
    /// returns null and the script falls through to the next line, while Stop rethrows because the
    /// outer token is cancelled.
    /// </summary>
    private async Task<string?> WaitForMatch(CancellationToken token, string timeoutText)
    {
        if (_matches.Count == 0) throw new InvalidOperationException("MATCHWAIT requires at least one MATCH.");
        using var timeout = double.TryParse(timeoutText, NumberStyles.Float, CultureInfo.InvariantCulture, out var configured)
            && double.IsFinite(configured) && configured > 0
            ? CancellationTokenSource.CreateLinkedTokenSource(token) : null;
        if (timeout != null) timeout.CancelAfter(TimeSpan.FromSeconds(configured));
        var active = timeout?.Token ?? token;
        try
        {
            var buffer = "";
            for (; ; )
            {
                buffer += await NextInput(active);
                if (buffer.Length > 65536) buffer = buffer[^65536..];
                foreach (var (label, text, pattern) in _matches)
                    if (pattern?.IsMatch(buffer) == true || (pattern == null && buffer.Contains(text, StringComparison.OrdinalIgnoreCase)))
                    { _matches.Clear(); return label; }
            }
        }
        catch (OperationCanceledException) when (timeout != null && !token.IsCancellationRequested)
        { _matches.Clear(); return null; }
    }

    /// <summary>
    /// The first word is the label and the remainder is the text, so "go You see" gives label "go"
    /// and text "You see".
    /// </summary>
    private void AddMatch(string value, bool regex)
    {
        var space = value.IndexOfAny([' ', '\t']);
        if (space < 1) throw new InvalidOperationException("MATCH requires a label and text.");
        var text = value[(space + 1)..].TrimStart();
        _matches.Add((value[..space], text, regex ? ScriptExpression(text) : null));
    }

    private static int Jump(Dictionary<string, int> labels, string label) =>
        labels.TryGetValue(label.Trim(), out var index) ? index : throw new InvalidOperationException("Label not found: " + label);

    /// <summary>
    /// %s and %c are reserved in any case, other names come from the variables, and unknown
    /// references stay as written. For example, "%1 to %foo" with 1="north" and no foo gives "north
    /// to %foo". Replaced values are not rescanned.
    /// </summary>
    private string Expand(string value) => Regex.Replace(value, @"%([A-Za-z0-9_]+)", match =>
        match.Groups[1].Value.ToLowerInvariant() switch
        {
            "s" => _saved,
            "c" => _counter.ToString(CultureInfo.InvariantCulture),
            _ => _variables.TryGetValue(match.Groups[1].Value, out var found) ? found : match.Value
        });

    /// <summary>
    /// Splits at the first space only, so "%hp 10 20" sets hp to "10 20". Because expansion runs
    /// first, a %name that already exists arrives here as its value.
    /// </summary>
    private void SetVariable(string value)
    {
        var split = value.IndexOf(' ');
        var name = (split < 0 ? value : value[..split]).TrimStart('%');
        _variables[name] = split < 0 ? "" : value[(split + 1)..];
    }

    /// <summary>
    /// The amount defaults to 1, so "add" alone adds one. Checked arithmetic turns overflow into a
    /// script error. Division truncates toward zero, so 7 divided by 2 gives 3.
    /// </summary>
    private void SetCounter(string value)
    {
        var parts = value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        var action = parts.FirstOrDefault()?.ToLowerInvariant();
        int amount = 1;
        if (parts.Length > 1 && !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out amount))
            throw new InvalidOperationException("COUNTER needs a whole number.");
        _counter = action switch
        {
            "set" => amount,
            "add" => checked(_counter + amount),
            "subtract" => checked(_counter - amount),
            "multiply" => checked(_counter * amount),
            "divide" when amount != 0 => _counter / amount,
            "divide" => throw new InvalidOperationException("COUNTER cannot divide by zero."),
            _ => throw new InvalidOperationException("COUNTER supports SET, ADD, SUBTRACT, MULTIPLY, or DIVIDE.")
        };
    }

    /// <summary>
    /// Operands are compared as decimals when both parse, and otherwise as case-insensitive ordinal
    /// strings. So "10 &gt; 9" is true numerically, although "10" sorts before "9" as text.
    /// Surrounding quotes are trimmed, and bad syntax throws instead of returning false.
    /// </summary>
    private static bool TryConditionalGoto(string value, out string target)
    {
        var match = Regex.Match(value, @"^(.+?)\s*(==|!=|<>|>=|<=|=|>|<)\s*(.+?)\s+THEN\s+GOTO\s+(\S+)$",
            RegexOptions.IgnoreCase);
        if (!match.Success)
        {
            target = "";
            throw new InvalidOperationException("IF syntax is: IF value = value THEN GOTO label");
        }
        var left = match.Groups[1].Value.Trim().Trim('"');
        var right = match.Groups[3].Value.Trim().Trim('"');
        var comparison = decimal.TryParse(left, NumberStyles.Float, CultureInfo.InvariantCulture, out var leftNumber)
            && decimal.TryParse(right, NumberStyles.Float, CultureInfo.InvariantCulture, out var rightNumber)
            ? leftNumber.CompareTo(rightNumber)
            : string.Compare(left, right, StringComparison.OrdinalIgnoreCase);
        bool matches = match.Groups[2].Value switch
        {
            "==" or "=" => comparison == 0,
            "!=" or "<>" => comparison != 0,
            ">" => comparison > 0,
            "<" => comparison < 0,
            ">=" => comparison >= 0,
            "<=" => comparison <= 0,
            _ => false
        };
        target = match.Groups[4].Value;
        return matches;
    }

    private static double ParseSeconds(string value) =>
        double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds)
            ? Math.Max(0, seconds) : 1;

    /// <summary>
    /// Quoted runs keep their spaces and lose the quotes: go "north gate" 3 becomes [go, north
    /// gate, 3].
    /// </summary>
    private static List<string> SplitArguments(string value) =>
        Regex.Matches(value, @"[^\s\""]+|\""([^\""]*)\""").Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Value).ToList();
}
