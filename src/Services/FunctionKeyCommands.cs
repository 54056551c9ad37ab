using System.Text;
using System.Security.Cryptography;

namespace Legend.Native.Services;

/// <summary>
/// F1-F12 command protection and command splitting. This type has no network
/// or UI dependency.
/// </summary>
public static class FunctionKeyCommands
{
    /// <summary>
    /// Protects an in-memory command string for the settings file (secret path:
    /// DPAPI, then the bytes are zeroed immediately).
    /// </summary>
    public static string Protect(string commands)
    {
        var plain = Encoding.UTF8.GetBytes(commands);
        // Zeroed in finally so the plaintext bytes are cleared even if Protect throws.
        try { return Convert.ToBase64String(ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser)); }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    /// <summary>
    /// Attempts to recover command text from DPAPI-protected text; returns false
    /// instead of throwing for malformed or corrupt input.
    /// </summary>
    public static bool TryRead(string protectedCommands, out string commands)
    {
        // Left empty whenever false is returned.
        commands = "";
        try
        {
            var plain = ProtectedData.Unprotect(Convert.FromBase64String(protectedCommands), null,
                DataProtectionScope.CurrentUser);
            // The byte copy is zeroed once decoded; the returned string still holds the text.
            try { commands = Encoding.UTF8.GetString(plain); return true; }
            finally { CryptographicOperations.ZeroMemory(plain); }
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Separators are a literal \r, CR, LF or CRLF; \\ gives one backslash. Empty commands between
    /// separators are kept, e.g. "a\r\rb" gives "a", "", "b".
    /// </summary>
    public static IReadOnlyList<string> Split(string source)
    {
        if (string.IsNullOrWhiteSpace(source)) return [];
        var result = new List<string>();
        var command = new StringBuilder();
        for (var i = 0; i < source.Length; i++)
        {
            var c = source[i];
            // A backslash as the last character, or before any other character, is kept as text.
            if (c == '\\' && i + 1 < source.Length)
            {
                if (source[i + 1] == '\\') { command.Append('\\'); i++; continue; }
                if (source[i + 1] == 'r') { result.Add(command.ToString()); command.Clear(); i++; continue; }
            }
            if (c is '\n' or '\r')
            {
                // CRLF counts as a single separator.
                if (c == '\r' && i + 1 < source.Length && source[i + 1] == '\n') i++;
                result.Add(command.ToString());
                command.Clear();
                continue;
            }
            command.Append(c);
        }
        // A trailing separator adds no empty command after it.
        if (command.Length > 0) result.Add(command.ToString());
        return result;
    }
}
