/*
 * Checks persistence and script helpers. AppStore round-trips profiles, command history, settings,
 * script variables and layouts through settings.json in the XDG_CONFIG_HOME folder that
 * TestSettings points at a temporary folder. ScriptLibrary parses and resolves script invocations,
 * and ScriptCatalog sorts, archives and deletes remembered script files. SessionLogger writes
 * plain-text session logs and reports a write failure.
 */
using System.IO;
using Legend.Native.Models;
using Legend.Native.Services;

namespace Legend.Native.Tests;

public sealed class StoreTests
{
    [Fact]
    public void Store_saves_and_loads_its_settings_file()
    {
        var store = new AppStore();
        var profile = new ConnectionProfile { Name = "Test world", Host = "example.test", Port = 4000 };
        store.Profiles.Add(profile);
        store.HistoryFor(profile.Id).Add("look");
        store.Settings.RestCommand = "SIT";
        store.ScriptVariables["Target"] = "orc";
        store.SavedLayouts["Reading"] = new SavedLayout { Window = new WindowLayout(), Panels = new() { ["output"] = new SavedPanel { Width = 300 } } };
        store.Save();

        // The path relies on the module initializer having set XDG_CONFIG_HOME, so the store
        // writes only inside a temporary folder.
        var file = Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")!, "Legend", "settings.json");
        Assert.True(File.Exists(file));
        var loaded = AppStore.Load();
        Assert.Equal("example.test", loaded.Profiles.Single().Host);
        Assert.Equal(["look"], loaded.HistoryFor(profile.Id));
        Assert.Equal("SIT", loaded.Settings.RestCommand);
        // Layouts and variables are saved under one casing and read back under another, so the
        // loaded dictionaries match keys case-insensitively. Version reads back as 1 although the
        // test never set it.
        Assert.Equal(300, loaded.SavedLayouts["reading"].Panels!["output"].Width);
        Assert.Equal("orc", loaded.ScriptVariables["target"]);
        Assert.Equal(1, loaded.SavedLayouts["Reading"].Version);

        // A damaged file loads as an empty store and is kept, so the next save does not lose it.
        File.WriteAllText(file, "{\"Profiles\": [");
        var empty = AppStore.Load();
        Assert.Empty(empty.Profiles);
        empty.Save();
        // The damaged text survives unchanged in settings.json.bad once the empty store has saved.
        Assert.Equal("{\"Profiles\": [", File.ReadAllText(file + ".bad"));
    }

    [Fact]
    public void Script_invocation_reads_plain_and_quoted_names()
    {
        // A quoted name may contain spaces, and the rest of the line after the separating space
        // becomes the arguments.
        Assert.True(ScriptLibrary.TryInvocation(".\"my script\" a b", ".", out var name, out var arguments));
        Assert.Equal(("my script", "a b"), (name, arguments));
        // Extra spaces between the name and the arguments are dropped.
        Assert.True(ScriptLibrary.TryInvocation(".hunt  orc", ".", out name, out arguments));
        Assert.Equal(("hunt", "orc"), (name, arguments));
        // A line without the prefix is not an invocation, and with an empty prefix even ".hunt" is
        // not one.
        Assert.False(ScriptLibrary.TryInvocation("look", ".", out _, out _));
        Assert.False(ScriptLibrary.TryInvocation(".hunt", "", out _, out _));
    }

    [Fact]
    public void Scripts_resolve_by_name_sort_and_archive()
    {
        var folder = TestSettings.TemporaryFolder();
        var older = Path.Combine(folder, "hunt.cmd");
        var newer = Path.Combine(folder, "alpha.wiz");
        File.WriteAllText(older, "put look");
        File.WriteAllText(newer, "put look");
        // Backdating hunt.cmd is what lets the ModifiedOldest sort below put it first.
        File.SetLastWriteTimeUtc(older, new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc));
        var store = new AppStore();
        store.RememberScriptFile(older);
        store.RememberScriptFile(newer);

        // Resolve matches the name without its extension, or the full file name ignoring case. It
        // returns null for a name that steps into a parent folder.
        Assert.Equal(older, ScriptLibrary.Resolve(store, "hunt"));
        Assert.Equal(older, ScriptLibrary.Resolve(store, "HUNT.cmd"));
        Assert.Null(ScriptLibrary.Resolve(store, "../hunt"));
        Assert.Equal([newer, older], ScriptCatalog.List(store, false).Select(entry => entry.Path));
        store.ScriptSort = "ModifiedOldest";
        Assert.Equal([older, newer], ScriptCatalog.List(store, false).Select(entry => entry.Path));

        // Archiving hides the script from Resolve and moves it to the archived listing.
        ScriptCatalog.SetArchived(store, older, true);
        Assert.Null(ScriptLibrary.Resolve(store, "hunt"));
        Assert.Equal([older], ScriptCatalog.List(store, true).Select(entry => entry.Path));

        // Delete takes a confirmation callback and a delete action. A false confirmation returns
        // false, and the file stays.
        Assert.True(ScriptCatalog.Delete(store, newer, () => true, File.Delete));
        Assert.False(File.Exists(newer));
        Assert.DoesNotContain(newer, store.ScriptFiles);
        Assert.False(ScriptCatalog.Delete(store, older, () => false, File.Delete));
        // Changing the archive state of a file that no longer exists throws.
        Assert.Throws<FileNotFoundException>(() => ScriptCatalog.SetArchived(store, newer, false));
    }

    [Fact]
    public void Session_log_appends_across_starts_without_ansi()
    {
        var path = Path.Combine(TestSettings.TemporaryFolder(), "logs", "world.txt");
        using (var logger = new SessionLogger())
        {
            logger.Start(path, "Test world");
            // The escape sequence is split across two writes. The logger must hold the partial
            // code until it completes for "red text" to come out without ANSI.
            logger.WriteText("\u001b[31mred\u001b[");
            logger.WriteText("0m text\n");
            logger.WriteEvent("Connected");
        }
        using (var logger = new SessionLogger())
        {
            logger.Start(path, "Test world");
            logger.WriteText("more\n");
            Assert.True(logger.IsActive);
        }

        var log = File.ReadAllText(path);
        // Each Start and dispose pair adds one started banner and one ended banner. The second
        // Start appends to the file rather than replacing it.
        Assert.Equal(2, log.Split("=== Legend log started").Length - 1);
        Assert.Equal(2, log.Split("=== Legend log ended").Length - 1);
        Assert.Contains("red text\n", log);
        Assert.Contains("Connected ---", log);
        Assert.Contains("more\n", log);
        Assert.False(log.Contains('\u001b'));
    }

    [Fact]
    public void Session_log_stops_once_when_the_file_fails()
    {
        var failures = new List<string>();
        var writer = new StreamWriter(new MemoryStream());
        using var logger = new SessionLogger(writer);
        logger.Failed += failures.Add;
        // Disposing the writer under the logger makes the next write fail. Failed is raised once,
        // and the logger goes inactive.
        writer.Dispose();
        logger.WriteText("lost");
        logger.WriteText("lost again");
        Assert.Single(failures);
        Assert.False(logger.IsActive);
    }
}
