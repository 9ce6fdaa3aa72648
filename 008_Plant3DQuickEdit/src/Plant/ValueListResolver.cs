using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.ProcessPower.DataObjects;

namespace Plant3DQuickEdit.Plant;

/// <summary>
/// v1.3.6 — resolves the valid values for a property into a simple
/// <c>IReadOnlyList&lt;string&gt;</c>. QuickEdit picklist/list properties
/// surface this list directly in the property grid.
///
/// <para>Sources are tried in this order, walking up the base tables:</para>
/// <list type="number">
///   <item><description>
///     <b>Literal delimited string</b> on one of the column's
///     list attributes (e.g. <c>EnumValues</c>).
///   </description></item>
///   <item><description>
///     <b>Picklist reference</b> on the column's picklist-name attribute;
///     the PnPPicklists and PnPPicklistValues tables contain the
///     selectable options.
///   </description></item>
///   <item><description>
///     <b>Reference to a value-list table</b> on the column's
///     <c>ValueList</c> / <c>VALUELIST</c> (or similar) attribute — the
///     value names a DataLinks table whose contents form the list.
///   </description></item>
///   <item><description>
///     <b>Inline delimited list</b> on the column's <c>AllowedValues</c>
///     attribute, used only when it holds more than one entry.
///   </description></item>
/// </list>
/// Returns <c>null</c> when the column has no list — QuickEdit displays
/// a plain editable text value.
/// </summary>
public static class ValueListResolver
{
    private static readonly string[] LiteralListAttributeNames =
    {
        "EnumValues",
        "EnumeratedValues",
        "Values",
        "ENUMLIST",
        "VALUELIST_VALUES",
        "ListValues"
    };

    private static readonly string[] ListReferenceAttributeNames =
    {
        "ValueList",
        "VALUELIST",
        "ListName",
        "ReferenceTable",
        "REFERENCE_TABLE_NAME",
        "LookupTable"
    };

    private static readonly string[] PicklistAttributeNames =
    {
        "PICKLISTNAME",
        "PicklistName",
        "PickListName"
    };

    private static readonly string[] ValueColumnGuesses =
    {
        "Value",
        "DisplayValue",
        "Name",
        "DisplayName",
        "Code",
        "Description"
    };

    /// <summary>
    /// A comma is not in this set but is checked on its own in ParseLiteralList and PickSeparator.
    /// </summary>
    private static readonly char[] ListSeparators = { ';', '|', '\n', '\r' };

    /// <summary>
    /// Returns the valid-value list for <paramref name="columnName"/>
    /// on <paramref name="table"/>, or null if no list source
    /// is configured.
    /// </summary>
    public static IReadOnlyList<string>? GetValueList(
        PnPDatabase db,
        PnPTable table,
        string columnName)
    {
        // 1. Literal delimited list in a column attribute.
        try
        {
            // Each source walks from the class up through its base tables, so an attribute on a
            // derived table wins over its base.
            for (var t = table; t is not null; t = t.BaseTable)
            {
                foreach (var attrName in LiteralListAttributeNames)
                {
                    var literal = ParseLiteralList(SafeGetAttr(t, columnName, attrName));
                    if (literal is not null)
                        return literal;
                }
            }
        }
        catch { }

        // 2. Picklist name attribute. QuickEdit must show the picklist
        //    choices directly instead of falling back to a text box.
        try
        {
            for (var t = table; t is not null; t = t.BaseTable)
            {
                foreach (var attrName in PicklistAttributeNames)
                {
                    // When the typed attribute lookup gives null, the raw PnPColumnAttributes rows
                    // are read as a second try.
                    string? picklistName = SafeGetAttr(t, columnName, attrName)
                        ?? ReadColumnAttributeFromMetadata(db, t.Name, columnName, attrName);
                    if (string.IsNullOrWhiteSpace(picklistName))
                        continue;

                    // A named picklist with no values does not end the search, and the next
                    // attribute or base table is tried.
                    var picklistValues = ReadPicklistValues(db, picklistName!);
                    if (picklistValues is { Count: > 0 })
                        return picklistValues;
                }
            }
        }
        catch { }

        // 3. Reference to a value-list table name or a column attribute
        //    that carries one.
        try
        {
            for (var t = table; t is not null; t = t.BaseTable)
            {
                foreach (var attrName in ListReferenceAttributeNames)
                {
                    var listName = SafeGetAttr(t, columnName, attrName);
                    if (string.IsNullOrEmpty(listName)) continue;
                    var resolved = ReadValueListTable(db, listName!);
                    if (resolved is { Count: > 0 })
                        return resolved;
                }
            }
        }
        catch { }

        // 4. AllowedValues attribute with more than one entry.
        try
        {
            // Only the given table is read here, with no walk up the base tables, and a single
            // entry is not taken as a list.
            var inline = ParseLiteralList(SafeGetAttr(table, columnName, "AllowedValues"));
            if (inline is { Count: > 1 })
                return inline;
        }
        catch { }

        return null;
    }

