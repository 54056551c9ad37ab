/*
 * Drives a live connection manager and a session window through editor drafts, direct reorders,
 * simulated drag-and-drop and close-and-reopen cycles, and reports the outcome as a bool. Run
 * builds a three-profile AppStore and snapshots its profiles, history and macro keys as JSON so
 * that later steps can be compared against those snapshots. It hands the same window, list and
 * store to CheckRoutedDrops partway through, so those drops act on the order Run has just set.
 * PumpAsync yields at idle priority so layout and state settle before each check reads them.
 * Exceptions are appended to a text file in the current directory, and the finally block closes
 * any window still referenced.
 */
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Legend.Native.Models;

namespace Legend.Native.Services;

internal static class ManagerPersistenceChecks
{
    /// <summary>
    /// The steps depend on each other: each reorder expects the order left by the one before it,
    /// and each reopen reads the layout saved by the previous close.
    /// </summary>
    internal static async Task<bool> Run()
    {
        // The first profile carries extra fields, history and a macro entry, so a move that
        // rebuilt or re-serialized profiles would show up in the snapshot comparisons.
        ConnectionProfile first = new()
        {
            Name = "First", Host = "one.test", Character = "Kept character", ConnectionLook = "wargale",
            AutoLog = true, LogFilePath = "kept.txt"
        };
        ConnectionProfile second = new() { Name = "Second", Host = "two.test" };
        ConnectionProfile third = new() { Name = "Third", Host = "three.test" };
        AppStore store = new() { Profiles = new List<ConnectionProfile> { first, second, third } };
        store.HistoryFor(first.Id).Add("kept command");
        store.MacroKeysProtected[first.Id.ToString()] = new Dictionary<string, string> { ["F1"] = "protected fixture" };
        // Per-Id JSON snapshots let the later check find any changed field on any profile,
        // whatever its position after the moves.
        Dictionary<Guid, string> originalProfiles = store.Profiles.ToDictionary(
            p => p.Id,
            p => JsonSerializer.Serialize(p));
        string originalHistory = JsonSerializer.Serialize(store.Histories);
        string originalMacros = JsonSerializer.Serialize(store.MacroKeysProtected);
        // The window variables are set to null after each deliberate close, so the finally block
        // closes only windows that are still open.
        MainWindow? manager = new(store);
        SessionWindow? session = null;
        try
        {
            manager.Show();
            await PumpAsync();
            // A fresh store has no layout until the manager closes, and the list must accept drops
            // before the drag checks can run.
            if (store.ConnectionManagerLayout is not null ||
                !((ListBox)manager.FindName("ProfilesList")!).AllowDrop)
            {
                return VerificationFailure.At();
            }

            ListBox list = (ListBox)manager.FindName("ProfilesList")!;
            list.SelectedItem = first;
            ((TextBox)manager.FindName("NameBox")!).Text = "Unsaved editor change";
            ((TextBox)manager.FindName("PortBox")!).Text = "unfinished port";
            // CaptureWorldEditor is private and is reached through reflection; it returns an
            // Action that is invoked after the selection changes.
            MethodInfo capture = typeof(MainWindow).GetMethod("CaptureWorldEditor", BindingFlags.Instance | BindingFlags.NonPublic)!;
            Action commitDraft = (Action)capture.Invoke(manager, null)!;
            // The check below expects the captured action to put the selection back on first, with
            // the unsaved Name and Port text still in the editor.
            list.SelectedItem = second;
            commitDraft();
            if (!ReferenceEquals(list.SelectedItem, first) ||
                ((TextBox)manager.FindName("PortBox")!).Text != "unfinished port" ||
                ((TextBox)manager.FindName("NameBox")!).Text != "Unsaved editor change")
            {
                return VerificationFailure.At();
            }

            // The target is an insertion slot from 0 to Count: moving first to 3 turns [first,
            // second, third] into [second, third, first].
            if (!manager.MoveWorld(first.Id, 3) ||
                !store.Profiles.Select(p => p.Id).SequenceEqual([second.Id, third.Id, first.Id]))
            {
                return VerificationFailure.At();
            }
            if (!ReferenceEquals(list.SelectedItem, first) ||
                ((TextBox)manager.FindName("NameBox")!).Text != "Unsaved editor change")
            {
                return VerificationFailure.At();
            }

            // Moving first to 0 gives [first, second, third], and moving third to 1 then gives
            // [first, third, second].
            if (!manager.MoveWorld(first.Id, 0) ||
                !manager.MoveWorld(third.Id, 1) ||
                !store.Profiles.Select(p => p.Id).SequenceEqual([first.Id, third.Id, second.Id]))
            {
                return VerificationFailure.At();
            }

            string originalOrder = JsonSerializer.Serialize(store.Profiles);
            // Each case must return false and leave the order unchanged: an unknown Id, slot -1,
            // slot Count+1 (4), and slots 0 and 1, which are where first already sits.
            foreach ((Guid movedId, int target) in new (Guid, int)[]
            {
                (Guid.NewGuid(), 0), (first.Id, -1), (first.Id, store.Profiles.Count + 1),
                (first.Id, 0), (first.Id, 1)
            })
            {
                if (manager.MoveWorld(movedId, target) ||
                    JsonSerializer.Serialize(store.Profiles) != originalOrder)
                {
                    return VerificationFailure.At();
                }
            }
            // Moves leave every saved profile, the history and the macro keys untouched.
            if (store.Profiles.Any(p => JsonSerializer.Serialize(p) != originalProfiles[p.Id]) ||
                JsonSerializer.Serialize(store.Histories) != originalHistory ||
                JsonSerializer.Serialize(store.MacroKeysProtected) != originalMacros)
            {
                return VerificationFailure.At();
            }

            // The drops start from [first, third, second] and leave that same order behind, which
            // the reopen check below relies on.
            if (!CheckRoutedDrops(manager, list, store, first, second, third))
            {
                return VerificationFailure.At();
            }

            // Switching from an existing world to New leaves no active identity,
            // but the unfinished form remains local until the person chooses Add.
            list.SelectedItem = null;
            ((TextBox)manager.FindName("NameBox")!).Text = "Unfinished new world";
            // The action is captured while nothing is selected, so invoking it after third is
            // selected should clear the selection again.
            Action commitNew = (Action)capture.Invoke(manager, null)!;
            list.SelectedItem = third;
            commitNew();
            // Second sits at index 2; moving it to 0 gives [second, first, third], and moving it
            // to 3 restores [first, third, second].
            if (!manager.MoveWorld(second.Id, 0) ||
                !manager.MoveWorld(second.Id, 3) ||
                list.SelectedItem is not null ||
                ((TextBox)manager.FindName("NameBox")!).Text != "Unfinished new world")
            {
                return VerificationFailure.At();
            }

            // Resize the manager, then reopen it from Store.ConnectionManagerLayout.
            manager.Width = Math.Min(1100, Math.Max(manager.MinWidth, SystemParameters.WorkArea.Width));
            manager.Height = Math.Min(740, Math.Max(manager.MinHeight, SystemParameters.WorkArea.Height));
            await PumpAsync();
            double width = manager.ActualWidth, height = manager.ActualHeight;
            // A cancelled close must not save a layout and must leave the window visible.
            CancelEventHandler rejectClose = (_, e) => e.Cancel = true;
            manager.Closing += rejectClose;
            manager.Close();
            if (store.ConnectionManagerLayout is not null || !manager.IsVisible)
            {
                return VerificationFailure.At();
            }

            // Once the handler is removed, the close goes ahead and is expected to write
            // ConnectionManagerLayout into the store.
            manager.Closing -= rejectClose;
            manager.Close();
            manager = null;
            WindowLayout? savedLayout = store.ConnectionManagerLayout;
            // A tolerance of one unit absorbs rounding between the actual size and the stored
            // size.
            if (savedLayout is null ||
                Math.Abs(savedLayout.Width - width) > 1 ||
                Math.Abs(savedLayout.Height - height) > 1 ||
                savedLayout.IsMaximized)
            {
                return VerificationFailure.At();
            }

            // The JSON round trip stands in for reloading the store from disk, so the new window
            // reads only what was serialized.
            AppStore copy = JsonSerializer.Deserialize<AppStore>(JsonSerializer.Serialize(store))!;
            manager = new MainWindow(copy);
            manager.Show();
            await PumpAsync();
            if (Math.Abs(manager.ActualWidth - width) > 1 ||
                Math.Abs(manager.ActualHeight - height) > 1 ||
                !copy.Profiles.Select(p => p.Id).SequenceEqual([first.Id, third.Id, second.Id]) ||
                copy.HistoryFor(first.Id).Single() != "kept command")
            {
                return VerificationFailure.At();
            }

            // A maximized manager that is then minimized is remembered as maximized,
            // and the remembered dimensions survive it.
            manager.WindowState = WindowState.Maximized;
            await PumpAsync();
            manager.WindowState = WindowState.Minimized;
            await PumpAsync();
            manager.Close();
            manager = null;
            // Width and height are compared with the normal size measured earlier, so they must
            // still hold the normal bounds rather than the maximized or minimized ones.
            WindowLayout? maximizedLayout = copy.ConnectionManagerLayout;
            if (maximizedLayout is null || !maximizedLayout.IsMaximized ||
                Math.Abs(maximizedLayout.Width - width) > 1 || Math.Abs(maximizedLayout.Height - height) > 1)
            {
                return VerificationFailure.At();
            }
            manager = new MainWindow(JsonSerializer.Deserialize<AppStore>(JsonSerializer.Serialize(copy))!);
            manager.Show();
            await PumpAsync();
            if (manager.WindowState != WindowState.Maximized)
            {
                return VerificationFailure.At();
            }
            // Restoring from the reopened maximized state should return the window to the
            // remembered normal size.
            manager.WindowState = WindowState.Normal;
            await PumpAsync();
            if (Math.Abs(manager.ActualWidth - width) > 1 ||
                Math.Abs(manager.ActualHeight - height) > 1)
            {
                return VerificationFailure.At();
            }

            // A saved position on a disconnected monitor is clamped back onscreen
            // before reopening.
            manager.Close();
            manager = null;
            // This store holds only a layout far outside any screen, so the reopened window has to
            // be moved back within the virtual screen.
            AppStore offscreen = new()
            {
                ConnectionManagerLayout = new WindowLayout
                {
                    Left = 1_000_000, Top = -1_000_000, Width = 900, Height = 650
                }
            };
            manager = new MainWindow(offscreen);
            manager.Show();
            await PumpAsync();
            // The window must fit horizontally inside the virtual screen, and its top edge plus 60
            // units must lie within the vertical extent.
            if (manager.Left < SystemParameters.VirtualScreenLeft ||
                manager.Left + manager.Width > SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth ||
                manager.Top < SystemParameters.VirtualScreenTop ||
                manager.Top + 60 > SystemParameters.VirtualScreenTop +
                    SystemParameters.VirtualScreenHeight)
            {
                return VerificationFailure.At();
            }

            manager.Close();
            manager = null;
            // The session window gets the same store copy; its own size is recorded and compared
            // after it reopens from a round-tripped copy.
            session = new SessionWindow(second, copy) { Width = 940, Height = 650 };
            session.Show();
            await PumpAsync();
            double gameWidth = session.ActualWidth, gameHeight = session.ActualHeight;
            session.Close();
            session = null;
            session = new SessionWindow(second, JsonSerializer.Deserialize<AppStore>(JsonSerializer.Serialize(copy))!);
            session.Show();
            await PumpAsync();
            // Because && binds tighter than ||, VerificationFailure.At is called only when one of
            // the three comparisons fails. The last comparison confirms that the session window
            // left the manager layout unchanged.
            return Math.Abs(session.ActualWidth - gameWidth) <= 1 &&
                Math.Abs(session.ActualHeight - gameHeight) <= 1 &&
                Math.Abs(copy.ConnectionManagerLayout!.Width - width) <= 1 || VerificationFailure.At();
        }
        catch (Exception ex)
        {
            // Exceptions thrown by CheckRoutedDrops also land here, including the one for an
            // unexpected drag parameter type.
            File.AppendAllText(Path.Combine(Environment.CurrentDirectory, "native-verification-errors.txt"),
                "Manager persistence: " + ex + "\n");
            return VerificationFailure.At();
        }
        finally
        {
            session?.Close();
            manager?.Close();
        }
    }

