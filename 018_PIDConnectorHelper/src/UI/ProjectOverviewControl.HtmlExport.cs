/*
 * Builds one self-contained HTML page that shows the project's drawings as boxes, with lines
 * between them for the connector routes that link them. BuildHtml runs a fixed chain of helpers:
 * logical routes from the drawings, metrics from drawings and routes, then positions from all
 * three. Metrics and positions are keyed by drawing path and read back per drawing. The results
 * become anonymous objects keyed by DrawingId, are serialized into one JSON object, and are
 * spliced into an HTML, CSS and JavaScript template. The embedded script reads that object as
 * `data` and does all filtering, clustering, dragging, commenting and view handling in the
 * browser.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Win32;
using PIDConnectorHelper.Core;
using PIDConnectorHelper.Models;

namespace PIDConnectorHelper.UI
{
    public partial class ProjectOverviewControl : UserControl
    {
        /// <summary>
        /// When embedViews is true, every saved view in _views is written into the page. The page's
        /// script then loads its view list from that embedded array instead of browser local
        /// storage, and it stops writing view edits back to local storage. If _views is empty, the
        /// embedded array is empty too, and the page falls back to local storage just as it does
        /// when embedViews is false. The returned string is the complete document; this method
        /// writes nothing to disk itself.
        /// </summary>
        private string BuildHtml(bool embedViews)
        {
            // Every projection below reads this one local list, so boxes, connector lists and
            // clusters are all built from the same set of drawings in the same order.
            IReadOnlyList<DrawingNode> drawings = _drawings;
            // Each logical route exposes the fields read below: RouteKey, FromPath, ToPath, the
            // Route title, PairCount, Pairs, MaxSizeLabel, MaxSizeInches, SinglePipeTag, SizeMix
            // and IsUnknown. The routes feed the metrics, the layout, the visual segments and the
            // route detail table, so they must be built first.
            var routes = BuildLogicalRoutes(drawings);
            // The box projection indexes this result with metrics[d.Path] for every drawing, so
            // the metrics must hold an entry for each path in the list. The clusters read the
            // metrics again further down.
            var metrics = BuildDrawingMetrics(drawings, routes);
            // Positions are per-path rectangles with X, Y, Width and Height. They become each
            // box's starting place and size in the page. BuildVisualRoutes uses them to place line
            // endpoints, and BuildForceClusters uses them to group touching drawings.
            var positions = LayoutDrawings(drawings, metrics, routes);
            // One JSON box per drawing. Its id, from DrawingId(path), is the key the script uses
            // in boxById, boxOpcs, the hidden set, cluster membership and connection from/to.
            // Coordinates and score are rounded to one decimal. The script shows the score as
            // "Bridge score" after Math.round, so 12.46 is stored as 12.5 and displayed as 13. A
            // LargestSize of zero or less becomes "unknown". The baked comment is only a default,
            // because the script's effectiveComment prefers any comment the user saved in local
            // storage.
            var jsBoxes = drawings.Select(d => new {
                id = DrawingId(d.Path),
                name = d.Name,
                path = d.Path,
                number = ShortNumber(d.Name),
                total = metrics[d.Path].TotalCount,
                unconnected = metrics[d.Path].UnconnectedCount,
                score = Math.Round(metrics[d.Path].Score, 1),
                sizeMix = metrics[d.Path].SizeMix,
                largest = metrics[d.Path].LargestSize > 0d ? FormatSize(metrics[d.Path].LargestSize) : "unknown",
                routes = metrics[d.Path].TopRoutes,
                x = Math.Round(positions[d.Path].X, 1),
                y = Math.Round(positions[d.Path].Y, 1),
                width = Math.Round(positions[d.Path].Width, 1),
                height = Math.Round(positions[d.Path].Height, 1),
                comment = CommentFor(d.Path)
            }).ToList();
            // BuildVisualRoutes yields one drawn segment per route key, and each segment is joined
            // back to its logical route by RouteKey with First. The three label variants are keyed
            // maxSize, pipeTag and both, which are exactly the values of the script's validModes
            // map for the Line selector. Stroke width is sqrt(inches) × 2.4, clamped to 1..9. For
            // example, 4 in gives 4.8, 16 in gives 9.6 and is clamped to 9, and an unknown size
            // (0) gives 1. Unknown routes get the reddish colour and a dashed stroke in the
            // script.
            var jsLines = BuildVisualRoutes(routes, positions).Select(v => (v.RouteKey, v.Start, v.End, Route: routes.First(x => x.RouteKey == v.RouteKey))).Select(r => new {
                id = RouteId(r.RouteKey),
                from = DrawingId(r.Route.FromPath),
                to = DrawingId(r.Route.ToPath),
                label = r.Route.MaxSizeLabel,
                labels = new {
                    maxSize = r.Route.MaxSizeLabel,
                    pipeTag = string.IsNullOrWhiteSpace(r.Route.SinglePipeTag) ? r.Route.MaxSizeLabel : (r.Route.SinglePipeTag + "  " + r.Route.MaxSizeLabel),
                    both = string.IsNullOrWhiteSpace(r.Route.SinglePipeTag)
                        ? r.Route.MaxSizeLabel
                        : (r.Route.SinglePipeTag + " (" + r.Route.PairCount + ")  " + r.Route.MaxSizeLabel)
                },
                maxSizeInches = r.Route.MaxSizeInches ?? 0.0,
                stroke = Math.Max(1.0, Math.Min(9.0, Math.Sqrt(r.Route.MaxSizeInches ?? 0.0) * 2.4)),
                color = r.Route.IsUnknown ? "#b04d4d" : "#7f8790",
                unknown = r.Route.IsUnknown,
                pairs = r.Route.Pairs.Select(p => new {
                    fromRowId = p.FromRowId.ToString(CultureInfo.InvariantCulture),
                    toRowId = p.ToRowId.ToString(CultureInfo.InvariantCulture)
                }).ToList(),
                x1 = Math.Round(r.Start.X, 1),
                y1 = Math.Round(r.Start.Y, 1),
                x2 = Math.Round(r.End.X, 1),
                y2 = Math.Round(r.End.Y, 1),
                lx = Math.Round((r.Start.X + r.End.X) / 2.0, 1),
                ly = Math.Round((r.Start.Y + r.End.Y) / 2.0, 1) - 8
            }).ToList();
            // Holds one detail record for every logical route, keyed by the same RouteId as the
            // lines. When a route is selected, the panel shows only the pairs whose both row ids
            // are in the filtered set. The summary uses the current culture's "n0" grouping, so
            // 1234 pairs reads "1,234 paired line(s)" in an English culture. "unknown" is passed
            // to FirstNonEmpty as the fallback for an empty size mix. The connector column is also
            // formatted for display, while fromRowId/toRowId stay invariant strings for matching.
            var routeDetails = routes.Select(r => new {
                id = RouteId(r.RouteKey),
                from = DrawingId(r.FromPath),
                to = DrawingId(r.ToPath),
                title = r.Route,
                summary = string.Format("{0:n0} paired line(s), max {1}, size mix {2}.", r.PairCount, r.MaxSizeLabel, FirstNonEmpty(r.SizeMix, "unknown")),
                pairs = r.Pairs.Select(p => new {
                    line = p.LineNumber,
                    size = p.Size,
                    from = p.FromConnector,
                    to = p.ToConnector,
                    drawing = p.FromDrawing + " -> " + p.ToDrawing,
                    connector = string.Format("{0:n0} -> {1:n0}", p.FromRowId, p.ToRowId),
                    fromRowId = p.FromRowId.ToString(CultureInfo.InvariantCulture),
                    toRowId = p.ToRowId.ToString(CultureInfo.InvariantCulture),
                    status = p.Status
                }).ToList()
            }).ToList();
            // Maps each drawing id to its connector rows, in the order the panel table lists them.
            // Placeholders are dropped, and rows are sorted by line number, then by connector
            // label, with the natural string comparer. ToDictionary requires distinct keys, so two
            // drawings whose paths give the same DrawingId would throw here. The script skips any
            // drawing with an empty list when computing visibility, so a drawing holding only
            // placeholders never gets a visible box.
            var boxOpcs = drawings.ToDictionary(d => DrawingId(d.Path), d => d.Connectors
                .Where(c => !c.IsPlaceholder)
                .OrderBy(c => c.LineNumber, LocalNaturalStringComparer.Instance)
                .ThenBy(c => ConnectorLabel(c), LocalNaturalStringComparer.Instance)
                .Select(opc => {
                    // The size lookup is nullable. When it returns no value, the row's size shows
                    // as "unknown" instead of a formatted size.
                    var size = ResolvePipeSizeInfo(opc);
                    // Casting to object makes every dictionary value a List<object>. The
                    // serializer still writes each element's anonymous-type properties.
                    return (object)new {
                        // rowId is written with the invariant culture so it is the same string as
                        // the fromRowId/toRowId in route pairs. The script compares them by string
                        // in Sets to tie filter matches to lines. The flat fields (tag,
                        // lineNumber, connectorNumber, drawingNumber and the rest) are what the
                        // script's fieldValues and unscoped search read. Null values become "" so
                        // ciContains never sees null. groupProperties and pipeLineProperties are
                        // the "PipeLineGroup." and "PipeLine." subsets shown in the table's Props
                        // column and its expandable row. The case-insensitive ToDictionary throws
                        // if two property keys differ only in case.
                        rowId = opc.RowId.ToString(CultureInfo.InvariantCulture),
                        line = FirstNonEmpty(opc.LineNumber, FirstProperty(opc, "PipeLineTag", "PipeLineGroupTag")),
                        size = size.HasValue ? FormatSize(size.Value.Size) : "unknown",
                        from = FirstProperty(opc, "From", "FromEquipment", "Start", "Source"),
                        to = FirstProperty(opc, "To", "ToEquipment", "End", "Destination"),
                        connector = ConnectorLabel(opc),
                        status = opc.StatusLabel,
                        tag = opc.Tag ?? "",
                        connectorNumber = opc.ConnectorNumber ?? "",
                        originOrDestination = opc.OriginOrDestination ?? "",
                        lineNumber = opc.LineNumber ?? "",
                        displayTitle = opc.DisplayTitle ?? "",
                        drawingNumber = opc.DrawingNumber ?? "",
                        drawingName = d.Name ?? "",
                        drawingPath = d.Path ?? "",
                        connectedToTag = opc.ConnectedToTag ?? "",
                        connectedToDrawing = opc.ConnectedToDrawingDisplayName ?? "",
                        flowDirection = opc.FlowDirectionIcon ?? "",
                        isConnected = opc.IsConnected,
                        properties = opc.Properties.ToDictionary(kv => kv.Key, kv => kv.Value ?? "", StringComparer.OrdinalIgnoreCase),
                        groupProperties = opc.Properties.Where(kv => kv.Key.StartsWith("PipeLineGroup.", StringComparison.OrdinalIgnoreCase))
                            .ToDictionary(kv => kv.Key, kv => kv.Value ?? "", StringComparer.OrdinalIgnoreCase),
                        pipeLineProperties = opc.Properties.Where(kv => kv.Key.StartsWith("PipeLine.", StringComparison.OrdinalIgnoreCase))
                            .ToDictionary(kv => kv.Key, kv => kv.Value ?? "", StringComparer.OrdinalIgnoreCase)
                    };
                }).ToList());
            // Clusters are only computed on the host side in BridgeClusters mode; any other mode
            // exports an empty list. In sphere mode the script rebuilds clusters itself on every
            // render from the current box positions. It uses a union-find in which two drawings
            // join when their centre distance is no more than the sum of their radii plus 28
            // pixels.
            var forceClusters = CurrentLayoutMode() == OverviewLayoutMode.BridgeClusters
                ? BuildForceClusters(drawings, positions, metrics, routes)
                : new List<ForceCluster>();
            // Only clusters with two or more drawings are exported, because a single drawing is
            // already shown by its own box. The id is "cluster_" plus the absolute value of a
            // case-insensitive hash of the cluster key. Bounds are copied unrounded, and total and
            // open carry the cluster's connector counts.
            var exportClusters = forceClusters
                .Where(c => c.Drawings.Count > 1)
                .Select(c => new {
                    id = "cluster_" + Math.Abs(StringComparer.OrdinalIgnoreCase.GetHashCode(c.Key)).ToString(CultureInfo.InvariantCulture),
                    drawings = c.Drawings.Select(d => DrawingId(d.Path)).ToList(),
                    title = c.Title,
                    total = c.TotalConnectors,
                    open = c.OpenConnectors,
                    x = c.Bounds.Left,
                    y = c.Bounds.Top,
                    width = c.Bounds.Width,
                    height = c.Bounds.Height,
                    comment = c.Comment
                })
                .ToList();
            // Maps each drawing id to the id of the multi-drawing cluster that holds it, with
            // case-insensitive keys. If a drawing id appeared in two exported clusters, the later
            // cluster would win.
            var drawingClusterMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Walks every member of every exported cluster, so drawings outside any multi-drawing
            // cluster get no entry.
            foreach (var c in exportClusters)
            foreach (var did in c.drawings)
                drawingClusterMap[did] = c.id;
            // These entries drive the Fields popup and the field-name autocomplete. The
            // autocomplete matches what was typed against both the field name and its description,
            // and shows at most 30 entries. An entry's example is offered as a button that inserts
            // "field:example" and reapplies the filter at once.
            var filterFields = _filterFields.Select(f => new { field = f.Field, description = f.Description, example = f.Example, isBuiltIn = f.IsBuiltIn }).ToList();
            // Each saved view has its hidden paths and position keys converted to drawing ids,
            // because the script's applyView matches boxes by id. The positions dictionary uses
            // case-insensitive keys, so two paths mapping to one id would throw. The viewport is
            // written as viewportX/viewportY. Since these views carry no panX, applyView uses
            // viewportX/viewportY as the pan offsets. When embedViews is false, an empty list is
            // written, and the page reads its views from local storage instead.
            var embeddedViews = embedViews
                ? _views.Select(v => (object)new {
                    // Each view object keeps the same member names that the script reads in
                    // applyView: name, filter, openOnly, hiddenIds, positions, layoutMode,
                    // labelMode, viewportX, viewportY and zoom.
                    name = v.Name,
                    filter = v.Filter,
                    openOnly = v.OpenOnly,
                    hiddenIds = v.HiddenPaths.Select(p => DrawingId(p)).ToList(),
                    positions = v.Positions.ToDictionary(kv => DrawingId(kv.Key), kv => new { x = kv.Value.X, y = kv.Value.Y }, StringComparer.OrdinalIgnoreCase),
                    layoutMode = v.LayoutMode, labelMode = v.LabelMode,
                    viewportX = v.ViewportX, viewportY = v.ViewportY, zoom = v.Zoom
                }).ToList()
                : new List<object>();
            // Records the host's current state so the page opens the same way: filter text,
            // open-only flag, hidden drawings, manual positions, modes and zoom. The modes are
            // written with ToString so they equal the option values of the Layout and Line
            // selects. The script applies these positions after the first render, moving each
            // listed box and recomputing its lines. It applies zoom only when it differs from 1.
            // No pan is stored, so the page opens at pan 0,0.
            var currentView = new {
                filter = _filterText ?? "", openOnly = _showOpenOnly, hiddenIds = _hiddenPaths.Select(p => DrawingId(p)).ToList(),
                positions = _manualPositions.ToDictionary(kv => DrawingId(kv.Key), kv => new { x = kv.Value.X, y = kv.Value.Y }, StringComparer.OrdinalIgnoreCase),
                layoutMode = CurrentLayoutMode().ToString(), labelMode = _lineLabelMode.ToString(), zoom = _zoom
            };
            // This is the single object the script reads as `data`. The canvas size has a floor of
            // 1200 × 800, and setStageSize grows the stage further to fit the right and bottom
            // edges of every box plus 80 pixels. layout and labelMode are the fallbacks the script
            // uses when currentView lacks a mode. canManageViews set to true reveals the view
            // toolbar: view select, Save, Delete, Export HTML and PDF.
            var data = new {
                layout = CurrentLayoutMode().ToString(),
                labelMode = _lineLabelMode.ToString(),
                canvasWidth = Math.Max(OpcCanvas.Width, 1200),
                canvasHeight = Math.Max(OpcCanvas.Height, 800),
                boxes = jsBoxes,
                connections = jsLines,
                routes = routeDetails,
                boxOpcs = boxOpcs,
                clusters = exportClusters,
                drawingClusterMap = drawingClusterMap,
                filterFields = filterFields,
                embeddedViews = embeddedViews,
                currentView = currentView,
                canManageViews = true
            };
            string json = JsonSerializer.Serialize(data, new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.Create(System.Text.Unicode.UnicodeRanges.All) });
            // In the template, doubled quotes are single quotes in the output. The JSON is placed
            // right after "const data = ", with ";" and a line break before "const stageWrap".
            // That exact shape is what the page's Export HTML regex searches for when it swaps in
            // a fresh data block, so changing it stops re-export from replacing the data. In the
            // script, filter tokens are ANDed, "|" gives alternatives, NOT negates, and
            // field:value scopes a token. Each matching connector also keeps its directly paired
            // counterpart visible, expanding one hop only.
            return @"<!doctype html>
<html lang=""en"">
<head>
<meta charset=""utf-8"">
<title>OPC Pipe Bridge Overview</title>
<style>
body{margin:0;font-family:Segoe UI,Arial,sans-serif;background:#f4f6f8;color:#1f2833}
header{padding:10px 16px;background:#fff;border-bottom:1px solid #d7dce2;display:flex;flex-wrap:wrap;gap:10px;align-items:center}
h1{font-size:16px;margin:0 14px 0 0}
.hint{color:#56616f;font-size:11px;flex:1;min-width:240px}
.toolbar{display:flex;flex-wrap:wrap;gap:6px;align-items:center}
.toolbar input[type=text]{padding:4px 8px;border:1px solid #c3cbd5;border-radius:4px;font-size:12px}
.toolbar select{padding:3px 6px;border:1px solid #c3cbd5;border-radius:4px;font-size:12px;background:#fff}
.toolbar button{padding:4px 10px;border:1px solid #b6c0cc;border-radius:4px;background:#fff;cursor:pointer;font-size:12px}
.toolbar button:hover{background:#eef3f9}
.toolbar label{font-size:12px;color:#56616f;display:flex;align-items:center;gap:4px}
.filter-wrap{position:relative}
#filterSuggestions{display:none;position:absolute;left:0;top:100%;width:520px;max-width:80vw;max-height:280px;overflow:auto;background:#fff;border:1px solid #c3cbd5;border-radius:4px;box-shadow:0 5px 16px rgba(0,0,0,.18);z-index:1100}
#filterSuggestions.active{display:block}
.filter-suggestion{padding:5px 8px;font-size:12px;white-space:nowrap;overflow:hidden;text-overflow:ellipsis;cursor:pointer}
.filter-suggestion:hover,.filter-suggestion.active{background:#e8f1fb}
#fieldsPopup{width:min(820px,calc(100vw - 48px));max-height:75vh;overflow:auto;box-sizing:border-box}
.field-picker-row{display:grid;grid-template-columns:minmax(260px,1fr) minmax(180px,260px) auto auto;gap:8px;align-items:center;margin:4px 0;white-space:nowrap}
.field-picker-name,.field-picker-description{overflow:hidden;text-overflow:ellipsis}
.field-picker-description{color:#56616f;font-size:11px}
#layout{display:flex;flex-direction:row;align-items:stretch;height:calc(100vh - 54px)}
#panel{width:360px;min-width:260px;flex:0 0 auto;height:100%;box-sizing:border-box;background:#eceff3;display:flex;flex-direction:column}
#panel-resizer{position:relative;width:7px;flex:0 0 7px;background:#d5dbe3;cursor:col-resize;z-index:30;touch-action:none}
#panel-resizer::after{content:"""";position:absolute;left:2px;top:calc(50% - 24px);width:3px;height:48px;border-radius:2px;background:#8b96a5}
#panel-resizer:hover,#panel-resizer.dragging{background:#c7d8ea}
#panel-resizer:hover::after,#panel-resizer.dragging::after{background:#1a6bb5}
#panel-head{background:#fff;border-bottom:1px solid #c3cbd5;padding:10px 12px}
#panel-title{font-weight:600;font-size:13px;white-space:nowrap;overflow:hidden;text-overflow:ellipsis}
#panel-summary{color:#56616f;font-size:11px;margin-top:2px;white-space:nowrap;overflow:hidden;text-overflow:ellipsis}
#panel-routes{background:#fff;border-bottom:1px solid #c3cbd5;padding:6px 10px;max-height:140px;overflow:auto}
#panel-routes:empty{display:none}
.route-link{display:inline-block;margin:2px 4px 2px 0;padding:3px 8px;font-size:11px;border:1px solid #b6c0cc;border-radius:4px;background:#fafbfc;cursor:pointer;color:#1f2833}
.route-link.active{background:#dcebfa;border-color:#1a6bb5;font-weight:600}
#panel-table{flex:1;overflow:auto}
#stage-wrap{flex:1;height:100%;position:relative;overflow:hidden;background:#e9edf2;cursor:grab}
#stage-wrap.panning{cursor:grabbing}
#stage{position:absolute;left:0;top:0;width:1px;height:1px;transform-origin:0 0}
svg{position:absolute;left:0;top:0;overflow:visible;pointer-events:none}
svg .line{opacity:.72;cursor:pointer;pointer-events:stroke}
svg .line.hot{stroke:#d64824;opacity:1}
.label{font-size:11px;fill:#374151;paint-order:stroke;stroke:#fff;stroke-width:4;stroke-linejoin:round;pointer-events:none}
.label.hot{font-weight:600;fill:#792b16;stroke:#fff8dd}
.box{position:absolute;box-sizing:border-box;width:210px;height:166px;padding:10px;border:2px solid #2f7d56;border-radius:6px;background:#fafbfc;cursor:grab;z-index:10;overflow:hidden;user-select:none}
.box.dragging{cursor:grabbing;opacity:.92;box-shadow:0 6px 18px rgba(0,0,0,.18)}
.box.open{border-color:#c67c18}
.box.selected{border-color:#d64824;border-width:3px;background:#fffceb}
.box.hidden-box,.box.cluster-hidden{display:none!important}
.box .hide-btn{position:absolute;right:4px;top:4px;width:18px;height:18px;line-height:16px;text-align:center;border-radius:9px;background:rgba(0,0,0,.06);cursor:pointer;font-size:13px;color:#56616f}
.box .hide-btn:hover{background:rgba(214,72,36,.18);color:#d64824}
.name{font-weight:600;font-size:13px;white-space:nowrap;overflow:hidden;text-overflow:ellipsis;padding-right:18px}
.number,.meta,.sizes,.routes{font-size:11px;color:#596370;overflow:hidden;text-overflow:ellipsis}
.count{font-size:11px;margin:3px 0;color:#2f7d56}
.open .count{color:#9b3a25}
table{width:100%;border-collapse:collapse;font-size:11px}
thead th{position:sticky;top:0;background:#fff;color:#56616f;border-bottom:1px solid #c3cbd5;padding:6px 8px;text-align:left;font-weight:600;z-index:2}
tbody td{padding:5px 8px;border-bottom:1px solid #e3e7ec;white-space:nowrap;overflow:hidden;text-overflow:ellipsis;max-width:120px}
tbody tr:nth-child(even){background:#fafbfc}
.opc-section td{position:sticky;top:27px;z-index:1;padding:6px 8px!important;background:#e8f1fb!important;color:#174f7d;font-size:11px;font-weight:700;border-top:1px solid #b8d0e6;border-bottom:1px solid #b8d0e6}
.opc-section.other td{position:static;background:#eef0f3!important;color:#56616f;border-color:#d5dae1}
.opc-row.filter-match td{background:#fff8d9;border-bottom-color:#eadb93}
.opc-row.filter-match td:first-child{box-shadow:inset 3px 0 #d89b00;font-weight:600}
.empty{color:#56616f;font-size:12px;font-style:italic;padding:12px}
.box.sphere{border-radius:50%;display:flex;flex-direction:column;align-items:center;justify-content:center;text-align:center;background:radial-gradient(circle at 35% 28%,#ffffff 0%,#f7fafc 58%,#d9e0e8 100%);border-color:#1b8b70;width:auto;height:auto}
.box.sphere.open{border-color:#b46e0b}
.box.sphere .name{font-size:12px;font-weight:600;padding-right:0}
.box.sphere .number{font-size:11px}
.box.sphere .count{margin:2px 0}
.box.sphere .meta,.box.sphere .sizes,.box.sphere .routes{display:none}
.box.sphere .hide-btn{display:none}
.box.sphere.dragging{cursor:grabbing}
.cluster-outline{position:absolute;border-radius:50%;border:2px dashed #4f7f9b;background:rgba(79,127,155,0.10);pointer-events:none;z-index:13}
.cluster-sphere{position:absolute;box-sizing:border-box;border-radius:50%;display:flex;flex-direction:column;align-items:center;justify-content:center;text-align:center;background:radial-gradient(circle at 36% 26%,#ffffff 0%,#e9f2f8 58%,#bfceda 100%);border:3px solid #4f7f9b;cursor:grab;z-index:14;user-select:none;overflow:hidden;padding:10px}
.cluster-sphere.selected{border-color:#b46e0b;border-width:4px;background:radial-gradient(circle at 36% 26%,#ffffff 0%,#fff3de 58%,#bfceda 100%)}
.cluster-sphere.dragging{cursor:grabbing;opacity:.94;box-shadow:0 8px 22px rgba(0,0,0,.22)}
.cluster-sphere .ct-title{font-weight:600;font-size:14px;color:#1f2833}
.cluster-sphere .ct-count{font-size:12px;font-weight:600;margin-top:3px}
.cluster-sphere .ct-count.open{color:#b46e0b}
.cluster-sphere .ct-count.done{color:#1b8b70}
.cluster-sphere .ct-preview{font-size:11px;color:#596370;margin-top:3px;max-height:42px;overflow:hidden}
.cluster-sphere .ct-list{font-size:10px;color:#1f2833;margin-top:6px;max-height:60%;overflow:auto;width:100%;padding:0 6px;box-sizing:border-box;text-align:left;line-height:1.5}
.cluster-sphere .ct-list .ct-row{white-space:nowrap;overflow:hidden;text-overflow:ellipsis;cursor:pointer;padding:1px 4px;border-radius:3px}
.cluster-sphere .ct-list .ct-row:hover{background:rgba(180,110,11,.14)}
.box.has-comment{padding-bottom:46px}
.box .comment{display:none;position:absolute;left:8px;right:8px;bottom:8px;box-sizing:border-box;padding:5px 7px;border-left:3px solid #7c3aed;border-radius:3px;background:#ede9fe;color:#4c1d95;font-size:10px;font-weight:600;font-style:italic;line-height:1.25;text-align:left;overflow:hidden;overflow-wrap:anywhere;display:-webkit-box;-webkit-box-orient:vertical;-webkit-line-clamp:2}
.box .comment:empty{display:none}
.box.sphere.has-comment{padding-bottom:10px}
.box.sphere .comment{position:static;display:-webkit-box;max-width:75%;margin-top:5px;padding:3px 7px;border-left:0;border-radius:9px;text-align:center}
.box.sphere .comment:empty{display:none}
.cluster-sphere .ct-comment{max-width:75%;margin-top:6px;padding:4px 8px;border-radius:10px;background:#ede9fe;color:#4c1d95;font-size:10px;font-weight:600;font-style:italic;line-height:1.25;text-align:center;max-height:38px;overflow:hidden}
.panel-comment{margin:10px 12px;padding:8px;background:#fff;border:1px solid #c3cbd5;border-radius:6px}
.panel-comment label{display:block;font-size:11px;color:#56616f;margin-bottom:4px;font-weight:600}
.panel-comment textarea{width:100%;box-sizing:border-box;border:1px solid #c3cbd5;border-radius:4px;padding:4px;font-size:12px;font-family:inherit;resize:vertical;min-height:54px}
.panel-comment .pc-counter{font-size:10px;color:#56616f;text-align:right;margin-top:2px}
#view-manager{display:none;align-items:center;gap:6px}
#view-manager.active{display:flex}
.view-name-prompt{display:none;position:fixed;top:50%;left:50%;transform:translate(-50%,-50%);background:#fff;border:1px solid #c3cbd5;border-radius:8px;padding:18px;box-shadow:0 8px 30px rgba(0,0,0,.3);z-index:1000}
.view-name-prompt.active{display:block}
.view-name-prompt input{padding:6px;border:1px solid #c3cbd5;border-radius:4px;width:240px;margin-top:8px}
.view-name-prompt .vp-buttons{margin-top:12px;text-align:right}
@media print{header,#panel,#panel-resizer{display:none}#layout{height:auto}#stage-wrap{overflow:visible;background:#fff} }
.printend{ }
</style>
</head>
<body>
<header>
<h1>OPC Pipe Bridge Overview</h1>
<div class=""hint"">Drag empty canvas to pan, wheel to zoom. Drag a box to move it; click the × on a box to hide it. Apply a filter to focus on specific drawings.</div>
<div class=""toolbar"">
  <div class=""filter-wrap"">
    <input id=""filterBox"" type=""text"" autocomplete=""off"" placeholder=""Filter (tag:OPC-001 line:6 tag:HR|HS NOT status:open)"" style=""width:260px"" title=""Filter drawings and OPCs. Field:value scopes to one field. Use | for OR inside a value. NOT excludes a token. Space-separated AND logic."">
    <div id=""filterSuggestions""></div>
  </div>
  <button id=""fieldsBtn"" title=""Browse fields"">Fields &#x25BE;</button>
  <button id=""filterHelpBtn"" title=""How to use the filter"" style=""font-weight:700;min-width:1.6em"">?</button>
  <label><input type=""checkbox"" id=""openOnlyChk""> Open only</label>
  <button id=""clearBtn"">Clear</button>
  <label>Line <select id=""labelMode""><option value=""MaxSize"">Max DN size</option><option value=""PipeTag"">Pipe tag</option><option value=""Both"">Both</option></select></label>
  <label>Layout <select id=""layoutMode""><option value=""DrawingNumber"">Drawing No.</option><option value=""PipeImportance"">Pipe Importance</option><option value=""BridgeClusters"">Bridge Clusters</option><option value=""OpenOpc"">Open OPCs</option><option value=""Manual"">Manual</option></select></label>
  <button id=""unhideBtn"" title=""Show all hidden drawings"">Show all</button>
  <div id=""view-manager"">
    <label>View <select id=""viewSelect""><option value="""">(none)</option></select></label>
    <button id=""saveViewBtn"" title=""Save current state as a view"">Save</button>
    <button id=""delViewBtn"" title=""Delete selected view"">Delete</button>
    <button id=""exportHtmlBtn"" title=""Export a new self-contained HTML with all saved views"">Export HTML</button>
    <button id=""exportPdfBtn"" title=""Print / PDF the current view"">PDF</button>
  </div>
</div>
</header>
<div id=""layout"">
  <div id=""panel"">
    <div id=""panel-head"">
      <div id=""panel-title"">Click a drawing or route</div>
      <div id=""panel-summary"">Selection details will show here.</div>
    </div>
    <div id=""panel-routes""></div>
    <div id=""panel-table""><div class=""empty"">Select a drawing or a connection line to see its lines.</div></div>
  </div>
  <div id=""panel-resizer"" role=""separator"" aria-orientation=""vertical"" title=""Drag to resize the details panel. Double-click to reset.""></div>
  <div id=""stage-wrap""><div id=""stage""></div></div>
</div>
<div id=""fieldsPopup"" class=""view-name-prompt""></div>
<div id=""filterHelpPopup"" class=""view-name-prompt"" style=""width:520px;max-height:80vh;overflow:auto"">
  <div style=""font-weight:600;margin-bottom:8px"">OPC Overview Filter</div>
  <div style=""font-size:13px;line-height:1.5;color:#1f2733"">
    <p style=""margin:8px 0 4px"">The filter narrows the drawings and OPC connectors shown.</p>
    <p style=""margin:8px 0 4px""><b>Tokens (AND logic)</b><br>
    Type space-separated words. Every token must match for an item to be shown.<br>
    Example: <code>6 steam</code> &rarr; keeps only items containing both &lsquo;6&rsquo; AND &lsquo;steam&rsquo;.</p>
    <p style=""margin:8px 0 4px""><b>Field-scoped tokens</b><br>
    Use <code>Field:value</code> to search inside one field only. Field names are matched case-insensitively and ignore spaces, underscores, and hyphens.<br>
    Example: <code>tag:OPC-001</code> &nbsp; <code>line:6""</code> &nbsp; <code>connectedto:P-002</code></p>
    <p style=""margin:8px 0 4px""><b>OR inside a value (|)</b><br>
    Separate alternatives with <code>|</code> to match when ANY alternative matches. Works in both scoped and unscoped tokens.<br>
    Example: <code>tag:HR|HS</code> &rarr; tag contains HR OR HS.<br>
    Example: <code>status:open|unconnected</code> &rarr; status is open OR unconnected.<br>
    Example: <code>HR|HS</code> (unscoped) &rarr; HR or HS anywhere.<br>
    Across tokens, AND logic still applies: <code>tag:HR|HS line:6</code> means (tag HR OR HS) AND (line contains 6).</p>
    <p style=""margin:8px 0 4px""><b>Exclude (NOT)</b><br>
    Prefix a token with <code>NOT</code> (case-insensitive) to exclude items that match it. Combines with Field:value and |.<br>
    Example: <code>NOT tag:OPC-001</code> &rarr; exclude any item whose tag contains OPC-001.<br>
    Example: <code>NOT steam</code> (unscoped) &rarr; exclude items containing &lsquo;steam&rsquo; anywhere.<br>
    Example: <code>NOT tag:HR|HS</code> &rarr; exclude items whose tag contains HR or HS.<br>
    Combines with AND: <code>line:6 NOT tag:OPC-001</code> keeps items on line 6 except OPC-001.</p>
    <p style=""margin:8px 0 4px""><b>Built-in fields</b><br>
    <code>tag</code> &mdash; OPC tag<br>
    <code>line</code> &mdash; line number / display title<br>
    <code>connector</code> &mdash; connector number<br>
    <code>origin</code> &mdash; origin / destination<br>
    <code>drawing</code> &mdash; drawing name, path, or drawing number<br>
    <code>drawingnumber</code> &mdash; drawing number only<br>
    <code>connectedto</code> &mdash; connected-to tag<br>
    <code>connecteddrawing</code> &mdash; connected-to drawing name<br>
    <code>flow</code> &mdash; flow direction icon<br>
    <code>status</code> &mdash; &lsquo;connected&rsquo; or &lsquo;open&rsquo;/&lsquo;unconnected&rsquo;<br>
    Any other Plant 3D property name works too (e.g. <code>Service:water</code>, <code>Area:6</code>).</p>
    <p style=""margin:8px 0 4px""><b>Discoverability</b><br>
    Click <b>Fields &#x25be;</b> to browse every available field. While typing, an autocomplete dropdown suggests matching field names and values.</p>
    <p style=""margin:8px 0 4px""><b>Where unscoped tokens search</b><br>
    Drawing name &amp; path, OPC tag, line number, connector number, origin/destination, drawing number, connected-to tag &amp; drawing name, and any connector property value.</p>
    <p style=""margin:8px 0 4px""><b>How a drawing is kept</b><br>
    A drawing stays visible when it matches all tokens itself, OR when at least one of its OPC connectors matches all tokens. A drawing that matches on its own keeps ALL of its connectors; otherwise only the matching connectors show.</p>
    <p style=""margin:8px 0 4px""><b>Tips</b><br>
    Matching is case-insensitive and matches anywhere in the text. Tokens cannot contain spaces (use multiple tokens instead). Click <b>Clear</b> to reset the filter.</p>
  </div>
  <div class=""vp-buttons""><button id=""filterHelpClose"">Close</button></div>
</div>
<div id=""namePrompt"" class=""view-name-prompt"">
  <div id=""namePromptLabel"" style=""font-weight:600"">Save view as</div>
  <input id=""namePromptInput"" type=""text"">
  <div class=""vp-buttons""><button id=""namePromptOk"">OK</button> <button id=""namePromptCancel"">Cancel</button></div>
</div>
<script>
const data = " + json + @";
const stageWrap = document.getElementById('stage-wrap');
const stage = document.getElementById('stage');
stage.innerHTML = '';
const svg = document.createElementNS('http://www.w3.org/2000/svg','svg');
stage.appendChild(svg);
const panelTitle = document.getElementById('panel-title');
const panelSummary = document.getElementById('panel-summary');
const panelRoutes = document.getElementById('panel-routes');
const panelTable = document.getElementById('panel-table');
const panel = document.getElementById('panel');
const panelResizer = document.getElementById('panel-resizer');
const boxById = new Map(data.boxes.map(b => [b.id, b]));
const routeDetailById = new Map(data.routes.map(r => [r.id, r]));

// ---- Resizable details panel ----
const PANEL_WIDTH_KEY = 'opc-overview-panel-width';
function clampPanelWidth(width){ return Math.max(260,Math.min(Math.min(800,window.innerWidth-240),width)); }
function setPanelWidth(width,persist){
  const next=clampPanelWidth(width);
  panel.style.width=next+'px';
  if(persist){
    try{localStorage.setItem(PANEL_WIDTH_KEY,String(Math.round(next)));}
    catch(e){}
  }
}
try{
  const savedWidth=Number(localStorage.getItem(PANEL_WIDTH_KEY));
  if(Number.isFinite(savedWidth)&&savedWidth>0)setPanelWidth(savedWidth,false);
}catch(e){}
panelResizer.addEventListener('pointerdown',ev=>{
  if(ev.button!==0)return;
  ev.preventDefault();ev.stopPropagation();
  panelResizer.classList.add('dragging');
  panelResizer.setPointerCapture(ev.pointerId);
  const startX=ev.clientX,startWidth=panel.getBoundingClientRect().width;
  const move=e=>setPanelWidth(startWidth+e.clientX-startX,false);
  const up=e=>{
    setPanelWidth(panel.getBoundingClientRect().width,true);
    panelResizer.classList.remove('dragging');
    panelResizer.releasePointerCapture(e.pointerId);
    panelResizer.removeEventListener('pointermove',move);
    panelResizer.removeEventListener('pointerup',up);
    panelResizer.removeEventListener('pointercancel',up);
  };
  panelResizer.addEventListener('pointermove',move);
  panelResizer.addEventListener('pointerup',up);
  panelResizer.addEventListener('pointercancel',up);
});
panelResizer.addEventListener('dblclick',()=>setPanelWidth(360,true));
window.addEventListener('resize',()=>setPanelWidth(panel.getBoundingClientRect().width,false));

// ---- Pan / zoom (infinite canvas) ----
let panX = 0, panY = 0, zoom = 1;
function applyTransform(){ stage.style.transform = `translate(${panX}px,${panY}px) scale(${zoom})`; }
function setStageSize(){
  let maxR = 0, maxB = 0;
  for (const b of data.boxes){ maxR = Math.max(maxR, b.x + b.width + 80); maxB = Math.max(maxB, b.y + b.height + 80); }
  const w = Math.max(maxR, data.canvasWidth || 1200), h = Math.max(maxB, data.canvasHeight || 800);
  stage.style.width = w + 'px'; stage.style.height = h + 'px';
  svg.setAttribute('width', w); svg.setAttribute('height', h);
}
setStageSize(); applyTransform();

stageWrap.addEventListener('mousedown', (ev) => {
  if (ev.target !== stageWrap && ev.target !== stage) return;
  if (ev.button !== 0) return;
  ev.preventDefault();
  let last = ev.clientX, lastY = ev.clientY;
  stageWrap.classList.add('panning');
  function move(e){ panX += e.clientX - last; panY += e.clientY - lastY; last = e.clientX; lastY = e.clientY; applyTransform(); }
  function up(){ stageWrap.classList.remove('panning'); document.removeEventListener('mousemove', move); document.removeEventListener('mouseup', up); }
  document.addEventListener('mousemove', move); document.addEventListener('mouseup', up);
});
stageWrap.addEventListener('wheel', (ev) => {
  ev.preventDefault();
  const rect = stageWrap.getBoundingClientRect();
  const mx = ev.clientX - rect.left, my = ev.clientY - rect.top;
  const factor = ev.deltaY < 0 ? 1.12 : 1/1.12;
  const nz = Math.max(0.2, Math.min(4, zoom * factor));
  panX = mx - (mx - panX) * (nz / zoom);
  panY = my - (my - panY) * (nz / zoom);
  zoom = nz; applyTransform();
}, { passive:false });

// ---- Filter (port of C# VisibleDrawings / ParseFilterTerms) ----
const filterInput = document.getElementById('filterBox');
const openOnlyChk = document.getElementById('openOnlyChk');
let filterText = (data.currentView && data.currentView.filter) || '';
let openOnly = !!(data.currentView && data.currentView.openOnly);
filterInput.value = filterText; openOnlyChk.checked = openOnly;
const hidden = new Set((data.currentView && data.currentView.hiddenIds) || []);

function hashPath(p){ let h=0; for(let i=0;i<p.length;i++){h=((h*31)|0)+p.charCodeAt(i);h|=0;} return Math.abs(h); }
function normalizeField(f){ return (f||'').replace(/[ _-]/gi,'').toLowerCase(); }

function tokenize(t){
  const raw = (t||'').split(/[ \t]+/).map(s=>s.trim()).filter(s=>s.length>0);
  const out = [];
  for (let i=0;i<raw.length;i++){
    if (raw[i].toUpperCase()==='NOT' && i+1<raw.length){ out.push('NOT '+raw[i+1]); i++; }
    else out.push(raw[i]);
  }
  return out;
}
function splitAlternatives(v){ const ps=(v||'').split('|').map(s=>s.trim()).filter(s=>s.length>0); return ps.length?ps:[v||'']; }
function parseTerm(tok){
  let negated = false;
  // Leading ""NOT"" (case-insensitive) negates the token.
  if (tok.length >= 4 && tok.slice(0,3).toUpperCase()==='NOT' && (tok.length===3 || /\s/.test(tok[3]) || tok[3]===':')){
    negated = true; tok = tok.slice(3).replace(/^\s+/,'').replace(/^:+/,'');
    if (!tok.length) return { field: null, values: [''], negated: true };
  }
  const i = tok.indexOf(':');
  if (i > 0 && i === tok.length-1) return null;
  if (i <= 0) return { field: null, values: splitAlternatives(tok), negated };
  const f = tok.slice(0,i).trim(), v = tok.slice(i+1).trim();
  if (f && !v) return null;
  if (!f) return { field: null, values: splitAlternatives(tok), negated };
  return { field: f, values: splitAlternatives(v), negated };
}
function parseTerms(t){ return tokenize(t).map(parseTerm).filter(Boolean); }

function ciContains(a,b){ return (a||'').toLowerCase().indexOf((b||'').toLowerCase()) !== -1; }

function fieldValues(opc, field){
  const n = normalizeField(field);
  if (n==='tag') return [opc.tag||''];
  if (n==='line'||n==='linenumber'||n==='displaytitle') return [opc.lineNumber||'', opc.displayTitle||''];
  if (n==='connector'||n==='connectornumber') return [opc.connectorNumber||''];
  if (n==='origin'||n==='destination'||n==='originordestination') return [opc.originOrDestination||''];
  if (n==='drawing'||n==='drawingname'||n==='dwg') return [opc.drawingName||'', opc.drawingPath||'', opc.drawingNumber||''];
  if (n==='drawingnumber') return [opc.drawingNumber||''];
  if (n==='connectedto'||n==='connectedtotag') return [opc.connectedToTag||''];
  if (n==='connecteddrawing'||n==='connectedtodrawing'||n==='connectedtodrawingname') return [opc.connectedToDrawing||''];
  if (n==='flow'||n==='flowdirection') return [opc.flowDirection||''];
  if (n==='status'||n==='connected') return [opc.isConnected?'connected':'open', opc.isConnected?'connected':'unconnected'];
  const out=[];
  for (const k in opc.properties){ if (normalizeField(k)===n) out.push(opc.properties[k]||''); }
  return out;
}

const filterSuggestions = document.getElementById('filterSuggestions');
let visibleSuggestions = [];
let activeSuggestion = -1;

function currentFilterFragment(){
  const text=filterInput.value||'', caret=filterInput.selectionStart??text.length;
  const start=text.lastIndexOf(' ',Math.max(0,caret-1))+1;
  const fragment=text.slice(start,caret);
  const colon=fragment.indexOf(':');
  if(colon>=0){
    const value=fragment.slice(colon+1);
    const pipe=value.lastIndexOf('|');
    return {kind:'value',field:fragment.slice(0,colon),typed:value.slice(pipe+1),start:start+colon+1+(pipe>=0?pipe+1:0),caret};
  }
  return {kind:'field',typed:fragment,start,caret};
}

function buildFilterSuggestions(){
  const fragment=currentFilterFragment();
  if(fragment.kind==='value'){
    const found=new Map();
    for(const opcs of Object.values(data.boxOpcs||{})){
      for(const opc of opcs){
        for(const value of fieldValues(opc,fragment.field)){
          const clean=(value||'').trim();
          if(clean && ciContains(clean,fragment.typed) && !found.has(clean.toLowerCase()))
            found.set(clean.toLowerCase(),clean);
        }
      }
    }
    return [...found.values()].sort((a,b)=>a.localeCompare(b,undefined,{numeric:true,sensitivity:'base'})).slice(0,30);
  }
  return (data.filterFields||[])
    .filter(f=>!fragment.typed || ciContains(f.field,fragment.typed) || ciContains(f.description,fragment.typed))
    .slice(0,30)
    .map(f=>({field:f.field,label:f.field+':  ('+f.description+')'}));
}

function renderFilterSuggestions(){
  visibleSuggestions=buildFilterSuggestions();
  activeSuggestion=-1;
  filterSuggestions.innerHTML='';
  for(const suggestion of visibleSuggestions){
    const row=document.createElement('div');
    row.className='filter-suggestion';
    row.textContent=typeof suggestion==='string'?suggestion:suggestion.label;
    row.title=row.textContent;
    row.addEventListener('mousedown',ev=>{ev.preventDefault();acceptFilterSuggestion(suggestion);});
    filterSuggestions.appendChild(row);
  }
  filterSuggestions.classList.toggle('active',visibleSuggestions.length>0 && document.activeElement===filterInput);
}

function acceptFilterSuggestion(suggestion){
  const fragment=currentFilterFragment();
  const value=typeof suggestion==='string'?suggestion:suggestion.field+':';
  filterInput.setRangeText(value,fragment.start,fragment.caret,'end');
  filterText=filterInput.value;
  renderVisibility(); render(); renderPanel();
  filterInput.focus();
  if(fragment.kind==='field') renderFilterSuggestions();
  else filterSuggestions.classList.remove('active');
}

function setActiveSuggestion(index){
  if(!visibleSuggestions.length)return;
  activeSuggestion=(index+visibleSuggestions.length)%visibleSuggestions.length;
  [...filterSuggestions.children].forEach((el,i)=>el.classList.toggle('active',i===activeSuggestion));
  filterSuggestions.children[activeSuggestion]?.scrollIntoView({block:'nearest'});
}

function rowContainsPositive(opc, term){
  if (!term.field){
    const o = opc;
    return term.values.some(value =>
      ciContains(o.drawingName, value) || ciContains(o.drawingPath, value)
      || ciContains(o.tag, value) || ciContains(o.lineNumber, value)
      || ciContains(o.connectorNumber, value) || ciContains(o.originOrDestination, value)
      || ciContains(o.drawingNumber, value) || ciContains(o.connectedToTag, value)
      || ciContains(o.connectedToDrawing, value)
      || Object.values(o.properties||{}).some(v => ciContains(v, value)));
  }
  const vs = fieldValues(opc, term.field);
  const isStatus = ['status','connected'].includes(normalizeField(term.field));
  return term.values.some(vv => vs.some(v => isStatus ? (v||'').toLowerCase().startsWith((vv||'').toLowerCase()) : ciContains(v, vv)));
}
function rowContains(opc, term){
  const pos = rowContainsPositive(opc, term);
  return term.negated ? !pos : pos;
}
function termIsDrawingLevel(t){
  if (!t.field) return true;
  const n = normalizeField(t.field);
  return n==='drawing'||n==='drawingname'||n==='dwg'||n==='drawingnumber';
}
function drawingContainsPositive(d, t){
  if (!t.field) return t.values.some(v => ciContains(d.name,v)||ciContains(d.path,v));
  const n = normalizeField(t.field);
  if (n==='drawing'||n==='drawingname'||n==='dwg') return t.values.some(v => ciContains(d.name,v)||ciContains(d.path,v));
  return false;
}
function drawingMatches(d, terms){
  if (terms.length===0) return true;
  // Short-circuit only when every term is drawing-level; otherwise the
  // drawing alone cannot satisfy the filter and connector matching runs.
  for (const t of terms){
    if (!termIsDrawingLevel(t)) return false;
    const pos = drawingContainsPositive(d, t);
    if (t.negated ? pos : !pos) return false;
  }
  return true;
}

let visibleOpcRowIds = new Set();
function computeVisibleBoxes(){
  const terms = parseTerms(filterText);
  const hasFilter = terms.length>0 || openOnly;
  const result = [];
  const matchingRows = new Set();
  for (const b of data.boxes){
    if (hidden.has(b.id)) continue;
    const opcs = data.boxOpcs[b.id] || [];
    if (opcs.length===0) continue;
    if (!hasFilter){
      result.push(b.id);
      for (const o of opcs) matchingRows.add(o.rowId);
      continue;
    }
    const dm = drawingMatches(b, terms);
    let any = false;
    for (const o of opcs){
      o._boxId = b.id;
      const rowMatch = terms.length===0 || dm || terms.every(t => rowContains(o, t));
      const ok = (!openOnly || !o.isConnected) && rowMatch;
      if (ok){ any = true; matchingRows.add(o.rowId); }
    }
    if (dm || any) result.push(b.id);
  }

  // Keep the directly connected counterpart of every matching OPC visible.
  // Use a snapshot of direct matches so this expands exactly one hop and
  // does not pull the entire connected network into the filtered view.
  if(hasFilter){
    const directRows=new Set(matchingRows);
    for(const c of data.connections){
      if(!Array.isArray(c.pairs))continue;
      let routeAffected=false;
      for(const p of c.pairs){
        if(directRows.has(p.fromRowId)||directRows.has(p.toRowId)){
          matchingRows.add(p.fromRowId);
          matchingRows.add(p.toRowId);
          routeAffected=true;
        }
      }
      if(routeAffected){
        if(!hidden.has(c.from))result.push(c.from);
        if(!hidden.has(c.to))result.push(c.to);
      }
    }
  }
  visibleOpcRowIds = matchingRows;
  return new Set(result);
}
function connectionMatchesFilter(c){
  // Older exports did not include connector-pair IDs; retain their drawing-level behavior.
  if (!Array.isArray(c.pairs)) return true;
  return c.pairs.some(p => visibleOpcRowIds.has(p.fromRowId) && visibleOpcRowIds.has(p.toRowId));
}
function visibleRoutePairs(r){
  return (r?.pairs || []).filter(p =>
    visibleOpcRowIds.has(p.fromRowId) && visibleOpcRowIds.has(p.toRowId));
}

// ---- Box DOM ----
const boxEls = new Map();
const isClusterMap0 = String(data.layout).toLowerCase()==='clustermap';
let layoutMode = (data.currentView && data.currentView.layoutMode) || data.layout || 'DrawingNumber';
let labelMode = (data.currentView && data.currentView.labelMode) || data.labelMode || 'MaxSize';
const validModes = { MaxSize:'maxSize', PipeTag:'pipeTag', Both:'both' };

function isSphereMode(){ const m = String(layoutMode).toLowerCase(); return m==='bridgeclusters' || m==='clustermap'; }

function buildBoxes(){
  stage.querySelectorAll('.box').forEach(el => el.remove());
  boxEls.clear();
  for (const b of data.boxes){
    const div = document.createElement('div');
    const sph = isSphereMode();
    div.className = 'box' + (b.unconnected>0?' open':'') + (sph?' sphere':'');
    div.dataset.id = b.id;
    div.title = b.path;
    div.style.left = b.x + 'px'; div.style.top = b.y + 'px';
    const comment = effectiveComment(b.id, b.comment);
    div.classList.toggle('has-comment', !!comment);
    if (sph){
      const d = Math.min(b.width, b.height);
      div.style.width = d+'px'; div.style.height = d+'px';
      div.innerHTML = '<div class=""name""></div><div class=""number""></div><div class=""count""></div><div class=""comment""></div>';
      div.querySelector('.name').textContent = b.name;
      div.querySelector('.number').textContent = b.number;
      div.querySelector('.count').textContent = b.total.toLocaleString()+' OPC / '+b.unconnected.toLocaleString()+' open';
      div.querySelector('.comment').textContent = comment;
      div.querySelector('.comment').title = comment;
    } else {
      div.innerHTML = '<div class=""hide-btn"" title=""Hide this drawing"">&times;</div><div class=""name""></div><div class=""number""></div><div class=""count""></div><div class=""meta""></div><div class=""sizes""></div><div class=""routes""></div><div class=""comment""></div>';
      div.querySelector('.name').textContent = b.name;
      div.querySelector('.number').textContent = b.number;
      div.querySelector('.count').textContent = b.total.toLocaleString()+' OPC / '+b.unconnected.toLocaleString()+' open';
      div.querySelector('.meta').textContent = 'Largest '+b.largest+' | Bridge score '+Math.round(b.score);
      div.querySelector('.sizes').textContent = 'Sizes: '+b.sizeMix;
      div.querySelector('.routes').textContent = b.routes;
      div.querySelector('.comment').textContent = comment;
      div.querySelector('.comment').title = comment;
      div.querySelector('.hide-btn').addEventListener('click', (ev) => { ev.stopPropagation(); hideBox(b.id); });
    }
    div.addEventListener('click', (ev) => { ev.stopPropagation(); if (didDrag){ didDrag=false; return; } selected = selected===b.id?'':b.id; selectedRoute=''; selectedCluster=''; render(); renderPanel(); });
    div.addEventListener('mousedown', (ev) => {
      if (ev.button!==0) return; ev.preventDefault(); ev.stopPropagation();
      dragBox = div; dragId = b.id;
      const r = div.getBoundingClientRect();
      dragOffsetX = (ev.clientX - r.left)/zoom; dragOffsetY = (ev.clientY - r.top)/zoom;
      didDrag = false; div.classList.add('dragging');
      document.addEventListener('mousemove', onDragMove); document.addEventListener('mouseup', onDragUp);
    });
    stage.appendChild(div); boxEls.set(b.id, div);
  }
}

function hideBox(id){
  hidden.add(id);
  renderVisibility(); render(); renderPanel();
}
function unhideAll(){ hidden.clear(); renderVisibility(); render(); renderPanel(); }
document.getElementById('unhideBtn').addEventListener('click', unhideAll);

function renderVisibility(){
  const vis = computeVisibleBoxes();
  for (const b of data.boxes){
    const el = boxEls.get(b.id);
    if (!el) continue;
    el.classList.toggle('hidden-box', !vis.has(b.id) || hidden.has(b.id));
  }
  // Hide lines where either end is hidden or filtered out.
  for (const c of data.connections){
    const aVis = vis.has(c.from) && !hidden.has(c.from);
    const bVis = vis.has(c.to) && !hidden.has(c.to);
    const el = svg.querySelector('[data-route=""'+c.id+'""]');
    const lbl = svg.querySelector('[data-routelabel=""'+c.id+'""]');
    const disp = (aVis && bVis && connectionMatchesFilter(c)) ? '' : 'none';
    if (el) el.style.display = disp;
    if (lbl) lbl.style.display = disp;
  }
}

// ---- Connections / render ----
let selected = '', selectedRoute = '', selectedCluster = '';
function render(){
  svg.innerHTML = '';
  refreshClusters();
  const vis = computeVisibleBoxes();
  // Map each box to its collapsed cluster (multi-drawing, not expanded).
  const collapsedOf = new Map();
  for (const cl of clusters){
    if (cl.drawings.length <= 1) continue;
    if (cl.id === selectedCluster) continue;
    for (const did of cl.drawings) collapsedOf.set(did, cl);
  }
  // First pass: compute raw endpoints for every visible connection.
  const segs = [];
  for (const c of data.connections){
    const aVis = vis.has(c.from) && !hidden.has(c.from);
    const bVis = vis.has(c.to) && !hidden.has(c.to);
    if (!aVis || !bVis || !connectionMatchesFilter(c)) continue;
    const cFrom = collapsedOf.get(c.from);
    const cTo = collapsedOf.get(c.to);
    // Skip internal routes within the same collapsed cluster.
    if (cFrom && cTo && cFrom.id === cTo.id) continue;
    // Compute line endpoints — redirect to collapsed-cluster sphere edges.
    let sx, sy, ex, ey;
    if (!cFrom && !cTo){
      sx = c.x1; sy = c.y1; ex = c.x2; ey = c.y2;
    } else {
      const fb = boxById.get(c.from), tb = boxById.get(c.to);
      const fc = cFrom ? [cFrom.x + cFrom.width/2, cFrom.y + cFrom.height/2] : [fb.x + fb.width/2, fb.y + fb.height/2];
      const tc = cTo ? [cTo.x + cTo.width/2, cTo.y + cTo.height/2] : [tb.x + tb.width/2, tb.y + tb.height/2];
      if (cFrom){
        const r = { x: cFrom.x, y: cFrom.y, width: cFrom.width, height: cFrom.height };
        const [px, py] = circleEdgePoint(r, tc[0], tc[1]);
        const [ox, oy] = offsetFromEdge([px, py], fc, 4);
        sx = ox; sy = oy;
      } else if (isSphereMode()){
        const r = { x: fb.x, y: fb.y, width: fb.width, height: fb.height };
        const [px, py] = circleEdgePoint(r, tc[0], tc[1]);
        const [ox, oy] = offsetFromEdge([px, py], fc, 4);
        sx = ox; sy = oy;
      } else { sx = c.x1; sy = c.y1; }
      if (cTo){
        const r = { x: cTo.x, y: cTo.y, width: cTo.width, height: cTo.height };
        const [px, py] = circleEdgePoint(r, fc[0], fc[1]);
        const [ox, oy] = offsetFromEdge([px, py], tc, 4);
        ex = ox; ey = oy;
      } else if (isSphereMode()){
        const r = { x: tb.x, y: tb.y, width: tb.width, height: tb.height };
        const [px, py] = circleEdgePoint(r, fc[0], fc[1]);
        const [ox, oy] = offsetFromEdge([px, py], tc, 4);
        ex = ox; ey = oy;
      } else { ex = c.x2; ey = c.y2; }
    }
    segs.push({ c, sx, sy, ex, ey });
  }
  // Group by shared visual endpoints and fan overlapping lines apart perpendicular to their direction.
  const FAN_SPACING = 8;
  const fanBuckets = new Map();
  for (let i = 0; i < segs.length; i++){
    const s = segs[i];
    const key = Math.round(s.sx)+'|'+Math.round(s.sy)+'|'+Math.round(s.ex)+'|'+Math.round(s.ey);
    if (!fanBuckets.has(key)) fanBuckets.set(key, []);
    fanBuckets.get(key).push(i);
  }
  for (const idxs of fanBuckets.values()){
    if (idxs.length <= 1) continue;
    const n = idxs.length;
    for (let j = 0; j < n; j++){
      const s = segs[idxs[j]];
      const dx = s.ex - s.sx, dy = s.ey - s.sy;
      const len = Math.hypot(dx, dy);
      if (len < 0.001) continue;
      const nx = -dy / len, ny = dx / len;
      const off = (j - (n - 1) / 2) * FAN_SPACING;
      s.sx += nx * off; s.sy += ny * off;
      s.ex += nx * off; s.ey += ny * off;
    }
  }
  // Second pass: render lines and labels with adjusted endpoints.
  for (const { c, sx, sy, ex, ey } of segs){
    const lx = (sx + ex) / 2, ly = (sy + ey) / 2;
    const hot = (selected && (c.from===selected || c.to===selected)) || c.id===selectedRoute;
    const line = document.createElementNS('http://www.w3.org/2000/svg','line');
    line.setAttribute('x1', sx); line.setAttribute('y1', sy); line.setAttribute('x2', ex); line.setAttribute('y2', ey);
    line.setAttribute('stroke-width', hot ? Math.max(4.5, c.stroke+1.5) : c.stroke);
    line.setAttribute('stroke', hot ? '#d64824' : c.color);
    if (c.unknown) line.setAttribute('stroke-dasharray','4 3');
    line.setAttribute('class', hot ? 'line hot' : 'line');
    line.setAttribute('pointer-events','stroke');
    line.dataset.route = c.id;
    line.addEventListener('click', (ev) => { ev.stopPropagation(); selectedRoute = selectedRoute===c.id?'':c.id; selected=''; render(); renderPanel(); });
    svg.appendChild(line);
    const text = document.createElementNS('http://www.w3.org/2000/svg','text');
    text.setAttribute('x', lx); text.setAttribute('y', ly-8); text.setAttribute('text-anchor','middle');
    text.setAttribute('class', hot ? 'label hot' : 'label');
    text.dataset.routelabel = c.id;
    text.textContent = (c.labels && c.labels[validModes[labelMode]]) || c.label;
    svg.appendChild(text);
  }
  document.querySelectorAll('.box').forEach(b => b.classList.toggle('selected', b.dataset.id===selected));
  renderClusters();
}

function renderPanel(){
  panelRoutes.innerHTML = '';
  const tid = commentTargetId();
  if (tid){
    const isCluster = clusterById.has(tid) && clusterById.get(tid).drawings.length > 1;
    const baked = (boxById.get(tid) && boxById.get(tid).comment) || (clusterById.get(tid) && clusterById.get(tid).comment) || '';
    const cur = effectiveComment(tid, baked);
    let pc = document.getElementById('panelComment');
    if (!pc){
      pc = document.createElement('div'); pc.id='panelComment'; pc.className='panel-comment';
      pc.innerHTML = '<label></label><div class=""pc-combined""></div><textarea id=""panelCommentInput"" maxlength=""150""></textarea><div class=""pc-counter""></div>';
      panelTable.parentElement.insertBefore(pc, panelTable);
      const ta = pc.querySelector('textarea');
      const ctr = pc.querySelector('.pc-counter');
      ta.addEventListener('input', () => {
        ctr.textContent = ta.value.length+'/150';
        const id = commentTargetId();
        const value = ta.value;
        clearTimeout(commentSaveTimer);
        commentSaveTimer = setTimeout(() => setComment(id, value), 120);
      });
      ta.addEventListener('change', () => {
        clearTimeout(commentSaveTimer);
        setComment(commentTargetId(), ta.value);
      });
    }
    const label = pc.querySelector('label');
    const combined = pc.querySelector('.pc-combined');
    label.textContent = isCluster ? 'Cluster comment (max 150)' : 'Comment (max 150)';
    if (isCluster){
      const members = clusterById.get(tid).drawings.map(id => boxById.get(id)).filter(Boolean);
      const merged = combinedClusterComment(members, tid);
      combined.textContent = 'Combined: ' + (merged || '(none)');
      combined.style.display = '';
      combined.style.cssText = 'font-size:11px;font-style:italic;color:#6b4a1f;margin-bottom:6px;white-space:pre-wrap;max-height:60px;overflow:auto';
    } else {
      combined.style.display = 'none';
    }
    pc.querySelector('textarea').value = cur;
    pc.querySelector('.pc-counter').textContent = cur.length+'/150';
    pc.style.display = '';
  } else {
    const pc = document.getElementById('panelComment');
    if (pc) pc.style.display = 'none';
  }
  if (selectedCluster && !selected && !selectedRoute){ if (renderPanelForCluster()) return; }
  if (selected && !selectedRoute){
    computeVisibleBoxes();
    const linked = data.connections.filter(c =>
      (c.from===selected || c.to===selected) && connectionMatchesFilter(c));
    for (const c of linked){
      const r = routeDetailById.get(c.id); if (!r) continue;
      const pairs = visibleRoutePairs(r);
      const a = document.createElement('span'); a.className='route-link';
      a.textContent = r.title+' ('+pairs.length+')'; a.title = r.summary;
      a.addEventListener('click', () => { selectedRoute=c.id; render(); renderPanel(); });
      panelRoutes.appendChild(a);
    }
  }
  if (selectedRoute){
    const r = routeDetailById.get(selectedRoute);
    if (!r){ panelTitle.textContent='Route'; panelSummary.textContent=''; panelTable.innerHTML='<div class=""empty"">Route not found.</div>'; return; }
    computeVisibleBoxes();
    const pairs = visibleRoutePairs(r);
    panelTitle.textContent = r.title; panelSummary.textContent = pairs.length+' filtered paired line(s).';
    panelTable.innerHTML = renderTable(['Line','Size','Drawing','From','To','Connector','Status'],
      pairs.map(p => [p.line,p.size,p.drawing,p.from,p.to,p.connector,p.status]));
    return;
  }
  if (selected){
    const b = boxById.get(selected);
    const opcs = (data.boxOpcs[selected]||[]).map(o => { o._boxId = selected; return o; });
    computeVisibleBoxes();
    const hasActiveFilter = parseTerms(filterText).length>0 || openOnly;
    const filteredCount = hasActiveFilter ? opcs.filter(o => visibleOpcRowIds.has(o.rowId)).length : 0;
    panelTitle.textContent = b ? b.name : 'Drawing';
    panelSummary.textContent = b
      ? (hasActiveFilter ? filteredCount.toLocaleString()+' affected / ' : '')+
        b.total.toLocaleString()+' OPC / '+b.unconnected.toLocaleString()+' open'
      : '';
    panelTable.innerHTML = opcs.length===0
      ? '<div class=""empty"">No OPC connectors in this drawing.</div>'
      : renderOpcTable(opcs, hasActiveFilter ? visibleOpcRowIds : null);
    return;
  }
  panelTitle.textContent = 'Click a drawing or route';
  panelSummary.textContent = 'Selection details will show here.';
  panelTable.innerHTML = '<div class=""empty"">Select a drawing or a connection line to see its lines.</div>';
}

// Renders the per-drawing OPC table, including pipeline group columns
// (Area, Spec, Insulation, HeatTracing, Group) and an expandable row that
// exposes every PipeLineGroup.* / PipeLine.* property bag value so the user
// can search/filter on insulation, heat tracing, area, spec, and all other
// properties directly in the exported HTML.
function groupVal(o, names){
  for (const n of names){
    if (o.groupProperties){
      for (const k in o.groupProperties){ if (normalizeField(k)===normalizeField(n)) { const v=o.groupProperties[k]; if (v) return v; } }
    }
    if (o.properties){
      for (const k in o.properties){ if (normalizeField(k)===normalizeField(n)) { const v=o.properties[k]; if (v) return v; } }
    }
  }
  return '';
}
function renderOpcTable(opcs, matchingRowIds){
  const headers = ['Line','Size','From','To','Connector','Status','Group','Area','Spec','Insulation','HeatTracing','Props'];
  let h = '<table><thead><tr>';
  for (const x of headers) h += '<th>'+escapeHtml(x)+'</th>';
  h += '</tr></thead><tbody>';
  function appendRows(rows,isMatch){
    for (const o of rows){
      const group = groupVal(o, ['PipeLineGroup.Tag','PipeLineGroupTag','Tag']);
      const area = groupVal(o, ['PipeLineGroup.Area','Area','PipeLineGroupArea']);
      const spec = groupVal(o, ['PipeLineGroup.NominalSpec','PipeLineGroupNominalSpec','PipeLineGroup.Spec','PipeLineGroupSpec','Spec']) || o.properties && o.properties['PipeLineSpec'] || '';
      const ins = groupVal(o, ['PipeLineGroup.Insulation','Insulation','PipeLineGroupInsulation','PipeLineGroup.InsulationType','PipeLineGroupInsulationType']);
      const ht  = groupVal(o, ['PipeLineGroup.HeatTracing','HeatTracing','PipeLineGroupHeatTracing','PipeLineGroup.HeatTracingType','PipeLineGroupHeatTracingType']);
      const propsCount = Object.keys(o.groupProperties||{}).length + Object.keys(o.pipeLineProperties||{}).length;
      const cells = [o.line,o.size,o.from,o.to,o.connector,o.status,group,area,spec,ins,ht, propsCount>0 ? propsCount+'' : ''];
      h += '<tr class=""opc-row'+(isMatch?' filter-match':'')+'"" data-opc-tag=""'+escapeHtml(o.tag||'')+'"">';
      for (const c of cells) h += '<td title=""'+escapeHtml(c)+'"">'+escapeHtml(c)+'</td>';
      h += '</tr>';
      if (propsCount > 0){
        h += '<tr class=""opc-props-row"" style=""display:none""><td colspan=""'+headers.length+'"">';
        h += renderPropsBag(o.groupProperties, 'PipeLineGroup') + renderPropsBag(o.pipeLineProperties, 'PipeLine');
        h += '</td></tr>';
      }
    }
  }
  if(matchingRowIds){
    const matches=opcs.filter(o=>matchingRowIds.has(o.rowId));
    const others=opcs.filter(o=>!matchingRowIds.has(o.rowId));
    h+='<tr class=""opc-section""><td colspan=""'+headers.length+'"">Filter-affected lines ('+matches.length+')</td></tr>';
    appendRows(matches,true);
    if(matches.length===0)h+='<tr><td colspan=""'+headers.length+'"" class=""empty"">No lines in this drawing match the filter.</td></tr>';
    if(others.length){
      h+='<tr class=""opc-section other""><td colspan=""'+headers.length+'"">Other lines ('+others.length+')</td></tr>';
      appendRows(others,false);
    }
  }else{
    appendRows(opcs,false);
  }
  h += '</tbody></table>';
  // Attach click-to-expand handlers after insertion.
  setTimeout(() => {
    const rows = panelTable.querySelectorAll('tr.opc-row');
    rows.forEach(row => {
      row.style.cursor = 'pointer';
      row.addEventListener('click', () => {
        const next = row.nextElementSibling;
        if (next && next.classList.contains('opc-props-row'))
          next.style.display = next.style.display === 'none' ? '' : 'none';
      });
    });
  }, 0);
  return h;
}
function renderPropsBag(bag, label){
  if (!bag) return '';
  const keys = Object.keys(bag).sort();
  if (keys.length === 0) return '';
  let h = '<div style=""margin:4px 0""><span style=""font-weight:600;color:#1a6bb5"">'+escapeHtml(label)+' properties</span><div style=""display:flex;flex-wrap:wrap;gap:4px 14px;margin-top:3px"">';
  for (const k of keys){
    h += '<span style=""white-space:nowrap""><span style=""color:#56616f"">'+escapeHtml(k.replace(/^PipeLineGroup\.|^PipeLine\./,''))+':</span> <b>'+escapeHtml(bag[k])+'</b></span>';
  }
  h += '</div></div>';
  return h;
}

function renderTable(headers, rows){
  let h = '<table><thead><tr>';
  for (const x of headers) h += '<th>'+escapeHtml(x)+'</th>';
  h += '</tr></thead><tbody>';
  for (const row of rows){ h+='<tr>'; for (const c of row) h += '<td title=""'+escapeHtml(c)+'"">'+escapeHtml(c)+'</td>'; h+='</tr>'; }
  h += '</tbody></table>'; return h;
}
function escapeHtml(s){ return String(s==null?'':s).replace(/[&<>""']/g, c=>({'&':'&amp;','<':'&lt;','>':'&gt;','""':'&quot;',""'"":'&#39;'}[c])); }

// ---- Comments (per-project localStorage, overrides baked-in values) ----
const COMMENT_KEY = 'opc-overview-comments';
let commentStore = {};
let commentSaveTimer = 0;
try { commentStore = JSON.parse(localStorage.getItem(COMMENT_KEY) || '{}') || {}; } catch(e){ commentStore = {}; }
function saveCommentStore(){ try { localStorage.setItem(COMMENT_KEY, JSON.stringify(commentStore)); } catch(e){} }
function effectiveComment(id, baked){ const v = commentStore[id]; if (v !== undefined) return v || ''; return baked || ''; }
function combinedClusterComment(members, clusterId){
  const parts = [];
  const own = effectiveComment(clusterId, '');
  if (own) parts.push(own);
  for (const m of (members||[])){
    const c = effectiveComment(m.id, m.comment);
    if (c && !parts.some(p => p.toLowerCase() === c.toLowerCase())) parts.push(c);
  }
  return parts.join(' | ');
}
function setComment(id, value){
  if (!id) return;
  const t = (value || '').slice(0,150);
  if (t.length === 0) delete commentStore[id]; else commentStore[id] = t;
  saveCommentStore();
  rebuildBoxesAndClusters();
  render(); renderPanel();
}
function commentTargetId(){
  if (selectedCluster && clusterById.has(selectedCluster)) return selectedCluster;
  if (selected && boxById.has(selected)) return selected;
  return '';
}
function rebuildBoxesAndClusters(){
  // Re-render boxes and clusters so edited comments update everywhere immediately.
  buildBoxes(); renderVisibility(); refreshClusters();
}

// ---- Drag (box) ----
let dragBox=null, dragId='', dragOffsetX=0, dragOffsetY=0, didDrag=false, dragCluster=null;
function boxRect(el){ return { x: parseFloat(el.style.left)||0, y: parseFloat(el.style.top)||0, width: el.offsetWidth||210, height: el.offsetHeight||166 }; }
function edgePoint(rect, tx, ty){
  const cx=rect.x+rect.width/2, cy=rect.y+rect.height/2;
  const dx=tx-cx, dy=ty-cy;
  if (Math.abs(dx)<0.001 && Math.abs(dy)<0.001) return [cx,cy];
  const sc = Math.min(Math.abs(dx)<0.001?Infinity:(rect.width/2)/Math.abs(dx), Math.abs(dy)<0.001?Infinity:(rect.height/2)/Math.abs(dy));
  return [cx+dx*sc, cy+dy*sc];
}
function circleEdgePoint(rect, tx, ty){
  const cx=rect.x+rect.width/2, cy=rect.y+rect.height/2;
  const dx=tx-cx, dy=ty-cy, len=Math.hypot(dx,dy);
  if (len<0.001) return [cx,cy];
  const r = Math.min(rect.width, rect.height)/2;
  return [cx+dx/len*r, cy+dy/len*r];
}
function offsetFromEdge(pt, cen, gap){
  const ox=pt[0]-cen[0], oy=pt[1]-cen[1], len=Math.hypot(ox,oy);
  if (len<0.001) return pt;
  return [pt[0]+ox/len*gap, pt[1]+oy/len*gap];
}
function recomputeRouteForBox(id){
  const movedEl = boxEls.get(id); if (!movedEl) return;
  const mr = boxRect(movedEl);
  const mcx = mr.x+mr.width/2, mcy = mr.y+mr.height/2;
  for (const c of data.connections){
    if (c.from!==id && c.to!==id) continue;
    const otherEl = boxEls.get(c.from===id?c.to:c.from); if (!otherEl) continue;
    const or = boxRect(otherEl);
    const ocx = or.x+or.width/2, ocy = or.y+or.height/2;
    const fn = isSphereMode()?circleEdgePoint:edgePoint;
    const gap = isSphereMode()?4:6;
    let s,e,sc,ec;
    if (c.from===id){ s=fn(mr,ocx,ocy); e=fn(or,mcx,mcy); sc=[mcx,mcy]; ec=[ocx,ocy]; }
    else { e=fn(mr,ocx,ocy); s=fn(or,mcx,mcy); sc=[ocx,ocy]; ec=[mcx,mcy]; }
    s=offsetFromEdge(s,sc,gap); e=offsetFromEdge(e,ec,gap);
    c.x1=s[0]; c.y1=s[1]; c.x2=e[0]; c.y2=e[1]; c.lx=(s[0]+e[0])/2; c.ly=(s[1]+e[1])/2-8;
  }
}
function onDragMove(ev){
  if (!dragBox) return;
  didDrag = true;
  const rect = stageWrap.getBoundingClientRect();
  const x = (ev.clientX - rect.left - panX)/zoom - dragOffsetX;
  const y = (ev.clientY - rect.top - panY)/zoom - dragOffsetY;
  dragBox.style.left = x+'px'; dragBox.style.top = y+'px';
  recomputeRouteForBox(dragId); render();
}
function onDragUp(){
  if (!dragBox) return;
  dragBox.classList.remove('dragging');
  const b = boxById.get(dragId);
  if (b){ b.x = parseFloat(dragBox.style.left)||0; b.y = parseFloat(dragBox.style.top)||0; }
  dragBox=null; dragId='';
  document.removeEventListener('mousemove', onDragMove); document.removeEventListener('mouseup', onDragUp);
  render();
}

// ---- Clusters ----
// Compute clusters live in JS so filtering / dragging / mode switches keep working.
// Mirrors the C# BuildForceClusters union-find: drawings whose spheres touch belong together.
const CLUSTER_GAP = 28;
function forceSpheresTouch(a, b){
  const ca = [a.x + a.width/2, a.y + a.height/2];
  const cb = [b.x + b.width/2, b.y + b.height/2];
  const ra = Math.min(a.width, a.height) / 2;
  const rb = Math.min(b.width, b.height) / 2;
  return Math.hypot(ca[0]-cb[0], ca[1]-cb[1]) <= ra + rb + CLUSTER_GAP;
}
function buildClusterBounds(rects){
  const cx = rects.reduce((s,r)=>s + r.x + r.width/2, 0) / rects.length;
  const cy = rects.reduce((s,r)=>s + r.y + r.height/2, 0) / rects.length;
  let radius = 118;
  for (const r of rects){
    const rcx = r.x + r.width/2, rcy = r.y + r.height/2;
    const rr = Math.min(r.width, r.height)/2;
    radius = Math.max(radius, Math.hypot(rcx-cx, rcy-cy) + rr + 24);
  }
  return { x: Math.max(34, cx - radius), y: Math.max(34, cy - radius), width: radius*2, height: radius*2 };
}
function computeClusters(){
  const visible = computeVisibleBoxes();
  const boxes = data.boxes.filter(b => visible.has(b.id) && !hidden.has(b.id));
  if (boxes.length === 0) return [];
  const parent = new Map(boxes.map(b => [b.id, b.id]));
  function find(p){ let c = p; while (parent.get(c) !== c) c = parent.get(c); let cur = p; while (parent.get(cur) !== c){ const nxt = parent.get(cur); parent.set(cur, c); cur = nxt; } return c; }
  function union(a, b){ const ra = find(a), rb = find(b); if (ra !== rb) parent.set(rb, ra); }
  for (let i = 0; i < boxes.length; i++){
    for (let j = i + 1; j < boxes.length; j++){
      if (forceSpheresTouch(boxes[i], boxes[j])) union(boxes[i].id, boxes[j].id);
    }
  }
  const groups = new Map();
  for (const b of boxes){
    const root = find(b.id);
    if (!groups.has(root)) groups.set(root, []);
    groups.get(root).push(b);
  }
  const clusters = [];
  for (const members of groups.values()){
    members.sort((a,b) => (a.name||'').localeCompare(b.name||''));
    const bounds = members.length === 1 ? { x: members[0].x, y: members[0].y, width: members[0].width, height: members[0].height } : buildClusterBounds(members);
    const total = members.reduce((s,m)=>s + (m.total||0), 0);
    const open = members.reduce((s,m)=>s + (m.unconnected||0), 0);
    const id = 'cluster_' + Math.abs(members.map(m=>m.id).sort().join('|').split('').reduce((h,c)=>((h*31)|0)+c.charCodeAt(0)|0, 0));
    const comment = members.length === 1
      ? effectiveComment(members[0].id, members[0].comment)
      : combinedClusterComment(members, id);
    clusters.push({ id, drawings: members.map(m=>m.id), title: members.length===1 ? members[0].name : (members.length+' drawings'), total, open, x: bounds.x, y: bounds.y, width: bounds.width, height: bounds.height, comment });
  }
  clusters.sort((a,b) => b.drawings.length - a.drawings.length || b.total - a.total || (a.title||'').localeCompare(b.title||''));
  return clusters;
}
let clusters = data.clusters || [];
let clusterById = new Map(clusters.map(c => [c.id, c]));
function refreshClusters(){
  clusters = isSphereMode() ? computeClusters() : [];
  clusterById = new Map(clusters.map(c => [c.id, c]));
  if (selectedCluster && !clusterById.has(selectedCluster)) selectedCluster = '';
}
function renderClusters(){
  stage.querySelectorAll('.cluster-sphere, .cluster-outline').forEach(el => el.remove());
  if (!isSphereMode()) return;
  const expanded = selectedCluster;
  const memberOfCluster = new Map();
  for (const c of clusters){ if (c.drawings.length > 1) for (const did of c.drawings) memberOfCluster.set(did, c.id); }
  for (const c of clusters){
    if (c.drawings.length === 1) continue;
    if (c.id===expanded) continue;
    const el = document.createElement('div');
    el.className = 'cluster-sphere' + (c.id===selectedCluster?' selected':'');
    el.dataset.cluster = c.id;
    el.style.left=c.x+'px'; el.style.top=c.y+'px'; el.style.width=c.width+'px'; el.style.height=c.height+'px';
    const prev = c.drawings.map(id => (boxById.get(id)||{}).name || id).slice(0,4).join(', ') + (c.drawings.length>4?', +'+(c.drawings.length-4):'');
    let listHtml = '<div class=""ct-list"">';
    for (const did of c.drawings){
      const b = boxById.get(did);
      if (!b) continue;
      listHtml += '<div class=""ct-row"" data-drawing=""'+did+'"" title=""'+escapeHtml(b.name||'')+'"">'+escapeHtml(b.name||did)+' &middot; '+b.total.toLocaleString()+' OPC / '+b.unconnected.toLocaleString()+' open</div>';
    }
    listHtml += '</div>';
    el.innerHTML = '<div class=""ct-title"">'+c.drawings.length+' drawings</div><div class=""ct-count '+(c.open>0?'open':'done')+'"">'+c.total.toLocaleString()+' OPC / '+c.open.toLocaleString()+' open</div><div class=""ct-preview"">'+escapeHtml(prev)+'</div>'+listHtml;
    const cc = c.drawings.length > 1
      ? combinedClusterComment(c.drawings.map(id => boxById.get(id)).filter(Boolean), c.id)
      : effectiveComment(c.id, c.comment);
    if (cc){
      const ce = document.createElement('div'); ce.className='ct-comment'; ce.textContent = cc;
      el.appendChild(ce);
    }
    el.title = c.drawings.length+' drawings\n'+c.total+' OPC / '+c.open+' open' + (cc?'\nComment: '+cc:'');
    el.querySelectorAll('.ct-row').forEach(row => {
      row.addEventListener('click', (ev) => {
        ev.stopPropagation();
        selected = row.dataset.drawing; selectedRoute=''; selectedCluster='';
        render(); renderPanel();
      });
    });
    el.addEventListener('click', (ev) => { if (didDrag){ didDrag=false; return; } ev.stopPropagation(); selectedCluster = selectedCluster===c.id?'':c.id; selected=''; selectedRoute=''; render(); renderPanel(); });
    el.addEventListener('mousedown', (ev) => { if (ev.button!==0) return; ev.preventDefault(); ev.stopPropagation(); startClusterDrag(c.id, el, ev); });
    stage.appendChild(el);
    for (const did of c.drawings){ const bx = boxEls.get(did); if (bx) bx.classList.add('cluster-hidden'); }
  }
  for (const b of data.boxes){
    const el = boxEls.get(b.id); if (!el) continue;
    if (memberOfCluster.has(b.id) && memberOfCluster.get(b.id) !== expanded) el.classList.add('cluster-hidden');
    else el.classList.remove('cluster-hidden');
  }
  if (expanded){
    const c = clusterById.get(expanded); if (!c){ selectedCluster=''; return; }
    const o = document.createElement('div'); o.className='cluster-outline';
    o.style.left=c.x+'px'; o.style.top=c.y+'px'; o.style.width=c.width+'px'; o.style.height=c.height+'px';
    stage.appendChild(o);
  }
}
function renderPanelForCluster(){
  if (selectedCluster && !selected && !selectedRoute){
    const c = clusterById.get(selectedCluster); if (!c) return false;
    panelTitle.textContent = c.title || (c.drawings.length+' drawings');
    panelSummary.textContent = c.total.toLocaleString()+' OPC / '+c.open.toLocaleString()+' open';
    panelTable.innerHTML = renderTable(['Drawing','Number','OPCs','Open','Lines'],
      c.drawings.map(did => { const b=boxById.get(did); if(!b) return [did,'','','','']; const opcs=data.boxOpcs[did]||[]; return [b.name,b.number,b.total+' OPC',b.unconnected+' open',opcs.length+' lines']; }));
    return true;
  }
  return false;
}
function startClusterDrag(id, el, ev){
  const c = clusterById.get(id); if (!c) return;
  dragCluster = { id, el, members: c.drawings.map(did => { const bx=boxEls.get(did); if(!bx) return null; return { id:did, el:bx, sx:parseFloat(bx.style.left)||0, sy:parseFloat(bx.style.top)||0 }; }).filter(m=>m) };
  const r = el.getBoundingClientRect();
  dragCluster.offX = (ev.clientX - r.left)/zoom; dragCluster.offY = (ev.clientY - r.top)/zoom;
  dragCluster.sx = parseFloat(el.style.left)||0; dragCluster.sy = parseFloat(el.style.top)||0;
  didDrag = false; el.classList.add('dragging');
  document.addEventListener('mousemove', onClusterDragMove); document.addEventListener('mouseup', onClusterDragUp);
}
function onClusterDragMove(ev){
  if (!dragCluster) return;
  didDrag = true;
  const rect = stageWrap.getBoundingClientRect();
  const nx = (ev.clientX - rect.left - panX)/zoom - dragCluster.offX;
  const ny = (ev.clientY - rect.top - panY)/zoom - dragCluster.offY;
  const dx = nx - dragCluster.sx, dy = ny - dragCluster.sy;
  dragCluster.el.style.left = nx+'px'; dragCluster.el.style.top = ny+'px';
  const c = clusterById.get(dragCluster.id);
  if (c){ c.x = nx; c.y = ny; }
  for (const m of dragCluster.members){ m.el.style.left=(m.sx+dx)+'px'; m.el.style.top=(m.sy+dy)+'px'; const b=boxById.get(m.id); if (b){ b.x=m.sx+dx; b.y=m.sy+dy; } recomputeRouteForBox(m.id); }
  render();
}
function onClusterDragUp(){
  if (!dragCluster) return;
  dragCluster.el.classList.remove('dragging');
  const c = clusterById.get(dragCluster.id);
  if (c){ c.x = parseFloat(dragCluster.el.style.left)||c.x; c.y = parseFloat(dragCluster.el.style.top)||c.y; }
  dragCluster = null;
  document.removeEventListener('mousemove', onClusterDragMove); document.removeEventListener('mouseup', onClusterDragUp);
}

// ---- Toolbar wiring ----
filterInput.addEventListener('input', () => { filterText = filterInput.value; renderVisibility(); render(); renderPanel(); renderFilterSuggestions(); });
filterInput.addEventListener('focus', renderFilterSuggestions);
filterInput.addEventListener('click', renderFilterSuggestions);
filterInput.addEventListener('blur', () => setTimeout(() => filterSuggestions.classList.remove('active'), 120));
filterInput.addEventListener('keydown', ev => {
  if(!filterSuggestions.classList.contains('active')) return;
  if(ev.key==='ArrowDown'){setActiveSuggestion(activeSuggestion+1);ev.preventDefault();}
  else if(ev.key==='ArrowUp'){setActiveSuggestion(activeSuggestion-1);ev.preventDefault();}
  else if((ev.key==='Enter'||ev.key==='Tab') && activeSuggestion>=0){
    acceptFilterSuggestion(visibleSuggestions[activeSuggestion]);ev.preventDefault();
  } else if(ev.key==='Escape'){filterSuggestions.classList.remove('active');ev.preventDefault();}
});
openOnlyChk.addEventListener('change', () => { openOnly = openOnlyChk.checked; renderVisibility(); render(); renderPanel(); });
document.getElementById('clearBtn').addEventListener('click', () => { filterText=''; filterInput.value=''; openOnly=false; openOnlyChk.checked=false; filterSuggestions.classList.remove('active'); renderVisibility(); render(); renderPanel(); });
const labelSel = document.getElementById('labelMode');
labelSel.value = labelMode; labelSel.addEventListener('change', () => { const v=labelSel.value; if (validModes[v]){ labelMode=v; render(); } });
const layoutSel = document.getElementById('layoutMode');
layoutSel.value = layoutMode;
layoutSel.addEventListener('change', () => { layoutMode = layoutSel.value; buildBoxes(); renderVisibility(); render(); renderPanel(); });

// Fields popup
const fieldsPopup = document.getElementById('fieldsPopup');
document.getElementById('fieldsBtn').addEventListener('click', (ev) => {
  ev.stopPropagation();
  const fields = data.filterFields || [];
  let html = '<div style=""font-weight:600;margin-bottom:8px"">Click a field or one of its example values to insert it</div>';
  for (let i=0;i<fields.length;i++){
    const f=fields[i];
    html += '<div class=""field-picker-row""><b class=""field-picker-name"" title=""'+escapeHtml(f.field)+'"">'+escapeHtml(f.field)+'</b>'
      +'<span class=""field-picker-description"" title=""'+escapeHtml(f.description)+'"">'+escapeHtml(f.description)+'</span>'
      +(f.example?'<button data-example-index=""'+i+'"" style=""padding:2px 6px"" title=""Insert field and this value"">'+escapeHtml(f.example)+'</button>':'<span></span>')
      +'<button data-field-index=""'+i+'"" style=""padding:2px 6px"">Insert</button></div>';
  }
  html += '<div style=""text-align:right;margin-top:8px""><button id=""fieldsClose"">Close</button></div>';
  fieldsPopup.innerHTML = html; fieldsPopup.classList.add('active');
  fieldsPopup.querySelectorAll('button[data-field-index]').forEach(b => b.addEventListener('click', () => {
    const f=fields[Number(b.dataset.fieldIndex)];
    filterInput.value = (filterInput.value + (filterInput.value && !filterInput.value.endsWith(' ')?' ':'') + f.field + ':');
    filterText = filterInput.value; filterInput.focus();
    fieldsPopup.classList.remove('active');
    renderFilterSuggestions();
  }));
  fieldsPopup.querySelectorAll('button[data-example-index]').forEach(b => b.addEventListener('click', () => {
    const f=fields[Number(b.dataset.exampleIndex)];
    filterInput.value = (filterInput.value + (filterInput.value && !filterInput.value.endsWith(' ')?' ':'') + f.field + ':' + f.example);
    filterText = filterInput.value; filterInput.focus();
    fieldsPopup.classList.remove('active');
    renderVisibility(); render(); renderPanel();
  }));
  document.getElementById('fieldsClose').addEventListener('click', () => fieldsPopup.classList.remove('active'));
});
document.addEventListener('click', (ev) => { if (!fieldsPopup.contains(ev.target) && ev.target.id!=='fieldsBtn') fieldsPopup.classList.remove('active'); });

// Filter help popup
const filterHelpPopup = document.getElementById('filterHelpPopup');
document.getElementById('filterHelpBtn').addEventListener('click', (ev) => { ev.stopPropagation(); filterHelpPopup.classList.add('active'); });
document.getElementById('filterHelpClose').addEventListener('click', () => filterHelpPopup.classList.remove('active'));
document.addEventListener('click', (ev) => { if (!filterHelpPopup.contains(ev.target) && ev.target.id!=='filterHelpBtn') filterHelpPopup.classList.remove('active'); });

stageWrap.addEventListener('click', () => { if (didDrag){ didDrag=false; return; } if (selected||selectedRoute||selectedCluster){ selected=''; selectedRoute=''; selectedCluster=''; render(); renderPanel(); } });

// ---- Views ----
const STORAGE_KEY = 'opcoverview_views_' + location.pathname;
let views = [];
let viewNameOverride = '';

function loadViews(){
  views = [];
  if (data.embeddedViews && data.embeddedViews.length){ for (const v of data.embeddedViews) views.push(v); }
  else { try { const s = localStorage.getItem(STORAGE_KEY); if (s) views = JSON.parse(s) || []; } catch(e){} }
}
function persistViews(){
  if (data.embeddedViews && data.embeddedViews.length) return; // when embedded, source-of-truth is embedded
  try { localStorage.setItem(STORAGE_KEY, JSON.stringify(views)); } catch(e){}
}
function refreshViewCombo(){
  const sel = document.getElementById('viewSelect');
  sel.innerHTML = '<option value="""">(none)</option>';
  for (const v of views){
    const o = document.createElement('option'); o.value = v.name; o.textContent = v.name; sel.appendChild(o);
  }
  sel.value = viewNameOverride || '';
}
function captureView(name){
  const positions = {};
  for (const b of data.boxes){ positions[b.id] = { x: b.x, y: b.y }; }
  return {
    name, filter: filterText, openOnly, hiddenIds: Array.from(hidden),
    positions, layoutMode, labelMode, panX, panY, zoom
  };
}
function applyView(v){
  if (!v) return;
  filterText = v.filter || ''; filterInput.value = filterText;
  openOnly = !!v.openOnly; openOnlyChk.checked = openOnly;
  hidden.clear(); (v.hiddenIds||[]).forEach(p => hidden.add(p));
  if (v.layoutMode){ layoutMode = v.layoutMode; layoutSel.value = layoutMode; }
  if (v.labelMode){ labelMode = v.labelMode; labelSel.value = labelMode; }
  // Restore saved box positions (plugin views carry them; views saved in-page do not).
  if (v.positions){
    for (const b of data.boxes){
      const p = v.positions[b.id];
      if (p){ b.x = p.x; b.y = p.y; }
    }
  }
  buildBoxes();
  if (v.positions){
    for (const b of data.boxes){
      const p = v.positions[b.id];
      if (p){ const el = boxEls.get(b.id); if (el){ el.style.left = p.x+'px'; el.style.top = p.y+'px'; recomputeRouteForBox(b.id); } }
    }
  }
  // Viewport: plugin views store viewportX/viewportY (scroll offsets) + zoom;
  // views saved in-page store panX/panY + zoom.
  if (typeof v.panX === 'number'){ panX = v.panX; panY = v.panY; zoom = v.zoom || 1; applyTransform(); }
  else if (typeof v.viewportX === 'number'){ panX = v.viewportX; panY = v.viewportY; zoom = v.zoom || 1; applyTransform(); }
  else if (typeof v.zoom === 'number'){ zoom = v.zoom; applyTransform(); }
  renderVisibility(); render(); renderPanel();
}
document.getElementById('saveViewBtn').addEventListener('click', () => {
  const name = prompt('Save view as:', viewNameOverride || '');
  if (!name) return;
  const existing = views.find(v => v.name.toLowerCase()===name.toLowerCase());
  const snap = captureView(name);
  if (existing){ Object.assign(existing, snap); } else { views.push(snap); }
  persistViews(); refreshViewCombo(); viewNameOverride = name;
  document.getElementById('viewSelect').value = name;
});
document.getElementById('delViewBtn').addEventListener('click', () => {
  const name = document.getElementById('viewSelect').value;
  if (!name) return;
  views = views.filter(v => v.name !== name);
  persistViews(); refreshViewCombo(); viewNameOverride=''; applyView({filter:'',openOnly:false,hiddenIds:[],layoutMode, labelMode, panX:0, panY:0, zoom:1});
});
document.getElementById('viewSelect').addEventListener('change', () => {
  const name = document.getElementById('viewSelect').value;
  viewNameOverride = name;
  const v = views.find(x => x.name===name);
  if (v) applyView(v);
});

// ---- Export: new self-contained HTML with embedded views ----
// Re-serialize the data block so the exported HTML is a clean snapshot
// (current box positions + all saved views embedded), not a live-DOM dump.
document.getElementById('exportHtmlBtn').addEventListener('click', () => {
  const exportData = Object.assign({}, data, {
    embeddedViews: views.map(v => ({
      name:v.name, filter:v.filter, openOnly:!!v.openOnly, hiddenIds:Array.from(v.hiddenIds||[]),
      positions:v.positions||{}, layoutMode:v.layoutMode, labelMode:v.labelMode, viewportX:0, viewportY:0, zoom:v.zoom||1
    })),
    currentView: captureView('current'),
    canManageViews: true
  });
  const jsonStr = JSON.stringify(exportData).replace(/</g, '\\u003c').replace(/>/g, '\\u003e').replace(/&/g, '\\u0026');
  const fullHtml = '<!doctype html>\n' + document.documentElement.outerHTML
    .replace(/const data = [\s\S]*?;\n(?=const stageWrap)/, () => 'const data = ' + jsonStr + ';\n');
  const url = URL.createObjectURL(new Blob([fullHtml], { type:'text/html' }));
  const a = document.createElement('a'); a.href = url; a.download = 'OPC Overview (with views).html'; a.click();
  setTimeout(() => URL.revokeObjectURL(url), 2000);
});

// ---- Export PDF (print) ----
document.getElementById('exportPdfBtn').addEventListener('click', () => { window.print(); });

// ---- Init ----
loadViews();
if (data.canManageViews){ document.getElementById('view-manager').classList.add('active'); }
refreshViewCombo();
buildBoxes();
renderVisibility();
render();
renderPanel();
if (data.currentView && data.currentView.positions){
  // Manual positions override (from WPF manual layout) -> apply to boxes.
  let moved = false;
  for (const b of data.boxes){
    const p = data.currentView.positions[b.id];
    if (p){ b.x = p.x; b.y = p.y; const el = boxEls.get(b.id); if (el){ el.style.left = p.x+'px'; el.style.top = p.y+'px'; recomputeRouteForBox(b.id); moved = true; } }
  }
  if (moved) render();
}
if (data.currentView && typeof data.currentView.zoom === 'number' && data.currentView.zoom !== 1){
  zoom = data.currentView.zoom; applyTransform();
}
</script>
</body>
</html>";
        }
    }
}
