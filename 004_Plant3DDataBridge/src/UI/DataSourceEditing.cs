using System.Data;
using System.Text.Json;
using Plant3DDataBridge.Config;
using Plant3DDataBridge.DataAccess;

namespace Plant3DDataBridge.UI;

/// <summary>The work behind the data-source editor, apart from the window.</summary>
public static class DataSourceEditing
{
    /// <summary>Up to maxRows rows of a source, as a table for the preview grid.</summary>
    public static DataTable LoadPreview(DataSourceDef source, int maxRows)
    {
        using var external = ExternalDataSourceFactory.Create(source);
        var table = new DataTable(source.Name);
        foreach (var column in external.GetColumns())
            if (!table.Columns.Contains(column)) table.Columns.Add(column, typeof(string));
        foreach (var row in external.GetPreviewRows(maxRows))
        {
            var dataRow = table.NewRow();
            foreach (DataColumn column in table.Columns)
                dataRow[column] = row.TryGetValue(column.ColumnName, out var value) ? (object?)Sync.SyncEngine.FormatExternalValue(value) ?? DBNull.Value : DBNull.Value;
            table.Rows.Add(dataRow);
        }
        return table;
    }

    /// <summary>Downloads an OData source's rows into its local snapshot; returns the row count.</summary>
    public static async Task<long> RefreshODataAsync(DataSourceDef source, bool interactiveSignIn, CancellationToken cancellationToken = default)
    {
        if (interactiveSignIn)
            await ODataAuthenticationService.Default.GetSessionAsync(source, true, cancellationToken).ConfigureAwait(false);
        using var odata = new ODataDataSource(source);
        var status = await odata.RefreshAsync(cancellationToken).ConfigureAwait(false);
        return status.RowCount;
    }

    /// <summary>Class names typed as a comma- or semicolon-separated list.</summary>
    public static List<string> ParseClasses(string? text)
        => (text ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(c => c.Trim()).Where(c => c.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>A name not yet used by the sources: "New source", "New source 2" ...</summary>
    public static string UniqueName(IEnumerable<DataSourceDef> sources, string baseName)
    {
        var names = new HashSet<string>(sources.Select(s => s.Name), StringComparer.OrdinalIgnoreCase);
        if (!names.Contains(baseName)) return baseName;
        for (var n = 2; ; n++)
            if (!names.Contains(baseName + " " + n)) return baseName + " " + n;
    }

    /// <summary>Names that are blank or used twice; a list with none of them can be saved.</summary>
    public static IReadOnlyList<string> NameProblems(IEnumerable<DataSourceDef> sources)
    {
        var problems = new List<string>();
        var list = sources.ToList();
        if (list.Any(s => string.IsNullOrWhiteSpace(s.Name))) problems.Add("Every data source needs a name.");
        foreach (var group in list.Where(s => !string.IsNullOrWhiteSpace(s.Name)).GroupBy(s => s.Name.Trim(), StringComparer.OrdinalIgnoreCase))
            if (group.Count() > 1) problems.Add($"The name '{group.Key}' is used more than once.");
        return problems;
    }

    /// <summary>Whether two lists of sources differ in any setting.</summary>
    public static bool Differ(IEnumerable<DataSourceDef> left, IEnumerable<DataSourceDef> right)
        => JsonSerializer.Serialize(left.ToList()) != JsonSerializer.Serialize(right.ToList());
}
