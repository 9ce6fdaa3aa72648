/*
 * Runs a sync automatically when a drawing is saved or activated, if the configuration merged for
 * that document turns the matching flag on. Initialize subscribes to document manager events and
 * attaches a BeginSave handler to the database of each open document, and Terminate detaches them
 * again. A static set records which databases already carry the handler. Both triggers return
 * early while SuppressAutoSync or the batch scope is active, or when no Plant project is current.
 * Both then call SyncRunner.RunAndReport and write any failure to the command line instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.ProcessPower.PlantInstance;
using Plant3DDataBridge.Config;
using Plant3DDataBridge.Ribbon;
using Plant3DDataBridge.Sync;
using AcApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Plant3DDataBridge
{
    public class Plugin : IExtensionApplication
    {
        /// <summary>
        /// Databases that currently carry OnBeginSave. The bool results of Add and Remove stop a
        /// handler from being attached twice or detached when it was never attached.
        /// </summary>
        private static readonly HashSet<Database> s_saveSubscribedDatabases = new();

        /// <summary>
        /// Suppresses auto-sync on save and on document activation while set.
        /// </summary>
        internal static bool SuppressAutoSync { get; set; }

        public void Initialize()
        {
            // The ribbon tab is added only when the GarmeVia assembly is not loaded in the process.
            if (!IsToolkitHostLoaded())
                RibbonSetup.AddTab();

            AcApplication.DocumentManager.DocumentActivated += OnDocumentActivated;

            AcApplication.DocumentManager.DocumentCreated += OnDocumentCreated;
            AcApplication.DocumentManager.DocumentToBeDestroyed += OnDocumentToBeDestroyed;
            // Documents already open when the plugin loads raise no DocumentCreated event, so they
            // are subscribed here.
            foreach (Document doc in AcApplication.DocumentManager)
                SubscribeSave(doc);
        }

        public void Terminate()
        {
            AcApplication.DocumentManager.DocumentActivated -= OnDocumentActivated;
            AcApplication.DocumentManager.DocumentCreated -= OnDocumentCreated;
            AcApplication.DocumentManager.DocumentToBeDestroyed -= OnDocumentToBeDestroyed;
            // Only databases found in s_saveSubscribedDatabases are detached, because
            // UnsubscribeSave checks the set first.
            foreach (Document doc in AcApplication.DocumentManager)
                UnsubscribeSave(doc);
        }

        // ── Auto-sync on save ────────────────────────────────────────────────

        private static void OnDocumentCreated(object sender, DocumentCollectionEventArgs e)
        {
            if (e.Document != null)
                SubscribeSave(e.Document);
        }

        private static void OnDocumentToBeDestroyed(object sender, DocumentCollectionEventArgs e)
        {
            if (e.Document != null)
                UnsubscribeSave(e.Document);
        }

        private static void SubscribeSave(Document doc)
        {
            try
            {
                Database db = doc.Database;
                // Add returns false for a database already in the set, so a repeated call returns
                // before a second handler is attached.
                if (db == null || !s_saveSubscribedDatabases.Add(db))
                    return;

                db.BeginSave += OnBeginSave;
            }
            catch
            {
                // ignore subscription errors
            }
        }

        private static void UnsubscribeSave(Document doc)
        {
            try
            {
                Database db = doc.Database;
                // Remove returns false when the database was never subscribed, so the detach step
                // is skipped.
                if (db == null || !s_saveSubscribedDatabases.Remove(db))
                    return;

                db.BeginSave -= OnBeginSave;
            }
            catch
            {
                // ignore unsubscription errors
            }
        }

        private static void OnBeginSave(object sender, DatabaseIOEventArgs e)
        {
            try
            {
                // The suppression flags are checked before any document or project lookup.
                if (SuppressAutoSync || Plant3DToolkit.Batch.ToolkitBatchScope.IsActive) return;

                Database db = sender as Database;
                if (db == null)
                    return;

                Document doc = AcApplication.DocumentManager.GetDocument(db);
                if (doc == null)
                    return;

                // Only run when the document being saved is the active document.
                if (AcApplication.DocumentManager.MdiActiveDocument != doc)
                    return;

                if (PlantApplication.CurrentProject == null)
                    return;

                BridgeConfig? cfg = ConfigManager.LoadMergedForDocument(doc);
                // The comparison with true covers both a null configuration and a SyncOnSave that
                // is false.
                if (cfg?.SyncOnSave != true)
                    return;

                SyncRunner.RunAndReport(doc, cfg, showPopup: true);
            }
            catch (System.Exception ex)
            {
                // The exception is written to the active document's editor and does not leave the
                // save event. A failure while writing is swallowed as well.
                try
                {
                    AcApplication.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(
                        $"\n[ExternalDataBridge] Auto-sync on save failed: {ex.Message}\n");
                }
                catch
                {
                    // best-effort
                }
            }
        }

        // ── Auto-sync on project open ────────────────────────────────────────

        private static void OnDocumentActivated(object sender, DocumentCollectionEventArgs e)
        {
            if (e.Document == null) return;

            // During an orchestrated batch, defer to the orchestrator.
            if (SuppressAutoSync || Plant3DToolkit.Batch.ToolkitBatchScope.IsActive)
                return;

            Document doc = e.Document;
            // The sync is deferred to the next Idle event, after activation has finished. Each
            // activation attaches a new local handler, and each one detaches itself on its first
            // call, so it runs once.
            AcApplication.Idle += OnIdleOnce;

            void OnIdleOnce(object? s, EventArgs args)
            {
                AcApplication.Idle -= OnIdleOnce;
                TryAutoSync(doc);
            }
        }

        private static void TryAutoSync(Document doc)
        {
            try
            {
                // The flags are checked again because suppression can start between the activation
                // and the idle callback.
                if (SuppressAutoSync || Plant3DToolkit.Batch.ToolkitBatchScope.IsActive)
                    return;
                if (PlantApplication.CurrentProject == null)
                    return;

                BridgeConfig? cfg = ConfigManager.LoadMergedForDocument(doc);
                if (cfg?.SyncOnOpen != true)
                    return;

                SyncRunner.RunAndReport(doc, cfg, showPopup: true);
            }
            catch (System.Exception ex)
            {
                try
                {
                    // The failure is reported to the document that was activated, which may no
                    // longer be the active one.
                    doc.Editor.WriteMessage(
                        $"\n[ExternalDataBridge] Auto-sync failed: {ex.Message}\n");
                }
                catch
                {
                    // best-effort
                }
            }
        }

        /// <summary>
        /// Does a case-insensitive comparison of the simple names of the assemblies loaded when
        /// Initialize runs. Assemblies loaded later are not seen.
        /// </summary>
        private static bool IsToolkitHostLoaded()
        {
            return AppDomain.CurrentDomain.GetAssemblies().Any(
                a => string.Equals(a.GetName().Name, "GarmeVia", StringComparison.OrdinalIgnoreCase));
        }
    }
}
