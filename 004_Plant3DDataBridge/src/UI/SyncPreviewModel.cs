/*
 * Groups planned sync changes into preview rows, one row per source document, part key, row id and
 * entity handle, with one cell per property. Each row and cell raises property-change
 * notifications so a bound view can follow staging and selection. BuildRows must run first. Once
 * the Staged flags on its cells have been set, AcceptedChanges collects the staged changes.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Plant3DDataBridge.Config;
using Plant3DDataBridge.Sync;

namespace Plant3DDataBridge.UI;

public static class SyncPreviewModel
{
    public static List<SyncPreviewRow> BuildRows(IReadOnlyList<PlannedChange> changes)
    {
        // Changes that match on all four key values share a row. Row-level fields such as Tag and
        // DrawingName come from the first change seen for that key.
        var byPart = new Dictionary<(Autodesk.AutoCAD.ApplicationServices.Document SourceDocument, string PartKey, int RowId, string EntityHandle), SyncPreviewRow>();
        var rows = new List<SyncPreviewRow>();
        foreach (var change in changes)
        {
            var key = (change.SourceDocument, change.PartKey, change.RowId, change.EntityHandle);
            if (!byPart.TryGetValue(key, out var row))
            {
                row = new SyncPreviewRow
                {
                    SourceDocument = change.SourceDocument,
                    SourceProjectPath = change.SourceProjectPath,
                    Tag = change.Tag,
                    ClassName = change.ClassName,
                    DrawingName = change.DrawingName,
                    KeyColumn = change.KeyColumn,
                    KeyValue = change.KeyValue,
                    EntityHandle = change.EntityHandle,
                    PartKey = change.PartKey,
                    RowId = change.RowId
                };
                byPart.Add(key, row);
                rows.Add(row);
                // Every new row gets a cell here, so no row built by this method has an empty
                // Cells map.
                row.Cells[change.Property] = new SyncPreviewCell(change);
            }
            else
            {
                // A later change whose property matches an existing cell, ignoring case, replaces
                // it. For example, "Size" followed by "SIZE" leaves one cell holding the second
                // change.
                row.Cells[change.Property] = new SyncPreviewCell(change);
            }
        }

        // The rows list keeps rows in first-seen order; the dictionary is only used for lookup.
        foreach (var row in rows)
            row.IsNoMatch = row.Cells.Count > 0 && row.Cells.Values.All(c => c.IsClear);
        return rows;
    }

    /// <summary>
    /// A new cell starts unstaged, so this yields nothing until cells have Staged set to true.
    /// </summary>
    public static IEnumerable<PlannedChange> AcceptedChanges(IEnumerable<SyncPreviewRow> rows)
        => rows.SelectMany(row => row.Cells.Values).Where(cell => cell.Staged).Select(cell => cell.Change);
}

public sealed class SyncPreviewRow : INotifyPropertyChanged
{
    public Autodesk.AutoCAD.ApplicationServices.Document SourceDocument { get; init; } = null!;
    public string SourceProjectPath { get; init; } = "";
    public string Tag { get; init; } = "";
    public string ClassName { get; init; } = "";
    public string DrawingName { get; init; } = "";
    public string KeyColumn { get; init; } = "";
    public string KeyValue { get; init; } = "";
    public string EntityHandle { get; init; } = "";
    public string PartKey { get; init; } = "";
    public int RowId { get; init; }
    /// <summary>
    /// Neither this setter nor IsObjectSelected raises PropertyChanged on its own.
    /// </summary>
    public bool IsNoMatch { get; set; }
    public Dictionary<string, SyncPreviewCell> Cells { get; } = new(StringComparer.OrdinalIgnoreCase);
    public bool AllStaged => Cells.Values.All(c => c.Staged);
    public int StagedCount => Cells.Values.Count(c => c.Staged);
    public int SelectedCount => Cells.Values.Count(c => c.Selected);
    public bool IsObjectSelected { get; set; }
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// The computed counts do not notify when a cell's flags change, so code that toggles cells
    /// must call this for bindings to update.
    /// </summary>
    internal void RefreshRow()
    {
        OnPropertyChanged(nameof(AllStaged));
        OnPropertyChanged(nameof(StagedCount));
        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(IsObjectSelected));
    }

    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

public sealed class SyncPreviewCell : INotifyPropertyChanged
{
    private bool _selected;
    private bool _staged;

    public SyncPreviewCell(PlannedChange change) { Change = change; }
    public PlannedChange Change { get; }
    public string Property => Change.Property;
    public string OldValue => Change.CurrentValue;
    public string NewValue => Change.NewValue;
    public string ConfigName => Change.ConfigName;
    public string Action => Change.Action;
    public ConfigType Type => Change.Type;
    public bool IsClear => string.Equals(Action, "Clear", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// True only when both values are blank and the action is not Clear.
    /// </summary>
    public bool IsEmpty => string.IsNullOrWhiteSpace(OldValue) && string.IsNullOrWhiteSpace(NewValue) && !IsClear;
    /// <summary>
    /// Notifies only on an actual change, so setting the same value raises no event.
    /// </summary>
    public bool Selected { get => _selected; set { if (_selected != value) { _selected = value; OnPropertyChanged(); } } }
    public bool Staged { get => _staged; set { if (_staged != value) { _staged = value; OnPropertyChanged(); } } }
    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
