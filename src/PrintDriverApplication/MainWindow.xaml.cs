/*
 * Runs as a hidden window behind a tray icon and drives sign-in, token refresh and the intake of
 * print jobs. Jobs arrive from the constructor argument, from a named pipe served on a background
 * task, and from WM_COPYDATA messages. Each one lands in incomingJobQueue, and ProcessJobs takes
 * them one at a time on the UI thread, guarded by the static processingIncomingJob flag. When no
 * user is set, ProcessJobs starts SignIn instead. SignInSuccess then builds the print queue view
 * model and window, configures API, switches to the signed-in tray menu and resumes the queue.
 * SignOut reverses those steps.
 */
using DocuSign.PrintDriverApplication.Api;
using DocuSign.PrintDriverApplication.Helpers;
using DocuSign.PrintDriverApplication.Model;
using DocuSign.PrintDriverApplication.PInvokeWin32;
using DocuSign.PrintDriverApplication.Properties;
using DocuSign.PrintDriverApplication.RestAPI;
using DocuSign.PrintDriverApplication.ViewModel;
using DocuSign.PrinterDriverApplication;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using WF = System.Windows.Forms;

namespace DocuSign.PrintDriverApplication
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Holds 0 or 1 and is claimed with Interlocked.Exchange, so only one dequeued job at a
        /// time is in the options dialog or being handed over. Every path that claims it sets it
        /// back to 0 before calling ProcessJobs again. Being static, it is shared by all instances
        /// of the window.
        /// </summary>
        private static int processingIncomingJob = 0;
        /// <summary>
        /// Both menus are built in OnInitialized. Later code finds their items by Tag string, so
        /// any renamed tag must be changed in the lookups too.
        /// </summary>
        private WF.ContextMenuStrip menuSignedIn;
        private WF.ContextMenuStrip menuSignedOut;
        /// <summary>
        /// Filled by the constructor, by WndProc and by the pipe task (through the dispatcher), and
        /// drained only by ProcessJobs on the UI thread. It is cleared when a built-in login is
        /// cancelled and when SignOut finds an options window open.
        /// </summary>
        private readonly Queue<PrintJob> incomingJobQueue = new Queue<PrintJob>();
        /// <summary>
        /// Runs on a thread-pool thread. SignInSuccess sets its interval and enables it, and
        /// SignOut disables it.
        /// </summary>
        private readonly System.Timers.Timer refreshTokenTimer;
        /// <summary>
        /// Stays null until SignInSuccess, which creates it anew together with printQueueWindow on
        /// every sign-in.
        /// </summary>
        private PrintQueueViewModel printQueueVM = null;
        private PrintQueueWindow printQueueWindow = null;
        private Window loginWindow = null;
        /// <summary>
        /// Non-null only while the options dialog for the job holding processingIncomingJob is
        /// open.
        /// </summary>
        private PrintToWindow printWindow = null;
        /// <summary>
        /// Delays a left click by 500 ms so a following double click can suppress the context menu.
        /// </summary>
        private readonly System.Timers.Timer showContextMenuTimer = null;
        /// <summary>
        /// Set by the double-click handler, then read and cleared when showContextMenuTimer
        /// elapses.
        /// </summary>
        private bool hasDoubleClicked = false;
        /// <summary>
        /// True while the built-in AuthWindow is open. Its Closed handler uses it to tell a user
        /// cancel, which clears the queue, from SignIn closing a hidden window, which resets the
        /// flag first.
        /// </summary>
        private bool authWindowShowing = false;
        /// <summary>
        /// One-shot flag set by the Refresh item so that the next Closing of the signed-in menu is
        /// cancelled.
        /// </summary>
        private bool doNotCloseMenu = false;
        /// <summary>
        /// Used by the browser sign-in. A later SignIn cancels this source and stops this listener
        /// before replacing both.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource = null;
        private HttpListener authCodeListener = null;

        public SettingsWindow SettingsWindow { get; set; }
        public PrintQueueWindow PrintQueueWindow { get => this.printQueueWindow; }
        public bool HasItemsInPrintQueue
        {
            get
            {
                // Sums the document counts over all envelopes. For example, envelopes holding 0
                // and 2 documents give 2, so the result is true. Disconnect and Quit use it to
                // decide whether to ask for confirmation.
                return this.printQueueVM.Envelopes.Sum(x => x.Documents.Count) > 0;
            }
        }

        public bool IsSignedIn
        {
            get
            {
                // Signed-in state is only whether App.User is set. Every success path sets it
                // before SignInSuccess, and SignOut clears it.
                return App.User != null;
            }
        }

        public Window LoginWindow
        {
            get { return this.loginWindow; }
            set { this.loginWindow = value; }
        }

        public string SessionLabel
        {
            get
            {
                // Appends the template or envelope word, then ": ", then the last envelope id
                // shortened by ToTrunatedGuid. Without a user or last envelope it appends ": " and
                // the none text.
                string label = Properties.Resources.SettingsWindow_SessionLabel;

                if (App.User != null && App.User.LastEnvelope != null)
                {
                    label += (App.User.LastEnvelope.IsTemplate == true ? Properties.Resources.SettingsWindow_SessionTemplate : Properties.Resources.SettingsWindow_SessionEnvelope) + ": " + App.User.LastEnvelope.Id.ToString().ToTrunatedGuid();
                }
                else
                {
                    label += ": " + Properties.Resources.SettingsWindow_SessionNone;
                }

                return label;
            }
        }

        /// <summary>
        /// Both timers start disabled. Queue processing waits for the Loaded event instead of
        /// running here.
        /// </summary>
        public MainWindow(PrintJob incomingJob)
        {
            InitializeComponent();

            // Started on a left mouse-up. If no double click arrives within 500 ms, the elapsed
            // handler opens the menu.
            showContextMenuTimer = new System.Timers.Timer(500) { Enabled = false };
            showContextMenuTimer.Elapsed += new System.Timers.ElapsedEventHandler(ShowContextMenuTimer_Elapsed);

            // No interval is set here. SignInSuccess sets one hour before it enables the timer.
            refreshTokenTimer = new System.Timers.Timer { Enabled = false };
            refreshTokenTimer.Elapsed += new System.Timers.ElapsedEventHandler(RefreshTokenTimer_Elapsed);

            // Only a job with at least one byte of content is queued. A null job or empty content
            // is dropped.
            if (incomingJob != null && incomingJob.Content != null && incomingJob.Content.Length > 0)
            {
                App.Logger.Log(Logger.Levels.TRACE, $"Incoming job \"{incomingJob.Name}\" queued. Size \"{incomingJob.Content.Length}\"");
                incomingJobQueue.Enqueue(incomingJob);
            }

            // The Loaded handler hides the window to the tray, processes this queued job and
            // starts the pipe server.
            this.Loaded += MainWindow_Loaded;
        }

        /// <summary>
        /// Expects loginWindow to be set. authWindowShowing is reset only after Close has returned.
        /// </summary>
        public void CloseAuthWindow()
        {
            App.Logger.Log(Logger.Levels.TRACE, $"AuthWindow closed");

            this.loginWindow.Close();
            this.loginWindow = null;
            this.authWindowShowing = false;
        }

        /// <summary>
        /// Runs through the dispatcher because the event may be raised off the UI thread. Only the
        /// Session item's text is refreshed.
        /// </summary>
        private void OnLastEnvelopeChanged()
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                // The Tag.ToString lookups depend on the tagged info items staying ahead of the
                // first separator. A separator has no Tag, and calling ToString on it would throw
                // before a match is found.
                var item = menuSignedIn.Items.Cast<WF.ToolStripItem>().FirstOrDefault(t => t.Tag.ToString() == "Session");
                item.Text = SessionLabel;
            }));
        }

        /// <summary>
        /// Selects the embedded AuthWindow over the system browser for interactive sign-in.
        /// </summary>
        private bool UseBuiltInControl()
        {
            return App.RegistryService.UseBuiltInControl;
        }

        /// <summary>
        /// Tries, in order: reuse an open built-in auth window, sign in silently with a stored
        /// refresh token, then log in interactively through either the embedded window or the
        /// browser. showNotification shows the balloon only when interactive login is needed.
        /// </summary>
        public void SignIn(bool showNotification = false)
        {
            App.Logger.Log(Logger.Levels.TRACE, $"SignIn entry");

            // A visible auth window is brought forward and the method returns, so a second window
            // never opens. A hidden one is closed after authWindowShowing is cleared, so its
            // Closed handler keeps the queued jobs.
            if (this.authWindowShowing)
            {
                if (this.loginWindow.IsVisible)
                {
                    App.Logger.Log(Logger.Levels.DEBUG, $"Bring AuthWindow to Focus");
                    // Setting Topmost true and then false raises the window above others without
                    // leaving it pinned on top.
                    this.loginWindow.Topmost = true;
                    this.loginWindow.Focus();
                    this.loginWindow.Activate();
                    this.loginWindow.Topmost = false;
                    return;
                }
                else
                {
                    App.Logger.Log(Logger.Levels.DEBUG, $"Terminate hidden AuthWindow");
                    this.authWindowShowing = false;
                    this.loginWindow.Close();
                }
            }

            App.Logger.Log(Logger.Levels.DEBUG, $"Log in using Account Server");

            // With PersistLogin on, a token found in legacy storage is removed there and written
            // to the current store. Otherwise the token is read from the current store.
            if (App.RegistryService.PersistLogin)
            {
                // Old refresh token will be migrated here and removed from old storage
                string refreshToken = App.GetRefreshTokenLegacy();
                if (!String.IsNullOrEmpty(refreshToken))
                {
                    App.RemoveRefreshToken();
                    App.UpdateRefreshToken(refreshToken);
                }
                else
                {
                    refreshToken = App.GetRefreshToken();
                }

                if (!String.IsNullOrEmpty(refreshToken))
                {
                    App.Logger.Log(Logger.Levels.DEBUG, $"Refresh Token existed, trying to login");
                    var user = DocuSign.PrintDriverApplication.Api.AccountServerApi.GetAccessTokenFromRefreshTokenViaAccountServer(refreshToken);
                    // A successful exchange returns a user and finishes sign-in with no UI. A null
                    // result falls through to the interactive login below.
                    if (user != null)
                    {
                        App.User = user;
                        SignInSuccess();
                        return;
                    }
                }
            }

            if (showNotification)
            {
                ShowStatusNotification();
            }

            if (UseBuiltInControl() == true)
            {
                App.Logger.Log(Logger.Levels.DEBUG, $"Log in using Account Server");
                var authWindow = new AuthWindow();
                this.loginWindow = authWindow;
                Activate();

                // Set before Show so the Closed handler below sees it as true when the user closes
                // the window.
                this.authWindowShowing = true;
                // Closing without an access token counts as a cancel and discards the queued print
                // jobs that were waiting for the sign-in, unless SignIn closed this hidden window
                // to start over.
                authWindow.Closed += (s, e) =>
                {
                    if (authWindow.UserInfo == null || authWindow.UserInfo.AccessToken == null)
                    {
                        App.Logger.Log(Logger.Levels.TRACE, $"Login cancelled");
                        this.loginWindow = null;

                        // Clear login job
                        if (this.authWindowShowing)
                            this.incomingJobQueue.Clear();
                        this.authWindowShowing = false;
                    }
                    else
                    {
                        App.User = authWindow.UserInfo;
                        // LastEnvelopeChanged is subscribed only on this path, keeping the Session
                        // menu text current.
                        App.User.LastEnvelopeChanged += OnLastEnvelopeChanged;

                        App.Logger.Log(Logger.Levels.TRACE, $"Login success. UserId: {App.User.UserId}, UserName: {App.User.UserName}");

                        // loginWindow is cleared before SignInSuccess runs, while
                        // authWindowShowing is reset only after it.
                        this.loginWindow = null;

                        SignInSuccess();

                        this.authWindowShowing = false;
                    }
                };

                authWindow.Show();
            }
            else
            {
                // Any pending browser login is cancelled and its listener stopped. Stopping ends
                // that listener's GetContextAsync with HttpListenerException.
                if (cancellationTokenSource != null && !cancellationTokenSource.IsCancellationRequested)
                {
                    cancellationTokenSource.Cancel();
                }

                if (authCodeListener != null)
                {
                    authCodeListener.Stop();
                }

                cancellationTokenSource = new CancellationTokenSource();

                // Initialize HTTP listener to listen auth code
                authCodeListener = new HttpListener();
                authCodeListener.Prefixes.Add("http://localhost:17718/oauth/callback/");
                // Start must succeed before the browser opens, so the callback request has a
                // listener to reach.
                authCodeListener.Start();

                // Launch the URL via browser
                string url = DocuSign.PrintDriverApplication.Api.AccountServerApi.CreateAuthUrl(DocuSign.PrintDriverApplication.Api.AccountServerApi.LOOPBACK_URL);
                // Process.Start can return null when no new process is started, and the finally
                // block allows for that.
                var browser = Process.Start(url.Trim());

                // Stopping the listener makes GetContextAsync throw HttpListenerException, which
                // is caught as a normal ending. The cancellation token only affects whether the
                // task starts at all. The task keeps its own listener, as a later sign-in replaces
                // the field.
                var listener = authCodeListener;
                // With an async lambda, StartNew returns an outer task that completes at the first
                // await. Nothing here awaits the inner work.
                Task.Factory.StartNew(async () =>
                {
                    try
                    {
                        // Only the first request to the prefix is handled. The listener is stopped
                        // afterwards in finally.
                        var context = await listener.GetContextAsync();

                        // The request is answered before the token exchange so the browser tab
                        // gets its page without waiting for the account server.
                        var authCode = context.Request.QueryString["code"];

                        // Response loaded first
                        var response = context.Response;
                        response.StatusCode = 200;
                        byte[] buffer = Encoding.UTF8.GetBytes($"<html><body>You have login successfully. You can close this tab.</body></html>");
                        // ContentLength64 has to be set before the body is written to the output
                        // stream.
                        response.ContentLength64 = buffer.Length;
                        var output = response.OutputStream;
                        output.Write(buffer, 0, buffer.Length);
                        output.Close();

                        // Retrieve token
                        DocuSign.PrintDriverApplication.Api.AccountServerApi.GetAccessTokenFromAccessCodeViaAccountServer(authCode, out DocuSign.PrintDriverApplication.Model.UserInfo user);
                        // Retrieve user detail after logged in
                        DocuSign.PrintDriverApplication.Api.AccountServerApi.GetUserDetailsViaAccountServer(user);

                        // App.User and SignInSuccess are set on the UI thread because
                        // SignInSuccess creates WPF windows and changes the tray menu.
                        await Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            App.User = user;

                            this.SignInSuccess();
                        }));

                    }
                    catch (HttpListenerException)
                    {
                        // HttpListener Accept terminated.
                        return;
                    }
                    finally
                    {
                        // Runs on every ending. The browser process started here is killed if it
                        // is still running, and the listener is stopped if it still listens.
                        if (browser != null && !browser.HasExited)
                            browser.Kill();
                        if (listener.IsListening)
                            listener.Stop();
                    }
                }, cancellationTokenSource.Token);
            }
        }

        /// <summary>
        /// Expects App.User with a CurrentAccount. Any exception in these steps is logged and
        /// followed by SignOut(true), so a half-finished setup does not stay signed in.
        /// </summary>
        private void SignInSuccess()
        {
            App.Logger.Log(Logger.Levels.DEBUG, $"Access token will expires in {App.User.TokenExpiresIn.TotalMilliseconds}");

            try
            {
                // Enabled only when the token has positive remaining lifetime. The interval is
                // fixed at one hour and is not derived from that lifetime.
                if (App.User.TokenExpiresIn.TotalMilliseconds > 0)
                {
                    this.refreshTokenTimer.Interval = TimeSpan.FromHours(1).TotalMilliseconds;
                    this.refreshTokenTimer.Enabled = true;
                }

                // A fresh view model and window are made on each sign-in. HideAction lets the view
                // model close the window.
                this.printQueueVM = new PrintQueueViewModel();
                this.printQueueWindow = new PrintQueueWindow(this.printQueueVM);
                this.printQueueVM.HideAction = () => this.printQueueWindow.Close();

                string proxy = null;
                // GetProxy returns the destination itself when it is bypassed, so IsBaseOf is true
                // and proxy stays null. Only a distinct proxy address is passed on.
                System.Uri proxyUri = System.Net.WebRequest.GetSystemWebProxy().GetProxy(new System.Uri(App.User.CurrentAccount.BaseUrl));
                if (proxyUri != null && !proxyUri.IsBaseOf(new System.Uri(App.User.CurrentAccount.BaseUrl)))
                    proxy = proxyUri.AbsoluteUri;

                // The client id is stored encrypted in settings and decrypted here before
                // API.Initialize.
                string clientId = CryptoHelper.DecryptFromBase64(Settings.Default.AccountServerClientId, null);
                // Initialises API for the signed-in account before any job is sent. A later
                // sign-in re-initialises it with the new account's base URL and id.
                API.Initialize(App.User.CurrentAccount.BaseUrl, App.User.CurrentAccount.AccountIdGuid, App.RegistryService.LogPath, (int)App.RegistryService.LoggerLevel, proxy, null, null, clientId, App.GetVersionNumber(), App.RegistryService.ApiVersion, App.RegistryService.ChunkThreshold, App.RegistryService.ChunkSize, App.RegistryService.MaxParallelUpload, 300);

                // Swapped in only after the fields used by the signed-in menu are ready. Its
                // Opening handler reads App.User.
                App.TrayIcon.ContextMenuStrip = menuSignedIn;

                var userNameItem = menuSignedIn.Items.Cast<WF.ToolStripItem>().FirstOrDefault(t => t.Tag.ToString() == "UserName");
                userNameItem.Text = Properties.Resources.Menu_UserName + App.User.UserName;

                var accountItem = menuSignedIn.Items.Cast<WF.ToolStripItem>().FirstOrDefault(t => t.Tag.ToString() == "Account");
                accountItem.Text = Properties.Resources.Menu_Account + App.User.CurrentAccount.AccountName;

                var sessionItem = menuSignedIn.Items.Cast<WF.ToolStripItem>().FirstOrDefault(t => t.Tag.ToString() == "Session");
                sessionItem.Text = SessionLabel;

                string serverLabel = "";
                // Maps the registry's server instance to a label. Any value other than production
                // or demo shows the other label.
                switch (App.RegistryService.ServerInstance)
                {
                    case (int)ServerInstance.PRODUCTION:
                        serverLabel = Properties.Resources.SettingsWindow_Production;
                        break;

                    case (int)ServerInstance.DEMO:
                        serverLabel = Properties.Resources.SettingsWindow_Demo;
                        break;

                    default:
                        serverLabel = Properties.Resources.SettingsWindow_Other;
                        break;
                }
                var serverItem = menuSignedIn.Items.Cast<WF.ToolStripItem>().FirstOrDefault(t => t.Tag.ToString() == "Server");
                serverItem.Text = Properties.Resources.SettingsWindow_ServerLabel + ": " + serverLabel;

                // An open settings window gets the new user so it reflects the signed-in state.
                if (this.SettingsWindow != null)
                {
                    this.SettingsWindow.User = App.User;
                }

                this.ShowStatusNotification();

                // Jobs that arrived before sign-in, such as the constructor's job, resume here.
                if (this.incomingJobQueue.Count > 0)
                {
                    ProcessJobs();
                }
            }
            catch (Exception ex)
            {
                App.Logger.Log(Logger.Levels.ERROR, ex.Message);
                SignOut(true);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread and refreshes the tokens on App.User in place. Setting
        /// Interval again restarts the one-hour countdown.
        /// </summary>
        private void RefreshTokenTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            App.Logger.Log(Logger.Levels.TRACE, $"Retrieving access token using refresh token");

            DocuSign.PrintDriverApplication.Api.AccountServerApi.GetAccessTokenFromRefreshTokenViaAccountServer(App.User);

            this.refreshTokenTimer.Interval = TimeSpan.FromHours(1).TotalMilliseconds;
            this.refreshTokenTimer.Enabled = true;

            App.Logger.Log(Logger.Levels.DEBUG, $"Access token will expires in {App.User.TokenExpiresIn.TotalMilliseconds}");
        }

        /// <summary>
        /// Clears LastEnvelope, which makes SessionLabel show the none text, and passes the user to
        /// any open settings window.
        /// </summary>
        public void ResetSession()
        {
            App.Logger.Log(Logger.Levels.TRACE, $"ResetSession");

            if (App.User != null)
            {
                App.User.LastEnvelope = null;
            }

            if (this.SettingsWindow != null)
            {
                this.SettingsWindow.User = App.User;
            }
        }

        /// <summary>
        /// Order matters here. ResetSession still needs App.User, and ClearQueue runs before the
        /// user is dropped and the signed-out menu restored.
        /// </summary>
        public void SignOut(bool showBallon = true)
        {
            App.Logger.Log(Logger.Levels.TRACE, $"User signing out");

            if (this.loginWindow != null)
            {
                this.loginWindow.Close();
                this.loginWindow = null;
            }

            if (this.SettingsWindow != null)
            {
                this.SettingsWindow.User = null;
                this.SettingsWindow.Close();
            }

            ResetSession();

            ClearQueue();

            App.User = null;

            App.TrayIcon.ContextMenuStrip = menuSignedOut;

            if (this.printWindow != null)
            {
                this.printWindow.DialogResult = false;
                this.printWindow.Close();
                this.printWindow = null;
                // Jobs still queued behind the open options window are dropped with it.
                this.incomingJobQueue.Clear();
            }

            // Stops further token refreshes for the user who has signed out.
            this.refreshTokenTimer.Enabled = false;

            if (showBallon)
            {
                this.ShowStatusNotification();
            }
        }

        /// <summary>
        /// Cancels every job in the print queue view model and closes its window.
        /// </summary>
        public void ClearQueue()
        {
            App.Logger.Log(Logger.Levels.TRACE, $"ClearQueue");

            this.printQueueVM.CancelAllJobs();
            this.printQueueWindow.Close();
        }

        /// <summary>
        /// Handles at most one job per call. Each path that finishes a job resets the flag and
        /// calls back in, so the queue drains one job at a time.
        /// </summary>
        private void ProcessJobs()
        {
            App.Logger.Log(Logger.Levels.TRACE, "ProcessPrintJobs entry with jobs count:" + this.incomingJobQueue.Count);

            // The queue stays intact here. SignInSuccess calls back into ProcessJobs once sign-in
            // completes.
            if (this.IsSignedIn == false)
            {
                this.SignIn(true);

                return;
            }
            else
            {
                if (this.incomingJobQueue.Count() == 0)
                    return;
            }
            // Exchange returns the old value, so 0 means this call claimed the flag. If it was
            // already 1, the new job waits in the queue and the open windows are brought forward.
            if (Interlocked.Exchange(ref processingIncomingJob, 1) == 0)
            {
                // The job leaves the queue before any dialog opens, so a cancelled dialog discards
                // it.
                PrintJob job = this.incomingJobQueue.Dequeue();
                App.Logger.LogVersion();
                App.Logger.Log(Logger.Levels.TRACE, "Processing job - " + job.Name);

                // OCR is enabled only when both the account and the registry allow it. OcrSettings
                // are filled in either case.
                job.UseOcr = App.User.CurrentAccount.CanUseOcr && App.RegistryService.UseOcr;
                job.OcrSettings = new OcrSettings(
                    App.RegistryService.OcrPages,
                    App.RegistryService.OcrLanguages,
                    App.RegistryService.SkipPagesHavingExistingExtractableText,
                    App.RegistryService.SetPageOrientation,
                    App.RegistryService.ShowFrames,
                    App.RegistryService.ShowText
                );

                if (App.RegistryService.UseOcr == true)
                {
                    App.Logger.Log(Logger.Levels.TRACE, $"OCR Settings Enabled: {App.RegistryService.UseOcr}.  User can use OCR: {App.User.CurrentAccount.CanUseOcr}");
                    if (job.UseOcr == true)
                    {
                        App.Logger.Log(Logger.Levels.TRACE, $"OCR Settings: {App.RegistryService.OcrPages}|{App.RegistryService.OcrLanguages}|{App.RegistryService.SkipPagesHavingExistingExtractableText}|{App.RegistryService.SetPageOrientation}|{App.RegistryService.ShowFrames} {App.RegistryService.ShowText}");
                    }
                }

                // The options window is modeless. The flag stays 1 until it closes, and its
                // Closing handler continues with the queue.
                if (App.RegistryService.AlwaysShowPrintingOptions)
                {
                    App.Logger.Log(Logger.Levels.DEBUG, "Show printing");
                    this.printWindow = new PrintToWindow(job);
                    this.Focus();
                    // Owning the window keeps it tied to the hidden main window.
                    this.printWindow.Owner = this;
                    this.printWindow.Show();
                    this.printWindow.Topmost = true;
                    this.printWindow.Focus();
                    this.printWindow.Topmost = false;
                    this.printWindow.Closing += delegate (object sender, System.ComponentModel.CancelEventArgs e)
                    {
                        if (this.printWindow.DialogResult == true)
                        {
                            this.SendJobToQueueWindow(this.printWindow.Job);
                        }

                        // The flag is reset before ProcessJobs is called again, so the next queued
                        // job can get through the exchange. If the order were swapped, the
                        // recursive call would see 1 and skip the queue. A window closed by
                        // SignOut starts no new sign-in.
                        Interlocked.Exchange(ref processingIncomingJob, 0);
                        this.printWindow = null;
                        if (this.IsSignedIn)
                            this.ProcessJobs();
                    };
                }
                else
                {
                    App.Logger.Log(Logger.Levels.DEBUG, "Do not show printing option");
                    // The default action comes from the registry. Sending to an existing envelope
                    // asks the user through a modal dialog first.
                    job.Type = App.RegistryService.DefaultPrintAction;

                    if (job.Type == PrintAction.SendToExistingEnvelope)
                    {
                        var confirmLastEnvelopeWindow = new ConfirmLastEnvelope();
                        if (confirmLastEnvelopeWindow.ShowDialog() == true)
                        {
                            if (confirmLastEnvelopeWindow.ToAppend)
                            {
                                App.Logger.Log(Logger.Levels.DEBUG, "Append confirm window result - Append");
                                job.Type = PrintAction.SendToExistingEnvelope;
                            }
                            else
                            {
                                App.Logger.Log(Logger.Levels.DEBUG, "Append confirm window result: New envelope");
                                job.Type = PrintAction.SendToNewEnvelope;
                            }
                        }
                        else
                        {
                            App.Logger.Log(Logger.Levels.DEBUG, "Append confirm window result: Cancelled");
                            // A cancelled append confirmation drops this job, which was already
                            // dequeued, clears the flag and goes on with the remaining queued jobs.
                            Interlocked.Exchange(ref processingIncomingJob, 0);
                            this.ProcessJobs();
                            return;
                        }
                    }
                    // Each call handles one job and then recurses. For example, three queued jobs
                    // give three nested calls, and a fourth call returns at the empty-queue check.
                    this.SendJobToQueueWindow(job);
                    Interlocked.Exchange(ref processingIncomingJob, 0);
                    this.ProcessJobs();
                }
            }
            else
            {
                // Another job holds the flag, so this only brings its windows forward, down
                // through any template and detail windows.
                this.Activate();
                this.Focus();

                if (this.printWindow != null)
                {
                    this.printWindow.Topmost = true;
                    this.printWindow.Focus();
                    this.printWindow.Topmost = false;

                    if (this.printWindow.TemplateWindow != null)
                    {
                        this.printWindow.TemplateWindow.Focus();

                        if (this.printWindow.TemplateWindow.DetailWindow != null)
                        {
                            this.printWindow.TemplateWindow.DetailWindow.Focus();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Passes the job to the view model with a null second argument and brings the queue window
        /// to the front.
        /// </summary>
        private void SendJobToQueueWindow(PrintJob job)
        {
            App.Logger.Log(Logger.Levels.DEBUG, "Sending to print queue");

            this.printQueueVM.ProcessJob(job, null);

            this.printQueueWindow.Topmost = true;
            this.printQueueWindow.Show();
            this.printQueueWindow.Activate();
            this.printQueueWindow.Topmost = false;
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            MinimizeToTray();
            ProcessJobs();

            // The pipe server runs on a background task for the life of the process and never
            // returns to the UI thread except through the dispatcher.
            Task.Factory.StartNew(() =>
            {
                // The pipe's access list holds one rule, allowing read and write for the current
                // user's account.
                PipeSecurity pipeSecurity = new PipeSecurity();
                PipeAccessRule pipeAccessRule = new PipeAccessRule(WindowsIdentity.GetCurrent().User,
                    PipeAccessRights.ReadWrite, AccessControlType.Allow);
                pipeSecurity.AddAccessRule(pipeAccessRule);

                NamedPipeServerStream pipeServer = null;
                try
                {
                    // A new GUID-suffixed name is made on each start and written to the registry
                    // through UpdatePipeName.
                    string pipeName = @"docusign.pipe." + Guid.NewGuid().ToString();
                    App.RegistryService.UpdatePipeName(pipeName);

                    // Inbound only, with one instance, so clients are served one at a time by the
                    // loop below.
                    pipeServer = new NamedPipeServerStream(pipeName,
                    PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.None, 2048, 2048, pipeSecurity);

                    App.Logger.Log(Logger.Levels.TRACE, "Pipe - " + pipeName + " created successfully");
                }
                catch (Exception ex)
                {
                    App.Logger.Log(Logger.Levels.ERROR, "Fail to create pipe");
                    App.Logger.Log(Logger.Levels.ERROR, ex);
                    return;
                }

                // Each pass serves one connection. Disconnect in finally frees the single instance
                // for the next WaitForConnection.
                while (true)
                {
                    try
                    {
                        PrintJob incomingJob = null;

                        pipeServer.WaitForConnection();
                        App.Logger.Log(Logger.Levels.TRACE, $"Incoming job from named pipe.");

                        // The name stays "new" if reading fails before the name arrives.
                        string jobName = "new";
                        MemoryStream memStream = new MemoryStream();

                        try
                        {
                            // Read name length
                            byte[] buffer = new byte[sizeof(int)];
                            int size = 0;
                            pipeServer.Read(buffer, 0, buffer.Length);
                            size = BitConverter.ToInt32(buffer, 0);
                            App.Logger.Log(Logger.Levels.TRACE, $"Received job name size {size}");

                            // Read the name
                            byte[] nameBuffer = new byte[4 * 1024];
                            // nameBuffer holds 4096 bytes, which is 2048 characters. A larger
                            // count makes Read throw, and the catch below logs it. The decoded
                            // length follows the bytes actually read.
                            int read = pipeServer.Read(nameBuffer, 0, size * 2);
                            jobName = Encoding.Unicode.GetString(nameBuffer, 0, read);
                            App.Logger.Log(Logger.Levels.TRACE, $"Received job name {jobName}");

                            // Read file content
                            byte[] data = new byte[1024 * 1024];
                            int count;
                            // Reads in 1 MB chunks until Read returns 0, which happens when the
                            // client closes its end.
                            while ((count = pipeServer.Read(data, 0, data.Length)) > 0)
                            {
                                memStream.Write(data, 0, count);
                            }
                            App.Logger.Log(Logger.Levels.TRACE, $"Received job size {memStream.Length}");
                        }
                        catch (Exception ex)
                        {
                            App.Logger.Log(Logger.Levels.ERROR, ex);
                        }
                        finally
                        {
                            // The job is built even after a read error, possibly with the default
                            // name or empty content. Unlike the constructor, this path does not
                            // check the length.
                            pipeServer.Disconnect();

                            incomingJob = new PrintJob()
                            {
                                Name = jobName,
                                Content = memStream.ToArray()
                            };

                            try
                            {
                                // Optional debug dump. The trailing separator makes the StartsWith
                                // check compare whole folder names. For example, with "C:\dump",
                                // the name "..\x" resolves to "C:\x.dmp", which fails the check
                                // and is only logged.
                                if (!String.IsNullOrEmpty(App.RegistryService.DumpPath))
                                {
                                    string dumpPath = App.RegistryService.DumpPath;
                                    App.Logger.Log(Logger.Levels.TRACE, "DEBUG FILE DUMP to " + dumpPath);
                                    string dumpFolder = Path.GetFullPath(dumpPath);
                                    if (!dumpFolder.EndsWith(Path.DirectorySeparatorChar.ToString()))
                                    {
                                        dumpFolder += Path.DirectorySeparatorChar;
                                    }
                                    string dumpFile = Path.GetFullPath(Path.Combine(dumpFolder, jobName + ".dmp"));
                                    if (dumpFile.StartsWith(dumpFolder, StringComparison.OrdinalIgnoreCase))
                                    {
                                        using (var fs = new FileStream(dumpFile, FileMode.Create, FileAccess.Write))
                                        {
                                            memStream.WriteTo(fs);
                                        }
                                    }
                                    else
                                    {
                                        App.Logger.Log(Logger.Levels.ERROR, "Dump file path is outside of " + dumpPath);
                                    }
                                }
                            }
                            catch (Exception exception)
                            {
                                App.Logger.Log(Logger.Levels.ERROR, exception.Message);
                            }
                        }

                        // This runs on a worker thread while ProcessJobs dequeues on the UI
                        // thread, so the enqueue and the processing are both sent to the
                        // dispatcher.
                        if (this.incomingJobQueue != null)
                        {
                            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                this.incomingJobQueue.Enqueue(incomingJob);
                                this.ProcessJobs();
                            }));
                        }
                    }
                    catch (Exception ex)
                    {
                        App.Logger.Log(Logger.Levels.ERROR, ex);
                    }
                }
            });
        }

        /***
         * The context menu: BEGIN
         */
        protected override void OnInitialized(EventArgs e)
        {
            // Creates the tray icon and both menus before the license check, which can shut the
            // application down.
            base.OnInitialized(e);

            App.TrayIcon = new WF.NotifyIcon();
            try
            {
                // A missing icon is only logged, and the tray icon is still created.
                App.TrayIcon.Icon = new System.Drawing.Icon(App.RegistryService.GetAbsolutePath(@"Resources\Icons\tray-default.ico"));
            }
            catch (Exception ex)
            {
                App.Logger.Log(Logger.Levels.ERROR, ex);
            }
            App.TrayIcon.MouseUp += TrayIcon_MouseUp;
            App.TrayIcon.MouseDoubleClick += TrayIcon_MouseDoubleClick;

            menuSignedOut = new WF.ContextMenuStrip();
            menuSignedOut.Renderer = new WF.CustomToolStripRenderer(new WF.CustomToolStripColorTable()) { VerticalPadding = 6 };
            menuSignedOut.ItemClicked += ContextMenuSignedOutStrip_ItemClicked;
            menuSignedOut.Items.Add(new WF.ToolStripMenuItem(Properties.Resources.Menu_Connect) { Tag = "Connect", ForeColor = System.Drawing.Color.White, Padding = new WF.Padding(6) });
            menuSignedOut.Items.Add(new WF.ToolStripSeparator());
            menuSignedOut.Items.Add(new WF.ToolStripMenuItem(Properties.Resources.Menu_Settings) { Tag = "Settings", ForeColor = System.Drawing.Color.White, Padding = new WF.Padding(6) });
            menuSignedOut.Items.Add(new WF.ToolStripMenuItem(Properties.Resources.Menu_About) { Tag = "About", ForeColor = System.Drawing.Color.White, Padding = new WF.Padding(6) });
            menuSignedOut.Items.Add(new WF.ToolStripMenuItem(Properties.Resources.Menu_Quit) { Tag = "Quit", ForeColor = System.Drawing.Color.White, Padding = new WF.Padding(6) });

            menuSignedIn = new WF.ContextMenuStrip();
            menuSignedIn.Renderer = new WF.CustomToolStripRenderer(new WF.CustomToolStripColorTable()) { VerticalPadding = 6 };
            menuSignedIn.ItemClicked += ContextMenuSignedInStrip_ItemClicked;
            // The four grey, disabled items show user, account, session and server. SignInSuccess
            // and the Opening handler fill in their text.
            menuSignedIn.Items.Add(new WF.ToolStripMenuItem(Properties.Resources.Menu_UserName) { Tag = "UserName", ForeColor = System.Drawing.ColorTranslator.FromHtml("#666666"), Padding = new WF.Padding(6), Enabled = false });
            menuSignedIn.Items.Add(new WF.ToolStripMenuItem(Properties.Resources.Menu_Account) { Tag = "Account", ForeColor = System.Drawing.ColorTranslator.FromHtml("#666666"), Padding = new WF.Padding(6), Enabled = false });
            menuSignedIn.Items.Add(new WF.ToolStripMenuItem(Properties.Resources.Menu_Session) { Tag = "Session", ForeColor = System.Drawing.ColorTranslator.FromHtml("#666666"), Padding = new WF.Padding(6), Enabled = false });
            menuSignedIn.Items.Add(new WF.ToolStripMenuItem(Properties.Resources.SettingsWindow_ServerLabel + ": ") { Tag = "Server", ForeColor = System.Drawing.ColorTranslator.FromHtml("#666666"), Padding = new WF.Padding(6), Enabled = false });
            menuSignedIn.Items.Add(new WF.ToolStripSeparator());
            menuSignedIn.Items.Add(new WF.ToolStripMenuItem(Properties.Resources.Menu_Disconnect) { Tag = "Disconnect", ForeColor = System.Drawing.Color.White, Padding = new WF.Padding(6) });
            menuSignedIn.Items.Add(new WF.ToolStripMenuItem(Properties.Resources.Menu_Refresh) { Tag = "RefreshSession", ForeColor = System.Drawing.Color.White, Padding = new WF.Padding(6) });
            menuSignedIn.Items.Add(new WF.ToolStripMenuItem(Properties.Resources.Menu_Goto) { Tag = "GotoDocuSign", ForeColor = System.Drawing.Color.White, Padding = new WF.Padding(6) });
            menuSignedIn.Items.Add(new WF.ToolStripSeparator());
            menuSignedIn.Items.Add(new WF.ToolStripMenuItem(Properties.Resources.Menu_PrintQueue) { Tag = "PrintQueue", ForeColor = System.Drawing.Color.White, Padding = new WF.Padding(6) });
            menuSignedIn.Items.Add(new WF.ToolStripMenuItem(Properties.Resources.Menu_Settings) { Tag = "Settings", ForeColor = System.Drawing.Color.White, Padding = new WF.Padding(6) });
            menuSignedIn.Items.Add(new WF.ToolStripMenuItem(Properties.Resources.Menu_About) { Tag = "About", ForeColor = System.Drawing.Color.White, Padding = new WF.Padding(6) });
            menuSignedIn.Items.Add(new WF.ToolStripMenuItem(Properties.Resources.Menu_Quit) { Tag = "Quit", ForeColor = System.Drawing.Color.White, Padding = new WF.Padding(6) });
            // Opening refreshes the labels. Closing keeps the menu open after Refresh is clicked.
            menuSignedIn.Opening += MenuSignedIn_Opening;

            menuSignedIn.Closing += MenuSignedIn_Closing;
            App.TrayIcon.ContextMenuStrip = menuSignedOut;

            // If the license is declined, the application shuts down and this returns before the
            // tray icon is made visible.
            if (!App.RegistryService.HasAgreedLicense())
            {
                var licenseAgreementWindow = new LicenseAgreementWindow();
                var result = licenseAgreementWindow.ShowDialog();
                if (result == true)
                {
                    App.RegistryService.SaveAgreedLicenseAgreement();
                }
                else
                {
                    // Exit driver
                    System.Windows.Application.Current.Shutdown();
                    return;
                }
            }

            App.TrayIcon.Visible = true;
            // Clicking a balloon while signed out starts sign-in.
            App.TrayIcon.BalloonTipClicked += (s, eventArgs) =>
            {
                if (!this.IsSignedIn)
                    this.SignIn();
            };
        }

        /// <summary>
        /// Cancels exactly one close after Refresh and clears the flag, so later closes go through.
        /// </summary>
        private void MenuSignedIn_Closing(object sender, WF.ToolStripDropDownClosingEventArgs e)
        {
            if (this.doNotCloseMenu)
            {
                e.Cancel = true;
                this.doNotCloseMenu = false;
            }
        }

        private void TrayIcon_MouseDoubleClick(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            // Sets the flag that tells the pending menu timer not to open the menu. The queue
            // window exists only after sign-in.
            this.hasDoubleClicked = true;
            if (this.IsSignedIn)
            {
                this.printQueueWindow.Topmost = true;
                this.printQueueWindow.Show();
                this.printQueueWindow.Activate();
                this.printQueueWindow.Topmost = false;
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread, so ShowContextMenu is marshalled to the dispatcher.
        /// Stopping here makes each left click trigger at most one menu.
        /// </summary>
        private void ShowContextMenuTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (!this.hasDoubleClicked)
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(ShowContextMenu));
            }

            this.showContextMenuTimer.Stop();
            this.hasDoubleClicked = false;
        }

        private void TrayIcon_MouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            // Only left clicks start the timer.
            if (e.Button == System.Windows.Forms.MouseButtons.Left)
            {
                this.showContextMenuTimer.Start();
            }
        }

        private void ShowContextMenu()
        {
            // NotifyIcon has no public way to open its menu, so its non-public ShowContextMenu is
            // invoked through reflection. It opens whichever ContextMenuStrip is current.
            typeof(WF.NotifyIcon).GetMethod("ShowContextMenu", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(App.TrayIcon, null);
        }

        private void MenuSignedIn_Opening(object sender, CancelEventArgs e)
        {
            // string.CompareTo(object) with a null Tag returns nonzero, so separators are skipped
            // here without throwing.
            var sessionItem = menuSignedIn.Items.Cast<WF.ToolStripItem>().FirstOrDefault(t => "Session".CompareTo(t.Tag) == 0);
            if (sessionItem != null)
                sessionItem.Text = SessionLabel;

            var refreshItem = menuSignedIn.Items.Cast<WF.ToolStripItem>().FirstOrDefault(t => "RefreshSession".CompareTo(t.Tag) == 0);
            if (refreshItem != null)
            {
                // Refresh is enabled only while a last envelope exists.
                refreshItem.Enabled = (App.User.LastEnvelope != null);
                // Removed first, so the handler is added once however often the menu opens.
                refreshItem.Click -= Refresh_Click;
                refreshItem.Click += Refresh_Click;
            }

            var accountItem = menuSignedIn.Items.Cast<WF.ToolStripItem>().FirstOrDefault(t => "Account".CompareTo(t.Tag) == 0);
            if (accountItem != null)
                accountItem.Text = Properties.Resources.Menu_Account + App.User.CurrentAccount.AccountName;

        }

        private void Refresh_Click(object sender, EventArgs e)
        {
            // The ItemClicked handler also runs for this item and resets the session. This flag
            // only keeps the menu open.
            this.doNotCloseMenu = true;
        }

        private void ShowStatusNotification()
        {
            // Picks one balloon in order of priority: signed out, failed jobs, printing, printed,
            // idle. The tip timeout is 3000 ms.
            if (this.IsSignedIn == false)
            {
                App.TrayIcon.ShowBalloonTip(3000, Properties.Resources.Notification_Idle_Title, Properties.Resources.Notification_Connect, WF.ToolTipIcon.Info);
            }
            else if (this.printQueueVM.HasFailedJobs)
            {
                App.TrayIcon.ShowBalloonTip(3000, Properties.Resources.Notification_Error_Title, Properties.Resources.Notification_Connected, WF.ToolTipIcon.Error);
            }
            else if (this.printQueueVM.HasDocumentsPrinting)
            {
                App.TrayIcon.ShowBalloonTip(3000, Properties.Resources.Notification_Printing_Title, Properties.Resources.Notification_Connected, WF.ToolTipIcon.Info);
            }
            else if (this.printQueueVM.DocumentsPrinted > 0)
            {
                App.TrayIcon.ShowBalloonTip(3000, Properties.Resources.Notification_Printing_Complete, Properties.Resources.Notification_Connected, WF.ToolTipIcon.Info);
            }
            else
            {
                App.TrayIcon.ShowBalloonTip(3000, Properties.Resources.Notification_Idle_Title, Properties.Resources.Notification_Connected, WF.ToolTipIcon.Info);
            }
        }

        /// <summary>
        /// Does nothing when no settings window is open.
        /// </summary>
        public void EnableSettingsControls(bool isNotPrinting)
        {
            if (this.SettingsWindow == null)
            {
                return;
            }

            this.SettingsWindow.IsNotPrinting = isNotPrinting;
        }

        private void ContextMenuSignedInStrip_ItemClicked(object sender, WF.ToolStripItemClickedEventArgs eventArgs)
        {
            // Items without a Tag are ignored.
            if (eventArgs.ClickedItem.Tag == null)
                return;

            if (eventArgs.ClickedItem.Tag.ToString() == "Disconnect")
            {
                // Answering No keeps the session. Otherwise the stored refresh token is removed
                // before SignOut, so the next sign-in cannot reuse it.
                if (this.HasItemsInPrintQueue && MessageBox.Show(Properties.Resources.DisconnectWithItemsInQueue_Message, Properties.Resources.DisconnectWithItemsInQueue_Title, MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.No)
                {
                    return;
                }

                App.RemoveRefreshToken();
                SignOut(true);
            }
            else if (eventArgs.ClickedItem.Tag.ToString() == "RefreshSession")
            {
                // Re-runs the Opening handler with null arguments to update the labels, while
                // doNotCloseMenu keeps the menu open.
                this.ResetSession();
                this.MenuSignedIn_Opening(this, null);
            }
            else if (eventArgs.ClickedItem.Tag.ToString() == "GotoDocuSign")
            {
                // Requests the home page URL with an empty id and the current access token. On
                // success, the browser is launched through the dispatcher.
                API.RetrieveEnvelopeUrl(string.Empty, App.User.AccessToken.ConvertToString(), (url) =>
                {
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        App.Logger.Log(Logger.Levels.DEBUG, "Successfully retrieved home page URL");
                        App.LaunchBrowser(url);
                    }));
                },
                (errorCode, message) =>
                {
                    string messageToDisplay = $"Error while retrieving home page URL: {errorCode} - {message}";
                    App.Logger.Log(Logger.Levels.ERROR, messageToDisplay);
                    MessageBox.Show(messageToDisplay);
                });
            }
            else if (eventArgs.ClickedItem.Tag.ToString() == "PrintQueue")
            {
                // The queue window exists only after sign-in, and the signed-in menu is shown only
                // then.
                Activate();
                this.printQueueWindow.Show();
                this.printQueueWindow.Topmost = true;
                this.printQueueWindow.Focus();
                this.printQueueWindow.Topmost = false;
            }
            else if (eventArgs.ClickedItem.Tag.ToString() == "Settings")
            {
                Activate();
                // The settings window is reused while the field holds one, and a new one is owned
                // by this window.
                if (this.SettingsWindow == null)
                {
                    this.SettingsWindow = new DocuSign.PrintDriverApplication.SettingsWindow()
                    {
                        User = App.User,
                        Owner = this
                    };
                }
                this.SettingsWindow.Show();
                this.SettingsWindow.Activate();
            }
            else if (eventArgs.ClickedItem.Tag.ToString() == "About")
            {
                var aboutWindow = new DocuSign.PrintDriverApplication.AboutWindow();
                aboutWindow.ShowDialog();
            }
            else if (eventArgs.ClickedItem.Tag.ToString() == "Quit")
            {
                // Answering No cancels the quit. Otherwise the user is signed out without a
                // balloon before shutdown.
                if (this.HasItemsInPrintQueue && MessageBox.Show(Properties.Resources.QuitWithItemsInQueue_Message, Properties.Resources.QuitWithItemsInQueue_Title, MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.No)
                {
                    return;
                }

                SignOut(false);

                System.Windows.Application.Current.Shutdown();
            }
        }

        private void ContextMenuSignedOutStrip_ItemClicked(object sender, WF.ToolStripItemClickedEventArgs e)
        {
            if (e.ClickedItem.Tag == null)
                return;

            if (e.ClickedItem.Tag.ToString() == "Connect")
            {
                // BeginInvoke queues SignIn to run after the menu's click handling has returned.
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    this.SignIn();
                }));
            }
            else if (e.ClickedItem.Tag.ToString() == "Quit")
            {
                System.Windows.Application.Current.Shutdown();
            }
            else if (e.ClickedItem.Tag.ToString() == "Settings")
            {
                // Same reuse rule as in the signed-in menu.
                if (this.SettingsWindow == null)
                {
                    this.SettingsWindow = new DocuSign.PrintDriverApplication.SettingsWindow()
                    {
                        User = App.User,
                        Owner = this
                    };
                }
                this.SettingsWindow.Show();
                this.SettingsWindow.Activate();
            }
            else if (e.ClickedItem.Tag.ToString() == "About")
            {
                var aboutWindow = new DocuSign.PrintDriverApplication.AboutWindow();
                aboutWindow.ShowDialog();
            }
        }

        private void MinimizeToTray()
        {
            // Shows the tray icon with the application name as its tooltip, then hides the window
            // from view and from the taskbar.
            App.TrayIcon.Visible = true;
            App.TrayIcon.Text = Properties.Resources.AboutWindow_AppName;
            this.WindowState = WindowState.Minimized;
            ShowInTaskbar = false;
            this.Hide();
        }
        /***
         * The context menu: END
         */

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            // The HwndSource exists from this point, so the hook can be attached to receive window
            // messages.
            var source = PresentationSource.FromVisual(this) as System.Windows.Interop.HwndSource;
            source.AddHook(WndProc);
        }

        /// <summary>
        /// Runs on the UI thread, so the queue can be touched directly here.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == PInvokeWin32.Constants.WM_COPYDATA)
            {
                // Extract the copied job data
                var copyData = (PInvokeWin32.Datastructures.CopyData)Marshal.PtrToStructure(lParam, typeof(PInvokeWin32.Datastructures.CopyData));
                // COPYDATASTRUCT data is valid only while the message is handled, so it is copied
                // into a managed array before returning.
                var managedData = new byte[copyData.cbData];
                Marshal.Copy(copyData.lpData, managedData, 0, copyData.cbData);

                // PrintJob.Parse builds the job from the copied bytes.
                PrintJob job = PrintJob.Parse(managedData);

                App.Logger.Log(Logger.Levels.TRACE, $"Received job from SendMessage - {job.Name} ({job.Content.Length} bytes)");

                this.incomingJobQueue.Enqueue(job);
                this.ProcessJobs();

                // Marks the message handled. The method returns zero for both messages it handles.
                handled = true;
            }

            // WM_USER has no payload and only shows the current status balloon.
            if (msg == PInvokeWin32.Constants.WM_USER)
            {
                ShowStatusNotification();
            }

            return IntPtr.Zero;
        }
    }
}
