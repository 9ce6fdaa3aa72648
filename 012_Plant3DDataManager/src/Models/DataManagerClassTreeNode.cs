using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Plant3DDataManager.Models;

/// <summary>
/// Node in the class tree with three-state checking: true, false, or null when only some
/// descendants are checked.
/// </summary>
internal sealed class DataManagerClassTreeNode : INotifyPropertyChanged
{
    private bool? _isChecked;
    private bool _isExpanded;

    public string Name { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string Label { get; set; } = "";
    /// <summary>
    /// Class names this node stands for, compared ignoring case; an empty set always restores
    /// as unchecked.
    /// </summary>
    public HashSet<string> ClassNames { get; } = new(StringComparer.OrdinalIgnoreCase);
    public ObservableCollection<DataManagerClassTreeNode> Children { get; } = new();
    public int Count { get; set; }
    public Action<DataManagerClassTreeNode, bool?>? CheckedChanged { get; set; }
    public DataManagerClassTreeNode? Parent { get; private set; }

    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            if (_isExpanded == value)
                return;

            _isExpanded = value;
            OnPropertyChanged(nameof(IsExpanded));
        }
    }

    public bool? IsChecked
    {
        get => _isChecked;
        set => SetIsChecked(value, true, true, true);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public void AddChild(DataManagerClassTreeNode child)
    {
        child.Parent = this;
        Children.Add(child);
    }

    /// <summary>
    /// Children are restored first so each node is set from saved names without triggering
    /// cascades or CheckedChanged.
    /// </summary>
    public void Restore(HashSet<string> selectedClassNames)
    {
        foreach (var child in Children)
            child.Restore(selectedClassNames);

        SetIsChecked(ResolveState(selectedClassNames), false, false, false);
    }

    private bool? ResolveState(HashSet<string> selectedClassNames)
    {
        if (ClassNames.Count == 0)
            return false;

        var selectedCount = ClassNames.Count(selectedClassNames.Contains);
        if (selectedCount == 0)
            return false;

        return selectedCount == ClassNames.Count ? true : null;
    }

    private void SetIsChecked(bool? value, bool updateChildren, bool updateParent, bool notifyChange)
    {
        // A user click onto the indeterminate state is treated as checking the whole branch,
        // so a click never leaves a node partial.
        if (updateChildren && value == null)
            value = true;

        // Stops repeated updates when parent and child recalculations reach the same value
        // again.
        if (_isChecked == value)
            return;

        _isChecked = value;

        if (updateChildren && value.HasValue)
        {
            // Children are pushed down without updating the parent, so the parent is
            // recalculated once here rather than once per child.
            foreach (var child in Children)
                child.SetIsChecked(value, true, false, notifyChange);
        }

        if (updateParent)
            Parent?.RecalculateFromChildren(notifyChange);

        OnPropertyChanged(nameof(IsChecked));

        if (notifyChange)
            CheckedChanged?.Invoke(this, value);
    }

    /// <summary>
    /// Parent is checked or unchecked only when all children agree; any difference makes it
    /// indeterminate.
    /// </summary>
    private void RecalculateFromChildren(bool notifyChange)
    {
        if (Children.Count == 0)
            return;

        var childState = Children[0].IsChecked;
        foreach (var child in Children.Skip(1))
        {
            if (childState != child.IsChecked)
            {
                childState = null;
                break;
            }
        }

        // Updates the parent without pushing back down, which would overwrite the children's
        // mixed states.
        SetIsChecked(childState, false, true, notifyChange);
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
