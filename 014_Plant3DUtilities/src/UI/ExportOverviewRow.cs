/*
 * Builds one display row per drawing from a preflight item, then Apply overwrites its status and
 * details with the export result for that drawing. Target, drawing name and relative output path
 * are set once at creation; only Status and Details change afterwards.
 */
using System;
using System.IO;
using Plant3DUtilities.Core;

namespace Plant3DUtilities.UI;
public sealed class ExportOverviewRow
{
    public static ExportOverviewRow FromPreflight(PlainAutoCadExportPreflightItem item, string exportFolder)
    {
        return new ExportOverviewRow
        {
            TargetPath = item.TargetPath,
            DrawingName = item.Drawing.DisplayName,
            OutputRelativePath = RelativeTo(item.TargetPath, exportFolder),
            Status = StatusLabel(item.Status),
            Details = item.Message
        };
    }

    public void Apply(PlainAutoCadExportItemResult result)
    {
        Status = StatusLabel(result.Status);
        // Duration is appended as minutes:seconds only when positive, so 95 seconds gives "message
        // (01:35)"; the hours part is not shown.
        Details = result.Duration > TimeSpan.Zero
            ? $"{result.Message} ({result.Duration:mm\\:ss})"
            : result.Message;
    }
    public string TargetPath { get; init; } = "";
    public string DrawingName { get; init; } = "";
    public string OutputRelativePath { get; init; } = "";
    public string Status { get; private set; } = "";
    public string Details { get; private set; } = "";

    private static string RelativeTo(string path, string folder)
    {
        try
        {
            var full = Path.GetFullPath(path);
            // Trailing separators are trimmed and one backslash is added, so "C:\Out\" and
            // "C:\Out" both become "C:\Out\", and "C:\Output2\a.dwg" does not match.
            var root = Path.GetFullPath(folder).TrimEnd('\\', '/') + "\\";
            // "C:\Out\sub\a.dwg" gives "sub\a.dwg"; a path outside the folder falls back to its
            // bare file name.
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? full[root.Length..] : Path.GetFileName(full);
        }
        catch
        {
            // If resolving either path throws, the unresolved path's file name is used.
            return Path.GetFileName(path);
        }
    }

    /// <summary>
    /// Any status not listed here is shown as "Ready".
    /// </summary>
    private static string StatusLabel(PlainAutoCadExportItemStatus status) => status switch
    {
        PlainAutoCadExportItemStatus.WillSkip => "Will skip",
        PlainAutoCadExportItemStatus.Blocked => "Blocked",
        PlainAutoCadExportItemStatus.Exported => "Exported",
        PlainAutoCadExportItemStatus.Skipped => "Skipped",
        PlainAutoCadExportItemStatus.Failed => "Failed",
        PlainAutoCadExportItemStatus.Cancelled => "Cancelled",
        _ => "Ready"
    };
}
