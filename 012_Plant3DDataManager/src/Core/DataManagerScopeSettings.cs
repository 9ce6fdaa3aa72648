using System.Collections.Generic;

using Plant3DDataManager.Models;

namespace Plant3DDataManager.Core;

/// <summary>
/// Per-scope settings: selected classes and fields, hidden families and classes, column layout,
/// saved views (before version 2), search, zoom and load scope.
/// </summary>
internal sealed class ScopeSettings
{
    public List<string> SelectedClasses { get; set; } = [];

    public List<string> SelectedFields { get; set; } = [];

    public List<string> HiddenFamilies { get; set; } = [];

    public List<string> HiddenClasses { get; set; } = [];

    public List<ColumnLayoutSettings> Columns { get; set; } = [];

    public string ActiveView { get; set; } = "";

    public List<DataManagerViewSettings> Views { get; set; } = [];

    public string? SearchText { get; set; }

    public bool ZoomOnSelect { get; set; }

    public double ZoomFactor { get; set; } = DataManagerSettings.DefaultZoomFactor;

    public DataManagerLoadScope LoadScope { get; set; } = DataManagerLoadScope.CurrentDrawing;

    public int PreviewRowLimit { get; set; } = DataManagerSettings.DefaultPreviewRowLimit;

    public List<string> HiddenDefaultColumns { get; set; } = [];
}

/// <summary>
/// Window layout; Left is NaN until the window was placed.
/// </summary>
internal sealed class WindowLayoutSettings
{
    public double Left { get; set; } = double.NaN;

    public double Top { get; set; } = double.NaN;

    public double Width { get; set; } = double.NaN;

    public double Height { get; set; } = double.NaN;

    public double NavigationPaneWidth { get; set; } = 240;

    public bool NavigationPaneCollapsed { get; set; }
}

/// <summary>
/// A saved view: class and field selection, hidden families and classes, column layout and the
/// hidden default ("$") columns.
/// </summary>
internal sealed class DataManagerViewSettings
{
    public int Version { get; set; } = 2;

    public string Name { get; set; } = "";

    public List<string> SelectedClasses { get; set; } = [];

    public List<string> SelectedFields { get; set; } = [];

    public List<string> HiddenFamilies { get; set; } = [];

    public List<string> HiddenClasses { get; set; } = [];

    public List<ColumnLayoutSettings> Columns { get; set; } = [];

    public List<string> HiddenDefaultColumns { get; set; } = [];

    public System.DateTimeOffset? SavedAt { get; set; }

    public override string ToString() => Name;
}
