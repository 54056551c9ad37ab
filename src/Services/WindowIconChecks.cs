/*
 * Checks that each given WPF window has an icon decoder whose frames have exactly the ten listed
 * widths. It also checks that the native window answers message 0x7f with a nonzero result for
 * parameters 0 and 1. The first failing window returns VerificationFailure.At() and writes no
 * report; otherwise a JSON summary is written to the working directory.
 */
using System.Text.Json;

namespace Legend.Native.Services;

internal static class WindowIconChecks
{
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SendMessageW")]
    private static extern nint SendMessage(nint window, uint message, nint parameter, nint data);

    internal static bool Run(IEnumerable<System.Windows.Window> windows)
    {
        int[] expected = [16, 20, 24, 32, 40, 48, 64, 96, 128, 256];
        var checks = new List<object>();
        foreach (var window in windows)
        {
            // Widths are sorted before the comparison, so frame order does not matter, but
            // duplicate or extra sizes fail.
            if (window.Icon is not System.Windows.Media.Imaging.BitmapFrame { Decoder.Frames: var frames } frame ||
                !frames.Select(image => image.PixelWidth).Order().SequenceEqual(expected))
                return VerificationFailure.At();
            var hwnd = new System.Windows.Interop.WindowInteropHelper(window).Handle;
            if (hwnd == nint.Zero || SendMessage(hwnd, 0x7f, 0, 0) == 0 || SendMessage(hwnd, 0x7f, 1, 0) == 0)
                return VerificationFailure.At();
            checks.Add(new { Title = window.Title, Frames = expected, SmallSelected = true, BigSelected = true });
        }
        System.IO.File.WriteAllText(System.IO.Path.Combine(Environment.CurrentDirectory, "window-icon-checks.json"), JsonSerializer.Serialize(new { Passed = true, Windows = checks }, new JsonSerializerOptions { WriteIndented = true }));
        return true;
    }
}
