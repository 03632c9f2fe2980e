/*
 * Keeps the ordered list of envelope view models behind the print queue and drives the tray icon
 * from their document counts. ProcessJob turns each incoming print job into a document view model.
 * It hooks that model's lifecycle events so each change queues UpdateTrayIcon on the UI
 * dispatcher, then files the document under a new or existing envelope and moves that envelope to
 * the front. App.User.LastEnvelope is shared state: ProcessJob reads it as a fallback target and
 * sets it, and RemoveEnvelope repoints it. UpdateTrayIcon picks an icon by priority and runs a
 * timer that cycles four printing frames while documents are in flight.
 */
using DocuSign.PrintDriverApplication.RestAPI;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Timers;
using System.Windows;
using System.Windows.Input;

namespace DocuSign.PrintDriverApplication.ViewModel
{
    public class PrintQueueViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Starts disabled and is only switched on and off by UpdateTrayIcon; with no Interval set
        /// it uses the System.Timers default of 100 ms.
        /// </summary>
        private readonly Timer printingAnimationTimer;
        /// <summary>
        /// Stays in the range 0 to 3 because the Elapsed handler wraps it modulo 4.
        /// </summary>
        private int printFrameNumber;

        /// <summary>
        /// In the code shown, only the Envelopes setter raises PropertyChanged; replacing the
        /// collection notifies bindings, but adding or removing items relies on the collection's
        /// own notifications.
        /// </summary>
        private ObservableCollection<EnvelopeViewModel> _envelopes = new ObservableCollection<EnvelopeViewModel>();
        public ObservableCollection<EnvelopeViewModel> Envelopes
        {
            get => _envelopes;
            set
            {
                if (_envelopes != value)
                {
                    _envelopes = value;
                    OnPropertyChanged(nameof(Envelopes));
                }
            }
        }

        private ICommand _removeEnvelopeCommand;
        /// <summary>
        /// The command is built on first access and cached, so every binding shares one instance
        /// that forwards to RemoveEnvelope.
        /// </summary>
        public ICommand RemoveEnvelopeCommand => _removeEnvelopeCommand ?? (_removeEnvelopeCommand = new ActionCommand<EnvelopeViewModel>(RemoveEnvelope, true));
        /// <summary>
        /// These totals are recomputed by walking every envelope on each read and raise no change
        /// notification of their own.
        /// </summary>
        public bool HasDocumentsPrinting => Envelopes.Any(x => x.DocumentsPrinting > 0);
        public bool HasPrintedDocuments => DocumentsPrinted > 0;
        public int DocumentsPrinted => Envelopes.Sum(x => x.DocumentsPrinted);
        public int DocumentsPrinting => Envelopes.Sum(x => x.DocumentsPrinting);
        public bool HasFailedJobs => Envelopes.Any(x => x.FailedJobs);
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Invoked by RemoveEnvelope when the last envelope leaves the queue; it may be left null.
        /// </summary>
        public Action HideAction;
        public PrintQueueViewModel()
        {
            printingAnimationTimer = new Timer
            {
                Enabled = false
            };
            // Elapsed runs on a thread-pool thread, not the dispatcher, and advances one animation
            // frame per tick.
            printingAnimationTimer.Elapsed += (s, e) =>
            {
                // Icon files are numbered from 1, so frame 3 loads tray-printing-4.ico and the
                // next line wraps the frame to (3 + 1) % 4 = 0.
                App.TrayIcon.Icon = new Icon(App.RegistryService.GetAbsolutePath("Resources/Icons/tray-printing-" + (printFrameNumber + 1) + ".ico"));
                printFrameNumber = (printFrameNumber + 1) % 4;       // 4 = numTrayIconFrames
            };
        }

