// Small working replacement for the ExcelDataReader.DataSet package (not served by the package
// registry here): AsDataSet with the configuration members the add-in uses (UseColumnDataType,
// ConfigureDataTable -> UseHeaderRow, ReadHeaderRow, EmptyColumnNamePrefix, FilterRow, FilterColumn).
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;

namespace ExcelDataReader
{
    public class ExcelDataSetConfiguration
    {
        /// <summary>When true, a column takes the type of its values when they all share one; else object.</summary>
        public bool UseColumnDataType { get; set; } = true;
        public Func<IExcelDataReader, ExcelDataTableConfiguration>? ConfigureDataTable { get; set; }
        public Func<IExcelDataReader, bool>? FilterSheet { get; set; }
    }

    public class ExcelDataTableConfiguration
    {
        public string EmptyColumnNamePrefix { get; set; } = "Column";
        public bool UseHeaderRow { get; set; }
        /// <summary>Runs before the header row is read, e.g. to skip rows above it.</summary>
        public Action<IExcelDataReader>? ReadHeaderRow { get; set; }
        public Func<IExcelDataReader, bool>? FilterRow { get; set; }
        public Func<IExcelDataReader, int, bool>? FilterColumn { get; set; }
    }

    public static class ExcelDataReaderExtensions
    {
        public static DataSet AsDataSet(this IExcelDataReader self, ExcelDataSetConfiguration? configuration = null)
        {
            configuration ??= new ExcelDataSetConfiguration();
            self.Reset();
            var result = new DataSet();
            do
            {
                if (configuration.FilterSheet != null && !configuration.FilterSheet(self)) continue;
                var tableConfiguration = configuration.ConfigureDataTable?.Invoke(self) ?? new ExcelDataTableConfiguration();
                result.Tables.Add(ReadTable(self, configuration, tableConfiguration));
            }
            while (self.NextResult());
            result.AcceptChanges();
            return result;
        }

        private static DataTable ReadTable(IExcelDataReader reader, ExcelDataSetConfiguration configuration, ExcelDataTableConfiguration tableConfiguration)
        {
            var table = new DataTable(reader.Name);
            var columnIndexes = new List<int>();
            var first = true;
            var rows = new List<object?[]>();
            while (true)
            {
                if (first && tableConfiguration.UseHeaderRow)
                {
                    tableConfiguration.ReadHeaderRow?.Invoke(reader);
                    if (!reader.Read()) break;
                    for (var i = 0; i < reader.FieldCount; i++)
                    {
                        if (tableConfiguration.FilterColumn != null && !tableConfiguration.FilterColumn(reader, i)) continue;
                        var name = Convert.ToString(reader.GetValue(i), CultureInfo.CurrentCulture);
                        if (string.IsNullOrEmpty(name)) name = tableConfiguration.EmptyColumnNamePrefix + i.ToString(CultureInfo.InvariantCulture);
                        AddColumn(table, name!);
                        columnIndexes.Add(i);
                    }
                    first = false;
                    continue;
                }
                if (!reader.Read()) break;
                if (first)
                {
                    for (var i = 0; i < reader.FieldCount; i++)
                    {
                        if (tableConfiguration.FilterColumn != null && !tableConfiguration.FilterColumn(reader, i)) continue;
                        AddColumn(table, tableConfiguration.EmptyColumnNamePrefix + i.ToString(CultureInfo.InvariantCulture));
                        columnIndexes.Add(i);
                    }
                    first = false;
                }
                if (tableConfiguration.FilterRow != null && !tableConfiguration.FilterRow(reader)) continue;
                var values = new object?[columnIndexes.Count];
                for (var c = 0; c < columnIndexes.Count; c++)
                    values[c] = columnIndexes[c] < reader.FieldCount ? reader.GetValue(columnIndexes[c]) : null;
                rows.Add(values);
            }
            // Columns take their values' common type when asked; otherwise they hold objects.
            for (var c = 0; c < table.Columns.Count; c++)
            {
                Type? type = null;
                if (configuration.UseColumnDataType)
                    foreach (var row in rows)
                    {
                        var value = row[c];
                        if (value == null) continue;
                        if (type == null) type = value.GetType();
                        else if (type != value.GetType()) { type = typeof(object); break; }
                    }
                table.Columns[c].DataType = type ?? typeof(object);
            }
            table.BeginLoadData();
            foreach (var row in rows)
            {
                var dataRow = table.NewRow();
                for (var c = 0; c < row.Length; c++) dataRow[c] = row[c] ?? DBNull.Value;
                table.Rows.Add(dataRow);
            }
            table.EndLoadData();
            return table;
        }

        private static void AddColumn(DataTable table, string name)
        {
            var unique = name;
            // Repeated header names get a numeric suffix, as the package does: Name, Name_1, Name_2.
            for (var n = 1; table.Columns.Contains(unique); n++) unique = name + "_" + n.ToString(CultureInfo.InvariantCulture);
            table.Columns.Add(unique, typeof(object));
        }
    }
}
