/*
 * Drives NumpadMessageFilter with made-up thread messages and checks which ones it takes. Send
 * raises a MSG through ComponentDispatcher.RaiseThreadMessage and reports whether a handler marked
 * it handled. The filter gets an invented window handle, capture and modifier callbacks that read
 * local variables, a binding test, and a callback that records each invoked id with its repeat
 * flag. Messages that must be taken and messages that must pass are sent in turn, and the recorded
 * calls are compared with the expected list at the end.
 */
using System.Windows.Input;
using System.Windows.Interop;

namespace Legend.Native.Services;

/// <summary>
/// The keypad hook turns keypad scan codes sent to its own window into macros whatever the NumLock
/// state, including auto-repeat and Numpad Enter; it leaves the cursor keys, the main Enter key,
/// typed characters, other windows and unbound keys alone, and stops once disposed.
/// </summary>
internal static class NumpadMessageChecks
{
    /// <summary>
    /// The Win32 values of WM_KEYDOWN, WM_KEYUP, WM_CHAR and WM_SYSKEYDOWN.
    /// </summary>
    private const int KeyDown = 0x0100, KeyUp = 0x0101, Character = 0x0102, SystemKeyDown = 0x0104;

    /// <summary>
    /// Builds lParam in the Win32 layout: repeat count 1 in the low bits, scan code from bit 16,
    /// the extended-key flag at bit 24 and the previous-state flag at bit 30. Scan 72 with repeat
    /// gives 1 | 0x480000 | 0x40000000 = 0x40480001.
    /// </summary>
    private static IntPtr KeyParameter(int scan, bool extended = false, bool repeat = false) =>
        1 | scan << 16 | (extended ? 1 << 24 : 0) | (repeat ? 1 << 30 : 0);

    private static bool Send(IntPtr window, int message, IntPtr parameter)
    {
        var msg = new MSG { hwnd = window, message = message, lParam = parameter };
        return ComponentDispatcher.RaiseThreadMessage(ref msg);
    }

    public static Task<bool> Run()
    {
        var window = new IntPtr(0x4C47);
        var invoked = new List<(string Id, bool Repeat)>();
        var modifiers = ModifierKeys.None;
        var capture = true;
        using (new NumpadMessageFilter(window, () => capture, () => modifiers,
                   id => MacroKeys.DefaultAction(id) != null || id == "Alt+NumPad8", (id, repeat) => invoked.Add((id, repeat))))
        {
            // Each must be handled: scan 72 without the extended flag (keypad 8) down, up and
            // repeated, extended 28 (Numpad Enter), and 78 (keypad plus). The key-up adds nothing
            // to the recorded list.
            if (!Send(window, KeyDown, KeyParameter(72)) || !Send(window, KeyUp, KeyParameter(72)) || !Send(window, KeyDown, KeyParameter(72, repeat: true))
                || !Send(window, KeyDown, KeyParameter(28, extended: true)) || !Send(window, KeyDown, KeyParameter(78)))
                return Task.FromResult(VerificationFailure.At());
            // Each must pass through: extended 72 (Up arrow), plain 28 (main Enter), a WM_CHAR, a
            // message for a different handle, and scan 74, which the binding test does not accept.
            if (Send(window, KeyDown, KeyParameter(72, extended: true)) || Send(window, KeyDown, KeyParameter(28)) || Send(window, Character, KeyParameter(72))
                || Send(new IntPtr(0x4C48), KeyDown, KeyParameter(72)) || Send(window, KeyDown, KeyParameter(74)))
                return Task.FromResult(VerificationFailure.At());
            modifiers = ModifierKeys.Alt;
            // With Alt held, the system key-down for keypad 8 becomes Alt+NumPad8, which the
            // binding test accepts. Scan 73 with Alt is not bound and must pass.
            if (!Send(window, SystemKeyDown, KeyParameter(72)) || Send(window, SystemKeyDown, KeyParameter(73)))
                return Task.FromResult(VerificationFailure.At());
            modifiers = ModifierKeys.Alt | ModifierKeys.Shift;
            // Alt+Shift+NumPad8 is not bound, so it must pass.
            if (Send(window, SystemKeyDown, KeyParameter(72))) return Task.FromResult(VerificationFailure.At());
            modifiers = ModifierKeys.None;
            // While the capture callback returns false, even a bound key must pass.
            capture = false;
            if (Send(window, KeyDown, KeyParameter(72))) return Task.FromResult(VerificationFailure.At());
            capture = true;
        }
        // After disposal the filter no longer takes messages.
        if (Send(window, KeyDown, KeyParameter(72))) return Task.FromResult(VerificationFailure.At());
        // Order matters: the repeated keypad 8 must be recorded with repeat true, and nothing that
        // passed through may appear.
        return Task.FromResult(invoked.SequenceEqual([("NumPad8", false), ("NumPad8", true), ("NumEnter", false), ("Add", false), ("Alt+NumPad8", false)])
            || VerificationFailure.At());
    }
}
