/*
 * Backs the print driver's settings dialog, using the window itself as the data context for its
 * bindable properties and commands. The values mirror those held by App.RegistryService and the
 * signed-in App.User. Settings are loaded from the registry in the constructor, and each time the
 * window becomes visible the current values are copied into the matching ...Prev snapshot fields.
 * Cancel and OK compare the live values against that snapshot to decide whether to confirm, close
 * or save. OK validates a custom server URL, applies an account switch through the main window and
 * writes the settings through the registry service. Depending on what changed, it then
 * reinitializes the REST API, adjusts the logger level and signs the user out and back in.
 * Connect, change-user, disconnect, reset-session and log-export actions are exposed as commands
 * that call into the main window or read log files from the configured log folder.
 */
using DocuSign.PrintDriverApplication.Helpers;
using DocuSign.PrintDriverApplication.Model;
using DocuSign.PrintDriverApplication.Properties;
using DocuSign.PrintDriverApplication.ViewModel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows;
using System.Windows.Input;
using WinForms = System.Windows.Forms;

namespace DocuSign.PrintDriverApplication
{
    /// <summary>
    /// Interaction logic for SettingsWindow.xaml
    /// </summary>
    public partial class SettingsWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Assigned only through User; SessionResetEnabled and SessionID read it, while
        /// LastActionDescription and LastEnvelopeId read App.User, and
        /// SettingsWindow_IsVisibleChanged keeps the two pointing at the same object.
        /// </summary>
        private UserInfo _user;
        /// <summary>
        /// The setter derives all account-related bindable state from the assigned user. A user
        /// counts as logged in only when it is non-null and has a non-empty UserId, so a UserInfo
        /// whose UserId is empty is handled exactly like null.
        /// </summary>
        public UserInfo User
        {
            get
            {
                return _user;
            }
            set
            {
                _user = value;
                if (_user != null && !string.IsNullOrEmpty(_user.UserId))
                {
                    Username = _user.UserName;
                    IsLoggedIn = true;
                    // A new collection is built on every set, so the reference always differs and
                    // the Accounts setter always raises its change notification for the account
                    // combo.
                    Accounts = new ObservableCollection<Account>(_user.Accounts);
                    DefaultAccount = _user.CurrentAccount;
                    IsNotPrinting = true;

                    // remove first in case we already added it.
                    _user.LastEnvelopeChanged -= OnLastEnvelopeChanged;
                    // The setter runs on every show and hide of the window, so the removal just
                    // above keeps this window subscribed at most once; the handler refreshes the
                    // session-related bindings after a print.
                    _user.LastEnvelopeChanged += OnLastEnvelopeChanged;
                }
                else
                {
                    // Logged-out state: the name falls back to the "none" resource text and the
                    // account list is emptied, while DefaultAccount keeps whatever value it had.
                    Username = Properties.Resources.SettingsWindow_UserNone;
                    IsLoggedIn = false;
                    Accounts = new ObservableCollection<Account>();
                    // IsNotPrinting raises its notifications even when the value is unchanged,
                    // which makes bindings re-read AccountDropDownEnabled now that IsLoggedIn may
                    // have changed.
                    IsNotPrinting = true;
                }
            }
        }

        private ICommand _connectCommand;
        /// <summary>
        /// Each command is created on its first read and cached in its backing field, so later
        /// reads return the same instance; this one forwards its parameter to OnConnect.
        /// </summary>
        public ICommand ConnectCommand
        {
            get
            {
                return _connectCommand ??
                        (_connectCommand = new ActionCommand<object>(
                           user => OnConnect(user), true));
            }
        }

        private ICommand _changeUserCommand;
        /// <summary>
        /// Lazily created and cached like ConnectCommand; runs OnChangeUser.
        /// </summary>
        public ICommand ChangeUserCommand
        {
            get
            {
                return _changeUserCommand ??
                        (_changeUserCommand = new ActionCommand<object>(
                           user => OnChangeUser(user), true));
            }
        }
        
        private ICommand _disconnectCommand;
        /// <summary>
        /// Lazily created and cached; runs OnDisconnect.
        /// </summary>
        public ICommand DisconnectCommand
        {
            get
            {
                return _disconnectCommand ??
                        (_disconnectCommand = new ActionCommand<object>(
                           user => OnDisconnect(user), true));
            }
        }
        
        private ICommand _resetSessionCommand;
        /// <summary>
        /// Lazily created and cached; uses the parameterless ActionCommand because OnResetSession
        /// takes no argument.
        /// </summary>
        public ICommand ResetSessionCommand
        {
            get
            {
                return _resetSessionCommand ??
                        (_resetSessionCommand = new ActionCommand(OnResetSession, true));
            }
        }

        private ICommand _saveLogCommand;
        /// <summary>
        /// Lazily created and cached; runs SaveLog to export log files.
        /// </summary>
        public ICommand SaveLogCommand
        {
            get
            {
                return _saveLogCommand ??
                        (_saveLogCommand = new ActionCommand<object>(
                            x => SaveLog(x), true));
            }
        }

        private string _username;
        /// <summary>
        /// Like the other plain setters below, it raises PropertyChanged only when the value
        /// actually changes, so re-assigning the same name does not refresh bindings.
        /// </summary>
        public string Username
        {
            get
            {
                return _username;
            }
            set
            {
                if (_username != value)
                {
                    _username = value;
                    OnPropertyChanged("Username");
                }
            }
        }