    /// <summary>
    /// Drives DragOver and Drop through real ListBoxItem containers. It sets the window's private
    /// active-drag field to act as if a card drag had started, and the field is cleared on exit.
    /// </summary>
    private static bool CheckRoutedDrops(MainWindow manager, ListBox list, AppStore store,
        ConnectionProfile first, ConnectionProfile second, ConnectionProfile third)
    {
        // Layout must run before containers can be looked up by index.
        list.UpdateLayout();
        FieldInfo dragField = typeof(MainWindow).GetField("_activeWorldDrag", BindingFlags.Instance | BindingFlags.NonPublic)!;
        Guid token = Guid.NewGuid();
        // WorldCardDrag is built from a profile Id and a token string; the drop handler compares
        // that string with the dropped data.
        ConstructorInfo tokenConstructor = typeof(MainWindow)
            .GetNestedType("WorldCardDrag", BindingFlags.NonPublic)!
            .GetConstructor([typeof(Guid), typeof(string)])!;
        // DragEventArgs has no public constructor, so the one that takes an IDataObject is found
        // by reflection.
        ConstructorInfo eventConstructor = typeof(DragEventArgs).GetConstructors(
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
            .First(c => c.GetParameters().Any(p => p.ParameterType == typeof(IDataObject)));
        // The arguments are filled by parameter type, so the helper does not depend on the
        // constructor's parameter order.
        DragEventArgs drag(IDataObject data, bool after, RoutedEvent routed)
        {
            int coordinate = 0;
            object[] arguments = eventConstructor.GetParameters().Select<ParameterInfo, object>(p =>
            {
                if (p.ParameterType == typeof(IDataObject)) return data;
                if (p.ParameterType == typeof(DragDropKeyStates)) return DragDropKeyStates.LeftMouseButton;
                if (p.ParameterType == typeof(DragDropEffects)) return DragDropEffects.Move;
                if (p.ParameterType == typeof(DependencyObject)) return list;
                // A Y of ±10000 puts the pointer far above or below the card, so the drop clearly
                // lands before or after it.
                if (p.ParameterType == typeof(Point)) return new Point(10, after ? 10000 : -10000);
                // The first double is taken as X (10); any later double gets the same far-off Y as
                // the Point.
                if (p.ParameterType == typeof(double)) return ++coordinate == 1 ? 10.0 : after ? 10000.0 : -10000.0;
                // Any other parameter type throws, which ends the run through Run's catch block.
                throw new InvalidOperationException("Unexpected drag event parameter: " + p.ParameterType);
            }).ToArray();
            DragEventArgs result = (DragEventArgs)eventConstructor.Invoke(arguments);
            result.RoutedEvent = routed;
            return result;
        }
        DragEventArgs dispatch(IDataObject data, int target, bool after, RoutedEvent routed)
        {
            // Scrolling and running layout make sure a container exists at the target index, even
            // when the list virtualizes its items.
            list.ScrollIntoView(store.Profiles[target]);
            list.UpdateLayout();
            ListBoxItem container = (ListBoxItem)list.ItemContainerGenerator.ContainerFromIndex(target);
            DragEventArgs args = drag(data, after, routed);
            container.RaiseEvent(args);
            return args;
        }
        try
        {
            // A drag without the app-owned token (an external or stale drag) cannot move a card.
            string unchanged = JsonSerializer.Serialize(store.Profiles);
            // Plain text with no token must be answered with Effects None and must leave the order
            // unchanged.
            if (dispatch(new DataObject(DataFormats.UnicodeText, "external card"), 0, false, DragDrop.DropEvent).Effects != DragDropEffects.None ||
                JsonSerializer.Serialize(store.Profiles) != unchanged)
            {
                return false;
            }

            // A foreign token is refused by Drop as well.
            dragField.SetValue(manager, tokenConstructor.Invoke([second.Id, token.ToString("N")]));
            DataObject wrong = new();
            wrong.SetData("Legend.SavedWorld.v1", "wrong token");
            if (dispatch(wrong, 0, false, DragDrop.DropEvent).Effects != DragDropEffects.None ||
                JsonSerializer.Serialize(store.Profiles) != unchanged)
            {
                return false;
            }

            // The matching token is accepted by the DragOver preview and then by
            // Drop above the first card, which moves the dragged card before it.
            DataObject valid = new();
            valid.SetData("Legend.SavedWorld.v1", token.ToString("N"));
            // From [first, third, second], dropping second above index 0 gives [second, first,
            // third].
            if (dispatch(valid, 0, false, DragDrop.DragOverEvent).Effects != DragDropEffects.Move ||
                dispatch(valid, 0, false, DragDrop.DropEvent).Effects != DragDropEffects.Move ||
                !store.Profiles.Select(p => p.Id).SequenceEqual([second.Id, first.Id, third.Id]))
            {
                return false;
            }

            // Dropping below the last card moves the dragged card to the end.
            dragField.SetValue(manager, tokenConstructor.Invoke([first.Id, token.ToString("N")]));
            if (dispatch(valid, 2, true, DragDrop.DropEvent).Effects != DragDropEffects.Move ||
                !store.Profiles.Select(p => p.Id).SequenceEqual([second.Id, third.Id, first.Id]))
            {
                return false;
            }

            // Direct moves after the drops keep the unsaved editor text.
            if (!manager.MoveWorld(first.Id, 0) ||
                !manager.MoveWorld(second.Id, 3) ||
                ((TextBox)manager.FindName("NameBox")!).Text != "Unsaved editor change")
            {
                return false;
            }
            return true;
        }
        finally
        {
            // The field is cleared even when a check fails, so later steps never see a drag in
            // progress.
            dragField.SetValue(manager, null);
        }
    }

    /// <summary>
    /// Yielding at ApplicationIdle resumes only after pending higher-priority dispatcher work, such
    /// as layout and render, has run.
    /// </summary>
    internal static async Task PumpAsync() => await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
}
