/*
 * Finds the permitted values for a Plant database column by trying four sources in a fixed order
 * and returning the first that yields values. The sources are literal list text in column
 * attributes, picklist names resolved through the picklist tables, attributes that name a separate
 * value-list table, and an AllowedValues attribute. The first three sources walk from the given
 * table up through its base tables and try every attribute name at each level before moving up.
 * Each stage catches its own exceptions, so a failure passes on to the next stage, and null means
 * no list applies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.ProcessPower.DataObjects;

namespace Plant3DQuickEdit.Plant;

public static class ValueListResolver
{
    /// <summary>
    /// Attributes that hold the list text inline, tried in this order at each table level.
    /// </summary>
    private static readonly string[] LiteralListAttributeNames =
    {
        "EnumValues", "EnumeratedValues", "Values", "ENUMLIST", "VALUELIST_VALUES", "ListValues"
    };

    /// <summary>
    /// Attributes whose value is the name of a table that holds the list.
    /// </summary>
    private static readonly string[] ListReferenceAttributeNames =
    {
        "ValueList", "VALUELIST", "ListName", "ReferenceTable", "REFERENCE_TABLE_NAME", "LookupTable"
    };

    private static readonly string[] PicklistAttributeNames =
    {
        "PICKLISTNAME", "PicklistName", "PickListName"
    };

    /// <summary>
    /// The chosen column is the first one in the table's column order whose name matches any entry
    /// here, ignoring case; the order of this array does not decide.
    /// </summary>
    private static readonly string[] ValueColumnGuesses =
    {
        "Value", "DisplayValue", "Name", "DisplayName", "Code", "Description"
    };

    /// <summary>
    /// Any of these characters, or a comma, marks an attribute value as a list rather than a single
    /// value.
    /// </summary>
    private static readonly char[] ListSeparators = { ';', '|', '\n', '\r' };

    /// <summary>
    /// Returns the permitted values for a column, or null if no value list applies.
    /// </summary>
    public static IReadOnlyList<string>? GetValueList(PnPDatabase db, PnPTable table, string columnName)
    {
        // 1) LITERAL LIST ATTRIBUTES — walk the base-table chain.
        try
        {
            // The walk starts at the given table, so a derived table's own attribute wins over the
            // same attribute on a base table.
            for (PnPTable? current = table; current is not null; current = current.BaseTable)
            {
                foreach (string attr in LiteralListAttributeNames)
                {
                    List<string>? parsed = ParseLiteralList(SafeGetAttr(current, columnName, attr));
                    // ParseLiteralList returns either null or a non-empty list, so any non-null
                    // result ends the search.
                    if (parsed is not null) return parsed;
                }
            }
        }
        catch { }

        // 2) PICKLIST ATTRIBUTES — resolve a picklist name through PnPPicklists/PnPPicklistValues.
        try
        {
            for (PnPTable? current = table; current is not null; current = current.BaseTable)
            {
                foreach (string attr in PicklistAttributeNames)
                {
                    // The metadata table is consulted only when the table API returns null; an
                    // empty string does not trigger the fallback and is skipped by the blank check
                    // below.
                    string? raw = SafeGetAttr(current, columnName, attr)
                               ?? ReadColumnAttributeFromMetadata(db, current.Name, columnName, attr);
                    if (string.IsNullOrWhiteSpace(raw)) continue;

                    List<string>? parsed = ReadPicklistValues(db, raw!);
                    // An empty picklist does not end the search; the next attribute or base table
                    // is tried.
                    if (parsed is { Count: > 0 }) return parsed;
                }
            }
        }
        catch { }

        // 3) A VALUE-LIST TABLE NAME HELD IN AN ATTRIBUTE, e.g. ValueList = "LineNoSuffix".
        try
        {
            for (PnPTable? current = table; current is not null; current = current.BaseTable)
            {
                foreach (string attr in ListReferenceAttributeNames)
                {
                    string? listName = SafeGetAttr(current, columnName, attr);
                    if (string.IsNullOrEmpty(listName)) continue;

                    List<string>? resolved = ReadValueListTable(db, listName!);
                    if (resolved is { Count: > 0 }) return resolved;
                }
            }
        }
        catch { }

        // 4) An AllowedValues attribute on the table itself.
        try
        {
            // Only the given table is checked, not its base tables, and a single value does not
            // count as a list.
            List<string>? parsed = ParseLiteralList(SafeGetAttr(table, columnName, "AllowedValues"));
            if (parsed is { Count: > 1 }) return parsed;
        }
        catch { }

        return null;
    }

    private static List<string>? ParseLiteralList(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // Text with no separator is treated as one value, not a list: "A" returns null, while
        // "A,B" goes on to be split.
        if (raw!.IndexOfAny(ListSeparators) < 0 && !raw.Contains(",")) return null;

        // Worked example: "A;B,C" has one semicolon and one comma; ties go to the earlier of
        // semicolon, pipe, newline and comma, so the result is "A" and "B,C". With "A\r\nB",
        // newline wins and trimming removes the leftover "\r".
        char separator = PickSeparator(raw);
        List<string> values = raw.Split(separator, StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Trim())
            .Where(s => s.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Text made only of separators and spaces, such as "; ;", leaves no values and gives null.
        return values.Count > 0 ? values : null;
    }

    private static char PickSeparator(string raw)
    {
        // Semicolon first, then pipe, newline, finally comma.
        int semis = raw.Count(c => c == ';');
        int pipes = raw.Count(c => c == '|');
        int lines = raw.Count(c => c == '\n');
        int commas = raw.Count(c => c == ',');
        int best = Math.Max(Math.Max(semis, pipes), Math.Max(lines, commas));
        if (best == semis) return ';';
        if (best == pipes) return '|';
        if (best == lines) return '\n';
        return ',';
    }

    /// <summary>
    /// Any exception from the table API, such as one for an unknown column or attribute, becomes
    /// null.
    /// </summary>
    private static string? SafeGetAttr(PnPTable table, string columnName, string attrName)
    {
        try { return table.GetColumnAttribute(columnName, attrName); }
        catch { return null; }
    }

    private static string? ReadColumnAttributeFromMetadata(PnPDatabase db, string tableName, string columnName, string attrName)
    {
        try
        {
            PnPTable? attrTable = null;
            try { attrTable = db.Tables["PnPColumnAttributes"]; } catch { }
            if (attrTable is null) return null;
            // An empty filter selects every row. All three keys are compared ignoring case, and
            // the first matching row with a non-blank value wins.
            foreach (PnPRow row in attrTable.Select(""))
            {
                if (EqualsIgnoreCase(ReadString(row, "TableName"), tableName)
                    && EqualsIgnoreCase(ReadString(row, "ColumnName"), columnName)
                    && EqualsIgnoreCase(ReadString(row, "AttributeName"), attrName))
                {
                    string? value = ReadString(row, "AttributeValue");
                    if (!string.IsNullOrWhiteSpace(value)) return value;
                }
            }
        }
        catch { }
        return null;
    }

    private static List<string>? ReadPicklistValues(PnPDatabase db, string picklistName)
    {
        try
        {
            PnPTable? picklists = null;
            PnPTable? values = null;
            try { picklists = db.Tables["PnPPicklists"]; } catch { }
            try { values = db.Tables["PnPPicklistValues"]; } catch { }
            if (picklists is null || values is null) return null;

            // Find the picklist id(s) whose name matches.
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (PnPRow row in picklists.Select(""))
            {
                string? name = ReadString(row, "PicklistName");
                string? display = ReadString(row, "DisplayName");
                if (!EqualsIgnoreCase(name, picklistName) && !EqualsIgnoreCase(display, picklistName)) continue;
                AddIfPresent(ids, ReadString(row, "PnPID"));
                AddIfPresent(ids, ReadString(row, "PicklistId"));
                try { AddIfPresent(ids, row.RowId.ToString()); } catch { }
            }
            if (ids.Count == 0) return null;

            var collected = new List<string>();
            foreach (PnPRow row in values.Select(""))
            {
                string? id = ReadString(row, "PicklistId");
                if (string.IsNullOrWhiteSpace(id) || !ids.Contains(id!)) continue;
                string? value = ReadString(row, "PicklistValue");
                if (!string.IsNullOrWhiteSpace(value)) collected.Add(value!);
            }
            // This can be an empty list when the picklist has no values; the caller treats empty
            // as no result.
            return collected.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }
        catch { return null; }
    }

    private static List<string>? ReadValueListTable(PnPDatabase db, string listName)
    {
        try
        {
            PnPTable? t = null;
            // The attribute value is used directly as the table name; if the lookup throws or
            // finds nothing, the result is null.
            try { t = db.Tables[listName]; } catch { }
            if (t is null) return null;

            // Use the first value-like column; without one there is no list.
            string? valueColumn = null;
            try
            {
                foreach (PnPColumn column in t.AllColumns)
                {
                    if (ValueColumnGuesses.Contains(column.Name, StringComparer.OrdinalIgnoreCase))
                    {
                        valueColumn = column.Name;
                        break;
                    }
                }
            }
            catch { }
            if (valueColumn is null) return null;

            var collected = new List<string>();
            try
            {
                foreach (PnPRow row in t.Select(""))
                {
                    try
                    {
                        // A row whose read throws is skipped on its own, so one bad row does not
                        // lose the rest of the list.
                        object? raw = row[valueColumn!];
                        if (raw is null || raw == DBNull.Value) continue;
                        string text = raw.ToString() ?? "";
                        if (text.Length > 0) collected.Add(text);
                    }
                    catch { }
                }
            }
            catch { }
            // Duplicates are removed ignoring case, and the first spelling is kept; the list may
            // be empty.
            return collected.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }
        catch { return null; }
    }

    private static string? ReadString(PnPRow row, string columnName)
    {
        try
        {
            object? raw = row[columnName];
            // Database nulls come back as null, just like missing values.
            return raw is null or DBNull ? null : raw.ToString();
        }
        catch { return null; }
    }

    private static bool EqualsIgnoreCase(string? left, string? right)
        => string.Equals(left, right, StringComparison.OrdinalIgnoreCase);

    private static void AddIfPresent(HashSet<string> values, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value)) values.Add(value!);
    }
}
