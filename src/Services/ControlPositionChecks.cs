/*
 * Checks that floating panels snapped to the workspace's bottom edge stay visible when the
 * workspace shrinks, while their saved preferred bounds stay put and return once space comes back.
 * The scenarios run in order: the disconnected notice shown and hidden, a close and reload through
 * serialized JSON, a host 110 units shorter and restored, an explicit move made while shrunk, and
 * a startup from a saved smaller height. Check counts every assertion and records failing names. A
 * thrown exception is recorded as a failure too, so the summary JSON in the working directory is
 * still written. The result is true only when nothing failed.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Legend.Native.Models;

namespace Legend.Native.Services;

internal static class ControlPositionChecks
{
    internal static bool Run()
    {
        var failures = new List<string>();
        var checks = 0;
        // Increments the count for every call, passing or not, so the report shows how many
        // assertions ran.
        void Check(bool success, string name) { checks++; if (!success) failures.Add(name); }

        var store = new AppStore();
        var profile = new ConnectionProfile { Name = "Bottom-edge layout verification" };
        var game = new SessionWindow(profile, store)
        {
            ShowActivated = false, Opacity = 0, Width = 900, Height = 620
        };
        SessionWindow? restored = null;
        try
        {
            game.Show();
            game.UpdateLayout();
            var canvas = game.PanelWorkspace;
            string[] kinds = ["command", "roundtime", "hands", "statuses", "compass"];
            foreach (var kind in kinds)
            {
                var panel = game.FloatingControls[kind];
                // Keeps each panel's left and size and sets its top so its bottom meets the
                // workspace bottom, e.g. workspace 500 and panel height 36 give top 464.
                panel.SetBounds(new Rect(panel.Bounds.Left,
                    canvas.ActualHeight - panel.Height, panel.Width, panel.Height));
            }
            // The snapped bounds become the preferred positions that later scenarios must return
            // to.
            var preferred = kinds.ToDictionary(kind => kind, kind => game.FloatingControls[kind].Bounds);
            var preferredHeight = canvas.ActualHeight;

            var notice = (Border)game.FindName("DisconnectedNotice");
            notice.Visibility = Visibility.Visible;
            game.UpdateLayout();
            // The notice must take more than 20 units from the workspace, otherwise the visibility
            // checks below would prove nothing.
            Check(canvas.ActualHeight < preferredHeight - 20,
                "notice shrinks the actual workspace");
            foreach (var kind in kinds)
            {
                var panel = game.FloatingControls[kind];
                // The 0.01 allowance absorbs floating-point rounding in layout.
                Check(panel.Bounds.Bottom <= canvas.ActualHeight + .01,
                    kind + " stays visible above notice");
                // SavedBounds reads the store, so the stored preference must remain the
                // bottom-aligned rectangle even while the shown bounds are pushed up.
                Check(SavedBounds(kind) == preferred[kind],
                    kind + " preferred position survives notice");
            }

            notice.Visibility = Visibility.Collapsed;
            game.UpdateLayout();
            foreach (var kind in kinds)
            {
                Check(game.FloatingControls[kind].Bounds == preferred[kind],
                    kind + " returns after reconnect");
            }

            // Bounds are set again and the notice shown before closing, so the store is saved
            // while the workspace is short; the reload must still give the full preferred
            // positions.
            foreach (var kind in kinds)
            {
                game.FloatingControls[kind].SetBounds(preferred[kind]);
            }
            notice.Visibility = Visibility.Visible;
            game.UpdateLayout();
            game.Close();
            var reloaded = JsonSerializer.Deserialize<AppStore>(JsonSerializer.Serialize(store))!;
            restored = new SessionWindow(profile, reloaded)
            {
                ShowActivated = false, Opacity = 0
            };
            restored.Show();
            restored.UpdateLayout();
            foreach (var kind in kinds)
            {
                Check(restored.FloatingControls[kind].Bounds == preferred[kind],
                    kind + " survives close and serialized reload");
            }

            // Shrinking the window by 110 must pull every panel back inside; restoring the height
            // must put each back exactly.
            var normalHeight = restored.Height;
            restored.Height -= 110;
            restored.UpdateLayout();
            foreach (var kind in kinds)
            {
                Check(restored.FloatingControls[kind].Bounds.Bottom
                        <= restored.PanelWorkspace.ActualHeight + .01,
                    kind + " fits smaller host");
            }
            restored.Height = normalHeight;
            restored.UpdateLayout();
            foreach (var kind in kinds)
            {
                Check(restored.FloatingControls[kind].Bounds == preferred[kind],
                    kind + " returns after host expands");
            }

            // A move made while the host is short must stick after it grows, replacing the earlier
            // preference rather than snapping back to it.
            restored.Height -= 110;
            restored.UpdateLayout();
            var hands = restored.FloatingControls[FloatingPanel.Hands];
            hands.SetBounds(new Rect(20, 20, 300, 36));
            restored.Height = normalHeight;
            restored.UpdateLayout();
            Check(hands.Bounds == new Rect(20, 20, 300, 36),
                "explicit move overrides earlier position");
            restored.Close();
            restored = null;

            // Copies the reloaded store and lowers the saved window height, so the next session
            // starts already small.
            var smallerReload = JsonSerializer.Deserialize<AppStore>(
                JsonSerializer.Serialize(reloaded))!;
            smallerReload.LayoutFor(profile.Id).Height = normalHeight - 110;
            restored = new SessionWindow(profile, smallerReload)
            {
                ShowActivated = false, Opacity = 0
            };
            restored.Show();
            restored.UpdateLayout();
            foreach (var kind in kinds)
            {
                var expected = kind == FloatingPanel.Hands ? new Rect(20, 20, 300, 36) : preferred[kind];
                // The stored layout must still hold the preference, not the clamped position used
                // at the small startup.
                var layout = smallerReload.WindowLayouts[$"{profile.Id}:floating:{kind}"];
                Check(new Rect(layout.Left, layout.Top, layout.Width, layout.Height) == expected,
                    kind + " preference survives smaller startup");
                Check(restored.FloatingControls[kind].Bounds.Bottom
                        <= restored.PanelWorkspace.ActualHeight + .01,
                    kind + " fits smaller startup");
            }
            restored.Height = normalHeight;
            restored.UpdateLayout();
            foreach (var kind in kinds)
            {
                var expected = kind == FloatingPanel.Hands ? new Rect(20, 20, 300, 36) : preferred[kind];
                Check(restored.FloatingControls[kind].Bounds == expected,
                    kind + " returns after startup expands");
            }

            // Layout entries are keyed as profile id, ":floating:", then panel kind.
            Rect SavedBounds(string kind)
            {
                var layout = store.WindowLayouts[$"{profile.Id}:floating:{kind}"];
                return new Rect(layout.Left, layout.Top, layout.Width, layout.Height);
            }
        }
        catch (Exception exception)
        {
            failures.Add(exception.ToString());
        }
        finally
        {
            // Closing runs even after an exception; restored is null when it was already closed
            // and cleared.
            game.Close();
            restored?.Close();
        }

        File.WriteAllText(Path.Combine(Environment.CurrentDirectory, "control-position-checks.json"),
            JsonSerializer.Serialize(new { success = failures.Count == 0, checks, failures },
                new JsonSerializerOptions { WriteIndented = true }));
        return failures.Count == 0;
    }
}
