/*
 * Runs as the entry point of a desktop app that receives print jobs from a print driver and hands
 * them to one running main window. Main first loads the registry settings and the logger, then
 * trims old logs and applies TLS settings. It then either saves settings passed on the command
 * line and exits, or reads a job from standard input or a named pipe. A named mutex decides
 * whether this process starts the WPF app with that job or forwards it to the earlier instance's
 * "MainWindow" through WM_COPYDATA, sending a bare WM_USER message when there is no job. The
 * static RegistryService and Logger set in Main are shared by every other method here, including
 * the helpers that keep the refresh token split across numbered Windows credentials and the
 * helpers that write a per-user browser emulation value.
 */
using System;
using System.Windows;
using Newtonsoft.Json;
using System.IO;
using System.Diagnostics;
using System.Net;
using System.Collections.Generic;
using System.Text;
using System.IO.Packaging;
using System.Threading;
using System.Linq;
using System.Runtime.InteropServices;
using System.Reflection;
using System.IO.Pipes;
using System.Windows.Xps.Packaging;
using System.Windows.Forms;
using System.Drawing;
using DocuSign.PrintDriverApplication.Model;
using DocuSign.PrintDriverApplication.Helpers;
using DocuSign.PrinterDriverApplication.Service;
using DocuSign.PrintDriverApplication.PInvokeWin32;

