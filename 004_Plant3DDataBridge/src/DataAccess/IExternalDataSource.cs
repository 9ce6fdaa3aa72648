/*
 * Contract for a disposable external table: its column names, rows as column-to-value maps with
 * nullable values, a row-capped preview, and lookups of the rows whose given column matches a
 * value.
 */
namespace Plant3DDataBridge.DataAccess;

public interface IExternalDataSource : IDisposable
{
    IReadOnlyList<string> GetColumns();
    IReadOnlyList<IReadOnlyDictionary<string, object?>> GetRows();
    IReadOnlyList<IReadOnlyDictionary<string, object?>> GetRows(IReadOnlyCollection<string> columns);
    IReadOnlyList<IReadOnlyDictionary<string, object?>> GetPreviewRows(int maxRows);
    IReadOnlyDictionary<string, object?>? FindRow(string externalColumn, object matchValue);
    IReadOnlyList<IReadOnlyDictionary<string, object?>> FindRows(string externalColumn, object matchValue);
}
