using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Plant3DDataManager.Models;

/// <summary>
/// One grid row: a part or pipeline group read from a project part, its values by field, the
/// access of each field, the drawings it lives in, its pending edits and the pipeline-group
/// status columns.
/// </summary>
internal sealed class DataManagerRow : INotifyPropertyChanged
{
    private static readonly string[] TagFields = { "Tag", "LineNumberTag", "TagNo", "Tag No", "TagNumber", "Tag Number", "TagValue" };

    private bool _hasDuplicateTag;
    private bool _tagNeedsRefresh;
    private int _weldCount;
    private int _unnumberedWeldCount;
    private int _duplicateWeldCount;
    private string? _searchIndexSignature;
    private string? _searchIndex;

    public ProjectPartContext Context { get; set; } = null!;

    public int RowId { get; set; }

    public string ClassName { get; set; } = "";

    public string FamilyName { get; set; } = "";

    public string DrawingName { get; set; } = "";

    public string DrawingPath { get; set; } = "";

    public bool IsPipelineGroup { get; set; }

    /// <summary>The row this one is listed under in a grouped grid, if any.</summary>
    public int? ParentId { get; set; }

    public bool CanExpand { get; set; }

    public string GroupSortKey { get; set; } = "";

    public Dictionary<string, string> Values { get; } = new(StringComparer.OrdinalIgnoreCase);

    public Dictionary<string, FieldAccess> Fields { get; } = new(StringComparer.OrdinalIgnoreCase);

    public HashSet<string> EditableFields { get; } = new(StringComparer.OrdinalIgnoreCase);

    public List<DrawingInfo> AffectedDrawings { get; } = [];

    public List<int> AffectedRowIds { get; } = [];

    public HashSet<string> PendingFields { get; } = new(StringComparer.OrdinalIgnoreCase);

    public Dictionary<string, string> PendingOriginalValues { get; } = new(StringComparer.OrdinalIgnoreCase);

    public Dictionary<string, string> PendingSources { get; } = new(StringComparer.OrdinalIgnoreCase);

    public List<DuplicateTagDrawing> DuplicateInDrawings { get; } = [];

    public List<DrawingObjectReference> IsoInsulationZoomTargets { get; } = [];

    public List<DrawingObjectReference> OpenEndCommentZoomTargets { get; } = [];

    /// <summary>A missing field reads as empty.</summary>
    public string this[string name]
    {
        get => Values.TryGetValue(name, out var value) ? value ?? "" : "";
        set
        {
            Values[name] = value ?? "";
            _searchIndexSignature = null;
        }
    }

    /// <summary>The first non-blank tag field, else the class name.</summary>
    public string DisplayTag
    {
        get
        {
            foreach (var name in TagFields)
            {
                if (Values.TryGetValue(name, out var value) && !string.IsNullOrWhiteSpace(value))
                    return value.Trim();
            }
            return ClassName;
        }
    }

    public bool HasDuplicateTag
    {
        get => _hasDuplicateTag;
        set
        {
            _hasDuplicateTag = value;
            OnPropertyChanged(nameof(HasDuplicateTag));
            OnPropertyChanged(nameof(DuplicateTagStatusText));
        }
    }

    public string DuplicateTagStatusText => HasDuplicateTag
        ? "Duplicate in " + string.Join(", ", DuplicateInDrawings
            .Select(d => d.DrawingName)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase))
        : "";

    /// <summary>Set when a tag command ran for the row and the shown tag may be out of date.</summary>
    public bool TagNeedsRefresh
    {
        get => _tagNeedsRefresh;
        set
        {
            _tagNeedsRefresh = value;
            OnPropertyChanged(nameof(TagNeedsRefresh));
        }
    }

    public int WeldCount
    {
        get => _weldCount;
        set { _weldCount = value; OnWeldStatusChanged(); }
    }

    public int UnnumberedWeldCount
    {
        get => _unnumberedWeldCount;
        set { _unnumberedWeldCount = value; OnWeldStatusChanged(); }
    }

    public int DuplicateWeldCount
    {
        get => _duplicateWeldCount;
        set { _duplicateWeldCount = value; OnWeldStatusChanged(); }
    }

    public bool HasWeldNumberIssues => UnnumberedWeldCount > 0 || DuplicateWeldCount > 0;

    public string WeldNumberStatusText
    {
        get
        {
            if (WeldCount <= 0)
                return "No welds";
            var issues = new List<string>();
            if (UnnumberedWeldCount > 0)
                issues.Add($"{UnnumberedWeldCount:n0} without number");
            if (DuplicateWeldCount > 0)
                issues.Add($"{DuplicateWeldCount:n0} duplicate number(s)");
            return issues.Count == 0
                ? $"{WeldCount:n0} weld(s) numbered"
                : $"{WeldCount:n0} weld(s): " + string.Join(", ", issues);
        }
    }

    public bool HasIsoLocationPoint { get; set; }

    public bool HasIsoFloorSymbol { get; set; }

    public bool HasIsoArrow { get; set; }

    public bool HasInsulation { get; set; }

    public bool HasIsoInsulationSymbol { get; set; }

    public bool HasIsoBreakPoint { get; set; }

    public bool HasOpenEnd { get; set; }

    public bool HasOpenEndComment { get; set; }

    public string IsoLocationPointStatusText => YesNo(HasIsoLocationPoint);

    public string IsoFloorSymbolStatusText => YesNo(HasIsoFloorSymbol);

    public string IsoArrowStatusText => YesNo(HasIsoArrow);

    public string IsoBreakPointStatusText => YesNo(HasIsoBreakPoint);

    /// <summary>Blank when the line has no insulation.</summary>
    public string IsoInsulationStatusText => HasInsulation ? YesNo(HasIsoInsulationSymbol) : "";

    /// <summary>Blank when there are no open ends.</summary>
    public string OpenEndCommentStatusText => HasOpenEnd ? YesNo(HasOpenEndComment) : "";

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// The search text of the row for one search scope, built once per scope signature and
    /// rebuilt after a value changes.
    /// </summary>
    public string SearchIndexFor(string signature, Func<string> build)
    {
        if (_searchIndex == null || !string.Equals(_searchIndexSignature, signature, StringComparison.Ordinal))
        {
            _searchIndex = build() ?? "";
            _searchIndexSignature = signature;
        }
        return _searchIndex;
    }

    /// <summary>Tells bound cells that a field's value or pending state changed.</summary>
    public void NotifyFieldChanged(string field)
    {
        _searchIndexSignature = null;
        OnPropertyChanged("Item[]");
        OnPropertyChanged(nameof(DisplayTag));
        OnPropertyChanged(field);
    }

    private void OnWeldStatusChanged()
    {
        OnPropertyChanged(nameof(WeldNumberStatusText));
        OnPropertyChanged(nameof(HasWeldNumberIssues));
    }

    private static string YesNo(bool value) => value ? "Yes" : "No";

    private void OnPropertyChanged(string name)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
