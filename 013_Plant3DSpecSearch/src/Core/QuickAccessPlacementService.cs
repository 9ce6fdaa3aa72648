/*
 * Runs one Spec Bar part placement into Plant 3D at a time. It either queues a command for native
 * insertion when the editor is idle, or hands the part straight to an active pipe route. Request
 * checks the license, drawing, spec and size-record identity, and stores a RequestContext in the
 * static _pending slot. It then either runs ExecuteRouting at once or sends the internal command;
 * ExecuteQueued serves the queued, non-routing case. Both paths resolve the exact part again and
 * re-check the context. HandOff then clears the slot before the native call. Finish and Failure
 * end a request once, detach its event handlers and invoke the caller's callbacks, whose
 * exceptions are ignored.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.ProcessPower.PartsRepository;
using Autodesk.ProcessPower.PartsRepository.Specification;
using Autodesk.ProcessPower.PlantInstance;
using Autodesk.ProcessPower.PnP3dSpecUI;
using Autodesk.ProcessPower.P3dUI;
using Plant3DSpecSearch.Models;
using Plant3DToolkit.Licensing;
using System;

namespace Plant3DSpecSearch.Core;

internal static class QuickAccessPlacementService
{
    /// <summary>
    /// The single in-flight request. Request refuses to start another while this is set, and
    /// HandOff or Finish clears it.
    /// </summary>
    private static RequestContext? _pending;
    /// <summary>
    /// Counter that only increases. Each request takes the next value, so an older context whose
    /// Sequence no longer matches fails PlacementContextIsCurrent and no longer receives
    /// NativeReturned.
    /// </summary>
    private static long _latestSequence;

    public static bool HasPendingTransport => _pending is not null;

    public static bool IsRoutingActive
    {
        get
        {
            // Any exception from Plant's routing query is treated as "not routing".
            try { return PnP3dInsertPartsWhileRouting.IsPipeRoutingActive(); }
            catch { return false; }
        }
    }

    /// <summary>
    /// Snapshot of one request: the row, drawing, project, active spec and command at request time,
    /// plus the caller's callbacks. Invalidated is set by document and command events. Result, once
    /// set, marks the request as ended. HandedOff marks that control reached the native hand-off.
    /// </summary>
    private sealed class RequestContext
    {
        public SpecSearchRow Row { get; init; } = null!;
        public Document Document { get; init; } = null!;
        public object Project { get; init; } = null!;
        public string ActiveSpec { get; init; } = "";
        public string Command { get; init; } = "";
        public bool Routing { get; init; }
        public long Sequence { get; init; }
        public Action<string>? Completed { get; init; }
        public Action<string>? NativeReturned { get; init; }
        public Action? NativeStarting { get; init; }
        public Func<bool>? ContextIsCurrent { get; init; }
        public bool Invalidated { get; private set; }
        public string? Result { get; set; }
        public bool HandedOff { get; set; }

        /// <summary>
        /// While routing, any command starting, ending, cancelling or failing makes the saved
        /// CommandInProgress comparison unreliable, so the context is marked stale.
        /// </summary>
        public void CommandChanged(object sender, CommandEventArgs args) => Invalidated = true;
        private void DocumentActivated(object sender, DocumentCollectionEventArgs args)
        {
            // Switching to another drawing invalidates the request. It is cancelled only if it is
            // still the pending one, so a superseded context stays silent.
            if (args.Document != Document)
            {
                Invalidated = true;
                if (ReferenceEquals(_pending, this))
                    CancelQueued("Placement cancelled: the active drawing changed.");
            }
        }
        private void DocumentToBeDestroyed(object sender, DocumentCollectionEventArgs args)
        {
            if (args.Document == Document)
            {
                Invalidated = true;
                if (ReferenceEquals(_pending, this))
                    CancelQueued("Placement cancelled: the drawing is closing.");
            }
        }

        /// <summary>
        /// Must be called with false after each call with true, which DetachObservers does. Command
        /// events are watched only for routing requests, because only they depend on the
        /// in-progress command staying the same.
        /// </summary>
        public void ObserveLifetime(bool observe)
        {
            if (observe)
            {
                Application.DocumentManager.DocumentActivated += DocumentActivated;
                Application.DocumentManager.DocumentToBeDestroyed += DocumentToBeDestroyed;
            }
            else
            {
                Application.DocumentManager.DocumentActivated -= DocumentActivated;
                Application.DocumentManager.DocumentToBeDestroyed -= DocumentToBeDestroyed;
            }
            if (!Routing) return;
            if (observe)
            {
                Document.CommandWillStart += CommandChanged;
                Document.CommandEnded += CommandChanged;
                Document.CommandCancelled += CommandChanged;
                Document.CommandFailed += CommandChanged;
            }
            else
            {
                Document.CommandWillStart -= CommandChanged;
                Document.CommandEnded -= CommandChanged;
                Document.CommandCancelled -= CommandChanged;
                Document.CommandFailed -= CommandChanged;
            }
        }
    }

    public static bool CanStart(out string reason)
    {
        try
        {
            var document = Application.DocumentManager.MdiActiveDocument;
            // A project without a "Piping" part set cannot take piping parts.
            if (document is null || PlantApplication.CurrentProject?.ProjectParts?["Piping"] is null)
            {
                reason = "Open a Plant 3D piping drawing in a project.";
                return false;
            }
            if (!PnP3dSpecCheckUpdateUtilMgd.DrawingCanAccept3dParts(document.Database))
            {
                reason = "The active drawing is not a registered Plant 3D piping drawing.";
                return false;
            }
            // A busy editor is allowed while routing, since the route command itself is what keeps
            // it non-quiescent.
            if (!IsRoutingActive && !document.Editor.IsQuiescent)
            {
                reason = "Finish the current command before placing a part, or start pipe routing.";
                return false;
            }
            reason = "";
            return true;
        }
        catch (Exception ex)
        {
            reason = "Plant placement is unavailable: " + ex.Message;
            return false;
        }
    }

    public static string Request(SpecSearchRow row, Action<string>? completed = null,
        Func<bool>? contextIsCurrent = null, Action<string>? nativeReturned = null,
        Action? nativeStarting = null)
    {
        // Reports a rejection through the completed callback and returns the same text to the
        // caller.
        string Reject(string message) { Notify(completed, message); return message; }
        if (_pending is not null) return Reject("A Spec Bar placement is already pending.");
        if (!CheckLicense()) return Reject("A valid license is required for Spec Bar placement.");
        if (!CanStart(out var reason)) return Reject(reason);
        if (!TryIdentity(row, out var expectedGuid, out reason)) return Reject(reason);
        var document = Application.DocumentManager.MdiActiveDocument;
        bool routing = IsRoutingActive;
        // Active spec snapshot; IsCurrent later compares against it to detect a spec change.
        var activeSpec = new UISettings().CurrentSpec ?? "";
        // Parts inserted into a route must come from the route's spec. The names are compared
        // trimmed and without regard to case.
        if (routing && !SameSpec(row.Spec, activeSpec))
            return Reject("Choose the active routing spec in Spec Bar before inserting into this route.");
        var pending = new RequestContext
        {
            Row = row, Document = document, Project = PlantApplication.CurrentProject,
            ActiveSpec = activeSpec, Command = document.CommandInProgress ?? "",
            Routing = routing, Sequence = ++_latestSequence, Completed = completed,
            NativeReturned = nativeReturned, NativeStarting = nativeStarting,
            ContextIsCurrent = contextIsCurrent
        };
        // Set before ObserveLifetime so the document handlers' ReferenceEquals(_pending, this)
        // test sees this request.
        _pending = pending;
        Trace(pending, "request");
        try
        {
            pending.ObserveLifetime(true);
            if (routing)
            {
                // Routing runs synchronously, so Result is normally set by now. The fallback text
                // covers a path that returns without setting it.
                ExecuteRouting(pending);
                return pending.Result ?? "Selection sent to Plant's active route.";
            }
            // The trailing space submits the command. The request stays pending until
            // ExecuteQueued, a cancel or a document event ends it.
            document.SendStringToExecute("P3DQUICKACCESS_INSERT_INTERNAL ", true, false, false);
            return "Opening native Plant placement for the selected part…";
        }
        catch (Exception ex)
        {
            // Finish clears the slot, detaches handlers and reports the error through Completed.
            return Finish(pending, "Spec Bar placement could not start: " + ex.Message);
        }
    }

    public static string ExecuteQueued()
    {
        var pending = _pending;
        // Routing requests are dispatched directly from Request, so a routing context in the slot
        // is not handled here.
        if (pending is null || pending.Routing) return "No Spec Bar placement is queued.";
        Trace(pending, "idle-dispatch");
        try
        {
            if (!CheckLicense()) return Finish(pending, "Placement cancelled: a valid license is required.");
            if (!PlacementContextIsCurrent(pending))
                return Finish(pending, "Placement cancelled: the drawing, project, spec or selection changed.");
            // Resolving the part before HandOff means a missing or changed part still ends through
            // Finish and Completed, while the request is pending.
            FindExactPart(pending.Row);
            // After this the slot is empty and HandedOff is true, so later exceptions are reported
            // by Failure through NativeReturned instead of Completed.
            HandOff(pending, "Plant placement is ready. Follow its prompts; Spec Bar stays available while routing.");
            // Checks the context again and resolves the part a second time, right before the
            // native call.
            var exactPart = PrepareNativeEntry(pending);
            Trace(pending, "idle-native-entry");
            if (IsPipe(exactPart))
            {
                NativeStarting(pending);
                PnP3dSpecCheckUpdateUtilMgd.InsertPipeInModelByGUID(pending.Row.Spec, exactPart.PartGuid);
            }
            else
            {
                // useExactPart is true when Plant's family-and-size lookup returns more than one
                // row. Only then is the exact Part overload used.
                var verifiedNativeSize = VerifiedNativeSize(exactPart, out var useExactPart);
                // Detaches the lifetime observers. Events raised by Plant's own command after this
                // point then cannot mark the request stale.
                NativeStarting(pending);
                if (useExactPart)
                {
                    // Plant has a native exact-GUID overload for ambiguous family/size rows.
                    PnP3dSpecCheckUpdateUtilMgd.InsertInModel(exactPart);
                }
                else
                {
                    PnP3dSpecCheckUpdateUtilMgd.InsertInModel(pending.Row.Spec, exactPart.PartType, exactPart.PartFamilyID, verifiedNativeSize, null);
                }
            }
            Trace(pending, "idle-native-return");
            return NativeResult(pending, "Native Plant placement returned. Follow any remaining Plant prompts; Esc cancels.");
        }
        catch (Exception ex)
        {
            return Failure(pending, "Spec Bar placement failed: " + ex.Message);
        }
    }

    private static void ExecuteRouting(RequestContext pending)
    {
        // Skips a request that was cancelled or replaced before dispatch.
        if (!ReferenceEquals(_pending, pending))
            return;
        Trace(pending, "routing-dispatch");
        try
        {
            if (!CheckLicense()) { Finish(pending, "Placement cancelled: a valid license is required."); return; }
            if (!PlacementContextIsCurrent(pending))
            { Finish(pending, "Placement cancelled: the active route, drawing, project, spec or selection changed."); return; }
            FindExactPart(pending.Row);
            HandOff(pending, "Handing the selected part to Plant's active route. Continue at the routing cursor.");
            var exactPart = PrepareNativeEntry(pending);
            var verifiedNativeSize = VerifiedNativeSize(exactPart, out var useExactPart);
            NativeStarting(pending);
            Trace(pending, "routing-native-entry");
            // Four cases: the exact-part overloads when the family/size lookup is ambiguous,
            // otherwise the spec, family and size overloads, each split into pipe or fitting.
            bool accepted = useExactPart
                ? IsPipe(exactPart)
                    ? PnP3dInsertPartsWhileRouting.InsertPipeWhileRouting(exactPart)
                    : PnP3dInsertPartsWhileRouting.InsertFittingWhileRouting(exactPart)
                : IsPipe(exactPart)
                    ? PnP3dInsertPartsWhileRouting.InsertPipeWhileRouting(
                        pending.Row.Spec, exactPart.PartFamilyID, verifiedNativeSize, null)
                    : PnP3dInsertPartsWhileRouting.InsertFittingWhileRouting(
                        pending.Row.Spec, exactPart.PartType, exactPart.PartFamilyID, verifiedNativeSize, null);
            Trace(pending, "routing-native-return", accepted);
            // A refusal is passed as an error. With no NativeReturned callback it is then echoed
            // to the command line.
            NativeResult(pending, accepted
                ? "Selection sent to Plant's active route. Continue at the routing cursor; Plant reports placement errors separately."
                : "Plant cannot accept this part at the current routing prompt. Continue routing or place it after finishing the route.", !accepted);
        }
        catch (Exception ex) { Failure(pending, "Spec Bar routing failed: " + ex.Message); }
    }

    private static bool PlacementContextIsCurrent(RequestContext pending)
    {
        // The request is stale if a newer request exists, an event invalidated it, or the drawing,
        // project, spec, drawing type or caller's own check differ.
        if (pending.Sequence != _latestSequence || pending.Invalidated || !IsCurrent(pending)) return false;
        // A routing request needs the same routing command still running, compared without regard
        // to case. A queued request is stale if routing started in the meantime.
        return pending.Routing
            ? IsRoutingActive && string.Equals(pending.Command, pending.Document.CommandInProgress, StringComparison.OrdinalIgnoreCase)
            : !IsRoutingActive;
    }

    private static void HandOff(RequestContext pending, string message)
    {
        // Throwing here sends control to the caller's catch and Failure. Because HandedOff is
        // still false, Failure calls Finish, which returns the existing Result if one was already
        // set.
        if (pending.Result is not null || !ReferenceEquals(_pending, pending))
            throw new InvalidOperationException(pending.Result ?? "Placement cancelled before native handoff.");
        pending.HandedOff = true;
        pending.Result = message;
        if (ReferenceEquals(_pending, pending)) _pending = null;
        Notify(pending.Completed, message);
    }

    private static Autodesk.ProcessPower.PartsRepository.Part PrepareNativeEntry(RequestContext pending)
    {
        // Gives focus to the request's drawing window before the context is checked again.
        pending.Document.Window.Focus();
        ValidateNativeContext(pending);
        return FindExactPart(pending.Row);
    }

    private static void ValidateNativeContext(RequestContext pending)
    {
        if (!CheckLicense())
            throw new InvalidOperationException("Placement cancelled before native entry: a valid license is required.");
        if (!PlacementContextIsCurrent(pending))
            throw new InvalidOperationException("Placement cancelled before native entry: the route, drawing, project, spec or selection changed.");
    }

    /// <summary>
    /// The context is validated both before and after the caller's callback, since that callback
    /// may change it. Its exceptions are ignored. Observers are detached even when validation
    /// throws.
    /// </summary>
    private static void NativeStarting(RequestContext pending)
    {
        try
        {
            ValidateNativeContext(pending);
            try { pending.NativeStarting?.Invoke(); } catch { }
            ValidateNativeContext(pending);
        }
        finally
        {
            DetachObservers(pending);
        }
    }

    private static string NativeResult(RequestContext pending, string message, bool error = false)
    {
        // Only the newest request may report the native result, so an older request cannot
        // overwrite a newer one's status.
        if (pending.Sequence == _latestSequence) Notify(pending.NativeReturned, message);
        // A routing error with no callback to show it is written to the drawing's command line
        // instead.
        if (error && pending.Routing && pending.NativeReturned is null)
            try { pending.Document.Editor.WriteMessage("\n" + message); } catch { }
        return message;
    }

    private static string Failure(RequestContext pending, string message)
    {
        Trace(pending, "failure");
        // Before hand-off the request still owns Completed. After hand-off Completed already
        // received the hand-off text, so the failure goes to NativeReturned as an error.
        if (!pending.HandedOff) return Finish(pending, message);
        DetachObservers(pending);
        return NativeResult(pending, message, true);
    }

    /// <summary>
    /// Does nothing when no request is pending.
    /// </summary>
    public static void CancelQueued(string message)
    {
        var pending = _pending;
        if (pending is not null) Finish(pending, message);
    }

    /// <summary>
    /// The drawing and project must be the same instances, not just equal, as when the request was
    /// made.
    /// </summary>
    private static bool IsCurrent(RequestContext pending) =>
        ReferenceEquals(pending.Document, Application.DocumentManager.MdiActiveDocument) &&
        ReferenceEquals(pending.Project, PlantApplication.CurrentProject) &&
        SameSpec(pending.ActiveSpec, new UISettings().CurrentSpec ?? "") &&
        PnP3dSpecCheckUpdateUtilMgd.DrawingCanAccept3dParts(pending.Document.Database) &&
        (pending.ContextIsCurrent?.Invoke() ?? true);

    /// <summary>
    /// Plant's native file-backed spec repository, not Spec Viewer's catalog/search result, is the
    /// authority for the exact GUID assigned to the open spec.
    /// </summary>
    internal static Autodesk.ProcessPower.PartsRepository.Part FindExactPart(SpecSearchRow row)
    {
        // Two lookups must agree: the part found by size-record GUID gives a PartId, and the part
        // read back by that id must have the same GUID and id and the row's type.
        if (!TryIdentity(row, out var identity, out var reason)) throw new InvalidOperationException(reason);
        var spec = PnP3dSpecCheckUpdateUtilMgd.GetSpec(row.Spec);
        if (spec is null)
            throw new InvalidOperationException("Plant could not open the selected spec. Refresh Spec Bar.");
        var nativePart = spec.FindPart(identity) ??
            throw new InvalidOperationException("The exact selected part is no longer in Plant's spec. Refresh Spec Bar.");
        if (!Guid.TryParse(nativePart.PartGuid, out var nativeIdentity) || nativeIdentity != identity ||
            nativePart.PartId <= 0)
            throw new InvalidOperationException("The selected spec identity or native row changed. Refresh Spec Bar.");
        var partId = nativePart.PartId;
        var part = spec.FindPart(partId) ??
            throw new InvalidOperationException("Plant could not read the selected component's concrete spec row. Refresh Spec Bar.");
        if (!Guid.TryParse(part.PartGuid, out var parsedIdentity) || parsedIdentity != identity ||
            part.PartId != partId ||
            !string.Equals(part.PartType, row.Type, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The selected spec identity or component class changed. Refresh Spec Bar.");
        // The family is checked only when the row carries a PartFamilyId. A value present but not
        // parseable as a GUID fails the check.
        var expectedFamily = row.GetValue("PartFamilyId");
        if (!string.IsNullOrWhiteSpace(expectedFamily) &&
            (!Guid.TryParse(expectedFamily, out var requestedFamily) ||
             !Guid.TryParse(part.PartFamilyID, out var nativeFamily) || requestedFamily != nativeFamily))
            throw new InvalidOperationException("The selected part family changed. Refresh Spec Bar.");
        return part;
    }

    private static bool TryIdentity(SpecSearchRow row, out Guid identity, out string reason)
    {
        // SizeRecordId is preferred, with PartSizeRecordId as the fallback. An empty GUID, blank
        // spec or blank type counts as no identity.
        var value = row.GetValue("SizeRecordId");
        if (string.IsNullOrWhiteSpace(value)) value = row.GetValue("PartSizeRecordId");
        if (string.IsNullOrWhiteSpace(row.Spec) || string.IsNullOrWhiteSpace(row.Type) ||
            !Guid.TryParse(value, out identity) || identity == Guid.Empty)
        {
            identity = Guid.Empty;
            reason = "The selected part has no exact size-record identity. Refresh the spec or use Plant's Spec Viewer.";
            return false;
        }
        reason = "";
        return true;
    }

    private static bool IsPipe(Autodesk.ProcessPower.PartsRepository.Part part)
    {
        // IsKindOf also accepts part types whose table derives from Pipe, not only the literal
        // "Pipe".
        return string.Equals(part.PartType, "Pipe", StringComparison.OrdinalIgnoreCase)
            || part.Repository.Database.Tables[part.PartType].IsKindOf("Pipe");
    }

    /// <summary>
    /// Revalidate Plant's own family-to-size result immediately before every native handoff.
    /// Exact-GUID prompt dialogs are used only when that result is provably ambiguous.
    /// </summary>
    private static string VerifiedNativeSize(Autodesk.ProcessPower.PartsRepository.Part part, out bool useExactPart)
    {
        useExactPart = false;
        if (!Guid.TryParse(part.PartFamilyID, out var family) || family == Guid.Empty)
            throw new InvalidOperationException("The selected part has no valid native family identity. Refresh Spec Bar.");
        var size = part.NominalDiameter;
        // The negated comparison also rejects NaN, since NaN > 0 is false.
        if (!(size.Value > 0) || double.IsInfinity(size.Value))
            throw new InvalidOperationException("Plant could not read the selected part's nominal size. Refresh Spec Bar.");
        var displaySize = size.ToDisplayString((NominalDiameterMap?)null);
        if (string.IsNullOrWhiteSpace(displaySize))
            throw new InvalidOperationException("Plant could not format the selected part's nominal size. Refresh Spec Bar.");

        // using disposes the native result set after counting.
        using var results = part.Repository.SelectPartByFamilyGuidNominalDiameter(
            part.PartType, part.PartFamilyID, size) ??
            throw new InvalidOperationException("Plant could not resolve the selected part's family and size. Refresh Spec Bar.");
        var exactIdentity = Guid.Parse(part.PartGuid);
        int matches = 0;
        bool found = false;
        // Counts every candidate while checking that the selected part is among them by id, GUID,
        // type and family.
        for (var candidate = results.NextPart(); candidate is not null; candidate = results.NextPart())
        {
            matches++;
            found |= candidate.PartId == part.PartId &&
                Guid.TryParse(candidate.PartGuid, out var candidateIdentity) && candidateIdentity == exactIdentity &&
                string.Equals(candidate.PartType, part.PartType, StringComparison.OrdinalIgnoreCase) &&
                Guid.TryParse(candidate.PartFamilyID, out var candidateFamily) && candidateFamily == family;
        }
        if (!found)
            throw new InvalidOperationException("Plant's family/size lookup no longer contains the selected part. Refresh Spec Bar.");
        // Example: two rows share the family and size, so matches is 2 and the exact-part overload
        // is chosen. A single match keeps the family/size call.
        useExactPart = matches > 1;
        return displaySize;
    }

    /// <summary>
    /// Spec names match after trimming and without regard to case, e.g. " CS300 " equals "cs300".
    /// </summary>
    private static bool SameSpec(string first, string second) =>
        string.Equals(first.Trim(), second.Trim(), StringComparison.OrdinalIgnoreCase);

    private static bool CheckLicense()
    {
        var editor = Application.DocumentManager.MdiActiveDocument?.Editor;
        // License messages go to the active drawing's command line when one is open.
        return FeatureLicenseGuard.EnsureLicensed(message => editor?.WriteMessage("\n" + message));
    }

    private static string Finish(RequestContext pending, string message)
    {
        // A second call returns the first Result and does not notify again, so each request ends
        // once.
        if (pending.Result is not null) return pending.Result;
        pending.Result = message;
        if (ReferenceEquals(_pending, pending)) _pending = null;
        DetachObservers(pending);
        Notify(pending.Completed, message);
        return message;
    }

    private static void DetachObservers(RequestContext pending)
    {
        // Exceptions while removing handlers are ignored so that ending a request cannot throw.
        try { pending.ObserveLifetime(false); } catch { }
    }

    private static void Notify(Action<string>? completed, string message)
    {
        try { completed?.Invoke(message); } catch { }
    }

    /// <summary>
    /// Writes the phase, sequence, row and drawing to the placement diagnostics, with the routing
    /// outcome when known.
    /// </summary>
    private static void Trace(RequestContext pending, string phase, bool? accepted = null) =>
        QuickAccessPlacementDiagnostics.Write(
            phase, pending.Sequence, pending.Row, pending.Document, accepted);
}
