/*
 * A modal license dialog that shows resource text through a binding to its own Text property.
 * Accept returns true, and Decline returns false only after a Yes/No confirmation.
 */
using System.ComponentModel;
using System.Windows;

namespace DocuSign.PrintDriverApplication
{
	public partial class LicenseAgreementWindow : Window, INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;

		private string _text;
		public string Text
		{
			get
			{
				return _text;
			}

			set
			{
				if(_text != value)
				{
					_text = value;
					this.OnPropertyChanged("Text");
				}
			}
		}

		public LicenseAgreementWindow()
		{
			InitializeComponent();
			this.DataContext = this;

			// Text is assigned after the DataContext is set, and its setter raises
			// PropertyChanged, so the bound view picks up the text.
			Text = Properties.Resources.LicenseAgreementWindow_Text;
		}

		protected virtual void OnPropertyChanged(string propertyName)
		{
			if (this.PropertyChanged != null)
			{
				this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}

		private void AcceptButton_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = true;
			this.Close();
		}

		private void DeclineButton_Click(object sender, RoutedEventArgs e)
		{
			// Answering No keeps the dialog open.
			if(MessageBox.Show(Properties.Resources.LicenseAgreementWindow_CancelConfirm, Properties.Resources.LicenseAgreementWindow_Title, MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.Yes)
			{
				DialogResult = false;
				this.Close();
			}
		}
	}
}
