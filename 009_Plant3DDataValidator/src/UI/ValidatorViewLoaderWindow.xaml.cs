/*
 * A loading dialog for a saved validator view. Callers report progress through SetIndeterminate or
 * SetProgress, then call MarkComplete to close or SetFailed to keep it open with an error. While
 * loading is still running, the Close button raises CancelRequested before closing.
 */
using System;
using System.Windows;

namespace Plant3DDataValidator.UI
{
    public partial class ValidatorViewLoaderWindow : Window
    {
        /// <summary>
        /// Starts true and is cleared on completion or failure, so closing afterwards does not
        /// request a cancel.
        /// </summary>
        private bool _running = true;
        internal event Action? CancelRequested;
        public ValidatorViewLoaderWindow(string viewName)
        {
            InitializeComponent();
            TitleText.Text = "Loading '" + viewName + "'";
        }

        internal void SetIndeterminate(string phase, string detail = "")
        {
            ProgressBar.IsIndeterminate = true;
            PhaseText.Text = phase;
            DetailText.Text = detail;
        }

        internal void SetProgress(string phase, int current, int total, string detail = "")
        {
            // A total of zero or less switches to an indeterminate bar and leaves Maximum and
            // Value as they were.
            ProgressBar.IsIndeterminate = total <= 0;
            if (total > 0)
            {
                ProgressBar.Maximum = Math.Max(1, total);
                // Example: current 150 with total 100 shows a full bar at 100.
                ProgressBar.Value = MathCompatibility.Clamp(current, 0, total);
            }
            PhaseText.Text = phase;
            DetailText.Text = detail;
        }

        internal void SetFailed(string message)
        {
            // The dialog stays open after a failure until the user closes it.
            _running = false;
            ProgressBar.IsIndeterminate = false;
            ProgressBar.Value = 0;
            TitleText.Text = "Validator view could not be loaded";
            PhaseText.Text = message;
            DetailText.Text = "Close this dialog and review the saved view or its data sources.";
            CloseButton.Content = "Close";
        }

        internal void MarkComplete()
        {
            _running = false;
            Close();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            if (_running)
                CancelRequested?.Invoke();
            Close();
        }
    }
}
