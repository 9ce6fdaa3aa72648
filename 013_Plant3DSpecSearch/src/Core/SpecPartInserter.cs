/*
 * Finds one spec part in Plant's spec manager that matches a Spec Browser row, lets the user place
 * it with drag jigs, and adds it to the model, optionally connecting it to a picked open port or
 * splitting a pipe. Requests either run at once through InsertWithResult, or Queue stores them in
 * a shared static queue and InsertQueued later runs them one at a time after checking that the
 * same drawing and project are still active. Lookup walks part-type candidates and filter sets
 * from strict to loose, scores every part returned, and refuses ties and candidates without
 * identifying evidence. After placement, the picked attachment snapshot is compared with the
 * actual target, and any mismatch makes the optional tag-transfer callback be skipped rather than
 * run. Outcomes are SpecInsertionResult values whose status is derived from message prefixes, so
 * the message wording is part of the contract.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ProcessPower.PartsRepository;
using Autodesk.ProcessPower.PnP3dDataLinks;
using Autodesk.ProcessPower.PnP3dObjects;
using Autodesk.ProcessPower.PnP3dPipeRouting;
using Autodesk.ProcessPower.AcPp3dObjectsUtils;
using Autodesk.ProcessPower.PnP3dTagUtil;
using Plant3DSpecSearch.Context;
using Plant3DSpecSearch.Models;
using PnP = Autodesk.ProcessPower.PnP3dObjects;

namespace Plant3DSpecSearch.Core
{
    internal static partial class SpecPartInserter
    {
        /// <summary>
        /// Everything a queued request needs, captured when Queue is called. The document and
        /// project references let InsertQueued detect a switched drawing or project by reference
        /// comparison, and each callback is optional: a null check counts as passed.
        /// </summary>
        private sealed record PendingInsertion(
            SpecSearchRow Row,
            Autodesk.AutoCAD.ApplicationServices.Document Document,
            object Project,
            Action<SpecInsertionResult>? Completed,
            Func<ObjectId, SpecTagTransferResult>? Transfer,
            Func<bool>? ContextIsCurrent,
            Func<bool>? ValidatePlacementContext,
            AttachmentSnapshot? Attachment);

        /// <summary>
        /// Copy of the picked component's identity and selected port, taken before placement so
        /// later changes to the live context object cannot alter what the finished placement is
        /// checked against. A missing port becomes an empty name, zero size and empty unit, which
        /// CheckAttachment then reports as unverifiable.
        /// </summary>
        private sealed record AttachmentSnapshot(
            Database? Database,
            string Handle,
            string PortName,
            double NominalValue,
            string NominalUnit,
            IReadOnlyCollection<int> LineGroupRowIds);

        /// <summary>
        /// Shared across calls and threads. Queue fills it, InsertQueued takes one entry per call
        /// in first-in first-out order, and CancelQueued empties it.
        /// </summary>
        private static readonly ConcurrentQueue<PendingInsertion> QueuedRows = new();
        /// <summary>
        /// Keyword table used by GetPartTypeAliases. A keyword matches when it appears anywhere in
        /// the normalized row type or source table, so one value can hit several keywords:
        /// "boltset" hits both "boltset" and "bolt" and yields BoltSet twice before de-duplication.
        /// </summary>
        private static readonly (string Keyword, string[] PartTypes)[] PartTypeAliases =
        {
            ("valve", new[] { "Valve" }),
            ("flange", new[] { "Flange" }),
            ("gasket", new[] { "Gasket" }),
            ("boltset", new[] { "BoltSet" }),
            ("bolt", new[] { "BoltSet" }),
            ("support", new[] { "Support" }),
            ("elbow", new[] { "Elbow" }),
            ("tee", new[] { "Tee" }),
            ("reducer", new[] { "Reducer" }),
            ("cap", new[] { "Cap" }),
            ("coupling", new[] { "Coupling" }),
            ("olet", new[] { "Olet" }),
            ("instrument", new[] { "Instrument" }),
            ("specialty", new[] { "SpecialtyItem", "Specialty" }),
            ("pipe", new[] { "Pipe" })
        };

        /// <summary>
        /// Captures the active document, the current project and the attachment snapshot now, not
        /// when the request runs, so a later InsertQueued can tell whether the user switched
        /// context. Returns false without queuing when there is no active document or no current
        /// project.
        /// </summary>
        public static bool Queue(
            SpecSearchRow row,
            Action<SpecInsertionResult>? completed = null,
            Func<ObjectId, SpecTagTransferResult>? transfer = null,
            Func<bool>? contextIsCurrent = null,
            Func<bool>? validatePlacementContext = null,
            ContextComponent? attachmentContext = null)
        {
            var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            var project = Autodesk.ProcessPower.PlantInstance.PlantApplication.CurrentProject;
            if (document is null || project is null)
            {
                return false;
            }

            QueuedRows.Enqueue(new PendingInsertion(
                row,
                document,
                project,
                completed,
                transfer,
                contextIsCurrent,
                validatePlacementContext,
                SnapshotAttachment(attachmentContext)));
            return true;
        }

        public static string InsertQueued()
        {
            // Only one pending request is handled per call; any others stay queued for later
            // calls.
            if (!QueuedRows.TryDequeue(out var pending))
            {
                return "No queued spec part. Select a row in Spec Browser and click Insert in Model.";
            }

            SpecInsertionResult result;
            try
            {
                // Local check used as a gate here and also passed into InsertWithSnapshot for use
                // during insertion. The document and project must be the same instances captured
                // at queue time, and the caller's own check must pass or be absent.
                bool ContextIsCurrent() =>
                    ReferenceEquals(pending.Document, Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument)
                    && ReferenceEquals(
                        pending.Project,
                        Autodesk.ProcessPower.PlantInstance.PlantApplication.CurrentProject)
                    && (pending.ContextIsCurrent?.Invoke() ?? true);

                // The placement validator runs once here as a gate and again inside InsertCore
                // after dragging, because the picked component can change while the jigs are
                // active.
                result = ContextIsCurrent() && (pending.ValidatePlacementContext?.Invoke() ?? true)
                    ? InsertWithSnapshot(
                        pending.Row,
                        pending.Transfer,
                        ContextIsCurrent,
                        pending.ValidatePlacementContext,
                        pending.Attachment)
                    : new SpecInsertionResult(
                        SpecInsertionStatus.Cancelled,
                        ObjectId.Null,
                        "Insertion cancelled: the drawing, project or component context changed.",
                        null);
            }
            catch (Exception exception)
            {
                // Any exception escaping the insertion becomes a Failed result, so the completion
                // callback below still runs.
                result = new SpecInsertionResult(
                    SpecInsertionStatus.Failed,
                    ObjectId.Null,
                    ExceptionMessage(exception),
                    null);
            }

            try
            {
                // Runs once the result is final, whether inserted, cancelled or failed; the
                // message returned below is the same text the callback receives.
                pending.Completed?.Invoke(result);
            }
            catch (Exception exception)
            {
                // Keep a completion failure from stranding the command loop.
                pending.Document.Editor.WriteMessage(
                    "\nSpec Browser result notification failed: " + ExceptionMessage(exception));
            }

            return result.Message;
        }

        public static void CancelQueued(string message)
        {
            // Drains every pending request and tells each callback it was cancelled, using the
            // caller's message. Callback exceptions are swallowed so one failing callback cannot
            // stop the rest from being notified.
            while (QueuedRows.TryDequeue(out var pending))
            {
                try
                {
                    pending.Completed?.Invoke(new SpecInsertionResult(
                        SpecInsertionStatus.Cancelled,
                        ObjectId.Null,
                        message,
                        null));
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Form with no tag transfer, context checks or attachment; only the message text is
        /// returned.
        /// </summary>
        public static string Insert(SpecSearchRow row)
        {
            return InsertWithResult(row).Message;
        }

        public static SpecInsertionResult InsertWithResult(
            SpecSearchRow row,
            Func<ObjectId, SpecTagTransferResult>? transfer = null,
            Func<bool>? contextIsCurrent = null,
            Func<bool>? validatePlacementContext = null,
            ContextComponent? attachmentContext = null)
        {
            // Unlike Queue, this takes the snapshot at the moment of the direct call, right before
            // the jigs start.
            var attachment = SnapshotAttachment(attachmentContext);
            return InsertWithSnapshot(row, transfer, contextIsCurrent, validatePlacementContext, attachment);
        }

        private static SpecInsertionResult InsertWithSnapshot(
            SpecSearchRow row,
            Func<ObjectId, SpecTagTransferResult>? transfer,
            Func<bool>? contextIsCurrent,
            Func<bool>? validatePlacementContext,
            AttachmentSnapshot? attachment)
        {
            var insertedId = ObjectId.Null;
            // InsertCore reports its outcome through message wording, so the prefixes checked
            // below ("Insertion cancelled", "Insert failed") must stay in step with the strings it
            // returns.
            var message = InsertCore(row, out insertedId, contextIsCurrent, validatePlacementContext, attachment, out var attachmentMismatch);
            // No object is left in the drawing. A message starting with "Insertion cancelled"
            // (user abort or changed context) maps to Cancelled; anything else, such as a lookup
            // or unsupported-type message, maps to Failed.
            if (insertedId.IsNull)
            {
                return new SpecInsertionResult(
                    message.StartsWith("Insertion cancelled", StringComparison.Ordinal)
                        ? SpecInsertionStatus.Cancelled
                        : SpecInsertionStatus.Failed,
                    insertedId,
                    message,
                    null);
            }

            // An object id paired with a failure message happens when routing failed after the
            // component was committed and its automatic erase also failed, so TryAddPart left
            // insertedId set. The caller gets the id to inspect, and no transfer is attempted.
            if (message.StartsWith("Insert failed", StringComparison.Ordinal))
            {
                return new SpecInsertionResult(
                    SpecInsertionStatus.Failed,
                    insertedId,
                    message,
                    new SpecTagTransferResult(
                        SpecTagTransferStatus.Skipped,
                        "Tag transfer skipped because placement did not complete. Inspect the remaining component."));
            }

            // Stays null when no transfer callback was given, so the result then carries no
            // transfer outcome.
            SpecTagTransferResult? transferResult = null;
            if (transfer is not null)
            {
                try
                {
                    // attachmentMismatch is non-null both when no snapshot was supplied and when
                    // CheckAttachment found a difference. Tags are therefore transferred only onto
                    // a component verified to sit where the user picked, and only if the context
                    // is still current.
                    transferResult = attachmentMismatch is not null
                        ? new SpecTagTransferResult(SpecTagTransferStatus.Skipped, "Component inserted; tag transfer skipped: " + attachmentMismatch)
                        : contextIsCurrent is not null && !contextIsCurrent()
                            ? new SpecTagTransferResult(SpecTagTransferStatus.Skipped, "Tag transfer skipped: the context changed.")
                            : transfer(insertedId);
                }
                catch (Exception exception)
                {
                    // The component is already committed. Report a partial result instead of rolling
                    // back or claiming overall failure of an unrelated transfer step.
                    transferResult = new SpecTagTransferResult(
                        SpecTagTransferStatus.Failed,
                        "The component was inserted, but tag transfer failed: " + ExceptionMessage(exception));
                }

                // The transfer outcome is appended to the insertion message, e.g. "Inserted Valve:
                // ... Tag transfer skipped: the context changed."
                message = $"{message} {transferResult.Message}";
            }

            return new SpecInsertionResult(
                SpecInsertionStatus.Inserted,
                insertedId,
                message,
                transferResult);
        }

        /// <summary>
        /// Runs the whole interactive insertion and reports everything through the returned string.
        /// insertedId becomes non-null only once TryAddPart creates the object. attachmentMismatch
        /// starts as the no-context message and is replaced only when placement reaches the
        /// attachment check.
        /// </summary>
        private static string InsertCore(
            SpecSearchRow row,
            out ObjectId insertedId,
            Func<bool>? contextIsCurrent,
            Func<bool>? validatePlacementContext,
            AttachmentSnapshot? attachment,
            out string? attachmentMismatch)
        {
            insertedId = ObjectId.Null;
            attachmentMismatch = "No picked attachment context was supplied.";
            try
            {
                var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (document is null)
                {
                    return "No active drawing.";
                }

                var editor = document.Editor;
                var database = document.Database;
                if (row.Type.Equals("Pipe", StringComparison.OrdinalIgnoreCase))
                {
                    // Pipe insertion is a routing workflow in Plant.
                    return "Pipe insertion from Spec Browser is not supported yet. Use Plant's routing tools for pipe runs.";
                }

                var contentManager = PnP.ContentManager.GetContentManager();
                // Lookup happens before any jig is shown, so a missing or ambiguous part fails
                // without asking the user to place anything.
                var (matchOrNull, fallbackNotice, failureMessage) = FindSpecPart(
                    row,
                    database,
                    contentManager);
                if (matchOrNull is null)
                {
                    // failureMessage carries the lookup's own reason, such as ambiguity, a symbol
                    // failure or no match; the fallback text covers a lookup that returned none.
                    return failureMessage
                           ?? $"Could not find an exact insertable spec part in Plant's spec manager: {row.Spec} / {row.Type}.";
                }

                var match = matchOrNull;

                // Only the project's "Piping" part is used; its data links manager drives both the
                // fastener check and the object adder.
                var pipingProject = Autodesk.ProcessPower.PlantInstance.PlantApplication.CurrentProject?.ProjectParts?["Piping"];
                if (pipingProject is null)
                {
                    return "No active Plant 3D Piping project part was found.";
                }

                var dataLinksManager = pipingProject.DataLinksManager;
                var dataLinksManager3d = DataLinksManager3d.Get3dManager(dataLinksManager);

                // A part whose table in the Plant database is a kind of "Fasteners" is refused
                // here, before any asset is built.
                if (dataLinksManager.HasTable(match.Part.Type) &&
                    dataLinksManager.GetPnPDatabase().Tables[match.Part.Type].IsKindOf("Fasteners"))
                {
                    return match.Part.Type + " is a joint fastener. Use Plant's joint placement workflow.";
                }

                // Temporary asset at the origin, oriented along X with Z up, used to count static
                // ports and as the object the jigs move. TryAddPart inserts a clone of it, and
                // this instance is disposed when the method ends.
                using var asset = new PipeInlineAsset
                {
                    SymbolId = match.SymbolId,
                    Position = Point3d.Origin
                };
                asset.SetOrientation(Vector3d.XAxis, Vector3d.ZAxis);
                int portCount = asset.GetPorts(PortType.Static).Count;
                // Rejects part types that have their own Plant workflows, and fittings outside one
                // to four static ports, before any prompt appears.
                if (IsSpecializedPlacement(match.Part, portCount, out var unsupportedReason))
                {
                    return unsupportedReason;
                }

                var placement = new SpecPartPlacementJig(asset, match.Part);

                // The keyword cycles the connection port so the point and any branch orientation stay synchronized.
                placement.StartPointMonitor();
                PromptStatus status;
                try
                {
                    // Each keyword response cycles the port and restarts the drag; any other
                    // status ends the loop. The finally block stops the point monitor even if Drag
                    // throws.
                    do
                    {
                        status = editor.Drag(placement).Status;
                        if (status == PromptStatus.Keyword)
                        {
                            placement.CyclePort();
                        }
                    }
                    while (status == PromptStatus.Keyword);
                }
                finally
                {
                    placement.StopPointMonitor();
                }

                // Only OK continues; every other placement status aborts with no object created.
                if (status != PromptStatus.OK)
                {
                    return "Insertion cancelled.";
                }

                // A free placement with no snap target gets a free rotation step. OK, or None for
                // accepting the current angle, continues; any other status cancels.
                if (placement.TargetKind == PlacementTargetKind.None)
                {
                    var freeRotationStatus = editor.Drag(new SpecPartRotationJig(asset)).Status;
                    if (freeRotationStatus != PromptStatus.OK && freeRotationStatus != PromptStatus.None)
                    {
                        return "Insertion cancelled.";
                    }
                }

                // Open-port snaps and branch ports get an orientation pass before insertion.
                if (placement.TargetKind == PlacementTargetKind.OpenPort ||
                    placement.HasBranchPort)
                {
                    // The placement jig supplies the branch port index and the axis and origin
                    // this rotation pass works with.
                    var branchRotation = new SpecPartBranchRotationJig(
                        asset,
                        placement.BranchPortIndex,
                        placement.RotationAxis,
                        placement.RotationOrigin);
                    var rotationStatus = editor.Drag(branchRotation).Status;
                    if (rotationStatus != PromptStatus.OK && rotationStatus != PromptStatus.None)
                    {
                        return "Insertion cancelled.";
                    }
                }

                // Both context checks are repeated after the jigs because the user can switch
                // drawings or edit the picked component while dragging. Returning the "Insertion
                // cancelled" prefix keeps the result status Cancelled.
                if (contextIsCurrent is not null && !contextIsCurrent())
                {
                    return "Insertion cancelled: the component context changed during placement.";
                }
                if (validatePlacementContext is not null && !validatePlacementContext())
                {
                    return "Insertion cancelled: the picked component or its connection properties changed during placement.";
                }

                // Evaluated before TryAddPart so it reads the jig's final target. Its result never
                // blocks insertion; it only decides whether tag transfer runs.
                attachmentMismatch = CheckAttachment(attachment, placement, database);

                // TryAddPart returns a message only for a Plant rejection. Routing failures are
                // thrown instead and reach the catch below as "Insert failed".
                var error = TryAddPart(database, dataLinksManager3d, match, placement, out insertedId);
                if (error is not null)
                {
                    return "Insert failed: " + error;
                }

                string notice = string.IsNullOrWhiteSpace(fallbackNotice) ? "" : $" {fallbackNotice}";
                return $"Inserted {match.Part.Type}: {row.LongDescription}.{notice}";
            }
            catch (Exception exception)
            {
                // Exceptions here, including the routing failure rethrown by TryAddPart, become an
                // "Insert failed" message, which InsertWithSnapshot reads to set a Failed status.
                return string.IsNullOrWhiteSpace(exception.Message)
                    ? "Insert failed: " + exception.GetType().FullName + " was thrown."
                    : "Insert failed: " + exception.Message;
            }
        }

        /// <summary>
        /// The database comes from whichever document is active when the snapshot is taken, and the
        /// line group row ids are copied into a new list.
        /// </summary>
        private static AttachmentSnapshot? SnapshotAttachment(ContextComponent? context)
        {
            return context is null
                ? null
                : new AttachmentSnapshot(
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Database,
                    context.Handle,
                    context.SelectedPort?.Name ?? "",
                    context.SelectedPort?.NominalValue ?? 0,
                    context.SelectedPort?.NominalUnit ?? "",
                    context.LineGroupRowIds.ToList());
        }

        /// <summary>
        /// Returns null only when the jig's actual target agrees with the snapshot and the chosen
        /// port's nominal size equals the picked port's. Every other outcome, including an
        /// exception, is a readable reason.
        /// </summary>
        private static string? CheckAttachment(
            AttachmentSnapshot? expected,
            SpecPartPlacementJig placement,
            Database? database)
        {
            if (expected is null)
            {
                return "No picked attachment context was supplied.";
            }
            try
            {
                // The snapshot database is compared by reference with the database used for
                // placement, so a snapshot taken in another drawing never passes.
                if (!ReferenceEquals(expected.Database, database) || string.IsNullOrWhiteSpace(expected.Handle))
                {
                    return "The picked attachment belongs to another drawing or cannot be identified.";
                }

                var placementTarget = placement.TargetKind switch
                {
                    PlacementTargetKind.OpenPort => ContextAttachmentKind.OpenPort,
                    PlacementTargetKind.PipeInterior => ContextAttachmentKind.PipeInterior,
                    _ => ContextAttachmentKind.None
                };
                // A free placement has no target id, so its handle is empty.
                string actualHandle = placement.TargetId.IsNull ? "" : placement.TargetId.Handle.ToString();
                // A different component still counts as on the same line when the jig snapped to
                // something and OnSameLine finds it among the snapshot's line group rows. An
                // identical handle is left for Mismatch to judge directly.
                bool onSameLine = placementTarget != ContextAttachmentKind.None &&
                    !string.Equals(actualHandle, expected.Handle, StringComparison.OrdinalIgnoreCase) &&
                    OnSameLine(placement.TargetId, expected.LineGroupRowIds);
                string? typeMismatch = ContextAttachmentLogic.Mismatch(
                    expected.Handle,
                    expected.PortName,
                    actualHandle,
                    placement.TargetPort?.Name ?? "",
                    placementTarget,
                    onSameLine);
                if (typeMismatch is not null)
                {
                    return typeMismatch;
                }

                // Size verification needs a primary port index within range and a positive
                // snapshot size with a unit. A snapshot taken with no selected port carries size
                // zero and fails here.
                if (placement.PrimaryPortIndex < 0 ||
                    placement.PrimaryPortIndex >= placement.Ports.Count ||
                    expected.NominalValue <= 0 ||
                    string.IsNullOrWhiteSpace(expected.NominalUnit))
                {
                    return "The actual inserted connection port or its nominal size could not be verified.";
                }

                // Reads the spec part's own nominal diameter for the port chosen in the jig, not
                // the target's.
                var actualDiameter = placement.SpecPart.Port(placement.Ports[placement.PrimaryPortIndex].Name).NominalDiameter;
                // Accepted spellings are trimmed, compared case-insensitively and collapsed to
                // "in" or "mm", e.g. " Inches " becomes "in". Any other unit is rejected rather
                // than guessed.
                string? actualUnit = expected.NominalUnit.Trim().ToLowerInvariant() switch
                {
                    "in" or "inch" or "inches" => "in",
                    "mm" or "millimeter" or "millimeters" => "mm",
                    _ => null
                };
                if (actualUnit is null)
                {
                    return "The selected connection's nominal unit is unsupported.";
                }
                // Compared as NominalDiameter values built from the snapshot's unit and number: a
                // picked 4 in port requires the chosen port to equal NominalDiameter("in", 4).
                if (!actualDiameter.Equals(new NominalDiameter(actualUnit, expected.NominalValue)))
                {
                    return "The inserted component's chosen connection port has a different nominal size from the selected context port.";
                }
                return null;
            }
            catch (Exception exception)
            {
                return "The actual attachment could not be verified: " + ExceptionMessage(exception);
            }
        }

        /// <summary>
        /// Tries each part-type candidate in order and stops at the first whose filtered lookup
        /// gives a match or a definite failure. A candidate that gives neither, or that Plant
        /// rejects with InvalidSpecPartException, moves the search on to the next one.
        /// </summary>
        private static SpecPartLookupResult FindSpecPart(
            SpecSearchRow row,
            Database? database,
            PnP.ContentManager contentManager)
        {
            var specManager = PnP.SpecManager.GetSpecManager();
            if (specManager is null)
            {
                return new SpecPartLookupResult(null, null, "Plant's spec manager is not available.");
            }

            foreach (var partType in GetPartTypeCandidates(row))
            {
                bool hasType;
                try
                {
                    hasType = specManager.HasType(row.Spec, partType);
                }
                catch (InvalidSpecPartException)
                {
                    continue;
                }

                if (!hasType)
                {
                    continue;
                }

                try
                {
                    var lookup = FindSpecPart(specManager, row, partType, database, contentManager);
                    if (lookup.Match is not null || lookup.FailureMessage is not null)
                    {
                        // When the matching type is an alias rather than the row's own type, the
                        // notice says so, appended after any filter-fallback notice.
                        if (lookup.Match is not null && !string.Equals(partType, row.Type, StringComparison.OrdinalIgnoreCase))
                        {
                            var normalization = $"Lookup used Plant part-type alias '{partType}' for '{row.Type}'.";
                            lookup = lookup with
                            {
                                FallbackNotice = string.IsNullOrWhiteSpace(lookup.FallbackNotice)
                                    ? normalization
                                    : lookup.FallbackNotice + " " + normalization
                            };
                        }
                        return lookup;
                    }
                }
                catch (InvalidSpecPartException)
                {
                    continue;
                }
            }

            // Reached only when no candidate type produced a match or a definite failure.
            return new SpecPartLookupResult(
                null,
                null,
                $"Could not find an exact insertable spec part in Plant's spec manager: {row.Spec} / {row.Type}. "
                + "No arbitrary type-only fallback was used.");
        }

        /// <summary>
        /// Walks the filter sets from strictest to loosest and scores every part Plant returns for
        /// each set. The first set with a positive-scoring candidate decides the outcome: a single
        /// best part with a symbol is a match, while a tie or a symbol failure is a definite
        /// failure. All nulls tell the caller to try the next part type.
        /// </summary>
        private static SpecPartLookupResult FindSpecPart(
            PnP.SpecManager specManager,
            SpecSearchRow row,
            string partType,
            Database? database,
            PnP.ContentManager contentManager)
        {
            foreach (var filter in BuildFilterSets(row))
            {
                var candidates = new List<(SpecPart Part, int Score)>();
                PnP.SpecPartReader reader;
                try
                {
                    reader = specManager.SelectParts(row.Spec, partType, filter.Names, filter.Values);
                }
                catch (InvalidSpecPartException)
                {
                    continue;
                }

                while (true)
                {
                    bool next;
                    try
                    {
                        // A reader error ends the scan for this filter set but keeps the
                        // candidates already collected.
                        next = reader.Next();
                    }
                    catch (InvalidSpecPartException)
                    {
                        next = false;
                    }

                    if (!next)
                    {
                        break;
                    }

                    try
                    {
                        // Each current row is copied into its own SpecPart; a part that throws
                        // while being copied or scored is skipped.
                        var candidate = new SpecPart();
                        candidate.AssignFrom(reader.Current);
                        int score = ScoreMatch(candidate, row, partType);
                        if (score > 0)
                        {
                            candidates.Add((candidate, score));
                        }
                    }
                    catch (InvalidSpecPartException)
                    {
                    }
                }

                if (candidates.Count == 0)
                {
                    continue;
                }

                var orderedCandidates = candidates.OrderByDescending(c => c.Score).ToList();
                var bestCandidate = orderedCandidates[0];
                // Any second candidate with the top score makes the choice ambiguous. For example,
                // scores 125, 125 and 90 give tiedBest 2, and nothing is inserted.
                long tiedBest = orderedCandidates
                    .Count(candidate => candidate.Score == bestCandidate.Score);
                if (tiedBest > 1)
                {
                    return new SpecPartLookupResult(
                        null,
                        null,
                        $"Plant returned {tiedBest} equally ranked {partType} parts using {filter.Description}. "
                        + "The selection is ambiguous, so nothing was inserted.");
                }

                // A symbol failure for the best part ends the lookup instead of trying a looser
                // filter set.
                var symbolId = TryGetSymbol(contentManager, bestCandidate.Part, database, out var symbolFailure);
                if (symbolId.IsNull)
                {
                    string reason = string.IsNullOrWhiteSpace(symbolFailure)
                        ? "Plant returned ObjectId.Null."
                        : symbolFailure!;
                    return new SpecPartLookupResult(
                        null,
                        null,
                        "Plant found the selected "
                            + bestCandidate.Part.Type
                            + " using "
                            + filter.Description
                            + ", but its symbol could not be generated: "
                            + reason
                            + " No looser fallback was attempted.");
                }

                // Fallback sets still require the candidate to pass ScoreMatch's identity checks,
                // so the notice reports a looser query, not a looser match.
                string? notice = filter.IsFallback
                    ? "Lookup used " + filter.Description + "; the matched identifying values were verified before insertion."
                    : null;
                return new SpecPartLookupResult(new SpecPartMatch(bestCandidate.Part, symbolId), notice, null);
            }

            return new SpecPartLookupResult(null, null, null);
        }

        /// <summary>
        /// Lazily yields filter sets from strictest to loosest: record ids and item code, then size
        /// with descriptions, then size alone, and finally an empty set that asks Plant for every
        /// part of the type. Sets that collect no names are skipped, but the empty last set is
        /// always yielded, so at least one set is tried.
        /// </summary>
        private static IEnumerable<SpecFilterSet> BuildFilterSets(SpecSearchRow row)
        {
            var itemCodeFilters = BuildFilters(
                row,
                "record/item-code lookup",
                false,
                "SizeRecordId",
                "PartSizeRecordId",
                "PartFamilyId",
                "ItemCode",
                "Item Code");
            if (itemCodeFilters.Names.Count > 0)
            {
                yield return itemCodeFilters;
            }

            var sizeAndDescriptionFilters = BuildFilters(
                row,
                "size and description fallback",
                true,
                "NominalDiameter",
                "Nominal Diameter",
                "Size",
                "PartSizeLongDesc",
                "PartFamilyLongDesc");
            if (sizeAndDescriptionFilters.Names.Count > 0)
            {
                yield return sizeAndDescriptionFilters;
            }

            var sizeFilters = BuildFilters(
                row,
                "size-only fallback",
                true,
                "NominalDiameter",
                "Nominal Diameter",
                "Size");
            if (sizeFilters.Names.Count > 0)
            {
                yield return sizeFilters;
            }

            yield return new SpecFilterSet(new StringCollection(), new StringCollection(), "unfiltered exact-match fallback", true);
        }

        /// <summary>
        /// Collects each listed property that has a non-blank value in row.Values, then adds
        /// canonical ItemCode and NominalDiameter entries from the row's own fields when the list
        /// asks for them and no entry of that name was collected. With row.Values holding only Size
        /// = 4 and row.Size = 4, the size-only set becomes Size = 4 plus NominalDiameter = 4.
        /// </summary>
        private static SpecFilterSet BuildFilters(SpecSearchRow row, string description, bool isFallback, params string[] propertyNames)
        {
            var names = new StringCollection();
            var values = new StringCollection();
            foreach (var name in propertyNames)
            {
                AddFilter(row, names, values, name);
            }

            // "ItemCode" and "Item Code" both normalize to "itemcode", so either spelling in the
            // list enables this step.
            if (propertyNames.Any(name => Normalize(name) == "itemcode"))
            {
                if (!names.Cast<string>().Any(name => string.Equals(Normalize(name), Normalize("ItemCode"), StringComparison.OrdinalIgnoreCase))
                    && !string.IsNullOrWhiteSpace(row.ItemCode))
                {
                    names.Add("ItemCode");
                    values.Add(row.ItemCode);
                }
            }

            // Only an already collected NominalDiameter spelling blocks this step; a collected
            // Size entry does not.
            if (!names.Cast<string>().Any(name => string.Equals(Normalize(name), Normalize("NominalDiameter"), StringComparison.OrdinalIgnoreCase))
                && propertyNames.Any(name =>
                {
                    var normalized = Normalize(name);
                    return normalized == "nominaldiameter" || normalized == "size";
                })
                && !string.IsNullOrWhiteSpace(row.Size))
            {
                names.Add("NominalDiameter");
                values.Add(row.Size);
            }

            return new SpecFilterSet(names, values, description, isFallback);
        }

        /// <summary>
        /// Blank or absent row values add no filter, so names and values keep the same length and
        /// stay aligned by index.
        /// </summary>
        private static void AddFilter(SpecSearchRow row, StringCollection names, StringCollection values, string propertyName)
        {
            if (!row.Values.TryGetValue(propertyName, out var value)
                || string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            names.Add(propertyName);
            values.Add(value);
        }

        /// <summary>
        /// Returns 0 to reject a candidate. A record id, an item code or a size that the row has
        /// but the part does not reproduce rejects it outright. Matches add 100 per record id, 50
        /// for the item code, 30 for size, and 20, 15 or 10 for the long, family or short
        /// description, plus 10 when the type equals the expected type. For example, matching type,
        /// item code, size and long description give 10 + 50 + 30 + 20 = 110.
        /// </summary>
        private static int ScoreMatch(SpecPart part, SpecSearchRow row, string expectedType)
        {
            int score = 0;
            bool hasIdentityEvidence = false;
            if (string.Equals(part.Type, expectedType, StringComparison.OrdinalIgnoreCase))
            {
                score += 10;
            }

            foreach (var propertyName in new[] { "SizeRecordId", "PartSizeRecordId", "PartFamilyId" })
            {
                if (!row.Values.TryGetValue(propertyName, out var expected) || string.IsNullOrWhiteSpace(expected))
                {
                    continue;
                }

                string actual = ReadPartValue(part, propertyName);
                if (string.IsNullOrWhiteSpace(actual) || !ExactValueMatch(actual, expected))
                {
                    return 0;
                }
                score += 100;
                hasIdentityEvidence = true;
            }

            if (!string.IsNullOrWhiteSpace(row.ItemCode))
            {
                // Uses the first non-blank value among several property spellings. A part with
                // none of them reads as empty, which never equals a non-blank item code, so that
                // part is rejected.
                var actualItemCode = ReadFirstPartValue(
                    part,
                    "ItemCode",
                    "Item Code",
                    "Item_Code",
                    "Item",
                    "Code",
                    "ManufacturerPartNumber",
                    "PartNumber");
                if (!ExactValueMatch(actualItemCode, row.ItemCode))
                {
                    return 0;
                }
                score += 50;
                hasIdentityEvidence = true;
            }

            int sizeScore = ScoreCanonicalMatch(part, row.Size, 30, "NominalDiameter", "Nominal Diameter", "Size", "ND", "NPD", "Diameter");
            if (!string.IsNullOrWhiteSpace(row.Size) && sizeScore == 0)
            {
                return 0;
            }

            // All three description scores compare their properties against the row's long
            // description, and a miss only withholds points rather than rejecting the part.
            int longDescriptionScore = ScoreCanonicalMatch(
                part,
                row.LongDescription,
                20,
                "PartSizeLongDesc",
                "LongDescription");
            int familyDescriptionScore = ScoreCanonicalMatch(
                part,
                row.LongDescription,
                15,
                "PartFamilyLongDesc",
                "Description");
            int shortDescriptionScore = ScoreCanonicalMatch(
                part,
                row.LongDescription,
                10,
                "ShortDescription",
                "Short Description");

            score += sizeScore + longDescriptionScore + familyDescriptionScore + shortDescriptionScore;
            hasIdentityEvidence |= sizeScore > 0
                || longDescriptionScore > 0
                || familyDescriptionScore > 0
                || shortDescriptionScore > 0;

            if (!hasIdentityEvidence)
            {
                // A type-only candidate could select the wrong part.
                return 0;
            }

            return score;
        }

        /// <summary>
        /// Gives the points only when the row value and the part's first non-blank listed property
        /// both exist and match; otherwise 0.
        /// </summary>
        private static int ScoreCanonicalMatch(SpecPart part, string expected, int points, params string[] propertyNames)
        {
            if (string.IsNullOrWhiteSpace(expected))
            {
                return 0;
            }

            string actual = ReadFirstPartValue(part, propertyNames);
            if (string.IsNullOrWhiteSpace(actual))
            {
                return 0;
            }

            return ExactValueMatch(actual, expected) ? points : 0;
        }

        /// <summary>
        /// Builds an ordered, de-duplicated list of part types to try: class-like values from the
        /// row's properties first, then the row type and source table, then aliases derived from
        /// each. Values are trimmed and compared case-insensitively, so Type "Valves" and
        /// SourceTable "GateValve" give "Valves", "GateValve" and "Valve", and the later "Valve"
        /// aliases are dropped as duplicates.
        /// </summary>
        private static IEnumerable<string> GetPartTypeCandidates(SpecSearchRow row)
        {
            var candidates = new List<string>();
            void AddCandidate(string? value)
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    return;
                }

                value = value.Trim();
                if (!candidates.Contains(value, StringComparer.OrdinalIgnoreCase))
                {
                    candidates.Add(value);
                }
            }

            foreach (var propertyName in new[] { "PnPClassName", "PartClass", "ClassName", "PartType", "ComponentType" })
            {
                if (row.Values.TryGetValue(propertyName, out var classValue))
                {
                    AddCandidate(classValue);
                }
            }

            AddCandidate(row.Type);
            AddCandidate(row.SourceTable);

            foreach (var alias in GetPartTypeAliases(row.Type))
            {
                AddCandidate(alias);
            }

            foreach (var alias in GetPartTypeAliases(row.SourceTable))
            {
                AddCandidate(alias);
            }

            return candidates;
        }

        /// <summary>
        /// Lazily yields the value with its trailing s characters removed when the normalized form
        /// ends in s, then the Plant types of every keyword found in it.
        /// </summary>
        private static IEnumerable<string> GetPartTypeAliases(string? value)
        {
            var normalized = Normalize(value!);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                yield break;
            }

            if (normalized.EndsWith("s", StringComparison.OrdinalIgnoreCase) && normalized.Length > 1)
            {
                yield return value!.Trim().TrimEnd('s', 'S');
            }

            foreach (var (keyword, partTypes) in PartTypeAliases)
            {
                if (normalized.Contains(keyword, StringComparison.OrdinalIgnoreCase))
                {
                    foreach (var partType in partTypes)
                    {
                        yield return partType;
                    }
                }
            }
        }

        /// <summary>
        /// A null value or any error while reading gives an empty string, so callers treat
        /// unreadable properties as absent.
        /// </summary>
        private static string ReadPartValue(SpecPart part, string propertyName)
        {
            try
            {
                var value = part.PropValue(propertyName);
                return value?.ToString() ?? "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// failure is empty on success, a fixed message when Plant returns a null symbol, or the
        /// exception message (the type name when the message is blank).
        /// </summary>
        private static ObjectId TryGetSymbol(
            PnP.ContentManager contentManager,
            SpecPart part,
            Database? database,
            out string? failure)
        {
            try
            {
                // Request the symbol in the current drawing units for the current database.
                var plantUnit = (Units)ProjectUnits.CurrentLinearUnit;
                var symbol = contentManager.GetSymbol(part, database, plantUnit);
                failure = symbol.IsNull ? "Plant returned no symbol for the matched catalog part." : "";
                return symbol;
            }
            catch (Exception exception)
            {
                failure = string.IsNullOrWhiteSpace(exception.Message) ? exception.GetType().Name : exception.Message;
                return ObjectId.Null;
            }
        }

        /// <summary>
        /// Matching uses substrings of the normalized type, so names such as "PipeSupport" or
        /// "GasketSpiral" are caught, while "pipe" and "pipebend" must match exactly. Olets are
        /// refused separately, and any remaining part must have one to four static ports on the
        /// temporary asset.
        /// </summary>
        private static bool IsSpecializedPlacement(SpecPart part, int portCount, out string reason)
        {
            string normalized = Normalize(part.Type);
            bool unsupported =
                normalized.Contains("support", StringComparison.OrdinalIgnoreCase) ||
                normalized.Contains("gasket", StringComparison.OrdinalIgnoreCase) ||
                normalized.Contains("bolt", StringComparison.OrdinalIgnoreCase) ||
                normalized.Contains("actuator", StringComparison.OrdinalIgnoreCase) ||
                normalized == "pipe" ||
                normalized == "pipebend";
            if (unsupported)
            {
                reason = part.Type + " uses a specialized Plant placement workflow and cannot be inserted from Spec Browser yet.";
                return true;
            }

            if (normalized.Contains("olet", StringComparison.OrdinalIgnoreCase))
            {
                reason = "Branch component " + part.Type + " requires branch-port placement, which is not supported from Spec Browser yet.";
                return true;
            }

            if (portCount < 1 || portCount > 4)
            {
                reason = $"Component {part.Type} has {portCount} static ports. Spec Browser supports fittings with one to four static ports.";
                return true;
            }

            reason = "";
            return false;
        }

        /// <summary>
        /// Adds a clone of the jig's asset through Plant's object adder in its own transaction,
        /// commits it, then connects it to the jig target. A Plant rejection comes back as a
        /// message. A routing failure erases the new object when it can and is rethrown, so the
        /// caller sees a rejection, a removed component, or a committed component whose id is kept.
        /// </summary>
        private static string? TryAddPart(
            Database database,
            DataLinksManager3d dlm3d,
            SpecPartMatch match,
            SpecPartPlacementJig placement,
            out ObjectId insertedId)
        {
            insertedId = ObjectId.Null;
            try
            {
                // -1 means no line group: a free placement, or a target whose line group cannot be
                // read, leaves the adder's default in place.
                int lineGroupId = -1;
                if (!placement.TargetId.IsNull)
                {
                    try { lineGroupId = PnP3dTagFormat.lineGroupIdFromObjId(placement.TargetId); }
                    catch { lineGroupId = -1; }
                }

                // Keep the jig's orientation and final port choice by cloning its temporary asset.
                var asset = (PipeInlineAsset)placement.Asset.Clone();
                using var transaction = database.TransactionManager.StartOpenCloseTransaction();
                using var adder = new PipingObjectAdder(dlm3d, database);
                if (lineGroupId >= 0)
                {
                    adder.LineGroupId = lineGroupId;
                }

                adder.Add(match.Part, asset);
                transaction.AddNewlyCreatedDBObject(asset, true);
                insertedId = asset.ObjectId;
                // The component is committed before any routing, so a routing failure must undo it
                // below with an explicit erase rather than by aborting this transaction.
                transaction.Commit();

                try
                {
                    if (placement.TargetKind == PlacementTargetKind.PipeInterior)
                    {
                        // Split the selected pipe at the placement and connect both runs to the component.
                        RoutingHelper.BreakPipeWithAsset(
                            placement.TargetId,
                            insertedId,
                            placement.PrimaryPortIndex,
                            placement.SecondaryPortIndex,
                            true);
                    }
                    else if (placement.TargetKind == PlacementTargetKind.OpenPort &&
                        placement.TargetPort is not null &&
                        placement.PrimaryPortIndex >= 0)
                    {
                        // Pairs the new component's primary port, as chosen in the jig, with the
                        // target's open port.
                        var part1 = new Pair { ObjectId = insertedId, Port = placement.Ports[placement.PrimaryPortIndex] };
                        var part2 = new Pair { ObjectId = placement.TargetId, Port = placement.TargetPort };
                        new LockEntity(placement.TargetId, true, true, true);
                        RoutingHelper.Connect(part1, part2, false, false, false, lineGroupId, null, Tolerance.Global);
                    }
                }
                catch (Exception connectException)
                {
                    // The id is cleared only when the erase succeeded, so a component that still
                    // exists keeps its id for the caller to report.
                    string cleanup = TryEraseFailedInsert(database, insertedId);
                    if (string.IsNullOrWhiteSpace(cleanup))
                    {
                        insertedId = ObjectId.Null;
                    }

                    string cleanupNotice = string.IsNullOrWhiteSpace(cleanup)
                        ? "The unconnected component was removed."
                        : "Automatic cleanup also failed: " + cleanup;
                    // InvalidOperationException is not caught by the InvalidSpecPartException
                    // handler below, so it leaves this method and InsertCore turns it into an
                    // "Insert failed" message.
                    throw new InvalidOperationException(
                        "Plant routing failed: " + ExceptionMessage(connectException) + " " + cleanupNotice,
                        connectException);
                }
                return null;
            }
            catch (InvalidSpecPartException exception)
            {
                // Plant rejects certain parts from this placement route.
                return match.Part.Type + " was rejected by Plant: " + exception.Message;
            }
        }

        /// <summary>
        /// An empty string means success or nothing to erase (a null or already erased id);
        /// otherwise it holds the error message. Objects that are not entities are left in place.
        /// </summary>
        private static string TryEraseFailedInsert(Database database, ObjectId insertedId)
        {
            try
            {
                if (insertedId.IsNull || insertedId.IsErased)
                {
                    return "";
                }

                using var transaction = database.TransactionManager.StartTransaction();
                var entity = transaction.GetObject(insertedId, OpenMode.ForWrite, false) as Entity;
                if (entity is not null)
                {
                    entity.Erase();
                }

                transaction.Commit();
                return "";
            }
            catch (Exception exception)
            {
                return ExceptionMessage(exception);
            }
        }

        /// <summary>
        /// Falls back to the exception's full type name, then its short name, when the message is
        /// blank.
        /// </summary>
        private static string ExceptionMessage(Exception exception)
        {
            return string.IsNullOrWhiteSpace(exception.Message)
                ? exception.GetType().FullName ?? exception.GetType().Name
                : exception.Message;
        }

        private static string ReadFirstPartValue(SpecPart part, params string[] propertyNames)
        {
            foreach (var propertyName in propertyNames)
            {
                var value = ReadPartValue(part, propertyName);
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value;
                }
            }

            return "";
        }

        /// <summary>
        /// When both sides parse as GUIDs they are compared as GUIDs, so braced and unbraced forms
        /// or different letter case still match. Otherwise trimmed text is compared
        /// case-insensitively, so an empty actual value never equals a non-blank expected one.
        /// </summary>
        private static bool ExactValueMatch(string actual, string expected)
        {
            if (!Guid.TryParse(actual, out var actualGuid) || !Guid.TryParse(expected, out var expectedGuid))
            {
                return actual.Trim().Equals(expected.Trim(), StringComparison.OrdinalIgnoreCase);
            }

            return actualGuid == expectedGuid;
        }

        /// <summary>
        /// Keeps only letters and digits, lowercased, so "Nominal Diameter" becomes
        /// "nominaldiameter".
        /// </summary>
        private static string Normalize(string value)
        {
            return new string(value
                .Where(char.IsLetterOrDigit)
                .Select(char.ToLowerInvariant)
                .ToArray());
        }

        private sealed record SpecPartMatch(SpecPart Part, ObjectId SymbolId);

        /// <summary>
        /// Three outcomes: a Match with an optional notice, a FailureMessage that stops the search,
        /// or all null, meaning nothing was found and the next option may be tried.
        /// </summary>
        private sealed record SpecPartLookupResult(
            SpecPartMatch? Match,
            string? FallbackNotice,
            string? FailureMessage);

        /// <summary>
        /// Names and Values are parallel collections passed to SelectParts. IsFallback marks sets
        /// looser than the item-code lookup and makes a match carry a notice.
        /// </summary>
        private sealed record SpecFilterSet(
            StringCollection Names,
            StringCollection Values,
            string Description,
            bool IsFallback);
    }
}
