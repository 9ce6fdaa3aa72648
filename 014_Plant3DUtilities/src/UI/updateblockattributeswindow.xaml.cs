/*
 * Hosts three block tools for AutoCAD drawings in one WPF control whose tab contents can be moved
 * into palette pages. The first is a single-run updater that copies edited attribute values from a
 * picked source block to selected target drawings. The second is a batch editor that round-trips
 * attribute values through an xlsx workbook, and the third replaces a block definition in many
 * drawings with one taken from a source drawing. The batch editor works in a fixed order: add
 * files, name or pick a block, Read fills _batchRead, Export writes it out, Import compares the
 * edited workbook against it to build _batchImport, and Apply writes the ticked rows; any change
 * to the file list or block drops that state. Slow reads run on the thread pool with UI updates
 * back on the dispatcher, and the _batchBusy and _redefineBusy flags make the matching handlers
 * return early while work is in progress.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Autodesk.AutoCAD.ApplicationServices;
using Microsoft.Win32;
using Plant3DUtilities.Core;

namespace Plant3DUtilities.UI
{
    public partial class UpdateBlockAttributesWindow : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Result of the last batch read, or null before a read or after InvalidateBatchState;
        /// export and import both refuse to run while it is null or has no rows.
        /// </summary>
        BatchReadResult _batchRead;
        /// <summary>
        /// Diff built by the last xlsx import against _batchRead; apply, select-all and select-none
        /// work only on its rows and do nothing while it is null.
        /// </summary>
        BatchImportResult _batchImport;
        /// <summary>
        /// Set only through SetBatchBusy; while true, the pick, read, import and apply handlers
        /// return at once instead of starting a second operation.
        /// </summary>
        bool _batchBusy;
        /// <summary>
        /// Last redefine preview, cleared by InvalidateRedefinePreview; apply needs it non-null and
        /// takes its applicable rows as the work list.
        /// </summary>
        BlockRedefinitionPreviewResult _redefinePreview;
        /// <summary>
        /// Replacement block chosen in the source drawing; it is reset to null whenever a new
        /// source DWG is picked, so a block from an older source file is never applied.
        /// </summary>
        BlockRedefinitionSource _redefineSource;
        /// <summary>
        /// Redefine counterpart of _batchBusy, set only through SetRedefineBusy and also checked by
        /// UpdateRedefineApplyState.
        /// </summary>
        bool _redefineBusy;
        /// <summary>
        /// Document this control was built or last activated for; IsForDocument compares its Name
        /// with another document, and IsActiveDrawing uses it to tick the matching drawing.
        /// </summary>
        Document _activeDocument;
        /// <summary>
        /// True only while LoadProjectDrawings refills the lists, so the selection-changed and
        /// search-text handlers skip the resets they would otherwise run on every programmatic
        /// change.
        /// </summary>
        bool _isLoading;
        /// <summary>
        /// Source block picked for the single-run updater; null until PickBlock_Click succeeds, and
        /// reset whenever the source drawing or active document changes.
        /// </summary>
        BlockAttributeSource _source;
        /// <summary>
        /// Cached result of CreatePalettePages, so later calls return the same pages instead of
        /// trying to detach tab contents that are already gone.
        /// </summary>
        IReadOnlyList<FrameworkElement> _palettePages;
        /// <summary>
        /// First palette page once the pages exist; DialogOwner looks up the window from it because
        /// the tab content no longer lives inside this control.
        /// </summary>
        FrameworkElement _dialogOwnerElement;

        /// <summary>
        /// One shared brush used by every diff cell style when a cell's Changed flag is true.
        /// </summary>
        static readonly SolidColorBrush ChangedCellBrush = new SolidColorBrush(Color.FromRgb(200, 230, 201));

        /// <summary>
        /// Adds picked DWG paths to the batch list, skipping blanks and paths already present after
        /// normalisation, then reports the counts and discards the earlier read.
        /// </summary>
        void BatchAddFiles_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "Pick DWG files for batch edit",
                Filter = "AutoCAD drawings (*.dwg)|*.dwg",
                Multiselect = true
            };

            if (dialog.ShowDialog(DialogOwner) != true)
            {
                return;
            }

            int added = 0;
            int duplicate = 0;
            // Seeds the set with normalized existing paths compared case-insensitively, so the
            // same file picked again with different casing or quoting is counted as a duplicate.
            var existing = new HashSet<string>(BatchFiles.Select(f => NormalizePath(f.FilePath)), StringComparer.OrdinalIgnoreCase);

            foreach (var raw in dialog.FileNames)
            {
                var path = NormalizePath(raw);
                if (string.IsNullOrWhiteSpace(path))
                {
                    continue;
                }

                // HashSet.Add returns false for a path already seen, which also catches a file
                // that appears twice in the same pick.
                if (!existing.Add(path))
                {
                    duplicate++;
                    continue;
                }

                BatchFiles.Add(new BatchFileEntry { FilePath = path });
                added++;
            }

            // The count text reports this pick's additions, and the invalidation follows because
            // the previous preview no longer matches the new file set.
            UpdateBatchFilesCount(added, duplicate);
            InvalidateBatchState();
        }

        void BatchRemoveFiles_Click(object sender, RoutedEventArgs e)
        {
            // Copies the selection into a list first, because SelectedItems changes while entries
            // are removed from the bound collection.
            var remove = BatchFilesList.SelectedItems.Cast<BatchFileEntry>().ToList();
            if (remove.Count == 0)
            {
                ShowMessage("Select one or more files in the list to remove.", "Batch Editor", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            foreach (var entry in remove)
            {
                BatchFiles.Remove(entry);
            }

            UpdateBatchFilesCount();
            InvalidateBatchState();
        }

        void BatchClearFiles_Click(object sender, RoutedEventArgs e)
        {
            BatchFiles.Clear();
            UpdateBatchFilesCount();
            InvalidateBatchState();
        }

        /// <summary>
        /// Builds the file count line; for example 5 files after adding 2 new and skipping 1
        /// duplicate gives "5 file(s) added, +2 new, 1 already in list.", and zero or missing
        /// counts are left out.
        /// </summary>
        void UpdateBatchFilesCount(int? added = null, int? duplicate = null)
        {
            var parts = new List<string> { string.Format("{0:n0} file(s) added", BatchFiles.Count) };
            if (added.HasValue && added.Value > 0)
            {
                parts.Add(string.Format("+{0:n0} new", added.Value));
            }
            if (duplicate.HasValue && duplicate.Value > 0)
            {
                parts.Add(string.Format("{0:n0} already in list", duplicate.Value));
            }

            BatchFilesCountText.Text = string.Join(", ", parts) + ".";
        }

        /// <summary>
        /// Throws away the read and diff results and resets both grids, buttons, texts and
        /// progress, so no step can run on data from an older file list or block name.
        /// </summary>
        void InvalidateBatchState()
        {
            _batchRead = null;
            _batchImport = null;
            BatchPreviewGrid.Columns.Clear();
            BatchPreviewGrid.ItemsSource = null;
            BatchDiffGrid.Columns.Clear();
            BatchDiffGrid.ItemsSource = null;
            BatchExportButton.IsEnabled = false;
            BatchApplyButton.IsEnabled = false;
            BatchPreviewStatusText.Text = "Pick a source block, then read attributes to populate the preview.";
            BatchDiffStatusText.Text = "Import an edited xlsx to compare against the original preview.";
            BatchPreviewLegendText.Text = string.Empty;
            BatchProgressBar.Value = 0;
            BatchProgressText.Text = string.Empty;
        }

        /// <summary>
        /// Lists the attribute blocks of the first file in the batch on a worker thread, then lets
        /// the user pick one and copies its name into the block name box.
        /// </summary>
        async void BatchPickBlock_Click(object sender, RoutedEventArgs e)
        {
            if (_batchBusy)
            {
                return;
            }

            var firstFile = BatchFiles.FirstOrDefault();
            if (firstFile == null)
            {
                ShowMessage("Add one or more DWG files first. The picker uses the first file in the list.", "Batch Editor", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Only the first file is checked and read; the other files in the list play no part in
            // building the block choices.
            if (!File.Exists(firstFile.FilePath))
            {
                ShowMessage("The first DWG file was not found:\n" + firstFile.FilePath, "Batch Editor", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            SetBatchBusy(true, "Reading blocks from " + firstFile.FileName + "...");
            BatchProgressBar.IsIndeterminate = true;

            List<BlockChoice> choices;
            try
            {
                var path = firstFile.FilePath;
                // ListBlocks runs on the thread pool; the await resumes on the UI thread, so the
                // progress and busy updates that follow may touch controls directly.
                choices = await Task.Run(() => BatchBlockAttributeService.ListBlocks(path));
            }
            catch (Exception ex)
            {
                // On failure the progress bar and busy state are reset before the message is
                // shown, so the controls are usable again once the dialog closes.
                BatchProgressBar.IsIndeterminate = false;
                SetBatchBusy(false);
                BatchProgressText.Text = string.Empty;
                ShowMessage("Could not read the block list from the first DWG:\n" + ex.Message, "Batch Editor", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            BatchProgressBar.IsIndeterminate = false;
            SetBatchBusy(false);
            BatchProgressText.Text = string.Empty;

            if (choices.Count == 0)
            {
                ShowMessage("No block references with attributes were found in the first DWG.", "Batch Editor", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var picker = new BlockPickerDialog(firstFile.FileName, choices) { Owner = DialogOwner };
            // Cancelling the picker or closing it with no selection leaves the block name box and
            // any earlier read untouched.
            if (picker.ShowDialog() != true || picker.SelectedChoice == null)
            {
                return;
            }

            var choice = picker.SelectedChoice;
            BatchBlockNameBox.Text = choice.BlockName;
            // Invalidation comes before the status text because InvalidateBatchState overwrites
            // BatchPreviewStatusText with its default prompt.
            InvalidateBatchState();
            BatchPreviewStatusText.Text = string.Format(
                "Selected block '{0}' from {1} ({2:n0} attribute(s), {3:n0} instance(s)). Read attributes to continue.",
                choice.BlockName,
                firstFile.FileName,
                choice.AttributeCount,
                choice.InstanceCount);
        }

        /// <summary>
        /// Starts a background read of the named block in every batch file and, in a continuation
        /// scheduled on the UI context, fills the preview grid and summary.
        /// </summary>
        void BatchRead_Click(object sender, RoutedEventArgs e)
        {
            if (_batchBusy)
            {
                return;
            }

            if (BatchFiles.Count == 0)
            {
                ShowMessage("Add one or more DWG files first.", "Batch Editor", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // A null Text becomes an empty string, so the blank check below covers a missing value
            // as well as spaces.
            var blockName = BatchBlockNameBox.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(blockName))
            {
                ShowMessage("Enter the block name to look up.", "Batch Editor", MessageBoxButton.OK, MessageBoxImage.Information);
                BatchBlockNameBox.Focus();
                return;
            }

            // The paths are snapshotted into a list so the background read does not enumerate the
            // observable collection the UI may change.
            var paths = BatchFiles.Select(f => f.FilePath).ToList();

            SetBatchBusy(true, "Reading drawings...");
            BatchPreviewGrid.Columns.Clear();
            BatchPreviewGrid.ItemsSource = null;
            BatchPreviewStatusText.Text = string.Format("Reading {0:n0} file(s)...", paths.Count);
            BatchProgressBar.IsIndeterminate = true;

            // FromCurrentSynchronizationContext makes the continuation run on the UI thread, which
            // is what lets it set grid sources and texts directly.
            Task.Run(() => BatchBlockAttributeService.Read(paths, blockName))
                .ContinueWith(task =>
                {
                    BatchProgressBar.IsIndeterminate = false;
                    // Read failures arrive as an AggregateException on the task; GetBaseException
                    // unwraps it to show the inner message, and task.Result is only read after
                    // this check.
                    if (task.Exception != null)
                    {
                        SetBatchBusy(false);
                        ShowMessage(task.Exception.GetBaseException().Message, "Batch Editor", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    _batchRead = task.Result;
                    BuildPreviewGrid(_batchRead);

                    // The summary grows only for non-zero counts; for example 8 files with the
                    // block, 2 without and 1 failed gives "8 with block, 2 missing block (red
                    // rows), 1 could not be read."
                    var summary = string.Format("{0:n0} with block", _batchRead.FilesWithBlock);
                    if (_batchRead.FilesWithoutBlock > 0)
                    {
                        summary += string.Format(", {0:n0} missing block (red rows)", _batchRead.FilesWithoutBlock);
                    }
                    if (_batchRead.FilesFailed > 0)
                    {
                        summary += string.Format(", {0:n0} could not be read", _batchRead.FilesFailed);
                    }
                    BatchPreviewStatusText.Text = summary + ".";
                    BatchPreviewLegendText.Text = _batchRead.AttributeTags.Count == 0
                        ? "No attributes found across the selected files."
                        : string.Format("{0:n0} attribute tag(s) across all files. DwgTitle, FilePath, and BlockName columns are reference only.", _batchRead.AttributeTags.Count);

                    // Export needs both rows and at least one attribute tag, since a workbook with
                    // no tag columns would have nothing to edit.
                    BatchExportButton.IsEnabled = _batchRead.Rows.Count > 0 && _batchRead.AttributeTags.Count > 0;
                    // Switches to the first phase tab so the refreshed preview is in view.
                    BatchPhaseTabs.SelectedIndex = 0;

                    SetBatchBusy(false);
                },
                TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Rebuilds the preview columns for each read, because the tag columns depend on which
        /// attribute tags the read found across all files.
        /// </summary>
        void BuildPreviewGrid(BatchReadResult read)
        {
            BatchPreviewGrid.Columns.Clear();

            BatchPreviewGrid.Columns.Add(new DataGridTextColumn
            {
                Header = "DWG Title",
                Binding = new Binding("DwgTitle"),
                Width = new DataGridLength(180)
            });
            BatchPreviewGrid.Columns.Add(new DataGridTextColumn
            {
                Header = "Block",
                Binding = new Binding("BlockName"),
                Width = new DataGridLength(120)
            });
            BatchPreviewGrid.Columns.Add(new DataGridTextColumn
            {
                Header = "Status",
                Binding = new Binding("Status"),
                Width = new DataGridLength(100)
            });

            foreach (var tag in read.AttributeTags)
            {
                // Each tag column binds with an indexer path, so the cell shows the row's value
                // for that tag through the row's string indexer.
                BatchPreviewGrid.Columns.Add(new DataGridTextColumn
                {
                    Header = tag,
                    Binding = new Binding("[" + tag + "]"),
                    Width = new DataGridLength(140)
                });
            }

            BatchPreviewGrid.Columns.Add(new DataGridTextColumn
            {
                Header = "Path",
                Binding = new Binding("FilePath"),
                Width = new DataGridLength(260)
            });

            // ItemsSource is set last so the rows render against the full column set.
            BatchPreviewGrid.ItemsSource = read.Rows;
        }

        /// <summary>
        /// Writes the current preview rows and tag columns to an xlsx chosen by the user; the read
        /// result itself is not changed.
        /// </summary>
        void BatchExportXlsx_Click(object sender, RoutedEventArgs e)
        {
            if (_batchRead == null || _batchRead.Rows.Count == 0)
            {
                ShowMessage("Read attributes before exporting.", "Batch Editor", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var dialog = new SaveFileDialog
            {
                Title = "Export batch preview to xlsx",
                Filter = "Excel workbook (*.xlsx)|*.xlsx",
                FileName = "TitleBlock_Export_" + DateTime.Now.ToString("yyyyMMdd") + ".xlsx"
            };

            if (dialog.ShowDialog(DialogOwner) != true)
            {
                return;
            }

            try
            {
                // Export failures, such as a file open elsewhere, are caught and shown as a
                // warning, leaving the status text unchanged.
                BatchBlockAttributeXlsx.Export(dialog.FileName, _batchRead.Rows, _batchRead.AttributeTags);
                BatchPreviewStatusText.Text = string.Format("Exported {0:n0} row(s) to {1}.", _batchRead.Rows.Count, Path.GetFileName(dialog.FileName));
            }
            catch (Exception ex)
            {
                ShowMessage("Export failed:\n" + ex.Message, "Batch Editor", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Reads an edited workbook, diffs it against the last read, shows the diff tab, and
        /// explains rows that could not be matched or whose files are gone.
        /// </summary>
        void BatchImportXlsx_Click(object sender, RoutedEventArgs e)
        {
            if (_batchBusy)
            {
                return;
            }

            if (_batchRead == null || _batchRead.Rows.Count == 0)
            {
                ShowMessage("Read attributes first so changes have something to compare against.", "Batch Editor", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var dialog = new OpenFileDialog
            {
                Title = "Import edited xlsx",
                Filter = "Excel workbook (*.xlsx)|*.xlsx"
            };

            if (dialog.ShowDialog(DialogOwner) != true)
            {
                return;
            }

            List<Dictionary<string, string>> imported;
            try
            {
                // Each imported row is a dictionary looked up below by column names such as
                // FilePath, DwgTitle and the attribute tags.
                imported = BatchBlockAttributeXlsx.Import(dialog.FileName);
            }
            catch (Exception ex)
            {
                ShowMessage("Could not read the xlsx file:\n" + ex.Message, "Batch Editor", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The diff replaces any earlier _batchImport, so apply always works on the most recent
            // import.
            var diff = BuildDiff(_batchRead, imported);
            _batchImport = diff;

            BuildDiffGrid(diff);
            BatchPhaseTabs.SelectedIndex = 1;

            var statusParts = new List<string> { string.Format("{0:n0} row(s) with changes", diff.RowsWithChanges) };
            if (diff.MissingFiles > 0)
            {
                statusParts.Add(string.Format("{0:n0} file(s) missing on disk", diff.MissingFiles));
            }
            if (diff.UnmatchedRows > 0)
            {
                statusParts.Add(string.Format("{0:n0} imported row(s) had no matching file", diff.UnmatchedRows));
            }
            BatchDiffStatusText.Text = string.Join(", ", statusParts) + ".";
            // Apply is enabled only when at least one diff row reports CanApply.
            BatchApplyButton.IsEnabled = diff.Rows.Any(r => r.CanApply);

            // The extra message appears only when some files are missing on disk or some imported
            // rows matched nothing.
            if (diff.MissingFiles > 0 || diff.UnmatchedRows > 0)
            {
                var info = new StringBuilder();
                if (diff.MissingFiles > 0)
                {
                    info.AppendLine(string.Format("{0:n0} of {1:n0} files could not be found on disk. These rows are flagged red and will be skipped on apply.", diff.MissingFiles, diff.Rows.Count));
                }
                if (diff.UnmatchedRows > 0)
                {
                    info.AppendLine(string.Format("{0:n0} row(s) in the xlsx had a FilePath that does not match any file in this batch. They were ignored.", diff.UnmatchedRows));

                    // The samples are the first three non-blank FilePath values of the imported
                    // rows, taken in workbook order whether or not those rows matched.
                    var samples = imported.Select(r => { string p; return r.TryGetValue("FilePath", out p) ? (p ?? string.Empty) : string.Empty; })
                        .Where(p => !string.IsNullOrWhiteSpace(p))
                        .Take(3)
                        .ToList();
                    if (samples.Count == 0)
                    {
                        info.AppendLine("FilePath column was empty in the xlsx.");
                    }
                    else
                    {
                        // Wrapping each path in « and » shows any leading or trailing whitespace
                        // in the message.
                        info.AppendLine("Sample xlsx paths: " + string.Join("; ", samples.Select(p => "«" + p + "»")));
                    }
                }

                ShowMessage(info.ToString().Trim(), "Batch Editor", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Matches each original read row to an imported row, first by file path and then by
        /// drawing keys (title, file name or bare name), and builds one diff row per original row
        /// with per-tag cells and change counts.
        /// </summary>
        BatchImportResult BuildDiff(BatchReadResult original, List<Dictionary<string, string>> imported)
        {
            var diff = new BatchImportResult();
            diff.AttributeTags.AddRange(original.AttributeTags);

            // Indexes every original row under each of its path keys; if two rows produce the same
            // key, the later row wins.
            var originalByPath = new Dictionary<string, BatchPreviewRow>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in original.Rows)
            {
                foreach (var key in PathKeys(row.FilePath))
                {
                    originalByPath[key] = row;
                }
            }

            // Keeps only drawing keys that point to exactly one file; for example C:\A\Sheet1.dwg
            // and C:\B\Sheet1.dwg both yield Sheet1.dwg and Sheet1, so those two keys are dropped
            // while each full path stays unique.
            var uniqueDrawingKeys = original.Rows
                .SelectMany(row => OriginalDrawingKeys(row).Select(key => new { Key = key, Row = row }))
                .GroupBy(x => x.Key, StringComparer.OrdinalIgnoreCase)
                .Where(g => !string.IsNullOrWhiteSpace(g.Key) && g.Select(x => NormalizePath(x.Row.FilePath)).Distinct(StringComparer.OrdinalIgnoreCase).Count() == 1)
                .ToDictionary(g => g.Key, g => NormalizePath(g.First().Row.FilePath), StringComparer.OrdinalIgnoreCase);

            // By path the last imported row with a given key wins, while by drawing key a row is
            // kept only if no other imported row claims the same key.
            var importedByPath = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            var importedByDrawing = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            var ambiguousDrawingKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in imported)
            {
                string importedPath;
                if (row.TryGetValue("FilePath", out importedPath) && !string.IsNullOrWhiteSpace(importedPath))
                {
                    foreach (var key in PathKeys(importedPath))
                    {
                        importedByPath[key] = row;
                    }
                }

                // Tracks keys already seen for this imported row, since its title and path can
                // yield the same key and the row must not collide with itself.
                var matchedDrawingKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var key in ImportedDrawingKeys(row))
                {
                    // Keys that are not unique among the original files are ignored, so a fallback
                    // match never picks between two possible files.
                    if (!uniqueDrawingKeys.ContainsKey(key) || !matchedDrawingKeys.Add(key))
                    {
                        continue;
                    }

                    // A second imported row claiming a key removes the first and marks the key
                    // ambiguous; a third row is then kept out by the ambiguity check, so the key
                    // matches nothing.
                    if (importedByDrawing.ContainsKey(key))
                    {
                        importedByDrawing.Remove(key);
                        ambiguousDrawingKeys.Add(key);
                    }
                    else if (!ambiguousDrawingKeys.Contains(key))
                    {
                        importedByDrawing[key] = row;
                    }
                }
            }

            // The block name for apply is taken from the first original row and is blank when the
            // read returned no rows.
            diff.BlockName = original.Rows.FirstOrDefault()?.BlockName ?? string.Empty;
            // A row counts as matched if any of its path keys is known or any of its drawing keys
            // is unique among the originals, even when that drawing key later turned out ambiguous
            // among imported rows.
            diff.UnmatchedRows = imported.Count(row => !ImportedRowMatchesOriginal(row, originalByPath, uniqueDrawingKeys));

            foreach (var row in original.Rows)
            {
                // Existence is checked now, at import time, so files deleted or moved since the
                // read are flagged as missing.
                var exists = File.Exists(row.FilePath);
                if (!exists)
                {
                    diff.MissingFiles++;
                }

                Dictionary<string, string> match = null;
                // TryGetValue sets match back to null on a miss, so after this loop match holds
                // the first hit or null when no path key matched.
                foreach (var key in PathKeys(row.FilePath))
                {
                    if (importedByPath.TryGetValue(key, out match))
                    {
                        break;
                    }
                }

                // Falls back to drawing keys only when no path key matched, so a path match always
                // takes precedence.
                if (match == null)
                {
                    foreach (var key in OriginalDrawingKeys(row))
                    {
                        if (importedByDrawing.TryGetValue(key, out match))
                        {
                            break;
                        }
                    }
                }

                // Status follows a fixed priority: a missing file outranks a missing block, which
                // outranks a missing xlsx row; an ok row may still have no changes.
                var status = !exists
                    ? "file missing"
                    : !row.BlockFound
                        ? "block not found"
                        : match == null
                            ? "no row in xlsx"
                            : "ok";

                var diffRow = new BatchDiffRow
                {
                    FilePath = row.FilePath,
                    BlockName = row.BlockName,
                    FileExists = exists,
                    BlockFound = row.BlockFound,
                    Status = status
                };

                int changes = 0;
                var summary = new List<string>();
                foreach (var tag in original.AttributeTags)
                {
                    // A tag the original row lacks is treated as an empty original value.
                    var originalValue = row.HasValue(tag) ? row[tag] : string.Empty;
                    // A tag counts as imported only if the matched row has that column, so a
                    // deleted column leaves values alone while an empty cell in a present column
                    // sets the value to blank.
                    var hasImported = match != null && match.ContainsKey(tag);
                    string importedValue;
                    var newValue = match != null && match.TryGetValue(tag, out importedValue) ? (importedValue ?? string.Empty) : string.Empty;
                    // Comparison is ordinal, so a change of case or spacing, such as Rev A to REV
                    // A, counts as a change.
                    var changed = hasImported && !string.Equals(newValue, originalValue, StringComparison.Ordinal);

                    if (changed)
                    {
                        changes++;
                        // Each change adds a short entry such as "TITLE: Old drawing title -> New
                        // title", with long values shortened and blanks shown as (blank).
                        summary.Add(tag + ": " + Shorten(originalValue) + " -> " + Shorten(newValue));
                    }

                    // Every tag gets a cell even when unchanged or unmatched, so the diff grid's
                    // per-tag bindings always find an entry.
                    diffRow.Cells[tag] = new BatchDiffCell
                    {
                        OriginalValue = originalValue,
                        ImportedValue = newValue,
                        HasImportedValue = hasImported,
                        Changed = changed
                    };
                }

                diffRow.ChangedCount = changes;
                diffRow.ChangeSummary = string.Join("; ", summary);

                // Only rows with changes whose file exists and whose block was found count toward
                // RowsWithChanges.
                if (changes > 0 && exists && row.BlockFound)
                {
                    diff.RowsWithChanges++;
                }

                // Each row starts ticked exactly when it can be applied, so the default apply set
                // is every applicable row.
                diffRow.IsSelected = diffRow.CanApply;
                diff.Rows.Add(diffRow);
            }

            return diff;
        }

        /// <summary>
        /// Decides whether an imported row corresponds to some original file, using the same two
        /// rules as the matching: a known path key, otherwise a drawing key unique among the
        /// originals.
        /// </summary>
        static bool ImportedRowMatchesOriginal(Dictionary<string, string> importedRow, Dictionary<string, BatchPreviewRow> originalByPath, Dictionary<string, string> uniqueDrawingKeys)
        {
            string path;
            if (importedRow.TryGetValue("FilePath", out path) && !string.IsNullOrWhiteSpace(path))
            {
                if (PathKeys(path).Any(originalByPath.ContainsKey))
                {
                    return true;
                }
            }

            return ImportedDrawingKeys(importedRow).Any(uniqueDrawingKeys.ContainsKey);
        }

        /// <summary>
        /// Yields drawing keys from the original row's title first and then from its file path, so
        /// both can be used for fallback matching.
        /// </summary>
        static IEnumerable<string> OriginalDrawingKeys(BatchPreviewRow row)
        {
            foreach (var key in DrawingKeys(row.DwgTitle))
            {
                yield return key;
            }

            foreach (var key in DrawingKeys(row.FilePath))
            {
                yield return key;
            }
        }

        /// <summary>
        /// Yields the same kinds of keys from an imported row's DwgTitle and FilePath columns,
        /// skipping either column when the row lacks it.
        /// </summary>
        static IEnumerable<string> ImportedDrawingKeys(Dictionary<string, string> row)
        {
            string title;
            if (row.TryGetValue("DwgTitle", out title))
            {
                foreach (var key in DrawingKeys(title))
                {
                    yield return key;
                }
            }

            string path;
            if (row.TryGetValue("FilePath", out path))
            {
                foreach (var key in DrawingKeys(path))
                {
                    yield return key;
                }
            }
        }

        /// <summary>
        /// Produces up to three keys from one value; for example C:\Proj\P-101.dwg yields
        /// C:\Proj\P-101.dwg, P-101.dwg and P-101, while a bare title P-101 yields only P-101.
        /// </summary>
        static IEnumerable<string> DrawingKeys(string value)
        {
            var key = CleanImportedText(value);
            if (string.IsNullOrWhiteSpace(key))
            {
                yield break;
            }

            yield return key;

            var fileName = Path.GetFileName(key);
            // A file name equal to the whole key is not yielded again, which keeps bare names from
            // producing duplicate keys.
            if (!string.IsNullOrWhiteSpace(fileName) && !string.Equals(fileName, key, StringComparison.OrdinalIgnoreCase))
            {
                yield return fileName;
            }

            var withoutExtension = Path.GetFileNameWithoutExtension(key);
            if (!string.IsNullOrWhiteSpace(withoutExtension) && !string.Equals(withoutExtension, key, StringComparison.OrdinalIgnoreCase))
            {
                yield return withoutExtension;
            }
        }

        /// <summary>
        /// Produces the normalized path and, when it still contains forward slashes, a copy with
        /// backslashes, so both spellings reach the same dictionary entry.
        /// </summary>
        static IEnumerable<string> PathKeys(string value)
        {
            var key = NormalizePath(value ?? string.Empty);
            if (string.IsNullOrWhiteSpace(key))
            {
                yield break;
            }

            yield return key;

            // After a successful GetFullPath on Windows the separators are already backslashes, so
            // the second key appears mainly when NormalizePath returned the cleaned text
            // unchanged.
            var slashAlternate = key.Replace('/', '\\');
            if (!string.Equals(slashAlternate, key, StringComparison.OrdinalIgnoreCase))
            {
                yield return slashAlternate;
            }
        }

        /// <summary>
        /// Keeps change summaries short: blank values become (blank), values of up to 24 characters
        /// stay as they are, and a 30-character value becomes its first 23 characters plus "..."
        /// for 26 in all.
        /// </summary>
        static string Shorten(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "(blank)";
            }
            return value.Length > 24 ? value.Substring(0, 23) + "..." : value;
        }

        /// <summary>
        /// Rebuilds the diff grid with an apply checkbox, fixed info columns, one highlighted
        /// column per tag and the summary and path columns.
        /// </summary>
        void BuildDiffGrid(BatchImportResult diff)
        {
            BatchDiffGrid.Columns.Clear();

            // The checkbox binds two-way with a PropertyChanged trigger, so each click writes
            // IsSelected back to the row at once instead of on cell commit.
            BatchDiffGrid.Columns.Add(new DataGridCheckBoxColumn
            {
                Header = "Apply",
                Binding = new Binding("IsSelected") { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged },
                Width = new DataGridLength(60)
            });
            BatchDiffGrid.Columns.Add(new DataGridTextColumn
            {
                Header = "DWG Title",
                Binding = new Binding("DwgTitle"),
                Width = new DataGridLength(180),
                IsReadOnly = true
            });
            BatchDiffGrid.Columns.Add(new DataGridTextColumn
            {
                Header = "Changes",
                Binding = new Binding("ChangedCount"),
                Width = new DataGridLength(70),
                IsReadOnly = true
            });
            BatchDiffGrid.Columns.Add(new DataGridTextColumn
            {
                Header = "Status",
                Binding = new Binding("Status"),
                Width = new DataGridLength(110),
                IsReadOnly = true
            });

            foreach (var tag in diff.AttributeTags)
            {
                // Each tag column shows the cell's Display text through the indexer path, and only
                // the checkbox column is editable.
                BatchDiffGrid.Columns.Add(new DataGridTextColumn
                {
                    Header = tag,
                    Binding = new Binding("[" + tag + "].Display"),
                    Width = new DataGridLength(140),
                    IsReadOnly = true,
                    CellStyle = CreateDiffCellStyle(tag)
                });
            }

            BatchDiffGrid.Columns.Add(new DataGridTextColumn
            {
                Header = "Summary",
                Binding = new Binding("ChangeSummary"),
                Width = new DataGridLength(260),
                IsReadOnly = true
            });

            BatchDiffGrid.Columns.Add(new DataGridTextColumn
            {
                Header = "Path",
                Binding = new Binding("FilePath"),
                Width = new DataGridLength(260),
                IsReadOnly = true
            });

            BatchDiffGrid.ItemsSource = diff.Rows;
        }

        /// <summary>
        /// Builds a cell style whose trigger binds to the same tag's Changed flag, so a separate
        /// style is needed per tag column.
        /// </summary>
        static Style CreateDiffCellStyle(string tag)
        {
            var style = new Style(typeof(DataGridCell));
            var highlight = new DataTrigger
            {
                Binding = new Binding("[" + tag + "].Changed"),
                Value = true
            };
            highlight.Setters.Add(new Setter(Control.BackgroundProperty, ChangedCellBrush));
            highlight.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.SemiBold));
            style.Triggers.Add(highlight);
            return style;
        }

        /// <summary>
        /// Ticks only rows that can be applied, leaving missing or unchanged rows unticked, then
        /// refreshes the grid so the checkboxes show the new values.
        /// </summary>
        void BatchDiffSelectAll_Click(object sender, RoutedEventArgs e)
        {
            if (_batchImport == null)
            {
                return;
            }
            foreach (var row in _batchImport.Rows.Where(r => r.CanApply))
            {
                row.IsSelected = true;
            }
            BatchDiffGrid.Items.Refresh();
        }

        /// <summary>
        /// Unticks every row regardless of whether it can be applied.
        /// </summary>
        void BatchDiffSelectNone_Click(object sender, RoutedEventArgs e)
        {
            if (_batchImport == null)
            {
                return;
            }
            foreach (var row in _batchImport.Rows)
            {
                row.IsSelected = false;
            }
            BatchDiffGrid.Items.Refresh();
        }

        /// <summary>
        /// Applies the ticked diff rows one file at a time, each awaited on the UI thread, then
        /// fills the results tab and reports the totals.
        /// </summary>
        async void BatchApply_Click(object sender, RoutedEventArgs e)
        {
            if (_batchBusy || _batchImport == null)
            {
                return;
            }

            // Rows need both a tick and CanApply, so a ticked row that cannot be applied is still
            // left out.
            var rowsToApply = _batchImport.Rows.Where(r => r.IsSelected && r.CanApply).ToList();
            if (rowsToApply.Count == 0)
            {
                ShowMessage("No rows are selected with applicable changes.", "Batch Editor", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Confirmation is required before any drawing is opened; any answer other than OK
            // returns without changes.
            var confirm = ShowMessage(
                string.Format(
                    "Apply changes to {0:n0} file(s)?\n\n" +
                    "Each drawing will be opened in AutoCAD, updated, synchronized with the native ATTSYNC command, and saved. Drawings opened by this batch will be closed again.",
                    rowsToApply.Count),
                "Batch Editor",
                MessageBoxButton.OKCancel,
                MessageBoxImage.Question);

            if (confirm != MessageBoxResult.OK)
            {
                return;
            }

            SetBatchBusy(true, "Applying changes...");
            BatchResults.Clear();
            BatchExportLogButton.IsEnabled = false;
            // Switches to the third phase tab, where results are listed as files finish.
            BatchPhaseTabs.SelectedIndex = 2;

            BatchProgressBar.IsIndeterminate = false;
            BatchProgressBar.Minimum = 0;
            BatchProgressBar.Maximum = rowsToApply.Count;
            BatchProgressBar.Value = 0;

            // The same block name from the diff is used for every file in this run.
            var blockName = _batchImport.BlockName;

            for (var index = 0; index < rowsToApply.Count; index++)
            {
                var diffRow = rowsToApply[index];
                // Only cells marked Changed are sent, keyed by tag without regard to case, so
                // unchanged attributes are not rewritten.
                var changes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var kv in diffRow.Cells)
                {
                    if (kv.Value.Changed)
                    {
                        changes[kv.Key] = kv.Value.ImportedValue;
                    }
                }

                BatchResultRow result;
                // A row with no changed cells is recorded as Skipped without opening the drawing.
                if (changes.Count == 0)
                {
                    result = new BatchResultRow
                    {
                        FilePath = diffRow.FilePath,
                        Status = "Skipped",
                        Detail = "no changes"
                    };
                }
                else
                {
                    // Each file is awaited before the next starts, and the progress bar advances
                    // by one after each result.
                    result = await BatchBlockAttributeService.ApplyWithNativeAttsyncAsync(diffRow.FilePath, blockName, changes);
                }

                BatchProgressBar.Value = index + 1;
                BatchProgressText.Text = string.Format("{0:n0} of {1:n0} - {2}", index + 1, rowsToApply.Count, result.FileName);
                BatchResults.Add(result);
            }

            // Totals are counted by the exact status strings Success, Skipped and Error; a result
            // with any other status is counted in none of them.
            var updated = BatchResults.Count(r => r.Status == "Success");
            var skipped = BatchResults.Count(r => r.Status == "Skipped");
            var failed = BatchResults.Count(r => r.Status == "Error");

            BatchResultStatusText.Text = string.Format("Done. {0:n0} updated, {1:n0} skipped, {2:n0} failed.", updated, skipped, failed);
            BatchProgressText.Text = "Complete.";
            BatchExportLogButton.IsEnabled = BatchResults.Count > 0;

            SetBatchBusy(false);

            ShowMessage(
                string.Format("Updated {0:n0}, skipped {1:n0}, failed {2:n0}.", updated, skipped, failed),
                "Batch Editor",
                MessageBoxButton.OK,
                failed > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
        }

        /// <summary>
        /// Writes the batch results to a CSV with file, status, detail and path columns; it does
        /// nothing when there are no results.
        /// </summary>
        void BatchExportResultLog_Click(object sender, RoutedEventArgs e)
        {
            if (BatchResults.Count == 0)
            {
                return;
            }

            var dialog = new SaveFileDialog
            {
                Title = "Export result log",
                Filter = "CSV (*.csv)|*.csv",
                FileName = "TitleBlock_BatchLog_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + ".csv"
            };

            if (dialog.ShowDialog(DialogOwner) != true)
            {
                return;
            }

            try
            {
                var builder = new StringBuilder();
                builder.AppendLine("File,Status,Detail,Path");
                foreach (var row in BatchResults)
                {
                    builder.Append(EscapeCsv(row.FileName)).Append(',');
                    builder.Append(EscapeCsv(row.Status)).Append(',');
                    builder.Append(EscapeCsv(row.Detail)).Append(',');
                    builder.Append(EscapeCsv(row.FilePath));
                    builder.AppendLine();
                }

                // UTF8Encoding(true) writes a byte-order mark at the start of the file before the
                // CSV text.
                File.WriteAllText(dialog.FileName, builder.ToString(), new UTF8Encoding(true));
            }
            catch (Exception ex)
            {
                ShowMessage("Could not write the log:\n" + ex.Message, "Batch Editor", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Escapes one CSV field: quotes are always doubled, and the field is wrapped in quotes
        /// only when it holds a comma, quote or line break, so a,b becomes "a,b" and null or empty
        /// becomes an empty field.
        /// </summary>
        static string EscapeCsv(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            var needsQuote = value.IndexOfAny(new[] { ',', '"', '\n', '\r' }) >= 0;
            var escaped = value.Replace("\"", "\"\"");
            return needsQuote ? "\"" + escaped + "\"" : escaped;
        }

        /// <summary>
        /// Locks or unlocks the batch controls and recomputes export and apply from the current
        /// read and diff, so leaving busy mode never enables a step without data.
        /// </summary>
        void SetBatchBusy(bool busy, string message = null)
        {
            _batchBusy = busy;
            BatchBlockNameBox.IsEnabled = !busy;
            BatchFilesList.IsEnabled = !busy;
            BatchPickBlockButton.IsEnabled = !busy;
            BatchReadButton.IsEnabled = !busy;
            BatchExportButton.IsEnabled = !busy && _batchRead != null && _batchRead.Rows.Count > 0 && _batchRead.AttributeTags.Count > 0;
            BatchApplyButton.IsEnabled = !busy && _batchImport != null && _batchImport.Rows.Any(r => r.CanApply);

            // A null message leaves the progress text as it is, which lets callers clear it
            // themselves afterwards.
            if (message != null)
            {
                BatchProgressText.Text = message;
            }
        }

        static string NormalizePath(string path)
        {
            path = CleanImportedText(path);
            if (string.IsNullOrWhiteSpace(path))
            {
                return string.Empty;
            }

            Uri uri;
            // Only absolute file URIs are converted; other absolute URIs and plain paths keep
            // their text.
            if (Uri.TryCreate(path, UriKind.Absolute, out uri) && uri.IsFile)
            {
                path = uri.LocalPath;
            }

            try
            {
                // GetFullPath resolves relative text against the current directory; if it throws
                // on invalid text, the cleaned text is returned as it is.
                return Path.GetFullPath(path);
            }
            catch
            {
                return path;
            }
        }

        /// <summary>
        /// Strips leading and trailing whitespace, byte-order marks, zero-width spaces and
        /// non-breaking spaces, then surrounding double and single quotes, as text pasted into a
        /// workbook often carries them.
        /// </summary>
        static string CleanImportedText(string value)
        {
            var text = (value ?? string.Empty).Trim();
            var junk = new[] { '\uFEFF', '\u200B', '\u00A0' };
            // The loops remove only these three characters from the ends; the same characters
            // inside the text are kept.
            while (text.Length > 0 && junk.Contains(text[0]))
            {
                text = text.Substring(1);
            }
            while (text.Length > 0 && junk.Contains(text[text.Length - 1]))
            {
                text = text.Substring(0, text.Length - 1);
            }
            return text.Trim().Trim('"').Trim('\'').Trim();
        }

        /// <summary>
        /// Same add-and-deduplicate flow as the batch editor, but for the redefine target list, and
        /// it drops the redefine preview instead of the batch read.
        /// </summary>
        void RedefineAddFiles_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "Pick DWG files to redefine blocks",
                Filter = "AutoCAD drawings (*.dwg)|*.dwg",
                Multiselect = true
            };

            if (dialog.ShowDialog(DialogOwner) != true)
            {
                return;
            }

            int added = 0;
            int duplicate = 0;
            var existing = new HashSet<string>(RedefineFiles.Select(f => NormalizePath(f.FilePath)), StringComparer.OrdinalIgnoreCase);

            foreach (var raw in dialog.FileNames)
            {
                var path = NormalizePath(raw);
                if (string.IsNullOrWhiteSpace(path))
                {
                    continue;
                }

                if (!existing.Add(path))
                {
                    duplicate++;
                    continue;
                }

                RedefineFiles.Add(new BatchFileEntry { FilePath = path });
                added++;
            }

            UpdateRedefineFilesCount(added, duplicate);
            InvalidateRedefinePreview();
        }

        void RedefineRemoveFiles_Click(object sender, RoutedEventArgs e)
        {
            var remove = RedefineFilesList.SelectedItems.Cast<BatchFileEntry>().ToList();
            if (remove.Count == 0)
            {
                ShowMessage("Select one or more files in the list to remove.", "Redefine Blocks", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            foreach (var entry in remove)
            {
                RedefineFiles.Remove(entry);
            }

            UpdateRedefineFilesCount();
            InvalidateRedefinePreview();
        }

        void RedefineClearFiles_Click(object sender, RoutedEventArgs e)
        {
            RedefineFiles.Clear();
            UpdateRedefineFilesCount();
            InvalidateRedefinePreview();
        }

        /// <summary>
        /// Reads the block list of the first target file and puts the picked name into the target
        /// box; the preview is invalidated because the target changed.
        /// </summary>
        async void RedefinePickTargetBlock_Click(object sender, RoutedEventArgs e)
        {
            if (_redefineBusy)
            {
                return;
            }

            var firstFile = RedefineFiles.FirstOrDefault();
            if (firstFile == null)
            {
                ShowMessage("Add one or more target DWG files first. The picker uses the first file in the list.", "Redefine Blocks", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var picked = await PickBlockFromFile(firstFile.FilePath, firstFile.FileName, "target blocks");
            if (picked == null)
            {
                return;
            }

            RedefineTargetBlockBox.Text = picked.BlockName;
            InvalidateRedefinePreview();
            RedefinePreviewStatusText.Text = "Target block '" + picked.BlockName + "' selected. Preview the drawings before applying.";
        }

        /// <summary>
        /// Chooses the source DWG; the previously chosen source block is cleared because it
        /// belonged to the old file.
        /// </summary>
        void RedefinePickSourceFile_Click(object sender, RoutedEventArgs e)
        {
            if (_redefineBusy)
            {
                return;
            }

            var dialog = new OpenFileDialog
            {
                Title = "Pick source DWG with replacement block",
                Filter = "AutoCAD drawings (*.dwg)|*.dwg"
            };

            if (dialog.ShowDialog(DialogOwner) != true)
            {
                return;
            }

            RedefineSourceFileBox.Text = NormalizePath(dialog.FileName);
            _redefineSource = null;
            RedefineSourceBlockBox.Text = string.Empty;
            RedefineSourceStatusText.Text = "Source drawing selected. Pick the replacement block.";
            UpdateRedefineApplyState();
        }

        /// <summary>
        /// Any edit of the target name drops the preview, except while busy, so apply cannot use a
        /// preview made for another block name.
        /// </summary>
        void RedefineTargetBlockBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_redefineBusy)
            {
                return;
            }
            InvalidateRedefinePreview();
        }

        /// <summary>
        /// Lists blocks from the chosen source DWG and records the pick as the redefinition source,
        /// which is one of the conditions for enabling apply.
        /// </summary>
        async void RedefinePickSourceBlock_Click(object sender, RoutedEventArgs e)
        {
            if (_redefineBusy)
            {
                return;
            }

            var sourcePath = NormalizePath(RedefineSourceFileBox.Text ?? string.Empty);
            if (string.IsNullOrWhiteSpace(sourcePath))
            {
                ShowMessage("Pick the source DWG first.", "Redefine Blocks", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var picked = await PickBlockFromFile(sourcePath, Path.GetFileName(sourcePath), "source blocks");
            if (picked == null)
            {
                return;
            }

            _redefineSource = new BlockRedefinitionSource(sourcePath, picked.BlockName);
            RedefineSourceBlockBox.Text = picked.BlockName;
            RedefineSourceStatusText.Text = string.Format("Replacement block '{0}' selected from {1}.", picked.BlockName, Path.GetFileName(sourcePath));
            UpdateRedefineApplyState();
        }

        /// <summary>
        /// Shared picker for target and source blocks; it returns null when the file is missing,
        /// reading fails, no blocks are found or the picker is cancelled, and has already shown a
        /// message in the first three cases.
        /// </summary>
        async Task<BlockChoice> PickBlockFromFile(string filePath, string fileName, string context)
        {
            if (!File.Exists(filePath))
            {
                ShowMessage("The DWG file was not found:\n" + filePath, "Redefine Blocks", MessageBoxButton.OK, MessageBoxImage.Warning);
                return null;
            }

            SetRedefineBusy(true, string.Format("Reading {0} from {1}...", context, fileName));
            RedefineProgressBar.IsIndeterminate = true;

            List<BlockChoice> choices;
            try
            {
                // The block list is read on the thread pool; the await returns to the UI thread
                // before progress and busy state are reset.
                choices = await Task.Run(() => BlockRedefinitionService.ListBlocks(filePath));
            }
            catch (Exception ex)
            {
                RedefineProgressBar.IsIndeterminate = false;
                SetRedefineBusy(false);
                RedefineProgressText.Text = string.Empty;
                ShowMessage("Could not read block list:\n" + ex.Message, "Redefine Blocks", MessageBoxButton.OK, MessageBoxImage.Warning);
                return null;
            }

            RedefineProgressBar.IsIndeterminate = false;
            SetRedefineBusy(false);
            RedefineProgressText.Text = string.Empty;

            if (choices.Count == 0)
            {
                ShowMessage("No block references were found in the DWG.", "Redefine Blocks", MessageBoxButton.OK, MessageBoxImage.Information);
                return null;
            }

            var picker = new BlockPickerDialog(fileName, choices) { Owner = DialogOwner };
            return picker.ShowDialog() == true ? picker.SelectedChoice : null;
        }

        /// <summary>
        /// Checks every target drawing for the target block on a worker thread and shows per-file
        /// readiness and the total references that will be updated.
        /// </summary>
        async void RedefinePreview_Click(object sender, RoutedEventArgs e)
        {
            if (_redefineBusy)
            {
                return;
            }

            if (RedefineFiles.Count == 0)
            {
                ShowMessage("Add one or more target DWG files first.", "Redefine Blocks", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var targetBlock = RedefineTargetBlockBox.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(targetBlock))
            {
                ShowMessage("Pick or enter the target block name.", "Redefine Blocks", MessageBoxButton.OK, MessageBoxImage.Information);
                RedefineTargetBlockBox.Focus();
                return;
            }

            SetRedefineBusy(true, "Checking target drawings...");
            RedefinePreviewRows.Clear();
            RedefineResults.Clear();
            RedefineProgressBar.IsIndeterminate = true;
            RedefinePreviewStatusText.Text = string.Format("Checking {0:n0} file(s)...", RedefineFiles.Count);

            var paths = RedefineFiles.Select(f => f.FilePath).ToList();

            // The preview runs in the background; its rows are copied into the bound collection
            // afterwards on the UI thread.
            var preview = await Task.Run(() => BlockRedefinitionService.Preview(paths, targetBlock));
            _redefinePreview = preview;

            foreach (var row in preview.Rows)
            {
                RedefinePreviewRows.Add(row);
            }

            RedefineProgressBar.IsIndeterminate = false;
            // Example: 4 ready, 1 missing, 0 unavailable with 12 references gives "4 ready, 1
            // missing target block, 0 unavailable. 12 reference(s) will update."
            RedefinePreviewStatusText.Text = string.Format(
                "{0:n0} ready, {1:n0} missing target block, {2:n0} unavailable. {3:n0} reference(s) will update.",
                preview.FilesReady,
                preview.FilesMissingBlock,
                preview.FilesUnavailable,
                preview.TotalInstances);
            RedefineResultStatusText.Text = "Results from the next redefine run will appear here.";

            SetRedefineBusy(false);
            UpdateRedefineApplyState();
        }

        /// <summary>
        /// Redefines the target block in every ready file inside one background task, passing stage
        /// updates to the UI synchronously so results arrive in file order.
        /// </summary>
        async void RedefineApply_Click(object sender, RoutedEventArgs e)
        {
            if (_redefineBusy || _redefinePreview == null || _redefineSource == null)
            {
                return;
            }

            // Only rows the preview marked applicable are processed; there are no per-row ticks on
            // this tab.
            var rowsToApply = _redefinePreview.Rows.Where(r => r.CanApply).ToList();
            if (rowsToApply.Count == 0)
            {
                ShowMessage("No target drawings are ready to redefine.", "Redefine Blocks", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var targetBlock = RedefineTargetBlockBox.Text?.Trim() ?? string.Empty;
            var confirm = ShowMessage(
                string.Format(
                    "Redefine '{0}' in {1:n0} file(s) using source block '{2}'?\n\n" +
                    "Files are written silently and overwritten in place.",
                    targetBlock,
                    rowsToApply.Count,
                    _redefineSource.BlockName),
                "Redefine Blocks",
                MessageBoxButton.OKCancel,
                MessageBoxImage.Question);

            if (confirm != MessageBoxResult.OK)
            {
                return;
            }

            SetRedefineBusy(true, "Redefining blocks...");
            RedefineResults.Clear();

            RedefineProgressBar.IsIndeterminate = false;
            RedefineProgressBar.Minimum = 0;
            RedefineProgressBar.Maximum = rowsToApply.Count;
            RedefineProgressBar.Value = 0;

            var fatalError = false;
            try
            {
                await Task.Run(() =>
                {
                    for (var index = 0; index < rowsToApply.Count; index++)
                    {
                        var row = rowsToApply[index];
                        var current = index + 1;
                        // Runs the UI update inline when already on the dispatcher thread,
                        // otherwise blocks the worker with a Send-priority Invoke until the update
                        // is done.
                        Action<BlockRedefinitionProgress> updateUi = update =>
                        {
                            if (Dispatcher.CheckAccess())
                            {
                                ApplyRedefineProgress(update);
                            }
                            else
                            {
                                Dispatcher.Invoke(
                                    System.Windows.Threading.DispatcherPriority.Send,
                                    new Action(() => ApplyRedefineProgress(update)));
                            }
                        };

                        // A Starting update has no result, so ApplyRedefineProgress shows the bar
                        // one step behind this file and adds nothing to the results.
                        updateUi(new BlockRedefinitionProgress(current, rowsToApply.Count, row.FilePath, "Starting", null));

                        var result = BlockRedefinitionService.Apply(row.FilePath, targetBlock, _redefineSource,
                            update => updateUi(update),
                            current,
                            rowsToApply.Count);

                        // The Done update carries the result, which ApplyRedefineProgress adds to
                        // RedefineResults before the next file begins.
                        updateUi(new BlockRedefinitionProgress(current, rowsToApply.Count, row.FilePath, "Done", result));
                    }
                });
            }
            catch (Exception ex)
            {
                fatalError = true;
                ShowMessage("Redefine failed:\n" + ex.Message, "Redefine Blocks", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                RedefineProgressBar.IsIndeterminate = false;
                SetRedefineBusy(false);
            }

            if (fatalError)
            {
                RedefineProgressText.Text = "Stopped.";
                return;
            }

            // Totals count the same status strings as the batch editor, read from results added
            // during the run.
            var updated = RedefineResults.Count(r => r.Status == "Success");
            var skipped = RedefineResults.Count(r => r.Status == "Skipped");
            var failed = RedefineResults.Count(r => r.Status == "Error");

            RedefineResultStatusText.Text = string.Format("Done. {0:n0} redefined, {1:n0} skipped, {2:n0} failed.", updated, skipped, failed);
            RedefineProgressText.Text = "Complete.";
            SetRedefineBusy(false);

            ShowMessage(
                string.Format("Redefined {0:n0}, skipped {1:n0}, failed {2:n0}.", updated, skipped, failed),
                "Redefine Blocks",
                MessageBoxButton.OK,
                failed > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
        }

        /// <summary>
        /// Shows one progress update; for example with 5 files, file 3 at a stage shows bar 2 and
        /// "3 of 5 - name.dwg - stage", and its Done update moves the bar to 3 and records the
        /// result.
        /// </summary>
        void ApplyRedefineProgress(BlockRedefinitionProgress update)
        {
            var fileName = Path.GetFileName(update.FilePath);
            var done = update.Result != null;
            RedefineProgressBar.IsIndeterminate = false;
            // Math.Max keeps the bar maximum at least 1 when an update reports zero files.
            RedefineProgressBar.Maximum = Math.Max(update.Total, 1);
            RedefineProgressBar.Value = done ? update.Index : Math.Max(0, update.Index - 1);
            RedefineProgressText.Text = string.Format("{0:n0} of {1:n0} - {2} - {3}", update.Index, update.Total, fileName, update.Stage);
            if (update.Result != null)
            {
                RedefineResults.Add(update.Result);
                RedefineResultStatusText.Text = string.Format("{0:n0} of {1:n0} processed.", RedefineResults.Count, update.Total);
            }
        }

        /// <summary>
        /// Writes the redefine results to a CSV; InstancesAffected is written as a plain number,
        /// while the text fields go through EscapeCsv.
        /// </summary>
        void RedefineExportLog_Click(object sender, RoutedEventArgs e)
        {
            if (RedefineResults.Count == 0)
            {
                return;
            }

            var dialog = new SaveFileDialog
            {
                Title = "Export redefine result log",
                Filter = "CSV (*.csv)|*.csv",
                FileName = "BlockRedefine_Log_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + ".csv"
            };

            if (dialog.ShowDialog(DialogOwner) != true)
            {
                return;
            }

            try
            {
                var builder = new StringBuilder();
                builder.AppendLine("File,Status,InstancesAffected,Detail,Path");
                foreach (var row in RedefineResults)
                {
                    builder.Append(EscapeCsv(row.FileName)).Append(',');
                    builder.Append(EscapeCsv(row.Status)).Append(',');
                    builder.Append(row.InstancesAffected).Append(',');
                    builder.Append(EscapeCsv(row.Detail)).Append(',');
                    builder.Append(EscapeCsv(row.FilePath));
                    builder.AppendLine();
                }

                File.WriteAllText(dialog.FileName, builder.ToString(), new UTF8Encoding(true));
            }
            catch (Exception ex)
            {
                ShowMessage("Could not write the log:\n" + ex.Message, "Redefine Blocks", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Same format as the batch count line, for example "3 target file(s), +2 new."
        /// </summary>
        void UpdateRedefineFilesCount(int? added = null, int? duplicate = null)
        {
            var parts = new List<string> { string.Format("{0:n0} target file(s)", RedefineFiles.Count) };
            if (added.HasValue && added.Value > 0)
            {
                parts.Add(string.Format("+{0:n0} new", added.Value));
            }
            if (duplicate.HasValue && duplicate.Value > 0)
            {
                parts.Add(string.Format("{0:n0} already in list", duplicate.Value));
            }
            RedefineFilesCountText.Text = string.Join(", ", parts) + ".";
        }

        /// <summary>
        /// Clears the preview and results and disables apply, but keeps the chosen source block and
        /// target name.
        /// </summary>
        void InvalidateRedefinePreview()
        {
            _redefinePreview = null;
            RedefinePreviewRows.Clear();
            RedefineResults.Clear();
            RedefinePreviewStatusText.Text = "Preview target drawings before applying.";
            RedefineResultStatusText.Text = "Results from the next redefine run will appear here.";
            RedefineProgressBar.Value = 0;
            RedefineProgressText.Text = string.Empty;
            UpdateRedefineApplyState();
        }

        /// <summary>
        /// Locks or unlocks the redefine inputs and re-evaluates the apply button; a null message
        /// leaves the progress text as it is.
        /// </summary>
        void SetRedefineBusy(bool busy, string message = null)
        {
            _redefineBusy = busy;
            RedefineFilesList.IsEnabled = !busy;
            RedefineTargetBlockBox.IsEnabled = !busy;
            RedefineSourceFileBox.IsEnabled = !busy;
            RedefinePickTargetBlockButton.IsEnabled = !busy;
            RedefinePickSourceFileButton.IsEnabled = !busy;
            RedefinePickSourceBlockButton.IsEnabled = !busy;
            RedefinePreviewButton.IsEnabled = !busy;
            UpdateRedefineApplyState();

            if (message != null)
            {
                RedefineProgressText.Text = message;
            }
        }

        /// <summary>
        /// Apply needs all five conditions: idle, a preview present, at least one ready row, a
        /// chosen source block and a non-blank target name.
        /// </summary>
        void UpdateRedefineApplyState()
        {
            RedefineApplyButton.IsEnabled = !_redefineBusy
                && _redefinePreview != null
                && _redefinePreview.Rows.Any(r => r.CanApply)
                && _redefineSource != null
                && !string.IsNullOrWhiteSpace(RedefineTargetBlockBox.Text);
        }

        /// <summary>
        /// Raised only through OnPropertyChanged.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Uses the first palette page once pages exist, otherwise this control; GetWindow may
        /// return null, which ShowMessage handles by showing an ownerless box.
        /// </summary>
        System.Windows.Window DialogOwner
        {
            get { return System.Windows.Window.GetWindow(_dialogOwnerElement ?? this); }
        }

        /// <summary>
        /// Shows a message box owned by DialogOwner when one is found, so it stays in front of that
        /// window, and returns the user's button choice.
        /// </summary>
        MessageBoxResult ShowMessage(string text, string caption, MessageBoxButton button, MessageBoxImage image)
        {
            var owner = DialogOwner;
            if (owner == null)
            {
                return MessageBox.Show(text, caption, button, image);
            }
            return MessageBox.Show(owner, text, caption, button, image);
        }

        /// <summary>
        /// Source and target lists hold separate clones of each drawing, so ticking targets does
        /// not change the objects shown in the source combo.
        /// </summary>
        public ObservableCollection<PlainAutoCadDrawing> SourceDrawings { get; } = new ObservableCollection<PlainAutoCadDrawing>();

        public ObservableCollection<PlainAutoCadDrawing> Drawings { get; } = new ObservableCollection<PlainAutoCadDrawing>();

        public ObservableCollection<BlockAttributeEditItem> Attributes { get; } = new ObservableCollection<BlockAttributeEditItem>();

        public ObservableCollection<BlockAttributeDrawingResult> Results { get; } = new ObservableCollection<BlockAttributeDrawingResult>();

        public ObservableCollection<BatchFileEntry> BatchFiles { get; } = new ObservableCollection<BatchFileEntry>();

        public ObservableCollection<BatchResultRow> BatchResults { get; } = new ObservableCollection<BatchResultRow>();

        public ObservableCollection<BatchFileEntry> RedefineFiles { get; } = new ObservableCollection<BatchFileEntry>();

        public ObservableCollection<BlockRedefinitionPreviewRow> RedefinePreviewRows { get; } = new ObservableCollection<BlockRedefinitionPreviewRow>();

        public ObservableCollection<BlockRedefinitionResultRow> RedefineResults { get; } = new ObservableCollection<BlockRedefinitionResultRow>();

        /// <summary>
        /// DataContext is this control so the XAML bindings reach the collections; project drawings
        /// are loaded right after the visual tree exists.
        /// </summary>
        public UpdateBlockAttributesWindow(Document activeDocument)
        {
            _activeDocument = activeDocument;
            InitializeComponent();
            DataContext = this;
            LoadProjectDrawings();
        }

        /// <summary>
        /// Moves each tab's content into its own bordered page for a palette, copying this
        /// control's resources into every page so resource lookups from the moved content still
        /// resolve.
        /// </summary>
        public IReadOnlyList<FrameworkElement> CreatePalettePages()
        {
            if (_palettePages != null)
            {
                return _palettePages;
            }

            var pages = new List<FrameworkElement>();
            foreach (var tab in ToolTabs.Items.OfType<TabItem>().ToList())
            {
                var content = tab.Content as UIElement;
                if (content == null)
                {
                    continue;
                }

                // Detaching the content from its tab comes first, because a WPF element can have
                // only one parent and would be rejected as the Border's child otherwise.
                tab.Content = null;
                var page = new Border
                {
                    Background = new SolidColorBrush(Color.FromRgb(244, 247, 250)),
                    Padding = new Thickness(10),
                    Child = content,
                    DataContext = this,
                    SnapsToDevicePixels = true
                };

                foreach (var key in Resources.Keys.Cast<object>().ToList())
                {
                    page.Resources.Add(key, Resources[key]);
                }

                pages.Add(page);
            }

            // Exactly three tab pages are expected; any other count throws, and nothing is cached
            // in that case.
            if (pages.Count != 3)
            {
                throw new InvalidOperationException(string.Format("Expected three Update Blocks pages, but found {0}.", pages.Count));
            }

            _palettePages = pages;
            // Dialogs are owned from the first page from now on, since the tabs of this control
            // are now empty.
            _dialogOwnerElement = pages[0];
            return pages;
        }

        /// <summary>
        /// Compares documents by their Name as full paths; if that throws, for example with a null
        /// document, it falls back to reference equality.
        /// </summary>
        public bool IsForDocument(Document activeDocument)
        {
            try
            {
                return PathsEqual(_activeDocument.Name, activeDocument.Name);
            }
            catch
            {
                return ReferenceEquals(_activeDocument, activeDocument);
            }
        }

        /// <summary>
        /// Switching to another document resets the picked source block, attributes and results and
        /// reloads the project drawings; the same document returns early and keeps the current
        /// state.
        /// </summary>
        public void ActivateForDocument(Document activeDocument)
        {
            if (IsForDocument(activeDocument))
            {
                return;
            }

            _activeDocument = activeDocument;
            _source = null;
            Attributes.Clear();
            Results.Clear();
            AttributeHelpText.Text = "Pick a source block above to load its attributes here.";
            LoadProjectDrawings();
        }

        void ReloadProject_Click(object sender, RoutedEventArgs e)
        {
            LoadProjectDrawings();
        }

        /// <summary>
        /// Accepts DWG files and also list files, whose lines are expanded into DWG paths by
        /// AddExternalDrawings.
        /// </summary>
        void AddDrawings_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "Add DWG drawings or drawing list",
                Filter = "DWG drawings or lists (*.dwg;*.txt;*.csv;*.lst)|*.dwg;*.txt;*.csv;*.lst|AutoCAD drawings (*.dwg)|*.dwg|Drawing lists (*.txt;*.csv;*.lst)|*.txt;*.csv;*.lst",
                Multiselect = true
            };

            if (dialog.ShowDialog(DialogOwner) == true)
            {
                AddExternalDrawings(dialog.FileNames);
            }
        }

        /// <summary>
        /// Adds every DWG under the chosen folder, including subfolders; any exception from the
        /// search, such as an unreadable subfolder, aborts the whole folder with a warning.
        /// </summary>
        void AddFolder_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFolderDialog { Title = "Add all DWG drawings from folder" };
            if (dialog.ShowDialog(DialogOwner) != true)
            {
                return;
            }

            string[] files;
            try
            {
                files = Directory.GetFiles(dialog.FolderName, "*.dwg", SearchOption.AllDirectories);
            }
            catch (Exception ex)
            {
                ShowMessage(ex.Message, "Update Block Attributes", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            AddExternalDrawings(files);
        }

        /// <summary>
        /// Refills both drawing lists from the project loader, ticks and selects the active drawing
        /// when present, and reapplies the target filter, with _isLoading set throughout so the
        /// change handlers stay quiet.
        /// </summary>
        void LoadProjectDrawings()
        {
            _isLoading = true;
            try
            {
                SourceDrawings.Clear();
                Drawings.Clear();
                foreach (var drawing in PlainAutoCadDrawingLoader.LoadProjectDrawings())
                {
                    AddDrawingToLists(drawing);
                }

                SourceDrawingCombo.ItemsSource = SourceDrawings;
                MarkActiveDrawing();
                // The source combo prefers the drawing open in the active document and otherwise
                // falls back to the first drawing, or null when the list is empty.
                SourceDrawingCombo.SelectedItem = SourceDrawings.FirstOrDefault(d => IsActiveDrawing(d)) ?? SourceDrawings.FirstOrDefault();
                RefreshTargetFilter();
                RefreshTargetCount();
                Results.Clear();

                // With no project drawings the pick button is disabled; the finally block still
                // clears _isLoading on this early return.
                if (Drawings.Count == 0)
                {
                    SourceDetailsText.Text = "No project drawings were found. Add one or more DWGs from a custom location.";
                    PickBlockButton.IsEnabled = false;
                    return;
                }

                PickBlockButton.IsEnabled = true;
                UpdateSourceDetails();
            }
            finally
            {
                _isLoading = false;
            }
        }

        /// <summary>
        /// Expands list files into paths, then adds each readable DWG not already listed, counting
        /// skips by reason, selects new targets and reports a summary.
        /// </summary>
        void AddExternalDrawings(IEnumerable<string> paths)
        {
            var inputs = ExpandDrawingInputs(paths).ToList();
            int added = 0;
            int duplicate = 0;
            int missing = 0;
            int nonDwg = 0;
            PlainAutoCadDrawing firstSource = null;
            PlainAutoCadDrawing lastTarget = null;

            foreach (var path in inputs)
            {
                if (string.IsNullOrWhiteSpace(path))
                {
                    continue;
                }

                // The extension test comes before the existence test, so a missing list or text
                // entry counts as not a DWG rather than missing.
                if (!string.Equals(Path.GetExtension(path), ".dwg", StringComparison.OrdinalIgnoreCase))
                {
                    nonDwg++;
                    continue;
                }

                if (!File.Exists(path))
                {
                    missing++;
                    continue;
                }

                if (ContainsDrawing(path))
                {
                    duplicate++;
                    continue;
                }

                // A path the loader cannot turn into a drawing is also counted as not a DWG.
                var drawing = PlainAutoCadDrawingLoader.LoadExternalDrawings(new[] { path }).FirstOrDefault();
                if (drawing == null)
                {
                    nonDwg++;
                    continue;
                }

                var entries = AddDrawingToLists(drawing, true);
                if (firstSource == null)
                {
                    firstSource = entries.Source;
                }
                lastTarget = entries.Target;
                added++;
            }

            // Clears a non-empty search only when something was added, so the new drawings are not
            // hidden by the current filter.
            if (added > 0 && !string.IsNullOrWhiteSpace(TargetSearchBox.Text))
            {
                TargetSearchBox.Text = string.Empty;
                RefreshTargetFilter();
            }

            // With no source chosen the first drawing is selected; with a drawing chosen but no
            // block picked yet, the first newly added drawing becomes the source.
            if (SourceDrawingCombo.SelectedItem == null)
            {
                SourceDrawingCombo.SelectedItem = SourceDrawings.FirstOrDefault();
            }
            else if (_source == null && firstSource != null)
            {
                SourceDrawingCombo.SelectedItem = firstSource;
            }

            // The last added target is selected and scrolled into view so the user can see where
            // the additions landed.
            if (lastTarget != null)
            {
                TargetDrawingsList.SelectedItem = lastTarget;
                TargetDrawingsList.ScrollIntoView(lastTarget);
            }

            PickBlockButton.IsEnabled = SourceDrawings.Count > 0;
            RefreshTargetFilter();
            RefreshTargetCount();
            UpdateSourceDetails();
            RunStatusText.Text = BuildAddSummary(added, duplicate, missing, nonDwg);

            // When nothing was added the summary is also shown as a message, with an information
            // icon if duplicates explain it and a warning otherwise.
            if (added == 0)
            {
                ShowMessage(RunStatusText.Text, "Add DWG Drawings", MessageBoxButton.OK, duplicate > 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);
            }
        }

        (PlainAutoCadDrawing Source, PlainAutoCadDrawing Target) AddDrawingToLists(PlainAutoCadDrawing drawing, bool selected = false)
        {
            // Two clones are made so the lists never share an object; only the target's tick is
            // set from the parameter, while the source keeps the loader's value.
            var source = CloneDrawing(drawing);
            var target = CloneDrawing(drawing);
            target.IsSelected = selected;
            SourceDrawings.Add(source);
            Drawings.Add(target);
            return (source, target);
        }

        /// <summary>
        /// A path counts as present if either list holds it, comparing full paths without regard to
        /// case.
        /// </summary>
        bool ContainsDrawing(string path)
        {
            return SourceDrawings.Any(d => PathsEqual(d.Path, path)) || Drawings.Any(d => PathsEqual(d.Path, path));
        }

        /// <summary>
        /// Unticks every target and then ticks only the drawing matching the active document, so a
        /// reload starts from that drawing alone.
        /// </summary>
        void MarkActiveDrawing()
        {
            foreach (var drawing in Drawings)
            {
                drawing.IsSelected = false;
            }

            var active = Drawings.FirstOrDefault(IsActiveDrawing);
            if (active != null)
            {
                active.IsSelected = true;
            }
        }

        /// <summary>
        /// Any exception while comparing, such as a null document, means the drawing is not treated
        /// as active.
        /// </summary>
        bool IsActiveDrawing(PlainAutoCadDrawing drawing)
        {
            try
            {
                return PathsEqual(drawing.Path, _activeDocument.Name);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A new source drawing invalidates the picked block, its attributes and the last results,
        /// except while loading.
        /// </summary>
        void SourceDrawingCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isLoading)
            {
                return;
            }

            _source = null;
            Attributes.Clear();
            Results.Clear();
            AttributeHelpText.Text = "Pick a source block above to load its attributes here.";
            UpdateSourceDetails();
            RefreshTargetCount();
        }

        /// <summary>
        /// Shows the source drawing's detail, prefixed with the picked block name once a block has
        /// been picked.
        /// </summary>
        void UpdateSourceDetails()
        {
            var drawing = SourceDrawingCombo.SelectedItem as PlainAutoCadDrawing;
            if (drawing == null)
            {
                SourceDetailsText.Text = "Select a source drawing, then pick the title block or block reference to copy from.";
                return;
            }

            SourceDetailsText.Text = _source == null
                ? "Source: " + drawing.Detail
                : "Block: " + _source.DisplayBlockName + "   Source: " + drawing.Detail;
        }

        /// <summary>
        /// Hides the palette while the user picks a block in the drawing and shows it again in the
        /// finally block, whether the pick succeeded, failed or was cancelled.
        /// </summary>
        async void PickBlock_Click(object sender, RoutedEventArgs e)
        {
            var drawing = SourceDrawingCombo.SelectedItem as PlainAutoCadDrawing;
            if (drawing == null)
            {
                ShowMessage("Select a source drawing first.", "Update Block Attributes", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (!File.Exists(drawing.Path))
            {
                ShowMessage("The selected source drawing was not found.", "Update Block Attributes", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            UpdateBlockAttributesPaletteManager.Hide();
            try
            {
                var outcome = await BlockAttributeService.PickBlockAsync(drawing.Path);
                if (outcome.WasCancelled)
                {
                    return;
                }

                if (outcome.ErrorMessage != null)
                {
                    ShowMessage(outcome.ErrorMessage, "Update Block Attributes", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var source = outcome.Source;
                // A block with no attribute references is rejected and any earlier source stays in
                // place.
                if (source.Attributes.Count == 0)
                {
                    ShowMessage("The selected block has no editable attribute references.", "Update Block Attributes", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                _source = source;
                Attributes.Clear();
                foreach (var item in source.Attributes)
                {
                    Attributes.Add(item);
                }

                AttributeHelpText.Text = string.Format("{0:n0} attribute(s) loaded from {1}. Edit the New Value column and choose what to update.", source.Attributes.Count, source.DisplayBlockName);
                UpdateSourceDetails();
            }
            catch (Exception ex)
            {
                ShowMessage(ex.Message, "Update Block Attributes", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                UpdateBlockAttributesPaletteManager.Show();
                Focus();
            }
        }

        /// <summary>
        /// Constant attributes are left unticked, since they cannot take a new value.
        /// </summary>
        void SelectAllAttributes_Click(object sender, RoutedEventArgs e)
        {
            foreach (var item in Attributes.Where(a => !a.IsConstant))
            {
                item.IsSelected = true;
            }
        }

        void SelectNoAttributes_Click(object sender, RoutedEventArgs e)
        {
            foreach (var item in Attributes)
            {
                item.IsSelected = false;
            }
        }

        void TargetSearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isLoading)
            {
                return;
            }
            RefreshTargetFilter();
        }

        /// <summary>
        /// Filters the target list through its default collection view using the trimmed search
        /// text, then refreshes the counts.
        /// </summary>
        void RefreshTargetFilter()
        {
            var view = CollectionViewSource.GetDefaultView(Drawings);
            if (view == null)
            {
                return;
            }

            var search = TargetSearchBox.Text?.Trim() ?? string.Empty;
            view.Filter = item =>
            {
                var drawing = item as PlainAutoCadDrawing;
                return drawing != null && DrawingSearchMatcher.Matches(drawing, search);
            };
            view.Refresh();
            RefreshTargetCount();
        }

        /// <summary>
        /// Ticks only the drawings that pass the current filter; hidden drawings keep their state.
        /// </summary>
        void SelectAllTargets_Click(object sender, RoutedEventArgs e)
        {
            foreach (var drawing in VisibleDrawings())
            {
                drawing.IsSelected = true;
            }
            TargetDrawingsList.Items.Refresh();
            RefreshTargetCount();
        }

        void SelectNoTargets_Click(object sender, RoutedEventArgs e)
        {
            foreach (var drawing in VisibleDrawings())
            {
                drawing.IsSelected = false;
            }
            TargetDrawingsList.Items.Refresh();
            RefreshTargetCount();
        }

        void TargetCheckBox_Click(object sender, RoutedEventArgs e)
        {
            RefreshTargetCount();
        }

        /// <summary>
        /// Enumerating the default view returns only items that pass its filter; without a view all
        /// drawings are returned.
        /// </summary>
        List<PlainAutoCadDrawing> VisibleDrawings()
        {
            var view = CollectionViewSource.GetDefaultView(Drawings);
            var visible = view == null ? null : view.Cast<PlainAutoCadDrawing>().ToList();
            return visible ?? Drawings.ToList();
        }

        /// <summary>
        /// Selection is read from the full list, so ticked drawings hidden by the filter still
        /// count and are still updated.
        /// </summary>
        IReadOnlyList<PlainAutoCadDrawing> SelectedTargetDrawings()
        {
            return Drawings.Where(d => d.IsSelected).ToList();
        }

        /// <summary>
        /// Example: 3 ticked drawings with 10 shown gives "3 selected, 10 visible".
        /// </summary>
        void RefreshTargetCount()
        {
            var selected = SelectedTargetDrawings().Count;
            var visible = VisibleDrawings().Count;
            TargetCountText.Text = string.Format("{0:n0} selected, {1:n0} visible", selected, visible);
        }

        /// <summary>
        /// Runs the single-run update synchronously on the UI thread with the selected changes,
        /// targets and the three option checkboxes, then lists per-drawing results.
        /// </summary>
        void Run_Click(object sender, RoutedEventArgs e)
        {
            if (_source == null)
            {
                ShowMessage("Pick a source block first.", "Update Block Attributes", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Only ticked, non-constant attributes whose new value differs ordinally from the
            // current value become changes; for example NewValue "B" against CurrentValue "b"
            // counts as a change.
            var changes = Attributes
                .Where(a => a.IsSelected && !a.IsConstant && !string.Equals(a.NewValue, a.CurrentValue, StringComparison.Ordinal))
                .Select(a => new BlockAttributeChange(a.Tag, a.NewValue))
                .ToList();
            if (changes.Count == 0)
            {
                ShowMessage("Change at least one New Value before updating.", "Update Block Attributes", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var targets = SelectedTargetDrawings();
            if (targets.Count == 0)
            {
                ShowMessage("Select at least one target drawing.", "Update Block Attributes", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            Results.Clear();
            RunButton.IsEnabled = false;
            RunStatusText.Text = "Updating drawings...";
            try
            {
                var result = BlockAttributeService.Update(new BlockAttributeUpdateOptions(
                    _source,
                    targets,
                    changes,
                    IncludeSourceCheckBox.IsChecked == true,
                    UpdateAllBlocksCheckBox.IsChecked == true,
                    SaveDrawingsCheckBox.IsChecked == true));

                foreach (var drawingResult in result.DrawingResults)
                {
                    Results.Add(drawingResult);
                }

                RunStatusText.Text = string.Format("Updated {0:n0}, skipped {1:n0}, failed {2:n0}.", result.UpdatedDrawings, result.SkippedDrawings, result.FailedDrawings);
                ShowMessage(result.Summary, "Update Block Attributes", MessageBoxButton.OK, result.FailedDrawings > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                RunStatusText.Text = "Update failed.";
                ShowMessage(ex.Message, "Update Block Attributes", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                // The finally block re-enables the run button whether the update succeeded or
                // threw.
                RunButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Raises PropertyChanged for the named property when any handler is attached.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Compares two paths as full paths without regard to case; a side that GetFullPath cannot
        /// resolve is compared as its raw text.
        /// </summary>
        static bool PathsEqual(string left, string right)
        {
            try
            {
                left = Path.GetFullPath(left);
            }
            catch
            {
            }

            try
            {
                right = Path.GetFullPath(right);
            }
            catch
            {
            }

            return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Copies the five listed properties into a new drawing object; nothing else is carried
        /// over.
        /// </summary>
        static PlainAutoCadDrawing CloneDrawing(PlainAutoCadDrawing drawing)
        {
            return new PlainAutoCadDrawing
            {
                Id = drawing.Id,
                Name = drawing.Name,
                Path = drawing.Path,
                Category = drawing.Category,
                IsSelected = drawing.IsSelected
            };
        }

        /// <summary>
        /// Passes plain paths through and replaces each readable .txt, .csv or .lst file with the
        /// entries on its lines, resolving relative entries against the list file's folder.
        /// </summary>
        static IEnumerable<string> ExpandDrawingInputs(IEnumerable<string> paths)
        {
            foreach (var raw in paths)
            {
                var path = CleanPath(raw);
                if (string.IsNullOrWhiteSpace(path))
                {
                    continue;
                }

                if (!IsListFile(Path.GetExtension(path)))
                {
                    yield return path;
                    continue;
                }

                List<string> lines = null;
                try
                {
                    lines = File.ReadLines(path).ToList();
                }
                catch
                {
                }

                // An unreadable list file is yielded as itself, and AddExternalDrawings then
                // counts it as not a DWG because of its extension.
                if (lines == null)
                {
                    yield return path;
                    continue;
                }

                var baseFolder = Path.GetDirectoryName(path) ?? string.Empty;
                foreach (var line in lines)
                {
                    foreach (var part in SplitListLine(line))
                    {
                        var entry = CleanPath(part);
                        if (string.IsNullOrWhiteSpace(entry))
                        {
                            continue;
                        }

                        // A relative entry such as Sheets\A.dwg in C:\Lists\set.txt becomes
                        // C:\Lists\Sheets\A.dwg.
                        if (!Path.IsPathRooted(entry) && !string.IsNullOrWhiteSpace(baseFolder))
                        {
                            entry = Path.Combine(baseFolder, entry);
                        }

                        yield return entry;
                    }
                }
            }
        }

        /// <summary>
        /// Splits one list line into entries; blank lines and lines starting with # give none, and
        /// semicolons, commas and tabs all separate entries, so "A.dwg; B.dwg" yields two.
        /// </summary>
        static IEnumerable<string> SplitListLine(string line)
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                yield break;
            }

            var trimmed = line.Trim();
            if (trimmed.StartsWith("#", StringComparison.Ordinal))
            {
                yield break;
            }

            foreach (var part in trimmed.Split(new[] { ';', ',', '\t' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()))
            {
                yield return part;
            }
        }

        /// <summary>
        /// Lighter cleaning than CleanImportedText: only surrounding whitespace and double quotes
        /// are removed.
        /// </summary>
        static string CleanPath(string value)
        {
            return (value ?? string.Empty).Trim().Trim('"');
        }

        /// <summary>
        /// Extensions are compared without regard to case, so .TXT and .Csv also count as list
        /// files.
        /// </summary>
        static bool IsListFile(string extension)
        {
            return extension.Equals(".txt", StringComparison.OrdinalIgnoreCase)
                || extension.Equals(".csv", StringComparison.OrdinalIgnoreCase)
                || extension.Equals(".lst", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds the add summary with singular wording for counts of one, for example 0 added, 2
        /// duplicates and 1 missing gives "Added 0 external drawings. 2 already existed. 1 file was
        /// missing."
        /// </summary>
        static string BuildAddSummary(int added, int duplicate, int missing, int nonDwg)
        {
            var parts = new List<string> { added == 1 ? "Added 1 external drawing" : string.Format("Added {0:n0} external drawings", added) };
            if (duplicate > 0)
            {
                parts.Add(duplicate == 1 ? "1 already existed" : string.Format("{0:n0} already existed", duplicate));
            }
            if (missing > 0)
            {
                parts.Add(missing == 1 ? "1 file was missing" : string.Format("{0:n0} files were missing", missing));
            }
            if (nonDwg > 0)
            {
                parts.Add(nonDwg == 1 ? "1 item was not a DWG" : string.Format("{0:n0} items were not DWGs", nonDwg));
            }
            return string.Join(". ", parts) + ".";
        }
    }
}
