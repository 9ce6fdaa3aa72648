/*
 * Runs the revision commands against the active AutoCAD drawing: open the history manager, add a
 * single revision, map a title block, and write stored history into title blocks. Each command
 * loads the effective configuration and the stored history, and lets the drawing's own stored
 * numbering scheme replace the configured one. It then checks for title-block attributes edited by
 * hand since the last sync (drift) before changing anything. The dialog commands read inside a
 * short open-close transaction and release the document before showing modal WPF windows, then
 * write in a separate transaction through SaveAndSync. Sync reads, optionally imports, updates
 * attributes and writes history inside one transaction, which it aborts on cancel or import
 * warnings. Each command catches its own exceptions and reports them both on the command line and
 * in a message box.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Microsoft.Win32;
using Plant3DRevisionManager.Config;
using Plant3DRevisionManager.Core;
using Plant3DRevisionManager.Dwg;
using Plant3DRevisionManager.UI;
using AcApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Plant3DRevisionManager
{
    public static class Commands
    {
        /// <summary>
        /// Opens the full history manager by running the shared workflow with addOnly set to false.
        /// </summary>
        public static void ShowManager()
        {
            ShowRevisionWorkflow(false);
        }

        /// <summary>
        /// Skips the manager window and goes straight to the editor for one new revision.
        /// </summary>
        public static void AddRevisionNote()
        {
            ShowRevisionWorkflow(true);
        }

        /// <summary>
        /// Shared flow for both entry points, in this order: check the profile, read the drawing,
        /// resolve drift or an empty history, show a window, and save only if that window is
        /// confirmed. Every early return before SaveAndSync leaves the stored history and title
        /// blocks as they were, apart from whatever an accepted import committed.
        /// </summary>
        private static void ShowRevisionWorkflow(bool addOnly)
        {
            var document = AcApplication.DocumentManager.MdiActiveDocument;
            // With no active drawing there is nothing to read or lock, so the command ends
            // silently.
            if (document == null) return;

            try
            {
                var config = RevisionConfigStore.LoadEffective(document);
                // Without a profile that has a block name and at least one row mapping, there
                // would be no title block to fill, so the user is sent to the configuration
                // command first.
                if (!HasUsableProfile(config))
                {
                    MessageBox.Show(
                        "Select and map a title block with RKREVCONFIG before creating revisions.",
                        "Revision Manager", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                RevisionDocumentData data;
                IReadOnlyList<RevisionDrift> drift;
                bool hasVisibleRevisions;

                // The lock and transaction end before any dialog opens, so the drawing is not held
                // while the user edits in a window.
                using (document.LockDocument())
                using (var transaction = document.Database.TransactionManager.StartOpenCloseTransaction())
                {
                    data = RevisionRepository.Read(document.Database, transaction);
                    drift = TitleBlockService.FindDrift(document.Database, transaction, config, data);
                    hasVisibleRevisions = TitleBlockService.HasVisibleRevisionData(document.Database, transaction, config);
                    transaction.Commit();
                }

                // A scheme stored in the drawing overrides the configured one, so a drawing that
                // was started with letters keeps letters even if the current configuration says
                // decimal.
                if (data.NumberingScheme.HasValue)
                    config.NumberingScheme = data.NumberingScheme.Value;

                // Drift takes priority: the empty-history import question below is only asked when
                // no drift was found.
                if (drift.Count > 0)
                {
                    var answer = AskAboutDrift(drift);
                    if (answer == MessageBoxResult.Cancel) return;

                    // Yes with drift spread over more than one block, or an import that reports
                    // warnings, ends the command without saving. No continues with the stored
                    // history unchanged.
                    if (answer == MessageBoxResult.Yes && (!CanImportSingleBlock(drift) || !TryImport(document, config, data)))
                        return;
                }
                else if (data.Revisions.Count == 0 && hasVisibleRevisions)
                {
                    // Offered only when the drawing has no stored revisions but the mapped title
                    // block already shows revision data; No continues with an empty history.
                    var answer = MessageBox.Show(
                        "The mapped title block contains revisions, but this DWG has no GarmeVia revision history.\n\n" +
                        "Import the existing rows before continuing?\n\n" +
                        "Yes = import, No = start an empty history, Cancel = leave the drawing unchanged.",
                        "Existing Revisions Found", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                    if (answer == MessageBoxResult.Cancel) return;

                    if (answer == MessageBoxResult.Yes && !TryImport(document, config, data))
                        return;
                }

                if (addOnly)
                {
                    // The next sequence is one past the highest stored sequence, so gaps are not
                    // reused. An empty history starts at 1, formatted as "1" or "A".
                    var sequence = RevisionNumbering.GetNextSequence(data.Revisions);
                    // Only the sequence and code are preset; Date and UpdatedUtc take the time of
                    // construction and the text fields start blank.
                    var revision = new RevisionRecord
                    {
                        Sequence = sequence,
                        RevisionCode = RevisionNumbering.Format(sequence, config.NumberingScheme)
                    };

                    // The last argument is true only when this will be the drawing's first
                    // revision.
                    var editor = new RevisionEditorWindow(config, revision, true, true, data.Revisions.Count == 0);
                    // Closing or cancelling the editor yields false or null, and the command ends
                    // with nothing written.
                    if (!AcApplication.ShowModalWindow(editor).GetValueOrDefault()) return;

                    data.Revisions.Add(editor.Revision);
                    // NextSequence is recomputed after the add, so it is one past the highest
                    // sequence including the new record.
                    data.NextSequence = RevisionNumbering.GetNextSequence(data.Revisions);
                    SaveAndSync(document, config, data, "Revision " + editor.Revision.RevisionCode + " added");
                    return;
                }

                // The window works on the data it is given, but what is saved is manager.Data
                // after the window is confirmed.
                var manager = new RevisionManagerWindow(config, data);
                if (!AcApplication.ShowModalWindow(manager).GetValueOrDefault()) return;

                SaveAndSync(document, config, manager.Data, "Revision history saved");
            }
            catch (Exception ex)
            {
                document.Editor.WriteMessage("\nRevision Manager failed: " + ex.Message + "\n");
                MessageBox.Show(ex.Message, "Revision Manager", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Lets the user pick a title-block reference, reads its attributes together with the
        /// drawing's history, and then shows the settings window. The result is saved as the user
        /// configuration, or saved and also exported to a shared configuration file the user names.
        /// </summary>
        public static void Configure()
        {
            var document = AcApplication.DocumentManager.MdiActiveDocument;
            if (document == null) return;

            var options = new PromptEntityOptions("\nSelect the title block to configure: ");
            options.SetRejectMessage("\nSelect a block reference.");
            // Passing false for exact match also accepts classes derived from BlockReference.
            options.AddAllowedClass(typeof(BlockReference), false);

            var selection = document.Editor.GetEntity(options);
            // Escape or an empty pick ends the command before any lock or transaction is taken.
            if (selection.Status != PromptStatus.OK) return;

            try
            {
                SelectedTitleBlock selected;
                RevisionDocumentData data;

                using (document.LockDocument())
                using (var transaction = document.Database.TransactionManager.StartOpenCloseTransaction())
                {
                    selected = TitleBlockService.ReadSelected(transaction, selection.ObjectId);
                    data = RevisionRepository.Read(document.Database, transaction);
                    transaction.Commit();
                }

                // A null result means the picked reference could not be used as a title block, so
                // nothing is shown or saved.
                if (selected == null)
                {
                    document.Editor.WriteMessage("\nSelect a readable title block placed in paper space.\n");
                    return;
                }

                var config = RevisionConfigStore.LoadEditableDraft(document);
                // The window is told whether history exists, and, as in the other commands, a
                // stored drawing scheme replaces the configured one before editing.
                var hasRevisions = data.Revisions.Count > 0;
                if (data.NumberingScheme.HasValue)
                    config.NumberingScheme = data.NumberingScheme.Value;

                var settings = new RevisionSettingsWindow(config, selected, hasRevisions);
                if (!AcApplication.ShowModalWindow(settings).GetValueOrDefault()) return;

                if (settings.SaveAction == RevisionSettingsSaveAction.SaveUser)
                {
                    RevisionConfigStore.SaveUser(document, settings.Config);
                    document.Editor.WriteMessage(
                        "\nRevision mapping saved as the user configuration for block " + selected.EffectiveBlockName + ".\n");
                    return;
                }

                // Any action other than the two handled here ends the command without saving.
                if (settings.SaveAction != RevisionSettingsSaveAction.ExportShared) return;

                var sharedPath = RevisionConfigStore.GetSharedPath(document);
                // The dialog proposes the shared file's own name and folder, and asks before
                // overwriting an existing file.
                var dialog = new SaveFileDialog
                {
                    Title = "Export Shared Revision Configuration",
                    Filter = "GarmeVia revision configuration (Plant3DRevisionManager.json)|Plant3DRevisionManager.json|JSON files (*.json)|*.json",
                    FileName = Path.GetFileName(sharedPath),
                    InitialDirectory = Path.GetDirectoryName(sharedPath),
                    AddExtension = true,
                    DefaultExt = ".json",
                    OverwritePrompt = true
                };
                if (!dialog.ShowDialog().GetValueOrDefault()) return;

                // The export path also saves the user configuration first, so the user's own
                // settings match the file that was exported.
                RevisionConfigStore.SaveUser(document, settings.Config);
                RevisionConfigStore.ExportAdminCandidate(document, settings.Config, dialog.FileName);

                MessageBox.Show(
                    "The user configuration was saved and the shared revision configuration was exported to:\n" + dialog.FileName,
                    "Revision Configuration Exported", MessageBoxButton.OK, MessageBoxImage.Information);
                document.Editor.WriteMessage("\nShared revision configuration exported to " + dialog.FileName + ".\n");
            }
            catch (Exception ex)
            {
                document.Editor.WriteMessage("\nRevision configuration failed: " + ex.Message + "\n");
                MessageBox.Show(ex.Message, "Revision Configuration", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        public static void ConfigureAdmin()
        {
            // Runs the same selection and settings flow as Configure.
            Configure();
        }

        /// <summary>
        /// Writes the stored history into the mapped title blocks with no window other than the
        /// drift prompt. It uses a full transaction because attributes and the stored history are
        /// both written.
        /// </summary>
        public static void Sync()
        {
            var document = AcApplication.DocumentManager.MdiActiveDocument;
            if (document == null) return;

            try
            {
                var config = RevisionConfigStore.LoadEffective(document);
                if (!HasUsableProfile(config))
                {
                    document.Editor.WriteMessage("\nNo usable revision title-block mapping exists. Run RKREVCONFIG first.\n");
                    return;
                }

                RevisionSyncResult result;

                using (document.LockDocument())
                using (var transaction = document.Database.TransactionManager.StartTransaction())
                {
                    var data = RevisionRepository.Read(document.Database, transaction);
                    if (data.NumberingScheme.HasValue)
                        config.NumberingScheme = data.NumberingScheme.Value;

                    var drift = TitleBlockService.FindDrift(document.Database, transaction, config, data);
                    if (drift.Count > 0)
                    {
                        var answer = AskAboutDrift(drift);
                        // Abort rolls back the transaction, so cancelling leaves the drawing
                        // exactly as it was read.
                        if (answer == MessageBoxResult.Cancel)
                        {
                            transaction.Abort();
                            return;
                        }

                        if (answer == MessageBoxResult.Yes)
                        {
                            if (!CanImportSingleBlock(drift))
                            {
                                transaction.Abort();
                                return;
                            }

                            // The import runs in the same transaction, so when warnings cause an
                            // abort, any database changes it made are rolled back together with
                            // everything else.
                            var imported = TitleBlockService.ImportFirstMappedBlock(
                                document.Database, transaction, config, data, out var warnings);
                            if (warnings.Count > 0)
                            {
                                MessageBox.Show(string.Join("\n", warnings), "Revision Import",
                                    MessageBoxButton.OK, MessageBoxImage.Warning);
                                transaction.Abort();
                                return;
                            }

                            document.Editor.WriteMessage(string.Format(
                                "\nImported {0} new revision(s) and applied mapped field changes.\n", imported));
                        }
                    }

                    // On the first sync of a drawing with no stored scheme, the configured scheme
                    // is recorded, fixing the numbering convention for later runs.
                    if (!data.NumberingScheme.HasValue)
                        data.NumberingScheme = config.NumberingScheme;

                    // The attribute update and the history write share one transaction, so both
                    // are committed together or neither is.
                    result = TitleBlockService.Sync(document.Database, transaction, config, data);
                    RevisionRepository.Write(document.Database, transaction, data);
                    transaction.Commit();
                }

                WriteSyncResult(document, result, "Revision title blocks synchronized");
            }
            catch (Exception ex)
            {
                document.Editor.WriteMessage("\nRevision sync failed: " + ex.Message + "\n");
                MessageBox.Show(ex.Message, "Revision Sync", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Always stamps the configuration's scheme into the data before writing. The callers first
        /// set that scheme from the drawing when one was stored, so an existing drawing scheme is
        /// written back unchanged.
        /// </summary>
        private static void SaveAndSync(Document document, RevisionProjectConfig config, RevisionDocumentData data, string action)
        {
            RevisionSyncResult result;

            using (document.LockDocument())
            using (var transaction = document.Database.TransactionManager.StartTransaction())
            {
                data.NumberingScheme = config.NumberingScheme;
                result = TitleBlockService.Sync(document.Database, transaction, config, data);
                RevisionRepository.Write(document.Database, transaction, data);
                transaction.Commit();
            }

            WriteSyncResult(document, result, action);
        }

        /// <summary>
        /// Imports into its own open-close transaction. Unlike Sync, this transaction is committed
        /// before the warnings are checked, and a false return makes the caller stop.
        /// </summary>
        private static bool TryImport(Document document, RevisionProjectConfig config, RevisionDocumentData data)
        {
            using (document.LockDocument())
            using (var transaction = document.Database.TransactionManager.StartOpenCloseTransaction())
            {
                var imported = TitleBlockService.ImportFirstMappedBlock(
                    document.Database, transaction, config, data, out var warnings);
                transaction.Commit();

                if (warnings.Count > 0)
                {
                    MessageBox.Show(string.Join("\n", warnings), "Revision Import",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }

                document.Editor.WriteMessage(string.Format(
                    "\nImported {0} existing revision(s) from the title block.\n", imported));
                return true;
            }
        }

        private static MessageBoxResult AskAboutDrift(IReadOnlyList<RevisionDrift> drift)
        {
            // Lists at most ten differences, one per line, as layout, row slot, field label, then
            // old and new value. For 13 differences it shows ten lines followed by "… and 3 more
            // difference(s)."
            var details = string.Join("\n", drift
                .Take(10)
                .Select(item => string.Format("{0}, row {1}, {2}: '{3}' → '{4}'",
                    item.LayoutName, item.Slot, item.FieldLabel, item.StoredValue, item.CurrentValue)));

            if (drift.Count > 10)
                details += string.Format("\n… and {0} more difference(s).", drift.Count - 10);

            return MessageBox.Show(
                "Mapped title-block attributes have changed since the last GarmeVia sync.\n\n" + details +
                "\n\nYes = import the visible title-block values, No = keep stored history, Cancel = make no changes.",
                "Manual Revision Changes Detected", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
        }

        private static bool CanImportSingleBlock(IReadOnlyList<RevisionDrift> drift)
        {
            // Block keys are compared ignoring case, so "TB-A" and "tb-a" count as one block; an
            // empty list also passes because its count is 0.
            if (drift.Select(item => item.BlockKey).Distinct(StringComparer.OrdinalIgnoreCase).Count() <= 1)
                return true;

            MessageBox.Show(
                "Manual changes were detected in more than one title block. Milestone 1 will not guess which block is authoritative. " +
                "Resolve the block differences manually and run Revision Manager again.",
                "Revision Conflict", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        private static bool HasUsableProfile(RevisionProjectConfig config)
        {
            // A profile counts when its effective block name, the selected name or else its key,
            // is not blank and it maps at least one row.
            return config.Profiles.Any(profile =>
                !string.IsNullOrWhiteSpace(profile.EffectiveBlockName) && profile.Rows.Count > 0);
        }

        private static void WriteSyncResult(Document document, RevisionSyncResult result, string action)
        {
            // The test uses the raw warning count, but the reported number counts distinct
            // messages ignoring case, so three copies of one warning are reported as 1.
            var warningText = result.MissingMappings.Count == 0
                ? ""
                : string.Format(" {0} mapping/attribute warning(s) were reported.",
                    result.MissingMappings.Distinct(StringComparer.OrdinalIgnoreCase).Count());

            document.Editor.WriteMessage(string.Format("\n{0}: {1} attribute(s) in {2} block(s).{3}\n",
                action, result.AttributesUpdated, result.BlocksMatched, warningText));

            // When no title block matched, only this warning is shown, and the mapping-warning
            // list below is skipped.
            if (result.BlocksMatched == 0)
            {
                MessageBox.Show("The history was saved, but no configured title block was found in paper space.",
                    "Revision Manager", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (result.MissingMappings.Count > 0)
            {
                // Shows at most 20 distinct warnings.
                MessageBox.Show(
                    string.Join("\n", result.MissingMappings.Distinct(StringComparer.OrdinalIgnoreCase).Take(20)),
                    "Revision Mapping Warnings", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
