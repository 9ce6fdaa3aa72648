/*
 * Sets up the Data Manager's view list, field checklist and grid columns, and fills pipeline-group
 * rows with weld-number and Iso status data. LoadViewOptions moves any views still held in the
 * scope settings into the per-scope view store, then fills the view combo with a default view plus
 * the stored views. LoadFieldOptions turns the current result's fields into check options.
 * BuildGridColumns then builds fixed columns, gated by the hidden-column set and the two
 * pipeline-mode flags, followed by one editable column per selected field. It records every
 * column's key in _columnFields, and CreateCellStyle gives each column converter-driven colours
 * and tooltips. The two status appliers query the weld and Iso scanners and write counts and flags
 * onto the matching rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using Plant3DDataManager.Core;
using Plant3DDataManager.Models;

namespace Plant3DDataManager.UI
{
    public partial class DataManagerWindow : UserControl
    {
        /// <summary>
        /// Does nothing, not even clearing the combo, while there is no current context; later
        /// steps read _currentContext.Scope and depend on this guard.
        /// </summary>
        private void LoadViewOptions(ScopeSettings scopeSettings)
        {
            if (_currentContext == null)
            {
                return;
            }

            // Legacy views still inside the scope settings are copied into the per-scope view
            // store, one at a time. Clearing the list and saving the settings afterwards means the
            // next call finds an empty list and skips this block entirely.
            if (scopeSettings.Views.Count > 0)
            {
                foreach (DataManagerViewSettings legacyView in scopeSettings.Views)
                {
                    // An exception while resolving or saving one view is swallowed, and the loop
                    // continues with the next view.
                    try
                    {
                        // Only views below version 2 have their class list rebuilt, sorted
                        // case-insensitively, e.g. "pipe", "Elbow" becomes "Elbow", "pipe". Every
                        // legacy view is saved whatever its version.
                        if (legacyView.Version < 2)
                        {
                            legacyView.SelectedClasses = ResolveViewSelectedClasses(legacyView)
                                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                                .ToList();
                        }
                        DataManagerViewStore.Save(_currentContext.Scope, legacyView);
                    }
                    catch
                    {
                    }
                }

                // Runs after the loop, so the list is emptied even for views whose save threw.
                scopeSettings.Views.Clear();
                // The settings save happens only when there were legacy views to migrate.
                DataManagerSettingsStore.Save(ActiveDocument(), _settings);
            }

            // The default view is always at index 0. Stored views whose name counts as a default
            // name are dropped, so the default appears once.
            var views = new List<DataManagerViewSettings> { CreateDefaultView(scopeSettings) };
            views.AddRange(DataManagerViewStore.Load(_currentContext.Scope)
                .Where(v => !IsDefaultViewName(v.Name)));

            // Clearing ItemsSource first detaches the old list and its selection before the new
            // list is bound.
            ViewsCombo.ItemsSource = null;
            ViewsCombo.ItemsSource = views;

            // Matching is case-insensitive, so an ActiveView of "piping" selects a view named
            // "Piping". A null ActiveView becomes "", which matches only a view with an empty
            // name.
            string activeName = scopeSettings.ActiveView ?? "";
            DataManagerViewSettings? active = views.FirstOrDefault(v =>
                string.Equals(v.Name, activeName, StringComparison.OrdinalIgnoreCase));
            if (active != null)
            {
                ViewsCombo.SelectedItem = active;
            }
            else
            {
                // When no name matches, the default view at index 0 is selected.
                ViewsCombo.SelectedItem = views[0];
            }
        }

        /// <summary>
        /// Rebuilds _fields in the order of _currentResult.Fields. _currentResult must already be
        /// set, as the null-forgiving operator assumes.
        /// </summary>
        private void LoadFieldOptions(ScopeSettings scopeSettings)
        {
            _fields.Clear();
            // Saved selections are kept only if the current result still has that field, compared
            // case-insensitively, so stale names never come back checked.
            var stored = scopeSettings.SelectedFields
                .Where(f => _currentResult!.Fields.Contains(f, StringComparer.OrdinalIgnoreCase))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (string field in _currentResult!.Fields)
            {
                // A field without a summary gets zero for all four counts, and one without a
                // display name gets "".
                _currentResult.FieldSummaries.TryGetValue(field, out FieldSummary? summary);
                _currentResult.FieldDisplayNames.TryGetValue(field, out string? displayName);
                _fields.Add(new CheckOption
                {
                    Name = field,
                    DisplayName = displayName ?? "",
                    Count = summary?.Count ?? 0,
                    EditableCount = summary?.EditableCount ?? 0,
                    LockedCount = summary?.LockedCount ?? 0,
                    TagCommandCount = summary?.TagCommandCount ?? 0,
                    IsChecked = stored.Contains(field)
                });
            }
        }

        /// <summary>
        /// A fixed column is shown unless its "$"-prefixed key is in _hiddenDefaultColumns. These
        /// keys live in the same _columnFields map as real field names.
        /// </summary>
        private bool IsDefaultColumnVisible(string columnKey) => !_hiddenDefaultColumns.Contains(columnKey);

        /// <summary>
        /// Rebuilds every column from scratch and refills _columnFields, which maps each column to
        /// its "$" key or field name. Order is fixed: Family, Tag, Row, Drawing and Class come
        /// first. Duplicate appears only in pipeline-groups mode, the seven status columns only in
        /// piping pipeline-group mode, and selected fields come last.
        /// </summary>
        private void BuildGridColumns()
        {
            RowsGrid.Columns.Clear();
            _columnFields.Clear();

            // A field joins this set if at least one row has a value list for it. The whole column
            // then uses the value-list editor, even for rows without one.
            var fieldsWithValueLists = _currentResult!.Rows
                .SelectMany(row => row.Fields.Where(item => item.Value.HasValueList).Select(item => item.Key))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            if (IsDefaultColumnVisible("$Family"))
            {
                var familyColumn = ReadOnlyColumn("Family", "FamilyName", 140);
                familyColumn.Header = CreateStaticHeader("Family",
                    "Source: derived from the Plant table inheritance path for this row.");
                _columnFields[familyColumn] = "$Family";
                familyColumn.CellStyle = CreateCellStyle("$Family", FieldAccessKind.Locked);
                RowsGrid.Columns.Add(familyColumn);
            }

            if (IsDefaultColumnVisible("$Tag"))
            {
                var tagColumn = ReadOnlyColumn("Tag", "DisplayTag", 170);
                tagColumn.Header = CreateStaticHeader("Tag",
                    "Source: first available tag-like property on the row, such as Tag, TagNo, TagNumber, Number, or LineNumber.");
                tagColumn.CellStyle = CreateCellStyle("$Tag", FieldAccessKind.Locked);
                _columnFields[tagColumn] = "$Tag";
                RowsGrid.Columns.Add(tagColumn);
            }

            if (IsDefaultColumnVisible("$Row"))
            {
                var rowColumn = ReadOnlyColumn("Row", "RowId", 70);
                rowColumn.Header = CreateStaticHeader("Row",
                    "Source: Plant row id / PnPID used to link this database row to drawing geometry.");
                _columnFields[rowColumn] = "$Row";
                rowColumn.CellStyle = CreateCellStyle("$Row", FieldAccessKind.Locked);
                RowsGrid.Columns.Add(rowColumn);
            }

            if (IsDefaultColumnVisible("$Drawing"))
            {
                var drawingColumn = ReadOnlyColumn("Drawing", "DrawingName", 150);
                drawingColumn.Header = CreateStaticHeader("Drawing",
                    "Source: PnPDrawings table, resolved from the row's PnPDataLinks DwgId.");
                _columnFields[drawingColumn] = "$Drawing";
                drawingColumn.CellStyle = CreateCellStyle("$Drawing", FieldAccessKind.Locked);
                RowsGrid.Columns.Add(drawingColumn);
            }

            if (IsDefaultColumnVisible("$Class"))
            {
                var classColumn = ReadOnlyColumn("Class", "ClassName", 130);
                classColumn.Header = CreateStaticHeader("Class", "Source: Plant object class name resolved from the row id.");
                _columnFields[classColumn] = "$Class";
                classColumn.CellStyle = CreateCellStyle("$Class", FieldAccessKind.Locked);
                RowsGrid.Columns.Add(classColumn);
            }

            // Requires both pipeline-groups mode and the column not being hidden. It is the only
            // fixed column with its own cell style rather than CreateCellStyle.
            if (_pipelineGroupsOnly && IsDefaultColumnVisible("$Duplicate"))
            {
                var duplicateColumn = ReadOnlyColumn("Duplicate", "DuplicateTagStatusText", 170);
                duplicateColumn.Header = CreateStaticHeader("Duplicate",
                    "Warning when this pipeline group spans more than one drawing. Use Open Other Drawings to zoom to the other drawing(s).");
                duplicateColumn.CellStyle = CreateDuplicateCellStyle();
                _columnFields[duplicateColumn] = "$Duplicate";
                RowsGrid.Columns.Add(duplicateColumn);
            }

            // Each status column below is added only in this mode and only when its own key is not
            // hidden.
            if (_pipingPipelineGroupsOnly)
            {
                if (IsDefaultColumnVisible("$WeldStatus"))
                {
                    // Its cell style gets the weld-issue trigger, because CreateCellStyle adds
                    // that trigger only for the "$WeldStatus" key.
                    var weldColumn = ReadOnlyColumn("Weld status", "WeldNumberStatusText", 145);
                    weldColumn.Header = CreateStaticHeader("Weld status",
                        "Highlights pipeline groups containing welds where WeldNumber is blank.");
                    weldColumn.CellStyle = CreateCellStyle("$WeldStatus", FieldAccessKind.Locked);
                    _columnFields[weldColumn] = "$WeldStatus";
                    RowsGrid.Columns.Add(weldColumn);
                }

                if (IsDefaultColumnVisible("$IsoLocationPointStatus"))
                {
                    var locationPointColumn = ReadOnlyColumn("Location Point", "IsoLocationPointStatusText", 110);
                    locationPointColumn.Header = CreateStaticHeader("Location Point",
                        "Yes when an Iso Information marker with Information Type 'Location Point' is connected to this pipeline group.");
                    locationPointColumn.CellStyle = CreateCellStyle("$IsoLocationPointStatus", FieldAccessKind.Locked);
                    _columnFields[locationPointColumn] = "$IsoLocationPointStatus";
                    RowsGrid.Columns.Add(locationPointColumn);
                }

                if (IsDefaultColumnVisible("$IsoFloorSymbolStatus"))
                {
                    var floorSymbolColumn = ReadOnlyColumn("Floor Symbol", "IsoFloorSymbolStatusText", 105);
                    floorSymbolColumn.Header = CreateStaticHeader("Floor Symbol",
                        "Yes when an Iso Information marker with Information Type 'Floor Symbol' is connected to this pipeline group.");
                    floorSymbolColumn.CellStyle = CreateCellStyle("$IsoFloorSymbolStatus", FieldAccessKind.Locked);
                    _columnFields[floorSymbolColumn] = "$IsoFloorSymbolStatus";
                    RowsGrid.Columns.Add(floorSymbolColumn);
                }

                if (IsDefaultColumnVisible("$IsoArrowStatus"))
                {
                    var arrowColumn = ReadOnlyColumn("Flow Arrow", "IsoArrowStatusText", 95);
                    arrowColumn.Header = CreateStaticHeader("Flow Arrow",
                        "Yes when an Iso Information marker with Information Type 'Flow Arrow' is connected to this pipeline group.");
                    arrowColumn.CellStyle = CreateCellStyle("$IsoArrowStatus", FieldAccessKind.Locked);
                    _columnFields[arrowColumn] = "$IsoArrowStatus";
                    RowsGrid.Columns.Add(arrowColumn);
                }

                if (IsDefaultColumnVisible("$IsoInsulationStatus"))
                {
                    var insulationColumn = ReadOnlyColumn("Insulation Symbol", "IsoInsulationStatusText", 125);
                    insulationColumn.Header = CreateStaticHeader("Insulation Symbol",
                        "Blank when the line has no insulation. Yes when insulation and its Iso symbol are present; otherwise No.");
                    insulationColumn.CellStyle = CreateCellStyle("$IsoInsulationStatus", FieldAccessKind.Locked);
                    _columnFields[insulationColumn] = "$IsoInsulationStatus";
                    RowsGrid.Columns.Add(insulationColumn);
                }

                if (IsDefaultColumnVisible("$IsoBreakPointStatus"))
                {
                    var breakPointColumn = ReadOnlyColumn("Break Point", "IsoBreakPointStatusText", 100);
                    breakPointColumn.Header = CreateStaticHeader("Break Point",
                        "Yes when an Iso Information marker with Information Type 'Break Point' is connected to this pipeline group.");
                    breakPointColumn.CellStyle = CreateCellStyle("$IsoBreakPointStatus", FieldAccessKind.Locked);
                    _columnFields[breakPointColumn] = "$IsoBreakPointStatus";
                    RowsGrid.Columns.Add(breakPointColumn);
                }

                if (IsDefaultColumnVisible("$OpenEndCommentStatus"))
                {
                    var openEndColumn = ReadOnlyColumn("Open-end comment", "OpenEndCommentStatusText", 125);
                    openEndColumn.Header = CreateStaticHeader("Open-end comment",
                        "Blank when there are no open ends. Yes when an open end has an Iso comment; otherwise No.");
                    openEndColumn.CellStyle = CreateCellStyle("$OpenEndCommentStatus", FieldAccessKind.Locked);
                    _columnFields[openEndColumn] = "$OpenEndCommentStatus";
                    RowsGrid.Columns.Add(openEndColumn);
                }
            }

            // Selected fields arrive in SelectedFields order and each one gets a column of the
            // same width, 150.
            foreach (string field in SelectedFields())
            {
                // Fields recognised by IsTagField get no column here, even when they are checked.
                if (IsTagField(field))
                {
                    continue;
                }

                // The access kind drives both the header subtitle and the cell colours through the
                // context passed to CreateCellStyle.
                FieldAccessKind kind = ResolveColumnKind(field);
                string label = FormatFieldLabel(field);
                DataGridColumn column;
                // Both branches bind to the row indexer, e.g. field "Size" binds to row["Size"].
                // The binding is TwoWay with an Explicit trigger, so an edited value reaches the
                // row only when code pushes the binding update.
                if (fieldsWithValueLists.Contains(field))
                {
                    var valueListColumn = new DataManagerValueColumn { Field = field };
                    valueListColumn.Header = CreateHeader(label, HeaderSubtitle(field, kind), kind, ColumnOriginTooltip(field));
                    valueListColumn.Width = new DataGridLength(150);
                    valueListColumn.CellStyle = CreateCellStyle(field, kind);
                    valueListColumn.IsReadOnly = false;
                    valueListColumn.Binding = new Binding("[" + field + "]")
                    {
                        Mode = BindingMode.TwoWay,
                        UpdateSourceTrigger = UpdateSourceTrigger.Explicit
                    };
                    column = valueListColumn;
                }
                else
                {
                    var textColumn = new DataGridTextColumn();
                    textColumn.Header = CreateHeader(label, HeaderSubtitle(field, kind), kind, ColumnOriginTooltip(field));
                    textColumn.Width = new DataGridLength(150);
                    textColumn.CellStyle = CreateCellStyle(field, kind);
                    textColumn.IsReadOnly = false;
                    textColumn.Binding = new Binding("[" + field + "]")
                    {
                        Mode = BindingMode.TwoWay,
                        UpdateSourceTrigger = UpdateSourceTrigger.Explicit
                    };
                    column = textColumn;
                }
                // Registered after the branch so both column kinds go into the same map.
                _columnFields[column] = field;
                RowsGrid.Columns.Add(column);
            }
        }

        /// <summary>
        /// Binds by property name on the row, read-only, at a fixed pixel width. The plain-text
        /// header is replaced by a static header in every caller here.
        /// </summary>
        private static DataGridTextColumn ReadOnlyColumn(string header, string path, double width)
        {
            var column = new DataGridTextColumn();
            column.Header = header;
            column.Binding = new Binding(path);
            column.IsReadOnly = true;
            column.Width = new DataGridLength(width);
            return column;
        }

        /// <summary>
        /// Background, foreground and tooltip bind to the whole row item through shared converters.
        /// Each binding carries a ColumnCellContext with the field and kind, so one converter
        /// instance can serve every column.
        /// </summary>
        private Style CreateCellStyle(string field, FieldAccessKind columnKind)
        {
            var cellContext = new ColumnCellContext(field, columnKind);
            var style = new Style(typeof(DataGridCell));
            style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(5, 1, 5, 1)));
            style.Setters.Add(new Setter(Control.BackgroundProperty, new Binding(".")
            {
                Converter = _backgroundConverter,
                ConverterParameter = cellContext
            }));
            style.Setters.Add(new Setter(Control.ForegroundProperty, new Binding(".")
            {
                Converter = _foregroundConverter,
                ConverterParameter = cellContext
            }));
            style.Setters.Add(new Setter(ToolTipProperty, new Binding(".")
            {
                Converter = _toolTipConverter,
                ConverterParameter = cellContext
            }));
            style.Setters.Add(new Setter(BorderBrushProperty, new SolidColorBrush(Color.FromRgb(198, 207, 217))));
            // Right and bottom borders only, so adjacent cells draw single grid lines.
            style.Setters.Add(new Setter(BorderThicknessProperty, new Thickness(0, 0, 1, 1)));

            // Built for every style, but attached only for the "$WeldStatus" column. It fires when
            // the row reports weld-number issues and shows the row's weld status text as the
            // tooltip.
            var weldTrigger = new DataTrigger
            {
                Binding = new Binding("HasWeldNumberIssues"),
                Value = true
            };
            weldTrigger.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Color.FromRgb(255, 218, 185))));
            weldTrigger.Setters.Add(new Setter(Control.ForegroundProperty, new SolidColorBrush(Color.FromRgb(125, 43, 20))));
            weldTrigger.Setters.Add(new Setter(ToolTipProperty, new Binding("WeldNumberStatusText")));
            if (field == "$WeldStatus")
            {
                style.Triggers.Add(weldTrigger);
            }

            // Added after the weld trigger, so on a selected weld-issue cell the blue selection
            // colours win, since later WPF triggers take precedence.
            var selectedTrigger = new Trigger
            {
                Property = DataGridCell.IsSelectedProperty,
                Value = true
            };
            selectedTrigger.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Color.FromRgb(0, 120, 215))));
            selectedTrigger.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.White));
            selectedTrigger.Setters.Add(new Setter(Control.BorderBrushProperty, new SolidColorBrush(Color.FromRgb(0, 84, 153))));
            selectedTrigger.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
            style.Triggers.Add(selectedTrigger);

            // Added last, so on a selected tag cell its 3-pixel orange border overrides the
            // selection border while the selection background stays.
            if (DataManagerWindowFieldHelpers.IsTagField(field) || field == "$Tag")
            {
                var tagTrigger = new DataTrigger
                {
                    Binding = new Binding("TagNeedsRefresh"),
                    Value = true
                };
                tagTrigger.Setters.Add(new Setter(Control.BorderBrushProperty, new SolidColorBrush(Color.FromRgb(217, 119, 6))));
                tagTrigger.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(3)));
                tagTrigger.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.SemiBold));
                tagTrigger.Setters.Add(new Setter(ToolTipProperty,
                    "Assign Tag has finished. This displayed value may be out of date. Click Quick Refresh or Refresh Data to load the current tag from Plant."));
                style.Triggers.Add(tagTrigger);
            }

            return style;
        }

        /// <summary>
        /// Blocking wrapper over the async version with no checkpoint; it waits on the calling
        /// thread until the scan finishes.
        /// </summary>
        private static void ApplyPipelineWeldNumberStatuses(IEnumerable<DataManagerRow> rows)
            => ApplyPipelineWeldNumberStatusesAsync(rows).GetAwaiter().GetResult();

        /// <summary>
        /// Only rows that are pipeline groups and whose own context scope is PipingPipelineGroups
        /// are queried. Their row ids go to the weld locker in one call, with the optional
        /// checkpoint passed through.
        /// </summary>
        private static async Task ApplyPipelineWeldNumberStatusesAsync(IEnumerable<DataManagerRow> rows, Func<Task>? checkpoint = null)
        {
            var pipelineGroups = rows
                .Where(row => row.IsPipelineGroup
                    && row.Context.Scope == ProjectScope.PipingPipelineGroups)
                .ToList();
            IReadOnlyDictionary<int, WeldManager.Core.PipelineWeldNumberStatus> statuses =
                await WeldManager.Core.WeldNumberLocker.GetPipelineGroupWeldStatusesAsync(
                    pipelineGroups.Select(row => row.RowId), checkpoint);

            foreach (DataManagerRow row in pipelineGroups)
            {
                // A row missing from the result gets zero counts, e.g. an id absent from the map
                // ends with WeldCount 0. Counts left from an earlier run are therefore always
                // overwritten.
                WeldManager.Core.PipelineWeldNumberStatus status =
                    statuses.TryGetValue(row.RowId, out WeldManager.Core.PipelineWeldNumberStatus value)
                        ? value
                        : new WeldManager.Core.PipelineWeldNumberStatus(0, 0, 0);
                row.WeldCount = status.TotalWelds;
                row.UnnumberedWeldCount = status.UnnumberedWelds;
                row.DuplicateWeldCount = status.DuplicateWelds;
            }
        }

        /// <summary>
        /// Blocking wrapper over the Iso scan, called without a checkpoint.
        /// </summary>
        private static void ApplyPipelineIsoStatuses(IEnumerable<DataManagerRow> rows)
            => ApplyPipelineIsoStatusesAsync(rows).GetAwaiter().GetResult();

        private static async Task ApplyPipelineIsoStatusesAsync(IEnumerable<DataManagerRow> rows, Func<Task>? checkpoint = null)
        {
            var pipelineGroups = rows
                .Where(row => row.IsPipelineGroup
                    && row.Context.Scope == ProjectScope.PipingPipelineGroups)
                .ToList();
            // Uses the same row filter as the weld status pass, and the scanner receives the row
            // objects rather than just their ids.
            IReadOnlyDictionary<int, PipelineIsoStatus> statuses = await PipelineIsoStatusScanner.ScanAsync(pipelineGroups, checkpoint);

            foreach (DataManagerRow row in pipelineGroups)
            {
                // When the scanner returns nothing for a row, every flag below falls back to
                // false.
                statuses.TryGetValue(row.RowId, out PipelineIsoStatus? status);
                row.HasIsoLocationPoint = status?.HasLocationPoint ?? false;
                row.HasIsoFloorSymbol = status?.HasFloorSymbol ?? false;
                row.HasIsoArrow = status?.HasFlowArrow ?? false;
                row.HasInsulation = status?.HasInsulation ?? false;
                row.HasIsoInsulationSymbol = status?.HasInsulationSymbol ?? false;
                row.HasIsoBreakPoint = status?.HasBreakPoint ?? false;
                row.HasOpenEnd = status?.HasOpenEnd ?? false;
                row.HasOpenEndComment = status?.HasOpenEndComment ?? false;
                // Both zoom target lists are cleared on every pass. A row without a status ends
                // with empty lists, and a row with one holds only the current targets.
                row.IsoInsulationZoomTargets.Clear();
                row.OpenEndCommentZoomTargets.Clear();
                if (status is not null)
                {
                    row.IsoInsulationZoomTargets.AddRange(status.InsulationZoomTargets);
                    row.OpenEndCommentZoomTargets.AddRange(status.OpenEndCommentZoomTargets);
                }
            }
        }

        /// <summary>
        /// True when any of the six Iso or open-end status columns is visible. It does not check
        /// the weld column or whether piping pipeline-group mode is on.
        /// </summary>
        private bool NeedsPipelineIsoStatus()
        {
            return IsDefaultColumnVisible("$IsoLocationPointStatus")
                || IsDefaultColumnVisible("$IsoFloorSymbolStatus")
                || IsDefaultColumnVisible("$IsoArrowStatus")
                || IsDefaultColumnVisible("$IsoInsulationStatus")
                || IsDefaultColumnVisible("$IsoBreakPointStatus")
                || IsDefaultColumnVisible("$OpenEndCommentStatus");
        }
    }
}
