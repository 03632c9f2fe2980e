/*
 * Reads, writes and deletes generic Windows credential entries through the advapi32 Cred
 * functions, keyed by Target. Target must be set before any call. Save copies the strings into
 * unmanaged memory, builds a NativeCredential and frees that memory afterwards. Load and Exists
 * read the entry the system allocates and release it with CredFree.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using DocuSign.PrintDriverApplication.PInvokeWin32.Datastructures;

namespace DocuSign.PrintDriverApplication.PInvokeWin32
{
    /// <summary>
    /// A generic entry in the Windows credential store, found by its Target.
    /// </summary>
    public class Credential : IDisposable
    {
        public string Target { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        /// <summary>
        /// Written to Persist by Save and replaced from the stored entry by Load.
        /// </summary>
        public PersistanceType PersistanceType { get; set; }

        [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredWrite(ref NativeCredential credential, UInt32 flags);

        [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredRead(string target, CredentialType type, int reservedFlag, out IntPtr credential);

        [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredDelete(string target, CredentialType type, int flags);

        /// <summary>
        /// Releases the buffer from a successful CredRead. Each successful read is paired with
        /// exactly one call.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern void CredFree(IntPtr buffer);

        /// <summary>
        /// Writes Username and Password under Target, replacing any entry already there.
        /// </summary>
        public void Save()
        {
            // Strings are copied as UTF-16, so the blob size is in bytes. For example, "abc" gives
            // 6, and a null Password counts as 0.
            NativeCredential credential = new NativeCredential
            {
                Type = CredentialType.Generic,
                Persist = PersistanceType,
                TargetName = Marshal.StringToCoTaskMemUni(Target),
                UserName = Marshal.StringToCoTaskMemUni(Username),
                CredentialBlob = Marshal.StringToCoTaskMemUni(Password),
                CredentialBlobSize = (UInt32)((Password ?? String.Empty).Length * 2)
            };

            try
            {
                if (!CredWrite(ref credential, 0))
                {
                    // The error code is available because the import sets SetLastError = true.
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
            }
            finally
            {
                // Runs whether CredWrite succeeded or threw, so no copy is left allocated.
                Marshal.FreeCoTaskMem(credential.TargetName);
                Marshal.FreeCoTaskMem(credential.UserName);
                Marshal.FreeCoTaskMem(credential.CredentialBlob);
            }
        }

        /// <summary>
        /// Reads the entry under Target into Username, Password and PersistanceType. Returns false
        /// when there is none.
        /// </summary>
        public bool Load()
        {
            IntPtr handle;
            // Any failed read returns false, not only a missing entry, and the error code is not
            // read.
            if (!CredRead(Target, CredentialType.Generic, 0, out handle))
            {
                return false;
            }

            try
            {
                NativeCredential credential = (NativeCredential)Marshal.PtrToStructure(handle, typeof(NativeCredential));
                Username = Marshal.PtrToStringUni(credential.UserName);
                // The byte size is halved to a character count: 6 bytes give 3 characters. No
                // terminator is needed.
                Password = credential.CredentialBlob == IntPtr.Zero ? String.Empty : Marshal.PtrToStringUni(credential.CredentialBlob, (int)credential.CredentialBlobSize / 2);
                PersistanceType = credential.Persist;
                return true;
            }
            finally
            {
                // Runs after the fields are copied into managed strings, so nothing refers to the
                // freed buffer.
                CredFree(handle);
            }
        }

        /// <summary>
        /// Same read as Load, but it discards the contents and only reports whether one succeeded.
        /// </summary>
        public bool Exists()
        {
            IntPtr handle;
            if (!CredRead(Target, CredentialType.Generic, 0, out handle))
            {
                return false;
            }

            CredFree(handle);
            return true;
        }

        public bool Delete()
        {
            // A failed delete, such as when there is no entry, returns false and does not throw.
            return CredDelete(Target, CredentialType.Generic, 0);
        }

        /// <summary>
        /// Drops the password held in memory.
        /// </summary>
        public void Dispose()
        {
            // Only Password is cleared. Target and Username are kept.
            Password = null;
        }
    }
}