        /// <summary>
        /// States are checked in priority order: printing beats failed jobs, which beat printed
        /// documents, which beat the idle icon. Settings controls are disabled only while something
        /// is printing.
        /// </summary>
        public void UpdateTrayIcon()
        {
            if (DocumentsPrinting > 0)
            {
                // Each call while printing restarts the animation at the first frame.
                printFrameNumber = 0;
                printingAnimationTimer.Enabled = true;
                (Application.Current.MainWindow as MainWindow).EnableSettingsControls(false);
            }
            else if (HasFailedJobs)
            {
                printingAnimationTimer.Enabled = false;
                App.TrayIcon.Icon = new Icon(App.RegistryService.GetAbsolutePath("Resources/Icons/tray-error.ico"));
                (Application.Current.MainWindow as MainWindow).EnableSettingsControls(true);
            }
            else if (DocumentsPrinted > 0)
            {
                printingAnimationTimer.Enabled = false;
                App.TrayIcon.Icon = new Icon(App.RegistryService.GetAbsolutePath("Resources/Icons/tray-printed.ico"));
                (Application.Current.MainWindow as MainWindow).EnableSettingsControls(true);
            }
            else
            {
                printingAnimationTimer.Enabled = false;
                App.TrayIcon.Icon = new Icon(App.RegistryService.GetAbsolutePath("Resources/Icons/tray-default.ico"));
                (Application.Current.MainWindow as MainWindow).EnableSettingsControls(true);
            }
        }



