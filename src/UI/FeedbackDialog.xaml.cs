/*
 * Code-behind for the feedback dialog UIManager opens from the panel's bug button. The e-mail box
 * is pre-filled with the address telemetry already knows. Submit raises SubmitClicked with the
 * description and leaves the window open, so the caller can post a status and close it; an empty
 * description or an entered but invalid address only shows a red status. Close raises
 * CloseClicked and closes the window.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace Fennetec.Addin.SW.UI
{
    public partial class FeedbackDialog : Window
    {
        public event EventHandler<string> SubmitClicked;
        public event EventHandler CloseClicked;

        public FeedbackDialog(string email)
        {
            InitializeComponent();
            EmailBox.Text = email ?? "";
            Loaded += (s, e) => FeedbackBox.Focus();
        }

        /// <summary>The e-mail address as entered, trimmed.</summary>
        public string EmailText => EmailBox.Text?.Trim();

        public void SetStatus(string message, bool isError = false)
        {
            StatusText.Text = message;
            StatusText.Foreground = (SolidColorBrush)this.FindResource(
                isError ? "DangerBrush" : "MutedBrush");
        }

        private void SubmitBtn_Click(object sender, RoutedEventArgs e)
        {
            var feedback = FeedbackBox.Text?.Trim();
            if (string.IsNullOrEmpty(feedback))
            {
                SetStatus("Please describe the problem.", isError: true);
                return;
            }
            var email = EmailText;
            if (!string.IsNullOrEmpty(email) && !EmailValidator.IsValid(email))
            {
                SetStatus("Please enter a valid email address.", isError: true);
                return;
            }
            SubmitClicked?.Invoke(this, feedback);
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            CloseClicked?.Invoke(this, EventArgs.Empty);
            this.Close();
        }
    }
}
