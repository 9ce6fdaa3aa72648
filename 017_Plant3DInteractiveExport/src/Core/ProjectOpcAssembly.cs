/*
 * Turns pairs of hotspots that name each other across sheets into internal page links inside an
 * already published PDF. Resolve keeps only occurrences on pages in the final page list, checks
 * that each row and its peer point at each other consistently, and returns one link per source
 * occurrence plus sorted, de-duplicated issue messages. AddLinksToPublishedPdf maps each link's
 * page keys onto PDF page indices using a key list that must follow the PDF's page order. It then
 * adds link annotations and writes through a temporary file that either replaces the PDF or is
 * moved to a "_linked" sibling.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Annotations;
using PdfSharp.Pdf.IO;

namespace Plant3DInteractiveExport.Core;

public sealed record ProjectOpcOccurrence(
    int RowId, int? ConnectedRowId, string PageKey, Bounds2 Bounds, string DisplayName);

public sealed record ProjectOpcResolution(
    IReadOnlyList<ProjectOpcLink> Links, IReadOnlyList<string> Issues);

public static class ProjectOpcLinkResolver
{
    /// <summary>
    /// Builds links only for reciprocal pairs, where row A names B and every occurrence of B names
    /// A back. Every other case becomes an issue string instead of throwing.
    /// </summary>
    public static ProjectOpcResolution Resolve(
        IReadOnlyList<ProjectOpcOccurrence> occurrences, IReadOnlyList<string> finalPageKeys)
    {
        if (occurrences == null) throw new ArgumentNullException("occurrences");
        if (finalPageKeys == null) throw new ArgumentNullException("finalPageKeys");
        var pageOrder = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Dictionary.Add throws ArgumentException if two keys differ only in case, so the page
        // list must be unique case-insensitively.
        for (int i = 0; i < finalPageKeys.Count; i++) pageOrder.Add(finalPageKeys[i], i);
        var issues = new HashSet<string>(StringComparer.Ordinal);
        var links = new List<ProjectOpcLink>();
        // Drops rows with id zero or below and pages outside the final list. Distinct relies on
        // record value equality, so identical occurrences collapse into one.
        var byRow = occurrences.Where(item => item.RowId > 0 && pageOrder.ContainsKey(item.PageKey))
            .Distinct().ToArray();
        var indexed = byRow.GroupBy(item => item.RowId)
            .ToDictionary(group => group.Key, group => group.OrderBy(item => pageOrder[item.PageKey]).ToArray());
        foreach (var source in byRow)
        {
            if (!source.ConnectedRowId.HasValue) continue;
            int peerId = source.ConnectedRowId.Value;
            // All occurrences of the source row must carry the same ConnectedRowId. One occurrence
            // with a peer and another with null gives a count of 2, which is reported as
            // ambiguous.
            if (indexed[source.RowId].Select(item => item.ConnectedRowId).Distinct().Count() != 1
                || peerId == source.RowId)
            {
                issues.Add(string.Format(
                    "OPC row {0}: ambiguous or invalid relationship; no PDF link.", source.RowId));
                continue;
            }
            if (!indexed.TryGetValue(peerId, out var peers))
            {
                issues.Add(string.Format(
                    "OPC row {0}: peer row {1} has no visible hotspot on an included PDF page.",
                    source.RowId, peerId));
                continue;
            }
            // Reciprocity check: if any occurrence of the peer row names a different row, or none,
            // no link is made.
            if (peers.Any(item => item.ConnectedRowId != source.RowId))
            {
                issues.Add(string.Format(
                    "OPC row {0}: peer row {1} has an ambiguous or inconsistent relationship; no PDF link.",
                    source.RowId, peerId));
                continue;
            }
            // Example: row 5 on pages A and C names 9, and row 9 on pages B and D names 5, with
            // order [A,B,C,D]. This yields A→B and C→B, plus the mirror links B→A and D→A.
            var destination = peers[0];
            links.Add(new ProjectOpcLink(
                source.PageKey, source.Bounds, destination.PageKey,
                new Point2(destination.Bounds.MinX, destination.Bounds.MaxY), destination.Bounds));
        }
        // The HashSet collapses the identical messages produced by several occurrences of one row.
        // The ordinal sort gives a stable issue order.
        return new ProjectOpcResolution(links, issues.OrderBy(value => value, StringComparer.Ordinal).ToArray());
    }
}

public sealed record ProjectPdfAssemblyResult(
    int DrawingPageCount, int OpcLinkCount, IReadOnlyList<string> Issues,
    string OutputPath, bool SavedAsLinkedCopy);

public static class ProjectPdfAssembler
{
    /// <summary>
    /// Modifies the PDF in place unless saveAsLinkedCopy is set or the file is locked. Throws
    /// before touching anything if the path is missing or the page keys don't line up with the
    /// pages.
    /// </summary>
    public static ProjectPdfAssemblyResult AddLinksToPublishedPdf(
        string pdfPath, IReadOnlyList<ProjectOpcLink> opcLinks,
        IReadOnlyList<string> pageKeys, bool saveAsLinkedCopy = false)
    {
        if (string.IsNullOrWhiteSpace(pdfPath) || !File.Exists(pdfPath))
            throw new FileNotFoundException("The published PDF is unavailable.", pdfPath);
        if (opcLinks == null) throw new ArgumentNullException("opcLinks");
        if (pageKeys == null) throw new ArgumentNullException("pageKeys");
        string original = Path.GetFullPath(pdfPath);
        string temporary = Path.Combine(Path.GetDirectoryName(original),
            "." + Path.GetFileName(original) + ".opc-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            ProjectPdfAssemblyResult result;
            using (var input = new FileStream(original, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete))
            using (var document = PdfReader.Open(input, PdfDocumentOpenMode.Modify))
            {
                // Page count and key count must be equal and the keys unique ignoring case.
                // Otherwise the index lookups below would point at the wrong pages.
                if (document.PageCount != pageKeys.Count
                    || pageKeys.Distinct(StringComparer.OrdinalIgnoreCase).Count() != pageKeys.Count)
                    throw new InvalidDataException(
                        "Publish page count does not match the DSD sheet list; OPC links were not added.");
                var indexOf = pageKeys.Select((key, index) => new { key, index })
                    .ToDictionary(item => item.key, item => item.index, StringComparer.OrdinalIgnoreCase);
                var issues = new List<string>();
                int addedLinks = 0;
                foreach (var link in opcLinks)
                {
                    int sourceIndex, destinationIndex;
                    if (!indexOf.TryGetValue(link.SourcePageKey, out sourceIndex)
                        || !indexOf.TryGetValue(link.DestinationPageKey, out destinationIndex))
                    {
                        issues.Add("An OPC link references a sheet absent from the published PDF; link skipped.");
                        continue;
                    }
                    var source = document.Pages[sourceIndex];
                    var destination = document.Pages[destinationIndex];
                    // Bounds are used unchanged as PDF coordinates, so anything outside the page's
                    // point size is skipped rather than clipped.
                    if (!IsOnPage(link.SourceBounds, source) || !IsOnPage(link.DestinationBounds, destination))
                    {
                        issues.Add(string.Format(
                            "OPC link on page {0}: geometry outside the page; link skipped.", sourceIndex + 1));
                        continue;
                    }
                    source.Annotations.Add(PdfLinkAnnotation.CreateDocumentLink(
                        new PdfRectangle(new XPoint(link.SourceBounds.MinX, link.SourceBounds.MinY),
                            new XPoint(link.SourceBounds.MaxX, link.SourceBounds.MaxY)), destinationIndex + 1));
                    addedLinks++;
                }
                result = new ProjectPdfAssemblyResult(
                    document.PageCount, addedLinks, issues, original, false);
                // With no links, nothing is written and the result still reports the original
                // path.
                if (addedLinks == 0) return result;
                // Saving inside the using blocks means the input stream is closed before the
                // original is replaced below.
                document.Save(temporary);
            }
            if (saveAsLinkedCopy)
            {
                string linked = MoveToAvailableLinkedPath(temporary, original);
                return result with { OutputPath = linked, SavedAsLinkedCopy = true };
            }
            // A null backup name means File.Replace keeps no copy of the old PDF.
            try { File.Replace(temporary, original, null); return result; }
            catch (IOException exception) when (IsSharingViolation(exception))
            {
                string linked = MoveToAvailableLinkedPath(temporary, original);
                string issue = "The published PDF was locked; OPC links were saved to " + linked + ".";
                return result with
                {
                    OutputPath = linked, SavedAsLinkedCopy = true,
                    Issues = result.Issues.Concat(new[] { issue }).ToArray()
                };
            }
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    private static bool IsOnPage(Bounds2 bounds, PdfPage page)
        => IsFinite(bounds.MinX) && IsFinite(bounds.MinY) && IsFinite(bounds.MaxX) && IsFinite(bounds.MaxY)
            && bounds.MinX >= 0 && bounds.MinY >= 0 && bounds.MaxX > bounds.MinX && bounds.MaxY > bounds.MinY
            && bounds.MaxX <= page.Width.Point && bounds.MaxY <= page.Height.Point;
    private static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    /// <summary>
    /// The low 16 bits of HResult hold the Win32 error code, where 32 is a sharing violation and 33
    /// a lock violation.
    /// </summary>
    private static bool IsSharingViolation(IOException exception)
    { int code = exception.HResult & 0xffff; return code == 32 || code == 33; }
    /// <summary>
    /// Example: for report.pdf, if report_linked.pdf exists, the temp file becomes
    /// report_linked_2.pdf. The name always ends in ".pdf" whatever the original extension.
    /// </summary>
    private static string MoveToAvailableLinkedPath(string tempPath, string originalPath)
    {
        string directory = Path.GetDirectoryName(originalPath);
        string name = Path.GetFileNameWithoutExtension(originalPath);
        for (int attempt = 1; attempt <= 9999; attempt++)
        {
            string suffix = attempt == 1 ? "_linked" : string.Format("_linked_{0}", attempt);
            string candidate = Path.Combine(directory, name + suffix + ".pdf");
            if (File.Exists(candidate)) continue;
            try { File.Move(tempPath, candidate); return candidate; }
            catch (IOException) when (File.Exists(candidate)) { }
        }
        throw new IOException("No available filename was found for the linked PDF copy.");
    }
}
