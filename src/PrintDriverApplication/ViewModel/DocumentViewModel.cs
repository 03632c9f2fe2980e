using DocuSign.PrintDriverApplication.Helpers;
using DocuSign.PrintDriverApplication.Model;
using DocuSign.PrintDriverApplication.RestAPI;
using DocuSign.PrinterDriverApplication;
using System;
using System.ComponentModel;
using System.Text;
using System.Windows;

namespace DocuSign.PrintDriverApplication.ViewModel
{
    /// <summary>
    /// The upload of one print job into its envelope. The API calls back on pool threads, so the
    /// events below fire off the UI thread. Success, Cancelled and Failed are final: a callback
    /// that arrives after one of them is ignored.
    /// </summary>
    public class DocumentViewModel : INotifyPropertyChanged
    {
        private readonly PrintJob _job;
        private readonly object _statusLocker = new object();
        // The API writes the id of the running request here; Cancel passes it back.
        private readonly StringBuilder _requestId = new StringBuilder(33);

        public EnvelopeViewModel Envelope { get; set; }

        /// <summary>
        /// The job's name with ".xps" or ".ps"; the API picks the content type from the extension.
        /// </summary>
        public string Name { get; }

        private PrintJobStatus _status = PrintJobStatus.New;
        public PrintJobStatus Status
        {
            get => _status;
            private set
            {
                if (_status != value)
                {
                    _status = value;
                    OnPropertyChanged(nameof(Status));
                }
            }
        }

        private double _progress;
        public double Progress
        {
            get => _progress;
            private set
            {
                if (_progress != value)
                {
                    _progress = value;
                    OnPropertyChanged(nameof(Progress));
                }
            }
        }

        public event Action<DocumentViewModel> PreSend;
        public event Action<string> SentToSign;
        public event Action<string> SentToNewEnvelope;
        public event Action SentToExistingEnvelope;
        public event Action<string> SentToNewTemplate;
        public event Action SentToExistingTemplate;
        public event Action<string, string> Error;
        public event Action<DocumentViewModel> Cancelled;
        public event PropertyChangedEventHandler PropertyChanged;

        public DocumentViewModel(PrintJob job)
        {
            _job = job;
            Name = job.Name + (App.IsXpsDocument(job.Content) ? ".xps" : ".ps");
        }

        /// <summary>
        /// Called by the envelope, which sends its documents one at a time.
        /// </summary>
        internal void Send()
        {
            Status = PrintJobStatus.InProgress;
            PreSend?.Invoke(this);
            App.Logger.Log(Logger.Levels.TRACE, string.Format("Sending document {0}. Type = {1}", Name, _job.Type));

            string accessToken = App.User.AccessToken.ConvertToString();
            OcrSettings ocrSettings = _job.UseOcr ? _job.OcrSettings : null;
            uint contentSize = (uint)_job.Content.Length;
            // The envelope decides the call: one without an id yet is created by this document,
            // and the id that comes back is used by the documents after it.
            if (_job.Type == PrintAction.Sign)
            {
                API.SendToSign(App.User.UserEmail, App.User.UserName, _job.Name, Name, _job.Content, contentSize, null, accessToken,
                    OnSentToSign, OnError, OnProgress, _requestId, (uint)_requestId.Capacity, ocrSettings);
            }
            else if (Envelope.Id == Guid.Empty && !Envelope.IsTemplate)
            {
                API.SendToNewEnvelope(Name, _job.Content, contentSize, null, accessToken,
                    OnSentToNewEnvelope, OnError, OnProgress, _requestId, (uint)_requestId.Capacity, ocrSettings);
            }
            else if (Envelope.Id == Guid.Empty)
            {
                API.SendToNewTemplate(_job.Name, Name, _job.Content, contentSize, null, accessToken,
                    OnSentToNewTemplate, OnError, OnProgress, _requestId, (uint)_requestId.Capacity, ocrSettings);
            }
            else if (!Envelope.IsTemplate)
            {
                // Document ids follow the order of the documents in the envelope, so a new one
                // never replaces an earlier one.
                API.SendToExistingEnvelope(Envelope.Id.ToString(), Name, Envelope.Documents.IndexOf(this) + 1, _job.Content, contentSize, null, accessToken,
                    OnSentToExistingEnvelope, OnError, OnProgress, _requestId, (uint)_requestId.Capacity, ocrSettings);
            }
            else
            {
                // A job that names no template document is appended under a new id, as TemplateWindow does.
                int documentId = _job.TemplateDocumentId != 0 ? _job.TemplateDocumentId : new Random().Next();
                API.ModifyTemplate(Envelope.Id.ToString(), documentId, Name, _job.Content, contentSize, null, null, false, accessToken,
                    OnSentToExistingTemplate, OnError, OnProgress, _requestId, (uint)_requestId.Capacity, ocrSettings);
            }
        }

