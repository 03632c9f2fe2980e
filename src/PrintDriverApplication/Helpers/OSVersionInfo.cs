using System;
using Microsoft.Win32;

namespace DocuSign.PrintDriverApplication.Helpers
{
    /// <summary>
    /// Describes the operating system for the logs.
    /// </summary>
    public class OSVersionInfo
    {
        public string FullName { get; private set; }

        public static OSVersionInfo GetOSVersionInfo()
        {
            // The product name ("Windows 10 Pro") is only in the registry and is left out where
            // it is missing.
            string productName = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName", null) as string;

            return new OSVersionInfo
            {
                FullName = (productName != null ? productName + " " : "") + Environment.OSVersion.VersionString
                    + (Environment.Is64BitOperatingSystem ? " 64-bit" : " 32-bit")
            };
        }
    }
}