        private bool _isLoggedIn;
        public bool IsLoggedIn
        {
            get
            {
                return _isLoggedIn;
            }
            set
            {
                if (_isLoggedIn != value)
                {
                    _isLoggedIn = value;
                    OnPropertyChanged("IsLoggedIn");
                    // IsNotLoggedIn has no setter of its own and is computed from _isLoggedIn, so
                    // its notification must be raised here whenever the underlying flag changes.
                    OnPropertyChanged("IsNotLoggedIn");
                }
            }
        }

        /// <summary>
        /// True only while the current user has a last envelope; bindings pick up changes through
        /// the notification raised in OnLastEnvelopeChanged.
        /// </summary>
        public bool SessionResetEnabled
        {
            get
            {
                return _user != null && _user.LastEnvelope != null;
            }
        }

        /// <summary>
        /// Starts from the session label and appends the template or envelope label. With a
        /// template as the last envelope, the result is SessionLabel followed by SessionTemplate;
        /// with no last envelope it is the bare label.
        /// </summary>
        public string LastActionDescription
        {
            get
            {
                var lastActionString = Properties.Resources.SettingsWindow_SessionLabel;

                if (App.User != null && App.User.LastEnvelope != null)
                {
                    lastActionString += (App.User.LastEnvelope.IsTemplate) ? Properties.Resources.SettingsWindow_SessionTemplate :
                        Properties.Resources.SettingsWindow_SessionEnvelope;
                }

                return lastActionString;
            }
        }

        /// <summary>
        /// Shows the last envelope's Id in upper case, or the "none" resource text when there is no
        /// user or no last envelope.
        /// </summary>
        public string LastEnvelopeId
        {
            get
            {
                if (App.User == null || App.User.LastEnvelope == null)
                {
                    return Properties.Resources.SettingsWindow_SessionNone;
                }
                else
                {
                    return App.User.LastEnvelope.Id.ToString().ToUpper();
                }
            }
        }

        public bool IsNotLoggedIn
        {
            get
            {
                return !_isLoggedIn;
            }
        }

        private bool _isNotPrinting;
        /// <summary>
        /// Unlike the other setters, both notifications are raised on every assignment, even when
        /// the value is unchanged; the User setter relies on this to refresh
        /// AccountDropDownEnabled.
        /// </summary>
        public bool IsNotPrinting
        {
            get
            {
                return _isNotPrinting;
            }
            set
            {
                if (_isNotPrinting != value)
                {
                    _isNotPrinting = value;
                }
                OnPropertyChanged("IsNotPrinting");
                OnPropertyChanged("AccountDropDownEnabled");
            }
        }

        /// <summary>
        /// Requires both flags: logged in and not printing gives true, while logged out gives false
        /// whatever the printing state.
        /// </summary>
        public bool AccountDropDownEnabled
        {
            get
            {
                return _isNotPrinting && IsLoggedIn;
            }
        }

        /// <summary>
        /// Starts as an empty collection so bindings never see null before User is first assigned.
        /// </summary>
        private ObservableCollection<Account> _accounts = new ObservableCollection<Account>();
        public ObservableCollection<Account> Accounts
        {
            get
            {
                return _accounts;
            }
            set
            {
                if (_accounts != value)
                {
                    _accounts = value;
                    OnPropertyChanged("Accounts");
                }
            }
        }

        /// <summary>
        /// The ...Prev fields hold the values captured in SettingsWindow_IsVisibleChanged when the
        /// window was shown; this one is compared with != in OkButton_Click to detect an account
        /// switch.
        /// </summary>
        private Account _defaultAccountPrev;
        private Account _defaultAccount;
        /// <summary>
        /// The account chosen in the dialog; it is applied to User.CurrentAccount only when OK is
        /// pressed and the server instance is unchanged.
        /// </summary>
        public Account DefaultAccount
        {
            get
            {
                return _defaultAccount;
            }
            set
            {
                if (_defaultAccount != value)
                {
                    _defaultAccount = value;
                    OnPropertyChanged("DefaultAccount");
                }
            }
        }

        /// <summary>
        /// Reads _user directly and returns the last envelope's Id in its default casing, or the
        /// "none" resource text.
        /// </summary>
        public string SessionID
        {
            get
            {
                if (_user.LastEnvelope == null)
                {
                    return Properties.Resources.SettingsWindow_SessionNone;
                }
                else
                {
                    return _user.LastEnvelope.Id.ToString();
                }
            }
        }

        /// <summary>
        /// Builds a new list of the installed browser names, taken from the registry service's
        /// dictionary keys, on every read.
        /// </summary>
        public List<string> Browsers
        {
            get
            {
                return App.RegistryService.InstalledBrowsers.Keys.ToList();
            }
        }

        private Dictionary<bool, string> _loginUsingOptions;
        /// <summary>
        /// Built on first read and cached. The key false maps to the built-in control and true maps
        /// to the default browser, matching the bool LoginUsingOption.
        /// </summary>
        public Dictionary<bool, string> LoginUsingOptions
        {
            get
            {
                if (_loginUsingOptions == null)
                {
                    _loginUsingOptions = new Dictionary<bool, string> { { false, Properties.Resources.SettingsWindow_BuiltInControl }, { true, Properties.Resources.SettingsWindow_DefaultBrowser } };
                }
                return _loginUsingOptions;
            }
        }

        private Dictionary<bool, string> _logLevels; 
        /// <summary>
        /// Built on first read and cached; keyed false for Off and true for On, matching the
        /// two-state DebugLog.
        /// </summary>
        public Dictionary<bool, string> LogLevels
        {
            get
            {
                if (_logLevels == null)
                {
                    _logLevels = new Dictionary<bool, string> { { false, Properties.Resources.SettingsWindow_Off }, { true, Properties.Resources.SettingsWindow_On } };
                }
                return _logLevels;
            }
        }

