/*
 * Displays modal Windows message boxes with a fixed caption and only an OK button, calling
 * MessageBoxW from user32 with no owner window.
 */
using System;
using System.Runtime.InteropServices;

namespace RalveRia.Bootstrapper
{
    /// <summary>
    /// Shows native Windows message boxes.
    /// </summary>
    internal static class NativeDialog
    {
        private const string Caption = "SUPREME MU S6";
        private const uint MbOk = 0u;
        private const uint MbIconWarning = 48u;
        private const uint MbIconError = 16u;
        private const uint MbSetForeground = 65536u;

        /// <summary>
        /// The Unicode entry point is used so .NET strings pass unchanged; both callers ignore the
        /// returned button code.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "MessageBoxW", CharSet = CharSet.Unicode)]
        private static extern int MessageBox(nint window, string text, string caption, uint type);

        public static void ShowWarning(string message)
        {
            // The flags combine with OR: an OK button, the warning icon, and a request to bring
            // the box to the foreground because it has no owner window.
            MessageBox(IntPtr.Zero, message, Caption, MbOk | MbIconWarning | MbSetForeground);
        }

        public static void ShowError(string message)
        {
            MessageBox(IntPtr.Zero, message, Caption, MbOk | MbIconError | MbSetForeground);
        }
    }
}
