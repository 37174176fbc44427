/*
 * Code-behind for a WPF window that asks for an email address. The constructor wires three
 * behaviours: a placeholder that shows only while the box is empty, Enter triggering submit, and
 * bringing the window to the foreground once it has loaded. "Not now" and "Don't ask again" each
 * raise their event and then close the window. Submit trims and checks the text with
 * EmailValidator and shows a red status on failure; on success it raises SubmitClicked with the
 * trimmed address and leaves the window open. SetStatus is public, so callers can post further
 * messages into the same status line.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

namespace Fennetec.Addin.SW.UI
{
    public partial class EmailDialog : Window
    {
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        public event EventHandler<string> SubmitClicked;
        public event EventHandler CloseClicked;
        public event EventHandler DontAskAgainClicked;

        public EmailDialog()
        {
            InitializeComponent();

            // Wire placeholder visibility
            EmailBox.TextChanged += (s, e) =>
                PlaceholderText.Visibility = string.IsNullOrEmpty(EmailBox.Text)
                    ? Visibility.Visible
                    : Visibility.Collapsed;

            // Wire Enter key
            EmailBox.KeyDown += (s, e) =>
            {
                // Enter takes the same path as the Submit button; passing null event args works
                // because SubmitBtn_Click never reads them.
                if (e.Key == Key.Return)
                    SubmitBtn_Click(s, null);
            };

            // Force activation after window is fully loaded by the host
            this.Loaded += (s, e) =>
            {
                // The handle is zero until the window has a native window, so the Win32 call is
                // guarded.
                var handle = new WindowInteropHelper(this).Handle;
                if (handle != IntPtr.Zero)
                    SetForegroundWindow(handle);
                this.Activate();
                EmailBox.Focus();
            };
        }

        public void SetStatus(string message, bool isError = false)
        {
            StatusText.Text = message;
            // Both brushes are defined in the window's resources: DangerBrush for errors,
            // MutedBrush otherwise.
            StatusText.Foreground = (SolidColorBrush)this.FindResource(
                isError ? "DangerBrush" : "MutedBrush");
        }

        private void NotNowBtn_Click(object sender, RoutedEventArgs e)
        {
            // The event fires before Close, so handlers run while the dialog is still open.
            CloseClicked?.Invoke(this, EventArgs.Empty);
            this.Close();
        }

        private void DontAskAgainBtn_Click(object sender, RoutedEventArgs e)
        {
            DontAskAgainClicked?.Invoke(this, EventArgs.Empty);
            this.Close();
        }

        private void SubmitBtn_Click(object sender, RoutedEventArgs e)
        {
            var email = EmailBox.Text?.Trim();
            if (!EmailValidator.IsValid(email))
            {
                SetStatus("Please enter a valid email address.", isError: true);
                return;
            }
            // Unlike the other two buttons, a valid submit does not close the window.
            SubmitClicked?.Invoke(this, email);
        }
    }
}