        private bool _loginUsingOptionPrev;
        private bool _loginUsingOption;
        /// <summary>
        /// Loaded from RegistryService.UseIEForLoginWindow and written back as the last-but-one
        /// UacSave argument.
        /// </summary>
        public bool LoginUsingOption
        {
            get
            {
                return _loginUsingOption;
            }
            set
            {
                if (_loginUsingOption != value)
                {
                    _loginUsingOption = value;
                    OnPropertyChanged("LoginUsingOption");
                }
            }
        }

        private bool _debugLogPrev;
        private bool _debugLog;
        /// <summary>
        /// A two-state view of the logger level. PopulateFromRegistry turns it on for TRACE, DEBUG
        /// or WARNING, and SaveRegistrySettings stores it as TRACE when on and ERROR when off.
        /// </summary>
        public bool DebugLog
        {
            get
            {
                return _debugLog;
            }
            set
            {
                if (_debugLog != value)
                {
                    _debugLog = value;
                    OnPropertyChanged("DebugLog");
                }
            }
        }

        private string _logLocationPrev;
        private string _logLocation;
        /// <summary>
        /// Backed by _logLocation; it is changed by OnChangeLogLocation and persisted only when OK
        /// saves the registry settings.
        /// </summary>
        public string LogPath
        {
            get
            {
                return _logLocation;
            }
            set
            {
                if (_logLocation != value)
                {                   
                    _logLocation = value;
                    OnPropertyChanged("LogPath");
                }
            }
        }

        private int _logFileSaveOption;
        /// <summary>
        /// Holds a LogSaveOption value as an int; PopulateFromRegistry resets it to Today. It has
        /// no snapshot field, so changing it alone never triggers Cancel's confirmation or an OK
        /// save.
        /// </summary>
        public int LogFileSaveOption
        {
            get
            {
                return _logFileSaveOption;
            }
            set
            {
                if (_logFileSaveOption != value)
                {
                    _logFileSaveOption = value;
                    OnPropertyChanged("LogFileSaveOption");
                }
            }
        }

        private Dictionary<LogSaveOption, string> _logFileSaveOptionCombo = new Dictionary<LogSaveOption, string>();
        /// <summary>
        /// Filled with the three LogSaveOption entries in the constructor.
        /// </summary>
        public Dictionary<LogSaveOption, string> LogFileSaveOptionCombo
        {
            get
            {
                return _logFileSaveOptionCombo;
            }
            set
            {
                if (_logFileSaveOptionCombo != value)
                {
                    _logFileSaveOptionCombo = value;
                    OnPropertyChanged("LogFileSaveOptionCombo");
                }
            }
        }

        public string LogFileSaveOptionString
        {
            get
            {
                // Any value other than Today or LastWeek falls through to the LastMonth text;
                // SaveLog uses this text in the suggested export file name.
                switch (_logFileSaveOption)
                {
                    case (int)LogSaveOption.Today:
                        return Properties.Resources.SettingsWindow_Today;
                    case (int)LogSaveOption.LastWeek:
                        return Properties.Resources.SettingsWindow_LastWeek;
                    default:
                        return Properties.Resources.SettingsWindow_LastMonth;
                }
            }
        }

        private Dictionary<int, string> _serverInstances;
        /// <summary>
        /// Built on first read. The keys are the Production and Demo enum values cast to int, plus
        /// 1000 for the "Other" entry; 1000 is also the value CustomServerInstanceEnabled and
        /// OkButton_Click test for.
        /// </summary>
        public Dictionary<int, string> ServerInstances
        {
            get
            {
                if (_serverInstances == null)
                {
                    _serverInstances = new Dictionary<int, string> { { (int)Model.ServerInstance.PRODUCTION, Properties.Resources.SettingsWindow_Production }, { (int)Model.ServerInstance.DEMO, Properties.Resources.SettingsWindow_Demo }, { 1000, Properties.Resources.SettingsWindow_Other } };
                }
                return _serverInstances;
            }
        }

        public bool CustomServerInstanceEnabled
        {
            get
            {
                return _serverInstance == 1000;
            }
        }

        private int _serverInstancePrev;
        private int _serverInstance;
        /// <summary>
        /// Changing the instance also refreshes CustomServerInstance. Picking key 1000 loads the
        /// custom URL stored in the registry, and picking Production or Demo clears it to an empty
        /// string.
        /// </summary>
        public int ServerInstance
        {
            get
            {
                return _serverInstance;
            }
            set
            {
                if (_serverInstance != value)
                {
                    _serverInstance = value;
                    OnPropertyChanged("ServerInstance");
                    OnPropertyChanged("CustomServerInstanceEnabled");
                    CustomServerInstance = (CustomServerInstanceEnabled) ? App.RegistryService.CustomServerInstance : string.Empty;
                }
            }
        }

        private string _customServerInstancePrev;
        private string _customServerInstance;
        /// <summary>
        /// The custom server URL; OkButton_Click validates it only when ServerInstance is 1000, and
        /// any edit to it counts as a server change.
        /// </summary>
        public string CustomServerInstance
        {
            get
            {
                return _customServerInstance;
            }
            set
            {
                if (_customServerInstance != value)
                {
                    _customServerInstance = value;
                    OnPropertyChanged("CustomServerInstance");
                }
            }
        }

