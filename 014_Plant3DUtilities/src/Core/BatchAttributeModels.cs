using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;

namespace Plant3DUtilities.Core;

/// <summary>
/// One DWG under consideration for a batch attribute edit.
/// </summary>
public sealed class BatchFileEntry : INotifyPropertyChanged
{
    /// <summary>
    /// New entries start selected, so every file is included until the user clears it.
    /// </summary>
    private bool _isSelected = true;

    public string FilePath { get; init; } = "";
    /// <summary>
    /// This is empty when FilePath is empty. The name is derived on every read and never stored.
    /// </summary>
    public string FileName => Path.GetFileName(FilePath);

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected == value) return;
            _isSelected = value;
            OnPropertyChanged(nameof(IsSelected));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}

/// <summary>
/// A single DWG's attribute values for the targeted block during export.
/// </summary>
public sealed class BatchPreviewRow : INotifyPropertyChanged
{
    public string FilePath { get; init; } = "";
    public string FileName => Path.GetFileName(FilePath);
    public string DwgTitle => Path.GetFileNameWithoutExtension(FilePath);

    public string BlockName { get; init; } = "";

    public string Status { get; init; } = "";

    public bool BlockFound { get; init; }

    /// <summary>Attribute values keyed by tag using OrdinalIgnoreCase.</summary>
    private readonly Dictionary<string, string> _values =
        new(StringComparer.OrdinalIgnoreCase);

    public string this[string tag]
    {
        // A missing tag reads as "" rather than throwing. Use HasValue to tell an empty value from
        // an absent tag.
        get => _values.TryGetValue(tag, out var v) ? v : "";
        set
        {
            // A null tag or value is stored as "". Setting a value raises "Item[]", which is the
            // name WPF listens to for refreshing indexer bindings.
            _values[tag ?? ""] = value ?? "";
            OnPropertyChanged("Item[]");
        }
    }

    public bool HasValue(string tag) => _values.ContainsKey(tag);

    public IReadOnlyDictionary<string, string> Values => _values;

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged(string propertyName)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}

/// <summary>
/// A single cell in the export-vs-import diff.
/// </summary>
public sealed class BatchDiffCell
{
    public string OriginalValue { get; init; } = "";
    public string ImportedValue { get; init; } = "";
    public bool HasImportedValue { get; init; }
    public bool Changed { get; init; }

    /// <summary>What to display in the diff grid: imported if present, otherwise original.</summary>
    public string Display => HasImportedValue ? ImportedValue : OriginalValue;
}

/// <summary>
/// A DWG in the diff, combining the original export and the imported workbook.
/// </summary>
public sealed class BatchDiffRow : INotifyPropertyChanged
{
    private bool _isSelected = true;

    public string FilePath { get; init; } = "";
    public string FileName => Path.GetFileName(FilePath);
    public string DwgTitle => Path.GetFileNameWithoutExtension(FilePath);

    public string BlockName { get; init; } = "";

    public string Status { get; init; } = "";

    public bool FileExists { get; init; }
    public bool BlockFound { get; init; }
    /// <summary>
    /// ChangedCount and ChangeSummary raise no change notification. Bindings will not update if
    /// these are set after the row is shown.
    /// </summary>
    public int ChangedCount { get; set; }
    public string ChangeSummary { get; set; } = "";

    public Dictionary<string, BatchDiffCell> Cells { get; } =
        new(StringComparer.OrdinalIgnoreCase);

    public BatchDiffCell this[string tag] =>
        Cells.TryGetValue(tag, out var cell) ? cell : new BatchDiffCell();

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected == value) return;
            _isSelected = value;
            OnPropertyChanged(nameof(IsSelected));
        }
    }

    /// <summary>
    /// A row can be applied only if the file still exists, the block was found, and at least one
    /// cell differs. IsSelected is not checked here.
    /// </summary>
    public bool CanApply => FileExists && BlockFound && ChangedCount > 0;

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged(string propertyName)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}

/// <summary>
/// One DWG's apply outcome.
/// </summary>
public sealed class BatchResultRow
{
    public string FilePath { get; init; } = "";
    public string FileName => Path.GetFileName(FilePath);
    public string Status { get; init; } = "";
    public string Detail { get; init; } = "";
}

/// <summary>
/// Result from reading attribute values across multiple DWGs.
/// </summary>
public sealed class BatchReadResult
{
    public ObservableCollection<BatchPreviewRow> Rows { get; } = new();
    public List<string> AttributeTags { get; } = new();
    public int FilesWithBlock { get; set; }
    public int FilesWithoutBlock { get; set; }
    public int FilesFailed { get; set; }
}

/// <summary>
/// Result from importing edited workbook values against the previous export.
/// </summary>
public sealed class BatchImportResult
{
    public ObservableCollection<BatchDiffRow> Rows { get; } = new();
    public List<string> AttributeTags { get; } = new();
    public string BlockName { get; set; } = "";
    public int MissingFiles { get; set; }
    public int UnmatchedRows { get; set; }
    public int RowsWithChanges { get; set; }
}
