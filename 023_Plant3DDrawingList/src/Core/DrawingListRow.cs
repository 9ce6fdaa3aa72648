/*
 * Models one drawing-list row: an include flag, a status, a file path and values keyed by column
 * header. A scan result gathers rows and counts the successful ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Plant3DDrawingList.Core
{
    public sealed class DrawingListRow
    {
        public bool Include { get; set; } = true;
        public string Status { get; set; } = "OK";
        public string FilePath { get; set; } = "";

        public Dictionary<string, string> Values { get; } =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Unknown headers read as an empty string, and header lookup ignores case.
        /// </summary>
        public string this[string header] => Values.TryGetValue(header, out var value) ? value : "";
    }

    public sealed class DrawingListScanResult
    {
        public List<DrawingListRow> Rows { get; } = new List<DrawingListRow>();
        /// <summary>
        /// Counts only rows whose Status is exactly "OK".
        /// </summary>
        public int Successful => Rows.Count(r => r.Status == "OK");
    }

    public sealed record DrawingListInput(string FilePath, string RelativePath, string DisplayName);
}
