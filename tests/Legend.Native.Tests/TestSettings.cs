using System.Runtime.CompilerServices;

namespace Legend.Native.Tests;

internal static class TestSettings
{
    /// <summary>Points the application-data folder at a temporary folder, so no test touches a real settings file.</summary>
    [ModuleInitializer]
    internal static void UseTemporaryAppData()
    {
        // The module initializer runs before any test in the assembly, so every tracker and
        // settings read already sees the temporary folder.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", TemporaryFolder());
        // Cleared so a value set in the shell running the tests cannot carry into them.
        Environment.SetEnvironmentVariable("LEGEND_VERIFY", null);
    }

    internal static string TemporaryFolder()
    {
        // The GUID suffix gives each call its own empty folder, even across parallel runs.
        var folder = Path.Combine(Path.GetTempPath(), "legend-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }
}
