/*
 * Converts between plain strings and SecureString, and shortens ids for display.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace DocuSign.PrintDriverApplication.Helpers
{
    public static class StringExtensions
    {
        public static SecureString ConvertToSecureString(this string text)
        {
            var secure = new SecureString();
            foreach (char c in text)
            {
                secure.AppendChar(c);
            }
            // The result is read-only, so callers cannot append to it. A null text throws in the
            // foreach.
            secure.MakeReadOnly();
            return secure;
        }

        public static string ConvertToString(this SecureString secure)
        {
            IntPtr buffer = Marshal.SecureStringToGlobalAllocUnicode(secure);
            try
            {
                return Marshal.PtrToStringUni(buffer);
            }
            finally
            {
                // Runs even if PtrToStringUni throws, so the unmanaged copy is always zeroed and
                // freed.
                Marshal.ZeroFreeGlobalAllocUnicode(buffer);
            }
        }

        /// <summary>
        /// Shortens an id for display to its first eight characters followed by "...".
        /// </summary>
        public static string ToTrunatedGuid(this string id)
        {
            // A 36-character GUID becomes 11 characters, its first 8 plus "...". An id of 8 or
            // fewer characters comes back unchanged.
            return id.Length > 8 ? id.Substring(0, 8) + "..." : id;
        }
    }
}
