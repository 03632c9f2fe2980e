// Stand-in for the WiX Burn engine: the native bootstrapper host that loads a managed bootstrapper
// application through BootstrapperCore and runs the bundle's packages. Burn itself is a Windows
// program and is not rebuilt; this host does the engine's part for the bootstrapper application.
// It creates the application with BootstrapperCore's own BootstrapperApplicationFactory (App.config
// names the assembly), starts it, and on Plan and Apply calls it back through IBootstrapperApplication
// on its own thread, as Burn does. The packages come from the command line:
//   BurnEngine.exe [/quiet] Package[:error=CODE][:restart] ...
// error=CODE makes the package report that error halfway; restart makes it ask for a restart.
// /quiet starts the application without UI. The exit code is the one the application gives to Quit.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Threading;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace Stubs
{
    public class Package
    {
        public string Id;
        public int ErrorCode;
        public bool Restart;

        public static Package Parse(string text)
        {
            string[] parts = text.Split(':');
            Package package = new Package { Id = parts[0] };
            for (int i = 1; i < parts.Length; i++)
            {
                if (parts[i] == "restart")
                    package.Restart = true;
                else if (parts[i].StartsWith("error="))
                    package.ErrorCode = int.Parse(parts[i].Substring("error=".Length));
                else
                    throw new ArgumentException("Unknown package option: " + parts[i]);
            }
            return package;
        }
    }

    public class BurnEngine : IBootstrapperEngine
    {
        // HRESULT of ERROR_INSTALL_USEREXIT: what Burn reports for a cancelled plan, package or apply.
        public const int UserExit = unchecked((int)0x80070642);
        private const int StepDelay = 50;

        private readonly List<Package> packages = new List<Package>();
        // Burn's engine thread works through posted messages; Plan, Apply and Quit post here.
        private readonly BlockingCollection<Action> messages = new BlockingCollection<Action>();
        private bool quit;
        private int exitCode;

        /// <summary>
        /// Reads the command line and loads the application.
        /// </summary>
        public BurnEngine(string[] args)
        {
            Display display = Display.Full;
            foreach (string arg in args)
            {
                if (arg == "/quiet")
                    display = Display.None;
                else
                    packages.Add(Package.Parse(arg));
            }
            Command command = MakeCommand(LaunchAction.Install, display);
            Application = new BootstrapperApplicationFactory().Create(this, ref command);
        }

        public IBootstrapperApplication Application { get; private set; }

        public bool RestartInitiated { get; private set; }

        public static int Main(string[] args)
        {
            return new BurnEngine(args).Run();
        }

        /// <summary>
        /// Starts the loaded application, then runs the engine thread until the application quits.
        /// </summary>
        public int Run()
        {
            Application.OnStartup();
            while (!quit)
                messages.Take()();
            return exitCode;
        }

        // Burn hands the command over as a native struct; its fields are filled here by name.
        private static Command MakeCommand(LaunchAction action, Display display)
        {
            object command = new Command();
            typeof(Command).GetField("action", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(command, action);
            typeof(Command).GetField("display", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(command, display);
            typeof(Command).GetField("wzCommandLine", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(command, "");
            return (Command)command;
        }

        public void Log(LogLevel level, string wzMessage)
        {
            Console.WriteLine("[" + level + "] " + wzMessage);
        }

        public void Plan(LaunchAction action)
        {
            messages.Add(delegate
            {
                Log(LogLevel.Standard, "Engine: plan " + action + ", " + packages.Count + " packages.");
                Application.OnPlanComplete(Application.OnPlanBegin(packages.Count) == Result.Cancel ? UserExit : 0);
            });
        }

        public void Apply(IntPtr hwndParent)
        {
            messages.Add(delegate
            {
                int status = Application.OnApplyBegin() == Result.Cancel ? UserExit : 0;
                ApplyRestart restart = ApplyRestart.None;
                for (int i = 0; i < packages.Count && status == 0; i++)
                {
                    status = Execute(packages[i], i);
                    if (status == 0 && packages[i].Restart)
                        restart = ApplyRestart.RestartRequired;
                }
                Log(LogLevel.Standard, "Engine: apply complete, status 0x" + status.ToString("X8") + ".");
                if (Application.OnApplyComplete(status, restart) == Result.Restart)
                {
                    RestartInitiated = true;
                    Log(LogLevel.Standard, "Engine: restart requested (this stand-in does not restart the machine).");
                }
            });
        }

        private int Execute(Package package, int index)
        {
            Log(LogLevel.Standard, "Engine: executing package " + package.Id + ".");
            if (Application.OnExecutePackageBegin(package.Id, true) == Result.Cancel)
                return Complete(package, UserExit);
            for (int percent = 0; percent <= 100; percent += 10)
            {
                if (percent == 50 && package.ErrorCode != 0)
                {
                    string message = "Package " + package.Id + " failed with error " + package.ErrorCode + ".";
                    if (Application.OnError(ErrorType.WindowsInstaller, package.Id, package.ErrorCode, message, 0, 0, new string[0], (int)Result.Ok) == Result.Cancel)
                        return Complete(package, UserExit);
                }
                if (Application.OnProgress(percent, (index * 100 + percent) / packages.Count) == Result.Cancel)
                    return Complete(package, UserExit);
                Thread.Sleep(StepDelay);
            }
            return Complete(package, 0);
        }

        private int Complete(Package package, int status)
        {
            ApplyRestart restart = status == 0 && package.Restart ? ApplyRestart.RestartRequired : ApplyRestart.None;
            Log(LogLevel.Standard, "Engine: package " + package.Id + " complete, status 0x" + status.ToString("X8") + ", " + restart + ".");
            Application.OnExecutePackageComplete(package.Id, status, restart, (int)Result.None);
            return status;
        }

        public void Quit(int dwExitCode)
        {
            messages.Add(delegate
            {
                Log(LogLevel.Standard, "Engine: quit with exit code " + dwExitCode + " (0x" + dwExitCode.ToString("X8") + ").");
                exitCode = dwExitCode;
                quit = true;
            });
        }

        // The application calls none of the members below.
        public void CloseSplashScreen() { throw new NotImplementedException(); }
        public void Detect(IntPtr hwndParent) { throw new NotImplementedException(); }
        public int Elevate(IntPtr hwndParent) { throw new NotImplementedException(); }
        public int EscapeString(string wzIn, StringBuilder wzOut, ref int pcchOut) { throw new NotImplementedException(); }
        public void EvaluateCondition(string wzCondition, out bool pf) { throw new NotImplementedException(); }
        public int FormatString(string wzIn, StringBuilder wzOut, ref int pcchOut) { throw new NotImplementedException(); }
        public void GetPackageCount(out int pcPackages) { throw new NotImplementedException(); }
        public int GetVariableNumeric(string wzVariable, out long pllValue) { throw new NotImplementedException(); }
        public int GetVariableString(string wzVariable, IntPtr wzValue, ref int pcchValue) { throw new NotImplementedException(); }
        public int GetVariableVersion(string wzVariable, out long pqwValue) { throw new NotImplementedException(); }
        public void LaunchApprovedExe(IntPtr hwndParent, string wzApprovedExeForElevationId, string wzArguments, int dwWaitForInputIdleTimeout) { throw new NotImplementedException(); }
        public void SendEmbeddedError(int dwErrorCode, string wzMessage, int dwUIHint, out int pnResult) { throw new NotImplementedException(); }
        public void SendEmbeddedProgress(int dwProgressPercentage, int dwOverallProgressPercentage, out int pnResult) { throw new NotImplementedException(); }
        public void SetDownloadSource(string wzPackageOrContainerId, string wzPayloadId, string wzUrl, string wzUser, string wzPassword) { throw new NotImplementedException(); }
        public void SetLocalSource(string wzPackageOrContainerId, string wzPayloadId, string wzPath) { throw new NotImplementedException(); }
        public void SetUpdate(string wzLocalSource, string wzDownloadSource, long qwValue, UpdateHashType hashType, byte[] rgbHash, int cbHash) { throw new NotImplementedException(); }
        public void SetVariableNumeric(string wzVariable, long llValue) { throw new NotImplementedException(); }
        public void SetVariableString(string wzVariable, IntPtr wzValue) { throw new NotImplementedException(); }
        public void SetVariableVersion(string wzVariable, long qwValue) { throw new NotImplementedException(); }
    }
}
