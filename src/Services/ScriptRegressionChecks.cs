namespace Legend.Native.Services;

/// <summary>Runs the Script Center and script-language compatibility checks.</summary>
internal static class ScriptRegressionChecks
{
    /// <summary>
    /// &amp;&amp; short-circuits, so the compatibility checks run only if the Script Center checks
    /// pass.
    /// </summary>
    public static async Task<bool> Run() => await ScriptCenterChecks.Run() && await ScriptCompatibilityChecks.Run();
}
