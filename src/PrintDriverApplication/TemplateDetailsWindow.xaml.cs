/*
 * Shows a template's name, last-modified date, document and page counts, and description in a
 * window that the OK button closes.
 */
using System.Windows;
using System.Windows.Controls;

namespace DocuSign.PrintDriverApplication
{
    /// <summary>
    /// Interaction logic for TemplateDetailsWindow.xaml
    /// </summary>
    public partial class TemplateDetailsWindow : Window
    {
        public TemplateDetailsWindow(string templateName, string lastModifiedDate, int numDocuments, int numPages, string description)
        {
            InitializeComponent();

            lblName.Content = templateName;
            lblLastModifiedDate.Content = lastModifiedDate;
            // The integer counts are set as label content and shown through their default text
            // conversion, with no formatting.
            lblDocumentCount.Content = numDocuments;
            lblPageCount.Content = numPages;
            tbDescription.Text = description;
        }

        private void Ok_OnClick(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
