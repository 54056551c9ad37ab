/*
 * Turns keys that can carry macros into string ids such as "F5" or "Alt+Q". It builds those ids
 * from WPF key events or keypad scan codes, and turns them back into settings labels. It supplies
 * default movement commands for the numpad. It merges a world's stored function-key and macro
 * bindings into one map keyed by those ids. LegacyText rewrites old command text into the escape
 * syntax that MacroTemplate.Parse reads.
 */
using System.Windows.Input;

namespace Legend.Native.Services;

public static class MacroKeys
{
    public static readonly string[] Modifiers = ["Standard", "Alt", "Shift", "Ctrl"];
    public static readonly string[] Groups = ["Function keys", "Numpad keys", "Alt + letters", "Ctrl + letters"];
    /// <summary>
    /// Holds NumPad0 to NumPad9 followed by six named keys, 16 ids in all. FromKey never produces
    /// NumEnter; only NumpadFromScan does.
    /// </summary>
    public static readonly string[] Numpad = [.. Enumerable.Range(0, 10).Select(n => $"NumPad{n}"), "Decimal", "Add", "Subtract", "Multiply", "Divide", "NumEnter"];

    /// <summary>
    /// Matches exact ids only, so a modified id such as "Alt+NumPad8" and any key without a default
    /// both give null.
    /// </summary>
    public static string DefaultCommand(string id) => id switch
    {
        "NumPad7" => "northwest", "NumPad8" => "north", "NumPad9" => "northeast",
        "NumPad4" => "west", "NumPad5" => "out", "NumPad6" => "east",
        "NumPad1" => "southwest", "NumPad2" => "south", "NumPad3" => "southeast",
        "NumPad0" => "up", "Decimal" => "down", "Add" => "look", _ => null,
    };

    public static string DefaultAction(string id) => id == "NumEnter" ? "repeat last command" : DefaultCommand(id);

    /// <summary>
    /// For example, Id("F5", "Shift") gives "Shift+F5", while Id("F5", "Standard") gives just "F5".
    /// </summary>
    public static string Id(string key, string modifier) => modifier == "Standard" ? key : $"{modifier}+{key}";

    /// <summary>
    /// Treats a key as legacy when the world has no protected macro map, or when that map lacks the
    /// id.
    /// </summary>
    public static bool IsLegacy(AppStore store, Guid world, string id) =>
        !store.MacroKeysProtected.TryGetValue(world.ToString(), out var keys) || !keys.ContainsKey(id);

    // 3.63 macro commands used a single backslash as the escape character.
    public static string LegacyText(string text)
    {
        var result = new System.Text.StringBuilder();
        for (var i = 0; i < text.Length; i++)
        {
            // Keeps the pairs \\ and \r as they are. A bare @ becomes \@, so it is no longer a
            // cursor marker. \? becomes \\?, a literal backslash followed by a literal question
            // mark. Any other backslash is doubled, so "a@b\x" becomes "a\@b\\x".
            if (text[i] == '\\' && i + 1 < text.Length && (text[i + 1] is '\\' or 'r'))
                result.Append(text[i]).Append(text[++i]);
            else if (text[i] == '@') result.Append(@"\@");
            else if (text[i] == '\\' && i + 1 < text.Length && text[i + 1] == '?') { result.Append(@"\\?"); i++; }
            else if (text[i] == '\\') result.Append(@"\\");
            else result.Append(text[i]);
        }
        return result.ToString();
    }

    // Label for the settings list
    public static string Label(string id)
    {
        // Splits at the first '+', so "Alt+NumPad7" gives the prefix "Alt + " and the key
        // "NumPad7", which becomes "Alt + Numpad 7".
        var plus = id.IndexOf('+');
        var prefix = plus < 0 ? "" : id[..plus] + " + ";
        var key = plus < 0 ? id : id[(plus + 1)..];
        var name = key switch
        {
            "NumEnter" => "Numpad Enter", "Decimal" => "Numpad .", "Add" => "Numpad +",
            "Subtract" => "Numpad -", "Multiply" => "Numpad *", "Divide" => "Numpad /",
            _ => key.Replace("NumPad", "Numpad ")
        };
        return prefix + name;
    }

    /// <summary>
    /// Any group other than 0 or 1 yields the letters A to Z, so groups 2 and 3 list the same keys
    /// and differ only in the modifier chosen with them.
    /// </summary>
    public static IEnumerable<string> KeysFor(int group) => group switch
    {
        0 => Enumerable.Range(1, 12).Select(n => $"F{n}"),
        1 => Numpad,
        _ => Enumerable.Range('A', 26).Select(n => ((char)n).ToString())
    };

    /// <summary>
    /// Returns null for combined modifiers, for letters pressed without Alt or Ctrl, and for keys
    /// not listed. For example, Ctrl+Q gives "Ctrl+Q", Shift+Q gives null, and Ctrl+Shift+F1 gives
    /// null.
    /// </summary>
    public static string FromKey(Key key, ModifierKeys modifiers)
    {
        var modifier = ModifierName(modifiers);
        if (modifier is null) return null;
        if (key is >= Key.A and <= Key.Z)
            return modifier == "Alt" || modifier == "Ctrl" ? Id(key.ToString(), modifier) : null;
        if (key is >= Key.F1 and <= Key.F12 or >= Key.NumPad0 and <= Key.NumPad9
            || key is Key.Decimal or Key.Add or Key.Subtract or Key.Multiply
            or Key.Divide)
            return Id(key.ToString(), modifier);
        return null;
    }

    /// <summary>
    /// Only no modifier or exactly one modifier maps to a name. Any combination of flags falls
    /// through to null.
    /// </summary>
    public static string ModifierName(ModifierKeys modifiers) => modifiers switch
    {
        ModifierKeys.None => "Standard", ModifierKeys.Alt => "Alt",
        ModifierKeys.Shift => "Shift", ModifierKeys.Control => "Ctrl", _ => null
    };

    // Identifies keypad keys by their scan codes.
    public static string NumpadFromScan(int scan, bool extended) => scan switch
    {
        82 when !extended => "NumPad0", 79 when !extended => "NumPad1", 80 when !extended => "NumPad2",
        81 when !extended => "NumPad3", 75 when !extended => "NumPad4", 76 when !extended => "NumPad5",
        77 when !extended => "NumPad6", 71 when !extended => "NumPad7", 72 when !extended => "NumPad8",
        73 when !extended => "NumPad9", 83 when !extended => "Decimal", 78 when !extended => "Add",
        74 when !extended => "Subtract", 55 when !extended => "Multiply", 53 when extended => "Divide",
        28 when extended => "NumEnter", _ => null
    };

    /// <summary>
    /// Drops function-key slots outside 1 to 12. Macro entries are written second, so a macro
    /// stored under "F3" overrides function-key slot 3. The ordinal comparer keeps ids
    /// case-sensitive.
    /// </summary>
    public static Dictionary<string, string> ReadBindings(AppStore store, Guid world)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        if (store.FunctionKeysProtected.TryGetValue(world.ToString(), out var functions))
            foreach (var (slot, code) in functions.Where(p => p.Key is >= 1 and <= 12))
                result[$"F{slot}"] = code;

        if (store.MacroKeysProtected.TryGetValue(world.ToString(), out var macros))
            foreach (var (id, action) in macros) result[id] = action;

        return result;
    }
}
