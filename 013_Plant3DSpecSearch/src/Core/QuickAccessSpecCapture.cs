/*
 * Watches one native Plant placement and, once the editor is idle, picks the single new part it
 * produced and passes it with its connected spec to ConnectedSpecInheritance. Start hooks
 * database, document and application events. ObjectAppended gathers new non-connector parts until
 * Seal, command events decide when gathering ends, and an unrelated command, a failure, a drawing
 * switch or a close disposes the capture. The caller must call Returned after the native call,
 * because Idle waits for it. Pending holds every undisposed capture so CancelAll can end them.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.ProcessPower.PlantInstance;
using Autodesk.ProcessPower.PnP3dObjects;
using C = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Plant3DSpecSearch.Core;

/// <summary>Captures one native placement from selection until its owning command ends.</summary>
internal sealed class QuickAccessSpecCapture : IDisposable
{
    /// <summary>
    /// Only the most recently started capture is collecting; EndSelection and the prerequisite
    /// check in Starting read it.
    /// </summary>
    private static QuickAccessSpecCapture? collecting;
    private static readonly List<QuickAccessSpecCapture> Pending = [];

    private readonly Document document;
    private readonly object project;
    private readonly string sourceSpec;
    private readonly string partType;
    private readonly Guid sizeId;
    private readonly bool routing;
    private readonly Func<bool> licensed;
    private readonly Action<string> report;
    private readonly string ownerCommand;
    private readonly string expectedCommand;
    private readonly List<ObjectId> candidates = [];
    private readonly HashSet<ObjectId> created = [];
    /// <summary>
    /// Stays true from construction until Returned, because the capture is created before the
    /// native insertion call runs.
    /// </summary>
    private bool inNativeCall = true;
    private bool sawNativeCommand;
    private bool awaitingNativeCommand;
    private bool closed;
    private bool disposed;

    private QuickAccessSpecCapture(Document document, object project, string spec, string type, Guid sizeId, bool routing, string expectedCommand, Func<bool> licensed, Action<string> report)
    {
        this.document = document;
        this.project = project;
        sourceSpec = spec;
        partType = type;
        this.sizeId = sizeId;
        this.routing = routing;
        this.expectedCommand = expectedCommand;
        this.licensed = licensed;
        this.report = report;
        // The command running when the capture starts becomes the owner; when it ends or is
        // cancelled, collection is sealed.
        ownerCommand = document.CommandInProgress ?? "";
    }

    internal static QuickAccessSpecCapture Start(Document document, object project, string spec, string type, Guid sizeId, bool routing, string expectedCommand, Func<bool> licensed, Action<string> report)
    {
        var capture = new QuickAccessSpecCapture(document, project, spec, type, sizeId, routing, expectedCommand, licensed, report);
        Pending.Add(capture);
        collecting = capture;
        document.Database.ObjectAppended += capture.Appended;
        document.CommandWillStart += capture.Starting;
        document.CommandEnded += capture.Ended;
        document.CommandCancelled += capture.Aborted;
        document.CommandFailed += capture.Failed;
        C.DocumentManager.DocumentActivated += capture.Activated;
        C.DocumentManager.DocumentToBeDestroyed += capture.Closing;
        C.Idle += capture.Idle;
        return capture;
    }

    internal static void EndSelection() => collecting?.Seal();

    internal static void CancelAll()
    {
        foreach (QuickAccessSpecCapture capture in Pending.ToArray())
            capture.Dispose();
    }

    internal void Returned(bool accepted)
    {
        inNativeCall = false;
        if (disposed) return;
        if (!accepted)
        {
            Dispose();
            return;
        }

        if (!routing)
        {
            if (!sawNativeCommand && created.Count == 0 && !closed)
            {
                // Some native insertion commands intentionally return before
                // the viewport command that completes the placement starts.
                // Keep the document scoped until that selected command ends.
                awaitingNativeCommand = true;
                return;
            }
            // Routing captures are not sealed here; they keep collecting until the owner command
            // or the expected command ends, or until Idle.
            Seal();
        }
    }

    private void Appended(object? sender, ObjectEventArgs e)
    {
        // Parts appended while still waiting for the native command are ignored, and connectors
        // are never candidates.
        if (closed || awaitingNativeCommand || e.DBObject is not Part part || part is Connector)
            return;
        // The 4096 cap bounds the later per-candidate checks; reaching it abandons the capture
        // instead of verifying a partial list.
        if (created.Count >= 4096)
        {
            Skip("Native placement created too many parts to verify.");
            return;
        }
        // candidates keeps append order, which Idle uses to find created pipes placed before the
        // inserted part.
        if (created.Add(part.ObjectId))
            candidates.Add(part.ObjectId);
    }

    private void Starting(object? sender, CommandEventArgs e)
    {
        if (closed && collecting is { } active && ReferenceEquals(active.document, document))
        {
            // A placement route may emit a documented native prerequisite while
            // this capture is sealed. Let only that prerequisite through without
            // letting an unrelated command extend the placement scope.
            if ((active.inNativeCall || active.awaitingNativeCommand) && Is(e, active.expectedCommand))
                return;
        }

        // The expected native command is accepted only while collecting and either inside the
        // native call or after Returned set the wait; accepting it clears the wait.
        if (!closed && (inNativeCall || awaitingNativeCommand) && Is(e, expectedCommand))
        {
            awaitingNativeCommand = false;
            sawNativeCommand = true;
            return;
        }

        // Any other command start disposes this capture and reports why.
        Skip("Another command started before the placement could be verified.");
    }

    private static bool Is(CommandEventArgs e, string command) =>
        string.Equals(e.GlobalCommandName.TrimStart('_', '.', '\''), command, StringComparison.OrdinalIgnoreCase);

    private void Ended(object? sender, CommandEventArgs e)
    {
        // While the capture still waits for the native command, the owner's end does not seal, so
        // the later viewport command can still add parts.
        if (!awaitingNativeCommand &&
            (Is(e, ownerCommand) || (sawNativeCommand && Is(e, expectedCommand))))
            Seal();
    }

    private void Aborted(object? sender, CommandEventArgs e)
    {
        // Cancelling the owner command, or any cancel before sealing, ends collection. Cancels of
        // other commands after sealing are ignored. Idle still verifies what was gathered.
        if (!Is(e, ownerCommand) && closed) return;
        Seal();
    }

    private void Failed(object? sender, CommandEventArgs e) => Dispose();

    private void Seal()
    {
        // Seal is idempotent and stops only part collection; the command handlers stay attached
        // until Dispose.
        if (closed || disposed) return;
        closed = true;
        if (ReferenceEquals(collecting, this)) collecting = null;
        document.Database.ObjectAppended -= Appended;
    }

    private void Activated(object? sender, DocumentCollectionEventArgs e)
    {
        // Switching to any other drawing abandons the capture.
        if (!ReferenceEquals(e.Document, document)) Dispose();
    }

    private void Closing(object? sender, DocumentCollectionEventArgs e)
    {
        if (ReferenceEquals(e.Document, document)) Dispose();
    }

    private void Idle(object? sender, EventArgs e)
    {
        // Waits until Returned has run, the editor is quiescent and no command is active. Seal and
        // Dispose then detach this handler, so verification runs once.
        if (disposed || inNativeCall || !document.Editor.IsQuiescent || !string.IsNullOrEmpty(document.CommandInProgress)) return;
        Seal();
        Dispose();
        try
        {
            // Verification is dropped silently if the active drawing, the project or the license
            // changed in the meantime.
            if (!ReferenceEquals(document, C.DocumentManager.MdiActiveDocument) ||
                !ReferenceEquals(project, PlantApplication.CurrentProject) ||
                !licensed()) return;

            using DocumentLock _ = document.LockDocument();
            ObjectId inserted;
            var placements = FindExactPlacements();
            // Exactly one candidate must match type, spec and size; with two matches there is no
            // way to choose.
            if (placements.Count != 1)
            {
                Report(placements.Count == 0
                    ? "No completed placement of the selected part could be verified."
                    : "Multiple parts match this selection. The connected spec could not be assigned unambiguously.");
                return;
            }
            inserted = placements[0];

            HashSet<ObjectId> peers = ConnectedSpecPeers.ReadAttachmentHosts(inserted, created);
            if (peers.Count == 0)
            {
                Report("No connected piping component was found. Source spec " + sourceSpec + " retained.");
                return;
            }

            // chain holds hosts that existed before this placement plus created pipes appended
            // before the inserted part. Example: candidates [P, V] with V inserted and P a created
            // pipe host gives index 0 < 1, so P counts.
            ObjectId[] chain = [.. peers.Where(id => !created.Contains(id)), .. peers.Where(id => candidates.IndexOf(id) >= 0 &&
                candidates.IndexOf(id) < candidates.IndexOf(inserted) && IsPipe(id))];
            // Every host, whether in chain or not, must report the same non-blank target spec,
            // compared without case.
            string[] specs = [.. peers.Select(ConnectedSpecInheritance.ReadTargetSpec).Distinct(StringComparer.OrdinalIgnoreCase)];
            if (chain.Length == 0 || specs.Length != 1 || string.IsNullOrWhiteSpace(specs[0]))
            {
                Report("The connected piping spec is missing or ambiguous. Source spec " + sourceSpec + " retained.");
                return;
            }

            Report(ConnectedSpecInheritance.Apply(inserted, sourceSpec, specs[0]));
        }
        catch (Exception ex)
        {
            // Throws from the peer walk, such as an ambiguous or one-way joint, end up here as a
            // report.
            Report("The connected spec could not be verified: " + ex.Message);
        }
    }

    private bool IsPipe(ObjectId id)
    {
        using var tx = document.Database.TransactionManager.StartOpenCloseTransaction();
        return tx.GetObject(id, OpenMode.ForRead) is Pipe;
    }

    private List<ObjectId> FindExactPlacements()
    {
        var matches = new List<ObjectId>();
        using var tx = document.Database.TransactionManager.StartOpenCloseTransaction();
        // Only parts owned by model space count; parts owned by other block records are skipped.
        ObjectId model = SymbolUtilityServices.GetBlockModelSpaceId(document.Database);
        foreach (ObjectId id in candidates)
        {
            if (!id.IsValid || id.IsErased || id.Database != document.Database ||
                tx.GetObject(id, OpenMode.ForRead) is not Part part ||
                part.OwnerId != model) continue;
            var properties = part.PartSizeProperties;
            if (string.Equals(properties.Type, partType, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(properties.Spec, sourceSpec, StringComparison.OrdinalIgnoreCase) &&
                SizeRecordMatches(properties))
                matches.Add(id);
        }
        return matches;
    }

    private bool SizeRecordMatches(Autodesk.ProcessPower.PnP3dObjects.PartSizeProperties properties)
    {
        // A parseable, non-empty PartGuid decides on its own. Otherwise the SizeRecordId property
        // is tried as 16 raw bytes, then as text.
        if (Guid.TryParse(properties.PartGuid, out Guid partGuid) && partGuid != Guid.Empty)
            return partGuid == sizeId;
        object? bytes = properties.PropValue("SizeRecordId");
        if (bytes is byte[] guidBytes && guidBytes.Length == 16)
            return new Guid(guidBytes) == sizeId;
        return Guid.TryParse(Convert.ToString(bytes), out Guid parsed) && parsed == sizeId;
    }

    private void Report(string message)
    {
        try
        {
            // Messages go to the command line and to the caller's callback; a failure in either is
            // swallowed so reporting cannot throw out of Idle.
            document.Editor.WriteMessage("\nSpec Bar: " + message);
            report(message);
        }
        catch { }
    }

    private void Skip(string reason)
    {
        // Skip always ends the capture first, then reports the reason through the same channel as
        // results.
        Dispose();
        Report("Connected spec skipped. " + reason);
    }

    public void Dispose()
    {
        // Seal must run before disposed is set, because Seal returns early once disposed is true;
        // it is also what removes the ObjectAppended handler.
        if (disposed) return;
        Seal();
        disposed = true;
        Pending.Remove(this);
        document.CommandWillStart -= Starting;
        document.CommandEnded -= Ended;
        document.CommandCancelled -= Aborted;
        document.CommandFailed -= Failed;
        C.DocumentManager.DocumentActivated -= Activated;
        C.DocumentManager.DocumentToBeDestroyed -= Closing;
        C.Idle -= Idle;
    }
}
