/*
 * Decides whether a command-bar line is a /TIMER command and, if it is, turns it into a help,
 * stop, error or start result. Parse first checks the prefix, then splits the line with TryTokens,
 * which respects double quotes. It then validates the seconds, name, color and loop values in
 * position order and returns a TimerRequest. Colors are parsed by ThemeService.TryColor, so named
 * colors and hex forms both work.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Legend.Native.Services;

/// <summary>What a command-bar line means to the timer; a line that is not a timer command goes to the game.</summary>
internal enum TimerCommandKind
{
    /// <summary>
    /// NotTimer and None are aliases with the same value, so comparisons with either name match
    /// this member.
    /// </summary>
    NotATimerCommand,
    NotTimer = NotATimerCommand,
    None = NotATimerCommand,
    Help,
    Error,
    Stop,
    Start
}

internal sealed record TimerRequest(double Seconds, string Name, System.Windows.Media.Color Color, bool Loop);

internal sealed record TimerCommandResult(TimerCommandKind Kind, TimerRequest? Request = null, string Message = "");

internal static class TimerCommand
{
    public const string Syntax = "/TIMER <seconds> [name] [color] [loop]";

    public const string Help = "Usage: /TIMER <seconds> [name] [color] [loop]\nOnly seconds is required. Put a multi-word name in quotes. Use \"\" to skip a name. Color defaults to Blue. Loop accepts 1, true, or loop. Use /TIMER STOP to end the timer.";

    public static TimerCommandResult Parse(string input)
    {
        var trimmed = input.TrimStart();
        // Accepts exactly "/TIMER", or "/TIMER" followed by whitespace, in any case; "/TIMERS 5"
        // and "/TIMER5" go to the game instead.
        if (!trimmed.Equals("/TIMER", StringComparison.OrdinalIgnoreCase)
            && (!trimmed.StartsWith("/TIMER", StringComparison.OrdinalIgnoreCase) || trimmed.Length <= 6 || !char.IsWhiteSpace(trimmed[6])))
        {
            return new TimerCommandResult(TimerCommandKind.NotTimer);
        }

        if (!TryTokens(input, out var tokens, out var error))
        {
            return new TimerCommandResult(TimerCommandKind.Error, null, error);
        }
        if (tokens.Count == 0)
        {
            return new TimerCommandResult(TimerCommandKind.NotTimer);
        }
        if (tokens.Count == 1)
        {
            // A bare "/TIMER", including one with trailing spaces, produces the usage text.
            return new TimerCommandResult(TimerCommandKind.Help, null, Help);
        }
        if (tokens.Count == 2 && tokens[1].Equals("STOP", StringComparison.OrdinalIgnoreCase))
        {
            return new TimerCommandResult(TimerCommandKind.Stop);
        }
        if (tokens.Count > 5)
        {
            return new TimerCommandResult(TimerCommandKind.Error, null, "Too many timer values. /TIMER <seconds> [name] [color] [loop]");
        }

        // The invariant culture with NumberStyles.Float allows "1.5" and "1.5e2" (150) but rejects
        // "1,5". IsFinite rejects NaN and infinity, and 604800 is 7 × 24 × 3600.
        if (!double.TryParse(tokens[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds)
            || !double.IsFinite(seconds) || seconds <= 0 || seconds > 604800)
        {
            return new TimerCommandResult(TimerCommandKind.Error, null, "Timer seconds must be a number greater than 0 and no more than 604,800 (7 days).");
        }

        // A "" token produces an empty name, which lets a caller skip the name and still give a
        // color, as in /TIMER 90 "" Red.
        var name = tokens.Count > 2 ? tokens[2].Trim() : "";
        if (name.Length > 80 || name.Any(char.IsControl))
        {
            return new TimerCommandResult(TimerCommandKind.Error, null, "Timer names may be up to 80 visible characters.");
        }

        var colorText = tokens.Count > 3 && !string.IsNullOrWhiteSpace(tokens[3]) ? tokens[3] : "Blue";
        // Only opaque colors are accepted, so #804A90E2 is rejected because its alpha is 0x80; an
        // empty or whitespace color token falls back to Blue.
        if (colorText.Length > 32 || !ThemeService.TryColor(colorText, out var color) || color.A != 255)
        {
            return new TimerCommandResult(TimerCommandKind.Error, null, "Choose a solid timer color such as Blue, Gold, Coral, or #4A90E2.");
        }

        var loop = false;
        if (tokens.Count > 4)
        {
            // A loop value that is present must be one of the truthy spellings; "false" or "0" is
            // an error rather than a way to switch looping off.
            loop = tokens[4].Equals("1", StringComparison.OrdinalIgnoreCase)
                || tokens[4].Equals("true", StringComparison.OrdinalIgnoreCase)
                || tokens[4].Equals("loop", StringComparison.OrdinalIgnoreCase);
            if (!loop)
            {
                return new TimerCommandResult(TimerCommandKind.Error, null, "The loop value must be 1, true, or loop.");
            }
        }

        return new TimerCommandResult(TimerCommandKind.Start, new TimerRequest(seconds, name, color, loop));
    }

    /// <summary>
    /// Splits on whitespace outside quotes. Quote marks toggle quoting and are dropped, so a"b c"d
    /// becomes the single token "ab cd".
    /// </summary>
    private static bool TryTokens(string input, out List<string> tokens, out string error)
    {
        tokens = new List<string>();
        error = "";
        var current = new StringBuilder();
        var quoted = false;
        var pending = false;
        foreach (var character in input.Trim())
        {
            if (character == '"')
            {
                quoted = !quoted;
                // Setting pending here is what lets an empty "" pair still emit an empty token.
                pending = true;
            }
            else if (char.IsWhiteSpace(character) && !quoted)
            {
                if (pending)
                {
                    tokens.Add(current.ToString());
                    current.Clear();
                    pending = false;
                }
            }
            else
            {
                current.Append(character);
                pending = true;
            }
        }
        // An odd number of quote marks fails the whole line, and no tokens are returned.
        if (quoted)
        {
            error = "The timer command has an unmatched quote. /TIMER <seconds> [name] [color] [loop]";
            return false;
        }
        if (pending)
        {
            tokens.Add(current.ToString());
        }
        return true;
    }
}
