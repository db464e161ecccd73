/*
 * P/Invoke declarations for user32 window functions that find windows by class or title, show
 * them, bring them to the foreground and read a window's title.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

internal static class NativeMethods
{
    [DllImport("User32.dll", EntryPoint = "FindWindow")]
    public static extern IntPtr FindWindow(string className, string windowName);

    [DllImport("user32.dll", EntryPoint = "FindWindowEx")]
    public static extern IntPtr FindWindowEx(IntPtr parent, IntPtr childAfter, string className, string windowName);

    [DllImport("User32.dll", EntryPoint = "ShowWindowAsync")]
    public static extern int ShowWindowAsync(IntPtr handle, int command);

    [DllImport("User32.dll", EntryPoint = "SetForegroundWindow")]
    public static extern int SetForegroundWindow(IntPtr handle);

    /// <summary>
    /// Copies at most maxCount characters, counting the terminating null, into the caller-sized
    /// StringBuilder and returns the number copied.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetWindowText")]
    public static extern int GetWindowText(IntPtr handle, StringBuilder text, int maxCount);
}
