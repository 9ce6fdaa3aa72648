/*
 * Runs a counterpart scan of the project on the UI thread inside a modal progress window, and
 * keeps the window responsive by pumping the dispatcher from the scanner's progress callback. Scan
 * creates the window, shows it modally through AutoCAD, then rethrows any captured error, or
 * returns null after cancellation and the snapshot otherwise. The scan starts when the content is
 * first rendered. While it runs, closing the window is refused and turned into a cancellation
 * request. A finally block clears the running flag and then closes the window.
 */
using System;

using System.Threading;

using System.Windows;

using System.Windows.Controls;

using System.Windows.Threading;

using Plant3DToolkit.Matching;

using Plant3DToolkit.Matching.Plant;



namespace Plant3DDataManager.UI;



// Modal progress window for the project scan behind cross navigation.

// Cancelling or closing the window stops the scan.

internal sealed class CrossNavigationScanWindow : Window

{

    /// <summary>
    /// Scan disposes this source once the modal window has returned.
    /// </summary>
    private readonly CancellationTokenSource _cancellation = new();

    private readonly TextBlock _status = new()

    {

        Text = "Reading project components…",

        TextWrapping = TextWrapping.Wrap,

        Margin = new Thickness(0, 8, 0, 12)

    };



    /// <summary>
    /// True only while ScanCounterparts is executing; the Closing handler checks it to decide
    /// whether a close must wait.
    /// </summary>
    private bool _running;

    private MatchingProjectSnapshot? _snapshot;

    private Exception? _error;



    private CrossNavigationScanWindow(MatchObject source)

    {

        Plant3DToolkit.UI.ToolkitWindowTheme.Attach(this);
        Title = "Find corresponding component";

        Width = 520;

        Height = 210;

        MinWidth = 420;

        MinHeight = 210;

        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        StackPanel root = new() { Margin = new Thickness(20) };

        Content = root;

        root.Children.Add(_status);

        root.Children.Add(new ProgressBar

        {

            IsIndeterminate = true,

            Height = 8,

            Margin = new Thickness(0, 0, 0, 12)

        });

        Button cancel = new()

        {

            Content = "Cancel",

            IsCancel = true,

            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,

            Padding = new Thickness(16, 6, 16, 6)

        };

        root.Children.Add(cancel);

        cancel.Click += (_, _) => _cancellation.Cancel();

        // The window cannot close mid-scan; the request only cancels, and the next progress
        // callback throws, which reaches the finally block that closes the window for real.
        Closing += (_, e) =>

        {

            if (_running)

            {

                _cancellation.Cancel();

                e.Cancel = true;

                _status.Text = "Cancelling…";

            }

        };

        ContentRendered += (_, _) =>

        {

            // ContentRendered can fire more than once, and this guard keeps the scan from starting
            // again.
            if (_running || _snapshot is not null) return;

            _running = true;

            try

            {

                System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();

                _snapshot = MatchingProjectScanner.ScanCounterparts(source, p =>

                {

                    _cancellation.Token.ThrowIfCancellationRequested();

                    // Throttles pumping to once every 80 ms or more. Callbacks that arrive sooner
                    // return after only the cancellation check.
                    if (clock.ElapsedMilliseconds < 80) return;

                    _status.Text = "Reading components: " + p.Message;

                    // Let the dispatcher process pending work so the status

                    // text and the Cancel button stay responsive.

                    DispatcherFrame frame = new();

                    // At Background priority this callback runs after pending input and rendering,
                    // then ends the nested frame so PushFrame returns.
                    Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)(() => frame.Continue = false));

                    Dispatcher.PushFrame(frame);

                    clock.Restart();

                    // Checked again because a Cancel click may have been handled inside the pumped
                    // frame.
                    _cancellation.Token.ThrowIfCancellationRequested();

                }, _cancellation.Token);

            }

            catch (OperationCanceledException)

            {

                // Cancellation is not recorded as an error; the finally block still closes the
                // window, and Scan returns null.
                return;

            }

            catch (Exception ex)

            {

                // The exception is kept and rethrown by Scan after the modal loop ends, rather
                // than escaping from the event handler.
                _error = ex;

            }

            finally

            {

                _running = false;

                // _running is already false here, so the Closing handler lets this close go
                // through.
                Close();

            }

        };

    }



    public static MatchingProjectSnapshot? Scan(MatchObject source)

    {

        CrossNavigationScanWindow window = new(source);

        try

        {

            Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(window);

            if (window._error is not null) throw window._error;

            // A cancellation request yields null even if a snapshot exists.
            return window._cancellation.IsCancellationRequested ? null : window._snapshot;

        }

        finally { window._cancellation.Dispose(); }

    }

}
