/*
 * Adds off-page connector (OPC) links to a PDF that AutoCAD Publish has already written. PDF pages
 * are matched to the DSD sheet titles. For each matched page the sheet's DWG is opened or reused,
 * its connectors are collected, drawing coordinates are calibrated to the page, and each connector
 * is mapped to rectangles under a page key. The collected occurrences are resolved into links and
 * written into the PDF. Per-page problems are collected as issue strings rather than thrown, and
 * the active document and working database are switched for each page and restored afterwards.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.DataObjects;
using Plant3DDrawingList.Core;
using PdfSharp.Pdf.IO;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AcadApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Plant3DInteractiveExport.Core
{
    /// <summary>
    /// A non-blank PageSetupName makes Link skip OPC links for that sheet.
    /// </summary>
    public sealed record PublishedSheet(string DwgPath, string LayoutName,
        string Title, string? PageSetupName = null);

    public sealed record NativePublishLinkResult(ProjectPdfAssemblyResult Pdf,
        IReadOnlyList<string> Issues);

    public static class NativePublishOpcLinker
    {
        /// <summary>
        /// Throws on null sheets or dataLinks; failures in matching, collecting, resolving or
        /// assembling propagate, while per-page problems go into Issues.
        /// </summary>
        public static NativePublishLinkResult Link(string pdfPath,
            IReadOnlyList<PublishedSheet> sheets, DataLinksManager dataLinks,
            Action<string>? progress = null)
        {
            if (sheets == null) throw new ArgumentNullException(nameof(sheets));
            if (dataLinks == null) throw new ArgumentNullException(nameof(dataLinks));

            IReadOnlyList<int> matches;
            // Import mode is used only to read pages for title matching; the reader is disposed
            // before the assembler modifies the same file. Entry i of matches is the DSD sheet
            // index shown on published page i.
            using (var published = PdfSharp.Pdf.IO.PdfReader.Open(pdfPath, PdfDocumentOpenMode.Import))
                matches = PublishedPdfSheetMatcher.Match(published,
                    sheets.Select(sheet => sheet.Title).ToArray());
            // Fewer matched pages than DSD sheets means Publish dropped some; the assembler is
            // told so through sheetsOmitted, and each dropped sheet is reported.
            bool sheetsOmitted = matches.Count != sheets.Count;
            var issues = new List<string>();
            if (sheetsOmitted)
            {
                // With 3 sheets and matches [0, 2], only index 1 is missing, so "DSD sheet 2" is
                // reported.
                var included = new HashSet<int>(matches);
                foreach (int index in Enumerable.Range(0, sheets.Count).Where(index => !included.Contains(index)))
                    issues.Add($"DSD sheet {index + 1} ({sheets[index].Title}) was omitted by Publish; check the AutoCAD Publish log.");
            }

            var occurrences = new List<ProjectOpcOccurrence>();
            // Keys follow published page order, so page 2 of the PDF is "p1" whatever its DSD
            // position.
            string[] keys = Enumerable.Range(0, matches.Count)
                .Select(index => $"p{index}").ToArray();
            // Drawings that report an error are dropped; paths are compared as full,
            // case-insensitive paths, and the first entry wins among duplicates.
            var drawings = ProjectDrawingCollector.Collect().Drawings
                .Where(d => d.Error.Length == 0)
                .GroupBy(d => Path.GetFullPath(d.Drawing.FilePath),
                    StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(),
                    StringComparer.OrdinalIgnoreCase);

            var documents = AcadApplication.DocumentManager;
            // Saved so the outer finally can hand focus back to the user's drawing.
            var original = documents.MdiActiveDocument;
            try
            {
                for (int publishedIndex = 0; publishedIndex < matches.Count; publishedIndex++)
                {
                    var sheet = sheets[matches[publishedIndex]];
                    string path;
                    try { path = Path.GetFullPath(sheet.DwgPath); }
                    catch { issues.Add($"Page {publishedIndex + 1}: invalid DWG path; OPC links skipped."); continue; }
                    // The DWG must belong to the active project and also exist on disk.
                    if (!drawings.TryGetValue(path, out var projectDrawing) || !File.Exists(path))
                    {
                        issues.Add($"Page {publishedIndex + 1} ({sheet.Title}): DWG is not a local drawing in the active P&ID project; OPC links skipped.");
                        continue;
                    }
                    if (!string.IsNullOrWhiteSpace(sheet.PageSetupName))
                    {
                        issues.Add($"Page {publishedIndex + 1} ({sheet.Title}): named page-setup overrides are not calibrated; OPC links skipped.");
                        continue;
                    }
                    var layout = projectDrawing.Layouts.FirstOrDefault(layout =>
                        layout.Name.Equals(sheet.LayoutName, StringComparison.OrdinalIgnoreCase));
                    if (layout == null || !layout.IsReadyForPlot)
                    {
                        issues.Add($"Page {publishedIndex + 1} ({sheet.Title}): project layout is unavailable; OPC links skipped.");
                        continue;
                    }
                    // The layout's device name is passed to the mapping only if it contains "PDF";
                    // otherwise null is passed.
                    string? plotterName = layout.PlotConfigurationName.Contains("PDF",
                        StringComparison.OrdinalIgnoreCase) ? layout.PlotConfigurationName : null;

                    // A drawing the user already has open is reused and left open; otherwise it is
                    // opened read-only and closed without saving in the finally block.
                    var opened = FindOpenDocument(path);
                    bool closeAfterwards = opened == null;
                    Database? originalDatabase = null;
                    DocumentLock? documentLock = null;
                    try
                    {
                        // Captured before any switch so the finally block can restore it even if
                        // opening fails.
                        originalDatabase = HostApplicationServices.WorkingDatabase;
                        opened ??= documents.Open(path, true);
                        documents.MdiActiveDocument = opened;
                        documentLock = opened.LockDocument();
                        HostApplicationServices.WorkingDatabase = opened.Database;
                        var collection = ProjectOpcCollector.Collect(opened, dataLinks);
                        foreach (var issue in collection.Issues)
                            issues.Add($"Page {publishedIndex + 1} ({sheet.Title}): {issue}");
                        // The continue on failure still runs the finally block, so the lock,
                        // working database and temporary drawing are cleaned up.
                        if (!PdfHotspotMappingService.TryCreateCalibration(
                                opened, sheet.LayoutName, pdfPath, out var calibration, out string calibrationError,
                                publishedIndex, plotterName))
                        { issues.Add($"Page {publishedIndex + 1} ({sheet.Title}): {calibrationError}; OPC links skipped."); continue; }
                        foreach (var connector in collection.Connectors)
                        {
                            // Model-space connectors are mapped on every sheet; paper-space ones
                            // only on the sheet whose layout they belong to.
                            if (!connector.IsModelSpace &&
                                !connector.LayoutName.Equals(sheet.LayoutName,
                                    StringComparison.OrdinalIgnoreCase)) continue;
                            if (!PdfHotspotMappingService.TryMapEntity(opened, sheet.LayoutName,
                                    pdfPath, connector.EntityId, calibration,
                                    out var mapped, out string error, pageIndex: publishedIndex,
                                    plotConfigurationName: plotterName))
                            { issues.Add($"Page {publishedIndex + 1} ({sheet.Title}), OPC {connector.RowId}: {error}"); continue; }
                            // One connector can map to several rectangles, and each becomes its
                            // own occurrence under the same page key.
                            foreach (var value in mapped)
                                occurrences.Add(new ProjectOpcOccurrence(
                                    connector.RowId, connector.ConnectedRowId, keys[publishedIndex],
                                    value.Bounds, connector.DisplayName));
                        }
                        progress?.Invoke(
                            $"Scanned OPCs on page {publishedIndex + 1}/{matches.Count}: {sheet.Title}");
                    }
                    catch (System.Exception ex)
                    {
                        issues.Add($"Page {publishedIndex + 1} ({sheet.Title}): OPC scan failed: {ex.Message}");
                    }
                    finally
                    {
                        // The lock is released before CloseAndDiscard, and the working database is
                        // reset away from the drawing about to close.
                        documentLock?.Dispose();
                        if (originalDatabase != null)
                            HostApplicationServices.WorkingDatabase = originalDatabase;
                        if (opened != null && closeAfterwards)
                        {
                            try
                            {
                                // Focus moves back to the original drawing before the temporary
                                // one is closed.
                                if (original != null && !ReferenceEquals(opened, original))
                                    documents.MdiActiveDocument = original;
                                opened.CloseAndDiscard();
                            }
                            catch (System.Exception ex)
                            {
                                issues.Add($"Could not close temporary drawing {path}: {ex.Message}");
                            }
                        }
                    }
                }
            }
            finally
            {
                if (original != null)
                {
                    // Failures here are ignored so they cannot hide the result or an earlier
                    // exception.
                    try { documents.MdiActiveDocument = original; } catch { }
                }
            }

            // Links are resolved only among occurrences on published pages, identified by the same
            // keys.
            var resolved = ProjectOpcLinkResolver.Resolve(occurrences, keys);
            issues.AddRange(resolved.Issues);
            // sheetsOmitted tells the assembler the PDF holds fewer pages than the DSD listed.
            var linked = ProjectPdfAssembler.AddLinksToPublishedPdf(pdfPath, resolved.Links, keys,
                sheetsOmitted);
            issues.AddRange(linked.Issues);
            return new NativePublishLinkResult(linked, issues);
        }

        /// <summary>
        /// Matches by full, case-insensitive path against each open document's Name; returns null
        /// when none matches.
        /// </summary>
        private static Document? FindOpenDocument(string path)
        {
            foreach (Document document in AcadApplication.DocumentManager)
                if (string.Equals(Path.GetFullPath(document.Name), path,
                    StringComparison.OrdinalIgnoreCase)) return document;
            return null;
        }
    }
}
