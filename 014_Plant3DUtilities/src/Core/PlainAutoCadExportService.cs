/*
 * Batch-exports Plant 3D drawings to plain AutoCAD DWG files by driving AutoCAD's own export
 * command, one drawing at a time. Preflight works out each drawing's target path and marks it
 * ready, to be skipped or blocked, without touching AutoCAD. ExportAsync runs preflight again,
 * then for each ready item ExportOneAsync opens or reuses the drawing, saves it if dirty and runs
 * the export into a temp file. It waits for that file to settle, binds any xrefs into a second
 * temp copy, and then moves the result into place through a staged file. A command left waiting
 * for input stops the whole batch, and the original active drawing is restored at the end.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Plant3DToolkit.Batch;
using System.IO;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Plant3DUtilities.Core;

public static class PlainAutoCadExportService
{
    // AutoCAD's scriptable command name.
    private const string ExportCommand = "-EXPORTTOAUTOCAD";
    /// <summary>
    /// Upper bound on how long the exported temp file is polled before the item is reported as not
    /// created.
    /// </summary>
    private static readonly TimeSpan OutputVerificationTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Returns a status per drawing, in input order, so later steps can index results by position.
    /// An empty selection gives an empty list with no error. A blank or unresolvable export folder
    /// gives an empty list plus a fatal message instead.
    /// </summary>
    public static PlainAutoCadExportPreflightResult Preflight(PlainAutoCadExportOptions options)
    {
        if (options.Drawings.Count == 0)
            return new PlainAutoCadExportPreflightResult([], null);
        if (string.IsNullOrWhiteSpace(options.ExportFolder))
            return new PlainAutoCadExportPreflightResult([], "Select an export folder.");

        string exportFolder;
        try
        {
            exportFolder = Path.GetFullPath(options.ExportFolder);
        }
        catch (Exception exception)
        {
            return new PlainAutoCadExportPreflightResult([], "The export folder is invalid: " + exception.Message);
        }

        // Target paths are computed once for all drawings so that collisions can be detected
        // across the whole selection before any single item is judged.
        var planned = options.Drawings
            .Select(drawing => new
            {
                Drawing = drawing,
                TargetPath = BuildTargetPath(exportFolder, drawing, options.FileNameSuffix, options.KeepSubfolders)
            })
            .ToList();

        // Every member of a colliding group is blocked, not just the later ones. For example,
        // "A\Pump.dwg" and "B\Pump.dwg" with subfolders off both resolve to "<folder>\Pump.dwg",
        // so both items are blocked.
        var duplicateTargets = new HashSet<string>(
            planned.GroupBy(item => NormalizePath(item.TargetPath), StringComparer.OrdinalIgnoreCase)
                .Where(group => group.Count() > 1).Select(group => group.Key),
            StringComparer.OrdinalIgnoreCase);
        // Used to stop an export from landing on top of any selected source drawing, including a
        // different drawing from the one being exported.
        var sourcePaths = new HashSet<string>(
            options.Drawings.Select(drawing => NormalizePath(drawing.Path)),
            StringComparer.OrdinalIgnoreCase);

        var items = new List<PlainAutoCadExportPreflightItem>(planned.Count);
        foreach (var item in planned)
        {
            // NormalizePath returns "" for a null path, so a drawing without a path falls into the
            // not-found branch.
            var source = NormalizePath(item.Drawing.Path);
            var target = NormalizePath(item.TargetPath);
            // Checks run in a fixed order, and the first match wins: missing source, shared
            // target, target equal to a source, existing file with Skip policy, and finally ready.
            if (string.IsNullOrWhiteSpace(source) || !File.Exists(source))
            {
                items.Add(new PlainAutoCadExportPreflightItem(item.Drawing, item.TargetPath,
                    PlainAutoCadExportItemStatus.Blocked, "Source DWG was not found."));
            }
            else if (duplicateTargets.Contains(target))
            {
                items.Add(new PlainAutoCadExportPreflightItem(item.Drawing, item.TargetPath,
                    PlainAutoCadExportItemStatus.Blocked,
                    options.KeepSubfolders
                        ? "Another selected drawing resolves to the same output filename."
                        : "Another selected drawing has the same name. Turn on 'Keep project sub-folders' or deselect one."));
            }
            else if (sourcePaths.Contains(target))
            {
                items.Add(new PlainAutoCadExportPreflightItem(item.Drawing, item.TargetPath,
                    PlainAutoCadExportItemStatus.Blocked,
                    "The output path matches a selected source drawing. Choose another folder or add a suffix."));
            }
            else if (File.Exists(item.TargetPath) && options.ExistingFilePolicy == ExistingExportPolicy.Skip)
            {
                items.Add(new PlainAutoCadExportPreflightItem(item.Drawing, item.TargetPath,
                    PlainAutoCadExportItemStatus.WillSkip, "Existing export will be skipped."));
            }
            else
            {
                // With any policy other than Skip, an existing target is still Ready; only the
                // message changes, and the replacement happens later through a staged file.
                var overwrite = File.Exists(item.TargetPath);
                items.Add(new PlainAutoCadExportPreflightItem(item.Drawing, item.TargetPath,
                    PlainAutoCadExportItemStatus.Ready,
                    overwrite ? "Ready; existing export will be replaced safely." : "Ready to export."));
            }
        }

        return new PlainAutoCadExportPreflightResult(items, null);
    }

    /// <summary>
    /// Processes items strictly in preflight order and returns one result per item, even when the
    /// batch stops early. Cancellation is only checked between drawings; a drawing already in
    /// progress runs to completion.
    /// </summary>
    public static async Task<PlainAutoCadExportResult> ExportAsync(
        PlainAutoCadExportOptions options,
        IProgress<PlainAutoCadExportProgress>? progress,
        CancellationToken cancellationToken)
    {
        // Preflight is repeated here so that file existence is re-checked at the moment the run
        // starts rather than relying on an earlier dialog result.
        var preflight = Preflight(options);
        if (!string.IsNullOrWhiteSpace(preflight.FatalError))
            throw new InvalidOperationException(preflight.FatalError);

        // Uses the folder as given; creation and the write probe happen before any drawing is
        // opened, so an unwritable folder fails the call with nothing started.
        Directory.CreateDirectory(options.ExportFolder);
        VerifyExportFolderWritable(options.ExportFolder);
        var results = new List<PlainAutoCadExportItemResult>(preflight.Items.Count);
        // Remembered so the finally block can make it active again after the loop has switched
        // drawings.
        var originalDocument = Application.DocumentManager.MdiActiveDocument;
        var batchStarted = DateTime.UtcNow;
        var wasCancelled = false;
        // Disposed in the finally block on every exit path, including exceptions thrown by the
        // loop.
        var batchScope = ToolkitBatchScope.Begin();

        try
        {
            for (var index = 0; index < preflight.Items.Count; index++)
            {
                var item = preflight.Items[index];
                var current = index + 1;
                if (cancellationToken.IsCancellationRequested)
                {
                    wasCancelled = true;
                    // Starts at the current index, so the item that was about to run is reported
                    // as Cancelled too.
                    AppendCancelledRemainder(preflight.Items, index, results,
                        "Not started because the export was stopped.");
                    break;
                }

                if (item.Status == PlainAutoCadExportItemStatus.WillSkip)
                {
                    var skip = new PlainAutoCadExportItemResult(item.Drawing, item.TargetPath,
                        PlainAutoCadExportItemStatus.Skipped, "Skipped because the export already exists.", TimeSpan.Zero);
                    results.Add(skip);
                    progress?.Report(new PlainAutoCadExportProgress(current, preflight.Items.Count,
                        item.Drawing, "Skipped", DateTime.UtcNow - batchStarted, skip));
                    continue;
                }
                if (item.Status == PlainAutoCadExportItemStatus.Blocked)
                {
                    // Blocked preflight items are reported as Failed with the preflight message
                    // and zero duration; AutoCAD is never involved.
                    var blocked = new PlainAutoCadExportItemResult(item.Drawing, item.TargetPath,
                        PlainAutoCadExportItemStatus.Failed, item.Message, TimeSpan.Zero);
                    results.Add(blocked);
                    progress?.Report(new PlainAutoCadExportProgress(current, preflight.Items.Count,
                        item.Drawing, "Preflight failed", DateTime.UtcNow - batchStarted, blocked));
                    continue;
                }

                // A previous drawing can leave AutoCAD parked on a command line.
                // Starting another export then targets whatever prompt is active
                // instead of this drawing, so stop before making things worse.
                if (IsAnyCommandInProgress(out var busyCommand))
                {
                    wasCancelled = true;
                    // Checked across every open document, not only the target one, because a
                    // prompt waiting in any drawing can capture the scripted command input.
                    AppendCancelledRemainder(preflight.Items, index, results,
                        "Not started because AutoCAD is busy with a command in '" + busyCommand +
                        "'. Finish or cancel it (Esc), then use Retry.");
                    break;
                }

                progress?.Report(new(current, preflight.Items.Count, item.Drawing,
                    "Opening drawing", DateTime.UtcNow - batchStarted, null));
                var outcome = await ExportOneAsync(item, options, current, preflight.Items.Count,
                    batchStarted, progress, originalDocument);
                results.Add(outcome.Result);
                progress?.Report(new PlainAutoCadExportProgress(current, preflight.Items.Count,
                    item.Drawing, StatusLabel(outcome.Result.Status), DateTime.UtcNow - batchStarted, outcome.Result));

                if (outcome.StopBatch)
                {
                    wasCancelled = true;
                    // Starts at index + 1 because the current item already has its own Failed
                    // result.
                    AppendCancelledRemainder(preflight.Items, index + 1, results,
                        "Not started because the previous drawing left AutoCAD waiting for input.");
                    break;
                }
            }
        }
        finally
        {
            batchScope.Dispose();
            // Only reactivated if that document object is still in the collection; a null
            // original, meaning no drawing was active, is left alone.
            if (originalDocument is not null && IsDocumentOpen(originalDocument))
            {
                try
                {
                    Application.DocumentManager.MdiActiveDocument = originalDocument;
                }
                catch
                {
                    // The original drawing was closed by the user. Leave the
                    // active drawing selected by AutoCAD.
                }
            }
        }

        return new PlainAutoCadExportResult(results, wasCancelled);
    }

    /// <summary>
    /// StopBatch is true only when the drawing was left with a command waiting for input, which
    /// makes the caller abandon the remaining items.
    /// </summary>
    private sealed record ItemOutcome(PlainAutoCadExportItemResult Result, bool StopBatch);

    /// <summary>
    /// Public so callers can show or compare the same path the exporter will write. The display
    /// name wins over the source file name, and a trailing ".dwg" on it is removed so that the
    /// extension is never doubled.
    /// </summary>
    public static string BuildTargetPath(
        string exportFolder,
        PlainAutoCadDrawing drawing,
        string fileNameSuffix,
        bool keepSubfolders)
    {
        var fileName = string.IsNullOrWhiteSpace(drawing.DisplayName)
            ? Path.GetFileNameWithoutExtension(drawing.Path)
            : drawing.DisplayName;
        if (string.Equals(Path.GetExtension(fileName), ".dwg", StringComparison.OrdinalIgnoreCase))
            fileName = Path.GetFileNameWithoutExtension(fileName);

        // For example, the name "Pump" with the suffix " rev2.dwg" becomes "Pump rev2.dwg". The
        // suffix is trimmed at the end and its extension dropped before sanitizing.
        var outputName = SanitizeFileName(fileName + SanitizeSuffix(fileNameSuffix)) + ".dwg";
        var targetFolder = exportFolder;
        // Each relative-folder segment is sanitized on its own; SplitFolder has already dropped
        // "." and ".." segments, so these cannot move the target above the export folder.
        if (keepSubfolders)
        {
            foreach (var segment in SplitFolder(drawing.RelativeFolder))
                targetFolder = Path.Combine(targetFolder, SanitizeFileName(segment));
        }
        return Path.Combine(targetFolder, outputName);
    }

    /// <summary>
    /// Uses three distinct files: a command target and a bound copy in the system temp folder, and
    /// a staged file in the target folder. The final step is then a replace or move within one
    /// folder. stage names the current step so that any failure message says where it happened.
    /// </summary>
    private static async Task<ItemOutcome> ExportOneAsync(
        PlainAutoCadExportPreflightItem item,
        PlainAutoCadExportOptions options,
        int current,
        int total,
        DateTime batchStarted,
        IProgress<PlainAutoCadExportProgress>? progress,
        Document? fallbackDocument)
    {
        var started = DateTime.UtcNow;
        var tempPath = BuildCommandTargetPath();
        var boundPath = BuildCommandTargetPath();
        var stagedPath = BuildTemporaryTargetPath(item.TargetPath);
        Document? document = null;
        var openedByExporter = false;
        var leftBusy = false;
        // Every exception message is prefixed with this value, so it is updated before each step
        // that can throw.
        var stage = "Preparing output folder";

        PlainAutoCadExportItemResult Result(PlainAutoCadExportItemStatus status, string message) =>
            new(item.Drawing, item.TargetPath, status, message, DateTime.UtcNow - started);

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(item.TargetPath)!);
            // A drawing that is already open is reused and later left open; only documents opened
            // here are closed afterwards.
            document = FindOpenDocument(item.Drawing.Path);
            if (document is null)
            {
                stage = "Opening drawing";
                // The second argument opens the drawing for editing, which the QSAVE step below
                // needs.
                document = Application.DocumentManager.Open(item.Drawing.Path, false);
                openedByExporter = true;
            }
            if (document is null)
                return new ItemOutcome(Result(PlainAutoCadExportItemStatus.Failed, "AutoCAD could not open the drawing."), false);

            stage = "Activating drawing";
            Application.DocumentManager.MdiActiveDocument = document;
            string? commandError = null;
            stage = "Entering AutoCAD command context";
            var exportDocument = document;
            // Set before entering command context and restored in the finally block, so the global
            // BINDTYPE value is put back even when the command fails.
            var previousBindType = ApplyBindType(options.BindType);
            try
            {
                // Editor.CommandAsync has to run inside AutoCAD's command context. Exceptions
                // inside the callback are caught and kept in commandError instead of escaping, so
                // the busy check below always runs.
                await Application.DocumentManager.ExecuteInCommandContextAsync(async _ =>
                {
                    try
                    {
                        // The command is sent to whichever drawing is active, so exporting while
                        // another drawing is active would export the wrong file.
                        if (Application.DocumentManager.MdiActiveDocument != exportDocument)
                            throw new InvalidOperationException("The drawing could not be made the active drawing.");

                        // AutoCAD's Export to AutoCAD asks to save when the drawing
                        // is dirty. That prompt is easy to miss in batch automation,
                        // so save explicitly before the export prompts begin.
                        if (Convert.ToInt32(Application.GetSystemVariable("DBMOD")) != 0)
                        {
                            stage = "QSAVE";
                            if (exportDocument.IsReadOnly)
                                throw new InvalidOperationException("The drawing is read-only and has unsaved changes. Save it before exporting.");
                            progress?.Report(new PlainAutoCadExportProgress(current, total, item.Drawing,
                                "Saving drawing", DateTime.UtcNow - batchStarted, null));
                            await exportDocument.Editor.CommandAsync("_.QSAVE");
                            // If QSAVE is still prompting, for example for a file name, the export
                            // is not sent; the outer busy check then reports the waiting command
                            // and stops the batch.
                            if (!string.IsNullOrEmpty(SafeCommandInProgress(exportDocument)))
                                return;
                            // DBMOD must read zero after the save; otherwise the export would meet
                            // the save prompt the earlier comment describes.
                            if (Application.DocumentManager.MdiActiveDocument != exportDocument ||
                                Convert.ToInt32(Application.GetSystemVariable("DBMOD")) != 0)
                            {
                                throw new InvalidOperationException("The drawing could not be confirmed saved. Export was not started.");
                            }
                        }

                        stage = ExportCommand;
                        progress?.Report(new PlainAutoCadExportProgress(current, total, item.Drawing,
                            "Exporting with AutoCAD", DateTime.UtcNow - batchStarted, null));
                        // The command writes into tempPath, never into the target, so a partial or
                        // failed export never touches the user's folder.
                        await exportDocument.Editor.CommandAsync(BuildCommandArguments(tempPath, options));
                    }
                    catch (Exception exception)
                    {
                        commandError = exception.Message;
                    }
                }, null);
            }
            catch (Exception exception)
            {
                commandError = exception.Message;
            }
            finally
            {
                RestoreBindType(previousBindType);
            }

            // Checked before commandError, so a drawing stuck at a prompt always stops the batch
            // even if an exception was also recorded.
            var busyCommand = SafeCommandInProgress(document);
            if (!string.IsNullOrEmpty(busyCommand))
            {
                // Also keeps the finally block from closing the document, so the user can cancel
                // the waiting command in it.
                leftBusy = true;
                return new ItemOutcome(Result(PlainAutoCadExportItemStatus.Failed,
                    "AutoCAD is still waiting for input in " + busyCommand +
                    ". The batch was stopped so the remaining drawings are not affected. " +
                    "Cancel the command in AutoCAD (Esc) and use Retry failed."), true);
            }
            if (commandError is not null)
                return new ItemOutcome(Result(PlainAutoCadExportItemStatus.Failed, stage + ": " + commandError), false);

            stage = "Verifying output";
            progress?.Report(new(current, total, item.Drawing,
                "Verifying output", DateTime.UtcNow - batchStarted, null));
            // The command can return before the file is fully written, so the temp file must
            // exist, stop growing and be readable before it is used.
            if (!await WaitForStableOutputAsync(tempPath, OutputVerificationTimeout))
            {
                return new ItemOutcome(Result(PlainAutoCadExportItemStatus.Failed,
                    "-EXPORTTOAUTOCAD finished, but the exported file was not created. " +
                    "Check the AutoCAD command line for the prompt sequence."), false);
            }

            stage = "Binding xrefs in export copy";
            progress?.Report(new(current, total, item.Drawing,
                "Binding xrefs in export copy", DateTime.UtcNow - batchStarted, null));
            // Returns tempPath unchanged when no xrefs remain, otherwise boundPath.
            var outputSource = BindExportedXrefs(tempPath, boundPath, item.Drawing.Path, options);
            stage = "Finalizing output";
            progress?.Report(new(current, total, item.Drawing,
                "Finalizing output", DateTime.UtcNow - batchStarted, null));
            // The copy is placed next to the target first, so the final Replace or Move stays
            // inside one folder.
            File.Copy(outputSource, stagedPath);
            // Re-checked after the export because the file may have appeared since preflight; the
            // staged copy is removed by the finally block.
            if (File.Exists(item.TargetPath) && options.ExistingFilePolicy == ExistingExportPolicy.Skip)
            {
                return new ItemOutcome(Result(PlainAutoCadExportItemStatus.Skipped,
                    "Skipped because the export was created by another process during this run."), false);
            }
            // File.Replace is used without a backup file and ignores metadata errors; when there
            // is no existing target, a plain move is enough.
            if (File.Exists(item.TargetPath))
                File.Replace(stagedPath, item.TargetPath, null, true);
            else
                File.Move(stagedPath, item.TargetPath);

            return new ItemOutcome(Result(PlainAutoCadExportItemStatus.Exported, "Exported and verified."), false);
        }
        catch (Exception exception)
        {
            return new ItemOutcome(Result(PlainAutoCadExportItemStatus.Failed, stage + ": " + exception.Message), false);
        }
        finally
        {
            // All three temp files are removed on every path, including success, where the staged
            // file has already been moved and is therefore no longer there.
            TryDelete(tempPath);
            TryDelete(boundPath);
            TryDelete(stagedPath);
            if (openedByExporter && document is not null && !leftBusy)
                TryCloseExportedDocument(document, fallbackDocument);
        }
    }

    // The export is a file-level snapshot, so the result is opened, bound in
    // the copy, and only then saved. The open drawing itself, its current
    // external references and its saved state are never changed.
    private static string BindExportedXrefs(string exportedPath, string boundPath, string sourcePath, PlainAutoCadExportOptions options)
    {
        // Opened as a side database with no document attached, so the drawing shown in AutoCAD is
        // never touched. The file is read with shared access and no password.
        using var database = new Database(false, true);
        database.ReadDwgFile(exportedPath, FileOpenMode.OpenForReadAndAllShare, true, "");
        if (GetXrefIds(database).Count == 0)
            return exportedPath; // No xrefs survived the export; nothing to bind.

        // Relative xref paths are anchored at the source drawing's folder
        // before resolving.
        var sourceFolder = Path.GetDirectoryName(sourcePath) ?? "";
        using (var transaction = database.TransactionManager.StartTransaction())
        {
            // Relative xref paths are only rewritten when the rebased file exists. Other paths
            // stay as they are and will then show up as unresolved in the status check below.
            foreach (var id in GetXrefIds(database))
            {
                var record = (BlockTableRecord)transaction.GetObject(id, OpenMode.ForRead);
                var pathName = record.PathName;
                if (string.IsNullOrWhiteSpace(pathName) || Path.IsPathRooted(pathName))
                    continue;

                var candidate = Path.GetFullPath(Path.Combine(sourceFolder, pathName));
                if (!File.Exists(candidate))
                    continue;

                record.UpgradeOpen();
                record.PathName = candidate;
            }
            transaction.Commit();
        }

        // Resolves every xref again, not only newly added ones, so the rewritten paths take
        // effect.
        database.ResolveXrefs(true, false);

        var xrefIds = GetXrefIds(database);
        using (var transaction = database.TransactionManager.StartTransaction())
        {
            var blockedXrefs = new List<string>();
            foreach (var id in xrefIds)
            {
                var record = (BlockTableRecord)transaction.GetObject(id, OpenMode.ForRead);
                // Any status other than Resolved fails the whole item, and the message lists each
                // xref's name and status, for example "Pipe (FileNotFound)".
                if (record.XrefStatus != XrefStatus.Resolved)
                    blockedXrefs.Add(record.Name + " (" + record.XrefStatus + ")");
            }
            if (blockedXrefs.Count > 0)
                throw new IOException("Xrefs could not be bound in the export copy: " + string.Join(", ", blockedXrefs));
        }

        // Insert-style binding when requested, otherwise Bind-style.
        database.BindXrefs(xrefIds, options.BindType == XrefBindType.Insert);

        // Confirms the bind removed every external reference before the copy is saved as the final
        // output.
        if (GetXrefIds(database).Count > 0)
            throw new IOException("Xrefs remain after binding the export copy.");

        // Saved in the chosen DWG version, so the bound output does not keep whatever version the
        // export command produced.
        database.SaveAs(boundPath, FormatDwgVersion(options.Format));
        return boundPath;
    }

    /// <summary>
    /// Opens its own transaction on each call, so callers always see the current state. Overlay
    /// references are counted together with attached ones.
    /// </summary>
    private static ObjectIdCollection GetXrefIds(Database database)
    {
        var ids = new ObjectIdCollection();
        using var transaction = database.TransactionManager.StartTransaction();
        foreach (ObjectId id in (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead))
        {
            var record = (BlockTableRecord)transaction.GetObject(id, OpenMode.ForRead);
            if (record.IsFromExternalReference || record.IsFromOverlayReference)
                ids.Add(id);
        }
        return ids;
    }

    /// <summary>
    /// Its default arm covers every format not listed, matching the default keyword in
    /// FormatKeyword; the two switches must be kept in step when formats are added.
    /// </summary>
    private static DwgVersion FormatDwgVersion(AutoCadDwgFormat format) => format switch
    {
        AutoCadDwgFormat.Dwg2007 => DwgVersion.AC1021,
        AutoCadDwgFormat.Dwg2010 => DwgVersion.AC1024,
        AutoCadDwgFormat.Dwg2013 => DwgVersion.AC1027,
        _ => DwgVersion.AC1032,
    };

    // BINDTYPE is process-global, hence the save/restore below.
    private static object? ApplyBindType(XrefBindType bindType)
    {
        try
        {
            var previous = Application.GetSystemVariable("BINDTYPE");
            Application.SetSystemVariable("BINDTYPE", (short)(bindType == XrefBindType.Insert ? 1 : 0));
            return previous;
        }
        catch
        {
            // A null result makes RestoreBindType do nothing, because no earlier value is known.
            return null; // Cannot read/apply the preset.
        }
    }

    private static void RestoreBindType(object? previous)
    {
        if (previous is null)
            return;
        try { Application.SetSystemVariable("BINDTYPE", previous); }
        catch { }
    }

    /// <summary>
    /// A new GUID gives every call a unique file in the system temp folder, so the command and
    /// bound paths of one item never collide.
    /// </summary>
    private static string BuildCommandTargetPath() =>
        Path.Combine(Path.GetTempPath(), $"lorbedex{Guid.NewGuid():N}.dwg");

    /// <summary>
    /// Sent as separate inputs: the command name, the format keyword answering the first prompt,
    /// then the output path. The "_." prefix asks for the built-in English command name; the
    /// ExportCommand constant is only used as a stage label.
    /// </summary>
    private static object[] BuildCommandArguments(string tempPath, PlainAutoCadExportOptions options) =>
        ["_.-EXPORTTOAUTOCAD", FormatKeyword(options.Format), tempPath];

    private static string FormatKeyword(AutoCadDwgFormat format) => format switch
    {
        AutoCadDwgFormat.Dwg2007 => "2007",
        AutoCadDwgFormat.Dwg2010 => "2010",
        AutoCadDwgFormat.Dwg2013 => "2013",
        _ => "2018"
    };

    // Only tear down a document this tool opened.
    private static void TryCloseExportedDocument(Document document, Document? fallbackDocument)
    {
        try
        {
            // If the document being closed is active, another drawing is activated first. The
            // batch's original document is preferred when it is still open and is not this one;
            // otherwise any other open document is used.
            if (ReferenceEquals(Application.DocumentManager.MdiActiveDocument, document))
            {
                Document? fallback = fallbackDocument is not null && IsDocumentOpen(fallbackDocument) && !ReferenceEquals(fallbackDocument, document)
                    ? fallbackDocument
                    : FindAnotherOpenDocument(document);
                if (fallback is not null)
                {
                    try
                    {
                        Application.DocumentManager.MdiActiveDocument = fallback;
                    }
                    catch
                    {
                        // Never let active-document cleanup turn a finished export into a batch failure.
                    }
                }
            }
        }
        catch
        {
            // Document cleanup is best-effort. The exported file is already verified.
        }

        try
        {
            // Closes without saving, so any change made while the drawing was open is discarded.
            document.CloseAndDiscard();
        }
        catch
        {
            // Closing is best-effort. The exported file is already verified.
        }
    }

    /// <summary>
    /// Reports the first document in collection order that has a command running, giving only its
    /// file name for the message.
    /// </summary>
    private static bool IsAnyCommandInProgress(out string documentName)
    {
        foreach (Document document in Application.DocumentManager)
        {
            if (!string.IsNullOrEmpty(SafeCommandInProgress(document)))
            {
                documentName = Path.GetFileName(document.Name);
                return true;
            }
        }
        documentName = "";
        return false;
    }

    private static string SafeCommandInProgress(Document document)
    {
        // An exception or a null value both count as no command, so failures here never block the
        // batch on their own.
        try { return document.CommandInProgress ?? ""; }
        catch { return ""; }
    }

    /// <summary>
    /// Returns the first other document in collection order, or null when the excluded one is the
    /// only open drawing.
    /// </summary>
    private static Document? FindAnotherOpenDocument(Document exclude)
    {
        foreach (Document document in Application.DocumentManager)
        {
            if (!ReferenceEquals(document, exclude))
                return document;
        }
        return null;
    }

    /// <summary>
    /// Polls every 250 ms until the deadline. A size counts as stable after two further readings of
    /// the same non-zero length, that is three equal observations, and the file must also open for
    /// reading. With the 10-second timeout this gives about 40 polls.
    /// </summary>
    private static async Task<bool> WaitForStableOutputAsync(string path, TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        long previousLength = -1;
        var stableChecks = 0;
        while (DateTime.UtcNow < deadline)
        {
            try
            {
                var info = new FileInfo(path);
                if (info.Exists && info.Length > 0)
                {
                    stableChecks = info.Length == previousLength ? stableChecks + 1 : 0;
                    previousLength = info.Length;
                    if (stableChecks >= 2 && CanReadFile(path))
                        return true;
                }
            }
            catch
            {
                // An error while probing resets the count, so stability has to be observed again
                // from scratch.
                stableChecks = 0;
            }
            await Task.Delay(250);
        }
        return false;
    }

    private static bool CanReadFile(string path)
    {
        try
        {
            // Opening with FileShare.Read fails while another process still holds the file for
            // writing, which is the point of this check.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            return stream.Length > 0;
        }
        catch
        {
            return false;
        }
    }

    private static void VerifyExportFolderWritable(string exportFolder)
    {
        // The probe name is unique, so it cannot clash with an existing file, and CreateNew fails
        // rather than overwriting one.
        var probePath = Path.Combine(exportFolder, ".lorbedex-write-test-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            // Opening and disposing the stream is the whole test; DeleteOnClose removes the file,
            // and the finally block deletes any leftover.
            using var stream = new FileStream(probePath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose);
        }
        catch (Exception exception)
        {
            throw new IOException("The export folder is not writable: " + exception.Message, exception);
        }
        finally
        {
            TryDelete(probePath);
        }
    }

    /// <summary>
    /// Compares full paths case-insensitively against each open document's name and returns the
    /// first match.
    /// </summary>
    private static Document? FindOpenDocument(string drawingPath)
    {
        var target = NormalizePath(drawingPath);
        foreach (Document document in Application.DocumentManager)
        {
            if (string.Equals(NormalizePath(document.Name), target, StringComparison.OrdinalIgnoreCase))
                return document;
        }
        return null;
    }

    private static bool IsDocumentOpen(Document target)
    {
        foreach (Document document in Application.DocumentManager)
        {
            if (ReferenceEquals(document, target))
                return true;
        }
        return false;
    }

    /// <summary>
    /// The staged file sits in the target's folder under a dot-prefixed name built from the
    /// target's name and a new GUID, so repeated runs do not collide.
    /// </summary>
    private static string BuildTemporaryTargetPath(string targetPath)
    {
        var folder = Path.GetDirectoryName(targetPath) ?? "";
        var fileName = Path.GetFileNameWithoutExtension(targetPath);
        return Path.Combine(folder, $".{fileName}.lorbedex-{Guid.NewGuid():N}.dwg");
    }

    /// <summary>
    /// A start index equal to the item count adds nothing. Each added result is Cancelled with zero
    /// duration and the same message.
    /// </summary>
    private static void AppendCancelledRemainder(
        IReadOnlyList<PlainAutoCadExportPreflightItem> items,
        int startIndex,
        ICollection<PlainAutoCadExportItemResult> results,
        string message)
    {
        for (var index = startIndex; index < items.Count; index++)
        {
            var item = items[index];
            results.Add(new PlainAutoCadExportItemResult(item.Drawing, item.TargetPath,
                PlainAutoCadExportItemStatus.Cancelled, message, TimeSpan.Zero));
        }
    }

    /// <summary>
    /// Any status other than the three listed, including Ready, Blocked and WillSkip, is shown as
    /// "Failed".
    /// </summary>
    private static string StatusLabel(PlainAutoCadExportItemStatus status) => status switch
    {
        PlainAutoCadExportItemStatus.Exported => "Exported",
        PlainAutoCadExportItemStatus.Skipped => "Skipped",
        PlainAutoCadExportItemStatus.Cancelled => "Cancelled",
        _ => "Failed"
    };

    private static IEnumerable<string> SplitFolder(string relativeFolder) =>
        (relativeFolder ?? "").Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries)
        .Where(segment => segment is not "." and not "..");

    /// <summary>
    /// Falls back to the input, or "" for null, when the path cannot be made absolute, so
    /// comparisons never throw.
    /// </summary>
    private static string NormalizePath(string path)
    {
        try { return Path.GetFullPath(path); }
        catch { return path ?? ""; }
    }

    private static void TryDelete(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
            // Best-effort cleanup.
        }
    }

    private static string SanitizeSuffix(string? suffix)
    {
        // Only the end is trimmed: the leading space of " rev2" is kept, as BuildTargetPath says.
        suffix = suffix?.TrimEnd() ?? "";
        // The dialog asks for a suffix; a pasted full name shouldn't become
        // "name.dwg.4.dwg".
        if (suffix.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase))
            suffix = suffix[..^4];
        return suffix;
    }

    /// <summary>
    /// Invalid characters become '_', and surrounding whitespace and trailing dots are removed. For
    /// example, "Pump/1. " becomes "Pump_1". A name that ends up empty, such as "...", becomes
    /// "Drawing".
    /// </summary>
    private static string SanitizeFileName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars().ToHashSet();
        var sanitized = new string(value.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray()).Trim().TrimEnd('.');
        return string.IsNullOrWhiteSpace(sanitized) ? "Drawing" : sanitized;
    }
}
