using System.Text;

namespace Legend.Native.Services;

internal static class MsspStatusParser
{
    internal static IReadOnlyDictionary<string, string> Parse(byte[] bytes)
    {
        var parsed = new Dictionary<string, string>(StringComparer.Ordinal);
        if (bytes.Length > 16 * 1024)
        {
            return parsed;
        }
        foreach (var item in Encoding.UTF8.GetString(bytes).Split('\u0001').Skip(1))
        {
            var parts = item.Split('\u0002');
            // Names must be 1–64 characters and values at most 1024. At most 64 entries are kept.
            if (parts.Length < 2 || parts[0].Length is > 64 or 0 || parts[1].Length > 1024)
            {
                continue;
            }
            if (parsed.Count >= 64)
            {
                break;
            }
            parsed.TryAdd(parts[0], parts[1]);
        }
        return parsed;
    }
}
