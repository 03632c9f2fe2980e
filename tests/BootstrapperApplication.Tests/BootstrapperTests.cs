/*
 * Drives the bootstrapper application end to end. Each test builds a BurnEngine from a
 * space-separated command line and runs it on a pool thread. It then acts on the WinForms dialogs
 * from the test thread by marshalling clicks through Invoke or BeginInvoke. Handlers hooked to the
 * bootstrapper's apply and package events record ids, label text, opacity or bar values while the
 * engine runs, and the test asserts on them only after ExitCode has waited for the engine to
 * return. Load must come before Start, and Start must have found the welcome dialog before
 * ClickInstall.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Stubs;
using Xunit;

// The application's windows are found through Application.OpenForms, which one run at a time keeps plain.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DocuSign.BootstrapperApplication.Tests
{
    public class BootstrapperTests
    {
        private BurnEngine engine;
        private Bootstrapper bootstrapper;
        /// <summary>
        /// xUnit creates a new instance for each test, so these fields start empty every time;
        /// welcome stays null in a quiet run because Start stops looking once RunningSilent is
        /// true.
        /// </summary>
        private WelcomeDialog welcome;

        public BootstrapperTests()
        {
            // A control changed off its window's thread throws, as under a debugger on Windows.
            Control.CheckForIllegalCrossThreadCalls = true;
        }

        /// <summary>
        /// The stand-in engine reads the command line and loads the application, as Burn does.
        /// </summary>
        private void Load(string commandLine)
        {
            // Split on single spaces, so each token is one argument: an optional /quiet first,
            // then package ids in the order they run, some with a colon suffix that asks for a
            // restart or an error.
            engine = new BurnEngine(commandLine.Split(' '));
            // The cast exposes the concrete Bootstrapper, so tests can hook its events and read
            // RunningSilent before Run starts.
            bootstrapper = (Bootstrapper)engine.Application;
        }

        /// <summary>
        /// Runs the engine on a thread of its own; with the full UI, waits for the welcome dialog,
        /// until calls to it are sent to its thread.
        /// </summary>
        private Task<int> Start()
        {
            // Run blocks until the engine finishes, so it goes to a pool thread; the task's result
            // is the exit code.
            Task<int> run = Task.Run(() => engine.Run());
            // Polls at most 200 times at 50 ms, about 10 s, and ends early on a silent run, where
            // no dialog will appear.
            for (int i = 0; i < 200 && welcome == null && !bootstrapper.RunningSilent; i++)
            {
                Thread.Sleep(50);
                welcome = Application.OpenForms.OfType<WelcomeDialog>().FirstOrDefault(f => f.Visible && f.IsHandleCreated && f.InvokeRequired);
            }
            return run;
        }

        private void ClickInstall()
        {
            // Invoke waits until the click has run on the dialog's thread; welcome must already be
            // set by Start.
            welcome.Invoke(new MethodInvoker(() => ((Button)welcome.Controls["ButtonInstall"]).PerformClick()));
        }

        private static int ExitCode(Task<int> run)
        {
            // A 30 s cap turns a hung engine into a failed assertion; Result rethrows an engine
            // exception wrapped in an AggregateException.
            Assert.True(run.Wait(30000), "the engine did not quit");
            return run.Result;
        }

        private static ProgressDialog OpenProgressDialog()
        {
            // Single throws unless exactly one progress dialog is open, so callers must run while
            // it exists.
            return Application.OpenForms.OfType<ProgressDialog>().Single();
        }

        [Fact]
        public void StartShowsTheWelcomeDialogAndClosingItQuitsTheEngine()
        {
            Load("NetFx47Redist MainPackage");
            Task<int> run = Start();
            Assert.NotNull(welcome);
            Assert.False(bootstrapper.RunningSilent);

            welcome.Invoke(new MethodInvoker(() => { welcome.Quitting = true; welcome.Close(); }));

            Assert.Equal(BurnEngine.UserExit, ExitCode(run));
        }

        [Fact]
        public void InstallRunsThePackagesInTheProgressDialogAndQuitsWithTheResult()
        {
            Load("NetFx47Redist MainPackage");
            var begun = new List<string>();
            bool progressInPlace = false;
            // Runs as each package begins; |= keeps progressInPlace true once any package saw the
            // progress dialog shown with welcome hidden.
            bootstrapper.ExecutePackageBegin += (s, e) =>
            {
                begun.Add(e.PackageId);
                progressInPlace |= OpenProgressDialog().Visible && !welcome.Visible;
            };
            Task<int> run = Start();

            ClickInstall();

            Assert.Equal(0, ExitCode(run));
            Assert.Equal(new[] { "NetFx47Redist", "MainPackage" }, begun);
            Assert.True(progressInPlace);
            Assert.True(welcome.IsDisposed);
            Assert.False(engine.RestartInitiated);
        }

        [Fact]
        public void QuietRunInstallsWithoutShowingAWindow()
        {
            // With /quiet first, RunningSilent is true, so Start returns without looking for a
            // dialog.
            Load("/quiet NetFx47Redist MainPackage");
            var begun = new List<string>();
            bool shown = false;
            bootstrapper.ExecutePackageBegin += (s, e) =>
            {
                begun.Add(e.PackageId);
                // Any visible open form counts, not just the known dialogs.
                shown |= Application.OpenForms.Cast<Form>().Any(f => f.Visible);
            };

            Assert.Equal(0, ExitCode(Start()));
            Assert.True(bootstrapper.RunningSilent);
            Assert.Equal(new[] { "NetFx47Redist", "MainPackage" }, begun);
            Assert.False(shown);
        }

        [Fact]
        public void PackageAskingForRestartHasTheEngineRestartWhenTheApplyCompletes()
        {
            // The :restart suffix makes MainPackage ask for a restart, which the engine carries
            // out while the exit code stays 0.
            Load("/quiet NetFx47Redist MainPackage:restart");

            Assert.Equal(0, ExitCode(Start()));
            Assert.True(bootstrapper.RestartRequied);
            Assert.True(engine.RestartInitiated);
        }

        [Fact]
        public void CancelInTheProgressDialogStopsTheEngine()
        {
            Load("NetFx47Redist MainPackage");
            var begun = new List<string>();
            bootstrapper.ExecutePackageBegin += (s, e) =>
            {
                begun.Add(e.PackageId);
                ProgressDialog progress = OpenProgressDialog();
                // BeginInvoke rather than Invoke: the click opens a modal question, and a blocking
                // call would wait on it while this handler is the one meant to answer it.
                progress.BeginInvoke(new MethodInvoker(() => ((Button)progress.Controls["ButtonCancel"]).PerformClick()));
                // The user answers Yes to the question that Cancel asks, until the windows go.
                SpinWait.SpinUntil(() =>
                {
                    Form question = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal && f.Visible);
                    // Setting DialogResult on a form shown with ShowDialog closes it, which lets
                    // the cancel go through.
                    question?.Invoke(new MethodInvoker(() => question.DialogResult = DialogResult.Yes));
                    Thread.Sleep(50);
                    // Ends once the welcome dialog is disposed, or after 5 s; the engine waits in
                    // this handler meanwhile, so MainPackage never begins.
                    return welcome.IsDisposed;
                }, 5000);
            };
            Task<int> run = Start();

            ClickInstall();

            Assert.Equal(BurnEngine.UserExit, ExitCode(run));
            Assert.Equal(new[] { "NetFx47Redist" }, begun);
        }

        [Fact]
        public void ProgressIsClampedToTheBar()
        {
            Load("MainPackage");
            var shown = new List<int>();
            bootstrapper.ApplyBegin += (s, e) =>
            {
                ProgressBar bar = (ProgressBar)OpenProgressDialog().Controls["InstallProgressBar"];
                // Trace: OnProgress(0, 0) leaves the bar at 1 and OnProgress(105, 105) leaves it
                // at 100.
                foreach (int percent in new[] { 0, 105 })
                {
                    ((IBootstrapperApplication)bootstrapper).OnProgress(percent, percent);
                    shown.Add(bar.Value);
                }
            };
            Task<int> run = Start();

            ClickInstall();

            Assert.Equal(0, ExitCode(run));
            Assert.Equal(new[] { 1, 100 }, shown);
        }

        [Fact]
        public void MainPackageBeginLoadsTheLabelFromTheResxAndHidesTheWindow()
        {
            Load("NetFx47Redist MainPackage");
            var seen = new List<Tuple<string, double>>();
            bootstrapper.ExecutePackageComplete += (s, e) =>
            {
                ProgressDialog progress = OpenProgressDialog();
                seen.Add(Tuple.Create(progress.Controls["ProgressLabel"].Text, progress.Opacity));
            };
            Task<int> run = Start();

            ClickInstall();

            Assert.Equal(0, ExitCode(run));
            // The expected label comes from ProgressDialog's own resources, so the test follows
            // the resx text.
            string resx = new ComponentResourceManager(typeof(ProgressDialog)).GetString("ProgressLabel.Text");
            Assert.Equal(new[] { Tuple.Create("Microsoft .NET Framework 4.7", 1.0), Tuple.Create(resx, 0.0) }, seen);
        }

        [Theory]
        [InlineData(1327, true)]
        [InlineData(1603, false)]
        public void OnlyError1327IsLoggedAndLetThroughOtherErrorsCancelAndCloseBothDialogs(int errorCode, bool goesOn)
        {
            TextWriter console = Console.Out;
            var log = new StringWriter();
            // Synchronized guards the writer against the engine and UI threads; finally restores
            // the console for later tests.
            Console.SetOut(TextWriter.Synchronized(log));
            try
            {
                Load("NetFx47Redist:error=" + errorCode + " MainPackage");
                var begun = new List<string>();
                ProgressDialog progress = null;
                bool closed = false;
                bootstrapper.ExecutePackageBegin += (s, e) => begun.Add(e.PackageId);
                // The dialog is kept from ApplyBegin because, once it is disposed,
                // OpenProgressDialog would throw.
                bootstrapper.ApplyBegin += (s, e) => progress = OpenProgressDialog();
                bootstrapper.ExecutePackageComplete += (s, e) =>
                {
                    // Checked only when the first package completes: a stopping error must have
                    // disposed both dialogs by then.
                    if (e.PackageId == "NetFx47Redist")
                        closed = progress.IsDisposed && welcome.IsDisposed;
                };
                Task<int> run = Start();

                ClickInstall();

                Assert.Equal(goesOn ? 0 : BurnEngine.UserExit, ExitCode(run));
                Assert.Equal(goesOn, begun.Contains("MainPackage"));
                Assert.Equal(goesOn, log.ToString().Contains("Minor Error: " + errorCode));
                Assert.Equal(!goesOn, closed);
            }
            finally
            {
                Console.SetOut(console);
            }
        }
    }
}