        /// <summary>
        /// Returns the envelope that received the new document. If envelopeVM is given it is used
        /// directly; otherwise the job type chooses the target, and an unknown type returns null
        /// without queuing the document.
        /// </summary>
        public EnvelopeViewModel ProcessJob(Model.PrintJob job, EnvelopeViewModel envelopeVM = null)
        {
            App.Logger.Log(Logger.Levels.TRACE, string.Format("Job {0} added to print queue. Type = {1}", job.Name, job.Type));
            DocumentViewModel documentVM = new DocumentViewModel(job);
            // Each lifecycle event marshals UpdateTrayIcon onto the UI dispatcher with
            // BeginInvoke, so the handlers can fire from any thread.
            documentVM.PreSend += delegate (DocumentViewModel vm)
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(UpdateTrayIcon));
            };
            documentVM.SentToSign += delegate (string url)
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(UpdateTrayIcon));
            };
            documentVM.SentToNewEnvelope += delegate (string envelopeId)
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(UpdateTrayIcon));
            };
            documentVM.SentToExistingEnvelope += delegate
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(UpdateTrayIcon));
            };
            documentVM.SentToNewTemplate += delegate (string templateId)
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(UpdateTrayIcon));
            };
            documentVM.SentToExistingTemplate += delegate
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(UpdateTrayIcon));
            };
            // Unlike the other handlers, this one checks that Application.Current still exists
            // before touching the dispatcher.
            documentVM.Error += delegate (string errorCode, string errorMessage)
            {
                if (Application.Current != null)
                {
                    Application.Current.Dispatcher.BeginInvoke(
                        new Action(() =>
                        {
                            // Always update our tray icon first
                            UpdateTrayIcon();
                            // Create our friendly error message from our code
                            ErrorCode error = ErrorCode.Parse(errorCode, documentVM.Envelope.IsTemplate);
                            // The error code is parsed with the envelope's template flag, so the
                            // same code can yield a different ErrorCode for a template than for an
                            // envelope.
                            App.Logger.Log(Logger.Levels.ERROR, string.Format("Document Error {0} {1} {2}", errorCode, error, errorMessage));
                            // Next we handle what types of errors we need to respond to
                            switch (error.ErrorType)
                            {
                                // An invalid token shows the message first, then queues a sign-out
                                // followed by a fresh sign-in as a separate dispatcher item.
                                case ErrorType.InvalidToken:
                                    MessageBox.Show(error.Description, error.ToFriendlyString(), MessageBoxButton.OK, MessageBoxImage.Error);
                                    // Restart the sign in process
                                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                                    {
                                        (Application.Current.MainWindow as MainWindow).SignOut(true);
                                        (Application.Current.MainWindow as MainWindow).SignIn(false);
                                    }));
                                    break;
                                // Cancelled and unavailable-envelope errors update the icon and
                                // log but show no message box.
                                case ErrorType.Cancelled:
                                case ErrorType.EnvelopeUnavailable:
                                    break;
                                default:
                                    MessageBox.Show(error.Description, error.ToFriendlyString(), MessageBoxButton.OK, MessageBoxImage.Error);
                                    break;
                            }
                        }));
                }
            };
            documentVM.Cancelled += delegate (DocumentViewModel vm)
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(UpdateTrayIcon));
            };
            // Remove returns false when the envelope is absent, so this pair both reorders an
            // existing entry and adds a missing one at the top.
            if (envelopeVM != null)
            {
                Envelopes.Remove(envelopeVM);
                Envelopes.Insert(0, envelopeVM);
                envelopeVM.AddDocument(documentVM);
                App.User.LastEnvelope = envelopeVM;
                App.User.LastEnvelopeDateTime = job.DateCreated;
                return envelopeVM;
            }
            switch (job.Type)
            {
                // Sign jobs always get a fresh envelope and, unlike the other new-envelope cases,
                // leave App.User.LastEnvelope unchanged.
                case PrinterDriverApplication.PrintAction.Sign:
                    {
                        EnvelopeViewModel newEnvelopeVM = new EnvelopeViewModel(this)
                        {
                            RemoveEnvelope = RemoveEnvelope
                        };
                        Envelopes.Insert(0, newEnvelopeVM);
                        newEnvelopeVM.AddDocument(documentVM);
                        return newEnvelopeVM;
                    }
                case PrinterDriverApplication.PrintAction.SendToNewEnvelope:
                    {
                        EnvelopeViewModel newEnvelopeVM = new EnvelopeViewModel(this)
                        {
                            RemoveEnvelope = RemoveEnvelope
                        };
                        Envelopes.Insert(0, newEnvelopeVM);
                        newEnvelopeVM.AddDocument(documentVM);
                        App.User.LastEnvelope = newEnvelopeVM;
                        App.User.LastEnvelopeDateTime = job.DateCreated;
                        return newEnvelopeVM;
                    }
                case PrinterDriverApplication.PrintAction.SendToNewTemplate:
                    {
                        EnvelopeViewModel newEnvelopeVM = new EnvelopeViewModel(this)
                        {
                            RemoveEnvelope = RemoveEnvelope,
                            IsTemplate = true
                        };
                        Envelopes.Insert(0, newEnvelopeVM);
                        newEnvelopeVM.AddDocument(documentVM);
                        App.User.LastEnvelope = newEnvelopeVM;
                        App.User.LastEnvelopeDateTime = job.DateCreated;
                        return newEnvelopeVM;
                    }
                case PrinterDriverApplication.PrintAction.SendToExistingTemplate:
                    {
                        // SingleOrDefault throws if more than one template in the queue shares the
                        // job's EnvelopeId.
                        EnvelopeViewModel targetTemplateVM = Envelopes.SingleOrDefault(t => t.Id == job.EnvelopeId && t.IsTemplate);
                        if (targetTemplateVM != null)
                        {
                            Envelopes.Remove(targetTemplateVM);
                            Envelopes.Insert(0, targetTemplateVM);
                            targetTemplateVM.AddDocument(documentVM);
                            App.User.LastEnvelope = targetTemplateVM;
                            App.User.LastEnvelopeDateTime = job.DateCreated;
                            return targetTemplateVM;
                        }
                        // Falls back to the remembered envelope only when it matches both the id
                        // and the template flag; this path leaves LastEnvelopeDateTime as it was.
                        if (App.User.LastEnvelope != null)
                        {
                            if (App.User.LastEnvelope.Id == job.EnvelopeId && App.User.LastEnvelope.IsTemplate)
                            {
                                Envelopes.Remove(App.User.LastEnvelope);
                                Envelopes.Insert(0, App.User.LastEnvelope);
                                App.User.LastEnvelope.AddDocument(documentVM);
                                return App.User.LastEnvelope;
                            }
                        }
                        // With no match anywhere, a template entry is created that carries the
                        // job's EnvelopeId so later jobs for the same id find it.
                        targetTemplateVM = new EnvelopeViewModel(this)
                        {
                            RemoveEnvelope = RemoveEnvelope,
                            IsTemplate = true,
                            Id = job.EnvelopeId
                        };
                        Envelopes.Insert(0, targetTemplateVM);
                        targetTemplateVM.AddDocument(documentVM);
                        App.User.LastEnvelope = targetTemplateVM;
                        App.User.LastEnvelopeDateTime = job.DateCreated;
                        return targetTemplateVM;
                    }
                case PrinterDriverApplication.PrintAction.SendToExistingEnvelope:
                    {
                        // An empty Guid never matches, so a job without an EnvelopeId skips
                        // straight to the fallbacks.
                        EnvelopeViewModel targetEnvelopeVM = Envelopes.SingleOrDefault(t => t.Id == job.EnvelopeId && job.EnvelopeId != Guid.Empty);
                        if (targetEnvelopeVM != null)
                        {
                            Envelopes.Remove(targetEnvelopeVM);
                            Envelopes.Insert(0, targetEnvelopeVM);
                            targetEnvelopeVM.AddDocument(documentVM);
                            return targetEnvelopeVM;
                        }
                        // Unlike the template case, the remembered envelope is used without
                        // comparing its id to the job's.
                        if (App.User.LastEnvelope != null)
                        {
                            Envelopes.Remove(App.User.LastEnvelope);
                            Envelopes.Insert(0, App.User.LastEnvelope);
                            App.User.LastEnvelope.AddDocument(documentVM);
                            return App.User.LastEnvelope;
                        }
                        targetEnvelopeVM = new EnvelopeViewModel(this)
                        {
                            RemoveEnvelope = RemoveEnvelope
                        };
                        Envelopes.Insert(0, targetEnvelopeVM);
                        targetEnvelopeVM.AddDocument(documentVM);
                        App.User.LastEnvelope = targetEnvelopeVM;
                        App.User.LastEnvelopeDateTime = job.DateCreated;
                        return targetEnvelopeVM;
                    }
                // Event handlers were already attached above, but the document is not added to any
                // envelope.
                default:
                    return null;
            }
        }

        // Only remove this envelope
        public void RemoveEnvelope(EnvelopeViewModel envelope)
        {
            App.Logger.Log(Logger.Levels.TRACE, $"RemoveEnvelope {envelope.Id}");
            // Jobs are cancelled before the envelope leaves the collection.
            envelope.CancelAllJobs();
            Envelopes.Remove(envelope);
            // Emptying the queue calls HideAction instead of repointing LastEnvelope.
            if (Envelopes.Count == 0)
                HideAction?.Invoke();
            else if (App.User.LastEnvelope != null)
            {
                // When an envelope with the remembered Id is still queued, LastEnvelope is set to
                // the first such instance in the collection; otherwise it keeps its current value.
                if (Envelopes.Any(t => t.Id == App.User.LastEnvelope.Id))
                {
                    App.User.LastEnvelope = Envelopes.FirstOrDefault(t => t.Id == App.User.LastEnvelope.Id);
                }
            }
            // Runs on every removal so the icon reflects the remaining envelopes, or the idle icon
            // when none remain.
            UpdateTrayIcon();
        }

        // Cancel the jobs of every envelope and clear the queue
        public void CancelAllJobs()
        {
            App.Logger.Log(Logger.Levels.TRACE, "Cancel All jobs");
            // The collection is only read inside the loop and cleared after it, so it is not
            // changed during enumeration.
            foreach (EnvelopeViewModel envelope in Envelopes)
            {
                App.Logger.Log(Logger.Levels.DEBUG, "Cancelling envelope " +  envelope.Id);
                envelope.CancelAllJobs();
            }
            Envelopes.Clear();
            UpdateTrayIcon();
        }

        /// <summary>
        /// Virtual so derived view models can extend notification; it is a no-op when nothing is
        /// subscribed.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }


    }
}
