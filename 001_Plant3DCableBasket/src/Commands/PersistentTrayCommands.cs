/*
 * Attaches, refreshes, restores and rotates a saved CableTray display drawn over native Plant
 * Pipes, without replacing the Pipes or their connections. Every public command goes through Run,
 * which checks for an active document and a license, requires the project context, runs the action
 * and then turns display capture back on. If the action throws, capture stays off and the editor
 * shows the error. Attaching reads a Setup snapshot of the configuration and spec fingerprints
 * first. It then checks that snapshot again with RequireFresh after the user picks objects and
 * again after the Pipes are validated. Validated Pipes are resolved into straights and bends
 * before PersistentTrayDisplay.Attach draws them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ProcessPower.PnP3dObjects;
using Plant3DCableBasket.Configuration;
using Plant3DCableBasket.Display;
using Plant3DCableBasket.Native;
using Plant3DCableBasket.Resolution;
using Plant3DToolkit.Licensing;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Plant3DCableBasket.Commands
{
    public static class PersistentTrayCommands
    {
        internal static void Initialize()
        {
            PersistentTrayDisplay.Initialize();
        }

        internal static void Terminate()
        {
            PersistentTrayDisplay.Terminate();
        }

        /// <summary>
        /// Turns capture off for the document. AttachSelected and RestoreSelected call it before
        /// they change the display, and Run calls it on license failure and on any exception.
        /// </summary>
        internal static void Stop(Document doc)
        {
            PersistentTrayDisplay.SetCapture(doc, false);
        }

        private static void Run(Action<Document> action)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            // With no active document the command does nothing and prints no message.
            if (doc == null)
                return;

            // The guard's messages go to the command line, each on a new line; when it fails,
            // capture is turned off and the action is never run.
            if (!FeatureLicenseGuard.EnsureLicensed(m => doc.Editor.WriteMessage("\n" + m)))
            {
                Stop(doc);
                return;
            }

            try
            {
                // Runs before the action because ReadSetup and RequireFresh read
                // ProjectContext.ProjectFolder.
                ProjectContext.Require(doc, false);
                action(doc);
                // Capture, paused while the command ran, follows the saved display again.
                PersistentTrayDisplay.SetCapture(doc, true);
            }
            catch (Exception ex)
            {
                // Any exception is swallowed here, including the InvalidDataException thrown by
                // validation and the 256-object limit. Capture is left off because the
                // SetCapture(true) call above is skipped.
                Stop(doc);
                doc.Editor.WriteMessage("\nSaved CableTray display stopped: " + ex.Message +
                    " Native route connections were not replaced.");
            }
        }

        /// <summary>
        /// Loads the project configuration, with a new RouteConfiguration as the fallback, and
        /// reads the named spec's .pspc and .pspx files from the "Spec Sheets" folder, limited to
        /// "Pipe" and "Coupling" parts.
        /// </summary>
        private static Setup ReadSetup()
        {
            string projectFolder = ProjectContext.ProjectFolder;
            RouteConfiguration configuration =
                new ProjectConfigurationStore(projectFolder).Load(new RouteConfiguration());
            // The spec name must be a bare file name: "Tray" passes, but "sub\Tray" fails because
            // Path.GetFileName returns only "Tray".
            if (string.IsNullOrWhiteSpace(configuration.SpecName) ||
                Path.GetFileName(configuration.SpecName) != configuration.SpecName)
                throw new InvalidDataException("Choose an existing project spec in CableTray Setup.");

            string specFolder = Path.Combine(projectFolder, "Spec Sheets");
            SpecInventory inventory = NativeSpecInventory.Read(
                configuration.SpecName,
                Path.Combine(specFolder, configuration.SpecName + ".pspc"),
                Path.Combine(specFolder, configuration.SpecName + ".pspx"),
                null,
                ["Pipe", "Coupling"],
                false);
            // Carries the configuration fingerprint, the inventory and the display bindings
            // resolved from both, so RequireFresh can compare them later.
            return new Setup(
                configuration,
                ConfigurationJson.Fingerprint(configuration),
                inventory,
                TrayDisplayProfileResolver.Resolve(configuration, inventory),
                projectFolder);
        }

        /// <summary>
        /// Reloads the configuration and compares three things with the snapshot: the project
        /// folder, the configuration fingerprint and the combined fingerprint of the two spec
        /// files. Any difference throws, and Run reports it with capture left off.
        /// </summary>
        private static void RequireFresh(Setup setup)
        {
            string projectFolder = ProjectContext.ProjectFolder;
            RouteConfiguration configuration =
                new ProjectConfigurationStore(projectFolder).Load(new RouteConfiguration());
            if (projectFolder != setup.ProjectFolder ||
                ConfigurationJson.Fingerprint(configuration) != setup.ConfigurationHash ||
                ConfigurationResolver.FingerprintFiles(new[]
                {
                    Path.Combine(projectFolder, "Spec Sheets", configuration.SpecName + ".pspc"),
                    Path.Combine(projectFolder, "Spec Sheets", configuration.SpecName + ".pspx")
                }) != setup.Inventory.Fingerprint)
                throw new InvalidDataException(
                    "Project, settings or spec changed during routing. Native Pipes were retained; review setup and attach the display explicitly.");
        }

        public static void AttachSelected()
        {
            // Setup is read before the selection prompt and checked again after it, so edits made
            // while the user is picking objects are caught.
            Run(doc =>
            {
                Stop(doc);
                Setup setup = ReadSetup();
                ObjectId[] selected = Selection(doc, "\nSelect the route, including saved CableTray blocks: ");
                // A cancelled or empty selection returns quietly, and Run then turns capture back
                // on.
                if (selected.Length == 0)
                    return;

                RequireFresh(setup);
                // The current UCS Z axis is the default opening, and allowNonPipes is true, so
                // selected fittings are skipped rather than rejected.
                Apply(doc, selected, setup, doc.Editor.CurrentUserCoordinateSystem.CoordinateSystem3d.Zaxis, true);
            });
        }

        private static void Apply(Document doc, IEnumerable<ObjectId> ids, Setup setup, Vector3d opening, bool allowNonPipes)
        {
            Stopwatch watch = Stopwatch.StartNew();
            List<(ObjectId Id, TrayProfile Profile, Vector3d Opening)> captured =
                new List<(ObjectId Id, TrayProfile Profile, Vector3d Opening)>();
            TrayTopologyResolution topology;

            using (OpenCloseTransaction tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
            {
                // Display blocks are mapped back to their source Pipe; a null source means the id
                // is already the native part. The second Distinct stops a Pipe and its block from
                // being captured twice when both are selected.
                ObjectId[] sources = ids
                    .Distinct()
                    .Select(id =>
                    {
                        ObjectId source = PersistentTrayDisplay.SourceFor(tr, doc.Database, id);
                        return source.IsNull ? id : source;
                    })
                    .Distinct()
                    .ToArray();

                foreach (ObjectId id in sources)
                {
                    // Null, erased and other-drawing ids are skipped without error.
                    if (id.IsNull || id.IsErased || id.Database != doc.Database)
                        continue;

                    Pipe pipe = tr.GetObject(id, OpenMode.ForRead) as Pipe;
                    if (pipe == null)
                    {
                        if (!allowNonPipes)
                            throw new InvalidDataException("Select native straight Pipes only; fittings are retained without conversion.");
                        continue;
                    }

                    if (pipe.OwnerId != SymbolUtilityServices.GetBlockModelSpaceId(doc.Database))
                        throw new InvalidDataException("Only native model-space Pipes in the active drawing are supported.");

                    using (SpecPart part = new SpecPart())
                    {
                        part.AssignFrom(pipe.PartSizeProperties);
                        // Exactly one configured binding must match the part's spec, type and part
                        // GUID; zero matches or two matches both throw with the Pipe's handle.
                        TrayDisplayBinding[] matches = setup.Bindings
                            .Where(b => PlacedPartIdentity.Matches(b.Carrier, part.Spec, part.Type, part.PartGuid))
                            .ToArray();
                        if (matches.Length != 1)
                            throw new InvalidDataException("Pipe " + id.Handle.ToString() +
                                " has no exact configured CableTray carrier identity. No display was applied.");

                        TrayDisplayBinding binding = matches[0];
                        using (PortCollection ports = pipe.GetPorts(PortType.Static))
                        {
                            if (ports.Count != 2)
                                throw new InvalidDataException("A carrier must have exactly two static ports.");

                            // Each configured port name must exist on the part (ordinal
                            // comparison). Its nominal diameter, units and end condition must
                            // equal the configured values exactly.
                            foreach (string name in binding.Carrier.Ports.Select(p => p.Name))
                            {
                                if (!part.PortNames.Cast<string>().Contains(name, StringComparer.Ordinal))
                                    throw new InvalidDataException("Carrier port names changed.");

                                SpecPort port = part.Port(name);
                                SpecPortDescriptor expected = binding.Carrier.Ports.Single(p => p.Name == name);
                                if (port.NominalDiameter.Value != expected.Nominal ||
                                    port.NominalDiameter.Units != expected.Unit ||
                                    port.EndCondition != expected.EndCondition)
                                    throw new InvalidDataException("Carrier port metadata differs from the configured profile.");
                            }

                            // An opening already saved on the Pipe overrides the default, so
                            // attaching again keeps an opening that was rotated before.
                            Vector3d trayOpening = TrayDisplayMetadata.TryReadSource(pipe, tr, out TrayDisplayRecord record)
                                ? record.Opening
                                : opening;
                            captured.Add((id, binding.Profile, trayOpening));
                        }
                    }
                }

                // The spec name comes from the configuration, and ObjectId.Null is passed as the
                // anchor, unlike RotateOpening.
                topology = TrayTopologyReader.Resolve(tr, doc.Database, captured, setup.Configuration.SpecName, ObjectId.Null);
            }

            // Runs before the empty check, so a changed project throws even when nothing was
            // captured.
            RequireFresh(setup);
            if (captured.Count == 0)
            {
                doc.Editor.WriteMessage("\nNo retained configured straight Pipes were captured. Native fittings were kept.");
                return;
            }

            PersistentTrayDisplay.Attach(doc, topology.Pipes, topology.Fittings);
            doc.Editor.WriteMessage(
                $"\nSaved CableTray display: {topology.Pipes.Count} straight segments, {topology.Fittings.Count} bends ({watch.ElapsedMilliseconds} ms). Native parts, connections and line groups retained. Use standard QSAVE to save the drawing.");
            // At most eight resolver warnings are printed.
            foreach (string warning in topology.Warnings.Take(8))
                doc.Editor.WriteMessage("\n" + warning);
        }

        public static void Sync()
        {
            Run(doc => PersistentTrayDisplay.Sync(doc, true, true));
        }

        /// <summary>
        /// Queued items are released before Run, so this happens even when the license check later
        /// fails.
        /// </summary>
        public static void SyncInternal()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc != null)
                PersistentTrayDisplay.ReleaseQueued(doc);

            // Passes false for both flags, while Sync passes true for both.
            Run(active => PersistentTrayDisplay.Sync(active, false, false));
        }

        public static void RestoreSelected()
        {
            Run(doc =>
            {
                Stop(doc);
                ObjectId[] selected = Selection(doc, "\nSelect saved CableTray blocks or their native parts to restore native display: ");
                if (selected.Length == 0)
                    return;

                ObjectId[] restored = PersistentTrayDisplay.Restore(doc, selected);
                // Restored parts become the pickfirst set so the user can edit them with Plant
                // straight away.
                if (restored.Length != 0)
                    doc.Editor.SetImpliedSelection(restored);
                doc.Editor.WriteMessage(
                    $"\n{restored.Length} native parts restored and selected. Edit them with Plant; use Edit CableTray / Refresh to rebuild their saved display. No Plant components or connections were replaced.");
            });
        }

        public static void RotateOpening()
        {
            // Capture is not stopped first, unlike AttachSelected and RestoreSelected.
            Run(doc =>
            {
                ObjectId[] selected = Selection(doc, "\nSelect saved CableTray straights to rotate their opening by 90 degrees: ");
                List<(ObjectId Id, TrayProfile Profile, Vector3d Opening)> anchors =
                    new List<(ObjectId Id, TrayProfile Profile, Vector3d Opening)>();
                TrayTopologyResolution topology;

                using (OpenCloseTransaction tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
                {
                    foreach (ObjectId id in selected)
                    {
                        ObjectId source = PersistentTrayDisplay.SourceFor(tr, doc.Database, id);
                        // Selections that have no source, are not Pipes, or carry no saved display
                        // record are skipped silently.
                        if (source.IsNull)
                            continue;

                        Pipe pipe = tr.GetObject(source, OpenMode.ForRead) as Pipe;
                        if (pipe == null || !TrayDisplayMetadata.TryReadSource(pipe, tr, out TrayDisplayRecord record))
                            continue;

                        using (PortCollection ports = pipe.GetPorts(PortType.Static))
                        {
                            // The axis runs from port 0 to port 1, and the saved opening turns
                            // +90° about it. Example: opening (0,0,1) on axis (1,0,0) becomes
                            // (0,-1,0).
                            Vector3d axis = (ports[1].Position - ports[0].Position).GetNormal();
                            anchors.Add((source, record.Profile, record.Opening.RotateBy(Math.PI / 2, axis)));
                        }
                    }

                    (ObjectId Id, TrayProfile Profile, Vector3d Opening)[] unique =
                        anchors.DistinctBy(p => p.Id).ToArray();
                    // After a block and its Pipe are merged by id, exactly one anchor must remain;
                    // selecting none or two saved straights throws.
                    if (unique.Length != 1)
                        throw new InvalidOperationException("Select one saved straight as the opening anchor for its connected route.");

                    using (SpecPart part = new SpecPart())
                    {
                        // Here the spec name comes from the anchor Pipe's own part rather than
                        // from the configuration. The anchor id is passed so the new opening
                        // spreads through its connected route.
                        part.AssignFrom(((Pipe)tr.GetObject(unique[0].Id, OpenMode.ForRead)).PartSizeProperties);
                        topology = TrayTopologyReader.Resolve(tr, doc.Database, unique, part.Spec, unique[0].Id);
                    }
                }

                PersistentTrayDisplay.Attach(doc, topology.Pipes, topology.Fittings);
                doc.Editor.WriteMessage(
                    $"\nOpening rotated through {topology.Pipes.Count} connected tray straights and {topology.Fittings.Count} bends; native geometry and connections retained.");
                foreach (string warning in topology.Warnings.Take(8))
                    doc.Editor.WriteMessage("\n" + warning);
            });
        }

        /// <summary>
        /// Uses the pickfirst set when there is one, and otherwise prompts with the given message;
        /// a cancel returns an empty array. Duplicate ids are removed before the 256-object limit
        /// is applied.
        /// </summary>
        private static ObjectId[] Selection(Document doc, string message)
        {
            PromptSelectionResult result = doc.Editor.SelectImplied();
            if (result.Status != PromptStatus.OK)
                result = doc.Editor.GetSelection(new PromptSelectionOptions { MessageForAdding = message });
            if (result.Status != PromptStatus.OK)
                return Array.Empty<ObjectId>();

            ObjectId[] ids = result.Value.GetObjectIds().Distinct().ToArray();
            if (ids.Length > 256)
                throw new InvalidOperationException("Select at most 256 objects per operation.");
            return ids;
        }

        /// <summary>
        /// Snapshot taken by ReadSetup; ConfigurationHash and Inventory.Fingerprint are the values
        /// RequireFresh compares against.
        /// </summary>
        private sealed record Setup(
            RouteConfiguration Configuration,
            string ConfigurationHash,
            SpecInventory Inventory,
            IReadOnlyList<TrayDisplayBinding> Bindings,
            string ProjectFolder);
    }
}
