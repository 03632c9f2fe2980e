using System;
using System.Runtime.InteropServices;

namespace DocuSign.PrintDriverApplication.PInvokeWin32.Datastructures
{
    /// <summary>
    /// Layout matches Win32 CREDENTIALW, so the field order and types must stay as they are.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct NativeCredential
    {
        public UInt32 Flags;
        public CredentialType Type;
        public IntPtr TargetName;
        public IntPtr Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        /// <summary>
        /// Byte count of the block at CredentialBlob.
        /// </summary>
        public UInt32 CredentialBlobSize;
        public IntPtr CredentialBlob;
        public PersistanceType Persist;
        public UInt32 AttributeCount;
        public IntPtr Attributes;
        public IntPtr TargetAlias;
        public IntPtr UserName;
    }
}
