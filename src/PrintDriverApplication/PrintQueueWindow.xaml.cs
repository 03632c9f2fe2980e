using System.ComponentModel;
using System.Windows;
using DocuSign.PrintDriverApplication.ViewModel;

namespace DocuSign.PrintDriverApplication
{
    /// <summary>
    /// Interaction logic for PrintQueueWindow.xaml
    /// </summary>
    public partial class PrintQueueWindow : Window
    {
        public PrintQueueWindow(PrintQueueViewModel printQueueViewModel)
        {
            DataContext = printQueueViewModel;
            InitializeComponent();
        }

        /// <summary>
        /// The main window shows this same instance again after closing it, which WPF refuses for
        /// a closed window, so closing only hides it. On application shutdown WPF ignores the
        /// cancel and closes it.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            e.Cancel = true;
            Hide();
        }
    }
}
