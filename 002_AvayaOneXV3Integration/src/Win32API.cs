namespace AvayaOneXV3Integration
{
    using System;
    using System.Runtime.InteropServices;
    using System.Text;

    /// <summary>
    /// The user32 window functions used to find the softphone's main window and bring it to the front.
    /// </summary>
    internal static class Win32API
    {
        [DllImport("user32.dll")]
        public static extern IntPtr FindWindowEx(IntPtr hwndParent, IntPtr hwndChildAfter, string lpszClass, string lpszWindow);

        [DllImport("user32.dll")]
        public static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

        [DllImport("user32.dll")]
        public static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);
    }
}