namespace DocuSign.PrintDriverApplication
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : System.Windows.Application
    {
        public static DocuSign.PrintDriverApplication.Model.UserInfo User;
        /// <summary>
        /// When this process creates the mutex, its calling thread owns it from the start, so
        /// Main's zero-timeout WaitOne succeeds only in that process; this is how the first
        /// instance is told apart. The name has no Global\ prefix, so Windows places it in the
        /// per-session namespace.
        /// </summary>
        private static readonly Mutex _mutex = new Mutex(true, "{FF6BA6C4-626F-42B3-A942-5D2E215F8BEA}");
        /// <summary>
        /// Fallback log file in the user's temp folder, used when the registry settings cannot be
        /// loaded or the shared Logger has not been created yet.
        /// </summary>
        public static readonly string tempLogPath = Path.Combine(System.IO.Path.GetTempPath(), "DocuSign.PrintDriverApplication.txt");
        /// <summary>
        /// The values are the DWORDs written under FEATURE_BROWSER_EMULATION;
        /// SetBrowserEmulationVersion only ever picks 8000, 9000, 10000 or 11000.
        /// </summary>
        private enum BrowserEmulationVersion
        {
            Default = 0,
            Version7 = 7000,
            Version8 = 8000,
            Version8Standards = 8888,
            Version9 = 9000,
            Version9Standards = 9999,
            Version10 = 10000,
            Version10Standards = 10001,
            Version11 = 11000,
            Version11Edge = 11001
        }
        /// <summary>
        /// Assigned at the very start of Main; the other static methods here read their settings
        /// from it, so they depend on Main having got past this assignment.
        /// </summary>
        public static RegistryService RegistryService;
        /// <summary>
        /// Null until Main creates it from the registry path and level, which is why the
        /// unhandled-exception handler and Application_Exit test it before use.
        /// </summary>
        public static Logger Logger;
        public static NotifyIcon TrayIcon;

        private App()
        {
            InitializeComponent();
        }
        

        /// <summary>
        /// WPF windows need a single-threaded apartment, so the entry point keeps this attribute.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            
            // Hooked before anything else so that a failure in any later setup step still reaches
            // a log.
            System.AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            // Without registry settings there is no log path or level to use, so the error goes to
            // the temp log at DEBUG and the process exits without showing anything.
            try
            {
                RegistryService = new RegistryService();
            }
            catch (Exception ex)
            {
                // Default is TEMP log path and the LoggerLevel.DEBUG
                Logger logger = new Logger(tempLogPath, Logger.Levels.DEBUG);
                logger.Log(Logger.Levels.ERROR, ex.Message);
                return;
            }

            Logger = new Logger(Path.Combine(RegistryService.LogPath, "DocuSign.PrintDriverApplication.txt"), RegistryService.LoggerLevel);

            Logger.LogVersion();

            //Set the logging back to error level after two weeks if it was left in debug mode
            double days = (DateTime.Now - RegistryService.LogLevelDateModified).TotalDays;
            // Debug logging left on is set back to ERROR once the level is more than 14 days old,
            // unless DebugForce is set; e.g. DEBUG set 20 days ago gives days = 20 and ERROR is
            // saved, while 10 days leaves the level alone.
            if (RegistryService.LoggerLevel == Logger.Levels.DEBUG && days > 14 && RegistryService.DebugForce == false)
            {
                RegistryService.LoggerLevel = Logger.Levels.ERROR;
                RegistryService.SaveLogLevelKeys();
            }

            //Remove logs older than sixty days old, can be turned off in reg key
            if (RegistryService.DebugNoAutoCleanup == false)
            {
                // A failure while cleaning up is logged as a warning and does not stop startup.
                try
                {
                    DirectoryInfo dirInfo = new DirectoryInfo(RegistryService.LogPath);
                    //go through the log files in the log directory and remove any that are sixty days or older
                    //just in case we have other log files in the same directory name them DocuSign.PrintDriverApplication.*.txt
                    foreach (FileInfo file in dirInfo.GetFiles("DocuSign.PrintDriverApplication.*.txt"))
                    {
                        // Age is measured from the creation time, so a log file created 61 days
                        // ago is removed even if it was written to today.
                        if ((DateTime.Now - file.CreationTime).TotalDays > 60)
                        {
                            File.Delete(file.FullName);
                        }
                    }

                    //also cleanup any package logs in the upload logs directory
                    foreach (FileInfo file in dirInfo.GetFiles("log-*.txt"))
                    {
                        // The same 60-day rule applies to the upload package logs kept in the same
                        // directory.
                        if ((DateTime.Now - file.CreationTime).TotalDays > 60)
                        {
                            File.Delete(file.FullName);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log(Logger.Levels.WARNING, ex);
                }
            }


            try
            {
                Logger.Log(Logger.Levels.TRACE, "TLS settings: " + RegistryService.SecurityProtocol.ToString());
                // ServicePointManager.SecurityProtocol applies to the whole process for
                // connections opened afterwards, so it is set before any network call; a bad value
                // is only logged.
                ServicePointManager.SecurityProtocol = RegistryService.SecurityProtocol;
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.Levels.ERROR, ex);
            }

            try
            {
                // A failure to list browsers is logged and startup continues.
                RegistryService.GetBrowserList();
            }
            catch(Exception ex)
            {
                Logger.Log(Logger.Levels.ERROR, ex);
            }



            CheckRegistry();

            string[] args = System.Environment.GetCommandLineArgs();

            PrintJob job = null;

            // The clone is what gets logged, so the client ID after /cid appears as *** while args
            // keeps the real value for the /cid branch below.
            string[] loggedArgs = (string[])args.Clone();
            if (loggedArgs.Length > 2 && loggedArgs[1] == "/cid")
            {
                loggedArgs[2] = "***";
            }

            Logger.Log(Logger.Levels.TRACE, "App entry");
            Logger.Log(Logger.Levels.TRACE, "Command Arguments: " + String.Join(",", loggedArgs.ToArray()));

            // The second argument picks a settings mode: /s continues only when launch on startup
            // is enabled, while /u, /c and /cid save their settings and exit. Otherwise the first
            // argument picks where the job bytes come from.
            if (args.Length > 1)
            {
                if (args[1] == "/s")
                {
                    Logger.Log(Logger.Levels.TRACE, "Launch from startup: " + RegistryService.LaunchOnStartup.ToString());
                    // A startup launch with LaunchOnStartup off exits before it reaches the mutex,
                    // so it neither opens a window nor nudges a running one. With the setting on,
                    // job stays null and the instance logic below runs.
                    if (RegistryService.LaunchOnStartup == false)
                    {
                        Logger.Log(Logger.Levels.TRACE, String.Format("App exit"));
                        return;
                    }
                }
                else if (args[1] == "/u")
                {
                    Logger.Log(Logger.Levels.TRACE, String.Format("App is updating settings"));
                    UpdateArguments(args);
                    Logger.Log(Logger.Levels.TRACE, String.Format("App exit"));
                    return;
                }
                else if (args[1] == "/c")
                {
                    Logger.Log(Logger.Levels.TRACE, String.Format("App is updating chunk settings"));
                    UpdateChunkArguments(args);
                    Logger.Log(Logger.Levels.TRACE, String.Format("App exit"));
                    return;
                }
                else if (args[1] == "/cid")
                {
                    Logger.Log(Logger.Levels.TRACE, String.Format("App is updating clientID"));

                    // Only the encrypted Base64 form of the client ID is written to the user
                    // settings.
                    string encryptedClientId = CryptoHelper.EncryptToBase64(args[2]);

                    DocuSign.PrintDriverApplication.Properties.Settings.Default["AccountServerClientId"] = encryptedClientId;
                    DocuSign.PrintDriverApplication.Properties.Settings.Default.Save();
                    Logger.Log(Logger.Levels.TRACE, String.Format("App exit"));
                    return;
                }
                else if (args[0] == "/p" || args[0] == "/np")
                {
                    Logger.Log(Logger.Levels.TRACE, "Launch from print driver");

                    // The whole job is buffered in memory before any window exists, because the
                    // instance check below needs the complete job either to open it or to forward
                    // it.
                    var memstm = new MemoryStream();
                    String name;
                    // With /p the bytes come from standard input; otherwise they come from the
                    // named pipe given in the third argument.
                    if (args[0] == "/p")
                    {
                        Logger.Log(Logger.Levels.DEBUG, "Start reading from input");

                        using (Stream stdin = Console.OpenStandardInput())
                        {
                            var bytes = new byte[2048];
                            int count;

                            // Reading goes on in 2048-byte blocks until Read returns 0, which
                            // marks the end of the incoming data.
                            while ((count = stdin.Read(bytes, 0, bytes.Length)) > 0)
                            {
                                memstm.Write(bytes, 0, count);
                            }
                            // Can't read 0 byte from std-in, as it is request for std-out buffer from spool. 
                        }
                    }
                    else
                    {
                        Logger.Log(Logger.Levels.DEBUG, "Start reading from named pipe " + args[2]);

                        using (NamedPipeClientStream pipeStream = new System.IO.Pipes.NamedPipeClientStream(args[2]))
                        {
                            // Connect with no timeout waits until the server end of the pipe is
                            // available; the pipe is then drained the same way as standard input.
                            pipeStream.Connect();
                            var bytes = new byte[2048];
                            int count;

                            while ((count = pipeStream.Read(bytes, 0, bytes.Length)) > 0)
                            {
                                memstm.Write(bytes, 0, count);
                            }
                        }
                    }

                    // The job name is the second argument's file name without its extension, e.g.
                    // C:\docs\report.pdf gives report; if the path API rejects the text, the raw
                    // argument is kept.
                    name = (args[1]);
                    try
                    {
                        name = System.IO.Path.GetFileNameWithoutExtension(args[1]);
                    }
                    catch (Exception)
                    {
                        name = args[1];
                    }

                    //write memory stream to file for support use
                    try
                    {
                        // A dump folder set in the environment variable wins over the registry
                        // DumpPath; with neither set nothing is written. A failed dump is logged
                        // and the job still goes ahead.
                        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DOCUSIGN_DUMP_PATH")) == false)
                        {
                            string dumpPath = Environment.GetEnvironmentVariable("DOCUSIGN_DUMP_PATH");
                            Logger.Log(Logger.Levels.TRACE, "DEBUG FILE DUMP to " + dumpPath);
                            using (var fileStream = new FileStream(Path.Combine(dumpPath, name + ".dmp"), FileMode.Create, FileAccess.Write))
                            {
                                memstm.WriteTo(fileStream);
                            }
                        }
                        else if (string.IsNullOrEmpty(RegistryService.DumpPath) == false)
                        {
                            string dumpPath = RegistryService.DumpPath;
                            Logger.Log(Logger.Levels.TRACE, "DEBUG FILE DUMP to " + dumpPath);
                            using (var fileStream = new FileStream(Path.Combine(dumpPath, name + ".dmp"), FileMode.Create, FileAccess.Write))
                            {
                                memstm.WriteTo(fileStream);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Log(Logger.Levels.ERROR, ex.Message);
                    }

                    // An empty job is still created here; it is treated as no job when the code
                    // decides below whether to forward it.
                    job = new PrintJob { Name = name, Content = memstm.ToArray() };

                    if (job.Content.Length == 0)
                    {
                        Logger.Log(Logger.Levels.WARNING, String.Format("No content received from print driver."));
                    }
                    else
                    {
                        Logger.Log(Logger.Levels.TRACE, String.Format("Received job - {0} Size = {1} bytes OS = {2})", job.Name, job.Content.Length, OSVersionInfo.GetOSVersionInfo().FullName));
                    }
                }
            }

            // Only the process that created the mutex acquires it with a zero timeout. That
            // process runs the WPF app with the job, which may be null, and releases the mutex
            // once Run returns at shutdown.
            if (_mutex.WaitOne(TimeSpan.Zero, true))
            {
                Logger.Log(Logger.Levels.TRACE, String.Format("App is the first instance."));

                RegistryService.LogChunkSettings();

                new App().Run(new MainWindow(job));
                _mutex.ReleaseMutex();
            }
            else
            {
                // A later instance with content forwards the job to the first instance's window
                // and exits; any other later instance only sends WM_USER to that window, whose
                // handle is zero when none was found.
                if (job != null && job.Content != null && job.Content.Length != 0)
                {
                    Logger.Log(Logger.Levels.TRACE, String.Format("App is not the first instance with incoming job"));
                    SendJobToSelf(job);
                    Logger.Log(Logger.Levels.TRACE, String.Format("App exit"));
                }
                else
                {
                    Logger.Log(Logger.Levels.TRACE, String.Format("App is not the first instance without incoming job."));
                    PInvokeWin32.Methods.SendMessage(GetInitialAppWindowHandle(), PInvokeWin32.Constants.WM_USER, IntPtr.Zero, IntPtr.Zero);
                    Logger.Log(Logger.Levels.TRACE, String.Format("App exit"));
                }
            }
        }

        /// <summary>
        /// Applies positional settings passed with /u. Arguments 2 to 14 map in order to print
        /// action, show options, automatically go on, browser, log level, log path, server
        /// instance, custom server instance, launch on startup, persist login, session reset, IE
        /// login window and OCR, and "-" leaves that setting unchanged. A parse failure jumps to
        /// the catch, so neither Save call runs.
        /// </summary>
        private static void UpdateArguments(string[] args)
        {
            if (args.Length > 2)
            {
                try
                {
                    bool logPathChanged = false;
                    bool serverInstanceChanged = false;
                    bool customServerInstanceChanged  = false;
                    bool persistLoginValueChanged = false;
                    bool browserChanged    = false;

                    if (args[2] != "-")
                    {
                        // Enum.Parse accepts a member name or its number, and matches names
                        // case-sensitively.
                        RegistryService.DefaultPrintAction = (PrinterDriverApplication.PrintAction)(System.Enum.Parse(typeof(PrinterDriverApplication.PrintAction), args[2]));
                    }

                    if (args[3] != "-")
                    {
                        RegistryService.AlwaysShowPrintingOptions = Convert.ToBoolean(args[3]);
                    }

                    if (args[4] != "-")
                    {
                        RegistryService.AutomaticallyGotoDocusign = Convert.ToBoolean(args[4]);
                    }

                    if (args[5] != "-")
                    {
                        // The browser is compared without regard to case, so only a real change
                        // forces the machine-wide save.
                        browserChanged = RegistryService.Browser.ToLower() != args[5].ToLower();
                        RegistryService.Browser = args[5];
                    }

                    if (args[6] != "-")
                    {
                        RegistryService.LoggerLevel =  (Logger.Levels)System.Enum.Parse(typeof(Logger.Levels), args[6]);
                    }
                    
                    if (args[7] != "-")
                    {
                        // The stored path always ends in a backslash, and the change test ignores
                        // case and trailing backslashes; e.g. C:\Logs against a current c:\logs\
                        // counts as unchanged, yet C:\Logs\ is still saved.
                        string separator = @"\";

                        var path = args[7];
                        if (!args[7].EndsWith(separator))
                        {
                            path = args[7] + separator;
                        }

                        logPathChanged = RegistryService.LogPath.ToLower().TrimEnd(new char[] { '\\' }) != args[7].ToLower().TrimEnd(new char[] { '\\' });
                        RegistryService.LogPath = path;
                    }

                    if (args[8] != "-")
                    {
                        // A non-numeric instance makes Int32.Parse throw, which sends control to
                        // the catch before anything is saved.
                        int newServerInstance = Int32.Parse(args[8]);
                        serverInstanceChanged = RegistryService.ServerInstance != newServerInstance;
                        RegistryService.ServerInstance = newServerInstance;
                    }

                    if (args[9] != "-")
                        {
                        customServerInstanceChanged = RegistryService.CustomServerInstance != args[9];
                        RegistryService.CustomServerInstance = args[9];
                    }

                    if (args[10] != "-")
                    {
                        RegistryService.LaunchOnStartup = Convert.ToBoolean(args[10]);
                    }
                    if (args[11] != "-")
                    {
                        var newPersistLogin = Convert.ToBoolean(args[11]);
                        persistLoginValueChanged = RegistryService.PersistLogin != newPersistLogin;
                        RegistryService.PersistLogin = newPersistLogin;
                    }
                    if (args[12] != "-")
                    {
                        var enableAllSessionReset = Convert.ToBoolean(args[12]);
                        RegistryService.ResetSessionOnFinish = enableAllSessionReset;
                    }
                    if (args[13] != "-")
                    {
                        RegistryService.UseIEForLoginWindow = Convert.ToBoolean(args[13]);
                    }
                    if (args[14] != "-")
                    {
                        RegistryService.UseOcr = Convert.ToBoolean(args[14]);
                    }

                    // The machine-wide keys are written only when one of the five tracked values
                    // really changed, so an update that touches only per-user options avoids that
                    // write.
                    if (logPathChanged || serverInstanceChanged || customServerInstanceChanged || persistLoginValueChanged || browserChanged)
                    {
                        //These values are stored in HKEY_LOCAL_MACHINE and as such can only be modified if we are admin
                        RegistryService.SaveLocalMachineKeys();
                    }

                    // The per-user keys are saved on every run that gets this far, even when every
                    // argument was "-".
                    RegistryService.SaveCurrentUserKeys();
                }
                catch (System.Exception ex)
                {
                    Logger.Log(Logger.Levels.ERROR, ex);
                }
            }
        }

        /// <summary>
        /// /c takes the chunk size and threshold in KB and, optionally, the parallel upload limit;
        /// e.g. /c 512 1024 4 stores 524288, 1048576 and 4 in HKLM. /c with nothing after it
        /// deletes those settings, and /c with exactly one value does nothing.
        /// </summary>
        private static void UpdateChunkArguments(string[] args)
        {
            if (args.Length >= 4)
            {
                try
                {

                    RegistryService.ChunkSize =         Int32.Parse(args[2])*1024;
                    RegistryService.ChunkThreshold =    Int32.Parse(args[3])*1024;
                    if ( args.Length >= 5)
                        RegistryService.MaxParallelUpload = Int32.Parse(args[4]);

                    RegistryService.SaveChunkSettingsToHKLM();

                }
                catch (System.Exception ex)
                {
                    Logger.Log(Logger.Levels.ERROR, ex);
                }
            }
            else if (args.Length == 2)
            {
                RegistryService.DeleteChunkSettingsToHKLM();
            }
        }

        /// <summary>
        /// Save the refresh token in the credential store.
        /// </summary>
        /// <param name="token">The refresh token.</param>
        public static void UpdateRefreshToken(string token)
        {
            // Nothing is stored unless PersistLogin is on.
            if (RegistryService.PersistLogin)
            {
                Logger.Log(Logger.Levels.DEBUG, "saving refresh token");

                if (token != null && !string.IsNullOrEmpty(token))
                {
                    try
                    {
                        const int divideToken = 6;
                        // The chunk size is the token length divided by six and rounded up, so
                        // there are at most six pieces; e.g. a 100-character token gives a size of
                        // 17 and pieces of 17, 17, 17, 17, 17 and 15, saved to targets numbered 1
                        // to 6.
                        int chunkSize = (int)Math.Ceiling((double)token.Length / divideToken);
                        IEnumerable<string> refreshTokenChunks = SplitStringByChunkSize(token, chunkSize);
                        int i = 1;
                        foreach (string refreshTokenChunk in refreshTokenChunks) // save the token into chunks
                        {
                            var cred = new Credential
                            {
                                Target = "DocuSign PrintDriver " + i.ToString(),
                                Username = "DocuSign",
                                Password = refreshTokenChunk,
                                PersistanceType = PersistanceType.LocalComputer
                            };
                            // Each credential is disposed right after Save; if a later save
                            // throws, the pieces already saved stay in the store and the error is
                            // only logged.
                            using (cred)
                            {
                                cred.Save();
                            }
                            i++;
                        }
                    }
                    catch (System.Exception ex)
                    {
                        Logger.Log(Logger.Levels.ERROR, ex);
                    }
                }
            }
        }

        // Reads and decrypts a refresh token stored in the legacy format.
        public static string GetRefreshTokenLegacy() 
        {
            // Both older targets are read, and the second one wins when both exist. Its password
            // is not the token itself: together with SeedGuid it builds the phrase that decrypts
            // the Base64 token kept in the registry.
            if (RegistryService.PersistLogin)
            {
                Logger.Log(Logger.Levels.DEBUG, "load and decrypt refresh token");
                try
                {
                    string refreshToken = null;
                    // process legacy tokens
                    var credOld = new Credential
                    {
                        Target = "DSPD"
                    };
                    using (credOld)
                    {
                        if (credOld.Load())
                        {
                            refreshToken = credOld.Password;
                        }
                    }
                    var credOld2 = new Credential
                    {
                        Target = "DocuSign PrintDriver"
                    };
                    using (credOld2)
                    {
                        if (credOld2.Load())
                        {
                            refreshToken = credOld2.Password;
                        }
                    }

                    // With neither old target present, there is no legacy token to read.
                    if (refreshToken == null)
                    {
                        return null;
                    }

                    string seedGuid = RegistryService.SeedGuid;
                    
                    // An empty password or an empty seed skips decryption and reaches the null
                    // return at the end.
                    if (!string.IsNullOrEmpty(refreshToken) && !string.IsNullOrEmpty(seedGuid))
                    {
                        string encryptedBase64refreshToken = RegistryService.GetEncryptedToken();

                        if (string.IsNullOrEmpty(encryptedBase64refreshToken))
                        {
                            return null;
                        }

                        string decryptionPhrase = CryptoHelper.GeneratePhrase(seedGuid, refreshToken);
                        return CryptoHelper.DecryptFromBase64(encryptedBase64refreshToken, decryptionPhrase);
                    }
                }
                catch (System.Exception ex)
                {
                    Logger.Log(Logger.Levels.ERROR, ex);
                }
            }
            return null;
        }

        /// <summary>
        /// Load the refresh token.
        /// </summary>
        /// <returns>The refresh token.</returns>
        public static string GetRefreshToken()
        {
            if (RegistryService.PersistLogin)
            {
                Logger.Log(Logger.Levels.DEBUG, "loading refresh token");

                try
                {
                    StringBuilder stringBuilder = new StringBuilder();
                    // Reads the six numbered targets in order and joins their passwords, returning
                    // null as soon as one is missing rather than a partial token.
                    for (int i = 0; i < 6; i++)
                    {
                        var cred = new Credential()
                        {
                            Target = "DocuSign PrintDriver " + (i+1).ToString(),
                            Username = "DocuSign"
                        };
                        try
                        {
                            if (cred.Load())
                            {
                                stringBuilder.Append(cred.Password);
                            }
                            else
                            {
                                return null;
                            }
                        }
                        finally
                        {
                            // The finally block also disposes the credential on the early null
                            // return.
                            cred?.Dispose();
                        }
                    }
                    return stringBuilder.ToString();
                }
                catch (System.Exception ex)
                {
                    // Any other failure is logged and the method falls through to return null.
                    Logger.Log(Logger.Levels.ERROR, ex);
                }
            }
            return null;
        }
        /// <summary>
        /// Remove the refresh token.
        /// </summary>
        public static void RemoveRefreshToken()
        {
            // Removes both older targets, the six numbered targets and the encrypted token in the
            // registry, checking Exists so that absent entries are skipped; this runs whatever
            // PersistLogin is set to.
            Logger.Log(Logger.Levels.DEBUG, "removing refresh token");
            try
            {
                // remove legacy tokens
                var credOld = new Credential
                {
                    Target = "DSPD"
                };
                using (credOld)
                {
                    if (credOld.Exists())
                    {
                        credOld.Delete();
                    }
                }
                var credOld2 = new Credential
                {
                    Target = "DocuSign PrintDriver"
                };
                using (credOld2)
                {
                    if (credOld2.Exists())
                    {
                        credOld2.Delete();
                    }
                }
                // remove tokens from the OS credential storage
                const int divideToken = 6;
                for (int i = 1; i <= divideToken; i++)
                {
                    var cred = new Credential
                    {
                        Target = "DocuSign PrintDriver " + i
                    };
                    using (cred)
                    {
                        if (cred.Exists())
                        {
                            cred.Delete();
                        }
                    }
                }
                RegistryService.RemoveEncryptedToken();
            }
            catch (System.Exception ex)
            {
                // The first exception ends the removal, so any entries after it are left in place
                // and a warning is logged.
                Logger.Log(Logger.Levels.WARNING, ex);
            }
        }

        public static void LaunchBrowser(string url)
        {
            // The configured browser value is used in one of three ways. A value ending in ":" is
            // a URL scheme prefix that is joined to the url and opened by the shell. Any other
            // non-empty value is started as a program with the url as its argument. An empty value
            // leaves the url to the system's default handler.
            string browserPath = RegistryService.GetBrowser();

            if (!String.IsNullOrEmpty(browserPath))
            {
                if (browserPath.EndsWith(":"))
                {
                    Process.Start(browserPath + url);
                }
                else
                {
                    Process.Start(browserPath, url);
                }
            }
            else
            {
                if (url != null)
                {
                    Process.Start(url);
                }
                else
                {
                    Logger.Log(Logger.Levels.WARNING, "url is null");
                }
            }
        }

        /// <summary>
        /// Always true, so GetVersionNumber always reports xps.
        /// </summary>
        public static bool IsXpsBuild()
        {
            return true;
        }

        /// <summary>
        /// True only when the bytes open both as a package and as an XpsDocument; any exception,
        /// including the one a null array raises in the MemoryStream constructor, gives false.
        /// </summary>
        public static bool IsXpsDocument(Byte[] document)
        {
            bool isXpsDocument;

            try
            {
                using (MemoryStream ms = new MemoryStream(document))
                using (System.IO.Packaging.Package pack = Package.Open(ms))
                {
                    XpsDocument xpsDocument = new XpsDocument(pack);
                    xpsDocument.Close();
                    isXpsDocument = true;
                }
            }
            catch (Exception)
            {
                isXpsDocument = false;
            }

            return isXpsDocument;
        }

        public static string GetVersionNumber()
        {
            
            string build = String.Format(" ({0} {1})", 
                    IsXpsBuild() ? "xps" : "ps",
                    Environment.Is64BitOperatingSystem ? "x64" : "x86");

            return Assembly.GetEntryAssembly()?.GetName()?.Version?.ToString() + build;
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Falls back to the temp log at DEBUG when the crash happens before Main created the
            // shared Logger.
            Logger logger = Logger ?? new Logger(tempLogPath, Logger.Levels.DEBUG);

            logger.Log(Logger.Levels.ERROR, "FATAL UNHANDLED EXCEPTION ERROR");
            if (e.ExceptionObject is Exception)
            {
                logger.Log(Logger.Levels.ERROR, ((Exception)e.ExceptionObject).Message);
                logger.Log(Logger.Levels.ERROR, "stack: " + ((Exception)e.ExceptionObject).StackTrace);
            }
            else 
            if (e.ExceptionObject != null)
            {
                logger.Log(Logger.Levels.ERROR, e.ExceptionObject.ToString());
            }

            _mutex.ReleaseMutex();
        }

        /// <summary>
        /// Finds the window of another instance running in the same Windows session, or returns
        /// zero. Processes are matched by this process's name with any .vshost suffix removed.
        /// </summary>
        private static IntPtr GetInitialAppWindowHandle()
        {
            Process currentProcess = Process.GetCurrentProcess();
            Process process = null;
            try
            {
                Process[] processes =
                    Process.GetProcessesByName(currentProcess.ProcessName.Replace(".vshost", ""));

                Logger.Log(Logger.Levels.DEBUG, "GetProcessesByName found " + currentProcess.ProcessName.Replace(".vshost", "") + " " + processes.Count().ToString() + " time(s)");

                try
                {
                    // Reading StartTime can throw for processes this one may not query; in that
                    // case the unsorted order is kept.
                    processes = processes.OrderBy(t => t.StartTime).ToArray();
                }
                catch (Exception)
                {
                    Logger.Log(Logger.Levels.WARNING, "Can't get process start time.");
                }

                // Takes the first match in the list, which is the earliest started when the sort
                // succeeded; this process itself is skipped.
                for (int i = 0; i < processes.Length; i++)
                {
                    // finding next Process instance that located in the same RDS/CITRIX Session
                    if (processes[i].SessionId == currentProcess.SessionId && processes[i].Id != currentProcess.Id)
                    {
                        process = processes[i];
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Log(Logger.Levels.ERROR, "GetProcessesByName Exception. " + e.Message);
                Logger.Log(Logger.Levels.ERROR, "GetProcessesByName StackTrace. " + e.StackTrace);
                Logger.Log(Logger.Levels.ERROR, e);
            }
            
            if (process == null)
            {
                return IntPtr.Zero;
            }
            try
            {
                // Waits until that process's message loop is idle, so that its windows exist
                // before they are enumerated.
                process.WaitForInputIdle();  // make sure that window is ready. Ignoring exception.
            }
            catch (Exception e)
            {
                Logger.Log(Logger.Levels.ERROR, e);
            }
         
            // Matches only a window whose title is exactly "MainWindow".
            return FindWindowInProcess(process, s => s == "MainWindow");
        }

        private static void SendJobToSelf(PrintJob job)
        {
            Logger.Log(Logger.Levels.TRACE, String.Format("SendJobToSelf entry"));
            IntPtr appWindow = GetInitialAppWindowHandle();
            if (appWindow == IntPtr.Zero)
            {
                Logger.Log(Logger.Levels.WARNING, String.Format("Fails to find Main Window"));
                return;
            }

            // The job is serialized and copied into unmanaged memory so that COPYDATASTRUCT can
            // point at it with its byte count.
            var bytes = job.GetBytes();
            IntPtr unmananagedMemoryHandle = Marshal.AllocHGlobal(bytes.Length);
            Marshal.Copy(bytes, 0, unmananagedMemoryHandle, bytes.Length);

            var jobReferenceStructure = new PInvokeWin32.Datastructures.CopyData
            {
                dwData = IntPtr.Zero,
                lpData = unmananagedMemoryHandle,
                cbData = bytes.Length
            };
            
            // SendMessage returns only after the receiving window has handled WM_COPYDATA, which
            // is why the buffer can be freed straight afterwards. A zero result is only logged.
            if (PInvokeWin32.Methods.SendMessage(appWindow, PInvokeWin32.Constants.WM_COPYDATA, IntPtr.Zero, ref jobReferenceStructure) == IntPtr.Zero)
            {
                Logger.Log(Logger.Levels.WARNING, String.Format("MainWindow return non-zero"));
            }

            Marshal.FreeHGlobal(unmananagedMemoryHandle);
            Logger.Log(Logger.Levels.TRACE, String.Format("SendJobToSelf exit"));
        }

        /// <summary>
        /// Searches the process's threads in turn and returns the first matching window, or zero
        /// when none matches.
        /// </summary>
        private static IntPtr FindWindowInProcess(Process process, Func<string, bool> compareTitle)
        {
            IntPtr windowHandle = IntPtr.Zero;

            foreach (ProcessThread thread in process.Threads)
            {
                windowHandle = FindWindowInThread(thread.Id, compareTitle);
                if (windowHandle != IntPtr.Zero)
                {
                    break;
                }
            }

            return windowHandle;
        }

        private static IntPtr FindWindowInThread(int threadId, Func<string, bool> compareTitle)
        {
            IntPtr windowHandle = IntPtr.Zero;

            // Returning false from the callback stops EnumThreadWindows at the first title match.
            // Titles are read into a 200-character buffer, so longer titles are cut short before
            // they are compared.
            PInvokeWin32.Methods.EnumThreadWindows(threadId,
                (hWnd, lParam) =>
                {
                    StringBuilder stringBuilder = new StringBuilder(200);
                    PInvokeWin32.Methods.GetWindowText(hWnd, stringBuilder, 200);
                    if (compareTitle(stringBuilder.ToString()))
                    {
                        windowHandle = hWnd;
                        return false;
                    }
                    return true;
                }, IntPtr.Zero);

            return windowHandle;
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {

        }

        /// <summary>
        /// Releases the single-instance mutex and then hides the tray icon; clearing Icon and
        /// Visible takes the icon out of the notification area when the process ends, and any error
        /// there is ignored.
        /// </summary>
        private void Application_Exit(object sender, ExitEventArgs e)
        {
            if (Logger != null)
            {
                Logger.Log(Logger.Levels.TRACE, String.Format("Application exiting."));
            }
            _mutex.ReleaseMutex();

            try
            {
                if (TrayIcon != null)
                {
                    TrayIcon.Icon = null;
                    TrayIcon.Visible = false;
                }
            }
            catch { }
        }

        /// <summary>
        /// This function splits a string into consecutive chunks of the given size.
        /// </summary>
        /// <param name="input">string - Source string</param>
        /// <param name="chunkSize">int - The desired size of each string chunk to be generated</param>
        /// <returns>An IEnumerable{string} object containing strings with no more than chunkSize characters.</returns>
        private static IEnumerable<string> SplitStringByChunkSize(string input, int chunkSize)
        {
            // E.g. "abcdefg" with a size of 3 yields "abc", "def" and "g", and an empty input
            // yields nothing. The size must be above zero; UpdateRefreshToken's non-empty check
            // makes it at least 1.
            for (var i = 0; i < input.Length; i += chunkSize)
                yield return input.Substring(i, Math.Min(chunkSize, input.Length - i));
        }

        /// <summary>
        /// Make sure we're running with correct machine setting
        /// </summary>
        private static void CheckRegistry()
        {
            string appName = AppDomain.CurrentDomain.FriendlyName;
        }        
        /// <summary>
        /// This function configures the browser emulation version for web page renderings including static loads.  This setting needs to be set as the user in
        /// order to take effect.
        /// 
        /// </summary>
        public static void SetBrowserEmulationVersion()
        {
            // get IE version
            int ieVersion = GetInternetExplorerMajorVersion();

            // select the corresponding emulation version
            BrowserEmulationVersion emulationVersion;
            // The major version maps to an emulation value: 11 or above gives 11000, 10 gives
            // 10000, 9 gives 9000, and anything else, including 0 when the version could not be
            // read, gives 8000.
            if (ieVersion >= 11)
            {
                emulationVersion = BrowserEmulationVersion.Version11;
            }
            else
            {
                switch (ieVersion)
                {
                    case 10:
                        emulationVersion = BrowserEmulationVersion.Version10;
                        break;
                    case 9:
                        emulationVersion = BrowserEmulationVersion.Version9;
                        break;
                    default:
                        emulationVersion = BrowserEmulationVersion.Version8;
                        break;
                }
            }

            // set the appropriate IE version
            try
            {
                string appName = AppDomain.CurrentDomain.FriendlyName;
                const string ieKeyPath = @"SOFTWARE\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_BROWSER_EMULATION";

                // The value is named after the process's file name. GetValue returns the default 0
                // when the value is missing and null when the key is missing, so the value is
                // written only when it is absent or different.
                object value = Microsoft.Win32.Registry.GetValue("HKEY_CURRENT_USER\\" + ieKeyPath, appName, 0);
                if (value == null || (int)value != (int)emulationVersion)
                {
                    Microsoft.Win32.Registry.SetValue("HKEY_CURRENT_USER\\" + ieKeyPath, appName,
                        (int)emulationVersion, Microsoft.Win32.RegistryValueKind.DWord);
                    Logger.Log(Logger.Levels.DEBUG, "browser emulation: " + emulationVersion.ToString());
                }
            }
            catch (System.Security.SecurityException e)
            {
                Logger.Log(Logger.Levels.ERROR, e);
            }
            catch (UnauthorizedAccessException e)
            {
                Logger.Log(Logger.Levels.ERROR, e);
            }
        }

        /// <summary>
        /// Returns the installed Internet Explorer major version, or 0 when the key, the value or
        /// the number cannot be read.
        /// </summary>
        private static int GetInternetExplorerMajorVersion()
        {
            int majorVersion = 0;

            try
            {
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\Microsoft\\Internet Explorer"))
                if (key != null)
                {
                    // svcVersion is preferred over Version when both exist.
                    object o = key.GetValue("svcVersion", null) ?? key.GetValue("Version", null);
                    
                    if (o != null)
                    {
                        string version = o.ToString();

                        // Only the text before the first dot is parsed, e.g. "11.0.1" gives 11;
                        // text with no dot, or a non-numeric part, leaves the result at 0.
                        int separator = version.IndexOf('.');
                        if (separator != -1)
                        {
                            int.TryParse(version.Substring(0, separator), out majorVersion);
                        }
                    }
                }
            }
            catch (System.Security.SecurityException e)
            {
                Logger.Log(Logger.Levels.ERROR, e);
            }
            catch (UnauthorizedAccessException e)
            {
                Logger.Log(Logger.Levels.ERROR, e);
            }

            return majorVersion;
        }

    }
}
