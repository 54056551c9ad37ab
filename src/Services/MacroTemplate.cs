/*
 * Parses macro source into an ordered list of parts: literal text, question slots, one optional
 * cursor marker and command breaks. Parse rejects oversized or malformed input. Expand takes the
 * answers in question order and fills them in. It yields either a list of commands to send, or,
 * when a cursor marker is present, a single draft line with a cursor offset. Expand does not
 * change the parts, so one parsed template can be expanded many times.
 */
using System.IO;

namespace Legend.Native.Services;

// Converts the ?-question syntax into command text.
public sealed record MacroResult(IReadOnlyList<string> Commands, string Draft, int Cursor);

public sealed class MacroTemplate
{
    /// <summary>
    /// Kinds are 't' for literal text, '?' for an answer slot, '@' for the cursor position and 'r'
    /// for the end of a command.
    /// </summary>
    private readonly List<Part> _parts = [];
    public int PromptCount { get; private set; }
    public bool IsDraft { get; private set; }

    public static MacroTemplate Parse(string source)
    {
        if (source.Length > 8192) throw new InvalidDataException("A macro can contain at most 8,192 characters.");
        var result = new MacroTemplate();
        var text = new System.Text.StringBuilder();
        // Closes the pending literal run before any non-text part is added, so parts keep source
        // order and neighbouring literal characters merge into one part.
        void Flush() { if (text.Length > 0) { result._parts.Add(new('t', text.ToString())); text.Clear(); } }

        for (var i = 0; i < source.Length; i++)
        {
            var character = source[i];
            // A backslash at the end, or before any character other than @, \, ? or r, falls
            // through and is kept as a literal backslash.
            if (character == '\\' && i + 1 < source.Length)
            {
                var escaped = source[i + 1];
                if (escaped is '@' or '\\') { text.Append(escaped); i++; continue; }
                if (escaped == '?')
                {
                    Flush(); result._parts.Add(new('?')); result.PromptCount++; i++; continue;
                }
                if (escaped == 'r') { Flush(); result._parts.Add(new('r')); i++; continue; }
            }
            if (character == '@')
            {
                if (result.IsDraft) throw new InvalidDataException(@"Use only one cursor marker (@). For a literal @, write \@.");
                Flush(); result._parts.Add(new('@')); result.IsDraft = true;
            }
            else if (character is '\n' or '\r')
            {
                // Counts CRLF as one break, while a lone CR or LF each count as a break, so blank
                // lines produce empty commands.
                if (character == '\r' && i + 1 < source.Length && source[i + 1] == '\n') i++;
                Flush(); result._parts.Add(new('r'));
            }
            else
            {
                // Tabs are control characters too, so they are rejected here.
                if (char.IsControl(character)) throw new InvalidDataException("Use ordinary text and new lines, not control characters.");
                text.Append(character);
            }
        }
        Flush();
        if (result.PromptCount > 32) throw new InvalidDataException("Use no more than 32 questions in one macro.");
        // For example, "say @" is accepted, but "say @\rgo" is rejected because a draft cannot
        // contain a command break.
        if (result.IsDraft && result._parts.Any(p => p.Kind == 'r'))
            throw new InvalidDataException(@"A cursor macro stays in the input bar. Remove \r and extra lines, or remove @ to send commands.");
        return result;
    }

    public MacroResult Expand(params IReadOnlyList<string> answers)
    {
        if (answers.Count != PromptCount) throw new ArgumentException("Answer every macro question first.");
        if (answers.Any(a => a is null || a.Length > 2048 || a.Any(char.IsControl)))
            throw new InvalidDataException("Each answer must be a single line of ordinary text, at most 2,048 characters.");
        var current = new System.Text.StringBuilder();
        var commands = new List<string>();
        var answerIndex = 0;
        var cursor = 0;
        foreach (var part in _parts)
        {
            // Answers are consumed in the order their question parts appear.
            switch (part.Kind)
            {
                case 't': current.Append(part.Text); break;
                case '?': current.Append(answers[answerIndex++]); break;
                case '@': cursor = current.Length; break;
                case 'r': commands.Add(current.ToString()); current.Clear(); break;
            }
        }
        // Tracing "say \?@ now" with the answer "hi" gives the draft "say hi now" with cursor 6.
        if (IsDraft) return new([], current.ToString(), cursor);
        // A trailing break leaves current empty, so "n\r" yields just ["n"]. Inner blank lines
        // stay, so "n\r\rs" yields ["n", "", "s"].
        if (current.Length > 0) commands.Add(current.ToString());
        // A single blank command sends nothing.
        if (commands.Count == 1 && string.IsNullOrWhiteSpace(commands[0])) commands.Clear();
        return new(commands, null, 0);
    }

    private sealed record Part(char Kind, string Text = "");
}
