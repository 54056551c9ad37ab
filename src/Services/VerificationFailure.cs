/*
 * Appends the local time in round-trip "O" format and the caller's file name and line, filled in
 * by the caller-info attributes, to native-verification-errors.txt in the working directory, then
 * returns false.
 */
using System;
using Legend.Native.Services;

namespace Legend.Native.Services;

internal static class VerificationFailure
{
    public static bool At([System.Runtime.CompilerServices.CallerFilePath] string file = "", [System.Runtime.CompilerServices.CallerLineNumber] int line = 0)
    {
        System.IO.File.AppendAllText(System.IO.Path.Combine(Environment.CurrentDirectory, "native-verification-errors.txt"), $"{DateTime.Now:O} {System.IO.Path.GetFileName(file)}:{line}\n");
        return false;
    }
}
