/*
 * Feeds the validator's preview grid and results grid from loaded A/B/C data sets and validation
 * issues. BuildPreviewTable turns a data set into a DataTable with a hidden flag column, and
 * ConfigurePreviewGrid then shows that table with rows tinted by the flag. The field combos and
 * search lists are rebuilt from each side's data set. Result property columns are inserted into
 * the results grid before issues are filtered, and column widths are fitted afterwards on a
 * deferred dispatcher pass. Saved results are read off the UI thread and rebuilt into issues whose
 * rows carry no DataLinksManager until EnsureRowDataLinksManager resolves one, and they are
 * written back only while no OData proofs are held.
 */
using Autodesk.ProcessPower.PlantInstance;
using Plant3DDataValidator.Core;
using Plant3DDataValidator.Models;
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Path = System.IO.Path;
using MessageBox = System.Windows.MessageBox;

namespace Plant3DDataValidator.UI
{
    public partial class DataValidatorWindow : UserControl
    {
        /// <summary>
        /// Column order puts the priority fields that exist in the source first, then every other
        /// source field, with case-insensitive duplicates dropped. Example: priority ["Tag","Size"]
        /// and source ["Size","Desc","tag"] give the columns Tag, Size, Desc, and the column takes
        /// the priority spelling "Tag".
        /// </summary>
        private static DataTable BuildPreviewTable(
            ValidationDataSet dataSet,
            IReadOnlyList<string> priorityFields,
            int rowLimit,
            string keyField,
            string previewRegexPattern)
        {
            DataTable table = new DataTable();
            // Fields come from the value keys actually present in the rows, in first-seen order.
            // The declared dataSet.Fields list is used only when no row carries any value.
            List<string> rowFields = dataSet.Rows.SelectMany(r => r.Values.Keys).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            List<string> sourceFields = rowFields.Count > 0 ? rowFields : dataSet.Fields;
            List<string> fields = priorityFields
                .Where(field => sourceFields.Contains(field, StringComparer.OrdinalIgnoreCase))
                .Concat(sourceFields)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            foreach (string field in fields)
            {
                table.Columns.Add(field);
            }

            // Boolean flag column that is never shown as a grid column; ConfigurePreviewGrid reads
            // it to tint matching rows.
            table.Columns.Add(RegexPreviewMatchColumn, typeof(bool));

            Regex excludeRegex = null;
            keyField = keyField?.Trim() ?? "";
            previewRegexPattern = previewRegexPattern?.Trim() ?? "";
            // Both a key field and a pattern are required. An invalid pattern is swallowed and
            // leaves excludeRegex null, so the preview still builds with no row flagged.
            if (!string.IsNullOrWhiteSpace(keyField) && !string.IsNullOrWhiteSpace(previewRegexPattern))
            {
                try
                {
                    excludeRegex = CreateExcludeRegex(previewRegexPattern);
                }
                catch
                {
                }
            }

            // A rowLimit of 0 means every row; any other value is passed to Take.
            foreach (ValidationRow row in rowLimit != 0 ? dataSet.Rows.Take(rowLimit) : dataSet.Rows)
            {
                DataRow dataRow = table.NewRow();
                foreach (string field in fields)
                {
                    dataRow[field] = row.Text(field);
                }

                string keyText = row.Text(keyField);
                // A null regex makes the comparison false, so rows are flagged only when a pattern
                // compiled and matched the key text.
                dataRow[RegexPreviewMatchColumn] = excludeRegex?.IsMatch(keyText) == true;
                table.Rows.Add(dataRow);
            }

            return table;
        }

        /// <summary>
        /// The display name is used only when it exists, is not blank and differs from the raw name
        /// ignoring case. Example: field "Tag" with display name "TAG" stays "Tag".
        /// </summary>
        private static string FormatFieldLabel(string field, ValidationDataSet dataSet)
        {
            if (dataSet != null &&
                dataSet.FieldDisplayNames.TryGetValue(field, out string displayName) &&
                !string.IsNullOrWhiteSpace(displayName) &&
                !string.Equals(field, displayName, StringComparison.OrdinalIgnoreCase))
            {
                return displayName;
            }

            return field;
        }

