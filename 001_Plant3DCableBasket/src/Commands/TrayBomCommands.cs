/*
 * Reads the tray bill of material from the active drawing and shows it in a modal WPF grid window.
 * The public entry checks for an active document and a licence, then runs the inner Show and
 * reports any exception on the command line. Selecting a row maps its instance keys through the
 * reader's DrawingTargets to entity ids, which get highlighted, and through RouteTargets to
 * geometry drawn by the yellow overlay. The highlighted ids live in one shared set, which Cleanup
 * empties before each new selection, on "Clear highlight" and when the window closes. The overlay
 * is disposed last, and the export writes the grid's rows with the visible columns in display
 * order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Plant3DToolkit.Licensing;
using Plant3DCableBasket.Bom;
using Plant3DCableBasket.UI;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Plant3DCableBasket.Commands
{
    public static class TrayBomCommands
    {
        public static void Show()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            // With no active document the command returns silently. Licence messages are written
            // to the editor on a new line.
            if (doc == null || !FeatureLicenseGuard.EnsureLicensed(m =>
                doc.Editor.WriteMessage("\n" + m))) return;
            try
            {
                Show(doc);
            }
            catch (System.Exception ex)
            {
                doc.Editor.WriteMessage("\nCableTray BOM: " + ex.Message);
            }
        }

        /// <summary>
        /// The window, menu, status text and highlight set are declared before the local functions
        /// because those functions capture them. They are assigned later, while the window is being
        /// built.
        /// </summary>
        internal static void Show(Document doc)
        {
            var result = TrayBomReader.Read(doc.Database);
            var overlay = new TrayBomOverlay();
            Window window = null;
            ContextMenu columnMenu = null;
            TextBlock highlightStatus = null;
            HashSet<ObjectId> highlighted = null;
            var grid = new DataGrid
            {
                IsReadOnly = true,
                AutoGenerateColumns = false
            };

            // The property name serves as both the binding path and SortMemberPath. Column removal
            // and the Excel export identify columns only by SortMemberPath.
            void AddColumn(TrayBomColumn column)
            {
                grid.Columns.Add(new DataGridTextColumn
                {
                    Header = column.Header,
                    SortMemberPath = column.Property,
                    Binding = new System.Windows.Data.Binding(column.Property)
                });
            }

            // Locks the document because it runs from WPF events outside a command context. It
            // loops over a copy of the set so ids can be removed during the loop. Invalid or
            // erased ids are dropped without unhighlighting. An id whose unhighlight throws stays
            // in the set and is tried again at the next cleanup.
            void Cleanup()
            {
                using (doc.LockDocument())
                {
                    overlay.Clear();
                    using (var tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
                    {
                        foreach (var id in System.Linq.Enumerable.ToArray(highlighted))
                        {
                            try
                            {
                                if (id.IsValid && !id.IsErased &&
                                    tr.GetObject(id, OpenMode.ForRead) is Entity entity)
                                    entity.Unhighlight();
                                highlighted.Remove(id);
                            }
                            catch (Autodesk.AutoCAD.Runtime.Exception ex)
                            {
                                doc.Editor.WriteMessage(
                                    "\nCableTray BOM highlight cleanup: " + ex.Message);
                            }
                        }
                        doc.Editor.UpdateScreen();
                    }
                }
            }

            // Every selection clears the previous highlight first, so at most one row's components
            // are marked at a time.
            void OnSelected(object sender, SelectionChangedEventArgs e)
            {
                try
                {
                    Cleanup();
                    if (!(grid.SelectedItem is TrayBomRow row))
                    {
                        highlightStatus.Text = "Highlight cleared.";
                        return;
                    }
                    // Keys without a drawing target are skipped. Distinct ensures an entity
                    // reached from several keys is highlighted and tracked only once.
                    var targets = System.Linq.Enumerable.ToArray(
                        System.Linq.Enumerable.Distinct(
                            System.Linq.Enumerable.SelectMany(
                                System.Linq.Enumerable.Where(row.InstanceKeys,
                                    key => result.DrawingTargets.ContainsKey(key)),
                                key => result.DrawingTargets[key])));
                    using (doc.LockDocument())
                    {
                        // Parts inside route blocks are not entities of their own here, so they
                        // are shown through the overlay rather than through entity highlighting.
                        overlay.Show(row.InstanceKeys.Where(key =>
                            result.RouteTargets.ContainsKey(key))
                            .Select(key => result.RouteTargets[key]));
                        using (var tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
                        {
                            foreach (var id in targets)
                            {
                                // Ids erased since the BOM was read are skipped rather than
                                // opened.
                                if (!id.IsValid || id.IsErased) continue;
                                if (tr.GetObject(id, OpenMode.ForRead) is Entity entity)
                                {
                                    entity.Highlight();
                                    highlighted.Add(id);
                                }
                            }
                            doc.Editor.UpdateScreen();
                            highlightStatus.Text =
                                row.Count + " BOM components marked · route components use a yellow overlay; supports and native parts use drawing highlights.";
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    // On failure, whatever was already highlighted or overlaid for this row is
                    // undone before the error is shown.
                    Cleanup();
                    highlightStatus.Text = "Could not highlight this group: " + ex.Message;
                }
            }

            try
            {
            // The window is built inside the outer try so the overlay is disposed even if building
            // the UI throws.
            window = new Window
            {
                Title = "CableTray — Bill of material",
                Width = 1120,
                Height = 660,
                MinWidth = 760,
                MinHeight = 440,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = SettingsStyle.Surface
            };

            var root = new DockPanel { Margin = new Thickness(20) };
            var header = new StackPanel();
            header.Children.Add(SettingsStyle.Text(
                "Bill of material · " + System.IO.Path.GetFileName(doc.Name), 22, bold: true));
            header.Children.Add(SettingsStyle.Text(
                "Current drawing model space only. Straight lengths are actual end-to-end lengths, excluding bends. Bends, tees, crosses and transitions are counted as pieces; their developed length is not added to straight metres. Count is the number of physical components; Length (m) totals straights only. Qty is Length for unit m, Count for unit pcs. Stock-only basket connections contribute their actual straight lengths and no fitting counts. No stock-length rounding, waste or allowance is added. Blank Item Number means unspecified. Xrefs and nested blocks are excluded. Different sizes, materials and product versions remain separate groups even when their extra columns are hidden. Supports are independent pieces with exact article snapshots, counted separately from tray metres. Fasteners and accessories are excluded unless independently placed; no spacing or load design is inferred.",
                12, SettingsStyle.Muted));
            header.Margin = new Thickness(0, 0, 0, 14);
            DockPanel.SetDock(header, Dock.Top);
            root.Children.Add(header);

            var footer = new StackPanel { Margin = new Thickness(0, 14, 0, 0) };
            // The totals add the count and straight length of every row. The length is formatted
            // with up to three decimals, so 12.5 prints as "12.5".
            footer.Children.Add(SettingsStyle.Text(
                result.Rows.Count + " item groups · " +
                System.Linq.Enumerable.Sum(result.Rows, r => r.Count) + " components · " +
                System.Linq.Enumerable.Sum(result.Rows, r => r.LengthM).ToString("0.###") + " m straight tray",
                13));
            // When the reader reports warnings, they are listed in a scrollable box and the export
            // stays disabled.
            if (result.Warnings.Count > 0)
            {
                footer.Children.Add(SettingsStyle.Text(
                    "Incomplete inventory. Excel export is disabled until excluded components are reviewed.",
                    13, bold: true));
                footer.Children.Add(new TextBox
                {
                    Text = string.Join(Environment.NewLine, result.Warnings),
                    IsReadOnly = true,
                    TextWrapping = TextWrapping.Wrap,
                    MaxHeight = 100,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    Margin = new Thickness(0, 6, 0, 8)
                });
            }

            // Default columns go in first. Extra columns checked later are appended after them.
            foreach (var column in TrayBomBuilder.DefaultColumns) AddColumn(column);
            grid.ItemsSource = result.Rows;
            grid.CanUserAddRows = false;
            grid.CanUserDeleteRows = false;
            grid.CanUserReorderColumns = true;
            grid.RowHeaderWidth = 0;
            grid.SelectionUnit = DataGridSelectionUnit.FullRow;
            grid.SelectionMode = DataGridSelectionMode.Single;
            footer.Children.Add(SettingsStyle.Text(
                "Click a row to highlight its components in the drawing. Move this window to see the model. Parts inside route blocks are shown with a temporary yellow overlay, visible through other geometry. Highlighting is temporary and clears when this window closes.",
                12, SettingsStyle.Muted));
            highlightStatus = SettingsStyle.Text(
                "Select an item group to locate it in the drawing.", 12);
            footer.Children.Add(highlightStatus);
            // The set must exist before the handler is attached, because OnSelected and Cleanup
            // use it directly.
            highlighted = new HashSet<ObjectId>();
            grid.SelectionChanged += OnSelected;
            var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
            var exportButton = SettingsStyle.Button("Export Excel…", () =>
            {
                var dlg = new Microsoft.Win32.SaveFileDialog
                {
                    Title = "Export CableTray bill of material",
                    Filter = "Excel Workbook (*.xlsx)|*.xlsx",
                    DefaultExt = ".xlsx",
                    FileName = System.IO.Path.GetFileNameWithoutExtension(doc.Name) +
                               "-CableTray-BOM.xlsx",
                    AddExtension = true,
                    OverwritePrompt = true
                };
                if (dlg.ShowDialog(window) != true) return;
                try
                {
                    // The export takes grid.Items, which follows the current sort, together with
                    // the columns ordered by DisplayIndex. User reordering, sorting and added
                    // extra columns therefore all carry into the workbook.
                    TrayBomExcelExport.Export(dlg.FileName,
                        System.Linq.Enumerable.Cast<TrayBomRow>(grid.Items).ToArray(),
                        System.Linq.Enumerable.Select(
                            System.Linq.Enumerable.OrderBy(grid.Columns, c => c.DisplayIndex),
                            c => c.SortMemberPath));
                }
                catch (System.Exception ex)
                {
                    MessageBox.Show(window, ex.Message, "Excel export",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }, true);
            // Export is enabled only when there are no warnings and at least one row.
            exportButton.IsEnabled = result.Warnings.Count == 0 && result.Rows.Count > 0;
            columnMenu = new ContextMenu();
            foreach (var column in TrayBomBuilder.ExtraColumns)
            {
                var item = new MenuItem
                {
                    Header = column.Header,
                    IsCheckable = true,
                    StaysOpenOnClick = true
                };
                // Checking an item appends its column. Unchecking removes the first column whose
                // SortMemberPath matches that property.
                item.Checked += (s, args) => AddColumn(column);
                item.Unchecked += (s, args) =>
                {
                    var existing = System.Linq.Enumerable.FirstOrDefault(grid.Columns,
                        c => c.SortMemberPath == column.Property);
                    if (existing != null) grid.Columns.Remove(existing);
                };
                columnMenu.Items.Add(item);
            }
            var columnsButton = SettingsStyle.Button("More columns…",
                () => columnMenu.IsOpen = true);
            columnMenu.PlacementTarget = columnsButton;
            columnMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Top;
            columnsButton.ToolTip =
                "Add properties to the table. Excel uses the visible columns in their displayed order.";
            actions.Children.Add(columnsButton);
            actions.Children.Add(exportButton);
            actions.Children.Add(SettingsStyle.Button("Clear highlight", () =>
            {
                // Deselecting can raise SelectionChanged, which already runs Cleanup. The explicit
                // call covers the case where nothing was selected, and a second pass finds only
                // ids that failed before.
                grid.SelectedItem = null;
                Cleanup();
                highlightStatus.Text = "Highlight cleared.";
            }));
            actions.Children.Add(SettingsStyle.Button("Close", window.Close));
            footer.Children.Add(actions);
            DockPanel.SetDock(footer, Dock.Bottom);
            root.Children.Add(footer);
            root.Children.Add(grid);
            window.Content = root;
            // Cleanup runs in finally so drawing highlights and the overlay are cleared however
            // the modal window ends.
            try
            {
                Application.ShowModalWindow(window);
            }
            finally
            {
                Cleanup();
            }
            }
            finally
            {
                // The overlay is disposed after the inner Cleanup has cleared it. The null check
                // covers paths where it was never used.
                overlay?.Dispose();
            }
        }
    }
}
