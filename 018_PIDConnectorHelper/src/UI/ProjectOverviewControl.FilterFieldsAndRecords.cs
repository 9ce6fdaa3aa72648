/*
 * Holds the filter and overview support types for the project overview control. A fixed table
 * lists the built-in filter fields, and small immutable records carry a parsed search term,
 * per-drawing metrics and a styled connection line. A static helper fills a string set while
 * skipping blank values.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace PIDConnectorHelper.UI
{
    public partial class ProjectOverviewControl : UserControl
    {
        /// <summary>
        /// Ten built-in fields, all flagged IsBuiltIn. Field is the lowercase key. Description and
        /// Example are human-readable hints, such as "open" as one of the three status values.
        /// </summary>
        private static readonly FilterFieldInfo[] BuiltInFilterFields =
        {
            new FilterFieldInfo { Field = "tag", Description = "OPC tag", Example = "OPC-001", IsBuiltIn = true },
            new FilterFieldInfo { Field = "line", Description = "Line number / display title", Example = "8\"-CW-001", IsBuiltIn = true },
            new FilterFieldInfo { Field = "connector", Description = "Connector number", Example = "001", IsBuiltIn = true },
            new FilterFieldInfo { Field = "origin", Description = "Origin / destination", Example = "Destination", IsBuiltIn = true },
            new FilterFieldInfo { Field = "drawing", Description = "Drawing name or number", Example = "P-001", IsBuiltIn = true },
            new FilterFieldInfo { Field = "drawingnumber", Description = "Drawing number only", Example = "001", IsBuiltIn = true },
            new FilterFieldInfo { Field = "connectedto", Description = "Connected-to tag", Example = "OPC-002", IsBuiltIn = true },
            new FilterFieldInfo { Field = "connecteddrawing", Description = "Connected-to drawing name", Example = "P-002", IsBuiltIn = true },
            new FilterFieldInfo { Field = "flow", Description = "Flow direction icon", Example = "->", IsBuiltIn = true },
            new FilterFieldInfo { Field = "status", Description = "connected / open / unconnected", Example = "open", IsBuiltIn = true },
        };

    /// <summary>
    /// The init-only properties default to empty strings, so an entry has no null text unless one
    /// is set explicitly. IsBuiltIn defaults to false, which marks any entry that is not from the
    /// table above.
    /// </summary>
    public sealed class FilterFieldInfo
    {
        public string Field { get; init; } = "";
        public string Description { get; init; } = "";
        public string Example { get; init; } = "";
        public bool IsBuiltIn { get; init; }
    }

        /// <summary>
        /// One search term: a field key, one or more values for it, and whether the term is
        /// negated.
        /// </summary>
        private sealed record OpcSearchTerm(
            string Field,
            string[] Values,
            bool Negated);

        /// <summary>
        /// Per-drawing figures keyed by Path: counts, the largest known size, a Score and two
        /// preformatted text summaries.
        /// </summary>
        private sealed record DrawingMetric(
            string Path,
            int TotalCount,
            int UnconnectedCount,
            int PairCount,
            int UniqueConnectedDrawings,
            int KnownSizeCount,
            double LargestSize,
            double Score,
            string TopRoutes,
            string SizeMix);

        /// <summary>
        /// One drawable line from Start to End linking FromPath to ToPath, with its label, score
        /// and stroke style.
        /// </summary>
        private sealed record OpcConnectionVisual(
            string RouteKey,
            string FromPath,
            string ToPath,
            Point Start,
            Point End,
            string Label,
            double Score,
            double StrokeThickness,
            Brush Stroke,
            bool IsUnknownSize);

        internal static void AddIfNotBlank(HashSet<string> set, string value)
        {
            // Null, empty and whitespace-only values such as "  " are skipped. A repeated "P-001"
            // is stored once, because HashSet.Add ignores duplicates under the set's comparer.
            if (!string.IsNullOrWhiteSpace(value))
            {
                set.Add(value);
            }
        }
    }
}