        private bool _persistLoginPrev;
        private bool _persistLogin;
        /// <summary>
        /// After a successful save, this decides whether the refresh token is removed or updated in
        /// OkButton_Click.
        /// </summary>
        public bool PersistLogin
        {
            get
            {
                return _persistLogin;
            }
            set
            {
                if (_persistLogin != value)
                {
                    _persistLogin = value;
                    OnPropertyChanged("PersistLogin");
                }
            }
        }

        private bool _printToSignCheckedPrev;
        private bool _printToSignChecked;
        /// <summary>
        /// The three PrintTo flags back one radio group; DefaultPrintAction collapses them into a
        /// single PrintAction for saving.
        /// </summary>
        public bool PrintToSignChecked
        {
            get
            {
                return _printToSignChecked;
            }
            set
            {
                if (_printToSignChecked != value)
                {
                    _printToSignChecked = value;
                    OnPropertyChanged("PrintToSignChecked");
                }
            }
        }

        private bool _printToSendCheckedPrev;
        private bool _printToSendChecked;
        public bool PrintToSendChecked
        {
            get
            {
                return _printToSendChecked;
            }
            set
            {
                if (_printToSendChecked != value)
                {
                    _printToSendChecked = value;
                    OnPropertyChanged("PrintToSendChecked");
                }
            }
        }

        private bool _printToLastCheckedPrev;
        private bool _printToLastChecked;
        public bool PrintToLastChecked
        {
            get
            {
                return _printToLastChecked;
            }
            set
            {
                if (_printToLastChecked != value)
                {
                    _printToLastChecked = value;
                    OnPropertyChanged("PrintToLastChecked");
                }
            }
        }

        private ICommand _changeLogLocationCommand;
        public ICommand ChangeLogLocationCommand
        {
            get
            {
                return _changeLogLocationCommand ??
                        (_changeLogLocationCommand = new ActionCommand<object>(
                           a => OnChangeLogLocation(a), true));
            }
        }

        /// <summary>
        /// Checks Sign first, then SendToNewEnvelope, and falls back to SendToExistingEnvelope. If
        /// both the sign and send flags were true, Sign would win.
        /// </summary>
        public PrinterDriverApplication.PrintAction DefaultPrintAction
        {
            get
            {
                if (PrintToSignChecked)
                {
                    return PrinterDriverApplication.PrintAction.Sign;
                }
                else if (PrintToSendChecked)
                {
                    return PrinterDriverApplication.PrintAction.SendToNewEnvelope;
                }
                else
                {
                    return PrinterDriverApplication.PrintAction.SendToExistingEnvelope;
                }
            }
        }

        private bool _alwaysShowPrintingOptionsPrev;
        private bool _alwaysShowPrintingOptions;
        /// <summary>
        /// This and the remaining plain settings are loaded by PopulateFromRegistry, snapshotted on
        /// show and written back together by SaveRegistrySettings.
        /// </summary>
        public bool AlwaysShowPrintingOptions
        {
            get
            {
                return _alwaysShowPrintingOptions;
            }
            set
            {
                if (_alwaysShowPrintingOptions != value)
                {
                    _alwaysShowPrintingOptions = value;
                    OnPropertyChanged("AlwaysShowPrintingOptions");
                }
            }
        }

        private bool _automaticallyGotoDocusignPrev;
        private bool _automaticallyGotoDocusign;
        public bool AutomaticallyGotoDocusign
        {
            get
            {
                return _automaticallyGotoDocusign;
            }
            set
            {
                if (_automaticallyGotoDocusign != value)
                {
                    _automaticallyGotoDocusign = value;
                    OnPropertyChanged("AutomaticallyGotoDocusign");
                }
            }
        }

        private bool _resetSessionOnFinishPrev;
        private bool _resetSessionOnFinish;
        /// <summary>
        /// Switching this on while it was off at show time asks for confirmation in
        /// CheckBox_Checked.
        /// </summary>
        public bool ResetSessionOnFinish
        {
            get
            {
                return _resetSessionOnFinish;
            }
            set
            {
                if (_resetSessionOnFinish != value)
                {
                    _resetSessionOnFinish = value;
                    OnPropertyChanged("ResetSessionOnFinish");
                }
            }
        }

        private string _browserPrev;
        private string _browser;
        public string Browser
        {
            get
            {
                return _browser;
            }
            set
            {
                if (_browser != value)
                {
                    _browser = value;
                    OnPropertyChanged("Browser");
                }
            }
        }

        private bool _launchOnStartupPrev;
        private bool _launchOnStartup;
        public bool LaunchOnStartup
        {
            get
            {
                return _launchOnStartup;
            }
            set
            {
                if (_launchOnStartup != value)
                {
                    _launchOnStartup = value;
                    OnPropertyChanged("LaunchOnStartup");
                }
            }
        }

        private bool _useOcrPrev;
        private bool _useOcr;
        public bool UseOCR
        {
            get
            {
                return _useOcr;
            }
            set
            {
                if (_useOcr != value)
                {
                    _useOcr = value;
                    OnPropertyChanged("UseOCR");
                }
            }
        }

