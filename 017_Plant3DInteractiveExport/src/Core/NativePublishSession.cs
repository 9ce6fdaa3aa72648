/*
 * Runs one native AutoCAD PUBLISH command and, after both the command and the publish job report
 * completion, adds OPC links to the resulting PDF. Start saves the current BACKGROUNDPLOT and
 * FILEDIA values and can switch to a project sheet list. It then subscribes to publisher, document
 * command and idle events and queues the publish command. BeginPublishing captures the DSD sheets
 * and destination, EndPublish and CommandEnded set the completion flags, and OnIdle links only
 * once both flags are set. Dispose, reached from the command handlers, from OnIdle or from a
 * failed Start, detaches every handler, restores changed variables and clears the static active
 * slot.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Windows;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.PlottingServices;
using Autodesk.AutoCAD.Publishing;
using Autodesk.ProcessPower.DataLinks;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Plant3DInteractiveExport.Core;

public sealed class NativePublishSession : IDisposable
{
    /// <summary>
    /// Only one session may exist at a time; Start throws while this is set, and Dispose clears it
    /// only if it still points at this instance.
    /// </summary>
    private static NativePublishSession? _active;
    private readonly Document _origin;
    private readonly DataLinksManager _dataLinks;
    /// <summary>
    /// Read in the constructor, before Start changes anything, so Dispose can put the user's values
    /// back.
    /// </summary>
    private readonly object? _previousBackgroundPlot;
    private readonly object? _previousFileDia;
    private readonly bool _linkOpc;
    /// <summary>
    /// Set only when the whole project sheet list is published; it supplies the command text and is
    /// disposed with the session.
    /// </summary>
    private ProjectPublishSheetList? _sheetList;
    /// <summary>
    /// Filled from the DSD in BeginPublishing; it stays null when linking is off or the entries
    /// cannot be read.
    /// </summary>
    private IReadOnlyList<PublishedSheet>? _sheets;
    private string? _destination;
    /// <summary>
    /// OnIdle proceeds only when this and _publishFinished are both true, because the command end
    /// and the publish end arrive as separate events.
    /// </summary>
    private bool _commandFinished;
    private bool _publishFinished;
    /// <summary>
    /// Set when the sheet list cannot be read or the publisher reports a cancel or failure; OnIdle
    /// then skips linking.
    /// </summary>
    private bool _failed;
    private bool _disposed;
    /// <summary>
    /// Lets Dispose restore FILEDIA only in the project-list case where Start changed it.
    /// </summary>
    private bool _changedFileDia;

    private NativePublishSession(Document origin, DataLinksManager dataLinks, bool linkOpc)
    {
        _origin = origin;
        _dataLinks = dataLinks;
        _linkOpc = linkOpc;
        _previousBackgroundPlot = Application.GetSystemVariable("BACKGROUNDPLOT");
        _previousFileDia = Application.GetSystemVariable("FILEDIA");
    }

    /// <param name="allProjectPids">Publish the project sheet list instead of
    /// only the active drawing.</param>
    /// <param name="linkOpc">Whether OPC links are added to the published PDF.</param>
    public static void Start(
        Document origin,
        DataLinksManager dataLinks,
        bool allProjectPids = false,
        bool linkOpc = true)
    {
        // A second Start while a session is active throws before any variable or subscription is
        // changed.
        if (_active is not null)
            throw new InvalidOperationException("An OPC Publish job is already active.");

        var session = new NativePublishSession(origin, dataLinks, linkOpc);
        // Registered as active before any system variable changes, so the Dispose in the catch
        // below restores state and frees this slot.
        _active = session;
        try
        {
            if (allProjectPids)
            {
                session._sheetList = ProjectPublishSheetList.Create();
                // FILEDIA 0 suppresses file dialogs while the project list's command runs; the
                // flag below marks it for restoring.
                Application.SetSystemVariable("FILEDIA", 0);
                session._changedFileDia = true;
            }
            // Background plotting is turned off only when linking, so the publish runs in the
            // foreground.
            if (linkOpc)
                Application.SetSystemVariable("BACKGROUNDPLOT", 0);

            // Handlers are attached before the command is queued so no publish event is missed;
            // Dispose detaches the same set.
            Application.Publisher.AboutToBeginPublishing += session.BeginPublishing;
            Application.Publisher.EndPublish += session.EndPublish;
            Application.Publisher.CancelledOrFailedPublishing += session.PublishFailed;
            origin.CommandEnded += session.CommandEnded;
            origin.CommandCancelled += session.CommandCancelled;
            origin.CommandFailed += session.CommandFailed;
            Application.Idle += session.OnIdle;

            // SendStringToExecute queues the command, so Start returns before publishing happens;
            // the project list's command is used when present, otherwise plain PUBLISH.
            origin.SendStringToExecute(
                session._sheetList?.OpenCommand ?? "_.PUBLISH ", true, false, false);
        }
        catch
        {
            // A setup failure undoes whatever subscriptions and variable changes were already
            // made, then rethrows to the caller.
            session.Dispose();
            throw;
        }
    }

    private void BeginPublishing(object? sender, AboutToBeginPublishingEventArgs e)
    {
        // Without linking the sheet list is not needed, so _sheets stays null.
        if (!_linkOpc)
            return;

        try
        {
            using var entries = e.DsdData.GetDsdEntryCollection();
            var sheets = new List<PublishedSheet>();
            foreach (DsdEntry entry in entries)
            {
                // An entry with a blank drawing name falls back to its original sheet path.
                sheets.Add(new PublishedSheet(
                    string.IsNullOrWhiteSpace(entry.DwgName) ? entry.OriginalSheetPath : entry.DwgName,
                    entry.Layout,
                    entry.Title,
                    entry.Nps));
            }

            _sheets = sheets;
            // The DSD destination is a first guess at the PDF path; EndPublish replaces it with
            // the reported output file when that is not blank.
            _destination = e.DsdData.DestinationName;
        }
        catch (Exception ex)
        {
            // A read failure is reported but not thrown; _failed makes OnIdle skip linking.
            Status("Could not read Publish sheet list: " + ex.Message);
            _failed = true;
        }
    }

    private void EndPublish(object? sender, PublishEventArgs e)
    {
        _publishFinished = true;
        if (!string.IsNullOrWhiteSpace(e.DwfFileName))
            _destination = e.DwfFileName;
    }

    private void PublishFailed(object? sender, PublishEventArgs e)
    {
        // The publish also counts as finished, so OnIdle can still run and end the session once
        // the command ends.
        _failed = true;
        _publishFinished = true;
        Status(_linkOpc
            ? "Publish was cancelled or failed; OPC links were not added."
            : "Publish was cancelled or failed.");
    }

    private void CommandEnded(object? sender, CommandEventArgs e)
    {
        // Command events for other commands in the same document are ignored.
        if (!IsPublish(e.GlobalCommandName))
            return;

        _commandFinished = true;
        // With linking off there is nothing to wait for, so the session ends with the command.
        if (!_linkOpc)
        {
            Dispose();
            return;
        }

        // With linking on, a command that ends before the publish began has no PDF to link, so
        // the session closes at once; once it began, OnIdle waits for the publish end too.
        if (!_publishFinished && _sheets is null)
        {
            Status("Publish ended without a completed PDF; OPC links were not added.");
            Dispose();
        }
    }

    private void CommandCancelled(object? sender, CommandEventArgs e)
    {
        // A cancelled PUBLISH command ends the session at once, without waiting for publisher
        // events.
        if (IsPublish(e.GlobalCommandName))
        {
            Status("Publish cancelled.");
            Dispose();
        }
    }

    private void CommandFailed(object? sender, CommandEventArgs e)
    {
        if (IsPublish(e.GlobalCommandName))
        {
            Status("Publish failed.");
            Dispose();
        }
    }

    private void OnIdle(object? sender, EventArgs e)
    {
        // Idle fires repeatedly; until both completion flags are set this returns without work.
        if (!_commandFinished || !_publishFinished)
            return;

        try
        {
            // A failure, a null sheet list or an empty one ends the session through the outer
            // finally without linking.
            if (_failed || _sheets is null || _sheets.Count == 0)
            {
                Status("No completed multi-sheet PDF was available for OPC linking.");
                return;
            }

            // Linking needs an existing file whose name ends in .pdf; a null destination becomes
            // an empty string that fails this test.
            var pdfPath = _destination ?? "";
            if (!pdfPath.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) ||
                !File.Exists(pdfPath))
            {
                Status("Publish did not produce an accessible multi-sheet PDF; OPC links were not added.");
                return;
            }

            // Logging is optional: if the log cannot be created, linking still runs and every log
            // write is skipped by the null-conditional calls.
            ExportRunLog? log = null;
            try
            {
                log = ExportRunLog.Create(pdfPath);
            }
            catch (Exception ex)
            {
                Status("Diagnostic log could not be created: " + ex.Message);
            }

            try
            {
                log?.Write($"Native Publish PDF: {pdfPath}; sheets: {_sheets.Count}");
                // The linker gets the PDF path, the DSD sheets and the data links manager, plus a
                // callback that writes its progress messages to the log.
                var result = NativePublishOpcLinker.Link(
                    pdfPath,
                    _sheets,
                    _dataLinks,
                    message => log?.Write(message));
                foreach (var issue in result.Issues)
                    log?.Write(issue);

                var outputPath = result.Pdf.OutputPath;
                // The report sits beside the linked output, for example plan.pdf gives
                // plan.report.tsv in the same folder.
                var reportPath = Path.Combine(
                    Path.GetDirectoryName(outputPath)!,
                    Path.GetFileNameWithoutExtension(outputPath) + ".report.tsv");

                var reportSaved = false;
                try
                {
                    // Written as tab-separated UTF-8 without a byte order mark: a header row, one
                    // Summary row, then one Issue row per issue.
                    using (var report = new FileStream(
                               reportPath,
                               FileMode.Create,
                               FileAccess.Write))
                    using (var writer = new StreamWriter(
                               report,
                               new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false)))
                    {
                        writer.WriteLine("Status\tDetail");
                        writer.WriteLine($"Summary\t{result.Pdf.DrawingPageCount} pages; {result.Pdf.OpcLinkCount} OPC links");
                        // Tabs and line breaks inside an issue become spaces so each issue stays
                        // one two-column row.
                        foreach (var issue in result.Issues)
                            writer.WriteLine(
                                "Issue\t" + issue.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' '));
                        // Set only after every row is written; it decides whether the warning
                        // below points at the report or at the log.
                        reportSaved = true;
                    }
                }
                catch (Exception ex)
                {
                    // A report failure is only logged; the status line and warnings still follow.
                    log?.Write("Report could not be saved: " + ex.Message);
                }

                Status(
                    $"Publish PDF: {outputPath}; {result.Pdf.DrawingPageCount} pages, " +
                    $"{result.Pdf.OpcLinkCount} OPC links, {result.Issues.Count} issues. " +
                    "Log: " + (log?.Path ?? "unavailable"));
                if (result.Pdf.SavedAsLinkedCopy)
                {
                    // When the linker saved a copy, the note explains a page count differing from
                    // the DSD sheet count, otherwise it attributes the copy to the original PDF
                    // being open or locked.
                    var pageCountNote = result.Pdf.DrawingPageCount != _sheets.Count
                        ? $"Publish created {result.Pdf.DrawingPageCount} of {_sheets.Count} DSD sheets. " +
                          "Only the pages identified by PDF bookmarks were linked. " +
                          "Check the Publish log for omitted sheets.\n\n"
                        : "The published PDF was open or locked, so it could not be updated.\n\n";
                    MessageBox.Show(
                        pageCountNote +
                        "A copy with OPC links was saved:\n\n" + outputPath,
                        "Linked P&ID Publish",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
                if (result.Pdf.OpcLinkCount == 0)
                {
                    // Shows at most the first five issues, or a fixed hint when there are none.
                    var issueText = result.Issues.Count == 0
                        ? "No connected OPC pair was visible on the published sheets."
                        : string.Join("\n", result.Issues.Take(5));
                    MessageBox.Show(
                        "The PDF was created, but no OPC links could be added.\n\n" +
                        issueText +
                        "\n\nDetails: " + (reportSaved ? reportPath : log?.Path ?? "unavailable"),
                        "Linked P&ID Publish",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                // Logs the full exception and rethrows; the inner finally closes the log before
                // the outer catch warns the user.
                log?.Write("OPC linking failed: " + ex);
                throw;
            }
            finally
            {
                log?.Dispose();
            }
        }
        catch (Exception ex)
        {
            // Any linking error is reported to the user instead of propagating out of the idle
            // handler.
            Status("OPC linking failed; the original Publish PDF remains available: " + ex.Message);
            MessageBox.Show(
                "The PDF was published, but OPC links could not be added.\n\n" + ex.Message,
                "Linked P&ID Publish",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
        finally
        {
            // The session ends after any linking attempt, whether it succeeded, returned early or
            // threw.
            Dispose();
        }
    }

    /// <summary>
    /// Leading underscores and dots are stripped, so "_.PUBLISH" and ".-PUBLISH" match
    /// case-insensitively, as do the plain, plus and minus forms.
    /// </summary>
    private static bool IsPublish(string name) =>
        name.TrimStart('_', '.').Equals("PUBLISH", StringComparison.OrdinalIgnoreCase) ||
        name.TrimStart('_', '.').Equals("+PUBLISH", StringComparison.OrdinalIgnoreCase) ||
        name.TrimStart('_', '.').Equals("-PUBLISH", StringComparison.OrdinalIgnoreCase);

    private void Status(string message)
    {
        // Writes to the originating document's command line; if that throws, the message goes to
        // trace output instead.
        try
        {
            _origin.Editor.WriteMessage("\n" + message + "\n");
        }
        catch
        {
            Trace.WriteLine(message);
        }
    }

    public void Dispose()
    {
        // Several handlers and the catch in Start may all call Dispose, so the flag makes repeat
        // calls return at once.
        if (_disposed)
            return;
        _disposed = true;

        Application.Publisher.AboutToBeginPublishing -= BeginPublishing;
        Application.Publisher.EndPublish -= EndPublish;
        Application.Publisher.CancelledOrFailedPublishing -= PublishFailed;
        _origin.CommandEnded -= CommandEnded;
        _origin.CommandCancelled -= CommandCancelled;
        _origin.CommandFailed -= CommandFailed;
        Application.Idle -= OnIdle;
        // BACKGROUNDPLOT is restored only when linking, the same case in which Start changed it.
        if (_linkOpc)
        {
            // Restore failures are swallowed so the remaining cleanup still runs.
            try { Application.SetSystemVariable("BACKGROUNDPLOT", _previousBackgroundPlot); }
            catch { }
        }
        if (_changedFileDia)
        {
            try { Application.SetSystemVariable("FILEDIA", _previousFileDia); }
            catch { }
        }
        _sheetList?.Dispose();

        // Clears the static slot only if it still refers to this session.
        if (ReferenceEquals(_active, this))
            _active = null;
    }
}
