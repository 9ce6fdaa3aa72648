/*
 * Builds one drawing-list row per DWG drawing. The folder overload lists .dwg files and maps them
 * to inputs; the input overload resolves the profile's columns and reads each drawing in turn.
 * ReadDrawing opens the file without a document and fills each column from the file name, relative
 * path, first title block, latest revision or a drawing property. It collects any problems into a
 * status string. Revisions come from the stored revision repository first, falling back to
 * revision rows visible in title block attributes when a matching title-block profile exists. A
 * drawing that cannot be read leaves an error status in its row instead of stopping the scan.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Plant3DDrawingList.Config;
using Plant3DRevisionManager.Core;
using Plant3DRevisionManager.Dwg;

namespace Plant3DDrawingList.Core;

public static partial class DrawingListScanner
{
    public static DrawingListScanResult Scan(string folder, DrawingListProfile profile,
        RevisionProjectConfig? revisionConfig = null)
    {
        if (!Directory.Exists(folder)) throw new DirectoryNotFoundException("Folder not found: " + folder);
        // The root is normalised to a full path so each file's relative path is computed against
        // the same absolute base that EnumerateFiles returns paths under.
        string root = Path.GetFullPath(folder);
        var filesQuery = Directory.EnumerateFiles(root, "*.dwg", profile.IncludeSubfolders
            ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
        // Files are sorted by full path, ignoring case under the current culture, so rows come out
        // in a stable order; the query is deferred, so files are only enumerated when the other
        // overload iterates it.
        var inputs = filesQuery
            .OrderBy(path => path, StringComparer.CurrentCultureIgnoreCase)
            .Select(path => new DrawingListInput(
                path,
                DrawingListPath.GetRelativePath(root, path),
                Path.GetFileNameWithoutExtension(path)));
        return Scan(inputs, profile, revisionConfig);
    }

    public static DrawingListScanResult Scan(IEnumerable<DrawingListInput> drawings, DrawingListProfile profile,
        RevisionProjectConfig? revisionConfig = null)
    {
        // The column resolution below is applied to the object returned by Clone, not to the
        // profile reference the caller passed in.
        profile = profile.Clone();
        DrawingListRevisionFields.ResolveColumns(profile, revisionConfig);
        var result = new DrawingListScanResult();
        // Rows are added in input order, one per drawing, including drawings that fail to open.
        foreach (DrawingListInput drawing in drawings)
        {
            result.Rows.Add(ReadDrawing(drawing, profile, revisionConfig));
        }
        return result;
    }

    private static DrawingListRow ReadDrawing(DrawingListInput drawing, DrawingListProfile profile, RevisionProjectConfig? revisionConfig)
    {
        string path = drawing.FilePath;
        // FilePath falls back to the relative path and then the display name, so a project drawing
        // without a resolved path still gets an identifier.
        var row = new DrawingListRow { FilePath = FirstNonEmpty(path, drawing.RelativePath, drawing.DisplayName) };
        // File-name and relative-path columns are filled before the try block so they survive when
        // opening the DWG throws and the row only carries an error status.
        foreach (DrawingListColumn column in profile.Columns)
        {
            if (column.Source == DrawingListSource.FileName)
                row.Values[column.Header] = FirstNonEmpty(Path.GetFileNameWithoutExtension(path), drawing.DisplayName);
            else if (column.Source == DrawingListSource.RelativePath)
                row.Values[column.Header] = drawing.RelativePath;
        }
        try
        {
            // A blank path is turned into an exception so it ends up in the same 'Could not read
            // DWG' status as an unreadable file.
            if (string.IsNullOrWhiteSpace(path)) throw new FileNotFoundException("The project drawing has no resolved local file path.");
            // The database is created without a default drawing and without a document, then read
            // with shared access. CloseInput loads it fully and releases the file before the
            // transaction starts.
            using var database = new Database(false, true);
            database.ReadDwgFile(path, FileOpenMode.OpenForReadAndAllShare, true, "");
            database.CloseInput(true);
            using Transaction transaction = database.TransactionManager.StartOpenCloseTransaction();

            var state = RevisionRepository.Read(database, transaction);
            // The latest revision is the stored one with the highest Sequence, or null when the
            // drawing has none.
            var latest = state.Revisions.OrderByDescending(r => r.Sequence).FirstOrDefault();
            IReadOnlyList<Dictionary<string, string>> blocks = ReadTitleBlocks(database, transaction, profile.TitleBlockName);
            // Only the first title block supplies column values; any others are used only for the
            // conflict check below.
            Dictionary<string, string>? firstBlock = blocks.FirstOrDefault();

            bool revisionFromDwg = false;
            // The fallback to visible revision rows runs only when no stored revision exists and a
            // title block was found; revisionFromDwg records that it succeeded, for the status
            // message.
            if (latest is null && firstBlock is not null)
            {
                latest = ReadVisibleRevision(firstBlock, revisionConfig, profile.TitleBlockName);
                revisionFromDwg = latest is not null;
            }

            var statuses = new List<string>();
            foreach (DrawingListColumn column in profile.Columns)
            {
                // A missing attribute is reported for each column, also when no block was found,
                // so an absent block yields one message per attribute column plus 'Title block not
                // found'.
                if (column.Source == DrawingListSource.TitleBlockAttribute
                    && (firstBlock is null || !firstBlock.ContainsKey(column.SourceKey)))
                    statuses.Add($"{column.Header}: attribute '{column.SourceKey}' not found");
                // Field keys are matched ignoring case and revision-code is exempt; nothing is
                // reported here when there is no revision, since that case gets its own status
                // below.
                if (column.Source == DrawingListSource.LatestRevisionField
                    && latest is not null
                    && !string.Equals(column.SourceKey, "revision-code", StringComparison.OrdinalIgnoreCase)
                    && !latest.Values.Keys.Any(key => string.Equals(key, column.SourceKey, StringComparison.OrdinalIgnoreCase)))
                    statuses.Add($"{column.Header}: field missing from latest revision");
                // File-name and relative-path values set before the try are kept; every other
                // source is recomputed, and a missing block or unknown source yields an empty
                // string.
                row.Values[column.Header] = column.Source switch
                {
                    DrawingListSource.FileName => row.Values.GetValueOrDefault(column.Header, ""),
                    DrawingListSource.RelativePath => row.Values.GetValueOrDefault(column.Header, ""),
                    DrawingListSource.TitleBlockAttribute => firstBlock?.GetValueOrDefault(column.SourceKey, "") ?? "",
                    DrawingListSource.LatestRevisionField => FormatRevisionValue(latest, column),
                    DrawingListSource.DrawingProperty => ReadDrawingProperty(database, column.SourceKey),
                    _ => ""
                };
            }
            if (!string.IsNullOrWhiteSpace(profile.TitleBlockName) && blocks.Count == 0)
                statuses.Add("Title block not found");
            // Blocks after the first are compared only on the attributes the profile requests, so
            // differing unrequested attributes do not count as a conflict.
            if (blocks.Count > 1 && blocks.Skip(1).Any(b => !SameRequestedValues(blocks[0], b, profile)))
                statuses.Add("Conflicting title blocks");
            if (profile.Columns.Any(c => c.Source == DrawingListSource.LatestRevisionField) && latest is null)
                statuses.Add("No revision data");
            else if (revisionFromDwg)
                statuses.Add("Revision read from title block");
            // Messages are joined with '; ', so a missing block with one attribute column "Tag"
            // gives "Tag: attribute 'X' not found; Title block not found".
            row.Status = statuses.Count == 0 ? "OK" : string.Join("; ", statuses);
            transaction.Commit();
        }
        catch (Exception ex) { row.Status = "Could not read DWG: " + ex.Message; }
        return row;
    }

    /// <summary>
    /// Returns the first value that is not null or whitespace, untrimmed, or an empty string when
    /// every value is blank.
    /// </summary>
    private static string FirstNonEmpty(params string[] values) => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? "";

    /// <summary>
    /// Returns the raw field value unless the column has a DateFormat and the value parses as a
    /// date in the current culture.
    /// </summary>
    private static string FormatRevisionValue(RevisionRecord? revision, DrawingListColumn column)
    {
        if (revision is null) return "";
        string value = revision.GetValue(column.SourceKey);
        if (string.IsNullOrWhiteSpace(column.DateFormat)
            || !DateTime.TryParse(value, System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.None, out DateTime date))
            return value;
        // An invalid format string makes ToString throw, in which case the unformatted value is
        // returned.
        try { return date.ToString(column.DateFormat, System.Globalization.CultureInfo.CurrentCulture); }
        catch { return value; }
    }

    /// <summary>
    /// Missing attributes compare as empty strings and the comparison is case-sensitive; with no
    /// title-block columns All returns true, so blocks never conflict.
    /// </summary>
    private static bool SameRequestedValues(Dictionary<string, string> a, Dictionary<string, string> b, DrawingListProfile profile)
        => profile.Columns.Where(c => c.Source == DrawingListSource.TitleBlockAttribute)
            .All(c => string.Equals(a.GetValueOrDefault(c.SourceKey, ""), b.GetValueOrDefault(c.SourceKey, ""), StringComparison.Ordinal));

    /// <summary>
    /// Returns null when there is no config, no profile whose effective block name matches ignoring
    /// case, or no slot with a revision code.
    /// </summary>
    private static RevisionRecord? ReadVisibleRevision(Dictionary<string, string> attributes,
        RevisionProjectConfig? config, string blockName)
    {
        TitleBlockProfile? titleBlock = config?.Profiles.FirstOrDefault(
            p => string.Equals(p.EffectiveBlockName, blockName, StringComparison.OrdinalIgnoreCase));
        if (titleBlock is null) return null;
        // With Top placement the row mappings are tried from the highest Slot down, otherwise from
        // the lowest up; the first row whose trimmed revision-code attribute is non-empty becomes
        // the record.
        foreach (RevisionRowMapping mapping in titleBlock.NewestRevisionPlacement == NewestRevisionPlacement.Top
            ? titleBlock.Rows.OrderByDescending(r => r.Slot)
            : titleBlock.Rows.OrderBy(r => r.Slot))
        {
            string code = attributes.GetValueOrDefault(mapping.TagFor("revision-code"), "").Trim();
            if (code.Length == 0) continue;
            var record = new RevisionRecord { RevisionCode = code };
            // config is non-null here because the title-block profile was found in it; each
            // non-system field takes the attribute under this row's tag, or an empty string when
            // that tag is absent.
            foreach (RevisionFieldDefinition field in config!.Fields.Where(f => !f.IsSystem))
            {
                string tag = mapping.TagFor(field.Id);
                record.SetValue(field.Id, attributes.GetValueOrDefault(tag, ""));
            }
            return record;
        }
        return null;
    }

    /// <summary>
    /// Dynamic block references point at an anonymous block table record, so
    /// DynamicBlockTableRecord is used to reach the defining block; returns an empty string if the
    /// object is not a BlockTableRecord.
    /// </summary>
    private static string EffectiveName(BlockReference block, Transaction transaction)
    {
        ObjectId id = block.IsDynamicBlock ? block.DynamicBlockTableRecord : block.BlockTableRecord;
        var record = transaction.GetObject(id, OpenMode.ForRead) as BlockTableRecord;
        return record?.Name ?? "";
    }
}
