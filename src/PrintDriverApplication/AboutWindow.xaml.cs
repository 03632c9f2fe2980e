/*
 * Shows the application name from resources and the version number from App, and closes when OK is
 * clicked.
 */
using System.Windows;

namespace DocuSign.PrintDriverApplication
{
    /// <summary>
    /// Interaction logic for AboutWindow.xaml
    /// </summary>
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();

            txtAppName.Text = Properties.Resources.AboutWindow_AppName;
            txtVersion.Text = App.GetVersionNumber();
        }

        private void Ok_OnClick(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