    /// <summary>
    /// Splits a delimited string into a unique, trimmed list of
    /// candidate strings. Accepts <c>;</c>, <c>|</c>, <c>,</c>, and
    /// newline separators. Returns null for empty input so the
    /// caller can distinguish "no list" from "empty list".
    /// </summary>
    private static IReadOnlyList<string>? ParseLiteralList(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // A value with no separator at all, such as "Steel", is not treated as a one-item list.
        if (raw.IndexOfAny(ListSeparators) < 0 && raw.IndexOf(',') < 0)
            return null;                       // single-token strings are not lists
        // Only the most frequent separator splits the value. For example, "A;B;C,D" splits on ';'
        // into "A", "B" and "C,D".
        char sep = PickSeparator(raw);
        var parts = raw.Split(new[] { sep }, StringSplitOptions.RemoveEmptyEntries)
                       .Select(s => s.Trim())
                       .Where(s => s.Length > 0)
                       .Distinct(StringComparer.OrdinalIgnoreCase)
                       .ToList();
        // Input made only of separators gives null rather than an empty list.
        return parts.Count > 0 ? parts : null;
    }

    private static char PickSeparator(string raw)
    {
        // '\r' is not counted, so CRLF text splits on '\n' and the trailing '\r' is removed by
        // Trim.
        int semi   = raw.Count(c => c == ';');
        int pipe   = raw.Count(c => c == '|');
        int nl     = raw.Count(c => c == '\n');
        int comma  = raw.Count(c => c == ',');
        int max    = Math.Max(Math.Max(semi, pipe), Math.Max(nl, comma));
        // Ties are settled in this order: ';' first, then '|', then newline, then ','.
        if (max == semi)  return ';';
        if (max == pipe)  return '|';
        if (max == nl)    return '\n';
        return ',';
    }

    private static string? SafeGetAttr(PnPTable table, string columnName, string attrName)
    {
        try { return table.GetColumnAttribute(columnName, attrName); }
        catch { return null; }
    }

    /// <summary>
    /// Fallback for schema rows where PnP's typed GetColumnAttribute
    /// lookup returns nothing: reads the PnPColumnAttributes rows directly.
    /// </summary>
    private static string? ReadColumnAttributeFromMetadata(
        PnPDatabase db,
        string tableName,
        string columnName,
        string attrName)
    {
        try
        {
            PnPTable? attrsTable = null;
            try { attrsTable = db.Tables["PnPColumnAttributes"]; }
            catch { }

            if (attrsTable is null)
                return null;

            // This scans every attribute row for each call, and the first non-blank match wins.
            foreach (PnPRow attrRow in attrsTable.Select(""))
            {
                if (!EqualsIgnoreCase(ReadString(attrRow, "TableName"), tableName)) continue;
                if (!EqualsIgnoreCase(ReadString(attrRow, "ColumnName"), columnName)) continue;
                if (!EqualsIgnoreCase(ReadString(attrRow, "AttributeName"), attrName)) continue;

                var value = ReadString(attrRow, "AttributeValue");
                if (!string.IsNullOrWhiteSpace(value))
                    return value!;
            }
        }
        catch { }

        return null;
    }

