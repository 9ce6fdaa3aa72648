using System.ComponentModel;

namespace Plant3DUtilities.Core;

/// <summary>
/// One attribute of the picked source block: its current value, the value to write and whether
/// it is ticked for the update. NewValue and IsSelected are edited in the attributes grid.
/// </summary>
public sealed class BlockAttributeEditItem : INotifyPropertyChanged
{
    private string _newValue = "";
    private bool _isSelected;

    public string Tag { get; set; } = "";

    public string CurrentValue { get; set; } = "";

    public string NewValue
    {
        get => _newValue;
        set
        {
            if (_newValue == value) return;
            _newValue = value ?? "";
            OnPropertyChanged(nameof(NewValue));
        }
    }

    public bool IsConstant { get; set; }

    public bool IsInvisible { get; set; }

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

    private void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
