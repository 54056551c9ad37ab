/*
 * Exercises the room tracker and the room panel and returns true only when every check passes,
 * returning the VerificationFailure result at the first one that fails. The first part feeds one
 * tagged sample through RoomTracker split into two chunks or single characters, then drives GMCP
 * Room.Info payloads through name, room-number and malformed cases on one tracker. The second part
 * opens a zero-opacity, non-activated SessionWindow for a winmoo profile and pushes the same
 * sample through it. It then inspects the room panel's rendered text, selection, bounds and reset
 * text, closing the window in finally whatever the outcome.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using System.Linq;

namespace Legend.Native.Services;

internal static class RoomChecks
{
    public static async Task<bool> Run()
    {
        string wizardText = "Elsewhere\r\n\u001CGSo\r\nThe Lantern Hall\u001CGSp\r\n\r\n\u001CGSH\r\nWarm light pools beneath the arches.\r\n" +
            "\r\nYou see \u001CGSN\r\na red dragon\u001CGSO\r\n near a door.\u001CGSI\r\nOutside capture.";
        // Cutting the sample at every position from 0 to Length, both ends included, checks that a
        // tag or line cut across two FeedText calls still gives the same room.
        for (int split = 0; split <= wizardText.Length; split++)
        {
            var fragmented = new RoomTracker(winMoo: true);
            fragmented.FeedText(wizardText[..split]);
            fragmented.FeedText(wizardText[split..]);
            if (!fragmented.HasRoom || fragmented.Title != "The Lantern Hall" ||
                fragmented.Description != "Warm light pools beneath the arches.\n\nYou see a red dragon near a door.")
                return VerificationFailure.At();
        }
        var oneCharacter = new RoomTracker(winMoo: true);
        foreach (char ch in wizardText)
            oneCharacter.FeedText(ch.ToString());
        // Beyond the plain text, the styled description must still carry the N/O span as a Monster
        // highlight when AnsiParser reads it back.
        if (oneCharacter.Description != "Warm light pools beneath the arches.\n\nYou see a red dragon near a door." ||
            !new AnsiParser().Parse(oneCharacter.StyledDescription).Any(span => span.Highlight == WizardHighlight.Monster && span.Text == "a red dragon"))
            return VerificationFailure.At();
        // A new title tag starts a new room, so the description from the earlier room must be
        // cleared.
        oneCharacter.FeedText("\u001CGSo\r\nAnother Room\u001CGSp\r\n");
        if (oneCharacter.Title != "Another Room" || oneCharacter.Description != "")
            return VerificationFailure.At();
        oneCharacter.FeedText("\u001CGSH\r\n" + new string('a', 40_000) + "\u001CGSI\r\n");
        // The capture stops at 32,768 characters and the 30-character shortened notice is
        // appended, so the limit leaves a little room above that sum.
        if (oneCharacter.Description.Length > 32_810 || !oneCharacter.Description.EndsWith("[Room description shortened.]"))
            return VerificationFailure.At();
        oneCharacter.Reset();
        // Untagged text is ignored while no part is open, so the room stays empty.
        oneCharacter.FeedText("An ordinary room\r\nWithout metadata\r\n");
        if (oneCharacter.HasRoom || oneCharacter.Description != "")
            return VerificationFailure.At();
        // The lowercase module name checks that the module match ignores case.
        oneCharacter.FeedGmcp("room.info", "{\"name\":\"On a hill\",\"desc\":\"Wind blows over the grass.\"}");
        if (oneCharacter.Title != "On a hill" || oneCharacter.Description != "Wind blows over the grass.")
            return VerificationFailure.At();
        // A new name without desc clears the old description.
        oneCharacter.FeedGmcp("Room.Info", "{\"name\":\"A cave\"}");
        if (oneCharacter.Title != "A cave" || oneCharacter.Description != "")
            return VerificationFailure.At();
        oneCharacter.FeedGmcp("Room.Info", "{\"num\":12,\"name\":\"A cave\",\"desc\":\"A narrow cave.\"}");
        oneCharacter.FeedGmcp("Room.Info", "{\"num\":12,\"name\":\"A cave\"}");
        if (oneCharacter.Description != "A narrow cave.") return VerificationFailure.At();
        oneCharacter.FeedGmcp("Room.Info", "{\"num\":13,\"name\":\"A cave\"}");
        if (oneCharacter.Description != "") return VerificationFailure.At();
        // Each payload is rejected in turn: invalid JSON, a non-object root, a non-string name,
        // and a key whose case differs from "name".
        foreach (string malformed in new[] { "{", "[]", "null", "{\"name\":14}", "{\"Name\":\"wrong case\"}" })
            oneCharacter.FeedGmcp("Room.Info", malformed);
        if (oneCharacter.Title != "A cave") return VerificationFailure.At();
        // A changed num with no name blanks both the title and the description.
        oneCharacter.FeedGmcp("Room.Info", "{\"num\":13,\"desc\":\"Old room text.\"}");
        oneCharacter.FeedGmcp("Room.Info", "{\"num\":14}");
        if (oneCharacter.Title != "" || oneCharacter.Description != "") return VerificationFailure.At();
        // Repeating num 14 with no other keys is not a room change, so the name and text stay.
        oneCharacter.FeedGmcp("Room.Info", "{\"num\":14,\"name\":\"New room\",\"desc\":\"New room text.\"}");
        oneCharacter.FeedGmcp("Room.Info", "{\"num\":14}");
        if (oneCharacter.Title != "New room" || oneCharacter.Description != "New room text.")
            return VerificationFailure.At();
        oneCharacter.Reset();
        if (oneCharacter.HasRoom || oneCharacter.Title.Length != 0)
            return VerificationFailure.At();
        var clientMode = new RoomTracker(winMoo: false);
        // Without winMoo the tags come without line breaks, and the M/N pair inside the
        // description must vanish and leave only its text.
        clientMode.FeedText("\x1CGSoA room\x1CGSp\x1CGSHBefore \x1CGSMan orc\x1CGSN after\x1CGSI");
        if (clientMode.Title != "A room" || clientMode.Description != "Before an orc after")
            return VerificationFailure.At();

        var store = new AppStore();
        var profile = new Legend.Native.Models.ConnectionProfile { Host = "test.game-host.example", Name = "Room verification", WizardFormat = "winmoo" };
        var game = new SessionWindow(profile, store) { Opacity = 0, ShowActivated = false, Width = 960, Height = 680 };
        try
        {
            game.Show();
            game.UpdateLayout();
            // The room panel must not exist until ShowRoom is called.
            if (game.FloatingControls.ContainsKey("room"))
                return VerificationFailure.At();
            game.ReceiveGameText(wizardText);
            game.ShowRoom();
            await Settle(game);
            var panel = game.FloatingControls["room"];
            // The panel body is a Border holding a Grid, and Single requires exactly one
            // RichTextBox in that grid.
            var output = ((Grid)((Border)panel.Body.Content).Child).Children.OfType<RichTextBox>().Single();
            string rendered = new TextRange(output.Document.ContentStart, output.Document.ContentEnd).Text;
            if (!rendered.Contains("The Lantern Hall") || !rendered.Contains("a red dragon") ||
                rendered.Contains("Outside capture") || rendered.Contains('\u001C'))
                return VerificationFailure.At();
            if (panel.CanSoftSnap || !panel.CanClose || !output.IsReadOnly ||
                !output.IsInactiveSelectionHighlightEnabled || !game.ProtectCommandFocus(output))
                return VerificationFailure.At();
            // Unrelated game text must not rebuild the document or clear the user's selection.
            var selected = rendered;
            output.SelectAll();
            game.ReceiveGameText("Unrelated game event.\r\n");
            if (new TextRange(output.Document.ContentStart, output.Document.ContentEnd).Text != selected ||
                output.Selection.IsEmpty)
                return VerificationFailure.At();

            // After growing and moving, the panel must still lie inside the workspace.
            panel.ResizeBy("bottom-right", 80, 50);
            panel.MoveBy(35, 25);
            await Settle(game);
            if (panel.Bounds.Bottom > game.PanelWorkspace.ActualHeight || panel.Bounds.Right > game.PanelWorkspace.ActualWidth)
                return VerificationFailure.At();
            FloatingControlChecks.Render(panel, "room-window");
            // Closing and reopening must keep the moved bounds, while ResetLayout must restore the
            // default bounds.
            var moved = panel.Bounds;
            panel.Close();
            game.ShowRoom();
            if (panel.Visibility != Visibility.Visible || panel.Bounds != moved)
                return VerificationFailure.At();
            panel.ResetLayout();
            if (panel.Bounds != game.DefaultControlBounds("room"))
                return VerificationFailure.At();
            game.Room.Reset();
            // An empty room must show the waiting placeholder; the || yields the failure result
            // only when that text is missing.
            return new TextRange(output.Document.ContentStart, output.Document.ContentEnd).Text.Contains("Waiting for room details") ||
                VerificationFailure.At();
        }
        finally { game.Close(); }
    }

    /// <summary>
    /// Layout runs first, then yielding at ApplicationIdle lets the dispatcher work queued at
    /// higher priority run, and layout runs again for what that work changed.
    /// </summary>
    private static async Task Settle(Window window)
    {
        window.UpdateLayout();
        await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
        window.UpdateLayout();
    }
}
