/*
 * Scans the active P&ID project for OPC connectors and shows them in the data manager window as a
 * count summary, a list of unconnected connectors and a canvas map. The scan runs on a background
 * task, and its drawings are kept in _opcDrawings so the map can be redrawn later without scanning
 * again. Each drawing with at least one non-placeholder connector becomes a card in a grid. Lines
 * join cards whose connectors point at each other by row id. Clicking a card toggles one selected
 * drawing path, which redraws the map and highlights that drawing's links; double-clicking a card
 * or an unconnected row opens the drawing.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PIDConnectorHelper.Core;
using PIDConnectorHelper.Models;

namespace Plant3DDataManager.UI;

public partial class DataManagerWindow
{
    /// <summary>
    /// Compares the field against a fixed set of tag column names, ignoring case; any other
    /// spelling returns false. The field must not be null, since Equals is called on it.
    /// </summary>
    private static bool IsTagField(string field) =>
        field.Equals("Tag", StringComparison.OrdinalIgnoreCase)
        || field.Equals("TagNo", StringComparison.OrdinalIgnoreCase)
        || field.Equals("Tag No", StringComparison.OrdinalIgnoreCase)
        || field.Equals("TagNumber", StringComparison.OrdinalIgnoreCase)
        || field.Equals("Tag Number", StringComparison.OrdinalIgnoreCase)
        || field.Equals("TagValue", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Passes force so the scan runs again even after a first load.
    /// </summary>
    private void RefreshOpc_Click(object sender, RoutedEventArgs e) => RefreshOpcOverview(force: true);

    /// <summary>
    /// Refreshes the overview. Without force it runs only once, because _opcLoaded is set before
    /// the scan, so an empty project or a failed scan is not retried until the refresh button is
    /// used.
    /// </summary>
    private async void RefreshOpcOverview(bool force = false)
    {
        if (_opcLoaded && !force) return;
        _opcLoaded = true;
        Cursor = System.Windows.Input.Cursors.Wait;
        OpcStatusText.Text = "Scanning P&ID OPC connections...";
        OpcDrawingCountText.Text = "0";
        OpcConnectorCountText.Text = "0";
        OpcUnconnectedCountText.Text = "0";
        // Clears the old rows and map before the await, so earlier results are not shown while the
        // new scan runs.
        _unconnectedOpcRows.Clear();
        OpcCanvas.Children.Clear();
        try
        {
            var (dcfPath, projectFolder) = ConnectorScanner.GetProjectPaths();
            if (string.IsNullOrWhiteSpace(dcfPath))
            {
                OpcStatusText.Text = "No active Plant 3D P&ID project was found.";
                return;
            }

            // Runs the scan off the UI thread; the code after the await continues on the UI thread
            // and can update controls.
            var drawings = await Task.Run(() => ConnectorScanner.ScanFromPath(dcfPath, projectFolder));
            _opcDrawings = drawings;
            // Cleared again after the await, so the list holds rows from this scan only.
            _unconnectedOpcRows.Clear();
            // Placeholder connectors are left out here and in every count, card and line below.
            var connectors = drawings.SelectMany(d => d.Connectors).Where(o => !o.IsPlaceholder).ToList();
            // Lists unconnected connectors by drawing name, then by label, both ignoring case.
            foreach (var connector in connectors.Where(o => !o.IsConnected).OrderBy(o => o.DrawingDisplayName, StringComparer.OrdinalIgnoreCase).ThenBy(ConnectorLabel, StringComparer.OrdinalIgnoreCase))
                _unconnectedOpcRows.Add(new OpcOverviewRow(connector));

            OpcDrawingCountText.Text = drawings.Count.ToString("n0", CultureInfo.CurrentCulture);
            OpcConnectorCountText.Text = connectors.Count.ToString("n0", CultureInfo.CurrentCulture);
            OpcUnconnectedCountText.Text = _unconnectedOpcRows.Count.ToString("n0", CultureInfo.CurrentCulture);
            // Pairs are counted from links, so two connectors that point at each other count as
            // one pair.
            OpcStatusText.Text = connectors.Count == 0
                ? "No OPC connectors were found in the P&ID project database."
                : $"{ConnectedPairCount(connectors):n0} connected pair(s), {_unconnectedOpcRows.Count:n0} unconnected connector(s).";
            DrawOpcOverview(drawings);
        }
        catch (Exception ex)
        {
            OpcStatusText.Text = "OPC scan failed: " + ex.Message;
        }
        finally
        {
            // Restores the default cursor on every exit, including the early return when no
            // project is found.
            Cursor = null;
        }
    }

    /// <summary>
    /// Lays out the cards in a near-square grid with ceil(sqrt(n)) columns, 190x138 cards and a
    /// 266x208 pitch. For example, 5 drawings give 3 columns and 2 rows, and the fifth card sits at
    /// (300, 242). The width is max(900, 790) = 900 and the height is max(520, 414) = 520.
    /// </summary>
    private void DrawOpcOverview(IReadOnlyList<DrawingNode> drawings)
    {
        OpcCanvas.Children.Clear();
        var ordered = drawings
            .Where(d => d.Connectors.Any(c => !c.IsPlaceholder))
            .OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // With no drawings to show, the canvas is given a fixed size and left empty.
        if (ordered.Count == 0)
        {
            OpcCanvas.Width = 900;
            OpcCanvas.Height = 420;
            return;
        }

        var columns = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(ordered.Count)));
        // Rectangles are keyed by path, ignoring case, so two drawings with the same path share
        // the rectangle of the later one.
        var positions = new Dictionary<string, Rect>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < ordered.Count; i++)
        {
            var col = i % columns;
            var row = i / columns;
            var x = 34d + col * 266d;
            var y = 34d + row * 208d;
            positions[ordered[i].Path] = new Rect(x, y, 190d, 138d);
        }

        OpcCanvas.Width = Math.Max(900, 68d + columns * 190d + (columns - 1) * 76d);
        var rows = (int)Math.Ceiling(ordered.Count / (double)columns);
        OpcCanvas.Height = Math.Max(520, 68d + rows * 138d + (rows - 1) * 70d);
        // Draws in three passes: plain lines below the cards, then the cards at z-index 10, then
        // the highlighted lines and labels above them.
        DrawConnectionLines(ordered, positions, highlightOnly: false);
        foreach (var drawing in ordered)
        {
            var rect = positions[drawing.Path];
            var card = CreateDrawingBox(drawing, rect, IsSelectedOpcDrawing(drawing.Path));
            Canvas.SetLeft(card, rect.Left);
            Canvas.SetTop(card, rect.Top);
            Panel.SetZIndex(card, 10);
            OpcCanvas.Children.Add(card);
        }
        DrawConnectionLines(ordered, positions, highlightOnly: true);
    }

    /// <summary>
    /// Draws one line per linked pair of connectors on different drawings that both have a card. A
    /// pair is keyed as "smaller:larger" row id, so links A-&gt;B and B-&gt;A produce one line.
    /// highlightOnly chooses which pass draws the selected links; the other pass draws the rest.
    /// </summary>
    private void DrawConnectionLines(IReadOnlyList<DrawingNode> drawings, Dictionary<string, Rect> positions, bool highlightOnly)
    {
        var allConnectors = drawings.SelectMany(d => d.Connectors).Where(o => !o.IsPlaceholder).ToList();
        // Only positive row ids can be link targets; if several connectors share a row id, the
        // first one is used.
        var byRow = allConnectors.Where(o => o.RowId > 0).GroupBy(o => o.RowId).ToDictionary(g => g.Key, g => g.First());
        var drawn = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var connector in allConnectors.Where(o => o.IsConnected && o.ConnectedToRowId is not null))
        {
            if (!byRow.TryGetValue(connector.ConnectedToRowId!.Value, out var other)) continue;
            // Links between two connectors on the same drawing get no line.
            if (string.Equals(connector.DrawingPath, other.DrawingPath, StringComparison.OrdinalIgnoreCase)) continue;
            if (!positions.TryGetValue(connector.DrawingPath, out var first) || !positions.TryGetValue(other.DrawingPath, out var second)) continue;
            var key = connector.RowId < other.RowId ? $"{connector.RowId}:{other.RowId}" : $"{other.RowId}:{connector.RowId}";
            if (!drawn.Add(key)) continue;
            var isSelectedConnection = IsSelectedOpcConnection(connector.DrawingPath, other.DrawingPath);
            if (highlightOnly && !isSelectedConnection) continue;
            if (!highlightOnly && isSelectedConnection) continue;

            // Each end is clipped to the edge of its card, aimed at the other card's centre.
            var start = EdgePoint(first, Center(second));
            var end = EdgePoint(second, Center(first));
            var line = new System.Windows.Shapes.Line
            {
                X1 = start.X,
                Y1 = start.Y,
                X2 = end.X,
                Y2 = end.Y,
                Stroke = isSelectedConnection
                    ? new SolidColorBrush(Color.FromRgb(0xD6, 0x48, 0x24))
                    : new SolidColorBrush(Color.FromRgb(0x7C, 0x8F, 0xA3)),
                StrokeThickness = isSelectedConnection ? 4 : 1.5,
                Opacity = isSelectedConnection ? 1 : 0.42,
                SnapsToDevicePixels = true,
                IsHitTestVisible = false
            };
            // The z-index keeps highlighted lines above the cards (10) and plain lines below them.
            Panel.SetZIndex(line, isSelectedConnection ? 30 : 1);
            OpcCanvas.Children.Add(line);

            var label = new Border
            {
                Background = isSelectedConnection ? new SolidColorBrush(Color.FromRgb(0xFF, 0xF8, 0xDD)) : Brushes.White,
                BorderBrush = isSelectedConnection ? new SolidColorBrush(Color.FromRgb(0xD6, 0x48, 0x24)) : new SolidColorBrush(Color.FromRgb(0xB1, 0xBE, 0xCC)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(5, 2, 5, 2),
                IsHitTestVisible = false,
                Opacity = isSelectedConnection ? 1 : 0.62,
                Child = new TextBlock
                {
                    Text = ConnectorLabel(connector) + " -> " + ConnectorLabel(other),
                    FontSize = 11,
                    FontWeight = isSelectedConnection ? FontWeights.SemiBold : FontWeights.Normal,
                    Foreground = isSelectedConnection ? new SolidColorBrush(Color.FromRgb(0x79, 0x2B, 0x16)) : new SolidColorBrush(Color.FromRgb(0x37, 0x41, 0x51)),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    MaxWidth = 180
                }
            };
            Panel.SetZIndex(label, isSelectedConnection ? 31 : 2);
            // Places the label near the middle of the line, shifted up and left so it sits roughly
            // centred on it.
            Canvas.SetLeft(label, (start.X + end.X) / 2d - 60d);
            Canvas.SetTop(label, (start.Y + end.Y) / 2d - 14d);
            OpcCanvas.Children.Add(label);
        }
    }

    /// <summary>
    /// Builds a card with the title, an optional file number, the counts and the sorted connector
    /// labels, where " *" marks an unconnected label. The border uses one colour when the card is
    /// selected; otherwise its colour depends on whether any connector is open.
    /// </summary>
    private Border CreateDrawingBox(DrawingNode drawing, Rect rect, bool isSelected)
    {
        var total = drawing.Connectors.Count(c => !c.IsPlaceholder);
        var open = drawing.Connectors.Count(c => !c.IsPlaceholder && !c.IsConnected);
        var names = string.Join(", ", drawing.Connectors.Where(c => !c.IsPlaceholder).OrderBy(ConnectorLabel, StringComparer.OrdinalIgnoreCase).Select(c => c.IsConnected ? ConnectorLabel(c) : ConnectorLabel(c) + " *"));

        var dwgTitle = ResolveDwgTitle(drawing);
        var dwgFileNumber = ResolveDwgFileNumber(drawing);
        var title = new TextBlock { Text = dwgTitle, FontWeight = FontWeights.SemiBold, FontSize = 13, Foreground = new SolidColorBrush(Color.FromRgb(0x1F, 0x28, 0x33)), TextTrimming = TextTrimming.CharacterEllipsis };
        var counts = new TextBlock { Text = $"{total:n0} OPC / {open:n0} open", FontSize = 11, Foreground = open > 0 ? new SolidColorBrush(Color.FromRgb(0x9B, 0x3A, 0x25)) : new SolidColorBrush(Color.FromRgb(0x2F, 0x7D, 0x56)), Margin = new Thickness(0, 2, 0, 6) };
        // MaxHeight limits the label list to about four lines; longer lists are cut off.
        var connectors = new TextBlock { Text = names, FontSize = 11, Foreground = new SolidColorBrush(Color.FromRgb(0x52, 0x5C, 0x6A)), TextWrapping = TextWrapping.Wrap, MaxHeight = 54, TextTrimming = TextTrimming.CharacterEllipsis };
        var stack = new StackPanel();
        stack.Children.Add(title);
        if (!string.IsNullOrWhiteSpace(dwgFileNumber))
            stack.Children.Add(new TextBlock
                {
                    Text = dwgFileNumber,
                    FontSize = 11,
                    Foreground = new SolidColorBrush(Color.FromRgb(0x59, 0x63, 0x70)),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Margin = new Thickness(0, 1, 0, 0)
                });
        stack.Children.Add(counts);
        stack.Children.Add(connectors);

        var border = new Border { Width = rect.Width, Height = rect.Height };
        border.Background = isSelected
            ? new SolidColorBrush(Color.FromRgb(0xFF, 0xFC, 0xEB))
            : new SolidColorBrush(Color.FromRgb(0xFA, 0xFB, 0xFC));
        border.BorderBrush = isSelected
            ? new SolidColorBrush(Color.FromRgb(0xD6, 0x48, 0x24))
            : open > 0
                ? new SolidColorBrush(Color.FromRgb(0xC6, 0x7C, 0x18))
                : new SolidColorBrush(Color.FromRgb(0x2F, 0x7D, 0x56));
        border.BorderThickness = new Thickness(isSelected ? 3 : 2);
        border.CornerRadius = new CornerRadius(6);
        border.Padding = new Thickness(10);
        border.Cursor = System.Windows.Input.Cursors.Hand;
        border.ToolTip = string.IsNullOrWhiteSpace(drawing.Path) ? drawing.Name : drawing.Path;
        // The click handler reads the drawing path back from Tag.
        border.Tag = drawing.Path;
        border.Child = stack;
        border.MouseLeftButtonUp += DrawingBox_MouseLeftButtonUp;
        return border;
    }

    /// <summary>
    /// A click toggles the selection and redraws the map. When ClickCount is 2 or more, the drawing
    /// is also made available locally and then opened or activated in AutoCAD.
    /// </summary>
    private async void DrawingBox_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: string path } || string.IsNullOrWhiteSpace(path))
            return;
        SelectOpcDrawing(path);
        e.Handled = true;
        if (e.ClickCount < 2) return;

        OpcStatusText.Text = "Opening " + Path.GetFileNameWithoutExtension(path) + "...";
        // The file must be available locally before it can be opened; on failure the service's
        // message, or a default text, is shown.
        var result = await DrawingFileService.EnsureDownloadedAsync(path);
        if (!result.Success)
        {
            OpcStatusText.Text = result.ErrorMessage ?? "Drawing is not available.";
            return;
        }

        try
        {
            var doc = OpenDrawing(path);
            if (doc is null)
            {
                OpcStatusText.Text = "Could not open " + Path.GetFileName(path) + ".";
                return;
            }
            // Makes the found or newly opened drawing the active document.
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument = doc;
            OpcStatusText.Text = "Opened " + Path.GetFileNameWithoutExtension(path) + ".";
        }
        catch (Exception ex)
        {
            OpcStatusText.Text = "Open drawing failed: " + ex.Message;
        }
    }

    /// <summary>
    /// Double-clicking an unconnected row opens that connector's drawing and zooms to it through
    /// the navigation service.
    /// </summary>
    private async void OpcUnconnectedGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (OpcUnconnectedGrid.SelectedItem is not OpcOverviewRow row) return;
        try
        {
            OpcStatusText.Text = $"Opening {row.DrawingDisplayName} and zooming to {row.ConnectorLabel}...";
            var result = await DrawingNavigationService.OpenAndZoomToOpcAsync(row.Source);
            OpcStatusText.Text = result.Success
                ? $"Opened {row.DrawingDisplayName} and zoomed to {row.ConnectorLabel}."
                : result.ErrorMessage ?? "Could not open selected OPC.";
        }
        catch (Exception ex)
        {
            OpcStatusText.Text = "Could not open OPC: " + ex.Message;
        }
    }

    /// <summary>
    /// Returns an already open document whose Name equals the path, ignoring case. Otherwise it
    /// opens the file; the false argument asks for a copy that is not read-only.
    /// </summary>
    private static Autodesk.AutoCAD.ApplicationServices.Document? OpenDrawing(string path)
    {
        foreach (Autodesk.AutoCAD.ApplicationServices.Document open in Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager)
            if (string.Equals(open.Name, path, StringComparison.OrdinalIgnoreCase))
                return open;
        return Autodesk.AutoCAD.ApplicationServices.DocumentCollectionExtension.Open(
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager,
            path,
            false);
    }

    private static Point Center(Rect rect) => new(rect.Left + rect.Width / 2d, rect.Top + rect.Height / 2d);

    /// <summary>
    /// Clicking the selected path again clears the selection to "", and any other path replaces it;
    /// the map is then redrawn from the stored scan.
    /// </summary>
    private void SelectOpcDrawing(string path)
    {
        _selectedOpcDrawingPath = string.Equals(_selectedOpcDrawingPath, path, StringComparison.OrdinalIgnoreCase)
            ? ""
            : path;
        DrawOpcOverview(_opcDrawings);
    }

    /// <summary>
    /// An empty or blank selection matches no drawing.
    /// </summary>
    private bool IsSelectedOpcDrawing(string path) =>
        !string.IsNullOrWhiteSpace(_selectedOpcDrawingPath)
        && string.Equals(path, _selectedOpcDrawingPath, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A link is highlighted when either of its drawings is selected.
    /// </summary>
    private bool IsSelectedOpcConnection(string firstPath, string secondPath) =>
        IsSelectedOpcDrawing(firstPath) || IsSelectedOpcDrawing(secondPath);

    /// <summary>
    /// Goes through the connectors in order and takes the first title found; for each connector the
    /// keys are tried in the listed order. A "Title" on the first connector therefore wins over a
    /// "DwgTitle" on the second. With no title, it falls back to the file name without extension.
    /// </summary>
    private static string ResolveDwgTitle(DrawingNode drawing)
    {
        var title = drawing.Connectors
            .Where(c => !c.IsPlaceholder)
            .Select(c => FirstProperty(c,
                "DwgTitle",
                "DWG Title",
                "DrawingTitle",
                "Drawing Title",
                "SheetTitle",
                "Sheet Title",
                "Title"))
            .FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))
            ?? "";

        return string.IsNullOrWhiteSpace(title)
            ? Path.GetFileNameWithoutExtension(drawing.Path)
            : title;
    }

    /// <summary>
    /// Returns the file name without extension, or the drawing name when the path is blank.
    /// </summary>
    private static string ResolveDwgFileNumber(DrawingNode drawing) =>
        !string.IsNullOrWhiteSpace(drawing.Path)
            ? Path.GetFileNameWithoutExtension(drawing.Path)
            : drawing.Name;

    /// <summary>
    /// Returns the value of the first key that holds a non-blank value, or "" when none does.
    /// </summary>
    private static string FirstProperty(OpcItem opc, params string[] keys)
    {
        foreach (var key in keys)
            if (opc.Properties.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value))
                return value;
        return "";
    }

    /// <summary>
    /// Scales the vector from the centre so it stops at the first side it reaches. For example, a
    /// 190x138 card centred at (129,103) aimed at (395,103) has a scale of 95/266 and ends at
    /// (224,103) on its right edge. When the two centres coincide, the centre itself is returned.
    /// </summary>
    private static Point EdgePoint(Rect rect, Point toward)
    {
        var c = Center(rect);
        var dx = toward.X - c.X;
        var dy = toward.Y - c.Y;
        if (Math.Abs(dx) < 0.001 && Math.Abs(dy) < 0.001) return c;
        var scale = Math.Min(
            Math.Abs(dx) < 0.001 ? double.PositiveInfinity : rect.Width / 2d / Math.Abs(dx),
            Math.Abs(dy) < 0.001 ? double.PositiveInfinity : rect.Height / 2d / Math.Abs(dy));
        return new Point(c.X + dx * scale, c.Y + dy * scale);
    }

    /// <summary>
    /// A one-way link also counts as a pair. Unlike the lines, this count includes links within one
    /// drawing and links to row ids not found in the scan.
    /// </summary>
    private static int ConnectedPairCount(IReadOnlyList<OpcItem> connectors) =>
        connectors
            .Where(c => c.IsConnected && c.ConnectedToRowId is not null)
            .Select(c => c.RowId < c.ConnectedToRowId!.Value ? $"{c.RowId}:{c.ConnectedToRowId}" : $"{c.ConnectedToRowId}:{c.RowId}")
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count();

    /// <summary>
    /// Uses the first non-blank value of origin or destination, connector number and tag; "#RowId"
    /// is the last fallback, so the label is never empty.
    /// </summary>
    private static string ConnectorLabel(OpcItem opc) =>
        FirstNonEmpty(opc.OriginOrDestination, opc.ConnectorNumber, opc.Tag, $"#{opc.RowId}");

    /// <summary>
    /// Returns "" when every value is null or blank.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values) =>
        values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? "";
}
