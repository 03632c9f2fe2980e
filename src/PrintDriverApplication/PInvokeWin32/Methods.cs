using System;
using System.Runtime.InteropServices;
using System.Text;
using DocuSign.PrintDriverApplication.PInvokeWin32.Datastructures;

namespace DocuSign.PrintDriverApplication.PInvokeWin32
{
    /// <summary>
    /// Window functions of user32.
    /// </summary>
    public static class Methods
    {
        /// <summary>
        /// Called for each window of the thread; returning false stops the enumeration.
        /// </summary>
        public delegate bool EnumThreadDelegate(IntPtr hWnd, IntPtr lParam);

        [DllImport("user32.dll")]
        public static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        public static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, ref CopyData lParam);

        [DllImport("user32.dll")]
        public static extern bool EnumThreadWindows(int dwThreadId, EnumThreadDelegate lpfn, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);
    }
}
