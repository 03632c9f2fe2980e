using System.Windows.Forms;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

[assembly: BootstrapperApplication(typeof(DocuSign.BootstrapperApplication.Bootstrapper))]

namespace DocuSign.BootstrapperApplication
{
    /// <summary>
    /// The application the Burn engine loads: shows the WelcomeDialog (or installs without it when the
    /// engine was not asked for the full UI) and hands the result of the install back to the engine.
    /// </summary>
    public class Bootstrapper : Microsoft.Tools.WindowsInstallerXml.Bootstrapper.BootstrapperApplication
    {
        // HRESULT of ERROR_INSTALL_USEREXIT: the result until an apply completes.
        private int installResult = unchecked((int)0x80070642);

        public bool RunningSilent
        {
            get;
            set;
        }

        public bool RestartRequied
        {
            get;
            set;
        }

        protected override void Run()
        {
            RunningSilent = Command.Display != Display.Full;
            WelcomeDialog dialog = new WelcomeDialog(this);
            if (RunningSilent)
                dialog.Install();
            Application.Run(dialog);
            Engine.Quit(installResult);
        }

        protected override void OnExecutePackageComplete(ExecutePackageCompleteEventArgs args)
        {
            if (args.Restart != ApplyRestart.None)
                RestartRequied = true;
            base.OnExecutePackageComplete(args);
        }

        protected override void OnApplyComplete(ApplyCompleteEventArgs args)
        {
            // Set before the handlers run: WelcomeDialog closes on this event and Run then quits.
            installResult = args.Status;
            if (RestartRequied)
                args.Result = Result.Restart;
            base.OnApplyComplete(args);
        }
    }
}
