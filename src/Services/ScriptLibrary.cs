/*
 * Parses a typed line that invokes a script through a prefix, and maps a bare script name to a
 * remembered, existing, non-archived file in the store.
 */
using System.IO;

namespace Legend.Native.Services;

public static class ScriptLibrary
{
    /// <summary>
    /// Returns false only when the prefix is empty or the input does not start with it ordinally. A
    /// quoted name runs to the next quote, so prefix "." with "."my script" a b" gives name "my
    /// script" and arguments "a b"; an unclosed quote returns true with an empty name. Otherwise
    /// the name ends at the first space or tab.
    /// </summary>
    public static bool TryInvocation(string input, string prefix, out string name, out string arguments)
    {
        name = "";
        arguments = "";
        if (string.IsNullOrEmpty(prefix) || !input.StartsWith(prefix, StringComparison.Ordinal))
        {
            return false;
        }
        string request = input[prefix.Length..].Trim();
        if (request.StartsWith('"'))
        {
            int close = request.IndexOf('"', 1);
            if (close < 0)
            {
                return true;
            }
            name = request[1..close];
            arguments = request[(close + 1)..].TrimStart();
        }
        else
        {
            int separator = request.IndexOfAny([' ', '\t']);
            name = separator < 0 ? request : request[..separator];
            arguments = separator < 0 ? "" : request[(separator + 1)..].TrimStart();
        }
        return true;
    }

    /// <summary>
    /// Rejects empty names and names containing a slash, backslash or colon. It searches
    /// ScriptFiles and then remembered paths, dropping case-insensitive duplicates and keeping only
    /// existing, non-archived files whose name matches with or without extension, and the last
    /// match wins.
    /// </summary>
    public static string? Resolve(AppStore store, string name)
    {
        if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny(['\\', '/', ':']) >= 0)
        {
            return null;
        }
        IEnumerable<string?> storedPaths = store.ScriptFiles ?? [];
        IEnumerable<string> candidates = storedPaths!
            .Concat(store.LastScriptPaths.Values)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(path => path is not null && File.Exists(path) && !ScriptCatalog.IsArchived(store, path) &&
                           (string.Equals(Path.GetFileName(path), name, StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(Path.GetFileNameWithoutExtension(path), name, StringComparison.OrdinalIgnoreCase)));
        return candidates.LastOrDefault();
    }
}
