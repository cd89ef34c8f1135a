/*
 * Declares user32 P/Invoke calls used to find a child window and set its text.
 */
using System;
using System.Runtime.InteropServices;

namespace App.Utilities
{
    public static class xwin32
    {
        public const int WM_SETREDRAW = 0x000B;
        public const int WM_SETTEXT = 0x000C;

        [DllImport("user32", EntryPoint = "SendMessage")]
        public static extern int SendMessage(IntPtr hwnd, int msg, int wparam, IntPtr lparam);
        [DllImport("user32", EntryPoint = "SendMessage")]
        public static extern int SendMessage(IntPtr hwnd, int msg, int wparam, string lparam);
        /// <summary>
        /// Bound to FindWindowEx: it searches the children of hwndparent after hwndchildafter for a
        /// class and caption, and a null caption matches any.
        /// </summary>
        [DllImport("user32", EntryPoint = "FindWindowEx")]
        public static extern IntPtr FindWindow(IntPtr hwndparent, IntPtr hwndchildafter, string cls, string caption);
        [DllImport("user32", EntryPoint = "HideCaret")]
        public static extern int HideCaret(IntPtr hwnd);

        public static bool SetWindowText(IntPtr hwnd, string text)
        {
            // WM_SETTEXT returns TRUE, which is 1, on success, so any other result gives false.
            return SendMessage(hwnd, WM_SETTEXT, 0, text) == 1;
        }
    }
}
