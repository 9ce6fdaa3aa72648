/*
 * Caches grid state per workspace so the data manager can bring back an earlier view. A workspace
 * key combines project scope and load scope, and adds a normalized document path only for
 * current-drawing loads. A session keeps rows, class selections, columns, field choices, filters,
 * scroll offsets and the current cell. The store holds sessions most recent first up to a
 * capacity. It returns one only while its project part context still matches, and it can rebind
 * contexts after the project's parts are reloaded.
 */
namespace Plant3DDataManager.UI;

using System.Windows.Controls;
using Plant3DDataManager.Core;
using Plant3DDataManager.Models;
using DataManagerClassTreeNode = Plant3DDataValidator.Models.ValidationClassTreeNode;

internal readonly record struct DataManagerWorkspaceKey(ProjectScope Scope, DataManagerLoadScope LoadScope, string DocumentPath)
{
    /// <summary>
    /// The path is trimmed and upper-cased, so " c:\a.dwg" and "C:\A.DWG" give one key; other load
    /// scopes drop the path, so all their drawings share a key.
    /// </summary>
    public static DataManagerWorkspaceKey Create(ProjectScope scope, DataManagerLoadScope loadScope, string? documentPath)
        => new(scope, loadScope, loadScope == DataManagerLoadScope.CurrentDrawing ? (documentPath ?? "").Trim().ToUpperInvariant() : "");
}

internal sealed class DataManagerWorkspaceSession
{
    public required DataManagerWorkspaceKey Key { get; init; }
    /// <summary>
    /// Context is settable because RemapContexts rebinds it on stored sessions.
    /// </summary>
    public required ProjectPartContext Context { get; set; }
    public required DataManagerResult Result { get; init; }
    public required List<DataManagerRow> OrderedRows { get; init; }
    public required List<DataManagerRow> FilteredRows { get; init; }
    public required HashSet<string> LoadedClassNames { get; init; }
    public required HashSet<string> AppliedClassNames { get; init; }
    public required HashSet<string> SelectedClassNames { get; init; }
    public DataManagerClassTreeNode? ClassTreeRoot { get; init; }
    public required HashSet<string> HiddenDefaultColumns { get; init; }
    public string SearchText { get; init; } = "";
    public required List<CheckOption> Fields { get; init; }
    public required HashSet<string> CheckedFields { get; init; }
    public required List<DataGridColumn> Columns { get; init; }
    public required Dictionary<DataGridColumn, string> ColumnFields { get; init; }
    public required Dictionary<DataGridColumn, int> ColumnDisplayIndexes { get; init; }
    public bool SelectedObjectsFilterActive { get; init; }
    public required HashSet<int> SelectedObjectFilterRowIds { get; init; }
    public DataManagerSelectionResult LastSelectionFilterResult { get; init; }
    public DateTimeOffset? LastDataRefresh { get; init; }
    public double VerticalOffset { get; init; }
    public double HorizontalOffset { get; init; }
    public object? CurrentItem { get; init; }
    public DataGridColumn? CurrentColumn { get; init; }
}

internal sealed class DataManagerWorkspaceSessionStore(int capacity)
{
    /// <summary>
    /// A capacity below 1 is raised to 1, so Put always keeps at least the newest session.
    /// </summary>
    private readonly int _capacity = Math.Max(1, capacity);
    private readonly List<DataManagerWorkspaceSession> _sessions = [];

    public int Count => _sessions.Count;

    /// <summary>
    /// Any session with the same key is removed first, keeping keys unique; with capacity 2 and [B,
    /// A], putting C gives [C, B].
    /// </summary>
    public void Put(DataManagerWorkspaceSession session)
    {
        Remove(session.Key);
        _sessions.Insert(0, session);
        while (_sessions.Count > _capacity) _sessions.RemoveAt(_sessions.Count - 1);
    }

    public bool Contains(DataManagerWorkspaceKey key, ProjectPartContext context)
        => _sessions.Any(session => session.Key == key && Equals(session.Context, context));

    /// <summary>
    /// A session found by key is removed even when its context differs, so the stale snapshot is
    /// discarded and the call returns false with a null session.
    /// </summary>
    public bool TryTake(DataManagerWorkspaceKey key, ProjectPartContext context, out DataManagerWorkspaceSession? session)
    {
        session = null;
        int index = _sessions.FindIndex(item => item.Key == key);
        if (index < 0) return false;
        var candidate = _sessions[index];
        _sessions.RemoveAt(index);
        if (!Equals(candidate.Context, context)) return false;
        session = candidate;
        return true;
    }

    /// <summary>
    /// The loop runs backwards so RemoveAt does not shift entries not yet visited. A session whose
    /// scope and case-insensitive part key match none of the contexts is dropped. Otherwise the new
    /// context is set on the session and on every row of its result.
    /// </summary>
    public void RemapContexts(IReadOnlyList<ProjectPartContext> contexts)
    {
        for (int index = _sessions.Count - 1; index >= 0; index--)
        {
            var session = _sessions[index];
            var context = contexts.FirstOrDefault(context =>
                context.Scope == session.Context.Scope
                && string.Equals(context.PartKey, session.Context.PartKey, StringComparison.OrdinalIgnoreCase));
            if (context is null)
            {
                _sessions.RemoveAt(index);
                continue;
            }

            session.Context = context;
            foreach (var row in session.Result.Rows) row.Context = context;
        }
    }

    public void Remove(DataManagerWorkspaceKey key) => _sessions.RemoveAll(session => session.Key == key);
    public void RemoveWhere(Func<DataManagerWorkspaceSession, bool> predicate) => _sessions.RemoveAll(session => predicate(session));
    public void Clear() => _sessions.Clear();
}