        private bool _hasOcrPermission;
        /// <summary>
        /// Computed only once, in the constructor, from the account's OCR capability and the
        /// registry flag; it stays false when no user or account exists at construction.
        /// </summary>
        public bool HasOcrPermission
        {
            get
            {
                return _hasOcrPermission;
            }
            set
            {
                if (_hasOcrPermission != value)
                {
                    _hasOcrPermission = value;
                    OnPropertyChanged("HasOcrPermission");
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The order matters: bindings are attached to this instance first, and the visibility
        /// handler is subscribed before values are loaded. The first snapshot is therefore taken
        /// only when the window is shown, after PopulateFromRegistry has filled every field.
        /// </summary>
        public SettingsWindow()
        {
            InitializeComponent();
            DataContext = this;

            IsVisibleChanged += new DependencyPropertyChangedEventHandler(SettingsWindow_IsVisibleChanged);

            // Dictionary.Add throws on a duplicate key, so these entries are added once, here.
            LogFileSaveOptionCombo.Add(LogSaveOption.Today, Properties.Resources.SettingsWindow_Today);
            LogFileSaveOptionCombo.Add(LogSaveOption.LastWeek, Properties.Resources.SettingsWindow_LastWeek);
            LogFileSaveOptionCombo.Add(LogSaveOption.LastMonth, Properties.Resources.SettingsWindow_LastMonth);

            PopulateFromRegistry();

            if (App.User != null && App.User.CurrentAccount != null)
            {
                HasOcrPermission = App.User.CurrentAccount.CanUseOcr && App.RegistryService.ShowOCROptions;
            }

            IsNotPrinting = true;
        }

        public void PopulateFromRegistry()
        {
            // Only the matching flag is set to true; the others keep their current values, which
            // are all false when called from the constructor.
            if (App.RegistryService.DefaultPrintAction == PrinterDriverApplication.PrintAction.Sign)
            {
                PrintToSignChecked = true;
            }
            else if (App.RegistryService.DefaultPrintAction == PrinterDriverApplication.PrintAction.SendToNewEnvelope)
            {
                PrintToSendChecked = true;
            }
            else
            {
                PrintToLastChecked = true;
            }

            AlwaysShowPrintingOptions = App.RegistryService.AlwaysShowPrintingOptions;
            AutomaticallyGotoDocusign = App.RegistryService.AutomaticallyGotoDocusign;
            ResetSessionOnFinish = App.RegistryService.ResetSessionOnFinish;
            Browser = App.RegistryService.Browser;
            Logger.Levels level = App.RegistryService.LoggerLevel;
            // For example, a stored level of ERROR gives DebugLog false, and saving unchanged
            // writes ERROR back; a stored DEBUG shows as on and is saved as TRACE.
            DebugLog = (level == Logger.Levels.TRACE || level == Logger.Levels.DEBUG || level == Logger.Levels.WARNING);


            LoginUsingOption = App.RegistryService.UseIEForLoginWindow;
            LogPath = App.RegistryService.LogPath;
            ServerInstance = App.RegistryService.ServerInstance;
            // The ServerInstance setter refreshes CustomServerInstance only when the value
            // changes, so this assignment covers the case where the stored instance already equals
            // the current field.
            CustomServerInstance = (CustomServerInstanceEnabled) ? App.RegistryService.CustomServerInstance : string.Empty;
            LaunchOnStartup = App.RegistryService.LaunchOnStartup;
            // The export range is not stored in the registry and restarts at Today on every load.
            LogFileSaveOption = (int)LogSaveOption.Today;
            PersistLogin = App.RegistryService.PersistLogin;
            UseOCR = App.RegistryService.UseOcr;
        }

        /// <summary>
        /// This window listens to update its properties when the user makes a print 
        /// so that the "reset session", etc. buttons update accordingly.
        /// </summary>
        private void OnLastEnvelopeChanged()
        {
            // SessionResetEnabled, LastActionDescription and LastEnvelopeId all derive from the
            // user's last envelope, so raising these names makes bindings re-read them after each
            // print.
            OnPropertyChanged("SessionId");
            OnPropertyChanged("SessionResetEnabled");
            OnPropertyChanged("LastActionDescription");
            OnPropertyChanged("LastEnvelopeId");
        }

        /// <summary>
        /// Runs on both show and hide: User is refreshed from App.User each time, but the snapshot
        /// is taken only when the window becomes visible.
        /// </summary>
        private void SettingsWindow_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            User = App.User;
            if ((bool)e.NewValue)
            {
                // These snapshots are the baseline for Cancel's confirmation, OK's change
                // detection and the first-time check in CheckBox_Checked; they must be taken
                // before the user edits anything.
                _logLocationPrev = _logLocation;
                _serverInstancePrev = _serverInstance;
                _customServerInstancePrev = _customServerInstance;
                _printToSignCheckedPrev = _printToSignChecked;
                _printToSendCheckedPrev = _printToSendChecked;
                _printToLastCheckedPrev = _printToLastChecked;
                _alwaysShowPrintingOptionsPrev = _alwaysShowPrintingOptions;
                _automaticallyGotoDocusignPrev = _automaticallyGotoDocusign;
                _resetSessionOnFinishPrev = _resetSessionOnFinish;
                _browserPrev = _browser;
                _debugLogPrev = _debugLog;
                _loginUsingOptionPrev = _loginUsingOption;
                _launchOnStartupPrev = _launchOnStartup;
                _defaultAccountPrev = _defaultAccount;
                _persistLoginPrev = _persistLogin;
                _useOcrPrev = _useOcr;
            }

        }

        /// <summary>
        /// Raises PropertyChanged only when there are subscribers; the WPF bindings created with
        /// DataContext are the listeners.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// If any compared field differs from its snapshot, the user must confirm. Yes closes the
        /// window, leaving the edits only in this window's fields and the registry untouched; No
        /// keeps the dialog open. For example, changing Browser and then pressing Cancel shows the
        /// prompt.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            if (_logLocationPrev != _logLocation ||
                _serverInstancePrev != _serverInstance ||
                _customServerInstancePrev != _customServerInstance ||
                _printToSignCheckedPrev != _printToSignChecked ||
                _printToSendCheckedPrev != _printToSendChecked ||
                _printToLastCheckedPrev != _printToLastChecked ||
                _alwaysShowPrintingOptionsPrev != _alwaysShowPrintingOptions ||
                _automaticallyGotoDocusignPrev != _automaticallyGotoDocusign ||
                _resetSessionOnFinishPrev != _resetSessionOnFinish ||
                _browserPrev != _browser ||
                _debugLogPrev != _debugLog ||
                _loginUsingOptionPrev != _loginUsingOption ||
                _launchOnStartupPrev != _launchOnStartup ||
                _persistLoginPrev != _persistLogin ||
                _useOcrPrev != _useOcr)
            {
                if (MessageBox.Show(Properties.Resources.SettingsWindow_CloseConfirm_Text, Properties.Resources.SettingsWindow_CloseConfirm_Title, MessageBoxButton.YesNo, MessageBoxImage.None) == MessageBoxResult.Yes)
                {
                    Close();
                }
            }
            else
            {
                Close();
            }
        }

