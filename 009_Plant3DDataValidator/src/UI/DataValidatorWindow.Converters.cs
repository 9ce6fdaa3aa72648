/*
 * WPF helpers nested in DataValidatorWindow for status filtering and display of grid cells. Both
 * converters are one-way: each reads from its bound value plus a ConverterParameter, returns an
 * empty string when the inputs are not of the expected type, and leaves the source untouched on
 * edit. Each exposes a single shared Instance for use in bindings.
 */
using System;
using System.Collections.Concurrent;
using System.Data;
using System.Globalization;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using Plant3DDataValidator.Models;
using Plant3DDataValidator.Core;

namespace Plant3DDataValidator.UI
{
    public partial class DataValidatorWindow : UserControl
    {
        private sealed partial record StatusFilterOption
        {
            /// <summary>
            /// Eleven issue kinds in a fixed sequence.
            /// </summary>
            private static readonly ValidationIssueKind[] OrderedKinds =
            {
                ValidationIssueKind.Match,
                ValidationIssueKind.ValueMismatch,
                ValidationIssueKind.MissingInA,
                ValidationIssueKind.MissingInB,
                ValidationIssueKind.MissingInC,
                ValidationIssueKind.DuplicateKeyInA,
                ValidationIssueKind.DuplicateKeyInB,
                ValidationIssueKind.DuplicateKeyInC,
                ValidationIssueKind.EmptyKey,
                ValidationIssueKind.Written,
                ValidationIssueKind.WriteFailed
            };
        }

        /// <summary>
        /// Needs the issue as the bound value and the column as the ConverterParameter, then hands
        /// both to ExtraResultValue.
        /// </summary>
        private sealed class ResultExtraValueConverter : IValueConverter
        {
            public static readonly ResultExtraValueConverter Instance = new();

            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
                => value is ValidationIssue issue && parameter is ValidationResultPropertyColumn column
                    ? ExtraResultValue(issue, column)
                    : "";

            /// <summary>
            /// Binding.DoNothing leaves the source value as it is when the cell is edited.
            /// </summary>
            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
                => Binding.DoNothing;
        }

        private sealed class PreviewFieldValueConverter : IValueConverter
        {
            public static readonly PreviewFieldValueConverter Instance = new();

            /// <summary>
            /// Reads one column of a preview row, with the column name passed as the parameter.
            /// </summary>
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                if (value is not DataRowView row || parameter is not string fieldName)
                    return "";

                try
                {
                    var raw = row[fieldName];
                    // Database nulls show as an empty cell.
                    return raw == DBNull.Value ? "" : raw?.ToString() ?? "";
                }
                catch
                {
                    // Indexing a DataRowView by a column name it lacks throws, so an unknown field
                    // also shows as empty.
                    return "";
                }
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
                => Binding.DoNothing;
        }
    }
}
