/*
 * Self-checks snapping, returning false at the first mismatch through VerificationFailure.At() and
 * true only when every check passes. Run first feeds ControlSnap fixed rectangles around a
 * 300,200,200,40 target in a 1000 by 700 workspace, then hands over to CheckPanels. CheckPanels
 * opens a hidden SessionWindow and drives its floating panels through snapped drags, the saved
 * layout, the SnapControls setting, unsnapped nudges and the options dialog, closing the session
 * in a finally block.
 */
using System.Reflection;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Legend.Native.Models;

namespace Legend.Native.Services;

internal static class ControlSnapChecks
{
    public static bool Run()
    {
        var ws = new Size(1000, 700);
        var min = new Size(50, 30);
        Rect target = new(300, 200, 200, 40);
        Rect right = ControlSnap.Move(new(509, 203, 120, 40), new[] { target }, ws);
        if (right != new Rect(506, 200, 120, 40)) return VerificationFailure.At();
        // Snapping right would need 506-516 = -10, which is past Distance, and the horizontal
        // interval gap of 16 exceeds the reach, so nothing moves.
        Rect open = ControlSnap.Move(new(516, 203, 120, 40), new[] { target }, ws);
        if (open.X != 516) return VerificationFailure.At();
        // Placing the rectangle left of the target with a gap gives 294-298 = -4 on x and 200-197
        // = 3 on y.
        if (ControlSnap.Move(new(178, 197, 120, 40), new[] { target }, ws) !=
            new Rect(174, 200, 120, 40)) return VerificationFailure.At();
        // Above the target, the y offset 194-193 = 1 leaves a 6 gap, and x aligns the left edges
        // with -4.
        if (ControlSnap.Move(new(304, 153, 120, 40), new[] { target }, ws) !=
            new Rect(300, 154, 120, 40)) return VerificationFailure.At();
        // Below the target, the top lands at 246, one Gap past its bottom, and the right edges
        // align at 500.
        if (ControlSnap.Move(new(378, 249, 120, 40), new[] { target }, ws) !=
            new Rect(380, 246, 120, 40)) return VerificationFailure.At();
        if (ControlSnap.Move(new(509, 500, 120, 40), new[] { target }, ws) !=
            new Rect(509, 500, 120, 40)) return VerificationFailure.At();
        // Only the right edge snaps, moving from 292 to 294, one Gap before the target.
        if (ControlSnap.Resize(new(100, 200, 192, 40), "right", new[] { target }, ws, min) !=
            new Rect(100, 200, 194, 40)) return VerificationFailure.At();
        if (ControlSnap.Resize(new(508, 200, 92, 40), "left", new[] { target }, ws, min) !=
            new Rect(506, 200, 94, 40)) return VerificationFailure.At();
        if (ControlSnap.Resize(new(300, 100, 200, 91), "bottom", new[] { target }, ws, min) !=
            new Rect(300, 100, 200, 94)) return VerificationFailure.At();
        if (ControlSnap.Resize(new(300, 249, 200, 100), "top", new[] { target }, ws, min) !=
            new Rect(300, 246, 200, 103)) return VerificationFailure.At();
        // Snapping the right edge to 151-6 = 145 would shrink the width to 45, under the 50
        // minimum, so the raw size survives.
        Rect blocked = ControlSnap.Resize(new(100, 200, 50, 30), "right",
            new[] { new Rect(151, 200, 120, 30) }, ws, min);
        if (blocked.Width < 50) return VerificationFailure.At();
        // The x snap of 8 would push the right edge to 1008, past the workspace, and the y-only
        // snap would overlap the target, so neither is taken.
        Rect corner = ControlSnap.Move(new(881, 203, 119, 40), new[] { new Rect(683, 200, 200, 40) }, ws);
        if (corner.Right > ws.Width || corner.Bottom > ws.Height) return VerificationFailure.At();
        foreach (string kind in new[] { "output", "gmcp", "hand-details", "unknown" })
            if (ControlSnap.IsControl(kind)) return VerificationFailure.At();
        foreach (string kind in new[] { "command", "roundtime", "hands", "compass", "statuses" })
            if (!ControlSnap.IsControl(kind)) return VerificationFailure.At();
        return CheckPanels();
    }

