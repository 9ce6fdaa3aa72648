using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;

namespace Plant3DInteractiveExport.Core;

/// <summary>
/// Identifies the sheet on each page of a published PDF through its bookmarks: Publish bookmarks
/// every page with its sheet title.
/// </summary>
public static class PublishedPdfSheetMatcher
{
    /// <summary>
    /// Returns, for each PDF page in order, the index of its sheet in titles. A repeated title is
    /// taken by the pages in order. Throws when a page has no bookmark naming a sheet.
    /// </summary>
    public static IReadOnlyList<int> Match(PdfDocument pdf, string[] titles)
    {
        if (pdf == null) throw new ArgumentNullException(nameof(pdf));
        if (titles == null) throw new ArgumentNullException(nameof(titles));
        var pageTitles = new Dictionary<int, string>();
        foreach (var outline in Flatten(pdf.Outlines))
        {
            int page = PageIndex(pdf, outline);
            if (page >= 0 && !pageTitles.ContainsKey(page)) pageTitles.Add(page, outline.Title ?? "");
        }
        var used = new HashSet<int>();
        var matches = new List<int>(pdf.PageCount);
        for (int page = 0; page < pdf.PageCount; page++)
        {
            if (!pageTitles.TryGetValue(page, out string? title))
                throw new InvalidDataException($"PDF page {page + 1} has no sheet bookmark.");
            int index = Enumerable.Range(0, titles.Length).FirstOrDefault(i => !used.Contains(i) && string.Equals(titles[i], title, StringComparison.Ordinal), -1);
            if (index < 0) throw new InvalidDataException($"PDF page {page + 1} ({title}) names no sheet of the sheet list.");
            used.Add(index);
            matches.Add(index);
        }
        return matches;
    }

    private static IEnumerable<PdfOutline> Flatten(PdfOutlineCollection outlines)
    {
        foreach (PdfOutline outline in outlines)
        {
            yield return outline;
            if (outline.HasChildren)
                foreach (var child in Flatten(outline.Outlines)) yield return child;
        }
    }

    /// <summary>The page an outline jumps to: its destination array's first item, a page reference.</summary>
    private static int PageIndex(PdfDocument pdf, PdfOutline outline)
    {
        if (outline.DestinationPage != null)
            for (int i = 0; i < pdf.PageCount; i++) if (ReferenceEquals(pdf.Pages[i], outline.DestinationPage)) return i;
        var destination = outline.Elements.GetArray("/Dest")
            ?? (outline.Elements.GetDictionary("/A")?.Elements.GetArray("/D"));
        if (destination == null || destination.Elements.Count == 0) return -1;
        var target = destination.Elements[0] as PdfReference;
        for (int i = 0; i < pdf.PageCount; i++)
            if (target != null && ReferenceEquals(pdf.Pages[i].Reference, target)) return i;
        return -1;
    }
}