        /// <summary>
        /// A waiting document is only marked cancelled; a running one also has its request
        /// cancelled, after which the API reports nothing more.
        /// </summary>
        internal void Cancel()
        {
            if (Finish(PrintJobStatus.Cancelled))
            {
                if (_requestId.Length > 0)
                {
                    API.CancelRequest(_requestId.ToString());
                }
                Cancelled?.Invoke(this);
            }
        }

        /// <summary>
        /// Moves a waiting or running document to a final status. False when it already has one.
        /// </summary>
        private bool Finish(PrintJobStatus status)
        {
            lock (_statusLocker)
            {
                if (Status != PrintJobStatus.New && Status != PrintJobStatus.InProgress)
                    return false;

                Status = status;
                return true;
            }
        }

        private void OnProgress(double progress)
        {
            Progress = progress;
        }

        private void OnSentToSign(string url)
        {
            if (!Finish(PrintJobStatus.Success))
                return;

            App.LaunchBrowser(url);
            SentToSign?.Invoke(url);
            Envelope.SendNextDocument();
        }

        private void OnSentToNewEnvelope(string envelopeId)
        {
            if (!Finish(PrintJobStatus.Success))
                return;

            Envelope.Id = Guid.Parse(envelopeId);
            SentToNewEnvelope?.Invoke(envelopeId);
            OnSessionSent();
        }

        private void OnSentToExistingEnvelope()
        {
            if (!Finish(PrintJobStatus.Success))
                return;

            SentToExistingEnvelope?.Invoke();
            OnSessionSent();
        }

        private void OnSentToNewTemplate(string templateId)
        {
            if (!Finish(PrintJobStatus.Success))
                return;

            Envelope.Id = Guid.Parse(templateId);
            SentToNewTemplate?.Invoke(templateId);
            OnSessionSent();
        }

        private void OnSentToExistingTemplate()
        {
            if (!Finish(PrintJobStatus.Success))
                return;

            SentToExistingTemplate?.Invoke();
            OnSessionSent();
        }

        /// <summary>
        /// After a send into an envelope or template: opens its page when the settings ask for it,
        /// resets the session when they ask for that, then lets the envelope send its next document.
        /// </summary>
        private void OnSessionSent()
        {
            if (App.RegistryService.AutomaticallyGotoDocusign)
            {
                string accessToken = App.User.AccessToken.ConvertToString();
                if (Envelope.IsTemplate)
                {
                    API.RetrieveTemplateUrl(Envelope.Id.ToString(), accessToken, App.LaunchBrowser, OnRetrieveUrlError);
                }
                else
                {
                    API.RetrieveEnvelopeUrl(Envelope.Id.ToString(), accessToken, App.LaunchBrowser, OnRetrieveUrlError);
                }
            }

            if (App.RegistryService.ResetSessionOnFinish)
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(() => (Application.Current.MainWindow as MainWindow).ResetSession()));
            }

            Envelope.SendNextDocument();
        }

        private void OnRetrieveUrlError(string errorCode, string errorMessage)
        {
            App.Logger.Log(Logger.Levels.ERROR, string.Format("Error while retrieving the page of {0}: {1} - {2}", Envelope.Id, errorCode, errorMessage));
        }

        private void OnError(string errorCode, string errorMessage)
        {
            if (!Finish(PrintJobStatus.Failed))
                return;

            Error?.Invoke(errorCode, errorMessage);
            Envelope.SendNextDocument();
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