        /// <summary>
        /// Columns are built by hand so the flag column can be skipped. Each binding has no Path,
        /// so the converter receives the whole row item and uses the field name passed as
        /// ConverterParameter to pick the value.
        /// </summary>
        private void ConfigurePreviewGrid(DataGrid previewGrid, DataTable previewTable, ValidationDataSet dataSet)
        {
            previewGrid.AutoGenerateColumns = false;
            previewGrid.Columns.Clear();

            foreach (DataColumn column in previewTable.Columns)
            {
                string field = column.ColumnName;
                if (field == RegexPreviewMatchColumn)
                {
                    continue;
                }

                var dataColumn = new DataGridTextColumn
                {
                    Header = FormatFieldLabel(field, dataSet),
                    Binding = new Binding
                    {
                        Converter = PreviewFieldValueConverter.Instance,
                        ConverterParameter = field
                    }
                };
                previewGrid.Columns.Add(dataColumn);
            }

            // Every row gets a white background and black text as a baseline. The data trigger
            // below overrides the background with light red when the row's flag column is true.
            var rowStyle = new Style(typeof(DataGridRow));
            rowStyle.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.White));
            rowStyle.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.Black));

            var previewMatchTrigger = new DataTrigger
            {
                Binding = new Binding($"[{RegexPreviewMatchColumn}]"),
                Value = true
            };
            previewMatchTrigger.Setters.Add(new Setter(
                Control.BackgroundProperty,
                new SolidColorBrush(Color.FromRgb(255, 224, 224))));
            rowStyle.Triggers.Add(previewMatchTrigger);

            previewGrid.RowStyle = rowStyle;
        }

        /// <summary>
        /// A side with no loaded data set gets an empty option list rather than null.
        /// </summary>
        private void ConfigureMappingColumns()
        {
            ResultAFieldCombo.ItemsSource = ResultFieldOptions(_dataA);
            ResultBFieldCombo.ItemsSource = ResultFieldOptions(_dataB);
            ResultCFieldCombo.ItemsSource = ResultFieldOptions(_dataC);
            UpdateFieldSearchLists();
        }

        /// <summary>
        /// Options sort by visible label in the current culture, and ties fall back to the raw
        /// field name, which keeps the order stable.
        /// </summary>
        private static IReadOnlyList<ResultFieldOption> ResultFieldOptions(ValidationDataSet dataSet)
        {
            if (dataSet == null)
            {
                return Array.Empty<ResultFieldOption>();
            }

            return dataSet.Fields
                .Select(field => new ResultFieldOption(
                    field,
                    dataSet.FieldDisplayNames.TryGetValue(field, out string displayName) && !string.IsNullOrWhiteSpace(displayName)
                        ? displayName
                        : field))
                .OrderBy(option => option.Label, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(option => option.Field, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        private static string SelectedResultField(ComboBox comboBox)
        {
            return SelectedComboField(comboBox);
        }

        /// <summary>
        /// Resolves the field in this order: the selected option, then a non-blank SelectedValue
        /// string, then the typed text. Typed text that matches an option's label or field name
        /// maps to that field; otherwise the text itself is returned, so a free-typed field name
        /// passes through and a blank box yields "".
        /// </summary>
        private static string SelectedComboField(ComboBox comboBox)
        {
            if (comboBox.SelectedItem is ResultFieldOption option)
            {
                return option.Field;
            }

            if (comboBox.SelectedValue is string value && !string.IsNullOrWhiteSpace(value))
            {
                return value;
            }

            string typedText = comboBox.Text?.Trim() ?? "";
            ResultFieldOption matched = comboBox.Items.OfType<ResultFieldOption>()
                .FirstOrDefault(candidate =>
                    string.Equals(candidate.Label, typedText, StringComparison.CurrentCultureIgnoreCase) ||
                    string.Equals(candidate.Field, typedText, StringComparison.OrdinalIgnoreCase));
            return matched?.Field ?? typedText;
        }

        /// <summary>
        /// This mirrors SelectedComboField. A blank input clears the combo, a known field selects
        /// its option, and an unknown field is written as plain text so SelectedComboField returns
        /// it unchanged later.
        /// </summary>
        private static void SelectComboField(ComboBox comboBox, string field)
        {
            field = field?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(field))
            {
                comboBox.SelectedItem = null;
                comboBox.SelectedValue = null;
                comboBox.Text = "";
                return;
            }

            ResultFieldOption option = comboBox.Items.OfType<ResultFieldOption>()
                .FirstOrDefault(item => string.Equals(item.Field, field, StringComparison.OrdinalIgnoreCase));
            if (option != null)
            {
                comboBox.SelectedItem = option;
            }
            else
            {
                comboBox.SelectedItem = null;
                comboBox.SelectedValue = null;
                comboBox.Text = field;
            }
        }

        /// <summary>
        /// Any side other than "A", "B" or "C" yields an empty key field.
        /// </summary>
        private string KeyFieldForSide(string side)
        {
            return side switch
            {
                "A" => SelectedComboField(KeyACombo),
                "B" => SelectedComboField(KeyBCombo),
                "C" => SelectedComboField(KeyCCombo),
                _ => ""
            };
        }

        /// <summary>
        /// Fields already used by a mapping on that side are pinned, so they stay listed even when
        /// the search text would filter them out.
        /// </summary>
        private void UpdateFieldSearchLists()
        {
            UpdateFieldSearchList(_mappingFieldsA, _dataA, FieldASearchBox.Text, _mappings.Select(m => m.FieldA));
            UpdateFieldSearchList(_mappingFieldsB, _dataB, FieldBSearchBox.Text, _mappings.Select(m => m.FieldB));
            UpdateFieldSearchList(_mappingFieldsC, _dataC, FieldCSearchBox.Text, _mappings.Select(m => m.FieldC));
        }

        /// <summary>
        /// Updates the bound collection in place instead of replacing it. Entries not wanted are
        /// removed, then the list is walked in desired order: each position is matched, fixed with
        /// a Move, an Insert or a label replacement, or appended at the end.
        /// </summary>
        private static void UpdateFieldSearchList(
            ObservableCollection<ResultFieldOption> target,
            ValidationDataSet dataSet,
            string search,
            IEnumerable<string> pinnedFields)
        {
            string normalized = search?.Trim() ?? "";
            HashSet<string> pinned = new HashSet<string>(
                pinnedFields.Where(field => !string.IsNullOrWhiteSpace(field)),
                StringComparer.OrdinalIgnoreCase);
            // A blank search keeps every option; otherwise an option stays if it is pinned or its
            // label or field contains the search text.
            List<ResultFieldOption> desired = ResultFieldOptions(dataSet)
                .Where(option => string.IsNullOrWhiteSpace(normalized) ||
                    pinned.Contains(option.Field) ||
                    Contains(option.Label, normalized) ||
                    Contains(option.Field, normalized))
                .ToList();
            var desiredFields = new HashSet<string>(desired.Select(option => option.Field), StringComparer.OrdinalIgnoreCase);

            // Removal runs backwards so the indices still to be visited stay valid after each
            // RemoveAt.
            for (int i = target.Count - 1; i >= 0; i--)
            {
                if (!desiredFields.Contains(target[i].Field))
                {
                    target.RemoveAt(i);
                }
            }

            // Example: target [A,C,B] and desired [A,B,C]. At i=0 A matches; at i=1 C differs, B
            // is found at index 2 and moved to 1, giving [A,B,C]; at i=2 C matches.
            for (int i = 0; i < desired.Count; i++)
            {
                if (i < target.Count)
                {
                    if (!StringComparer.OrdinalIgnoreCase.Equals(target[i].Field, desired[i].Field))
                    {
                        int existingIndex = -1;
                        // The search only looks after position i, because every earlier position
                        // already holds its desired entry.
                        for (int j = i + 1; j < target.Count; j++)
                        {
                            if (StringComparer.OrdinalIgnoreCase.Equals(target[j].Field, desired[i].Field))
                            {
                                existingIndex = j;
                                break;
                            }
                        }

                        if (existingIndex >= 0)
                        {
                            target.Move(existingIndex, i);
                        }
                        else
                        {
                            target.Insert(i, desired[i]);
                        }
                    }
                    else if (!string.Equals(target[i].Label, desired[i].Label, StringComparison.CurrentCulture))
                    {
                        // Same field with a changed display label: the entry is swapped so the new
                        // label shows.
                        target[i] = desired[i];
                    }
                }
                else
                {
                    target.Add(desired[i]);
                }
            }
        }

        /// <summary>
        /// Previously added property columns are removed first, so calling this again does not
        /// stack duplicates.
        /// </summary>
        private void UpdateResultColumns()
        {
            foreach (DataGridColumn column in _dynamicResultGridColumns)
            {
                ResultsGrid.Columns.Remove(column);
            }
            _dynamicResultGridColumns.Clear();

            // New columns go before the grid's last existing column, or at index 0 when the grid
            // has no columns.
            int insertIndex = Math.Max(0, ResultsGrid.Columns.Count - 1);
            foreach (ValidationResultPropertyColumn propertyColumn in VisibleResultPropertyColumns())
            {
                var column = new DataGridTextColumn
                {
                    Header = propertyColumn.Header,
                    Width = 140,
                    IsReadOnly = true,
                    Binding = new Binding
                    {
                        Converter = ResultExtraValueConverter.Instance,
                        ConverterParameter = propertyColumn
                    }
                };
                _dynamicResultGridColumns.Add(column);
                // The post-increment keeps the property columns in _resultColumns order.
                ResultsGrid.Columns.Insert(insertIndex++, column);
            }

            UpdateCDependentResultUi();
            QueueAutoFitResultColumns();
        }

        private IEnumerable<ValidationResultPropertyColumn> VisibleResultPropertyColumns()
        {
            // Columns sourced from side C are hidden unless a C source is selected.
            return _resultColumns.Where(column => HasDataCSource || !string.Equals(column.Source, "C", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Only a ValidatorSourceOption counts as a C source; a null selection or an item of any
        /// other type means no C data.
        /// </summary>
        private bool HasDataCSource => SourceCCombo.SelectedItem is ValidatorSourceOption;

        private void UpdateCDependentResultUi()
        {
            Visibility visibility = HasDataCSource ? Visibility.Visible : Visibility.Collapsed;
            ResultCFieldColumn.Visibility = visibility;
            ResultCValueColumn.Visibility = visibility;
            ResultCLocationColumn.Visibility = visibility;
            ZoomCButton.Visibility = visibility;
            ResultCFieldLabel.Visibility = visibility;
            ResultCFieldCombo.Visibility = visibility;
            AddResultColumnCButton.Visibility = visibility;
        }

        /// <summary>
        /// Rebuilds the visible list from _allIssues on every call. An issue is kept only if it
        /// passes the status filter and the parsed search groups.
        /// </summary>
        private void ApplyResultFilters()
        {
            _issues.Clear();
            IReadOnlyList<List<SearchTerm>> searchGroups = ParseSearchQuery(ResultSearchBox.Text?.Trim() ?? "");
            foreach (ValidationIssue issue in _allIssues.Where(ShouldShowIssue).Where(i => MatchesSearchQuery(i, searchGroups)))
            {
                _issues.Add(issue);
            }

            // With no results at all, the status text keeps whatever message it already had.
            if (_allIssues.Count > 0)
            {
                StatusText.Text = $"{_issues.Count:n0} result(s) shown of {_allIssues.Count:n0}.";
            }

            UpdateResultsTitle();
            QueueAutoFitResultColumns();
        }

        /// <summary>
        /// The flag merges many requests into one Background-priority pass, which runs after
        /// pending layout and binding work. It is reset before fitting, so a request made during
        /// the pass queues another one.
        /// </summary>
        private void QueueAutoFitResultColumns()
        {
            if (_autoFitResultColumnsQueued)
            {
                return;
            }

            _autoFitResultColumnsQueued = true;
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                _autoFitResultColumnsQueued = false;
                AutoFitResultColumns();
            }));
        }

        private void AutoFitResultColumns()
        {
            // With no visible issues, the current widths are left as they are.
            if (ResultsGrid == null || _issues.Count == 0)
            {
                return;
            }

            double pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            var typeface = new Typeface(ResultsGrid.FontFamily, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
            // Widths are cached per distinct string, because many cells repeat the same value and
            // text measurement is costly.
            var measuredWidths = new Dictionary<string, double>(StringComparer.Ordinal);

            double Measure(string value)
            {
                value = value ?? "";
                if (!measuredWidths.TryGetValue(value, out double width))
                {
                    measuredWidths[value] = width = MeasureResultText(value, pixelsPerDip, typeface);
                }

                return width;
            }

            foreach (DataGridColumn column in ResultsGrid.Columns.Where(c => c.Visibility == Visibility.Visible))
            {
                // Checkbox columns get a fixed width and are not measured.
                if (column is DataGridCheckBoxColumn)
                {
                    column.Width = new DataGridLength(42);
                    continue;
                }

                string header = column.Header?.ToString() ?? "";
                // The Message column has its own width cap; all other columns share the general
                // cap.
                double maxWidth = string.Equals(header, "Message", StringComparison.OrdinalIgnoreCase)
                    ? MaxMessageAutoFitWidth
                    : MaxResultAutoFitWidth;
                double desiredWidth = Measure(header) + ResultColumnTextPadding;

                foreach (ValidationIssue issue in _issues)
                {
                    // Scanning stops once the column reaches its cap, since no later value can
                    // widen it.
                    if (desiredWidth >= maxWidth)
                    {
                        break;
                    }

                    string value = ResultColumnValue(column, issue);
                    // Cell text gets two more units of padding than the header.
                    desiredWidth = Math.Max(desiredWidth, Measure(value) + ResultColumnTextPadding + 2);
                }

                // The width is clamped between the minimum and the cap, then rounded up. Example:
                // with minimum 42, a desired 37.3 becomes 42; a desired 120.2 under the cap
                // becomes 121.
                double minWidth = column.MinWidth > 0 && !double.IsNaN(column.MinWidth) ? column.MinWidth : 42;
                column.Width = new DataGridLength(Math.Ceiling(Math.Max(minWidth, Math.Min(maxWidth, desiredWidth))));
            }
        }

        private double MeasureResultText(string text, double pixelsPerDip, Typeface typeface)
        {
            // Measured with the grid's own font size and the display's DPI, so widths match what
            // the grid renders.
            var formatted = new FormattedText(
                text ?? "",
                CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                typeface,
                ResultsGrid.FontSize,
                Brushes.Black,
                pixelsPerDip);
            // Trailing spaces are included, so values ending in spaces are not clipped.
            return formatted.WidthIncludingTrailingWhitespace;
        }

        /// <summary>
        /// Returns the same text the grid's bindings show. Property columns are found through their
        /// converter parameter, and built-in columns through their binding path. A column with
        /// neither is sized by its header alone.
        /// </summary>
        private static string ResultColumnValue(DataGridColumn column, ValidationIssue issue)
        {
            if (!(column is DataGridTextColumn textColumn) || !(textColumn.Binding is Binding binding))
            {
                return "";
            }

            if (binding.ConverterParameter is ValidationResultPropertyColumn propertyColumn)
            {
                return ExtraResultValue(issue, propertyColumn);
            }

            return binding.Path?.Path switch
            {
                "Status" => issue.Status,
                "Key" => issue.Key,
                "FieldA" => issue.FieldA,
                "ValueA" => issue.ValueA,
                "FieldB" => issue.FieldB,
                "ValueB" => issue.ValueB,
                "FieldC" => issue.FieldC,
                "ValueC" => issue.ValueC,
                "LocationA" => issue.LocationA,
                "LocationB" => issue.LocationB,
                "LocationC" => issue.LocationC,
                "Message" => issue.Message,
                _ => ""
            };
        }

        /// <summary>
        /// Runs the snapshot load on the thread pool and resumes on the UI thread. Any load failure
        /// is silently dropped, and a window that started closing during the load is left alone.
        /// </summary>
        private async void BeginLoadSavedResults()
        {
            ValidationResultSnapshot snapshot;
            try
            {
                snapshot = await Task.Run(ValidationResultSnapshotStore.Load);
            }
            catch
            {
                return;
            }

            if (_isClosing)
            {
                return;
            }

            ApplySavedResults(snapshot);
        }

        private void ApplySavedResults(ValidationResultSnapshot snapshot)
        {
            // When HasODataState returns true, the method stops here and the saved snapshot never
            // replaces that state.
            if (HasODataState())
            {
                return;
            }

            // An empty snapshot changes no results and only refreshes the title.
            if (snapshot == null || snapshot.Issues.Count == 0)
            {
                UpdateResultsTitle();
                return;
            }

            _lastValidatedAt = snapshot.ValidatedAt;
            // Loaded results carry no OData proofs. Clearing them lets SaveCurrentResults save
            // this set again instead of clearing the store.
            _resultODataProofs.Clear();

            _resultSourceKinds.Clear();
            _resultSourceKinds.AddRange(snapshot.SourceKinds);

            _resultColumns.Clear();
            foreach (ValidationResultPropertyColumn column in snapshot.ResultColumns)
            {
                // Only Source and Field are copied into fresh column objects.
                _resultColumns.Add(new ValidationResultPropertyColumn
                {
                    Source = column.Source,
                    Field = column.Field
                });
            }

            // Columns are rebuilt before the issues are added, so the grid has its property
            // columns ready when filtering fills _issues.
            UpdateResultColumns();
            _allIssues.Clear();
            foreach (ValidationIssueSnapshot issueSnapshot in snapshot.Issues)
            {
                _allIssues.Add(FromSnapshot(issueSnapshot));
            }

            UpdateAvailableStatusFilters();
            ApplyResultFilters();
            // Set after ApplyResultFilters, so this message replaces the "shown of" count.
            StatusText.Text = $"Loaded saved validation results from {ValidationResultSnapshotStore.FormatLocal(snapshot.ValidatedAt)}.";
        }

        /// <summary>
        /// Locations and extra values come back as saved text, because the rebuilt rows have no
        /// live data links. Missing extras become an empty case-insensitive dictionary.
        /// </summary>
        private ValidationIssue FromSnapshot(ValidationIssueSnapshot snapshot)
        {
            return new ValidationIssue
            {
                Kind = snapshot.Kind,
                Key = snapshot.Key,
                FieldA = snapshot.FieldA,
                FieldB = snapshot.FieldB,
                FieldC = snapshot.FieldC,
                ValueA = snapshot.ValueA,
                ValueB = snapshot.ValueB,
                ValueC = snapshot.ValueC,
                Message = snapshot.Message,
                SavedLocationA = snapshot.LocationA,
                SavedLocationB = snapshot.LocationB,
                SavedLocationC = snapshot.LocationC,
                SavedExtraValues = snapshot.ExtraValues ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
                RowA = FromRowSnapshot(snapshot.RowA),
                RowB = FromRowSnapshot(snapshot.RowB),
                RowC = FromRowSnapshot(snapshot.RowC),
                ValueAAgreement = snapshot.ValueAAgreement,
                ValueBAgreement = snapshot.ValueBAgreement,
                ValueCAgreement = snapshot.ValueCAgreement,
                IsSelected = snapshot.IsSelected
            };
        }

        private ValidationRow FromRowSnapshot(ValidationRowSnapshot snapshot)
        {
            // A missing snapshot or a RowId of zero or less means the issue has no row on that
            // side.
            if (snapshot == null || snapshot.RowId <= 0)
            {
                return null;
            }

            return new ValidationRow
            {
                SourceName = snapshot.SourceName,
                SourceKind = snapshot.SourceKind,
                FamilyName = snapshot.FamilyName,
                ClassName = snapshot.ClassName,
                RowId = snapshot.RowId,
                DrawingName = snapshot.DrawingName,
                DrawingPath = snapshot.DrawingPath,
                DataLinksManager = null
            };
        }

        private void EnsureRowDataLinksManager(ValidationRow row)
        {
            // Does nothing for a null row or one that already has a manager, so repeated calls are
            // cheap.
            if (row == null || row.DataLinksManager != null)
            {
                return;
            }

            row.DataLinksManager = ResolveDataLinksManager(row.SourceKind, row.SourceName);
        }

        /// <summary>
        /// Looks for a source option of the same kind and name first. Failing that, it takes the
        /// first option of that kind, which may be a different project with the same kind. Returns
        /// null when neither definition is a Project.
        /// </summary>
        private Autodesk.ProcessPower.DataLinks.DataLinksManager ResolveDataLinksManager(ValidatorSourceKind sourceKind, string sourceName)
        {
            if (_sourceOptions.FirstOrDefault(s => s.Kind == sourceKind && string.Equals(s.Name, sourceName, StringComparison.OrdinalIgnoreCase))?.Definition is Autodesk.ProcessPower.ProjectManager.Project selectedProject)
            {
                return selectedProject.DataLinksManager;
            }

            if (_sourceOptions.FirstOrDefault(s => s.Kind == sourceKind)?.Definition is Autodesk.ProcessPower.ProjectManager.Project fallbackProject)
            {
                return fallbackProject.DataLinksManager;
            }

            return null;
        }

        private void SaveCurrentResults()
        {
            // Nothing is stored before any validation has run.
            if (!_lastValidatedAt.HasValue)
            {
                return;
            }

            // Results backed by OData proofs are never written; the stored snapshot is cleared
            // instead.
            if (_resultODataProofs.Count > 0)
            {
                ValidationResultSnapshotStore.Clear();
                return;
            }

            // ExtraResultValue is passed as a delegate so the store can compute each property
            // column's value per issue.
            ValidationResultSnapshotStore.Save(
                _lastValidatedAt.Value,
                _allIssues,
                _resultColumns.ToList(),
                ExtraResultValue,
                _resultSourceKinds,
                containsOData: false);
        }

        /// <summary>
        /// Freezes each issue's current locations and property column values into its saved fields.
        /// Values are keyed by column header, ignoring case, so two headers that differ only by
        /// case make ToDictionary throw.
        /// </summary>
        private void CaptureSnapshotLocationsAndExtras(IEnumerable<ValidationIssue> issues)
        {
            foreach (ValidationIssue issue in issues)
            {
                issue.SavedLocationA = issue.LocationA;
                issue.SavedLocationB = issue.LocationB;
                issue.SavedLocationC = issue.LocationC;
                issue.SavedExtraValues = _resultColumns.ToDictionary(
                    column => column.Header,
                    column => ExtraResultValue(issue, column),
                    StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// The title shows the validation time only after results exist; the guide overlay is then
        /// refreshed to match.
        /// </summary>
        private void UpdateResultsTitle()
        {
            ResultsTitle.Text = _lastValidatedAt.HasValue
                ? $"Validation results - validated {ValidationResultSnapshotStore.FormatLocal(_lastValidatedAt.Value)}"
                : "Validation results";
            UpdateResultsGuideOverlay();
        }
    }
}
