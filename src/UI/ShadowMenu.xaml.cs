/*
 * Code-behind for the floating suggestion panel UIManager runs on its STA thread. It holds the
 * suggestion list and the index of the current one, shows the constraint status pill and the
 * update banner, and raises one event per button. Prev and Next move the index first and raise
 * their event only when it moved, so handlers read the new current suggestion. The panel is owned
 * by the SolidWorks main window and sits at its top-right corner.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Fennetec.Addin.SW.Python;

namespace Fennetec.Addin.SW.UI
{
    public partial class ShadowMenu : Window
    {
        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);

        private struct RECT
        {
            public int Left, Top, Right, Bottom;
        }

        // Distance from the SolidWorks window's top-right corner, in device-independent units.
        private const double CornerMargin = 60;

        public event EventHandler AcceptClicked;
        public event EventHandler CancelClicked;
        public event EventHandler PrevClicked;
        public event EventHandler NextClicked;
        public event EventHandler CloseClicked;
        public event EventHandler DofClicked;
        public event EventHandler BugClicked;

        private List<SuggestionReference> _suggestions = new List<SuggestionReference>();
        private int _index;
        private IntPtr _swHwnd;

        public ShadowMenu()
        {
            InitializeComponent();
            Refresh();
        }

        public void SetSolidWorksOwner(IntPtr swHwnd)
        {
            if (swHwnd == IntPtr.Zero) return;
            new WindowInteropHelper(this).Owner = swHwnd;
        }

        public void PositionRelativeToSolidWorks(IntPtr swHwnd)
        {
            _swHwnd = swHwnd;
            if (swHwnd == IntPtr.Zero || !GetWindowRect(swHwnd, out RECT rect)) return;
            // GetWindowRect gives device pixels; WPF positions in device-independent units.
            var dpi = VisualTreeHelper.GetDpi(this);
            Left = rect.Right / dpi.DpiScaleX - Width - CornerMargin;
            Top = rect.Top / dpi.DpiScaleY + CornerMargin;
        }

        public void ResetPosition() => PositionRelativeToSolidWorks(_swHwnd);

        public void SetStatus(string message)
        {
            StatusText.Text = message;
        }

        public void SetSuggestions(List<SuggestionReference> suggestions)
        {
            _suggestions = suggestions ?? new List<SuggestionReference>();
            _index = 0;
            Refresh();
        }

        public SuggestionReference GetCurrentSuggestion()
        {
            return _index >= 0 && _index < _suggestions.Count ? _suggestions[_index] : null;
        }

        public void ClearSuggestions() => SetSuggestions(null);

        /// <summary>Moves to the previous suggestion; false when already at the first.</summary>
        public bool NavigatePrev()
        {
            if (_index <= 0) return false;
            _index--;
            Refresh();
            return true;
        }

        /// <summary>Moves to the next suggestion; false when already at the last.</summary>
        public bool NavigateNext()
        {
            if (_index >= _suggestions.Count - 1) return false;
            _index++;
            Refresh();
            return true;
        }

        /// <summary>
        /// fullyConstrained is true for a fully constrained sketch; otherwise the pill shows how
        /// many points are under-constrained.
        /// </summary>
        public void SetConstraintStatus(bool fullyConstrained, int underconstrainedCount)
        {
            StatusPillText.Text = fullyConstrained
                ? "Fully constrained"
                : $"{underconstrainedCount} under-constrained";
            StatusPill.Background = (Brush)FindResource(fullyConstrained ? "OkBrush" : "WarnBrush");
        }

        public void ShowUpdateBanner(string message)
        {
            UpdateBannerText.Text = message;
            UpdateBanner.Visibility = Visibility.Visible;
        }

        public void HideUpdateBanner()
        {
            UpdateBanner.Visibility = Visibility.Collapsed;
        }

        private void Refresh()
        {
            var current = GetCurrentSuggestion();
            SuggestionText.Text = current?.Name ?? "No suggestions";
            CounterText.Text = _suggestions.Count > 0 ? $"{_index + 1} / {_suggestions.Count}" : "";
            AcceptBtn.IsEnabled = current != null;
            CancelBtn.IsEnabled = current != null;
            PrevBtn.IsEnabled = _index > 0;
            NextBtn.IsEnabled = _index < _suggestions.Count - 1;
        }

        private void AcceptBtn_Click(object sender, RoutedEventArgs e) => AcceptClicked?.Invoke(this, EventArgs.Empty);
        private void CancelBtn_Click(object sender, RoutedEventArgs e) => CancelClicked?.Invoke(this, EventArgs.Empty);
        private void DofBtn_Click(object sender, RoutedEventArgs e) => DofClicked?.Invoke(this, EventArgs.Empty);
        private void BugBtn_Click(object sender, RoutedEventArgs e) => BugClicked?.Invoke(this, EventArgs.Empty);

        private void PrevBtn_Click(object sender, RoutedEventArgs e)
        {
            if (NavigatePrev()) PrevClicked?.Invoke(this, EventArgs.Empty);
        }

        private void NextBtn_Click(object sender, RoutedEventArgs e)
        {
            if (NavigateNext()) NextClicked?.Invoke(this, EventArgs.Empty);
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            // UIManager treats a close as a reject; the panel itself only hides.
            CloseClicked?.Invoke(this, EventArgs.Empty);
            Hide();
        }

        /// <summary>
        /// The title-bar close button acts like the panel's own: the window is hidden, not
        /// destroyed, so UIManager can show it again.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            e.Cancel = true;
            CloseBtn_Click(this, null);
        }
    }
}
