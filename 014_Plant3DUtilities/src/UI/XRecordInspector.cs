/*
 * Shows X-record data from the active drawing as a tree in a dockable palette. The palette manager
 * builds the palette set and control once, then shows them and calls RefreshData on every request;
 * ResetForProjectChange disposes them so the next request builds new ones. RefreshData locks the
 * document, opens an open-close transaction and has XRecordTree walk the named objects dictionary
 * and each preselected object's extension dictionary, keeping only branches that hold X-records.
 * Each record node carries its typed value rows and a text preview, which may be indented JSON.
 * Selecting a node fills the detail panes, and the copy handler puts the node's details on the
 * clipboard.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Windows;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Plant3DUtilities.UI;

/// <summary>
/// Dockable AutoCAD palette for inspecting X-record data attached to the drawing or selected objects.
/// </summary>
public static class XRecordInspectorPaletteManager
{
    private static readonly Guid PaletteSetGuid = new("626931A4-0909-48EF-8CC7-E0D451108F7D");
    private static readonly System.Drawing.Size DefaultSize = new(1050, 680);
    private static readonly System.Drawing.Size DefaultMinimumSize = new(680, 440);

    /// <summary>
    /// Created together and cleared together; GetOrCreate rebuilds both when either is null.
    /// </summary>
    private static PaletteSet? _paletteSet;
    private static XRecordInspectorWindow? _palette;

    /// <summary>
    /// Builds on first use or after a reset, then shows the set, activates its first tab and
    /// reloads the data on every call, so a repeat call acts as a refresh.
    /// </summary>
    public static XRecordInspectorWindow GetOrCreate()
    {
        if (_paletteSet is null || _palette is null)
        {
            _palette = new XRecordInspectorWindow();
            _paletteSet = new PaletteSet("X-record Inspector by GarmeVia", PaletteSetGuid)
            {
                MinimumSize = DefaultMinimumSize,
                DockEnabled = DockSides.Left | DockSides.Right,
                Style = PaletteSetStyles.ShowTabForSingle | PaletteSetStyles.ShowPropertiesMenu
            };

            // A size already reported by the set is kept; the default applies only when the size
            // is empty.
            if (_paletteSet.Size.IsEmpty)
                _paletteSet.Size = DefaultSize;

            _paletteSet.AddVisual("X-records", _palette);
        }

        _paletteSet.Visible = true;
        _paletteSet.Activate(0);
        _palette.RefreshData();
        return _palette;
    }

    public static void ResetForProjectChange()
    {
        // The fields are cleared before disposal, so a later GetOrCreate builds a fresh set even
        // if Dispose throws.
        var paletteSet = _paletteSet;
        _palette = null;
        _paletteSet = null;

        if (paletteSet is not null)
        {
            paletteSet.Visible = false;
            paletteSet.Dispose();
        }
    }
}

public partial class XRecordInspectorWindow : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Top-level tree items, bound through the DataContext set in the constructor; RefreshData adds
    /// the drawing node first, then the selection node.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<XRecordInspectorNode> Roots { get; } = new();

    public XRecordInspectorWindow()
    {
        InitializeComponent();
        DataContext = this;
    }

    /// <summary>
    /// The tree and detail panes are cleared first, so old data is not left on screen when there is
    /// no document or the read fails.
    /// </summary>
    public void RefreshData()
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        Roots.Clear();
        ShowNode(null);

        if (doc is null)
        {
            StatusText.Text = "No active drawing.";
            return;
        }

        try
        {
            // Both are held for the whole read; the using declarations release the transaction
            // before the document lock.
            using var _ = doc.LockDocument();
            using var transaction = doc.Database.TransactionManager.StartOpenCloseTransaction();

            var dictionaryRoot = XRecordTree.BuildDictionaryRoot(
                transaction,
                doc.Database.NamedObjectsDictionaryId,
                "Drawing (Named Objects Dictionary)",
                "NOD");
            Roots.Add(dictionaryRoot);

            // Reads the selection made before the refresh; with nothing selected the status is not
            // OK and the selection node stays empty.
            var selection = doc.Editor.SelectImplied();
            var selectedRoot = new XRecordInspectorNode("Selected objects", "Selection", "Selection");
            var readCount = 0;
            if (selection.Status == PromptStatus.OK)
            {
                foreach (ObjectId objectId in selection.Value.GetObjectIds())
                {
                    var dbObject = transaction.GetObject(objectId, OpenMode.ForRead, false);
                    // A null object is skipped and not counted as read.
                    if (dbObject is null) continue;

                    readCount++;
                    // Falls back to "?" when reading the handle throws.
                    var handle = SafeHandle(dbObject);
                    var path = $"Object {handle}";
                    var objectNode = new XRecordInspectorNode(
                        $"{dbObject.GetType().Name} [{handle}]",
                        dbObject.GetType().Name,
                        path);

                    if (!dbObject.ExtensionDictionary.IsNull)
                    {
                        var extensionNode = XRecordTree.BuildDictionaryRoot(
                            transaction,
                            dbObject.ExtensionDictionary,
                            "Extension Dictionary",
                            $"{path}/ExtensionDictionary");
                        if (extensionNode.XRecordCount > 0)
                            objectNode.Children.Add(extensionNode);
                    }

                    // Objects whose extension dictionary holds no X-records are left out but still
                    // count as read; e.g. three selected objects with one carrying X-records give
                    // one child and "Read 3 selected object(s)."
                    if (objectNode.XRecordCount > 0)
                        selectedRoot.Children.Add(objectNode);
                }
            }

            Roots.Add(selectedRoot);
            // Read errors count as one record each, see XRecordCount.
            var count = Roots.Sum(node => node.XRecordCount);
            StatusText.Text = $"{doc.Name} — {count:n0} X-record(s). " + (
                readCount != 0
                    ? $"Read {readCount:n0} selected object(s)."
                    : "No objects selected; select objects in the drawing and click Refresh / Read Selection.");
        }
        catch (System.Exception ex)
        {
            // Any failure drops the whole tree rather than showing part of it.
            Roots.Clear();
            StatusText.Text = "Could not read X-records: " + ex.Message;
        }
    }

    private static string SafeHandle(DBObject dbObject)
    {
        try { return dbObject.Handle.ToString(); }
        catch { return "?"; }
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => RefreshData();

    /// <summary>
    /// A selection that is not a node, such as null when the tree is cleared, shows the empty
    /// state.
    /// </summary>
    private void RecordTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e) =>
        ShowNode(e.NewValue as XRecordInspectorNode);

    private void ShowNode(XRecordInspectorNode? node)
    {
        SelectedTitleText.Text = node is null ? "Select an X-record" : $"{node.Label} — {node.Kind}";
        SelectedPathText.Text = node?.Path ?? "";
        ValueGrid.ItemsSource = node?.Values;
        PreviewText.Text = node?.Preview ?? "";
    }

    private void CopySelected_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing when no node is selected.
        if (RecordTree.SelectedItem is not XRecordInspectorNode node) return;
        var text = new StringBuilder()
            .AppendLine($"Path: {node.Path}")
            .AppendLine($"Type: {node.Kind}");
        // Each value becomes a line such as "[0] 1 (Text): hello".
        foreach (var value in node.Values)
            text.AppendLine($"[{value.Index}] {value.TypeCode} ({value.TypeName}): {value.Value}");
        if (!string.IsNullOrWhiteSpace(node.Preview))
            text.AppendLine().AppendLine("Preview:").Append(node.Preview);

        try
        {
            // A clipboard failure is reported in the status text instead of being thrown.
            System.Windows.Clipboard.SetText(text.ToString());
            StatusText.Text = $"Copied {node.Path}.";
        }
        catch (System.Exception ex)
        {
            StatusText.Text = "Could not copy the selected record: " + ex.Message;
        }
    }
}

/// <summary>
/// The inspector's tree: dictionaries that hold X-records, each record with its typed values and a
/// text preview. Kept apart from the palette control, which only shows it.
/// </summary>
internal static class XRecordTree
{
    /// <summary>
    /// Caps the value rows per record; the text preview still uses every value.
    /// </summary>
    private const int MaxValuesPerRecord = 10_000;

    /// <summary>
    /// Builds a dictionary node recursively; an id that does not open as a dictionary gives an
    /// empty node. Entries are read in key order ignoring case, X-records become record nodes,
    /// other object types are skipped, and an exception on an entry becomes an error node that
    /// counts as one record.
    /// </summary>
    internal static XRecordInspectorNode BuildDictionaryRoot(
        Transaction transaction,
        ObjectId dictionaryId,
        string label,
        string path)
    {
        var node = new XRecordInspectorNode(label, "Dictionary", path);
        if (transaction.GetObject(dictionaryId, OpenMode.ForRead, false) is not DBDictionary dictionary)
            return node;

        // Entries are copied to a list first so they can be sorted before any is read.
        var entries = new List<DBDictionaryEntry>();
        foreach (DBDictionaryEntry entry in dictionary)
            entries.Add(entry);

        foreach (DBDictionaryEntry entry in entries.OrderBy(item => item.Key, StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                var dbObject = transaction.GetObject(entry.Value, OpenMode.ForRead, false);
                var childPath = $"{path}/{entry.Key}";
                if (dbObject is DBDictionary)
                {
                    // Only dictionaries that contain X-records are shown.
                    var child = BuildDictionaryRoot(transaction, entry.Value, entry.Key, childPath);
                    if (child.XRecordCount > 0)
                        node.Children.Add(child);
                }
                else if (dbObject is Xrecord xrecord)
                {
                    node.Children.Add(BuildRecordNode(xrecord, entry.Key, childPath));
                }
            }
            catch (System.Exception ex)
            {
                // The error node keeps the failed entry's key and its full path.
                node.Children.Add(XRecordInspectorNode.Error(entry.Key, path, ex.Message));
            }
        }

        return node;
    }

    private static XRecordInspectorNode BuildRecordNode(Xrecord record, string label, string path)
    {
        var node = new XRecordInspectorNode(label, "XRecord", path);
        // The result buffer is disposed after use; a record with no data gets only a preview note.
        using var data = record.Data;
        if (data is null)
        {
            node.Preview = "(empty X-record)";
            return node;
        }

        var values = data.AsArray();
        // E.g. 12,500 values give rows at indexes 0 to 9,999 plus a truncation row at index 10,000
        // with type code 0 reporting 2,500 more values.
        var count = Math.Min(values.Length, MaxValuesPerRecord);
        for (var i = 0; i < count; i++)
        {
            var value = values[i];
            node.Values.Add(new XRecordValueRow(
                i,
                value.TypeCode,
                DxfTypeName(value.TypeCode),
                FormatValue(value.Value)));
        }

        if (values.Length > MaxValuesPerRecord)
        {
            node.Values.Add(new XRecordValueRow(
                MaxValuesPerRecord,
                0,
                "Truncated",
                $"{values.Length - MaxValuesPerRecord:n0} additional values were not displayed."));
        }

        node.Preview = BuildTextPreview(values);
        return node;
    }

    /// <summary>
    /// Takes the string values in order; if their concatenation parses as JSON it is written back
    /// indented, otherwise the strings are listed one per line.
    /// </summary>
    private static string BuildTextPreview(IEnumerable<TypedValue> values)
    {
        var textParts = values
            .Select(value => value.Value as string)
            .Where(value => value is not null)
            .Cast<string>()
            .ToList();

        if (textParts.Count == 0)
            return "(no text values)";

        var joined = string.Concat(textParts);
        // When the first text part starts with "GARMEVIA_" and more parts follow, it is treated as
        // a tag and left out of the JSON join. A lone part is kept, so a single tagged string
        // still falls back to plain text.
        if (textParts.Count > 1 && textParts[0].StartsWith("GARMEVIA_", StringComparison.Ordinal))
            joined = string.Concat(textParts.Skip(1));

        try
        {
            // E.g. parts "{\"a\":" and "1}" join to {"a":1} and come back indented.
            using var document = JsonDocument.Parse(joined);
            return JsonSerializer.Serialize(document.RootElement, new JsonSerializerOptions { WriteIndented = true });
        }
        catch
        {
            // Text that is not JSON falls back to one part per line, the tag part included.
            return string.Join(Environment.NewLine, textParts);
        }
    }

    /// <summary>
    /// A type code that is not a defined DxfCode value shows as "Unknown".
    /// </summary>
    private static string DxfTypeName(int typeCode)
    {
        return Enum.IsDefined(typeof(DxfCode), typeCode)
            ? ((DxfCode)typeCode).ToString()
            : "Unknown";
    }

    /// <summary>
    /// Byte arrays show as hex of at most the first 256 bytes, e.g. 300 bytes give 512 hex digits
    /// then "… (300 bytes total)"; formattable values use the invariant culture, so 1.5 never shows
    /// as 1,5.
    /// </summary>
    private static string FormatValue(object? value)
    {
        if (value is null) return "(null)";
        if (value is byte[] bytes)
        {
            var shown = Math.Min(bytes.Length, 256);
            var hex = shown == 0 ? "" : BitConverter.ToString(bytes, 0, shown).Replace("-", "");
            return shown == bytes.Length ? hex : $"{hex} … ({bytes.Length:n0} bytes total)";
        }
        if (value is IFormattable formattable)
            return formattable.ToString(null, CultureInfo.InvariantCulture) ?? "";
        return value.ToString() ?? "";
    }
}

public sealed class XRecordInspectorNode
{
    public XRecordInspectorNode(string label, string kind, string path)
    {
        Label = label;
        Kind = kind;
        Path = path;
    }

    public string Label { get; }
    public string Kind { get; }
    public string Path { get; }
    public string Preview { get; set; } = "";
    /// <summary>
    /// Records and read errors count as one each; dictionaries and selection nodes sum their
    /// children, so an empty branch counts zero and callers drop it.
    /// </summary>
    public int XRecordCount => Kind is "XRecord" or "Read error" ? 1 : Children.Sum(child => child.XRecordCount);
    /// <summary>
    /// Only container nodes show a count, e.g. "(3)".
    /// </summary>
    public string CountLabel => Kind is "Dictionary" or "Selection" ? $"({XRecordCount:n0})" : "";
    public System.Collections.ObjectModel.ObservableCollection<XRecordInspectorNode> Children { get; } = new();
    public System.Collections.ObjectModel.ObservableCollection<XRecordValueRow> Values { get; } = new();

    /// <summary>
    /// A leaf node whose preview holds the exception message.
    /// </summary>
    public static XRecordInspectorNode Error(string label, string parentPath, string message) =>
        new(label, "Read error", $"{parentPath}/{label}") { Preview = message };
}

/// <summary>
/// One grid row: position in the record, DXF type code, its name and the formatted value.
/// </summary>
public sealed record XRecordValueRow(int Index, int TypeCode, string TypeName, string Value);
