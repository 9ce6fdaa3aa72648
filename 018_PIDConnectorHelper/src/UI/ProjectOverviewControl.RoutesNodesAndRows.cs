/*
 * Defines the data shapes behind the project overview: parsed pipe sizes, single connector pairs,
 * layout nodes and clusters, routes between two drawings, and the rows shown in the unconnected
 * and selection lists. A ConnectionRouteBuilder is fed one pair at a time through AddPair, and
 * Build then folds those pairs into an immutable ConnectionRoute with its largest size, score,
 * distinct line list and sorted pair list. OverviewSelectionRow's factories flatten a drawing, an
 * OPC or a route pair into one set of columns. Each row Type uses some of those columns for
 * different data.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using PIDConnectorHelper.Models;
using WpfApplication = System.Windows.Application;
using WpfColor = System.Windows.Media.Color;
using WpfCursors = System.Windows.Input.Cursors;
using WpfColorConverter = System.Windows.Media.ColorConverter;
using WpfFontFamily = System.Windows.Media.FontFamily;
using WpfFrameworkElement = System.Windows.FrameworkElement;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
using WpfListBox = System.Windows.Controls.ListBox;
using WpfMouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using WpfPropertyChangedCallback = System.Windows.PropertyChangedCallback;
using WpfMouseEventArgs = System.Windows.Input.MouseEventArgs;

namespace PIDConnectorHelper.UI
{
    public partial class ProjectOverviewControl : System.Windows.Controls.UserControl
    {

        /// <summary>
        /// Size is the numeric value that routes compare, sum and format. RawValue and Source
        /// travel with it but are not read in this file.
        /// </summary>
        private readonly record struct PipeSizeInfo(double Size, string RawValue, string Source);

        /// <summary>
        /// One connector pair inside a route. Size is already a formatted string, or "unknown", and
        /// Status comes from the from-side OPC only.
        /// </summary>
        private sealed record RoutePairDetail(
            string FromDrawing,
            string ToDrawing,
            string LineNumber,
            string Size,
            string FromConnector,
            string ToConnector,
            string Status,
            int FromRowId,
            int ToRowId);

        /// <summary>
        /// Path is the fixed identity of a node; position, velocity, radius and the pin flag are
        /// all mutable.
        /// </summary>
        private sealed class ForceNode
        {
            public ForceNode(string path, System.Windows.Point position, double radius)
            {
                Path = path;
                Position = position;
                Radius = radius;
            }

            public string Path { get; }
            public System.Windows.Point Position { get; set; }
            public System.Windows.Vector Velocity { get; set; }
            public double Radius { get; set; }
            public bool IsPinned { get; set; }
        }

        private sealed class ForceCluster
        {
            public ForceCluster(
                string key,
                IReadOnlyList<DrawingNode> drawings,
                System.Windows.Rect bounds,
                int totalConnectors,
                int openConnectors,
                double score,
                int routeCount,
                string comment)
            {
                Key = key;
                Drawings = drawings;
                Bounds = bounds;
                TotalConnectors = totalConnectors;
                OpenConnectors = openConnectors;
                Score = score;
                RouteCount = routeCount;
                // A null comment is stored as an empty string, so readers of Comment never see
                // null.
                Comment = comment ?? "";
            }

            public string Key { get; }
            public IReadOnlyList<DrawingNode> Drawings { get; }
            public System.Windows.Rect Bounds { get; }
            public int TotalConnectors { get; }
            public int OpenConnectors { get; }
            public double Score { get; }
            public int RouteCount { get; }
            public string Comment { get; }
            /// <summary>
            /// With exactly one drawing the title is its name. With any other count it is
            /// formatted, so 1234 drawings reads "1,234 drawings" under an en-US culture and an
            /// empty list gives "0 drawings" rather than an index error.
            /// </summary>
            public string Title => Drawings.Count == 1
                ? Drawings[0].Name
                : string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0:n0} drawings", Drawings.Count);
        }

        private sealed class ConnectionRoute
        {
            public ConnectionRoute(
                string routeKey,
                string fromPath,
                string toPath,
                string fromName,
                string toName,
                int pairCount,
                double? maxSize,
                double score,
                IReadOnlyList<string> lines,
                IReadOnlyList<RoutePairDetail> pairs,
                string sizeMix,
                string largestLine)
            {
                RouteKey = routeKey;
                FromPath = fromPath;
                ToPath = toPath;
                FromName = fromName;
                ToName = toName;
                PairCount = pairCount;
                MaxSize = maxSize;
                Score = score;
                Lines = lines;
                Pairs = pairs;
                SizeMix = sizeMix;
                LargestLine = largestLine;
            }

            public string RouteKey { get; }
            public string FromPath { get; }
            public string ToPath { get; }
            public string FromName { get; }
            public string ToName { get; }
            public int PairCount { get; }
            public double? MaxSize { get; }
            public double Score { get; }
            public IReadOnlyList<string> Lines { get; }
            public IReadOnlyList<RoutePairDetail> Pairs { get; }
            public string SizeMix { get; }
            public string LargestLine { get; }
            public string Route => FromName + " -> " + ToName;
            // Read under these names by the HTML export (ProjectOverviewControl.HtmlExport.cs).
            public double? MaxSizeInches => MaxSize;
            /// <summary>
            /// True when none of the route's pairs carried a parsed size, because Build then leaves
            /// MaxSize null.
            /// </summary>
            public bool IsUnknown => !MaxSize.HasValue;
            public string SinglePipeTag => Lines.Count == 1 ? Lines[0] : "";
            public string MaxSizeLabel => MaxSize.HasValue ? FormatSize(MaxSize.Value) : "unknown";
            /// <summary>
            /// For example, three pairs with a largest size of 4 give "3 pipe(s), max " followed by
            /// FormatSize(4).
            /// </summary>
            public string DisplayLabel => MaxSize.HasValue
                ? string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0} pipe(s), max {1}", PairCount, FormatSize(MaxSize.Value))
                : string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0} pipe(s), size unknown", PairCount);

            /// <summary>
            /// Paths are matched case-insensitively against either end, so direction does not
            /// matter.
            /// </summary>
            public bool Involves(string path)
                => string.Equals(FromPath, path, StringComparison.OrdinalIgnoreCase)
                   || string.Equals(ToPath, path, StringComparison.OrdinalIgnoreCase);

            /// <summary>
            /// Returns the opposite end, or an empty string when the path is neither end. OtherName
            /// follows the same rule for display names.
            /// </summary>
            public string OtherPath(string path)
                => string.Equals(FromPath, path, StringComparison.OrdinalIgnoreCase) ? ToPath
                   : string.Equals(ToPath, path, StringComparison.OrdinalIgnoreCase) ? FromPath
                   : "";

            public string OtherName(string path)
                => string.Equals(FromPath, path, StringComparison.OrdinalIgnoreCase) ? ToName
                   : string.Equals(ToPath, path, StringComparison.OrdinalIgnoreCase) ? FromName
                   : "";
        }

        /// <summary>
        /// Gathers pairs for one drawing-to-drawing route. State only grows, so calling Build again
        /// after more AddPair calls includes every earlier pair.
        /// </summary>
        private sealed class ConnectionRouteBuilder
        {
            private readonly List<string> _lines = new List<string>();
            /// <summary>
            /// Holds only pairs that have a known size. Max, sums and the size mix therefore skip
            /// unknown pairs, while _lines still counts every pair.
            /// </summary>
            private readonly List<(string Line, PipeSizeInfo Size)> _sizeEntries = new List<(string Line, PipeSizeInfo Size)>();
            private readonly List<RoutePairDetail> _pairs = new List<RoutePairDetail>();

            public ConnectionRouteBuilder(
                string routeKey,
                string fromPath,
                string toPath,
                string fromName,
                string toName)
            {
                RouteKey = routeKey;
                FromPath = fromPath;
                ToPath = toPath;
                FromName = fromName;
                ToName = toName;
            }

            private string RouteKey { get; }
            private string FromPath { get; }
            private string ToPath { get; }
            private string FromName { get; }
            private string ToName { get; }

            public void AddPair(OpcItem fromOpc, OpcItem toOpc, string line, string label, PipeSizeInfo? size)
            {
                // The label is used when the line value is empty, and the result is kept even if
                // blank so that PairCount still counts the pair.
                var normalizedLine = FirstNonEmpty(line, label);
                _lines.Add(normalizedLine);
                if (size.HasValue)
                    _sizeEntries.Add((normalizedLine, size.Value));

                _pairs.Add(new RoutePairDetail(
                    FromName,
                    ToName,
                    normalizedLine,
                    size.HasValue ? FormatSize(size.Value.Size) : "unknown",
                    ConnectorLabel(fromOpc),
                    ConnectorLabel(toOpc),
                    fromOpc.StatusLabel,
                    fromOpc.RowId,
                    toOpc.RowId));
            }

            public ConnectionRoute Build()
            {
                // Null when no pair had a size, which makes the route report IsUnknown and the
                // "size unknown" labels.
                double? maxSize = _sizeEntries.Count == 0
                    ? (double?)null
                    : _sizeEntries.Max(e => e.Size.Size);
                var pairCount = _lines.Count;
                // Score is the pair count, plus a weight for each sized pair, plus twice the
                // weight of the largest size. For two pairs sized 2 and 6 it is 2 + SizeWeight(2)
                // + SizeWeight(6) + 2 × SizeWeight(6).
                var score = pairCount
                            + _sizeEntries.Sum(e => SizeWeight(e.Size.Size))
                            + SizeWeight(maxSize) * 2;
                // Blank lines are dropped, and case-only duplicates collapse into the first one
                // seen. The rest are ordered by LocalNaturalStringComparer, so Lines can be
                // shorter than PairCount.
                var lines = _lines
                    .Where(l => !string.IsNullOrWhiteSpace(l))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(l => l, LocalNaturalStringComparer.Instance)
                    .ToList();
                var sizeMix = SizeMixLabel(_sizeEntries.Select(e => e.Size.Size));
                // OrderByDescending is stable, so a tie for largest size keeps the earliest added
                // line. With no sized pairs the result is an empty string.
                var largestLine = _sizeEntries
                    .OrderByDescending(e => e.Size.Size)
                    .Select(e => e.Line + " (" + FormatSize(e.Size.Size) + ")")
                    .FirstOrDefault() ?? "";
                // Pairs are ordered by line number first and then by from-connector label, both
                // through the same comparer.
                var pairs = _pairs
                    .OrderBy(p => p.LineNumber, LocalNaturalStringComparer.Instance)
                    .ThenBy(p => p.FromConnector, LocalNaturalStringComparer.Instance)
                    .ToList();

                return new ConnectionRoute(RouteKey, FromPath, ToPath, FromName, ToName, pairCount, maxSize,
                    score, lines, pairs, sizeMix, largestLine);
            }
        }

        /// <summary>
        /// Wraps an OPC for list binding. ConnectorLabel is qualified with the class name because
        /// the property shares the name of the static helper it calls.
        /// </summary>
        private sealed class UnconnectedOpcRow
        {
            public UnconnectedOpcRow(OpcItem source)
            {
                Source = source;
            }

            public OpcItem Source { get; }
            public string DrawingDisplayName => Source.DrawingDisplayName;
            public string ConnectorLabel => ProjectOverviewControl.ConnectorLabel(Source);
            public string LineNumber => Source.LineNumber;
        }

        private sealed partial class OverviewSelectionRow
        {
            /// <summary>
            /// Columns are reused for drawings: From holds the DWG title, To the file path and
            /// Status the DWG file number. Size shows "unknown" when there is no metric or its
            /// largest size is not above zero. Without a metric, Connector counts only
            /// non-placeholder connectors; with one it reads like "12 OPC / 3 open".
            /// </summary>
            public static OverviewSelectionRow FromDrawing(DrawingNode drawing, DrawingMetric metric)
            {
                var size = (metric != null && metric.LargestSize > 0d) ? FormatSize(metric.LargestSize) : "unknown";
                var dwgTitle = ResolveDwgTitle(drawing);
                var dwgFileNumber = ResolveDwgFileNumber(drawing);
                return new OverviewSelectionRow
                {
                    Type = "Drawing",
                    Drawing = drawing.Name,
                    LineNumber = metric?.TopRoutes ?? "No external routes",
                    Size = size,
                    From = dwgTitle,
                    To = drawing.Path,
                    Connector = metric == null
                        ? drawing.Connectors.Count(c => !c.IsPlaceholder).ToString("n0", System.Globalization.CultureInfo.CurrentCulture)
                        : string.Format("{0:n0} OPC / {1:n0} open", metric.TotalCount, metric.UnconnectedCount),
                    Status = dwgFileNumber
                };
            }

            /// <summary>
            /// Each column takes the first non-empty value among the listed property names, in the
            /// order given. Spec prefers the OPC's own pipe-line spec over any group spec value.
            /// </summary>
            public static OverviewSelectionRow FromOpc(OpcItem opc)
            {
                var size = ResolvePipeSizeInfo(opc);
                return new OverviewSelectionRow
                {
                    Type = "OPC",
                    Drawing = opc.DrawingDisplayName,
                    LineNumber = FirstNonEmpty(opc.LineNumber, FirstProperty(opc, "PipeLineTag", "PipeLineGroupTag")),
                    Size = size.HasValue ? FormatSize(size.Value.Size) : "unknown",
                    From = FirstProperty(opc, "From", "FromEquipment", "Start", "Source"),
                    To = FirstProperty(opc, "To", "ToEquipment", "End", "Destination"),
                    Connector = ConnectorLabel(opc),
                    Status = opc.StatusLabel,
                    Area = FirstGroupProperty(opc, "Area", "PipeLineGroupArea"),
                    Spec = FirstNonEmpty(
                        FirstProperty(opc, "PipeLineSpec", "PipeLineGroupNominalSpec"),
                        FirstGroupProperty(opc, "Spec", "NominalSpec", "PipeLineGroupSpec", "PipeLineGroupNominalSpec")),
                    Insulation = FirstGroupProperty(opc,
                        "Insulation",
                        "InsulationType",
                        "InsulationThickness",
                        "PipeLineGroupInsulation",
                        "PipeLineGroupInsulationType",
                        "PipeLineGroupInsulationThickness"),
                    HeatTracing = FirstGroupProperty(opc,
                        "HeatTracing",
                        "HeatTracingType",
                        "Tracing",
                        "PipeLineGroupHeatTracing",
                        "PipeLineGroupHeatTracingType",
                        "PipeLineGroupTracing"),
                    GroupTag = FirstProperty(opc, "PipeLineGroupTag", "PipeLineGroup.Tag"),
                    Properties = BuildPropertiesSummary(opc)
                };
            }

            /// <summary>
            /// From and To combine each connector label with its row id. Connector repeats only the
            /// two ids, for example "12 -&gt; 47".
            /// </summary>
            public static OverviewSelectionRow FromRoutePair(RoutePairDetail pair)
            {
                return new OverviewSelectionRow
                {
                    Type = "Line",
                    Drawing = pair.FromDrawing + " -> " + pair.ToDrawing,
                    LineNumber = pair.LineNumber,
                    Size = pair.Size,
                    From = string.Format("{0} (row {1:n0})", pair.FromConnector, pair.FromRowId),
                    To = string.Format("{0} (row {1:n0})", pair.ToConnector, pair.ToRowId),
                    Connector = string.Format("{0:n0} -> {1:n0}", pair.FromRowId, pair.ToRowId),
                    Status = pair.Status
                };
            }

            /// <summary>
            /// Keeps entries with non-blank values whose key starts with "PipeLineGroup." or
            /// "PipeLine.", compared case-insensitively. Both prefixes are needed because
            /// "PipeLineGroup." does not start with "PipeLine.". Entries keep the dictionary's
            /// enumeration order and are joined with " | ", giving an empty string when nothing
            /// matches.
            /// </summary>
            private static string BuildPropertiesSummary(OpcItem opc)
            {
                var parts = new List<string>();
                foreach (var (key, value) in opc.Properties)
                {
                    if (string.IsNullOrWhiteSpace(value))
                        continue;
                    if (key.StartsWith("PipeLineGroup.", StringComparison.OrdinalIgnoreCase)
                        || key.StartsWith("PipeLine.", StringComparison.OrdinalIgnoreCase))
                    {
                        parts.Add(key + "=" + value);
                    }
                }

                return string.Join(" | ", parts);
            }
        }
    }
}