    private static List<string>? ReadPicklistValues(PnPDatabase db, string picklistName)
    {
        try
        {
            PnPTable? picklistsTable = null;
            PnPTable? valuesTable = null;
            try { picklistsTable = db.Tables["PnPPicklists"]; }
            catch { }
            try { valuesTable = db.Tables["PnPPicklistValues"]; }
            catch { }

            if (picklistsTable is null || valuesTable is null)
                return null;

            var picklistIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // A picklist can match on its name or its display name, ignoring case.
            foreach (PnPRow row in picklistsTable.Select(""))
            {
                var rowName = ReadString(row, "PicklistName");
                var displayName = ReadString(row, "DisplayName");
                if (!EqualsIgnoreCase(rowName, picklistName)
                    && !EqualsIgnoreCase(displayName, picklistName))
                    continue;

                // PnPID, PicklistId and the row ID are all collected, because a value row's
                // PicklistId may match any of them.
                AddIfPresent(picklistIds, ReadString(row, "PnPID"));
                AddIfPresent(picklistIds, ReadString(row, "PicklistId"));
                try { AddIfPresent(picklistIds, row.RowId.ToString()); }
                catch { }
            }

            // An empty result means no matching picklist header row, and gives null rather than an
            // empty list.
            if (picklistIds.Count == 0)
                return null;

            var values = new List<string>();
            foreach (PnPRow row in valuesTable.Select(""))
            {
                var picklistId = ReadString(row, "PicklistId");
                if (string.IsNullOrWhiteSpace(picklistId) || !picklistIds.Contains(picklistId!))
                    continue;

                var value = ReadString(row, "PicklistValue");
                if (!string.IsNullOrWhiteSpace(value))
                    values.Add(value!);
            }

            // Values keep table order with case-insensitive duplicates removed, so this can still
            // be an empty list.
            return values.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }
        catch
        {
            return null;
        }
    }

    private static List<string>? ReadValueListTable(PnPDatabase db, string listName)
    {
        try
        {
            PnPTable? listTable = null;
            try { listTable = db.Tables[listName]; }
            catch { }

            if (listTable is null) return null;

            string? valueColumn = null;
            try
            {
                // The first column whose name matches a guess in table column order is used, not
                // the first guess in ValueColumnGuesses order.
                foreach (PnPColumn c in listTable.AllColumns)
                {
                    if (ValueColumnGuesses.Contains(c.Name, StringComparer.OrdinalIgnoreCase))
                    {
                        valueColumn = c.Name;
                        break;
                    }
                }
            }
            catch { }

            if (valueColumn is null)
                return null;

            var values = new List<string>();
            try
            {
                foreach (PnPRow row in listTable.Select(""))
                {
                    try
                    {
                        var raw = row[valueColumn];
                        // Null and DBNull cells are skipped, and so are cells that convert to an
                        // empty string.
                        if (raw is null || raw is System.DBNull) continue;
                        var str = raw.ToString() ?? "";
                        if (str.Length > 0) values.Add(str);
                    }
                    catch { }
                }
            }
            catch { }
            // A failed row read is skipped silently, so the list can be partial or empty.
            return values.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }
        catch
        {
            return null;
        }
    }

    private static string? ReadString(PnPRow row, string columnName)
    {
        try
        {
            object? value = row[columnName];
            // DBNull is mapped to null so that callers' blank checks treat it like a missing
            // value.
            return value is null || value is DBNull ? null : value.ToString();
        }
        catch
        {
            return null;
        }
    }

    private static bool EqualsIgnoreCase(string? left, string right)
        => string.Equals(left, right, StringComparison.OrdinalIgnoreCase);

    private static void AddIfPresent(HashSet<string> values, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
            values.Add(value!);
    }
}
