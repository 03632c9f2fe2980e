/*
 * Lets the user choose a template for a print job, either from the recently modified list or by a
 * name search, and then either add the printed file to it as a new document or replace one of its
 * documents. The window is its own DataContext, and the notifying flags below drive which panels
 * and buttons are enabled. Template and document requests go through API with callback delegates,
 * and results are marshalled onto the dispatcher before the bound collections change. Only the
 * search and recent-templates requests are tracked in _requestId so they can be cancelled. The
 * window closes in one of three ways: print confirms the job on the parent window, cancel or any
 * other close cancels it there, and back shows the parent again.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DocuSign.PrinterDriverApplication;
using DocuSign.PrintDriverApplication.Helpers;
using DocuSign.PrintDriverApplication.Model;
using DocuSign.PrintDriverApplication.RestAPI;
using DocuSign.PrintDriverApplication.ViewModel;
using Application = System.Windows.Application;
using Window = System.Windows.Window;

namespace DocuSign.PrintDriverApplication
{
    /// <summary>
    /// Interaction logic for TemplateWindow.xaml
    /// </summary>
    public partial class TemplateWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Window this one was opened from. Its DialogResult, Job and Close() are how the print or
        /// cancel decision is passed back.
        /// </summary>
        private readonly PrintToWindow _parent;
        private PrintJob _job;

        /// <summary>
        /// The constructor writes _job directly, so no change is raised then; TemplateWindow_Loaded
        /// raises Job once the bindings exist.
        /// </summary>
        public PrintJob Job
        {
            get => _job;
            set
            {
                if (_job != value)
                {
                    _job = value;
                    OnPropertyChanged(nameof(Job));
                }
            }
        }
        
        
        private bool _isTemplatePanelVisible;
        /// <summary>
        /// Set once in the constructor, false when printing to the last template.
        /// IsPrintButtonEnabled reads it, but this setter does not refresh that property.
        /// </summary>
        public bool IsTemplatePanelVisible
        {
            get => _isTemplatePanelVisible;
            set
            {
                if (_isTemplatePanelVisible != value)
                {
                    _isTemplatePanelVisible = value;
                    OnPropertyChanged(nameof(IsTemplatePanelVisible));
                }
            }
        }

        private ObservableCollection<TemplateViewModel> _resultTemplates;

        /// <summary>
        /// SetResultTemplates swaps in a whole new collection, so this setter must raise the change
        /// for the grid to bind to the new instance; other code only clears it in place.
        /// </summary>
        public ObservableCollection<TemplateViewModel> ResultTemplates
        {
            get => _resultTemplates;
            set
            {
                if (_resultTemplates != value)
                {
                    _resultTemplates = value;
                    OnPropertyChanged(nameof(ResultTemplates));
                }
            }
        }
        
        /// <summary>
        /// Plain auto-property that raises nothing. Code that depends on it, such as
        /// IsPrintButtonEnabled, is refreshed by the selection-changed handler instead.
        /// </summary>
        public TemplateViewModel SelectedTemplate { get; set; }
        
        public TemplateDetailsWindow DetailWindow { get; set; }

        private ObservableCollection<TemplateDocumentViewModel> _resultDocuments;

        /// <summary>
        /// Unlike ResultTemplates, this collection is only cleared and refilled in place after the
        /// constructor creates it.
        /// </summary>
        public ObservableCollection<TemplateDocumentViewModel> ResultDocuments
        {
            get => _resultDocuments;
            set
            {
                if (_resultDocuments != value)
                {
                    _resultDocuments = value;
                    OnPropertyChanged(nameof(ResultDocuments));
                }
            }
        }

        public TemplateDocumentViewModel SelectedDocument { get; set; }

        /// <summary>
        /// Example: in print-to-last mode the panel is hidden and append is on, so printing is
        /// allowed at once. In replace mode with the panel shown, both a template and a document
        /// must be selected.
        /// </summary>
        public bool IsPrintButtonEnabled => (!IsTemplatePanelVisible || SelectedTemplate != null) &&
                                            (SelectedDocument != null || IsDocumentAppend);
        
        private bool _isPullingRecentTemplates;
        /// <summary>
        /// Also raises IsSearchButtonEnabled, because that computed property reads this flag.
        /// </summary>
        public bool IsPullingRecentTemplates
        {
            get => _isPullingRecentTemplates;
            set
            {
                if (_isPullingRecentTemplates != value)
                {
                    _isPullingRecentTemplates = value;
                    OnPropertyChanged(nameof(IsPullingRecentTemplates));
                    OnPropertyChanged(nameof(IsSearchButtonEnabled));
                }
            }
        }

        private bool _isSearchingTemplates;
        /// <summary>
        /// Paired with IsPullingRecentTemplates: while either flag is true, both the Search button
        /// and Enter in the name box are blocked.
        /// </summary>
        public bool IsSearchingTemplates
        {
            get => _isSearchingTemplates;
            set
            {
                if (_isSearchingTemplates != value)
                {
                    _isSearchingTemplates = value;
                    OnPropertyChanged(nameof(IsSearchingTemplates));
                    OnPropertyChanged(nameof(IsSearchButtonEnabled));
                }
            }
        }

        private bool _isPullingDocuments;
        /// <summary>
        /// Set after GetTemplateDocuments is called and cleared by either documents callback. No
        /// computed property depends on it.
        /// </summary>
        public bool IsPullingDocuments
        {
            get => _isPullingDocuments;
            set
            {
                if (_isPullingDocuments != value)
                {
                    _isPullingDocuments = value;
                    OnPropertyChanged(nameof(IsPullingDocuments));
                }
            }
        }

        private bool _isRecent;
        /// <summary>
        /// Switching to recent mode cancels any tracked request, empties both lists and starts a
        /// fresh pull. Switching away does nothing here; the IsSearch setter does the clearing.
        /// </summary>
        public bool IsRecent
        {
            get => _isRecent;
            set
            {
                if (_isRecent != value)
                {
                    _isRecent = value;
                    OnPropertyChanged(nameof(IsRecent));
                    if (_isRecent)
                    {
                        // Cancelled first, so a pending search cannot fill the lists after they
                        // are cleared. Its Cancelled error is ignored by GenericErrorHandler.
                        CancelRequest();
                        
                        ResultTemplates.Clear();
                        ResultDocuments.Clear();
                        OnPropertyChanged(nameof(IsPrintButtonEnabled));
                        
                        PullRecentTemplates();
                    }
                }
            }
        }

        private bool _isSearch;
        /// <summary>
        /// Entering search mode clears the lists but sends no request; the search only runs from
        /// the button or Enter. IsSearchButtonEnabled is raised on both transitions because it
        /// requires IsSearch.
        /// </summary>
        public bool IsSearch
        {
            get => _isSearch;
            set
            {
                if (_isSearch != value)
                {
                    _isSearch = value;
                    OnPropertyChanged(nameof(IsSearch));

                    if (_isSearch)
                    {
                        CancelRequest();
                        
                        ResultTemplates.Clear();
                        ResultDocuments.Clear();
                        OnPropertyChanged(nameof(IsPrintButtonEnabled));
                    }
                    OnPropertyChanged(nameof(IsSearchButtonEnabled));
                }
            }
        }

        /// <summary>
        /// txtTemplateName.Text does not notify, so txtTemplateName_TextChanged raises this
        /// property by hand.
        /// </summary>
        public bool IsSearchButtonEnabled =>
            IsSearch && txtTemplateName.Text.Length > 0 && !IsPullingRecentTemplates && !IsSearchingTemplates;

        private bool _isDocumentAppend;
        public bool IsDocumentAppend
        {
            get => _isDocumentAppend;
            set
            {
                if (_isDocumentAppend != value)
                {
                    _isDocumentAppend = value;
                    OnPropertyChanged(nameof(IsDocumentAppend));

                    // De-select the doc so the user can't do both and confuse themselves
                    if (_isDocumentAppend && DocumentsDataGrid != null)
                    {
                        // SelectedIndex -1 clears the grid selection, which fires
                        // DocumentsDataGrid_OnSelectionChanged and refreshes the print button.
                        DocumentsDataGrid.SelectedIndex = -1;
                    }
                    OnPropertyChanged(nameof(IsPrintButtonEnabled));
                }
            }
        }
        
        private bool _isDocumentReplace;
        /// <summary>
        /// Replace mode enables the documents grid and loads the selected template's documents if
        /// none are listed yet. Checking Items.Count avoids a second request when they are already
        /// there, as in print-to-last mode.
        /// </summary>
        public bool IsDocumentReplace
        {
            get => _isDocumentReplace;
            set
            {
                if (_isDocumentReplace != value)
                {
                    _isDocumentReplace = value;
                    OnPropertyChanged(nameof(IsDocumentReplace));
                    OnPropertyChanged(nameof(IsPrintButtonEnabled));
                    IsTemplateDocumentsEnabled = _isDocumentReplace;
                    if (_isDocumentReplace && SelectedTemplate != null && DocumentsDataGrid.Items.Count == 0)
                    {
                        PullTemplateDocuments(SelectedTemplate.Id);
                    }
                }
            }
        }

        private bool _isTemplateDocumentsEnabled;
        /// <summary>
        /// Mirrors IsDocumentReplace, so the documents grid is only usable in replace mode.
        /// </summary>
        public bool IsTemplateDocumentsEnabled
        {
            get => _isTemplateDocumentsEnabled;
            set
            {
                if (_isTemplateDocumentsEnabled != value)
                {
                    _isTemplateDocumentsEnabled = value;
                    OnPropertyChanged(nameof(IsTemplateDocumentsEnabled));
                }
            }
        }
        
        
        private bool _isDocumentOptionsEnabled;
        /// <summary>
        /// True once a template is selected, or from the start in print-to-last mode, where the
        /// template is already known.
        /// </summary>
        public bool IsDocumentOptionsEnabled
        {
            get => _isDocumentOptionsEnabled;
            set
            {
                if (_isDocumentOptionsEnabled != value)
                {
                    _isDocumentOptionsEnabled = value;
                    OnPropertyChanged(nameof(IsDocumentOptionsEnabled));
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged for one property name; computed properties are refreshed by
        /// calling this with their own names.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Each callback method is wrapped once in the constructor, and these same delegate
        /// instances are passed to every API call.
        /// </summary>
        private readonly API.SearchSuccessDelegate OnSearchReceiveResults;
        private readonly API.ErrorDelegate OnSearchError;

        private readonly API.SearchSuccessDelegate OnRecieveRecentTemplates;
        private readonly API.GetTemplateDocumentsSuccessDelegate OnRecieveTemplateDocuments;
        private readonly API.GetTemplateDocumentsSuccessDelegate OnRecieveTemplateDocumentsForDetailWindow;
        private readonly API.ErrorDelegate OnTemplateDocumentsError;
        private readonly API.ErrorDelegate OnRecentTemplatesError;

        /// <summary>
        /// ID written back by API for the latest search or recent-templates request, or null when
        /// none is pending. CancelRequest uses and clears it.
        /// </summary>
        private string _requestId;
        private const int MaxRecentTemplates = 10;

        private TemplateViewModel _inspectedTemplateViewModel;

        /// <summary>
        /// isPrintToLast skips template selection and works against the template whose ID is
        /// already in job.EnvelopeId.
        /// </summary>
        public TemplateWindow(
            PrintToWindow window, 
            PrintJob job,
            bool isPrintToLast)
        {
            App.Logger.Log(Logger.Levels.TRACE, "TemplateWindow.TemplateWindow enter", "C:\\J\\W\\DocuSignPrintDriver\\development\\DocuSign.PrintDriverApplication\\TemplateWindow.xaml.cs", ".ctor", 311);
            // DataContext and both collections are set before InitializeComponent, so bindings
            // created from the XAML find non-null collections, and later Clear() calls never hit
            // null.
            DataContext = this;
            ResultDocuments =  new ObservableCollection<TemplateDocumentViewModel>();
            ResultTemplates = new ObservableCollection<TemplateViewModel>();
            InitializeComponent();
            _parent = window;
            _job = job;
            IsTemplatePanelVisible = !isPrintToLast;
            // Append is the default mode. It is set after InitializeComponent so the setter can
            // reach DocumentsDataGrid.
            IsDocumentAppend = true;

            OnSearchReceiveResults = onSearchReceiveResults;
            OnSearchError = onSearchError;
            OnRecieveRecentTemplates = onRecieveRecentTemplates;
            OnRecieveTemplateDocuments = onRecieveTemplateDocuments;
            OnRecieveTemplateDocumentsForDetailWindow = onRecieveTemplateDocumentsForDetailWindow;
            OnTemplateDocumentsError = onTemplateDocumentsError;
            OnRecentTemplatesError = onRecentTemplatesError;
            Loaded += TemplateWindow_Loaded;

            // The constructor starts exactly one initial request: the last template's documents,
            // or the recent templates.
            if (isPrintToLast)
            {
                // The job's EnvelopeId doubles as the template ID here; its documents are fetched
                // so replace mode can offer them.
                TemplatesDataGrid.SelectedIndex = -1;
                PullTemplateDocuments(_job.EnvelopeId.ToString());
                IsDocumentOptionsEnabled = true;
            }
            else
            {
                PullRecentTemplates();
            }
            App.Logger.Log(Logger.Levels.TRACE, "TemplateWindow.TemplateWindow exit", "C:\\J\\W\\DocuSignPrintDriver\\development\\DocuSign.PrintDriverApplication\\TemplateWindow.xaml.cs", ".ctor", 347);
        }

        /// <summary>
        /// Requests templates with no name filter, passing "modified" and -1 to SearchForTemplate.
        /// Results arrive through onRecieveRecentTemplates, and errors through
        /// onRecentTemplatesError.
        /// </summary>
        void PullRecentTemplates()
        {
            App.Logger.Log(Logger.Levels.TRACE, "TemplateWindow.PullRecentTemplates enter", "C:\\J\\W\\DocuSignPrintDriver\\development\\DocuSign.PrintDriverApplication\\TemplateWindow.xaml.cs", "PullRecentTemplates", 352);
            App.Logger.Log(Logger.Levels.DEBUG, "Pulling recent templates", "C:\\J\\W\\DocuSignPrintDriver\\development\\DocuSign.PrintDriverApplication\\TemplateWindow.xaml.cs", "PullRecentTemplates", 353);
            // Buffer of capacity 33 that SearchForTemplate fills with the request ID; its capacity
            // is passed as the buffer length.
            var requestId = new System.Text.StringBuilder(33);
            // Set before the call, as its callback may clear it on another thread before the call
            // returns.
            IsPullingRecentTemplates = true;
            API.SearchForTemplate(null, "all", "modified", -1, App.User.AccessToken.ConvertToString(), OnRecieveRecentTemplates, OnRecentTemplatesError, requestId, (uint)requestId.Capacity);
            _requestId = requestId.ToString();
            App.Logger.Log(Logger.Levels.TRACE, "TemplateWindow.PullRecentTemplates exit", "C:\\J\\W\\DocuSignPrintDriver\\development\\DocuSign.PrintDriverApplication\\TemplateWindow.xaml.cs", "PullRecentTemplates", 371);
        }
        
        /// <summary>
        /// Clears both lists, then sends a name search whose results go to onSearchReceiveResults
        /// and errors to onSearchError.
        /// </summary>
        private void Search(string query)
        {
            App.Logger.Log(Logger.Levels.TRACE, "TemplateWindow.Search enter", "C:\\J\\W\\DocuSignPrintDriver\\development\\DocuSign.PrintDriverApplication\\TemplateWindow.xaml.cs", "Search", 376);
            App.Logger.Log(Logger.Levels.DEBUG, "Searching for template " + query, "C:\\J\\W\\DocuSignPrintDriver\\development\\DocuSign.PrintDriverApplication\\TemplateWindow.xaml.cs", "Search", 377);
            ResultTemplates.Clear();
            ResultDocuments.Clear();
            var requestId = new System.Text.StringBuilder(33);
            IsSearchingTemplates = true;
            // The query is wrapped in percent signs and any percent inside it is escaped with a
            // backslash. Example: "50%" becomes "%50\%%".
            API.SearchForTemplate("%" + query.Replace("%", "\\%") + "%", "all", "modified", -1, App.User.AccessToken.ConvertToString(), OnSearchReceiveResults, OnSearchError, requestId, (uint)requestId.Capacity);
            _requestId = requestId.ToString();
            App.Logger.Log(Logger.Levels.TRACE, "TemplateWindow.Search exit", "C:\\J\\W\\DocuSignPrintDriver\\development\\DocuSign.PrintDriverApplication\\TemplateWindow.xaml.cs", "Search", 400);
        }

        /// <summary>
        /// Document requests are not given a request ID buffer, so CancelRequest and mode switches
        /// cannot cancel them.
        /// </summary>
        private void PullTemplateDocuments(string templateId)
        {
            App.Logger.Log(Logger.Levels.TRACE, "TemplateWindow.PullTemplateDocuments enter", "C:\\J\\W\\DocuSignPrintDriver\\development\\DocuSign.PrintDriverApplication\\TemplateWindow.xaml.cs", "PullTemplateDocuments", 405);
            App.Logger.Log(Logger.Levels.DEBUG, "Pulling template " + templateId + " documents", "C:\\J\\W\\DocuSignPrintDriver\\development\\DocuSign.PrintDriverApplication\\TemplateWindow.xaml.cs", "PullTemplateDocuments", 406);
            ResultDocuments.Clear();
            API.GetTemplateDocuments(templateId, App.User.AccessToken.ConvertToString(), OnRecieveTemplateDocuments, OnTemplateDocumentsError);
            IsPullingDocuments = true;
            App.Logger.Log(Logger.Levels.TRACE, "TemplateWindow.PullTemplateDocuments exit", "C:\\J\\W\\DocuSignPrintDriver\\development\\DocuSign.PrintDriverApplication\\TemplateWindow.xaml.cs", "PullTemplateDocuments", 419);
        }

        /// <summary>
        /// Writes _isRecent directly and raises the change by hand. Going through the setter would
        /// clear the lists and pull recent templates a second time after the constructor's request.
        /// </summary>
        private void TemplateWindow_Loaded(object sender, RoutedEventArgs e)
        {
            App.Logger.Log(Logger.Levels.TRACE, "TemplateWindow.TemplateWindow_Loaded enter", "C:\\J\\W\\DocuSignPrintDriver\\development\\DocuSign.PrintDriverApplication\\TemplateWindow.xaml.cs", "TemplateWindow_Loaded", 424);
            // Must wait for window to load to fire
            _isRecent = true;
            OnPropertyChanged(nameof(IsRecent));
            OnPropertyChanged(nameof(Job));
            App.Logger.Log(Logger.Levels.TRACE, "TemplateWindow.TemplateWindow_Loaded enter", "C:\\J\\W\\DocuSignPrintDriver\\development\\DocuSign.PrintDriverApplication\\TemplateWindow.xaml.cs", "TemplateWindow_Loaded", 428);
        }

        /// <summary>
        /// Writes the chosen template and document into the job, confirms it on the parent, then
        /// closes both windows.
        /// </summary>
        private void PrintTemplate_OnClick(object sender, RoutedEventArgs e)
        {
            App.Logger.Log(Logger.Levels.TRACE, "TemplateWindow.PrintTemplate_OnClick enter", "C:\\J\\W\\DocuSignPrintDriver\\development\\DocuSign.PrintDriverApplication\\TemplateWindow.xaml.cs", "PrintTemplate_OnClick", 433);
            _job.Type = PrintAction.SendToExistingTemplate;
            // With no selected template (print-to-last mode) EnvelopeId keeps the job's existing
            // value. Guid.Parse throws if Id is not in GUID format.
            if (SelectedTemplate != null)
            {
                _job.EnvelopeId = Guid.Parse(SelectedTemplate.Id);
            }

            if (IsDocumentAppend)
            {
            // Append mode: Random.Next() gives a non-negative int below int.MaxValue, used as the
            // new document's ID.
            _job.TemplateDocumentId = new Random().Next();
            App.Logger.Log(Logger.Levels.DEBUG, string.Format("Appending document {0} to template {1}", _job.TemplateDocumentId, _job.EnvelopeId), "C:\\J\\W\\DocuSignPrintDriver\\development\\DocuSign.PrintDriverApplication\\TemplateWindow.xaml.cs", "PrintTemplate_OnClick", 443);
            }
            else
            {
                // Replace mode: IsPrintButtonEnabled requires a selected document when append is
                // off, so SelectedDocument is expected to be set here.
                _job.TemplateDocumentId = SelectedDocument.Id;
                App.Logger.Log(Logger.Levels.DEBUG, string.Format("Replacing document {0} to template {1}", _job.TemplateDocumentId, _job.EnvelopeId), "C:\\J\\W\\DocuSignPrintDriver\\development\\DocuSign.PrintDriverApplication\\TemplateWindow.xaml.cs", "PrintTemplate_OnClick", 449);
            }
            App.Logger.Log(Logger.Levels.DEBUG, "Print window closing - CONTINUE", "C:\\J\\W\\DocuSignPrintDriver\\development\\DocuSign.PrintDriverApplication\\TemplateWindow.xaml.cs", "PrintTemplate_OnClick", 452);
            // The parent's DialogResult and Job are what its caller reads once the parent closes.
            _parent.DialogResult = true;
            _parent.Job = _job;
            _parent.Close();
            // Unhooks Window_Closing, which would otherwise cancel the print just chosen.
            Closing -= Window_Closing;
            Close();
            App.Logger.Log(Logger.Levels.TRACE, "TemplateWindow.PrintTemplate_OnClick exit", "C:\\J\\W\\DocuSignPrintDriver\\development\\DocuSign.PrintDriverApplication\\TemplateWindow.xaml.cs", "PrintTemplate_OnClick", 460);
        }

        private void Search_OnClick(object sender, RoutedEventArgs e)
        {
            App.Logger.Log(Logger.Levels.TRACE, "TemplateWindow.Search_OnClick enter", "C:\\J\\W\\DocuSignPrintDriver\\development\\DocuSign.PrintDriverApplication\\TemplateWindow.xaml.cs", "Search_OnClick", 465);
            Search(txtTemplateName.Text);
            App.Logger.Log(Logger.Levels.TRACE, "TemplateWindow.Search_OnClick exit", "C:\\J\\W\\DocuSignPrintDriver\\development\\DocuSign.PrintDriverApplication\\TemplateWindow.xaml.cs", "Search_OnClick", 467);
        }
        
        /// <summary>
        /// Called by API, possibly off the UI thread. The flag reset and list update are queued on
        /// the dispatcher because the bound collections must change there.
        /// </summary>
        public void onSearchReceiveResults(Template[] templates, int numTemplates)
        {
            App.Logger.Log(Logger.Levels.TRACE, "TemplateWindow.onSearchReceiveResults enter", "C:\\J\\W\\DocuSignPrintDriver\\development\\DocuSign.PrintDriverApplication\\TemplateWindow.xaml.cs", "onSearchReceiveResults", 472);
            App.Logger.Log(Logger.Levels.DEBUG, string.Format("Received template search results ({0} templates)", templates.Length), "C:\\J\\W\\DocuSignPrintDriver\\development\\DocuSign.PrintDriverApplication\\TemplateWindow.xaml.cs", "onSearchReceiveResults", 473);
            System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                App.Logger.Log(Logger.Levels.TRACE, "TemplateWindow.onSearchReceiveResults UI thread action enter", "C:\\J\\W\\DocuSignPrintDriver\\development\\DocuSign.PrintDriverApplication\\TemplateWindow.xaml.cs", "onSearchReceiveResults", 477);
                IsSearchingTemplates = false;
                _requestId = null;
                SetResultTemplates(templates);
                App.Logger.Log(Logger.Levels.TRACE, "TemplateWindow.onSearchReceiveResults UI thread action exit", "C:\\J\\W\\DocuSignPrintDriver\\development\\DocuSign.PrintDriverApplication\\TemplateWindow.xaml.cs", "onSearchReceiveResults", 484);
            }));
            App.Logger.Log(Logger.Levels.TRACE, "TemplateWindow.onSearchReceiveResults exit", "C:\\J\\W\\DocuSignPrintDriver\\development\\DocuSign.PrintDriverApplication\\TemplateWindow.xaml.cs", "onSearchReceiveResults", 486);
        }

        /// <summary>
        /// Clears the search state and reports the error. A Cancelled error from CancelRequest is
        /// logged but shows no message.
        /// </summary>
        public void onSearchError(string errorCode, string errorMessage)
        {
            App.Logger.Log(Logger.Levels.TRACE, "TemplateWindow.onSearchError enter", "C:\\J\\W\\DocuSignPrintDriver\\development\\DocuSign.PrintDriverApplication\\TemplateWindow.xaml.cs", "onSearchError", 491);
            IsSearchingTemplates = false;
            _requestId = null;
            GenericErrorHandler(errorCode, errorMessage, "Template Search Error");
            App.Logger.Log(Logger.Levels.TRACE, "TemplateWindow.onSearchError exit", "C:\\J\\W\\DocuSignPrintDriver\\development\\DocuSign.PrintDriverApplication\\TemplateWindow.xaml.cs", "onSearchError", 495);
        }
        
        /// <summary>
        /// Same as onSearchError, but for the recent-templates request.
        /// </summary>
        private void onRecentTemplatesError(string errorCode, string errorMessage)
        {
            App.Logger.Log(Logger.Levels.TRACE, "TemplateWindow.onRecentTemplatesError enter", "C:\\J\\W\\DocuSignPrintDriver\\development\\DocuSign.PrintDriverApplication\\TemplateWindow.xaml.cs", "onRecentTemplatesError", 500);
            IsPullingRecentTemplates = false;
            _requestId = null;
            GenericErrorHandler(errorCode, errorMessage, "Pull Recent Templates Error");
            App.Logger.Log(Logger.Levels.TRACE, "TemplateWindow.onRecentTemplatesError exit", "C:\\J\\W\\DocuSignPrintDriver\\development\\DocuSign.PrintDriverApplication\\TemplateWindow.xaml.cs", "onRecentTemplatesError", 504);
        }

        /// <summary>
        /// Maps each Template to a TemplateViewModel and publishes them as a new collection in one
        /// assignment. An empty array gives an empty list.
        /// </summary>
        private void SetResultTemplates(Template[] templates)
        {
            var results = new List<TemplateViewModel>();
            foreach (var t in templates)
            {
                results.Add(new TemplateViewModel()
                {
                    Id = t.Id,
                    Name = t.Name,
                    Description = t.Description,
                    LastModifiedDate = t.LastModifiedDate,
                });
            }
            ResultTemplates = new ObservableCollection<TemplateViewModel>(results);
        }

        /// <summary>
        /// Unlike the search callback, the flag and request ID are reset before the dispatcher hop,
        /// on whatever thread the callback runs.
        /// </summary>
        private void onRecieveRecentTemplates(Template[] templates, int numTemplates)
        {
            App.Logger.Log(Logger.Levels.TRACE, "TemplateWindow.onRecieveRecentTemplates enter", "C:\\J\\W\\DocuSignPrintDriver\\development\\DocuSign.PrintDriverApplication\\TemplateWindow.xaml.cs", "onRecieveRecentTemplates", 526);
            App.Logger.Log(Logger.Levels.DEBUG, string.Format("Received recent templates ({0} templates)", templates.Length), "C:\\J\\W\\DocuSignPrintDriver\\development\\DocuSign.PrintDriverApplication\\TemplateWindow.xaml.cs", "onRecieveRecentTemplates", 527);
            IsPullingRecentTemplates = false;
            _requestId = null;
            System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                App.Logger.Log(Logger.Levels.TRACE, "TemplateWindow.onRecieveRecentTemplates UI thread action enter", "C:\\J\\W\\DocuSignPrintDriver\\development\\DocuSign.PrintDriverApplication\\TemplateWindow.xaml.cs", "onRecieveRecentTemplates", 534);
                SetResultTemplates(templates);
                App.Logger.Log(Logger.Levels.TRACE, "TemplateWindow.onRecieveRecentTemplates UI thread action exit", "C:\\J\\W\\DocuSignPrintDriver\\development\\DocuSign.PrintDriverApplication\\TemplateWindow.xaml.cs", "onRecieveRecentTemplates", 538);
            }));
            App.Logger.Log(Logger.Levels.TRACE, "TemplateWindow.onRecieveRecentTemplates exit", "C:\\J\\W\\DocuSignPrintDriver\\development\\DocuSign.PrintDriverApplication\\TemplateWindow.xaml.cs", "onRecieveRecentTemplates", 540);
        }

        /// <summary>
        /// Refreshes document options and the document list for the newly selected template. In
        /// append mode, any listed documents are cleared, since they would belong to the previous
        /// template.
        /// </summary>
        private void TemplatesDataGrid_OnSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            App.Logger.Log(Logger.Levels.TRACE, "TemplateWindow.TemplatesDataGrid_OnSelectionChanged enter", "C:\\J\\W\\DocuSignPrintDriver\\development\\DocuSign.PrintDriverApplication\\TemplateWindow.xaml.cs", "TemplatesDataGrid_OnSelectionChanged", 545);
            IsDocumentOptionsEnabled = SelectedTemplate != null;
            if (IsDocumentReplace)
            {
                if (SelectedTemplate != null)
                {
                    // Only replace mode fetches documents, so append mode never sends a document
                    // request on selection.
                    PullTemplateDocuments(SelectedTemplate.Id);
                }
            }
            else
            {
                ResultDocuments.Clear();
            }
            OnPropertyChanged(nameof(IsPrintButtonEnabled));
            App.Logger.Log(Logger.Levels.TRACE, "TemplateWindow.TemplatesDataGrid_OnSelectionChanged exit", "C:\\J\\W\\DocuSignPrintDriver\\development\\DocuSign.PrintDriverApplication\\TemplateWindow.xaml.cs", "TemplatesDataGrid_OnSelectionChanged", 561);
        }
        
        /// <summary>
        /// Fills ResultDocuments from a GetTemplateDocuments reply started by
        /// PullTemplateDocuments.
        /// </summary>
        private void onRecieveTemplateDocuments(Document[] documents, int numDocuments)
        {
            App.Logger.Log(Logger.Levels.TRACE, "TemplateWindow.onRecieveTemplateDocuments enter", "C:\\J\\W\\DocuSignPrintDriver\\development\\DocuSign.PrintDriverApplication\\TemplateWindow.xaml.cs", "onRecieveTemplateDocuments", 566);
            App.Logger.Log(Logger.Levels.DEBUG, string.Format("Received template documents ({0} documents)", documents.Length), "C:\\J\\W\\DocuSignPrintDriver\\development\\DocuSign.PrintDriverApplication\\TemplateWindow.xaml.cs", "onRecieveTemplateDocuments", 567);
            IsPullingDocuments = false;
            System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                App.Logger.Log(Logger.Levels.TRACE, "TemplateWindow.onRecieveTemplateDocuments UI thread action enter", "C:\\J\\W\\DocuSignPrintDriver\\development\\DocuSign.PrintDriverApplication\\TemplateWindow.xaml.cs", "onRecieveTemplateDocuments", 573);
                // Cleared again on the UI thread, so a reply replaces whatever is listed at that
                // moment instead of adding to it.
                ResultDocuments.Clear();
                foreach (var d in documents)
                {
                    ResultDocuments.Add(new TemplateDocumentViewModel()
                    {
                        Id = d.Id,
                        Name = d.Name,
                        NumPages = d.NumPages,
                    });
                }
                App.Logger.Log(Logger.Levels.TRACE, "TemplateWindow.onRecieveTemplateDocuments UI thread action exit", "C:\\J\\W\\DocuSignPrintDriver\\development\\DocuSign.PrintDriverApplication\\TemplateWindow.xaml.cs", "onRecieveTemplateDocuments", 582);
            }));
            App.Logger.Log(Logger.Levels.TRACE, "TemplateWindow.onRecieveTemplateDocuments exit", "C:\\J\\W\\DocuSignPrintDriver\\development\\DocuSign.PrintDriverApplication\\TemplateWindow.xaml.cs", "onRecieveTemplateDocuments", 585);
        }
        
        /// <summary>
        /// Reply to Button_Click's fetch. Builds the details window from
        /// _inspectedTemplateViewModel, which Button_Click set before the request. Example: 2
        /// documents of 3 and 4 pages show a count of 2 and 7 pages.
        /// </summary>
        private void onRecieveTemplateDocumentsForDetailWindow(Document[] documents, int numDocuments)
        {

            App.Logger.Log(Logger.Levels.TRACE, "TemplateWindow.onRecieveTemplateDocumentsForDetailWindow enter", "C:\\J\\W\\DocuSignPrintDriver\\development\\DocuSign.PrintDriverApplication\\TemplateWindow.xaml.cs", "onRecieveTemplateDocumentsForDetailWindow", 590);
            App.Logger.Log(Logger.Levels.DEBUG, string.Format("Received template documents for details window ({0} documents)", documents.Length), "C:\\J\\W\\DocuSignPrintDriver\\development\\DocuSign.PrintDriverApplication\\TemplateWindow.xaml.cs", "onRecieveTemplateDocumentsForDetailWindow", 591);
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                DetailWindow = new TemplateDetailsWindow(
                    _inspectedTemplateViewModel.Name,
                    _inspectedTemplateViewModel.LastModifiedDate.ToString(),
                    documents.Length,
                    documents.Sum(x => x.NumPages),
                    _inspectedTemplateViewModel.Description);

                // Clears the inspected template and the DetailWindow reference once the dialog
                // closes, so the next details click starts fresh.
                DetailWindow.Closed += (s, e) =>
                {
                    _inspectedTemplateViewModel = null;
                    DetailWindow = null;
                };
                // ShowDialog blocks this dispatcher operation until the details window is closed.
                DetailWindow.ShowDialog();
            
            }));
            App.Logger.Log(Logger.Levels.TRACE, "TemplateWindow.onRecieveTemplateDocumentsForDetailWindow exit", "C:\\J\\W\\DocuSignPrintDriver\\development\\DocuSign.PrintDriverApplication\\TemplateWindow.xaml.cs", "onRecieveTemplateDocumentsForDetailWindow", 606);
        }
        
        /// <summary>
        /// Shared by both document callbacks, so a failed details fetch also resets
        /// IsPullingDocuments.
        /// </summary>
        private void onTemplateDocumentsError(string errorCode, string errorMessage)
        {
            App.Logger.Log(Logger.Levels.TRACE, "TemplateWindow.onTemplateDocumentsError enter", "C:\\J\\W\\DocuSignPrintDriver\\development\\DocuSign.PrintDriverApplication\\TemplateWindow.xaml.cs", "onTemplateDocumentsError", 611);
            IsPullingDocuments = false;
            GenericErrorHandler(errorCode, errorMessage, "Template Documents Error");
            App.Logger.Log(Logger.Levels.TRACE, "TemplateWindow.onTemplateDocumentsError exit", "C:\\J\\W\\DocuSignPrintDriver\\development\\DocuSign.PrintDriverApplication\\TemplateWindow.xaml.cs", "onTemplateDocumentsError", 614);
        }

        /// <summary>
        /// Logs every error, then chooses by parsed type: an invalid token shows a message and then
        /// signs out and back in, a Cancelled error stays silent, and any other error shows a
        /// message box.
        /// </summary>
        private void GenericErrorHandler(string errorCode, string errorMessage, string errorLabel = "Template Error")
        {
            App.Logger.Log(Logger.Levels.TRACE, "TemplateWindow.GenericErrorHandler enter", "C:\\J\\W\\DocuSignPrintDriver\\development\\DocuSign.PrintDriverApplication\\TemplateWindow.xaml.cs", "GenericErrorHandler", 619);
            var error = ErrorCode.Parse(errorCode, true);
            App.Logger.Log(Logger.Levels.ERROR, errorLabel + " " + errorCode + " " + errorMessage, "C:\\J\\W\\DocuSignPrintDriver\\development\\DocuSign.PrintDriverApplication\\TemplateWindow.xaml.cs", "GenericErrorHandler", 623);
            
            if (error.ErrorType == ErrorType.InvalidToken)
            {
                // Sign-out then back in
                System.Windows.MessageBox.Show(error.Description, error.ToFriendlyString(), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                // The sign-out and sign-in on the main window are queued on the dispatcher rather
                // than run inline from this handler.
                System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    (System.Windows.Application.Current.MainWindow as MainWindow).SignOut(true);
                    (System.Windows.Application.Current.MainWindow as MainWindow).SignIn(false);
                }));
            }
            else if (error.ErrorType != ErrorType.Cancelled)
            {
                // Cancels are okay because we generated them
                System.Windows.MessageBox.Show(error.Description, error.ToFriendlyString(), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
            App.Logger.Log(Logger.Levels.TRACE, "TemplateWindow.GenericErrorHandler exit", "C:\\J\\W\\DocuSignPrintDriver\\development\\DocuSign.PrintDriverApplication\\TemplateWindow.xaml.cs", "GenericErrorHandler", 642);
        }
        
        /// <summary>
        /// SelectedDocument raises nothing, so the print button state is refreshed here.
        /// </summary>
        private void DocumentsDataGrid_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            OnPropertyChanged(nameof(IsPrintButtonEnabled));
        }
        
        /// <summary>
        /// Unhooks Window_Closing before Close() so CancelPrint runs exactly once, from the
        /// explicit call after it.
        /// </summary>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Closing -= Window_Closing;
            Close();
            CancelPrint();
        }
        
        /// <summary>
        /// Cancels any tracked request and closes the parent with DialogResult false, so the job is
        /// not sent.
        /// </summary>
        private void CancelPrint()
        {
            App.Logger.Log(Logger.Levels.TRACE, "TemplateWindow.btnCancel_Click enter", "C:\\J\\W\\DocuSignPrintDriver\\development\\DocuSign.PrintDriverApplication\\TemplateWindow.xaml.cs", "CancelPrint", 660);
            CancelRequest();
            _parent.DialogResult = false;
            _parent.Close();
            App.Logger.Log(Logger.Levels.TRACE, "TemplateWindow.btnCancel_Click exit", "C:\\J\\W\\DocuSignPrintDriver\\development\\DocuSign.PrintDriverApplication\\TemplateWindow.xaml.cs", "CancelPrint", 664);
        }

        /// <summary>
        /// Unhooking Window_Closing keeps this close from cancelling the job on the parent, which
        /// is shown again instead.
        /// </summary>
        private void btnBack_Click(object sender, RoutedEventArgs e)
        {
            App.Logger.Log(Logger.Levels.TRACE, "TemplateWindow.btnBack_Click enter", "C:\\J\\W\\DocuSignPrintDriver\\development\\DocuSign.PrintDriverApplication\\TemplateWindow.xaml.cs", "btnBack_Click", 669);
            CancelRequest();
            Closing -= Window_Closing;
            Close();
            _parent.Show();
            App.Logger.Log(Logger.Levels.TRACE, "TemplateWindow.btnBack_Click exit", "C:\\J\\W\\DocuSignPrintDriver\\development\\DocuSign.PrintDriverApplication\\TemplateWindow.xaml.cs", "btnBack_Click", 674);
        }

        /// <summary>
        /// Only the search and recent-templates requests have an ID. Nulling it makes a second call
        /// a no-op.
        /// </summary>
        private void CancelRequest()
        {
            App.Logger.Log(Logger.Levels.TRACE, "TemplateWindow.CancelRequest enter", "C:\\J\\W\\DocuSignPrintDriver\\development\\DocuSign.PrintDriverApplication\\TemplateWindow.xaml.cs", "CancelRequest", 679);
            if (_requestId != null)
            {
                App.Logger.Log(Logger.Levels.DEBUG, "Cancelling request " + _requestId, "C:\\J\\W\\DocuSignPrintDriver\\development\\DocuSign.PrintDriverApplication\\TemplateWindow.xaml.cs", "CancelRequest", 682);
                API.CancelRequest(_requestId);
                _requestId = null;
            }
            App.Logger.Log(Logger.Levels.TRACE, "TemplateWindow.CancelRequest exit", "C:\\J\\W\\DocuSignPrintDriver\\development\\DocuSign.PrintDriverApplication\\TemplateWindow.xaml.cs", "CancelRequest", 686);
        }

        /// <summary>
        /// Clearing the text raises TextChanged, which disables the Search button. The flag is
        /// reset here directly rather than waiting on the cancelled request's callback.
        /// </summary>
        private void btnResetSearch_Click(object sender, RoutedEventArgs e)
        {
            App.Logger.Log(Logger.Levels.TRACE, "TemplateWindow.btnResetSearch_Click enter", "C:\\J\\W\\DocuSignPrintDriver\\development\\DocuSign.PrintDriverApplication\\TemplateWindow.xaml.cs", "btnResetSearch_Click", 691);
            CancelRequest();
            txtTemplateName.Text = "";
            IsSearchingTemplates = false;
            App.Logger.Log(Logger.Levels.TRACE, "TemplateWindow.btnResetSearch_Click exit", "C:\\J\\W\\DocuSignPrintDriver\\development\\DocuSign.PrintDriverApplication\\TemplateWindow.xaml.cs", "btnResetSearch_Click", 695);
        }
        
        /// <summary>
        /// Keeps the Search button in step with whether the box has text.
        /// </summary>
        private void txtTemplateName_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            OnPropertyChanged(nameof(IsSearchButtonEnabled));
        }

        private void txtTemplateName_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            App.Logger.Log(Logger.Levels.TRACE, "TemplateWindowTemplateName_KeyDown enter", "C:\\J\\W\\DocuSignPrintDriver\\development\\DocuSign.PrintDriverApplication\\TemplateWindow.xaml.cs", "txtTemplateName_KeyDown", 705);
            // Enter searches only when the Search button could, so not while a search or recent
            // pull runs.
            if (IsSearchButtonEnabled && e.Key == System.Windows.Input.Key.Return)
            {
                Search(txtTemplateName.Text);
            }
            App.Logger.Log(Logger.Levels.TRACE, "TemplateWindowTemplateName_KeyDown exit", "C:\\J\\W\\DocuSignPrintDriver\\development\\DocuSign.PrintDriverApplication\\TemplateWindow.xaml.cs", "txtTemplateName_KeyDown", 710);
        }

        /// <summary>
        /// Opens the details of a template row. It reuses the documents already listed when
        /// possible, or fetches them first.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // The clicked button's DataContext is its row's TemplateViewModel; the casts throw if
            // it is anything else.
            var button = (System.Windows.Controls.Button)sender;
            var datacontext = ((TemplateViewModel)button.DataContext);

            App.Logger.Log(Logger.Levels.TRACE, "TemplateWindow.ViewTemplateDetails enter", "C:\\J\\W\\DocuSignPrintDriver\\development\\DocuSign.PrintDriverApplication\\TemplateWindow.xaml.cs", "Button_Click", 719);
            _inspectedTemplateViewModel = datacontext;
            // The listed documents are those of the selected template.
            if (ResultDocuments.Count > 0 && datacontext == SelectedTemplate)
            {
                // We already have them, so use them
                App.Logger.Log(Logger.Levels.DEBUG, "Opening template details window using existing result documents", "C:\\J\\W\\DocuSignPrintDriver\\development\\DocuSign.PrintDriverApplication\\TemplateWindow.xaml.cs", "Button_Click", 727);
                var detailsWindow = new TemplateDetailsWindow(
                    datacontext.Name,
                    datacontext.LastModifiedDate.ToString(),
                    ResultDocuments.Count,
                    ResultDocuments.Sum(x => x.NumPages),
                    datacontext.Description);

                detailsWindow.Closed += (s, ev) =>
                {
                    _inspectedTemplateViewModel = null;
                };
                // Modal, like the details window opened after a fetch; the inspected template is
                // cleared on close.
                detailsWindow.ShowDialog();
            }
            else
            {
                // Must pull the documents before showing the window
                App.Logger.Log(Logger.Levels.DEBUG, "Opening template details window after pulling result documents", "C:\\J\\W\\DocuSignPrintDriver\\development\\DocuSign.PrintDriverApplication\\TemplateWindow.xaml.cs", "Button_Click", 739);
                // Not tracked in _requestId, so it cannot be cancelled. The reply opens the window
                // in onRecieveTemplateDocumentsForDetailWindow.
                API.GetTemplateDocuments(datacontext.Id.ToString(), App.User.AccessToken.ConvertToString(), OnRecieveTemplateDocumentsForDetailWindow,  OnTemplateDocumentsError);
            }
            App.Logger.Log(Logger.Levels.TRACE, "TemplateWindow.ViewTemplateDetails exit", "C:\\J\\W\\DocuSignPrintDriver\\development\\DocuSign.PrintDriverApplication\\TemplateWindow.xaml.cs", "Button_Click", 747);
        }

        /// <summary>
        /// Any close not started by the print, cancel or back handlers, such as the title-bar
        /// button, is treated as a cancel of the print.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            CancelPrint();
        }
    }
}