        /// <summary>
        /// The steps run in this order: detect changes, validate a custom URL, confirm if queued
        /// prints would be lost, apply an account switch, save to the registry, then react to
        /// log-level and server changes. Any early return leaves the window open with the edits
        /// intact.
        /// </summary>
        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            bool onlyAccountChanged = false;
            // Every compared field still matches the snapshot taken when the window was shown. The
            // account is checked separately below. When only the account differs, onlyAccountChanged
            // is set, so after the account switch the window closes without a registry save.
            if (_logLocationPrev == _logLocation &&
                _serverInstancePrev == _serverInstance &&
                _customServerInstancePrev == _customServerInstance &&
                _printToSignCheckedPrev == _printToSignChecked &&
                _printToSendCheckedPrev == _printToSendChecked &&
                _printToLastCheckedPrev == _printToLastChecked &&
                _alwaysShowPrintingOptionsPrev == _alwaysShowPrintingOptions &&
                _automaticallyGotoDocusignPrev == _automaticallyGotoDocusign &&
                _resetSessionOnFinishPrev == _resetSessionOnFinish &&
                _browserPrev == _browser &&
                _debugLogPrev == _debugLog &&
                _loginUsingOptionPrev == _loginUsingOption &&
                _launchOnStartupPrev == _launchOnStartup &&
                _persistLoginPrev == _persistLogin &&
                _useOcrPrev == _useOcr)
            {
                if (_defaultAccountPrev == _defaultAccount)
                {
                    App.Logger.Log(Logger.Levels.TRACE, "Settings Window - Save. No Change");
                    
                    Close();
                    return;
                }
                onlyAccountChanged = true;
            }

            // The application's main window is cast to MainWindow, and its queue, session and
            // sign-in methods are used below.
            MainWindow mainWindow = Application.Current.MainWindow as MainWindow;
            bool accountChanged = _defaultAccount != _defaultAccountPrev;
            // Staying on "Other" but editing the URL also counts as a server change, because the
            // custom URL is compared too.
            bool serverInstanceChanged = (_serverInstance != _serverInstancePrev || _customServerInstance != _customServerInstancePrev);

            if (_serverInstance == 1000)
            {
                // The URL must be absolute with an http or https scheme; a relative path or
                // another scheme such as ftp fails the check.
                if (!(Uri.TryCreate(_customServerInstance, UriKind.Absolute, out Uri result) && 
                    (result.Scheme == Uri.UriSchemeHttp || result.Scheme == Uri.UriSchemeHttps)))
                {
                    MessageBox.Show(Properties.Resources.SettingsWindow_UrlValidationFail, Properties.Resources.SettingsWindow_UrlValidationFail_Title, MessageBoxButton.OK, MessageBoxImage.Error);
                    // Moves the tab control to index 4 and returns without saving, so the user can
                    // correct the URL.
                    SettingsTabs.SelectedIndex = 4;
                    return;
                }
            }

            App.Logger.Log(Logger.Levels.TRACE, "Settings Window - Save.  AccountChanged: " + accountChanged.ToString() + " serverInstanceChanged: " + serverInstanceChanged.ToString());
            // Only a logged-in user who is switching account or server, and who has queued prints,
            // is asked. Answering No aborts the whole save.
            if ((accountChanged || serverInstanceChanged) && IsLoggedIn)
            {
                if (mainWindow.HasItemsInPrintQueue && MessageBox.Show(Properties.Resources.DisconnectWithItemsInQueue_Message, Properties.Resources.DisconnectWithItemsInQueue_Title, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.No)
                {
                    App.Logger.Log(Logger.Levels.TRACE, "Settings Window - Save Cancel");
                    
                    return;
                }
            }

            if (!serverInstanceChanged)
            {
                // This means Account value has been changed.
                if (accountChanged)
                {
                    // The queue is cleared before the account is switched.
                    mainWindow.ClearQueue();

                    User.CurrentAccount = _defaultAccount;
                    
                    if(App.User != null)
                    {
                        // Reinitialize API gateway with new account
                        ReinitializeAPI();
                    }

                    // The session is reset after the API has been reinitialized for the new
                    // account.
                    mainWindow.ResetSession();

                    // With no other setting changed, the window closes here and the registry is
                    // not written.
                    if (onlyAccountChanged)
                    {
                        Close();
                        return;
                    }
                }
            }

            // When UacSave fails, nothing below runs and the window stays open.
            if (SaveRegistrySettings())
            {
                // SaveRegistrySettings has already reloaded the registry service, so
                // ReinitializeAPI reads the new logger level; the in-process logger is then
                // switched to TRACE or ERROR to match.
                if (_debugLogPrev != _debugLog)
                {
                    if (App.User != null)
                    {
                        // Reinitialize API gateway with new debug log settings
                        ReinitializeAPI();
                    }
                    App.Logger.Level = (_debugLog ? Logger.Levels.TRACE : Logger.Levels.ERROR);
                }

                // The window is closed before the sign-in changes below run.
                Close();

                if (serverInstanceChanged)
                {
                    // On a server change the stored refresh token is removed. A logged-in user is
                    // signed out, or a pending login window is closed, before SignIn starts a new
                    // login.
                    App.RemoveRefreshToken();

                    if (IsLoggedIn)
                    {
                        mainWindow.SignOut(true);
                    }
                    else if (mainWindow.LoginWindow != null)
                    {
                        mainWindow.CloseAuthWindow();
                    }

                    // this call will activate the authentication browser control
                    mainWindow.SignIn(false);

                }
                else if (!_persistLogin)
                {
                    // when enabling "remember me", refresh token will be updated after receiving access/refresh tokens
                    // when disabling "remember me", the refresh token should be removed after all changes have been persisted.
                    App.RemoveRefreshToken();
                }
                else if (_persistLogin && IsLoggedIn)
                {
                    // With "remember me" on and a user logged in, the current user's refresh token
                    // is stored again.
                    App.UpdateRefreshToken(User.RefreshToken.ConvertToString());
                }

            }
        }

