/*
 * Holds all persisted user settings in one object that System.Text.Json reads from and writes to
 * settings.json in a "Legend" folder under the roaming application data folder. Load gives a fresh
 * instance when the file is absent or unreadable, or when LEGEND_VERIFY is "1". Save writes a
 * temporary file and then moves it over the target. The lookup helpers create and store empty
 * entries on first request, so changes callers make to the returned objects are kept by the next
 * Save.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Legend.Native.Models;

namespace Legend.Native.Services;

public sealed class AppStore
{
    static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Legend");
    static readonly string FilePath = Path.Combine(Folder, "settings.json");
    public List<ConnectionProfile> Profiles { get; set; } = [];
    public List<HighlightRule> Highlights { get; set; } = [];
    public List<AliasRule> Aliases { get; set; } = [];
    public LegendSettings Settings { get; set; } = new();
    public Dictionary<string, List<string>> Histories { get; set; } = [];
    public WindowLayout? ConnectionManagerLayout { get; set; }
    public Dictionary<string, WindowLayout> WindowLayouts { get; set; } = [];
    /// <summary>
    /// Populate makes the deserializer fill the existing dictionary rather than replace it, so the
    /// OrdinalIgnoreCase comparer survives a load.
    /// </summary>
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public Dictionary<string, string> ScriptVariables { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> LastScriptPaths { get; set; } = [];
    public List<string> ScriptFiles { get; set; } = [];
    public List<ScriptEntry> ScriptEntries { get; set; } = [];
    public string ScriptSort { get; set; } = "Name";

    internal event Action? ScriptsChanged;
    internal void NotifyScriptsChanged() =>
        ScriptsChanged?.Invoke();

    public static AppStore Load()
    {
        // With LEGEND_VERIFY set to "1", Load ignores the file and Save returns without writing,
        // so such runs never read or change settings.json.
        if (Environment.GetEnvironmentVariable("LEGEND_VERIFY") == "1") return new();
        try { return !File.Exists(FilePath) ? new() : JsonSerializer.Deserialize<AppStore>(File.ReadAllText(FilePath)) ?? new(); }
        catch
        {
            // The unreadable file is kept beside the new one, so the next Save cannot lose it.
            try { File.Copy(FilePath, FilePath + ".bad", true); } catch { }
            return new();
        }
    }

    public void Save()
    {
        if (Environment.GetEnvironmentVariable("LEGEND_VERIFY") == "1") return;
        Directory.CreateDirectory(Folder);
        var temporary = FilePath + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        // Because the JSON is finished in the .tmp file before one overwriting move, a failed
        // serialize or write leaves the previous settings.json in place.
        File.Move(temporary, FilePath, true);
    }

    public List<string> HistoryFor(Guid id)
    {
        var key = id.ToString();
        // A missing key gets an empty list that is stored and returned as the same instance, so
        // items the caller adds are saved with the store.
        return Histories.TryGetValue(key, out var value) ? value : Histories[key] = [];
    }

    public WindowLayout LayoutFor(Guid id)
    {
        var key = id.ToString();
        return WindowLayouts.TryGetValue(key, out var value) ? value : WindowLayouts[key] = new();
    }

    public void RememberScriptFile(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        path = Path.GetFullPath(path);
        // A JSON null for ScriptFiles leaves the property null after Load.
        ScriptFiles ??= [];
        // Matches ignore case, so the path appears once and moves to the end of the list.
        ScriptFiles.RemoveAll(item => string.Equals(item, path, StringComparison.OrdinalIgnoreCase));
        ScriptFiles.Add(path);
        ScriptCatalog.EntryFor(this, path, false);
    }
    public bool RpgnGamesExpanded { get; set; } = true;
    public Dictionary<string, bool> CompactMapWorlds { get; set; } = new();
    /// <summary>
    /// Populate keeps this dictionary's case-insensitive comparer through deserialization, as with
    /// ScriptVariables.
    /// </summary>
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public Dictionary<string, SavedLayout> SavedLayouts { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, Dictionary<int, string>> FunctionKeysProtected { get; set; } = [];
    public Dictionary<string, Dictionary<string, string>> MacroKeysProtected { get; set; } = [];
}
