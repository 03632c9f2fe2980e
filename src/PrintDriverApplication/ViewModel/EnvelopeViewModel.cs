using DocuSign.PrintDriverApplication.Model;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace DocuSign.PrintDriverApplication.ViewModel
{
    /// <summary>
    /// One envelope or template in the print queue with the documents printed into it. Its
    /// documents are sent one after another in the order they were added, because a later one
    /// goes into the envelope or template that the first one creates. The counts below are
    /// recomputed on every read and raise no PropertyChanged of their own.
    /// </summary>
    public class EnvelopeViewModel : INotifyPropertyChanged
    {
        private readonly PrintQueueViewModel _printQueueViewModel;
        private readonly object _sendLocker = new object();

        private Guid _id;
        public Guid Id
        {
            get => _id;
            set
            {
                if (_id != value)
                {
                    _id = value;
                    OnPropertyChanged(nameof(Id));
                }
            }
        }

        private bool _isTemplate;
        public bool IsTemplate
        {
            get => _isTemplate;
            set
            {
                if (_isTemplate != value)
                {
                    _isTemplate = value;
                    OnPropertyChanged(nameof(IsTemplate));
                }
            }
        }

        public ObservableCollection<DocumentViewModel> Documents { get; } = new ObservableCollection<DocumentViewModel>();
        // Waiting documents count as printing until they are sent.
        public int DocumentsPrinting => Documents.Count(x => x.Status == PrintJobStatus.New || x.Status == PrintJobStatus.InProgress);
        public int DocumentsPrinted => Documents.Count(x => x.Status == PrintJobStatus.Success);
        public bool FailedJobs => Documents.Any(x => x.Status == PrintJobStatus.Failed);
        public event PropertyChangedEventHandler PropertyChanged;

        public Action<EnvelopeViewModel> RemoveEnvelope;
        public EnvelopeViewModel(PrintQueueViewModel printQueueViewModel)
        {
            _printQueueViewModel = printQueueViewModel;
        }

        /// <summary>
        /// Called on the UI thread. The document is sent at once when no other document of this
        /// envelope is being sent, otherwise when the ones before it are done.
        /// </summary>
        public void AddDocument(DocumentViewModel document)
        {
            document.Envelope = this;
            lock (_sendLocker)
            {
                Documents.Add(document);
            }
            SendNextDocument();
        }

        /// <summary>
        /// Starts the first waiting document unless one is being sent. Documents call it when
        /// they finish, on the thread of the API's callback.
        /// </summary>
        internal void SendNextDocument()
        {
            lock (_sendLocker)
            {
                if (Documents.Any(x => x.Status == PrintJobStatus.InProgress))
                    return;

                DocumentViewModel next = Documents.FirstOrDefault(x => x.Status == PrintJobStatus.New);
                next?.Send();
            }
        }

        // Cancels the document being sent and every waiting one; finished documents stay as they are.
        public void CancelAllJobs()
        {
            lock (_sendLocker)
            {
                foreach (DocumentViewModel document in Documents)
                {
                    document.Cancel();
                }
            }
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
