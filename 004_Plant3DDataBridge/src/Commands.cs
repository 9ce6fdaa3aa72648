/*
 * Commands that sync drawings with external data and edit the Data Bridge setup. Each command
 * takes the active document, checks that a Plant project is open, and for the commands registered
 * here also checks the licence. LoadConfig then supplies the merged setup or writes the reason for
 * its absence. Sync either writes at once through SyncRunner or runs SyncEngine with its third
 * argument true, so the planned changes can be reviewed and only the accepted ones passed to
 * ApplyChanges. The setup and data-source editors go through ConfigFiles, which loads the user's
 * file and a writable shared file and saves only the files whose flags say they changed.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.ProcessPower.PlantInstance;
using Plant3DDataBridge.Config;
using Plant3DDataBridge.Sync;
using Plant3DDataBridge.UI;
using Plant3DToolkit.Licensing;
using AcApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

// Plant3DDataBridge.Commands is declared in 024's AssemblyInfo.cs, the assembly's one list of command classes (024's first).

namespace Plant3DDataBridge
{
    /// <summary>
    /// The Data Bridge commands. P3DBRIDGE_SYNC, P3DBRIDGE_SYNCOPEN and P3DBRIDGE_CONFIG are
    /// registered by the toolkit's command class, which calls the methods here; the ribbon's other
    /// buttons send the commands registered below.
    /// </summary>
    public class Commands
    {
        /// <summary>
        /// The leading newline starts every message on a fresh command-line line.
        /// </summary>
        private const string Prefix = "\n[ExternalDataBridge] ";

        /// <summary>Syncs the active drawing; with preview on, the accepted changes only.</summary>
        public static void SyncCommand()
        {
            var doc = AcApplication.DocumentManager.MdiActiveDocument;
            // LoadConfig has already written why it returned null (no project, no setup, or a load
            // error), so the caller only returns.
            var cfg = LoadConfig(doc);
            if (cfg == null) return;
            if (cfg.SuppressSyncPreview)
            {
                SyncRunner.RunAndReport(doc, cfg, showPopup: true);
                return;
            }

            // With the third argument true, nothing is written here: the result's PlannedChanges
            // feed the review window, and an empty list ends the command after printing the
            // result.
            var preview = SyncEngine.Run(doc, cfg, true);
            if (preview.PlannedChanges.Count == 0)
            {
                doc.Editor.WriteMessage("\nExternal Data Bridge result (nothing to change):\n" + preview.Format());
                return;
            }
            ReviewAndApply(doc, preview);
        }

        // The windows are opened from methods of their own, so the steps before them run where
        // WPF cannot (the host stand-in under Mono).
        private static void ReviewAndApply(Document doc, SyncResult preview)
        {
            var window = new SyncPreviewWindow(preview.PlannedChanges);
            AcApplication.ShowModalWindow(window);
            // DialogResult is a nullable bool, so closing the window (null) counts as cancel, the
            // same as Cancel. Accepting an empty selection is treated the same way, so nothing is
            // written.
            if (window.DialogResult != true || window.AcceptedChanges.Count == 0)
            {
                doc.Editor.WriteMessage(Prefix + "Sync cancelled; nothing was written.\n");
                return;
            }
            // Only the changes the user accepted are applied; the preview result is passed along
            // with them.
            var applied = SyncEngine.ApplyChanges(window.AcceptedChanges, preview);
            doc.Editor.WriteMessage("\nExternal Data Bridge result:\n" + applied.Format());
            // The warning is shown after the changes are applied, and only when the preview's
            // AcquiredBlocks list is not empty.
            if (preview.AcquiredBlocks.Count > 0)
                SyncRunner.ShowAcquiredPropertyWarningPublic(preview);
        }

        /// <summary>
        /// Each open drawing in turn: activated, zoomed to its extents, saved, synced (without the
        /// review window) and saved again. Automatic sync is held off meanwhile.
        /// </summary>
        public static void SyncOpenDrawingsCommand()
        {
            // The first document is kept so that per-drawing errors and the summary go to its
            // command line even after other drawings become active.
            var first = AcApplication.DocumentManager.MdiActiveDocument;
            // The setup is loaded once, from the first drawing, and used for every drawing in the
            // loop.
            var cfg = LoadConfig(first);
            if (cfg == null) return;
            // Only documents named with a .dwg extension (any case) are processed, because each is
            // saved back to its own name.
            var drawings = AcApplication.DocumentManager.Cast<Document>()
                .Where(d => d.Name.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase))
                .ToList();
            int synced = 0, failed = 0;
            var wasSuppressed = Plugin.SuppressAutoSync;
            // The previous value is restored in the finally block, so an exception escaping the
            // loop cannot leave automatic sync held off.
            Plugin.SuppressAutoSync = true;
            try
            {
                using (Plant3DToolkit.Batch.ToolkitBatchScope.Begin())
                {
                    foreach (var doc in drawings)
                    {
                        // A failure in one drawing is counted and reported, and the loop goes on
                        // to the next drawing.
                        try
                        {
                            AcApplication.DocumentManager.MdiActiveDocument = doc;
                            using (doc.LockDocument())
                            {
                                ZoomExtents(doc);
                                // Saving before the sync keeps the zoomed view on disk even if the
                                // sync then throws.
                                doc.Database.SaveAs(doc.Name, DwgVersion.Current);
                                SyncRunner.RunAndReport(doc, cfg, showPopup: false);
                                doc.Database.SaveAs(doc.Name, DwgVersion.Current);
                            }
                            // A drawing counts as synced only when both saves succeeded.
                            synced++;
                        }
                        catch (System.Exception ex)
                        {
                            failed++;
                            first?.Editor.WriteMessage(Prefix + Path.GetFileName(doc.Name) + ": " + ex.Message + "\n");
                        }
                    }
                }
            }
            finally
            {
                Plugin.SuppressAutoSync = wasSuppressed;
            }
            // For example, five drawings with one failure print "Synced 4 open drawing(s), 1
            // failed."
            first?.Editor.WriteMessage(Prefix + $"Synced {synced} open drawing(s)" + (failed > 0 ? $", {failed} failed" : "") + ".\n");
        }

        /// <summary>Opens the setup window on the user's file and, where writable, the project's shared file.</summary>
        public static void ConfigCommand()
        {
            var doc = AcApplication.DocumentManager.MdiActiveDocument;
            if (!ProjectOpen(doc)) return;
            var files = ConfigFiles.Open(doc);
            if (files == null) return;
            // With a read-only user file the window still opens, but EditSetup saves nothing.
            EditSetup(doc, files, ConfigManager.IsConfigReadOnly(doc));
        }

        private static void EditSetup(Document doc, ConfigFiles files, bool isReadOnly)
        {
            var window = new ConfigWindow(files.User, files.Shared, doc, isReadOnly, files.UserPath, files.SharedPath);
            AcApplication.ShowModalWindow(window);
            if (isReadOnly || window.DialogResult != true) return;
            // Shared is null when the shared file exists but cannot be read or written. In that
            // case only the user's file is written, and always, because its changed flag is passed
            // as true.
            if (files.Shared == null)
                files.Save(window.UserConfig, null, true, false);
            else
                files.Save(window.UserConfig, window.SharedConfig, window.UserConfigChanged, window.SharedConfigChanged);
            // This message is printed whenever the dialog is confirmed, even if neither changed
            // flag was set.
            doc.Editor.WriteMessage(Prefix + "Setup saved.\n");
        }

        /// <summary>"Choose Data": fills the selected components from one chosen external row.</summary>
        [CommandMethod("P3DBRIDGE_LOOKUP", CommandFlags.UsePickSet)]
        public static void LookupCommand()
        {
            // UsePickSet lets the command use objects that were selected before it started.
            var doc = AcApplication.DocumentManager.MdiActiveDocument;
            if (!Licensed(doc)) return;
            var cfg = LoadConfig(doc);
            if (cfg == null) return;
            InteractiveLookupEngine.Run(doc, cfg);
        }

        /// <summary>Shows what a sync would write; Apply runs the sync.</summary>
        [CommandMethod("P3DBRIDGE_PREVIEW")]
        public static void PreviewCommand()
        {
            var doc = AcApplication.DocumentManager.MdiActiveDocument;
            if (!Licensed(doc)) return;
            var cfg = LoadConfig(doc);
            if (cfg == null) return;
            var result = SyncEngine.Run(doc, cfg, true);
            doc.Editor.WriteMessage("\nExternal Data Bridge preview:\n" + result.Format());
            // Apply runs a fresh sync through SyncRunner; it does not write the result shown in
            // the preview.
            if (ApplyRequested(result))
                SyncRunner.RunAndReport(doc, cfg, showPopup: true);
        }

        private static bool ApplyRequested(SyncResult preview)
        {
            var window = new PreviewWindow(preview);
            AcApplication.ShowModalWindow(window);
            return window.ApplyRequested;
        }

        /// <summary>Turns the review window before sync on or off (in the user's file).</summary>
        [CommandMethod("P3DBRIDGE_TOGGLEPREVIEW")]
        public static void TogglePreviewCommand()
        {
            var doc = AcApplication.DocumentManager.MdiActiveDocument;
            if (!Licensed(doc) || !ProjectOpen(doc)) return;
            var suppressed = TogglePreview(doc);
            // The returned value is the new SuppressSyncPreview value, so true means the review
            // window is OFF.
            doc.Editor.WriteMessage(Prefix + "Sync preview is now " + (suppressed ? "OFF" : "ON") + ".\n");
        }

        /// <summary>Edits the data sources of the user's and the project's files.</summary>
        [CommandMethod("P3DBRIDGE_DATASOURCES")]
        public static void DataSourcesCommand()
        {
            var doc = AcApplication.DocumentManager.MdiActiveDocument;
            if (!Licensed(doc) || !ProjectOpen(doc)) return;
            // Unlike P3DBRIDGE_CONFIG, which opens its window view-only in this case, this command
            // refuses to open its window at all.
            if (ConfigManager.IsConfigReadOnly(doc))
            {
                doc.Editor.WriteMessage(Prefix + "The Data Bridge setup file is read-only.\n");
                return;
            }
            var files = ConfigFiles.Open(doc);
            if (files == null) return;
            EditDataSources(doc, files);
        }

        private static void EditDataSources(Document doc, ConfigFiles files)
        {
            // A writable shared file gets the two-file window; otherwise only the user's data
            // sources are edited.
            DataSourcesWindow window = files.Shared != null
                ? new DataSourcesWindow(files.User, files.Shared, files.UserPath, files.SharedPath)
                : new DataSourcesWindow(files.User.DataSources);
            AcApplication.ShowModalWindow(window);
            if (window.DialogResult != true) return;
            if (files.Shared != null)
            {
                // Only the DataSources lists are replaced; the rest of each loaded file is written
                // back unchanged, and each file only if its flag says it changed.
                files.User.DataSources = window.UserDataSources.ToList();
                files.Shared.DataSources = window.SharedDataSources.ToList();
                files.Save(files.User, files.Shared, window.UserDataSourcesChanged, window.SharedDataSourcesChanged);
            }
            else
            {
                files.User.DataSources = window.DataSources.ToList();
                files.Save(files.User, null, true, false);
            }
            doc.Editor.WriteMessage(Prefix + "Data sources saved.\n");
        }

        // ── Shared steps ───────────────────────────────────────────────────

        /// <summary>Flips SuppressSyncPreview in the user's file; returns the new value.</summary>
        internal static bool TogglePreview(Document doc)
        {
            var userPath = ConfigManager.GetUserConfigPath(doc);
            // Merge takes its flags from the user's file when that file exists, else from the
            // shared file, so the merged value is the flag now in force.
            var merged = ConfigManager.LoadMergedForDocument(doc);
            BridgeConfig user;
            if (File.Exists(userPath)) user = ConfigManager.Load(userPath);
            else
            {
                // A new user file takes over the flags in force, so only the preview flag changes.
                user = new BridgeConfig
                {
                    SyncOnOpen = merged?.SyncOnOpen ?? false,
                    SyncOnSave = merged?.SyncOnSave ?? false,
                };
            }
            // For example, with no user file and a shared file holding true, the new user file
            // gets false. With neither file present, merged is null, so the new value is true.
            user.SuppressSyncPreview = !(merged?.SuppressSyncPreview ?? false);
            // The folder is created if needed and the file is written to a .tmp file first, then
            // moved into place.
            ConfigManager.Save(user, userPath);
            return user.SuppressSyncPreview;
        }

        /// <summary>The commands registered here pass the toolkit's licence check, as the ribbon's buttons do.</summary>
        private static bool Licensed(Document? doc)
            => doc != null && FeatureLicenseGuard.EnsureLicensed(message => doc.Editor.WriteMessage("\n" + message));

        private static bool ProjectOpen(Document? doc)
        {
            // A missing document fails without a message, since there is no editor to write to.
            if (doc == null) return false;
            if (PlantApplication.CurrentProject != null) return true;
            doc.Editor.WriteMessage(Prefix + "Open a drawing of a Plant 3D project first.\n");
            return false;
        }

        /// <summary>The merged setup, or null (with the reason on the command line).</summary>
        private static BridgeConfig? LoadConfig(Document? doc)
        {
            if (!ProjectOpen(doc)) return null;
            try
            {
                // Returns null when neither the project's nor the user's file exists.
                var cfg = ConfigManager.LoadMergedForDocument(doc!);
                if (cfg == null)
                    doc!.Editor.WriteMessage(Prefix + "No Data Bridge setup was found for this project. Run P3DBRIDGE_CONFIG first.\n");
                return cfg;
            }
            catch (System.Exception ex) when (ex is InvalidOperationException || ex is IOException || ex is UnauthorizedAccessException)
            {
                doc!.Editor.WriteMessage(Prefix + ex.Message + "\n");
                return null;
            }
        }

        private static void ZoomExtents(Document doc)
        {
            var db = doc.Database;
            Point3d min = db.Extmin, max = db.Extmax;
            // When the database has no extents, Extmin lies beyond Extmax; in that case the view
            // is left as it is.
            if (min.X > max.X || min.Y > max.Y) return;
            using var view = doc.Editor.GetCurrentView();
            view.CenterPoint = new Point2d((min.X + max.X) / 2, (min.Y + max.Y) / 2);
            // The minimum of 1 avoids a zero-size view. For example, a single line from (0,0) to
            // (10,0) gives center (5,0), width 10 and height 1.
            view.Width = Math.Max(max.X - min.X, 1);
            view.Height = Math.Max(max.Y - min.Y, 1);
            doc.Editor.SetCurrentView(view);
        }

        /// <summary>The user's file and, when it can be written, the project's shared file.</summary>
        internal sealed class ConfigFiles
        {
            /// <summary>
            /// A missing user file leaves an empty config, so editing starts from blank and saving
            /// creates the file.
            /// </summary>
            public BridgeConfig User { get; private set; } = new();
            /// <summary>
            /// Null means the shared file exists but is unreadable or read-only, so it is not
            /// edited.
            /// </summary>
            public BridgeConfig? Shared { get; private set; }
            public string UserPath { get; private set; } = "";
            public string SharedPath { get; private set; } = "";

            public static ConfigFiles? Open(Document doc)
            {
                var files = new ConfigFiles
                {
                    UserPath = ConfigManager.GetUserConfigPath(doc),
                    SharedPath = ConfigManager.GetEffectiveConfigPath(doc),
                };
                try
                {
                    var user = ConfigManager.GetFileState(files.UserPath);
                    // If the user's file exists but cannot be read, Load throws IOException, and
                    // Open reports it and returns null.
                    if (user.Exists) files.User = ConfigManager.Load(files.UserPath);
                    var shared = ConfigManager.GetFileState(files.SharedPath);
                    // A shared file that cannot be written is left out: its settings still apply
                    // through the merge, but only the user's file is edited.
                    if (!shared.Exists) files.Shared = new BridgeConfig();
                    else if (shared.CanRead && !shared.IsReadOnly) files.Shared = ConfigManager.Load(files.SharedPath);
                    return files;
                }
                catch (System.Exception ex) when (ex is InvalidOperationException || ex is IOException || ex is UnauthorizedAccessException)
                {
                    doc.Editor.WriteMessage(Prefix + ex.Message + "\n");
                    return null;
                }
            }

            public void Save(BridgeConfig user, BridgeConfig? shared, bool userChanged, bool sharedChanged)
            {
                // Each file is written only when its changed flag is set; the shared file is also
                // skipped when it is null.
                if (userChanged) ConfigManager.Save(user, UserPath);
                if (shared != null && sharedChanged) ConfigManager.Save(shared, SharedPath);
            }
        }
    }
}