        /// <summary>
        /// Rebuilds the REST API gateway from App.User.CurrentAccount and the currently loaded
        /// registry values, so callers must check App.User first, as both call sites do.
        /// </summary>
        private void ReinitializeAPI()
        {
            // Verify proxy info to be updated
            string proxyBasePath = null;
            // The system proxy returns the destination URI itself when no proxy applies. The
            // IsBaseOf check therefore leaves proxyBasePath null in that case and passes a proxy
            // address only when a distinct one is configured.
            Uri proxyUri = WebRequest.GetSystemWebProxy().GetProxy(new Uri(App.User.CurrentAccount.BaseUrl));
            if (proxyUri != null && !proxyUri.IsBaseOf(new Uri(App.User.CurrentAccount.BaseUrl)))
            {
                proxyBasePath = proxyUri.AbsoluteUri;
            }

            // The client id is kept encrypted in the application settings and is decrypted by
            // CryptoHelper just before use.
            var printDriverClientId = CryptoHelper.DecryptFromBase64(Properties.Settings.Default.AccountServerClientId, null);
            RestAPI.API.Initialize(App.User.CurrentAccount.BaseUrl,
                                         App.User.CurrentAccount.AccountIdGuid,
                                         App.RegistryService.LogPath,
                                         (int)App.RegistryService.LoggerLevel,
                                         proxyBasePath,
                                         null,
                                         null,
                                         printDriverClientId,
                                         App.GetVersionNumber(),
                                         App.RegistryService.ApiVersion,
                                         App.RegistryService.ChunkThreshold,
                                         App.RegistryService.ChunkSize,
                                         App.RegistryService.MaxParallelUpload,
                                         300);
        }

        /// <summary>
        /// Exports log files to one user-chosen text file, keeping only files whose creation time
        /// falls within the selected range.
        /// </summary>
        private void SaveLog(object parameter)
        {
            App.Logger.Log(Logger.Levels.TRACE, "Settings Window - Save Log");
            // The suggested name is "DocuSignPrintDriver.", then the range text with spaces
            // removed, then the current date formatted as yyyy-MM-dd with the invariant culture,
            // then ".txt".
            Microsoft.Win32.SaveFileDialog saveFileDialog = new Microsoft.Win32.SaveFileDialog()
            {
                CheckFileExists = false,
                DefaultExt = "txt",
                Filter = "(*.txt)|*.txt",
                FileName = "DocuSignPrintDriver."
                    + LogFileSaveOptionString.Replace(" ", "")
                    + "." + DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".txt"
            };

            if (saveFileDialog.ShowDialog() == true)
            {
                // Today and any unmatched value map to 1 day, LastWeek to 7 days and LastMonth to
                // 30 days.
                TimeSpan maxAge = TimeSpan.Zero;
                switch (LogFileSaveOption)
                {
                    case (int)LogSaveOption.LastWeek:
                        maxAge = TimeSpan.FromDays(7);
                        break;
                    case (int)LogSaveOption.LastMonth:
                        maxAge = TimeSpan.FromDays(30);
                        break;
                    default:
                        maxAge = TimeSpan.FromDays(1);
                        break;
                }
                var sb = new StringBuilder();
                // A file is kept when its age is at most maxAge. A file created 3 days ago is
                // included for LastWeek (3 ≤ 7) but skipped for Today (3 > 1). The kept files are
                // ordered oldest first.
                var orderResult = Directory.GetFiles(App.RegistryService.LogPath, "DocuSign.PrintDriverApplication*")
                 .Where(x => DateTime.Now.Subtract(File.GetCreationTime(x)).CompareTo(maxAge) <= 0).OrderBy(x => File.GetCreationTime(x));

                foreach (var file in orderResult)
                {
                    sb.Append(File.ReadAllText(file));
                    sb.AppendLine();
                }

                // Two blank lines separate the application logs from the "log*" files appended
                // next.
                sb.AppendLine();
                sb.AppendLine();

                var orderLogResult = Directory.GetFiles(App.RegistryService.LogPath, "log*")
                .Where(x => DateTime.Now.Subtract(File.GetCreationTime(x)).CompareTo(maxAge) <= 0).OrderBy(x => File.GetCreationTime(x));

                foreach (var file in orderLogResult)
                {
                    sb.Append(File.ReadAllText(file));
                    sb.AppendLine();
                }

                // WriteAllText replaces any existing file at the chosen path.
                System.IO.File.WriteAllText(saveFileDialog.FileName, sb.ToString());
            }
        }

