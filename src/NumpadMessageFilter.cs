using System.Runtime.InteropServices;
using System.Windows.Interop;
using Legend.Native.Services;

namespace Legend.Native;

/// <summary>
/// Reads keypad keys from the window's messages by scan code, so keypad macros work whatever the
/// NumLock state and the keys never reach the command bar as typed digits.
/// </summary>
internal sealed class NumpadMessageFilter : IDisposable
{
    private const int KeyDown = 0x0100, KeyUp = 0x0101, SystemKeyDown = 0x0104, SystemKeyUp = 0x0105;
    private readonly IntPtr _window;
    private readonly Func<bool> _canCapture;
    private readonly Func<ModifierKeys> _modifiers;
    private readonly Func<string, bool> _hasMacro;
    private readonly Action<string, bool> _invoke;

    internal NumpadMessageFilter(IntPtr window, Func<bool> canCapture, Func<ModifierKeys> modifiers,
        Func<string, bool> hasMacro, Action<string, bool> invoke)
    {
        _window = window;
        _canCapture = canCapture;
        _modifiers = modifiers;
        _hasMacro = hasMacro;
        _invoke = invoke;
        ComponentDispatcher.ThreadFilterMessage += Filter;
    }

    private void Filter(ref MSG message, ref bool handled)
    {
        if (!handled && message.hwnd == _window)
            handled = Process(message.message, message.lParam);
    }

    /// <summary>Runs the macro of a keypad key-down; true when the message belongs to a keypad macro.</summary>
    internal bool Process(int message, IntPtr lParam)
    {
        if (message is not (KeyDown or SystemKeyDown or KeyUp or SystemKeyUp)) return false;
        var bits = (long)lParam;
        var key = MacroKeys.NumpadFromScan((int)(bits >> 16) & 0xFF, (bits & 1L << 24) != 0);
        if (key is null || !_canCapture()) return false;
        var modifier = MacroKeys.ModifierName(_modifiers());
        if (modifier is null) return false;
        var id = MacroKeys.Id(key, modifier);
        if (!_hasMacro(id)) return false;
        if (message is KeyDown or SystemKeyDown) _invoke(id, (bits & 1L << 30) != 0);
        return true;
    }

    /// <summary>The modifier keys held down now, read from the keyboard rather than from the message queue.</summary>
    internal static ModifierKeys PhysicalModifiers()
    {
        var modifiers = ModifierKeys.None;
        if (GetAsyncKeyState(0x12) < 0) modifiers |= ModifierKeys.Alt;
        if (GetAsyncKeyState(0x10) < 0) modifiers |= ModifierKeys.Shift;
        if (GetAsyncKeyState(0x11) < 0) modifiers |= ModifierKeys.Control;
        return modifiers;
    }

    public void Dispose() => ComponentDispatcher.ThreadFilterMessage -= Filter;

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int key);
}
