using System;
using System.Windows;
using System.Windows.Interop;
using SOLRONIX;

namespace Security.Windows
{
    internal partial class BugReportWindow : Window
    {
        internal BugReportWindow()
        {
            InitializeComponent();
            SetRevitAsOwner();
        }

        private void SetRevitAsOwner()
        {
            try
            {
                if (Globals.MainWindowHandle != IntPtr.Zero)
                {
                    var helper = new WindowInteropHelper(this);
                    helper.Owner = Globals.MainWindowHandle;
                }
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
            }
        }

        private async void Send_Click(object sender, RoutedEventArgs e)
        {
            string message = MessageTextBox.Text?.Trim();
            if (string.IsNullOrWhiteSpace(message))
            {
                ResultText.Text = "Bitte den Fehler beschreiben.";
                return;
            }

            bool includeLogFile = IncludeLogFileBox.IsChecked == true;

            SendButton.IsEnabled = false;
            ResultText.Text = "Wird gesendet...";

            try
            {
                ServerResponseBase response = await LicenseService.SendBugReportAsync(message, includeLogFile);

                if (response.Success)
                {
                    ResultText.Text = "Fehlerbericht gesendet. " + response.Message;
                    CancelButton.Content = "Schließen";
                    return;
                }

                ResultText.Text = "Fehlerbericht nicht gesendet: " + response.Message + " (" + response.Code + ")";
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
                ResultText.Text = ex.Message;
            }

            SendButton.IsEnabled = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
