using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using AssigntagExtended.Config;
using AssigntagExtended.Core;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace AssigntagExtended
{
    /// <summary>
    /// While the takeover is on (and licensed), a P&amp;ID object placed by the host's tool-palette
    /// command (a command whose name holds "EXECUTETOOL") gets the extended Assign Tag dialog once
    /// that command has ended, in place of tagging it through the host's own dialog afterwards.
    /// </summary>
    internal static class PnIdExecuteToolTagTakeover
    {
        private static readonly HashSet<Document> WatchedDocuments = new HashSet<Document>();

        /// <summary>Documents where the takeover is in force, as last decided by ReapplyIfActive.</summary>
        private static readonly HashSet<Document> ActiveDocuments = new HashSet<Document>();

        /// <summary>Objects appended while a tool command runs, per document.</summary>
        private static readonly Dictionary<Document, List<ObjectId>> Placed = new Dictionary<Document, List<ObjectId>>();

        public static void ReapplyIfActive(Document doc)
        {
            if (doc == null)
                return;

            WatchDocument(doc);

            // P&ID drawings only; 3D placement is covered by the tag-at-insert callback takeover.
            bool active = ConfigStore.LoadMergedForDocument(doc).TakeoverAssignTag
                && TakeoverLicense.IsValid()
                && PlantProjectPartResolver.ResolveForDocument(doc)?.IsPiping != true;
            if (active) ActiveDocuments.Add(doc);
            else ActiveDocuments.Remove(doc);
        }

        public static void UnwatchAllDocuments()
        {
            foreach (var doc in WatchedDocuments.ToArray())
            {
                try { doc.CommandWillStart -= OnCommandWillStart; } catch { }
                try { doc.CommandEnded -= OnCommandEnded; } catch { }
                try { doc.CommandCancelled -= OnCommandCancelled; } catch { }
                StopRecording(doc);
            }
            WatchedDocuments.Clear();
            ActiveDocuments.Clear();
        }

        private static void WatchDocument(Document doc)
        {
            if (!WatchedDocuments.Add(doc))
                return;

            try
            {
                doc.CommandWillStart += OnCommandWillStart;
                doc.CommandEnded += OnCommandEnded;
                doc.CommandCancelled += OnCommandCancelled;
            }
            catch
            {
                WatchedDocuments.Remove(doc);
            }
        }

        private static bool IsToolCommand(string? name) =>
            name != null && name.IndexOf("EXECUTETOOL", StringComparison.OrdinalIgnoreCase) >= 0;

        private static void OnCommandWillStart(object? sender, CommandEventArgs e)
        {
            if (sender is not Document doc || !ActiveDocuments.Contains(doc) || !IsToolCommand(e.GlobalCommandName))
                return;
            // A native bypass runs the host's own tagging on purpose.
            if (CommandTakeover.IsNativeBypassActive(doc))
                return;

            StopRecording(doc);
            Placed[doc] = new List<ObjectId>();
            doc.Database.ObjectAppended += OnObjectAppended;
        }

        private static void OnObjectAppended(object? sender, ObjectEventArgs e)
        {
            foreach (var pair in Placed)
            {
                if (pair.Key.Database == sender)
                    pair.Value.Add(e.DBObject.ObjectId);
            }
        }

        private static void OnCommandCancelled(object? sender, CommandEventArgs e)
        {
            if (sender is Document doc && IsToolCommand(e.GlobalCommandName))
                StopRecording(doc);
        }

        private static void OnCommandEnded(object? sender, CommandEventArgs e)
        {
            if (sender is not Document doc || !IsToolCommand(e.GlobalCommandName))
                return;

            List<ObjectId> placed = StopRecording(doc);
            // The first placed object that is a plant object of the project (and not a line
            // segment, which keeps the host's tagging) is tagged.
            ObjectId target = placed.FirstOrDefault(id => !id.IsNull && !id.IsErased
                && PlantProjectPartResolver.ResolveForObject(id) != null
                && !Commands.IsPnIdLineSegment(id));
            if (target.IsNull)
                return;

            // The dialog cannot open while the host's command is still on the stack, so it waits
            // for the next idle tick.
            EventHandler? onIdle = null;
            onIdle = (_, __) =>
            {
                AcadApp.Idle -= onIdle!;
                try
                {
                    if (doc.IsDisposed || target.IsErased || !ActiveDocuments.Contains(doc))
                        return;
                    using (doc.LockDocument())
                        Commands.AssignObject(target, doc);
                }
                catch (Exception ex)
                {
                    try { doc.Editor.WriteMessage("\nATX tool-placement takeover failed: " + ex.Message + "\n"); } catch { }
                }
            };
            AcadApp.Idle += onIdle;
        }

        private static List<ObjectId> StopRecording(Document doc)
        {
            if (!Placed.TryGetValue(doc, out var placed))
                return new List<ObjectId>();
            Placed.Remove(doc);
            try { doc.Database.ObjectAppended -= OnObjectAppended; } catch { }
            return placed;
        }
    }
}
