/*
 * Tri-state checkbox tree node for picking drawings. Setting IsChecked pushes a definite value
 * down to every descendant, then recomputes each ancestor from its children, raising
 * PropertyChanged on each node whose value changed. SelectedDrawings turns the checked drawing
 * nodes into scan inputs.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Plant3DDrawingList.Core;

public sealed class ProjectDrawingTreeNode : INotifyPropertyChanged
{
    private bool? _isChecked;
    /// <summary>
    /// Re-entry guard: while this node is applying a value, further SetChecked calls on it, such as
    /// from a PropertyChanged handler, are ignored.
    /// </summary>
    private bool _updating;
    public string Name { get; init; } = "";
    public string ToolTip { get; init; } = "";
    public string FilePath { get; init; } = "";
    public string RelativePath { get; init; } = "";
    public bool IsDrawing { get; init; }
    public ObservableCollection<ProjectDrawingTreeNode> Children { get; } = new();
    public ProjectDrawingTreeNode? Parent { get; private set; }
    public bool? IsChecked { get => _isChecked; set => SetChecked(value, true, true); }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Children must be attached through Add so Parent is set; nodes put into Children directly
    /// never refresh their parent's state.
    /// </summary>
    public void Add(ProjectDrawingTreeNode child) { child.Parent = this; Children.Add(child); }
    /// <summary>
    /// Yields checked drawing nodes depth-first, each before its children; a folder's own state is
    /// never output, and a drawing in the null state is skipped.
    /// </summary>
    public IEnumerable<DrawingListInput> SelectedDrawings()
    {
        if (IsDrawing && IsChecked == true) yield return new DrawingListInput(FilePath, RelativePath, Name);
        foreach (ProjectDrawingTreeNode child in Children)
            foreach (DrawingListInput value in child.SelectedDrawings()) yield return value;
    }

    private void SetChecked(bool? value, bool updateChildren, bool updateParent)
    {
        if (_updating) return;
        try
        {
            _updating = true;
            if (_isChecked != value) { _isChecked = value; OnPropertyChanged(nameof(IsChecked)); }
            // Null is not cascaded, so an indeterminate node leaves its children alone; children
            // are told not to refresh their parent, which is refreshed once below.
            if (updateChildren && value is not null)
                foreach (ProjectDrawingTreeNode child in Children) child.SetChecked(value, true, false);
        }
        finally { _updating = false; }
        // Runs after the guard is released, so the refresh climbs to the root one ancestor at a
        // time.
        if (updateParent) Parent?.RefreshCheckState();
    }
    private void RefreshCheckState()
    {
        // All children true gives true, any child true or null gives null, otherwise false;
        // children true and false give null, and a node with no children resolves to false.
        bool? value = Children.Count > 0 && Children.All(child => child.IsChecked == true) ? true
            : Children.Any(child => child.IsChecked != false) ? (bool?)null : false;
        // Does not push the computed value down, which would overwrite the children's mixed
        // states.
        SetChecked(value, false, true);
    }
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
