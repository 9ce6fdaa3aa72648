/*
 * Supplies the small value types and helpers behind the data manager grid's cells: a connector
 * label picker, a tag-field name test, and a tooltip converter that explains each cell. The
 * converter gets its column from the binding parameter, either a ColumnCellContext or any object
 * whose string form is the field name. It then checks the row's pending changes and field access
 * map to choose between a tag hint, a before-and-after message, an absence note or a lock reason.
 */
namespace Plant3DDataManager.UI;

using System.Windows.Data;
using PIDConnectorHelper.Models;
using Plant3DDataManager.Models;

internal readonly record struct CellAccess(FieldAccessKind Kind, bool IsPresent);
internal readonly record struct LoadScopeOption(DataManagerLoadScope Scope, string Label);
internal readonly record struct PreviewRowLimitOption(int Limit, string Label);

internal static class DataManagerWindowOpcHelpers
{
    /// <summary>
    /// The first non-blank of origin or destination, connector number and tag is used, so blank
    /// origin and connector number with tag "P-101" gives "P-101"; the "#" plus row id fallback is
    /// never blank.
    /// </summary>
    public static string ConnectorLabel(OpcItem opc)
        => FirstNonEmpty(opc.OriginOrDestination, opc.ConnectorNumber, opc.Tag, $"#{opc.RowId}");

    private static string FirstNonEmpty(params string[] values)
        => values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? "";
}

internal readonly record struct ColumnCellContext(string Field, FieldAccessKind ColumnKind)
{
    /// <summary>
    /// A plain parameter such as "Size" becomes that field with Editable kind; a null parameter
    /// gives an empty field name.
    /// </summary>
    public static ColumnCellContext From(object? parameter)
    {
        if (parameter is ColumnCellContext context) return context;
        return new ColumnCellContext(parameter?.ToString() ?? "", FieldAccessKind.Editable);
    }
}

internal sealed class FieldCellToolTipConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        var columnContext = ColumnCellContext.From(parameter);
        string field = columnContext.Field;
        if (value is not DataManagerRow row) return "";
        // Tag fields win over pending and access messages; "$Tag" is tested on its own because
        // IsTagField does not match it.
        if (DataManagerWindowFieldHelpers.IsTagField(field) || field == "$Tag")
        {
            return "Right-click this Tag cell and choose Assign. Data Manager opens the native Plant 3D dialog unless Assign Tag Extended takeover is enabled.";
        }
        // Before and after are shown only when the original value was recorded; a missing source
        // reads "Pending change".
        if (row.PendingFields.Contains(field) && row.PendingOriginalValues.TryGetValue(field, out var original))
        {
            string updated = row[field];
            string source = row.PendingSources.TryGetValue(field, out var pending) ? pending : "Pending change";
            return $"Previous: {DisplayValue(original)}\nNew: {DisplayValue(updated)}\nSource: {source}";
        }
        // A field absent from the row's access map is reported as not present rather than locked.
        if (!row.Fields.TryGetValue(field, out var fieldAccess)) return "This field is not present on this row.";
        // TagCommand shows its reason unchanged, and every kind other than Editable or TagCommand
        // gets the "Locked: " prefix.
        return fieldAccess.Kind switch
        {
            FieldAccessKind.Editable => "Editable. Type directly in this cell.",
            FieldAccessKind.TagCommand => fieldAccess.Reason,
            _ => "Locked: " + fieldAccess.Reason
        };
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => Binding.DoNothing;

    private static string DisplayValue(string value) => string.IsNullOrEmpty(value) ? "(empty)" : value;
}

internal static class DataManagerWindowFieldHelpers
{
    /// <summary>
    /// Matching ignores case, so "tag no" matches while "Tag_No" does not.
    /// </summary>
    public static bool IsTagField(string field)
        => field.Equals("Tag", StringComparison.OrdinalIgnoreCase)
        || field.Equals("TagNo", StringComparison.OrdinalIgnoreCase)
        || field.Equals("Tag No", StringComparison.OrdinalIgnoreCase)
        || field.Equals("TagNumber", StringComparison.OrdinalIgnoreCase)
        || field.Equals("Tag Number", StringComparison.OrdinalIgnoreCase)
        || field.Equals("TagValue", StringComparison.OrdinalIgnoreCase);
}
