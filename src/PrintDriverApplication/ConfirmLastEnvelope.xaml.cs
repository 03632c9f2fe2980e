/*
 * A confirmation dialog whose markup binds to its own ToAppend and PrintNew flags. On load it
 * brings itself to the front and turns ToAppend on. Continue closes it with DialogResult true so
 * the caller can read whichever flag was chosen.
 */
using System.ComponentModel;
using System.Windows;

namespace DocuSign.PrintDriverApplication
{
	/// <summary>
	/// Interaction logic for ConfirmLastEnvelope.xaml
	/// </summary>
	public partial class ConfirmLastEnvelope : Window, INotifyPropertyChanged
	{
		public ConfirmLastEnvelope()
        {
            // The DataContext is set to the window before the markup loads, so XAML bindings
            // resolve against this window's own properties.
            this.DataContext = this;
			InitializeComponent();
			this.Loaded += new RoutedEventHandler(Window_Loaded);

		}

        //Needs to be Publicly accessible
        #region Properties and events
        public event PropertyChangedEventHandler PropertyChanged;

        bool _toAppend;

        public bool ToAppend
        {
            get
            {
                return _toAppend;
            }
            set
            {
                // The setter raises PropertyChanged only when the value changes, so assigning the
                // current value again notifies nobody.
                if (_toAppend != value)
                {
                    _toAppend = value;
                    OnPropertyChanged("ToAppend");
                }
            }
        }

        bool _printNew;

        public bool PrintNew
        {
            get
            {
                return _printNew;
            }
            set
            {
                if (_printNew != value)
                {
                    _printNew = value;
                    OnPropertyChanged("PrintNew");
                }
            }
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        #region Methods
        protected void btnContinue_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult makes ShowDialog return true and ends the modal loop. WPF
            // throws here if the window was opened with Show instead of ShowDialog.
            this.DialogResult = true;
            this.Close();
        }

        protected void btnCancel_Click(object sender, RoutedEventArgs e)
        {

        }

        void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.Activate();
            ToAppend = true;
            // This raises the notification even when the setter stayed silent because ToAppend was
            // already true.
            OnPropertyChanged("ToAppend");
        }
        #endregion
    }
}
