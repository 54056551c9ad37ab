/*
 * Self-checks for the options file format, the Options window and saved window layouts. They
 * return a failure at the first broken expectation and true only when every check passes. Run
 * checks the default values and the export/import round trip, feeds malformed documents that must
 * all throw, then drives real OptionsWindow instances against an AppStore seeded with a profile,
 * history and macro keys. It then hands off to CheckLayouts, which opens hidden, transparent
 * SessionWindow instances to test layout sharing, defaults, off-screen recovery and rejection of
 * damaged layouts.
 */
using Legend.Native.Models;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.Windows.Threading;

namespace Legend.Native.Services;

/// <summary>Exercises options file and saved-window-geometry invariants.</summary>
internal static class OptionsLayoutChecks
{
    public static bool Run()
    {
        // An empty object yields the property-initializer defaults, which are compared with the
        // expected behaviour defaults.
        var defaults = JsonSerializer.Deserialize<LegendSettings>("{}")!;
        if (defaults.CloseWindowOnDisconnect || !defaults.StopScriptsWithEscape || !defaults.ResumeLiveOutputOnCommand || !defaults.EnableTimerCommand || defaults.RestCommand != "LOOK" || defaults.RestIntervalMinutes != 2) return VerificationFailure.At();
        // Several values here differ from the defaults checked above. The round trip compares the
        // full serialized JSON, so any field lost or altered by Export or Import fails it.
        var desired = new LegendSettings { CloseWindowOnDisconnect = true, CursorStyle = "visible", AutoFocusCommand = false, SnapControls = false, StopScriptsWithEscape = false,
            ResumeLiveOutputOnCommand = false, EnableTimerCommand = false, RestCommand = "SIT", RestIntervalMinutes = 7, ScriptPrefix = "!", Theme = "moonlit", FontSize = 21,
            TerminalTextColor = "#E8E5DA", Timestamps = true };
        var json = OptionsFile.Export(desired);
        if (JsonSerializer.Serialize(desired) != JsonSerializer.Serialize(OptionsFile.Import(json))) return VerificationFailure.At();
        // Each variant must make Import throw, and reaching the return inside try means it was
        // accepted. The empty catch takes any exception type, so both InvalidDataException and
        // JSON parse errors count. For example, replacing 21 gives FontSize -21, below the minimum
        // of 8.
        foreach (var invalid in new[] { "{}", "null", "[]", json.Replace("Legend.Options", "Other.Settings"), json.Replace("\"Version\": 1", "\"Version\": 99"),
            json.Replace("21", "-21"), json.Replace("moonlit", "unknown"), json.Replace("Cascadia Mono", "https://example.com/font"),
            json.Replace("\"RestIntervalMinutes\": 7", "\"RestIntervalMinutes\": 0"), json.Replace("\"RestCommand\": \"SIT\"", "\"RestCommand\": \"\""),
            "{\"Format\":\"Legend.Options\",\"Settings\":null}" })
            try { OptionsFile.Import(invalid); return VerificationFailure.At(); } catch { }
        // Options must not touch the profile / command history collections.
        var store = new AppStore();
        // The finally block restores this theme after the Options windows close.
        var originalSettings = ThemeService.CurrentSettings;
        // Seeds data that the options export must never contain and that saving options must leave
        // in place.
        store.Profiles.Add(new ConnectionProfile { Name = "Do not export me", Host = "private.example" });
        store.HistoryFor(store.Profiles[0].Id).Add("secret history");
        store.MacroKeysProtected[store.Profiles[0].Id.ToString()] = new() { ["F1"] = "unreadable" };
        // This snapshot checks that importing text into the window leaves store.Settings alone
        // until Save.
        var originalSettingsJson = JsonSerializer.Serialize(store.Settings);
        var options = new OptionsWindow(store) { ShowActivated = false, Opacity = 0 };
        try
        {
            options.Show(); options.ImportOptionsText(json);
            // Import only loads the window's controls. store.Settings must still match the
            // snapshot, and the export must hold none of the seeded profile or history text.
            if (JsonSerializer.Serialize(store.Settings) != originalSettingsJson || options.ExportOptionsText().Contains("secret") || options.ExportOptionsText().Contains("private.example")) return VerificationFailure.At();
            if (((TextBox)options.FindName("ScriptPrefixBox")).Text != "!") return VerificationFailure.At();
            if (((TextBox)options.FindName("RestCommandBox")).Text != "SIT" || ((TextBox)options.FindName("RestIntervalBox")).Text != "7" ||
                ((CheckBox)options.FindName("StopScriptsWithEscapeBox")).IsChecked != false || ((CheckBox)options.FindName("ResumeLiveOutputOnCommandBox")).IsChecked != false ||
                ((CheckBox)options.FindName("EnableTimerCommandBox")).IsChecked != false) return VerificationFailure.At();
            // Index 1 of the disconnect choice is expected to reflect CloseWindowOnDisconnect =
            // true from the imported file.
            if (((ComboBox)options.FindName("DisconnectActionBox")).SelectedIndex != 1) return VerificationFailure.At();
            options.UpdateLayout(); FloatingControlChecks.Render((FrameworkElement)options.Content, "options-transfer");
            // Closing without Save is the cancel path.
            options.Close();
            if (JsonSerializer.Serialize(store.Settings) != originalSettingsJson) return VerificationFailure.At();  // Cancel never writes.
            options = new OptionsWindow(store) { ShowActivated = false, Opacity = 0 };
            // ShowDialog blocks in its own message loop, so the import and the Save click are
            // queued on the dispatcher and run once the dialog is up. Save must then close it with
            // a true result.
            options.Dispatcher.BeginInvoke(() => { options.ImportOptionsText(json); ((Button)options.FindName("SaveOptionsButton")).RaiseEvent(new(System.Windows.Controls.Primitives.ButtonBase.ClickEvent)); });
            // The saved settings must carry the imported values, while the single profile, history
            // list and macro entry stay in place.
            if (options.ShowDialog() != true || store.Settings.FontSize != 21 || store.Settings.AutoFocusCommand || store.Settings.TerminalTextColor != "#E8E5DA" ||
                store.Settings.StopScriptsWithEscape || store.Settings.ResumeLiveOutputOnCommand || store.Settings.EnableTimerCommand || store.Settings.RestCommand != "SIT" || store.Settings.RestIntervalMinutes != 7 ||
                store.Profiles.Count != 1 || store.Histories.Count != 1 || store.MacroKeysProtected.Count != 1) return VerificationFailure.At();
            // CloseWindowOnDisconnect must also survive a full AppStore JSON round trip.
            if (!store.Settings.CloseWindowOnDisconnect ||
                !JsonSerializer.Deserialize<AppStore>(JsonSerializer.Serialize(store))!.Settings.CloseWindowOnDisconnect) return VerificationFailure.At();
        }
        finally { options.Close(); ThemeService.Apply(originalSettings); }
        // The layout checks run only after every options check has passed.
        return CheckLayouts();
    }

