/*
 * Runs focus checks on a hidden session window and returns false-or-failure through
 * VerificationFailure.At() at the first expectation that does not hold. It first confirms
 * AutoFocusCommand is on both for new settings and for settings deserialized from an empty object.
 * It then probes CanRestoreCommandFocus and ProtectCommandFocus against plain, editing, menu and
 * keyboard-adjusting controls, a live output selection and a disabled window. Every window shares
 * one AppStore, so turning the setting off on it must reach the appearance and options windows.
 * The options window's save must turn it back on. The session window is closed in the finally
 * block whatever the outcome.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using Legend.Native.Models;

namespace Legend.Native.Services;

internal static class CommandFocusChecks
{
    public static bool Run()
    {
        var settings = new LegendSettings();
        if (!settings.AutoFocusCommand)
        {
            return VerificationFailure.At();
        }
        // Deserializing "{}" shows the default holds when the stored JSON lacks the property
        // entirely.
        var restored = System.Text.Json.JsonSerializer.Deserialize<LegendSettings>("{}");
        if (restored is null || !restored.AutoFocusCommand)
        {
            return VerificationFailure.At();
        }

        var store = new AppStore();
        var profile = new ConnectionProfile();
        // ShowActivated false and Opacity 0 let the window be shown and laid out without taking
        // focus or being seen.
        var game = new SessionWindow(profile, store) { ShowActivated = false, Opacity = 0 };
        try
        {
            game.Show();
            game.UpdateLayout();
            var input = (TextBox)game.FindName("CommandBox");
            var output = (RichTextBox)game.FindName("Output");
            var unrelated = new Button { Content = "Panel" };
            // With the flag set, both an unrelated button and the output pane must allow restore.
            // The three other flag forms must each refuse it for the button.
            if (!game.CanRestoreCommandFocus(unrelated, true)
                || !game.CanRestoreCommandFocus(output, true))
            {
                return VerificationFailure.At();
            }
            if (game.CanRestoreCommandFocus(unrelated, false)
                || game.CanRestoreCommandFocus(unrelated, true, true)
                || game.CanRestoreCommandFocus(unrelated, true, false, true))
            {
                return VerificationFailure.At();
            }

            // Editing, list, slider, thumb, menu, hyperlink and window elements must each count as
            // protected. The command box itself and a plain button must not.
            DependencyObject[] protectedControls =
            [
                new TextBox(), new RichTextBox(), new PasswordBox(), new ComboBox(), new ListBox(),
                new Slider(), new System.Windows.Controls.Primitives.Thumb(), new Menu(), new MenuItem(),
                new ContextMenu(), new Hyperlink(), new Window()
            ];
            foreach (var control in protectedControls)
            {
                if (!game.ProtectCommandFocus(control))
                {
                    return VerificationFailure.At();
                }
            }
            if (game.ProtectCommandFocus(input) || game.ProtectCommandFocus(unrelated))
            {
                return VerificationFailure.At();
            }

            // Each keyboard-adjust item on the Hands panel's context menu must enter adjusting
            // mode, protect and block restore, and show an "Enter or Esc" hint.
            // FinishKeyboardAdjustment must undo all of this before the next label runs.
            var hands = game.FloatingControls[FloatingPanel.Hands];
            foreach (var label in new[] { "Move with arrow keys", "Resize with arrow keys" })
            {
                hands.ContextMenu!.Items.OfType<MenuItem>().Single(item => item.Header?.ToString() == label)
                    .RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
                if (!hands.IsKeyboardAdjusting || !game.ProtectCommandFocus(hands)
                    || game.CanRestoreCommandFocus(hands, true)
                    || !((TextBlock)game.FindName("StateText")).Text.Contains("Enter or Esc"))
                {
                    return VerificationFailure.At();
                }
                hands.FinishKeyboardAdjustment();
                if (hands.IsKeyboardAdjusting || game.ProtectCommandFocus(hands)
                    || !game.CanRestoreCommandFocus(hands, true))
                {
                    return VerificationFailure.At();
                }
            }

            // A plain button becomes protected once it sits inside a menu item. The items are
            // cleared so the same button acts as an unrelated target again below.
            var menu = new MenuItem { Header = "Menu" };
            menu.Items.Add(unrelated);
            if (!game.ProtectCommandFocus(unrelated))
            {
                return VerificationFailure.At();
            }
            menu.Items.Clear();

            // While output text is selected, restore must be refused for the output and for any
            // other target.
            game.ReceiveGameText("A passage to select.\r\n");
            output.SelectAll();
            if (game.CanRestoreCommandFocus(output, true) || game.CanRestoreCommandFocus(unrelated, true))
            {
                return VerificationFailure.At();
            }
            // Collapsing the selection to the document end removes it, so the following refusal
            // can only come from the disabled window.
            output.Selection.Select(output.Document.ContentEnd, output.Document.ContentEnd);
            game.IsEnabled = false;
            if (game.CanRestoreCommandFocus(unrelated, true))
            {
                return VerificationFailure.At();
            }
            game.IsEnabled = true;

            // With the setting off on the shared store, restore is refused. Opening and closing
            // the appearance window, or a JSON round trip of the store, must not switch it back
            // on.
            store.Settings.AutoFocusCommand = false;
            if (game.CanRestoreCommandFocus(unrelated, true))
            {
                return VerificationFailure.At();
            }
            var appearance = new AppearanceWindow(store) { ShowActivated = false, Opacity = 0 };
            appearance.Show();
            appearance.Close();
            if (store.Settings.AutoFocusCommand || System.Text.Json.JsonSerializer.Deserialize<AppStore>(
                    System.Text.Json.JsonSerializer.Serialize(store))!.Settings.AutoFocusCommand)
            {
                return VerificationFailure.At();
            }

            var options = new OptionsWindow(store) { ShowActivated = false, Opacity = 0 };
            if (((CheckBox)options.FindName("AutoFocusCommandBox")).IsChecked != false)
            {
                return VerificationFailure.At();
            }
            // ShowDialog blocks in its own message loop, so the toggle and Save click are queued
            // with BeginInvoke to run inside that loop; called directly, they would run before the
            // dialog exists or after it closes.
            options.Dispatcher.BeginInvoke(() =>
            {
                ((CheckBox)options.FindName("AutoFocusCommandBox")).IsChecked = true;
                ((Button)options.FindName("SaveOptionsButton")).RaiseEvent(
                    new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            });
            return options.ShowDialog() == true && store.Settings.AutoFocusCommand || VerificationFailure.At();
        }
        finally
        {
            game.Close();
        }
    }
}
