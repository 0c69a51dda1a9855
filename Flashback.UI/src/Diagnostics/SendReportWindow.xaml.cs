using System.ComponentModel;
using System.Windows;

namespace Flashback.UI.Diagnostics
{
    /// <summary>
    /// The "Send feedback" window; UiManager sets its DataContext to a SendReportWindowViewModel and
    /// shows it as a dialog. Send runs the view model's Send; the window stays open to show the
    /// outcome and closes with Close (not while sending).
    /// </summary>
    public partial class SendReportWindow
    {
        public SendReportWindow()
        {
            InitializeComponent();
            Loaded += (s, e) => descriptionBox.Focus();
        }

        public SendReportWindowViewModel ViewModel => DataContext as SendReportWindowViewModel;

        private async void Send_OnClick(object sender, RoutedEventArgs e)
        {
            var viewModel = ViewModel;
            if (viewModel == null)
            {
                return;
            }

            await viewModel.Send();
            if (viewModel.IsSent)
            {
                closeButton.Focus();
            }
        }

        private void Close_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_OnPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                e.Handled = true;
                Close();
            }
        }

        private void Window_OnClosing(object sender, CancelEventArgs e)
        {
            // The sending goes on in the background otherwise, and its outcome would not be seen.
            if (ViewModel?.IsSending == true)
            {
                e.Cancel = true;
            }
        }
    }
}