    private static bool CheckPanels()
    {
        AppStore store = new();
        ConnectionProfile profile = new();
        // Opacity 0 and ShowActivated false keep the window unseen and unfocused while it still
        // lays out.
        SessionWindow session = new(profile, store) { ShowActivated = false, Opacity = 0 };
        session.Show();
        session.UpdateLayout();
        try
        {
            // Closable panels are shut first so that only the panels arranged below can act as
            // snap targets.
            foreach (FloatingPanel panel in session.FloatingControls.Values)
                if (panel.CanClose) panel.Close();
            session.FloatingControls["command"].SetBounds(new(0, 500, 400, 56));
            FloatingPanel hands = session.FloatingControls["hands"];
            FloatingPanel roundtime = session.FloatingControls["roundtime"];
            hands.Show();
            roundtime.Show();
            hands.SetBounds(new(300, 200, 300, 36));
            Rect raw = new(609, 203, 120, 36);
            // Dragging to 609,203 snaps roundtime one Gap right of hands (600+6) and aligns its
            // top at 200, while hands must stay put.
            roundtime.DragTo(raw, false);
            if (roundtime.Bounds != new Rect(606, 200, 120, 36) ||
                hands.Bounds != new Rect(300, 200, 300, 36)) return VerificationFailure.At();
            // Round-tripping the store through JSON confirms that the snapped Left is what gets
            // persisted under the profile-scoped key.
            string json = JsonSerializer.Serialize(store);
            var loaded =
                JsonSerializer.Deserialize<AppStore>(json)!.WindowLayouts;
            if (loaded[$"{profile.Id}:floating:roundtime"].Left != 606)
                return VerificationFailure.At();
            // A true second argument keeps the raw bounds, and so does turning SnapControls off.
            roundtime.DragTo(raw, true);
            if (roundtime.Bounds != raw) return VerificationFailure.At();
            store.Settings.SnapControls = false;
            roundtime.DragTo(raw, false);
            if (roundtime.Bounds != raw) return VerificationFailure.At();
            store.Settings.SnapControls = true;
            // 606-617 = -11 is beyond Distance, so X stays at 617.
            roundtime.DragTo(new(617, 220, 120, 36), false);
            if (roundtime.Bounds.X != 617) return VerificationFailure.At();
            // The expected width of 194 puts the right edge at 294, one Gap before the left edge
            // of hands at 300.
            roundtime.DragResize(new(100, 200, 120, 36), "right", 71, 0, false);
            if (roundtime.Bounds != new Rect(100, 200, 194, 36)) return VerificationFailure.At();
            // Once closed, hands no longer pulls roundtime.
            hands.Close();
            roundtime.DragTo(raw, false);
            if (roundtime.Bounds != raw) return VerificationFailure.At();
            // Output occupies the spot hands used, yet roundtime must not snap to it, and output's
            // own drag must end exactly where requested.
            FloatingPanel output = session.FloatingControls["output"];
            output.Show();
            output.SetBounds(new(300, 200, 300, 120));
            roundtime.DragTo(raw, false);
            if (roundtime.Bounds != raw) return VerificationFailure.At();
            output.DragTo(new(303, 203, 300, 120), false);
            if (output.Bounds != new Rect(303, 203, 300, 120)) return VerificationFailure.At();
            hands.Show();
            hands.SetBounds(new(300, 200, 300, 36));
            roundtime.DragTo(raw, false);
            // MoveBy shifts the snapped 606,200 by exactly one step without re-snapping.
            roundtime.MoveBy(1, 1);
            if (roundtime.Bounds.Location != new Point(607, 201)) return VerificationFailure.At();
            store.Settings.SnapControls = false;
            // Opening and closing the appearance window must leave the disabled setting alone.
            AppearanceWindow appearance = new(store) { Opacity = 0, ShowActivated = false };
            appearance.Show();
            appearance.Close();
            if (store.Settings.SnapControls) return VerificationFailure.At();
            OptionsWindow options = new(store) { Opacity = 0, ShowActivated = false };
            // The edit is queued on the dispatcher so that it runs once ShowDialog's modal loop
            // has started. It ticks the box and calls the private Save_Click handler by
            // reflection, which must close the dialog with a true result and turn snapping back
            // on.
            options.Dispatcher.BeginInvoke(() =>
            {
                var box = (CheckBox)options.FindName("SnapControlsBox");
                box.IsChecked = true;
                typeof(OptionsWindow).GetMethod("Save_Click", BindingFlags.Instance | BindingFlags.NonPublic)!
                    .Invoke(options, [options, new RoutedEventArgs()]);
            });
            if (options.ShowDialog() != true || !store.Settings.SnapControls)
                return VerificationFailure.At();
            // An empty settings object must default SnapControls to true, and that value is the
            // final result.
            return JsonSerializer.Deserialize<LegendSettings>("{}")!.SnapControls;
        }
        finally
        {
            // Closing in finally removes the hidden session even when a check returns early.
            session.Close();
        }
    }
}
