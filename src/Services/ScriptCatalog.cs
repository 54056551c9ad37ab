/*
 * Keeps the persisted list of script entries in AppStore, keyed by path with case ignored, and
 * lists, archives and deletes scripts through it. List first imports paths from the older
 * ScriptFiles and LastScriptPaths collections as entries, then filters and sorts them by
 * store.ScriptSort. SetArchived and Delete change the store, save it and then raise the
 * scripts-changed notification.
 */
using System.IO;

namespace Legend.Native.Services;

/// <summary>
/// One script's persisted record: its path, whether it is archived, and when it was added.
/// </summary>
public sealed class ScriptEntry
{
    public string Path { get; set; } = "";
    public bool Archived { get; set; }
    public DateTime AddedUtc { get; set; }
}

internal static class ScriptCatalog
{
    internal static bool SamePath(string left, string right) =>
        string.Equals(left, right, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the matching entry or adds a new one to store.ScriptEntries without saving it;
    /// legacy entries take the file's creation time when the file exists, and others take the
    /// current time.
    /// </summary>
    internal static ScriptEntry EntryFor(AppStore store, string path, bool legacy = false)
    {
        store.ScriptEntries ??= [];
        var existing = store.ScriptEntries.FirstOrDefault(item => SamePath(item.Path, path));
        if (existing is not null) return existing;
        var entry = new ScriptEntry
        {
            Path = path,
            AddedUtc = legacy && File.Exists(path) ? File.GetCreationTimeUtc(path) : DateTime.UtcNow
        };
        store.ScriptEntries.Add(entry);
        return entry;
    }

    /// <summary>
    /// A path with no entry counts as not archived.
    /// </summary>
    internal static bool IsArchived(AppStore store, string path) =>
        (store.ScriptEntries ?? []).Any(item => SamePath(item.Path, path) && item.Archived);

    internal static IReadOnlyList<ScriptEntry> List(AppStore store, bool archived)
    {
        // Paths are merged with case ignored so that each legacy path gets one entry.
        foreach (var path in (store.ScriptFiles ?? []).Concat(store.LastScriptPaths.Values).Distinct(StringComparer.OrdinalIgnoreCase))
            EntryFor(store, path, legacy: true);
        // Archived entries are listed even when their file is gone, but active entries must still
        // exist on disk.
        var entries = (store.ScriptEntries ?? [])
            .Where(item => item.Archived == archived && (archived || File.Exists(item.Path)))
            .ToList();
        var comparer = StringComparer.OrdinalIgnoreCase;
        // An unknown or missing sort name falls back to sorting by file name.
        IOrderedEnumerable<ScriptEntry> sorted = store.ScriptSort switch
        {
            "AddedNewest" => entries.OrderByDescending(item => item.AddedUtc),
            "AddedOldest" => entries.OrderBy(item => item.AddedUtc),
            "ModifiedNewest" => entries.OrderByDescending(item => ModifiedUtc(item.Path)),
            "ModifiedOldest" => entries.OrderBy(item => ModifiedUtc(item.Path)),
            _ => entries.OrderBy(item => System.IO.Path.GetFileName(item.Path), comparer)
        };
        // Ties are broken by file name, then by full path.
        return sorted.ThenBy(item => System.IO.Path.GetFileName(item.Path), comparer)
            .ThenBy(item => item.Path, comparer).ToList();
    }

    /// <summary>
    /// A missing file gives DateTime.MinValue, so it sorts last when newest comes first and first
    /// when oldest comes first.
    /// </summary>
    internal static DateTime ModifiedUtc(string path) =>
        File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;

    internal static void SetArchived(AppStore store, string path, bool archived)
    {
        if (!File.Exists(path)) throw new FileNotFoundException(
            "The script file is missing. Put it back in its original folder first.", path);
        var entry = EntryFor(store, path);
        bool previous = entry.Archived;
        entry.Archived = archived;
        // If saving fails, the flag is set back so that memory matches the saved store, and the
        // error is passed on; the notification is raised only after a successful save.
        try { store.Save(); }
        catch { entry.Archived = previous; throw; }
        store.NotifyScriptsChanged();
    }

    internal static bool Delete(AppStore store, string path, Func<bool> confirm, Action<string> recycle)
    {
        if (!confirm()) return false;
        // The path is removed from all three collections, because List would otherwise re-import
        // it from ScriptFiles or LastScriptPaths.
        if (File.Exists(path)) recycle(path);
        store.ScriptFiles?.RemoveAll(item => SamePath(item, path));
        store.ScriptEntries?.RemoveAll(item => SamePath(item.Path, path));
        foreach (var key in store.LastScriptPaths.Where(item => SamePath(item.Value, path))
            .Select(item => item.Key).ToList()) store.LastScriptPaths.Remove(key);
        store.Save();
        store.NotifyScriptsChanged();
        return true;
    }
}
