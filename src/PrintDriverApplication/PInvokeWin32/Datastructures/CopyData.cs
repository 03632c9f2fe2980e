/*
 * Groups a pointer-sized tag, a byte count and a data pointer.
 */
using System;

namespace DocuSign.PrintDriverApplication.PInvokeWin32.Datastructures
{
    public struct CopyData
    {
        public IntPtr dwData;
        public Int32 cbData;
        public IntPtr lpData;
    }
}
