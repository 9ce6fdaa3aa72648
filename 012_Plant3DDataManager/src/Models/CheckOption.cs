using System;
using System.ComponentModel;

namespace Plant3DDataManager.Models;

/// <summary>
/// A field in the field list: its name, display name, how many rows hold it and how many of
/// those may be edited, and whether it is shown as a column.
/// </summary>
internal sealed class CheckOption : INotifyPropertyChanged
{
    private bool _isChecked;

    public string Name { get; set; } = "";

    public string DisplayName { get; set; } = "";

    public int Count { get; set; }

    public int EditableCount { get; set; }

    public int LockedCount { get; set; }

    public int TagCommandCount { get; set; }

    /// <summary>
    /// The display name is shown only when it adds to the field name, e.g. "Line Number (LineNumberTag)".
    /// </summary>
    public string Label =>
        !string.IsNullOrWhiteSpace(DisplayName) && !string.Equals(DisplayName, Name, StringComparison.OrdinalIgnoreCase)
            ? $"{DisplayName} ({Name})"
            : Name;

    public bool IsChecked
    {
        get => _isChecked;
        set
        {
            if (_isChecked == value)
                return;
            _isChecked = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