        /// <summary>
        /// Writes every setting in one UacSave call and returns whether it succeeded.
        /// </summary>
        private bool SaveRegistrySettings()
        {
            // DebugLog is stored as a level: TRACE when on, ERROR when off.
            if (App.RegistryService.UacSave((int)DefaultPrintAction, AlwaysShowPrintingOptions, AutomaticallyGotoDocusign, ResetSessionOnFinish, Browser, DebugLog ? (int)Logger.Levels.TRACE :(int)Logger.Levels.ERROR, LogPath,ServerInstance, CustomServerInstance, LaunchOnStartup, PersistLogin, LoginUsingOption, UseOCR))
            {
                // Reloading makes App.RegistryService reflect the saved values before
                // OkButton_Click calls ReinitializeAPI or reads the settings again.
                App.RegistryService.Load();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Only the window's LogPath changes here; the folder is persisted when OK saves.
        /// </summary>
        private void OnChangeLogLocation(object parameter)
        {
            WinForms.FolderBrowserDialog folderDialog = new WinForms.FolderBrowserDialog();
            if (folderDialog.ShowDialog() == WinForms.DialogResult.OK)
            {
                App.Logger.Log(Logger.Levels.TRACE, "Settings Window - Change Log location " + folderDialog.SelectedPath);
                
                LogPath = folderDialog.SelectedPath;
            }
        }

        /// <summary>
        /// Takes effect immediately rather than waiting for OK; it only starts the main window's
        /// sign-in.
        /// </summary>
        private void OnConnect(object parameter)
        {
            App.Logger.Log(Logger.Levels.TRACE, "Settings Window - Connect");
            var mainWindow = Application.Current.MainWindow as MainWindow;

            // this call will activate the authentication browser control
            mainWindow.SignIn(false);
        }

        /// <summary>
        /// After an optional confirmation when prints are queued, the user is signed out, the
        /// stored refresh token is removed so the old user is not restored, and a fresh sign-in is
        /// started.
        /// </summary>
        private void OnChangeUser(object parameter)
        {
            var mainWindow = Application.Current.MainWindow as MainWindow;
            if (mainWindow.HasItemsInPrintQueue && MessageBox.Show(Properties.Resources.DisconnectWithItemsInQueue_Message, Properties.Resources.DisconnectWithItemsInQueue_Title, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.No)
            {
                return;
            }

            mainWindow.SignOut(true);
            App.RemoveRefreshToken();
            
            // this call will activate the authentication browser control
            mainWindow.SignIn(false);
        }

        /// <summary>
        /// Signs out immediately after the same queued-prints confirmation, without waiting for OK.
        /// </summary>
        private void OnDisconnect(object parameter)
        {
            App.Logger.Log(Logger.Levels.TRACE, "Settings Window - Disconnect");
            var mainWindow = Application.Current.MainWindow as MainWindow;
            if (mainWindow.HasItemsInPrintQueue && MessageBox.Show(Properties.Resources.DisconnectWithItemsInQueue_Message, Properties.Resources.DisconnectWithItemsInQueue_Title, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.No)
            {
                return;
            }

            mainWindow.SignOut(true);

            // this deletes the refresh token from the registry if it exists
            // if the application is restarted before logging in,
            // the refresh token will not be available and the user will be prompted to login
            App.RemoveRefreshToken();
        }

        /// <summary>
        /// Resets the main window's session at once; the reset button's availability follows
        /// SessionResetEnabled.
        /// </summary>
        private void OnResetSession()
        {
            App.Logger.Log(Logger.Levels.TRACE, "Settings Window - Reset Session");
            var mainWindow = Application.Current.MainWindow as MainWindow;
            mainWindow.ResetSession();
        }

        /// <summary>
        /// Drops the main window's reference to this window and unsubscribes from App.User, so the
        /// user object no longer calls back into a closed window.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // this is just for being sure memory is reclaimed
            App.Logger.Log(Logger.Levels.TRACE, "Settings Window closing");
            var mainWindow = Application.Current.MainWindow as MainWindow;
            mainWindow.SettingsWindow = null;

            if (App.User != null)
            {
                App.User.LastEnvelopeChanged -= OnLastEnvelopeChanged;
            }
        }

        /// <summary>
        /// Reads ResetWhenFinish directly, whatever the sender. The confirmation appears only when
        /// the option was off at show time; if it was already on, re-checking it asks nothing.
        /// Choosing No unchecks the box again.
        /// </summary>
        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            if (ResetWhenFinish.IsChecked.GetValueOrDefault())
            {
                if (!_resetSessionOnFinishPrev)
                {
                    if (MessageBox.Show(Properties.Resources.SettingWindow_ResetSessionOnFinishConfirmMessage, Properties.Resources.SettingWindow_ResetSessionOnFinishConfirmMessage_Title, MessageBoxButton.YesNo, MessageBoxImage.None) == MessageBoxResult.Yes)
                    {
                        ResetWhenFinish.IsChecked = true;
                    }
                    else
                    {
                        ResetWhenFinish.IsChecked = false;
                    }
                }
            }
        }
    }
}
