using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Plant3DInteractiveExport.ThreeD
{
    /// <summary>
    /// Modeless progress for the 3D export. Cancel makes the next report throw
    /// OperationCanceledException, which the command turns into "destination not changed".
    /// </summary>
    public sealed class ExportProgressWindow : Window, IDisposable
    {
        private readonly TextBlock status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
        private readonly ProgressBar bar = new ProgressBar { Height = 16, Minimum = 0, Maximum = 100 };
        private readonly TextBlock warning = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Collapsed };
        private bool cancelled;
        private bool closed;

        public ExportProgressWindow()
        {
            Title = "3D export";
            Width = 420;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            var cancel = new Button { Content = "Cancel", MinWidth = 80, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
            cancel.Click += (_, _) => { cancelled = true; status.Text = "Cancelling…"; };
            var panel = new StackPanel { Margin = new Thickness(14) };
            panel.Children.Add(status);
            panel.Children.Add(bar);
            panel.Children.Add(warning);
            panel.Children.Add(cancel);
            Content = panel;
            Closed += (_, _) => { closed = true; cancelled = true; };
            Show();
        }

        /// <summary>Shows a step and its percentage (null: no percentage known).</summary>
        public void Report(string message, double? percent)
        {
            if (cancelled) throw new OperationCanceledException("3D export cancelled.");
            if (closed) return;
            status.Text = message ?? "";
            bar.IsIndeterminate = !percent.HasValue;
            if (percent.HasValue) bar.Value = Math.Max(0, Math.Min(100, percent.Value));
            // Export runs on the UI thread; letting queued rendering and input run keeps the
            // window painted and the Cancel button responsive.
            Dispatcher.Invoke(DispatcherPriority.Background, new Action(() => { }));
        }

        /// <summary>Notes that the model passed one million triangles.</summary>
        public void WarnLargeModel(long triangles)
        {
            if (closed) return;
            warning.Text = string.Format("Large model: {0:N0} triangles so far. Export and opening the file can take longer and need much memory.", triangles);
            warning.Visibility = Visibility.Visible;
        }

        public void Dispose()
        {
            if (closed) return;
            closed = true;
            Close();
        }
    }
}