    private static bool CheckLayouts()
    {
        // A fresh store is shared by both windows, so a layout saved from one is visible to the
        // other.
        var store = new AppStore();
        var profileA = new ConnectionProfile { Name = "Layout world A" };
        var profileB = new ConnectionProfile { Name = "Different server B" };
        // Two profiles stand for connections to different servers.
        var sessionA = new SessionWindow(profileA, store) { ShowActivated = false, Opacity = 0 };
        var sessionB = new SessionWindow(profileB, store) { ShowActivated = false, Opacity = 0 };
        try
        {
            sessionA.Show(); sessionB.Show();
            sessionA.UpdateLayout(); sessionB.UpdateLayout();
            // Room and vitals panels are shown on A so that they appear in the captured layout.
            sessionA.ShowRoom(); sessionA.ShowVitals(); sessionA.UpdateLayout();
            // A unique non-default arrangement in the first window.
            sessionA.FloatingControls["hands"].SetBounds(new(15, 50, 330, 36));
            sessionA.FloatingControls["room"].SetBounds(new(90, 110, 330, 180));
            sessionA.FloatingControls["compass"].Close();
            Canvas.SetZIndex(sessionA.FloatingControls["room"], 37);
            // The captured layout must pass validation before it is stored under a name.
            var saved = sessionA.CaptureSavedLayout();
            SessionWindow.ValidateSavedLayout(saved);
            store.SavedLayouts["Shared reading"] = saved;
            // saveSnapshot detects mutation of the stored object, and controlSnapshot detects A's
            // own panels changing when B applies the layout.
            var saveSnapshot = JsonSerializer.Serialize(saved);
            var controlSnapshot = JsonSerializer.Serialize(sessionA.CaptureSavedLayout());
            // B gets the layout from a JSON round-tripped store, as it would after saving and
            // reloading.
            var storeSnapshot = JsonSerializer.Deserialize<AppStore>(JsonSerializer.Serialize(store))!;
            // Another connection on a different server explicitly applies the shared arrangement without taking on the first window's profile.
            sessionB.ApplySavedLayout(storeSnapshot.SavedLayouts["Shared reading"]);
            sessionB.UpdateLayout();
            // The compass stays closed, room and vitals exist, and the command panel is still
            // visible.
            if (sessionB.FloatingControls["compass"].Visibility != Visibility.Collapsed || !sessionB.FloatingControls.ContainsKey("room") ||
                !sessionB.FloatingControls.ContainsKey("vitals") || sessionB.FloatingControls["command"].Visibility != Visibility.Visible)
                return VerificationFailure.At();
            // Positions and sizes are compared with a 2-pixel tolerance, so a hands panel Left of
            // 16.5 passes and 17.5 fails.
            if (Math.Abs(sessionB.FloatingControls["hands"].Bounds.Left - 15) > 2 || Math.Abs(sessionB.FloatingControls["room"].Bounds.Width - 330) > 2 ||
                Canvas.GetZIndex(sessionB.FloatingControls["room"]) != 37) return VerificationFailure.At();
            // Applying must not change the saved object or window A, and B's title must not take
            // on A's profile name.
            if (JsonSerializer.Serialize(saved) != saveSnapshot || JsonSerializer.Serialize(sessionA.CaptureSavedLayout()) != controlSnapshot ||
                sessionB.Title.Contains(profileA.Name)) return VerificationFailure.At();
            // Renders the saved-layouts manager for B once, then closes it.
            var layoutManager = new WindowLayoutsWindow(sessionB, store) { ShowActivated = false, Opacity = 0 };
            layoutManager.Show(); layoutManager.UpdateLayout(); FloatingControlChecks.Render((FrameworkElement)layoutManager.Content, "saved-layouts"); layoutManager.Close();

            // A newly opened window uses the built-in arrangement, with the room panel in front of the vitals panel.
            sessionB.Close();
            // A new window for profile B must start from the built-in layout, not the saved one.
            sessionB = new SessionWindow(profileB, store) { ShowActivated = false, Opacity = 0 };
            sessionB.Show(); sessionB.UpdateLayout();
            if (sessionB.FloatingControls["compass"].Visibility != Visibility.Collapsed || !sessionB.FloatingControls.ContainsKey("room") ||
                !sessionB.FloatingControls.ContainsKey("vitals")) return VerificationFailure.At();
            // The room panel must sit above the vitals panel in z order.
            if (Canvas.GetZIndex(sessionB.FloatingControls["room"]) <= Canvas.GetZIndex(sessionB.FloatingControls["vitals"]))
                return VerificationFailure.At();

            // An arrangement whose window lies outside the virtual screen is brought back onto it.
            var outsideVirtualScreen = JsonSerializer.Deserialize<SavedLayout>(saveSnapshot)!;
            // These coordinates are far outside any screen, and ApplySavedLayout must bring the
            // window back inside the virtual screen bounds.
            outsideVirtualScreen.Window.Left = 1_000_000; outsideVirtualScreen.Window.Top = -1_000_000;
            sessionB.ApplySavedLayout(outsideVirtualScreen);
            if (sessionB.Left < SystemParameters.VirtualScreenLeft || sessionB.Top < SystemParameters.VirtualScreenTop ||
                sessionB.Left + sessionB.Width > SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth) return VerificationFailure.At();

            // A damaged arrangement is rejected without the prior valid in-memory geometry being partially replaced.
            var damaged = JsonSerializer.Deserialize<SavedLayout>(saveSnapshot)!;
            // A NaN width makes the layout invalid, so ApplySavedLayout must throw
            // InvalidDataException.
            damaged.Panels["hands"].Width = double.NaN;
            // This snapshot is taken before applying, so any geometry changed before the throw
            // would show up as a difference.
            var unchanged = JsonSerializer.Serialize(sessionB.CaptureSavedLayout());
            try { sessionB.ApplySavedLayout(damaged); return VerificationFailure.At(); }
            catch (InvalidDataException) { }
            if (JsonSerializer.Serialize(sessionB.CaptureSavedLayout()) != unchanged) return VerificationFailure.At();
        }
        finally { sessionA.Close(); sessionB.Close(); }
        // Reached only when every layout check has passed.
        return true;
    }
}
