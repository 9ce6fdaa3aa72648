/*
 * Collects the ids of Part objects appended to the active drawing while a user command runs and,
 * once the drawing is idle, hands them to WeldNumberLocker.NumberNewWelds. Document and command
 * events fill per-document state: Before holds the capture of the running command,
 * CompletedCommands marks that a captured command has ended, and Pending holds the ids waiting to
 * be numbered. Idle drains Pending under a document lock, retrying whatever the call does not
 * report as resolved. The static _processing flag makes every handler ignore events raised while
 * numbering runs. Initialize must run before any of this, and Terminate undoes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.ProcessPower.PnP3dObjects;
using PlantInstance = Autodesk.ProcessPower.PlantInstance;
namespace WeldManager.Core;

public static class WeldAutomation
{
    /// <summary>
    /// Attached documents; Attach returns early on a document already here, so handlers are never
    /// subscribed twice.
    /// </summary>
    private static readonly HashSet<Document> Documents = [];
    private static readonly Dictionary<Document, Capture> Before = [];
    private static readonly Dictionary<Document, PendingCapture> Pending = [];
    private static readonly Dictionary<Document, string> CompletedCommands = [];
    /// <summary>
    /// Makes repeated Initialize or Terminate calls no-ops.
    /// </summary>
    private static bool _started;
    private static bool _processing;

    public static void Initialize()
    {
        if (_started) return;
        _started = true;
        foreach (Document item in Application.DocumentManager) Attach(item);
        Application.DocumentManager.DocumentCreated += Created;
        Application.DocumentManager.DocumentToBeDestroyed += Destroyed;
        Application.Idle += Idle;
    }

    public static void Terminate()
    {
        if (!_started) return;
        Application.DocumentManager.DocumentCreated -= Created;
        Application.DocumentManager.DocumentToBeDestroyed -= Destroyed;
        Application.Idle -= Idle;
        // Copied with ToList because Detach removes each document from the set being iterated.
        foreach (var item in Documents.ToList()) Detach(item);
        Before.Clear();
        Pending.Clear();
        CompletedCommands.Clear();
        _started = false;
    }

    private static void Created(object? sender, DocumentCollectionEventArgs e) => Attach(e.Document);
    private static void Destroyed(object? sender, DocumentCollectionEventArgs e) => Detach(e.Document);
    private static void Attach(Document doc)
    {
        if (!Documents.Add(doc)) return;
        doc.CommandWillStart += Starting;
        doc.CommandEnded += Ended;
        doc.CommandCancelled += Ended;
        doc.CommandFailed += Failed;
        doc.Database.ObjectAppended += Appended;
    }

    private static void Detach(Document doc)
    {
        doc.CommandWillStart -= Starting;
        doc.CommandEnded -= Ended;
        doc.CommandCancelled -= Ended;
        doc.CommandFailed -= Failed;
        doc.Database.ObjectAppended -= Appended;
        Documents.Remove(doc);
        Before.Remove(doc);
        Pending.Remove(doc);
        CompletedCommands.Remove(doc);
    }

    private static void Starting(object? sender, CommandEventArgs e)
    {
        // Only commands in the active document are tracked, and none started by the numbering
        // itself.
        if (_processing || sender is not Document doc || !ReferenceEquals(doc, Application.DocumentManager.MdiActiveDocument)) return;
        var command = e.GlobalCommandName.ToUpperInvariant();
        // A new top-level command ends the window in which appends made after the previous command
        // are still queued.
        if (!Before.ContainsKey(doc)) CompletedCommands.Remove(doc);
        // Undo-style commands discard all state, so objects they restore or remove are never
        // numbered.
        if (command is "UNDO" or "U" or "REDO" or "MREDO" or "OOPS")
        {
            Pending.Remove(doc);
            Before.Remove(doc);
            CompletedCommands.Remove(doc);
            return;
        }
        // A command started while another is captured keeps the outer capture; its appends join
        // the outer set.
        if (Before.ContainsKey(doc)) return;

        try
        {
            var project = PlantInstance.PlantApplication.CurrentProject?.ProjectFolderPath;
            if (string.IsNullOrWhiteSpace(project) || !WeldSettings.Load().AutoNumberNewWelds)
            {
                Pending.Remove(doc);
                return;
            }
            // Ids queued under a different project folder are dropped.
            if (Pending.TryGetValue(doc, out var oldPending) && oldPending.Project != project) Pending.Remove(doc);
            if (command.StartsWith("WM_", StringComparison.Ordinal) ||
                command.StartsWith("WELDMANAGER_", StringComparison.Ordinal)) return;
            Before[doc] = new Capture(project!, [], command);
        }
        catch (Exception x) { doc.Editor.WriteMessage($"\nWeld automation skipped: {x.Message}\n"); }
    }

    private static void Appended(object? sender, ObjectEventArgs e)
    {
        if (_processing || e.DBObject is not Part part || part.ObjectId.IsNull) return;
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc is null || sender is not Database db || !ReferenceEquals(db, doc.Database)) return;
        // During a captured command the id only joins the capture; queueing waits for Ended.
        if (Before.TryGetValue(doc, out var capture))
        {
            capture.Objects.Add(part.ObjectId);
            return;
        }
        // Parts appended after a captured command ends, with no command running and the project
        // unchanged, are queued directly.
        if (string.IsNullOrWhiteSpace(doc.CommandInProgress) && CompletedCommands.TryGetValue(doc, out var completedProject) &&
            completedProject == PlantInstance.PlantApplication.CurrentProject?.ProjectFolderPath)
        {
            if (!Pending.TryGetValue(doc, out var pending) || pending.Project != completedProject)
                Pending[doc] = pending = new PendingCapture(completedProject, new WeldAutomationPending<ObjectId>());
            pending.Objects.Queue(new[] { part.ObjectId });
        }
    }

    private static void Failed(object? sender, CommandEventArgs e)
    {
        // A failed command drops its capture without queueing anything.
        if (sender is Document doc && Before.TryGetValue(doc, out var capture) &&
            capture.Command.Equals(e.GlobalCommandName, StringComparison.OrdinalIgnoreCase)) Before.Remove(doc);
    }

    private static void Ended(object? sender, CommandEventArgs e)
    {
        if (sender is not Document doc || !Before.TryGetValue(doc, out var capture)) return;
        // Ended events of nested commands are ignored so that only the command that opened the
        // capture closes it; cancelled commands arrive here too and still queue their objects.
        if (!capture.Command.Equals(e.GlobalCommandName, StringComparison.OrdinalIgnoreCase)) return;
        Before.Remove(doc);
        try
        {
            // If the project changed during the command, the captured ids are discarded.
            if (capture.Project != PlantInstance.PlantApplication.CurrentProject?.ProjectFolderPath) return;
            CompletedCommands[doc] = capture.Project;
            if (capture.Objects.Count == 0) return;
            if (!Pending.TryGetValue(doc, out var pending) || pending.Project != capture.Project)
                Pending[doc] = pending = new PendingCapture(capture.Project, new WeldAutomationPending<ObjectId>());
            pending.Objects.Queue(capture.Objects);
        }
        catch (Exception x) { doc.Editor.WriteMessage($"\nWeld automation skipped: {x.Message}\n"); }
    }

    private static void Idle(object? sender, EventArgs e)
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (_processing || doc is null || !Pending.TryGetValue(doc, out var pending) ||
            !string.IsNullOrWhiteSpace(doc.CommandInProgress)) return;
        try
        {
            // Returns false when less than 500 ms have passed since the last attempt; the finally
            // block still runs.
            if (!pending.Objects.TryBeginAttempt(DateTime.UtcNow)) return;
            if (pending.Project != PlantInstance.PlantApplication.CurrentProject?.ProjectFolderPath ||
                !WeldSettings.Load().AutoNumberNewWelds || !Commands.CheckLicense())
            {
                Pending.Remove(doc);
                return;
            }

            // Set before numbering so appends and commands it causes are not captured again.
            _processing = true;
            using var locked = doc.LockDocument();
            // The third argument is true only on the first and the twentieth attempt; the returned
            // ids are removed from the queue.
            pending.Objects.Complete(WeldNumberLocker.NumberNewWelds(
                doc, pending.Objects.Objects, pending.Objects.Attempts == 1 || pending.Objects.Exhausted));
            if (pending.Objects.Exhausted && !pending.Objects.Finished)
                doc.Editor.WriteMessage($"\nAutomatic weld numbering: stopped after {pending.Objects.Attempts} attempts; {pending.Objects.Objects.Count} object(s) remain unresolved. Run WM_WELDDIAG on the pipeline.\n");
        }
        catch (Exception x)
        {
            // Errors are reported only on the first attempt and at exhaustion; attempts 2 to 19
            // retry silently.
            if (pending.Objects.Exhausted)
                doc.Editor.WriteMessage($"\nAutomatic weld numbering: stopped after {pending.Objects.Attempts} attempts; {pending.Objects.Objects.Count} object(s) remain pending. {x.Message} Run WM_WELDDIAG on the pipeline.\n");
            else if (pending.Objects.Attempts <= 1)
                doc.Editor.WriteMessage($"\nAutomatic weld numbering: retry scheduled (attempt {pending.Objects.Attempts}/20): {x.Message}\n");
        }
        finally
        {
            // The queue is dropped once empty or after 20 attempts; otherwise the next idle event
            // retries.
            if (pending.Objects.Exhausted || pending.Objects.Finished) Pending.Remove(doc);
            _processing = false;
        }
    }
    /// <summary>
    /// Objects is a set, so a part appended twice is captured once.
    /// </summary>
    private sealed record Capture(string Project, HashSet<ObjectId> Objects, string Command = "");
    private sealed record PendingCapture(string Project, WeldAutomationPending<ObjectId> Objects);
}

/// <summary>
/// Retry queue of ids: at most 20 attempts spaced at least 500 ms apart, with the count reset
/// whenever new ids arrive.
/// </summary>
internal sealed class WeldAutomationPending<T>
{
    private readonly HashSet<T> _objects = [];
    private DateTime _nextAttempt;

    internal IReadOnlyCollection<T> Objects => _objects;
    internal int Attempts { get; private set; }
    internal bool Exhausted => Attempts >= 20;
    internal bool Finished => _objects.Count == 0;

    /// <summary>
    /// With {a, b} queued, queuing {b} adds nothing and keeps the count; queuing {c} resets it to
    /// zero and allows an immediate attempt.
    /// </summary>
    internal void Queue(IEnumerable<T> objects)
    {
        int previous = _objects.Count;
        _objects.UnionWith(objects);
        if (_objects.Count == previous) return;
        Attempts = 0;
        _nextAttempt = DateTime.MinValue;
    }

    /// <summary>
    /// Counts the attempt and schedules the next one before any work runs, so a throwing attempt
    /// still counts toward the limit of 20.
    /// </summary>
    internal bool TryBeginAttempt(DateTime now)
    {
        if (Finished || Exhausted || now < _nextAttempt) return false;
        Attempts++;
        _nextAttempt = now.AddMilliseconds(500);
        return true;
    }

    /// <summary>
    /// Only the given ids leave the queue; the rest remain for the next attempt.
    /// </summary>
    internal void Complete(IEnumerable<T> objects) => _objects.ExceptWith(objects);
}
