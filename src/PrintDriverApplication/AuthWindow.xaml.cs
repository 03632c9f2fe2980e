using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using DocuSign.PrintDriverApplication.Api;
using DocuSign.PrintDriverApplication.Model;

namespace DocuSign.PrintDriverApplication
{
    /// <summary>
    /// Interaction logic for AuthWindow.xaml
    /// </summary>
    public partial class AuthWindow : Window
    {
        /// <summary>
        /// The browser's COM events interface (DWebBrowserEvents2) and the dispatch ids of the
        /// events the SHDocVw delegates handle.
        /// </summary>
        private static readonly Guid DWebBrowserEvents2 = new Guid("34A715A0-6587-11D0-924A-0020AFC7AC4D");
        private const int DISPID_ONQUIT = 253;
        private const int DISPID_WINDOWCLOSING = 263;
        private const int DISPID_FILEDOWNLOAD = 270;
        private const int DISPID_NEWPROCESS = 284;

        /// <summary>
        /// Set only when the sign-in completed; null when the window closes without it, which the
        /// main window counts as cancelled.
        /// </summary>
        public UserInfo UserInfo { get; private set; }

        public AuthWindow()
        {
            // The emulation setting has to be in place before the browser control starts.
            App.SetBrowserEmulationVersion();
            InitializeComponent();
            Loaded += AuthWindow_Loaded;
        }

        private void AuthWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // The WPF control keeps its ActiveX browser in a non-public property. Its events are
            // joined through the events interface by dispatch id.
            object axBrowser = typeof(WebBrowser).GetProperty("AxIWebBrowser2", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(browser, null);
            ComEventsHelper.Combine(axBrowser, DWebBrowserEvents2, DISPID_NEWPROCESS, new SHDocVw.DWebBrowserEvents2_NewProcessEventHandler(Browser_NewProcess));
            ComEventsHelper.Combine(axBrowser, DWebBrowserEvents2, DISPID_WINDOWCLOSING, new SHDocVw.DWebBrowserEvents2_WindowClosingEventHandler(Browser_WindowClosing));
            ComEventsHelper.Combine(axBrowser, DWebBrowserEvents2, DISPID_FILEDOWNLOAD, new SHDocVw.DWebBrowserEvents2_FileDownloadEventHandler(Browser_FileDownload));
            ComEventsHelper.Combine(axBrowser, DWebBrowserEvents2, DISPID_ONQUIT, new SHDocVw.DWebBrowserEvents2_OnQuitEventHandler(Browser_OnQuit));

            browser.Navigate(AccountServerApi.CreateAuthUrl());
        }

        private void Browser_Navigating(object sender, NavigatingCancelEventArgs e)
        {
            if (IsStopUrl(e.Uri))
            {
                // The redirect address is never loaded; its code is all that is needed.
                e.Cancel = true;
                SignIn(e.Uri);
            }
        }

        /// <summary>
        /// Catches the redirect address when the browser reports it only once it has been
        /// reached.
        /// </summary>
        private void Browser_Navigated(object sender, NavigationEventArgs e)
        {
            if (IsStopUrl(e.Uri))
            {
                SignIn(e.Uri);
            }
        }

        private static bool IsStopUrl(Uri uri)
        {
            return uri.AbsoluteUri.StartsWith(AccountServerApi.ACCOUNT_SERVER_STOP_URL, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Exchanges the code for the tokens, loads the user and closes. A failed exchange or
        /// user lookup leaves UserInfo null.
        /// </summary>
        private void SignIn(Uri stopUrl)
        {
            string code = HttpUtility.ParseQueryString(stopUrl.Query)["code"];
            try
            {
                if (AccountServerApi.GetAccessTokenFromAccessCodeViaAccountServer(code, out UserInfo user))
                {
                    AccountServerApi.GetUserDetailsViaAccountServer(user);
                    UserInfo = user;
                }
            }
            catch (Exception)
            {
                // The lookup has shown and logged its error; the sign-in counts as cancelled.
            }

            // Closed after the browser's event returns, not inside it.
            Dispatcher.BeginInvoke(new Action(Close));
        }

        /// <summary>
        /// Keeps the sign-in in this window instead of a browser process of its own.
        /// </summary>
        private void Browser_NewProcess(int lCauseFlag, object pWB2, ref bool Cancel)
        {
            Cancel = true;
        }

        /// <summary>
        /// A page that closes its window (window.close) closes this window instead of the
        /// browser control.
        /// </summary>
        private void Browser_WindowClosing(bool IsChildWindow, ref bool Cancel)
        {
            Cancel = true;
            Dispatcher.BeginInvoke(new Action(Close));
        }

        /// <summary>
        /// Pages still load; files that would be saved are refused.
        /// </summary>
        private void Browser_FileDownload(bool ActiveDocument, ref bool Cancel)
        {
            Cancel = !ActiveDocument;
        }

        private void Browser_OnQuit()
        {
            Dispatcher.BeginInvoke(new Action(Close));
        }
    }
}
