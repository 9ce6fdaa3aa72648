using System.Collections.ObjectModel;
using System.ComponentModel;

namespace AssigntagExtended.Models;

/// <summary>
/// A node of the audit class picker tree. ClassNames holds every selectable class at or below the
/// node; IsChecked is true when all of them are selected, false when none is, null when some are.
/// Checking a node checks its whole subtree.
/// </summary>
public sealed class AuditClassTreeNode : INotifyPropertyChanged
{
    private bool? _isChecked = false;
    private bool _isExpanded;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Raised when the user (or code) sets IsChecked on this node.</summary>
    public Action<AuditClassTreeNode, bool?>? CheckedChanged { get; set; }

    public string Name { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Label { get; set; } = "";
    public AuditClassTreeNode? Parent { get; private set; }
    public ObservableCollection<AuditClassTreeNode> Children { get; } = new();
    public HashSet<string> ClassNames { get; } = new(StringComparer.OrdinalIgnoreCase);

    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            if (_isExpanded == value) return;
            _isExpanded = value;
            OnPropertyChanged(nameof(IsExpanded));
        }
    }

    public bool? IsChecked
    {
        get => _isChecked;
        set
        {
            if (_isChecked == value) return;
            SetChecked(value);
            CheckedChanged?.Invoke(this, value);
        }
    }

    public void AddChild(AuditClassTreeNode child)
    {
        child.Parent = this;
        Children.Add(child);
    }

    /// <summary>Sets every node's check state from the selected class names, without raising CheckedChanged.</summary>
    public void Restore(ISet<string> selectedClassNames)
    {
        foreach (AuditClassTreeNode child in Children)
            child.Restore(selectedClassNames);

        int selected = ClassNames.Count(selectedClassNames.Contains);
        SetChecked(ClassNames.Count > 0 && selected == ClassNames.Count
            ? true
            : selected == 0 ? false : null);
    }

    private void SetChecked(bool? value)
    {
        _isChecked = value;
        OnPropertyChanged(nameof(IsChecked));
    }

    private void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
