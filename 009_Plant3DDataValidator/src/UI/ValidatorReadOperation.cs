/*
 * Ties a validation's reads to the drawing and Plant project that were active when it was created,
 * on the dispatcher's thread. The constructor captures the active document, its name and the
 * current project. It builds a scheduler that uses WaitForIdleAsync as the idle proof and
 * ValidateContext as the context check. ValidateContext throws OperationCanceledException as soon
 * as any captured value no longer matches. WaitForIdleAsync polls at application-idle priority
 * until no command is running and the editor is quiescent.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.ProcessPower.PlantInstance;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Plant3DDataValidator.Core;

namespace Plant3DDataValidator.UI
{
    /// <summary>
    /// Reads live Plant data only when AutoCAD is command-free and idle, and
    /// stops as soon as the active drawing or Plant project changes.
    /// </summary>
    internal sealed class ValidatorReadOperation
    {
        private readonly System.Windows.Threading.Dispatcher _dispatcher;
        private readonly Autodesk.AutoCAD.ApplicationServices.Document _document;
        private readonly string _documentName;
        /// <summary>
        /// Compared by reference only, so any different project object counts as a change.
        /// </summary>
        private readonly object _project;
        private readonly CancellationToken _cancellationToken;

        public ValidatorCooperativeReadScheduler Scheduler { get; }

        public ValidatorReadOperation(
            Dispatcher dispatcher,
            CancellationToken cancellationToken)
        {
            // Must be constructed on the dispatcher thread, which the scheduler also captures as
            // its owning thread.
            dispatcher.VerifyAccess();
            _dispatcher = dispatcher;
            _document = AcApp.DocumentManager.MdiActiveDocument;
            // With no active document this stores an empty name, and the later checks pass only
            // while no document stays active.
            _documentName = _document?.Name ?? "";
            _project = PlantApplication.CurrentProject;
            _cancellationToken = cancellationToken;
            Scheduler = new ValidatorCooperativeReadScheduler(
                WaitForIdleAsync,
                ValidateContext,
                cancellationToken);
        }

        public void ValidateContext()
        {
            _dispatcher.VerifyAccess();
            _cancellationToken.ThrowIfCancellationRequested();
            // Switching drawings fails the document reference check, a renamed document fails the
            // name check, and a different project object fails the first check.
            if (!ReferenceEquals(_project, PlantApplication.CurrentProject)
                || !ReferenceEquals(_document, AcApp.DocumentManager.MdiActiveDocument)
                || !string.Equals(
                    _documentName, _document?.Name ?? "",
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new OperationCanceledException(
                    "The active drawing or Plant project changed.");
            }
        }

        private async Task WaitForIdleAsync()
        {
            var completion = new TaskCompletionSource<bool>();
            // Ticks every 40 ms, but only at application-idle priority.
            var timer = new DispatcherTimer(
                DispatcherPriority.ApplicationIdle, _dispatcher)
            {
                // A command or mouse wait can share the AutoCAD UI thread, so
                // only an idle tick with no command in progress completes.
                Interval = TimeSpan.FromMilliseconds(40)
            };
            timer.Tick += (_, __) =>
            {
                try
                {
                    ValidateContext();
                    // With no document the command checks are skipped, so the first tick
                    // completes.
                    if (_document != null
                        && (!string.IsNullOrEmpty(_document.CommandInProgress)
                            || !_document.Editor.IsQuiescent))
                    {
                        return;
                    }
                    timer.Stop();
                    completion.TrySetResult(true);
                }
                catch (Exception ex)
                {
                    // A failed check stops polling and faults the task, so context-change
                    // cancellation reaches the awaiting scheduler.
                    timer.Stop();
                    completion.TrySetException(ex);
                }
            };
            // Cancellation completes the task on the dispatcher at Send priority; the registration
            // is removed when the method exits.
            using var registration = _cancellationToken.Register(
                () => _dispatcher.BeginInvoke(
                    new Action(() => completion.TrySetCanceled()),
                    DispatcherPriority.Send));
            timer.Start();
            // The timer stops whether the wait succeeds, faults or is cancelled.
            try { await completion.Task; }
            finally { timer.Stop(); }
        }
    }
}
