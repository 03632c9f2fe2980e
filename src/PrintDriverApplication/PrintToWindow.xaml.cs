using System.Windows;
using System.Windows.Controls;
using DocuSign.PrinterDriverApplication;
using DocuSign.PrintDriverApplication.Model;

namespace DocuSign.PrintDriverApplication
{
    /// <summary>
    /// Interaction logic for PrintToWindow.xaml
    /// </summary>
    public partial class PrintToWindow : Window
    {
        public PrintJob Job { get; set; }

        /// <summary>
        /// The template window opened for an existing template; null while none is open.
        /// </summary>
        public TemplateWindow TemplateWindow { get; private set; }

        /// <summary>
        /// Shadows Window.DialogResult, which WPF allows only under ShowDialog; this window is
        /// shown with Show() and its owner reads the result in Closing.
        /// </summary>
        public new bool? DialogResult { get; set; }

        public PrintToWindow(PrintJob job)
        {
            InitializeComponent();
            Job = job;
            txtJobName.Text = job.Name;

            // Adding is offered only when there is a last envelope, and the template choices only
            // when the account may create and change templates.
            if (App.User.LastEnvelope == null)
            {
                rbLastEnvelope.Visibility = Visibility.Collapsed;
            }
            else if (App.User.LastEnvelope.IsTemplate)
            {
                rbLastEnvelope.Content = "Add to the last template";
            }
            if (!CanManageTemplates())
            {
                rbNewTemplate.Visibility = Visibility.Collapsed;
                rbExistingTemplate.Visibility = Visibility.Collapsed;
            }

            RadioButton selected;
            switch (App.RegistryService.DefaultPrintAction)
            {
                case PrintAction.Sign:
                    selected = rbSign;
                    break;
                case PrintAction.SendToExistingEnvelope:
                    selected = rbLastEnvelope;
                    break;
                case PrintAction.SendToNewTemplate:
                    selected = rbNewTemplate;
                    break;
                case PrintAction.SendToExistingTemplate:
                    selected = rbExistingTemplate;
                    break;
                default:
                    selected = rbNewEnvelope;
                    break;
            }
            // A default that is not offered here falls back to a new envelope.
            if (selected.Visibility != Visibility.Visible)
            {
                selected = rbNewEnvelope;
            }
            selected.IsChecked = true;
        }

        /// <summary>
        /// The account's canManageTemplates setting: "create" and "share" allow making and
        /// changing templates, "use" and "none" do not.
        /// </summary>
        private static bool CanManageTemplates()
        {
            string permissions = App.User.CurrentAccount.TemplatePermissions;
            return permissions == "create" || permissions == "share";
        }

        private void btnContinue_Click(object sender, RoutedEventArgs e)
        {
            bool isPrintToLast = rbLastEnvelope.IsChecked == true;

            if (rbSign.IsChecked == true)
            {
                Job.Type = PrintAction.Sign;
            }
            else if (rbNewEnvelope.IsChecked == true)
            {
                Job.Type = PrintAction.SendToNewEnvelope;
            }
            else if (rbNewTemplate.IsChecked == true)
            {
                Job.Type = PrintAction.SendToNewTemplate;
            }
            else if (isPrintToLast && !App.User.LastEnvelope.IsTemplate)
            {
                Job.Type = PrintAction.SendToExistingEnvelope;
            }
            else
            {
                // An existing template, or a last envelope that is a template, whose id the job
                // keeps. The template window sets this window's result and closes it; its Back
                // shows this window again.
                if (isPrintToLast)
                {
                    Job.EnvelopeId = App.User.LastEnvelope.Id;
                }
                TemplateWindow = new TemplateWindow(this, Job, isPrintToLast);
                TemplateWindow.Closed += (s, args) => TemplateWindow = null;
                TemplateWindow.Show();
                Hide();
                return;
            }

            DialogResult = true;
            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
