/*
 * Reads and writes the application's settings as named values under one key path in HKLM and HKCU.
 * Load fills every property when the service is built, and the Save and Delete methods write
 * groups of them back through the shared Read and Write helpers, which open the key per call. HKLM
 * writes need admin rights, so UacSave starts this program elevated with /u to save the
 * machine-wide values. GetBrowserList must run before GetBrowser, which looks the stored Browser
 * name up in the dictionary the list fills; until then every lookup returns empty.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using DocuSign.PrintDriverApplication;
using Microsoft.Win32;

namespace DocuSign.PrinterDriverApplication.Service
{
    /// <summary>
    /// Settings kept in the registry under the same key path in both hives. Machine-wide values
    /// (log path, server, login persistence, browser, chunked upload) live under HKLM and need
    /// admin rights to change; everything else lives under HKCU. A missing value reads as its
    /// default.
    /// </summary>
    public class RegistryService
    {
        /// <summary>
        /// The same relative path is used under both hives, so changing it leaves every earlier
        /// value, machine-wide and per user, unread.
        /// </summary>
        private const string KeyPath = @"SOFTWARE\PrintDriverApplication";

        // Machine-wide values (HKLM)
        public string LogPath { get; set; }
        public int ServerInstance { get; set; }
        public string CustomServerInstance { get; set; }
        public bool PersistLogin { get; set; }
        public string Browser { get; set; }
        public int ChunkSize { get; set; }
        public int ChunkThreshold { get; set; }
        public int MaxParallelUpload { get; set; }

        // The user's values (HKCU)
        public PrintAction DefaultPrintAction { get; set; }
        public bool AlwaysShowPrintingOptions { get; set; }
        public bool AutomaticallyGotoDocusign { get; set; }
        public bool ResetSessionOnFinish { get; set; }
        public Logger.Levels LoggerLevel { get; set; }
        public DateTime LogLevelDateModified { get; private set; }
        public bool LaunchOnStartup { get; set; }
        public bool UseIEForLoginWindow { get; set; }
        public bool UseOcr { get; set; }
        public bool ShowOCROptions { get; private set; }
        public string OcrPages { get; private set; }
        public string OcrLanguages { get; private set; }
        public bool SkipPagesHavingExistingExtractableText { get; private set; }
        public bool SetPageOrientation { get; private set; }
        public bool ShowFrames { get; private set; }
        public bool ShowText { get; private set; }
        public string ApiVersion { get; private set; }
        public SecurityProtocolType SecurityProtocol { get; private set; }
        public string DumpPath { get; private set; }
        public bool DebugForce { get; private set; }
        public bool DebugNoAutoCleanup { get; private set; }
        public string SeedGuid { get; private set; }

        /// <summary>
        /// Browser name to the command that starts it, filled by GetBrowserList.
        /// </summary>
        public Dictionary<string, string> InstalledBrowsers { get; private set; } = new Dictionary<string, string>();

        /// <summary>
        /// True signs in with the built-in control, false with the default browser: the inverse of
        /// UseIEForLoginWindow.
        /// </summary>
        public bool UseBuiltInControl
        {
            get { return !UseIEForLoginWindow; }
        }

        public RegistryService()
        {
            // Properties hold the registry as read here; a change written by another process, such
            // as the elevated /u run, is seen only after Load is called again.
            Load();
        }

        public void Load()
        {
            // Read hands back the raw registry object or the given default, and Convert turns
            // either into the property's type, so a missing value and a stored one go through the
            // same path.
            LogPath = Convert.ToString(Read(Registry.LocalMachine, "LogPath", Path.GetTempPath()));
            ServerInstance = Convert.ToInt32(Read(Registry.LocalMachine, "ServerInstance", 0));
            CustomServerInstance = Convert.ToString(Read(Registry.LocalMachine, "CustomServerInstance", ""));
            // Flags are stored as 1 or 0 by the Save methods and turned back by Convert.ToBoolean,
            // where 0 gives false and any other number true; the default 1 here reads as true.
            PersistLogin = Convert.ToBoolean(Read(Registry.LocalMachine, "PersistLogin", 1));
            Browser = Convert.ToString(Read(Registry.LocalMachine, "Browser", ""));
            // Defaults are 5 * 1024 * 1024 = 5,242,880 bytes per chunk and 10,485,760 bytes for
            // the threshold; these three are saved or removed only by the chunk methods, not by
            // SaveLocalMachineKeys.
            ChunkSize = Convert.ToInt32(Read(Registry.LocalMachine, "ChunkSize", 5 * 1024 * 1024));
            ChunkThreshold = Convert.ToInt32(Read(Registry.LocalMachine, "ChunkThreshold", 10 * 1024 * 1024));
            MaxParallelUpload = Convert.ToInt32(Read(Registry.LocalMachine, "MaxParallelUpload", 4));

            // The stored number is cast without a range check, so an unknown value becomes an
            // unnamed enum value, which PrintToWindow's switch sends to its default, a new
            // envelope.
            DefaultPrintAction = (PrintAction)Convert.ToInt32(Read(Registry.CurrentUser, "DefaultPrintAction", (int)PrintAction.Sign));
            AlwaysShowPrintingOptions = Convert.ToBoolean(Read(Registry.CurrentUser, "AlwaysShowPrintingOptions", 1));
            AutomaticallyGotoDocusign = Convert.ToBoolean(Read(Registry.CurrentUser, "AutomaticallyGotoDocusign", 1));
            ResetSessionOnFinish = Convert.ToBoolean(Read(Registry.CurrentUser, "ResetSessionOnFinish", 0));
            LoggerLevel = (Logger.Levels)Convert.ToInt32(Read(Registry.CurrentUser, "LoggerLevel", (int)Logger.Levels.ERROR));
            // The date is kept as a round-trip "o" string; the default DateTime.MinValue gives
            // "0001-01-01T00:00:00.0000000" with no offset, while a value saved from DateTime.Now
            // carries the local offset, and RoundtripKind parses it back as local time.
            LogLevelDateModified = DateTime.Parse(Convert.ToString(Read(Registry.CurrentUser, "LogLevelDateModified", DateTime.MinValue.ToString("o"))), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            LaunchOnStartup = Convert.ToBoolean(Read(Registry.CurrentUser, "LaunchOnStartup", 1));
            UseIEForLoginWindow = Convert.ToBoolean(Read(Registry.CurrentUser, "UseIEForLoginWindow", 0));
            UseOcr = Convert.ToBoolean(Read(Registry.CurrentUser, "UseOcr", 0));
            ShowOCROptions = Convert.ToBoolean(Read(Registry.CurrentUser, "ShowOCROptions", 0));
            OcrPages = Convert.ToString(Read(Registry.CurrentUser, "OcrPages", ""));
            OcrLanguages = Convert.ToString(Read(Registry.CurrentUser, "OcrLanguages", ""));
            SkipPagesHavingExistingExtractableText = Convert.ToBoolean(Read(Registry.CurrentUser, "SkipPagesHavingExistingExtractableText", 0));
            SetPageOrientation = Convert.ToBoolean(Read(Registry.CurrentUser, "SetPageOrientation", 0));
            ShowFrames = Convert.ToBoolean(Read(Registry.CurrentUser, "ShowFrames", 0));
            ShowText = Convert.ToBoolean(Read(Registry.CurrentUser, "ShowText", 0));
            ApiVersion = Convert.ToString(Read(Registry.CurrentUser, "ApiVersion", "v2.1"));
            // Stored as the enum's integer; the default is Tls12 when no value exists.
            SecurityProtocol = (SecurityProtocolType)Convert.ToInt32(Read(Registry.CurrentUser, "SecurityProtocol", (int)SecurityProtocolType.Tls12));
            DumpPath = Convert.ToString(Read(Registry.CurrentUser, "DumpPath", ""));
            DebugForce = Convert.ToBoolean(Read(Registry.CurrentUser, "DebugForce", 0));
            DebugNoAutoCleanup = Convert.ToBoolean(Read(Registry.CurrentUser, "DebugNoAutoCleanup", 0));
            SeedGuid = Convert.ToString(Read(Registry.CurrentUser, "SeedGuid", ""));
        }

        /// <summary>
        /// Needs admin rights.
        /// </summary>
        public void SaveLocalMachineKeys()
        {
            // Flags go in as 1 or 0 so Load's Convert.ToBoolean reads them back; int values become
            // DWORDs and strings string values.
            Write(Registry.LocalMachine, "LogPath", LogPath);
            Write(Registry.LocalMachine, "ServerInstance", ServerInstance);
            Write(Registry.LocalMachine, "CustomServerInstance", CustomServerInstance);
            Write(Registry.LocalMachine, "PersistLogin", PersistLogin ? 1 : 0);
            Write(Registry.LocalMachine, "Browser", Browser);
        }

        /// <summary>
        /// Only these user values and the log level are written; the OCR details, ApiVersion,
        /// SecurityProtocol, DumpPath, debug flags and SeedGuid are read by Load but never written
        /// by this class.
        /// </summary>
        public void SaveCurrentUserKeys()
        {
            Write(Registry.CurrentUser, "DefaultPrintAction", (int)DefaultPrintAction);
            Write(Registry.CurrentUser, "AlwaysShowPrintingOptions", AlwaysShowPrintingOptions ? 1 : 0);
            Write(Registry.CurrentUser, "AutomaticallyGotoDocusign", AutomaticallyGotoDocusign ? 1 : 0);
            Write(Registry.CurrentUser, "ResetSessionOnFinish", ResetSessionOnFinish ? 1 : 0);
            Write(Registry.CurrentUser, "LaunchOnStartup", LaunchOnStartup ? 1 : 0);
            Write(Registry.CurrentUser, "UseIEForLoginWindow", UseIEForLoginWindow ? 1 : 0);
            Write(Registry.CurrentUser, "UseOcr", UseOcr ? 1 : 0);
            SaveLogLevelKeys();
        }

        /// <summary>
        /// Saving the level also records the time of the change.
        /// </summary>
        public void SaveLogLevelKeys()
        {
            // The time is set on the property before writing so the property and the stored string
            // agree; it is local time, saved with its offset by the "o" format.
            LogLevelDateModified = DateTime.Now;
            Write(Registry.CurrentUser, "LoggerLevel", (int)LoggerLevel);
            Write(Registry.CurrentUser, "LogLevelDateModified", LogLevelDateModified.ToString("o"));
        }

        /// <summary>
        /// Needs admin rights.
        /// </summary>
        public void SaveChunkSettingsToHKLM()
        {
            Write(Registry.LocalMachine, "ChunkSize", ChunkSize);
            Write(Registry.LocalMachine, "ChunkThreshold", ChunkThreshold);
            Write(Registry.LocalMachine, "MaxParallelUpload", MaxParallelUpload);
        }

        /// <summary>
        /// Removes the chunk settings so that their defaults apply again. Needs admin rights.
        /// </summary>
        public void DeleteChunkSettingsToHKLM()
        {
            // Opened writable, which fails without admin rights; a missing key means there is
            // nothing to delete.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(KeyPath, true))
            {
                if (key != null)
                {
                    // Passing false makes a value that is already absent a no-op rather than an
                    // error, so the method can be called repeatedly.
                    key.DeleteValue("ChunkSize", false);
                    key.DeleteValue("ChunkThreshold", false);
                    key.DeleteValue("MaxParallelUpload", false);
                }
            }
        }

        public void LogChunkSettings()
        {
            // A new Logger is built on the same log file and current LoggerLevel rather than using
            // a shared one.
            Logger logger = new Logger(Path.Combine(LogPath, "DocuSign.PrintDriverApplication.txt"), LoggerLevel);
            logger.Log(Logger.Levels.TRACE, String.Format("Chunk settings: ChunkSize = {0}, ChunkThreshold = {1}, MaxParallelUpload = {2}", ChunkSize, ChunkThreshold, MaxParallelUpload));
        }

        /// <summary>
        /// Saves the given values by running this program elevated with /u, since the machine-wide
        /// values need admin rights. Arguments follow the order App.UpdateArguments reads them.
        /// Returns false when elevation is refused or the run fails.
        /// </summary>
        public bool UacSave(int defaultPrintAction, bool alwaysShowPrintingOptions, bool automaticallyGotoDocusign, bool resetSessionOnFinish, string browser,
            int loggerLevel, string logPath, int serverInstance, string customServerInstance, bool launchOnStartup, bool persistLogin, bool useIEForLoginWindow, bool useOcr)
        {
            // Values go in the order the elevated run reads them, which differs from the parameter
            // order: resetSessionOnFinish comes after persistLogin. A null browser is sent as
            // empty.
            string arguments = ArgumentService.ProtectArguments(
                defaultPrintAction.ToString(),
                alwaysShowPrintingOptions.ToString(),
                automaticallyGotoDocusign.ToString(),
                browser ?? String.Empty,
                loggerLevel.ToString(),
                logPath,
                serverInstance.ToString(),
                customServerInstance,
                launchOnStartup.ToString(),
                persistLogin.ToString(),
                resetSessionOnFinish.ToString(),
                useIEForLoginWindow.ToString(),
                useOcr.ToString());

            // The runas verb takes effect only with UseShellExecute set, and it is what raises the
            // elevation prompt for the program's own executable.
            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                FileName = Assembly.GetExecutingAssembly().Location,
                Arguments = "/u " + arguments,
                Verb = "runas",
                UseShellExecute = true
            };

            try
            {
                using (Process process = Process.Start(startInfo))
                {
                    // Blocks the calling thread until the elevated run ends; exit code 0 is taken
                    // as success, anything else as failure.
                    process.WaitForExit();
                    return process.ExitCode == 0;
                }
            }
            catch (Win32Exception)
            {
                // The user refused the elevation prompt.
                return false;
            }
        }

        /// <summary>
        /// Fills InstalledBrowsers from the browsers registered with Windows, machine-wide and for
        /// the user.
        /// </summary>
        public void GetBrowserList()
        {
            // The dictionary is replaced, not cleared, so a reference taken earlier keeps the old
            // list; HKCU is read after HKLM, so a per-user browser overrides a machine-wide one of
            // the same name.
            InstalledBrowsers = new Dictionary<string, string>();
            foreach (RegistryKey root in new[] { Registry.LocalMachine, Registry.CurrentUser })
            {
                using (RegistryKey clients = root.OpenSubKey(@"SOFTWARE\Clients\StartMenuInternet"))
                {
                    if (clients == null)
                    {
                        continue;
                    }

                    foreach (string keyName in clients.GetSubKeyNames())
                    {
                        using (RegistryKey browserKey = clients.OpenSubKey(keyName))
                        using (RegistryKey commandKey = clients.OpenSubKey(keyName + @"\shell\open\command"))
                        {
                            // The command is the unnamed default value of the open command key; a
                            // browser without one is skipped.
                            string command = commandKey?.GetValue("") as string;
                            if (String.IsNullOrEmpty(command))
                            {
                                continue;
                            }

                            // The command is the browser's quoted executable path.
                            if (command.StartsWith("\"") && command.IndexOf('"', 1) > 0)
                            {
                                // Example: a command of "\"C:\\Apps\\b.exe\" --x" becomes
                                // C:\Apps\b.exe; a command without a leading quote is kept whole,
                                // arguments included.
                                command = command.Substring(1, command.IndexOf('"', 1) - 1);
                            }

                            string name = browserKey.GetValue("") as string;
                            // The display name, or the subkey name when it has none, is the key
                            // the Browser setting must hold for GetBrowser to find it.
                            InstalledBrowsers[String.IsNullOrEmpty(name) ? keyName : name] = command;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The command of the chosen browser, or empty for the system default.
        /// </summary>
        public string GetBrowser()
        {
            string command;
            // An empty Browser, a browser no longer installed, or a list not yet filled all give
            // empty, the system default.
            if (!String.IsNullOrEmpty(Browser) && InstalledBrowsers.TryGetValue(Browser, out command))
            {
                return command;
            }

            return String.Empty;
        }

        /// <summary>
        /// The path of a file within the program's own folder.
        /// </summary>
        public string GetAbsolutePath(string relativePath)
        {
            // Resolved against the executable's folder, not the current directory, so it holds
            // however the program was started, including the elevated run.
            return Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), relativePath);
        }

        /// <summary>
        /// Stores the name of the pipe that currently takes print jobs, where the print side reads
        /// it.
        /// </summary>
        public void UpdatePipeName(string pipeName)
        {
            // Kept under HKCU, so each user's print side reads the pipe of that user's running
            // instance.
            Write(Registry.CurrentUser, "PipeName", pipeName);
        }

        public bool HasAgreedLicense()
        {
            // A missing value reads as 0, so a user who never agreed counts as not agreed.
            return Convert.ToBoolean(Read(Registry.CurrentUser, "AgreedLicense", 0));
        }

        public void SaveAgreedLicenseAgreement()
        {
            Write(Registry.CurrentUser, "AgreedLicense", 1);
        }

        /// <summary>
        /// The refresh token kept by the legacy format, encrypted and Base64 encoded.
        /// </summary>
        public string GetEncryptedToken()
        {
            // Empty when no token is stored.
            return Convert.ToString(Read(Registry.CurrentUser, "EncryptedToken", ""));
        }

        public void RemoveEncryptedToken()
        {
            // A missing key means no token to remove; DeleteValue with false also tolerates an
            // absent value.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(KeyPath, true))
            {
                if (key != null)
                {
                    key.DeleteValue("EncryptedToken", false);
                }
            }
        }

        private static object Read(RegistryKey root, string name, object defaultValue)
        {
            // Opened read-only and disposed after one value, so reads work without admin rights on
            // HKLM.
            using (RegistryKey key = root.OpenSubKey(KeyPath))
            {
                // GetValue returns the default both when the value is absent and, through the null
                // check, when the whole key is absent.
                return key == null ? defaultValue : key.GetValue(name, defaultValue);
            }
        }

        private static void Write(RegistryKey root, string name, object value)
        {
            // CreateSubKey opens the key writable and creates it first if needed; on HKLM without
            // admin rights it throws, and the exception reaches the caller.
            using (RegistryKey key = root.CreateSubKey(KeyPath))
            {
                key.SetValue(name, value);
            }
        }
    }
}
