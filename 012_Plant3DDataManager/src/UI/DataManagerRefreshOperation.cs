/*
 * Adapts the cooperative read scheduler to the Data Manager's dispatcher. At construction it
 * captures the active document, that document's name and the current Plant project, then passes
 * the scheduler two callbacks: one that waits for an idle editor and one that checks context.
 * ValidateContext throws OperationCanceledException when the token is cancelled or any captured
 * value no longer matches. WaitForIdleAsync polls on a 40 ms ApplicationIdle timer until no
 * command is running and the editor is quiescent. Validation also runs on every poll, so a context
 * change ends the wait with an exception.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.ProcessPower;
using Autodesk.ProcessPower.PlantInstance;
using Plant3DDataManager.Core;

namespace Plant3DDataManager.UI;

// Couples the cooperative read scheduler to the Data Manager's dispatcher:
// reads wait for an idle editor and stop when the active drawing or Plant
// project changes.
internal sealed class DataManagerRefreshOperation
{
    private readonly Dispatcher _dispatcher;
    private readonly Document? _document;
    private readonly string _documentName;
    private readonly object? _project;
    private readonly CancellationToken _cancellationToken;

    /// <summary>
    /// Must be constructed on the dispatcher's thread; VerifyAccess throws otherwise.
    /// </summary>
    public DataManagerRefreshOperation(Dispatcher dispatcher, CancellationToken cancellationToken)
    {
        dispatcher.VerifyAccess();
        _dispatcher = dispatcher;
        _document = Application.DocumentManager.MdiActiveDocument;
        // With no active document the captured name is empty, which matches later only while there
        // is still no document.
        _documentName = _document?.Name ?? "";
        _project = PlantApplication.CurrentProject;
        _cancellationToken = cancellationToken;
        Scheduler = new CooperativeReadScheduler(WaitForIdleAsync, ValidateContext, cancellationToken);
    }

    public CooperativeReadScheduler Scheduler { get; }

    public void ValidateContext()
    {
        _dispatcher.VerifyAccess();
        _cancellationToken.ThrowIfCancellationRequested();
        // Reference checks catch a switched document or project. The name check also catches the
        // same document object under a new name, ignoring case, so "A.dwg" and "a.dwg" count as
        // the same name.
        if (!ReferenceEquals(_project, PlantApplication.CurrentProject) ||
            !ReferenceEquals(_document, Application.DocumentManager.MdiActiveDocument) ||
            !string.Equals(_documentName, _document?.Name ?? "", StringComparison.OrdinalIgnoreCase))
        {
            throw new OperationCanceledException("The active drawing or Plant project changed.");
        }
    }

    private async Task WaitForIdleAsync()
    {
        TaskCompletionSource<bool> idle = new();
        // At ApplicationIdle priority each tick runs only after the dispatcher has handled all
        // higher-priority work.
        DispatcherTimer timer = new(DispatcherPriority.ApplicationIdle, _dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(40)
        };
        timer.Tick += (_, _) =>
        {
            try
            {
                ValidateContext();
                // With no document the wait finishes on the first tick that passes validation.
                if (_document != null &&
                    (!string.IsNullOrEmpty(_document.CommandInProgress) || !_document.Editor.IsQuiescent)) return;
                timer.Stop();
                idle.TrySetResult(true);
            }
            catch (Exception ex)
            {
                timer.Stop();
                idle.TrySetException(ex);
            }
        };
        using CancellationTokenRegistration registration = _cancellationToken.Register(
            () => _dispatcher.BeginInvoke(
                new Action(() => idle.TrySetCanceled()),
                DispatcherPriority.Send));
        // The token registration ends the wait as cancelled straight away on the dispatcher
        // thread, without waiting for a tick, and is disposed when the method ends.
        try
        {
            timer.Start();
            // Continuing on the captured context returns the caller to the dispatcher thread,
            // where ValidateContext's VerifyAccess will pass.
            await idle.Task.ConfigureAwait(true);
        }
        finally { timer.Stop(); }
    }
}
