/*
 * Shows the planned writes of a sync result with a count and a trimmed summary, and restores the
 * window's placement under a fixed key. Through ApplyRequested and DialogResult it tells the
 * caller whether the user chose Apply. When nothing is planned, a footer explains this and Apply
 * is disabled.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;

namespace Plant3DDataBridge.UI
{
    /// <summary>
    /// Read-only preview of the planned writes. Apply sets ApplyRequested
    /// and closes with DialogResult = true so the caller can perform the sync.
    /// </summary>
    public partial class PreviewWindow : Window
    {
        /// <summary>
        /// Stays false unless Apply is clicked, so closing the window any other way means the sync
        /// should not be applied.
        /// </summary>
        public bool ApplyRequested { get; private set; } = false;

        public PreviewWindow(Sync.SyncResult result)
        {
            Plant3DToolkit.UI.WindowPlacementStore.Attach(this, "Plant3DDataBridge.PreviewWindow");
            InitializeComponent();
            Grid.ItemsSource = result.PlannedChanges;
            CountText.Text = $"{result.PlannedChanges.Count} planned write(s)";
            SummaryText.Text = result.Format().Trim();

            // An empty plan leaves Cancel as the only button that closes the window.
            if (result.PlannedChanges.Count == 0)
            {
                FooterText.Text = "No changes would be made by the current configuration.";
                ApplyButton.IsEnabled = false;
            }
        }

        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            ApplyRequested = true;
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            ApplyRequested = false;
            DialogResult = false;
            Close();
        }
    }
}
