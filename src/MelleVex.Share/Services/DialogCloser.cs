/*
 * Closes dialog boxes owned by the calling thread through Win32 calls. Close enumerates that
 * thread's top-level windows. For each window, checkWindow reads the class name and sends message
 * 0x10 to any window whose class is #32770. It then returns true so the enumeration continues.
 * Windows of other threads are not touched.
 */
using System;
using System.Runtime.InteropServices;

namespace MelleVex.Share.Services
{
    internal static class DialogCloser
    {
        private delegate bool EnumThreadWndProc(IntPtr hWnd, IntPtr lp);

        [DllImport("user32.dll")]
        private static extern bool EnumThreadWindows(int tid, EnumThreadWndProc callback, IntPtr lp);

        [DllImport("kernel32.dll")]
        private static extern int GetCurrentThreadId();

        [DllImport("user32.dll")]
        private static extern int GetClassName(IntPtr hWnd, System.Text.StringBuilder buffer, int buflen);

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wp, IntPtr lp);

        public static void Close()
        {
            EnumThreadWndProc callback = new EnumThreadWndProc(checkWindow);
            EnumThreadWindows(GetCurrentThreadId(), callback, IntPtr.Zero);
            // Keeps the delegate reachable until EnumThreadWindows has returned, so it isn't
            // collected while native code still calls it.
            GC.KeepAlive(callback);
        }
        private static bool checkWindow(IntPtr hWnd, IntPtr lp)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder(260);
            GetClassName(hWnd, sb, sb.Capacity);
            if (sb.ToString() == "#32770") SendMessage(hWnd, 0x10, IntPtr.Zero, IntPtr.Zero);
            return true;
        }
    }
}
