/*
 * A WPF window for building a drawing list: the user picks a shared profile from the catalog,
 * ticks drawings in a project tree, scans them on a background task into preview rows, and exports
 * the result to an .xlsx workbook. Choosing a profile rebuilds the grid columns, drops any earlier
 * scan and reloads the tree. The tree's selection count turns Scan on or off, and a finished scan
 * turns Export on. A separate helper asks the user for a folder through the Shell.Application COM
 * object using late-bound reflection.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Microsoft.Win32;
using Plant3DDrawingList.Config;
using Plant3DDrawingList.Core;
using Plant3DRevisionManager.Config;
using Plant3DRevisionManager.Core;
using Plant3DToolkit.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;

namespace Plant3DDrawingList.UI
{
    public partial class DrawingListGeneratorWindow : Window
    {
        /// <summary>
        /// Holds the last scan. It stays null until a scan succeeds and goes back to null when the
        /// profile changes, and Export does nothing while it is null.
        /// </summary>
        private DrawingListScanResult _result;
        private ProjectDrawingTreeNode _projectRoot;
        /// <summary>
        /// Blocks ProfileBox_SelectionChanged while the constructor fills the combo box, so that
        /// ApplyProfile runs only once, from the explicit call after loading.
        /// </summary>
        private bool _loading;

        public DrawingListGeneratorWindow(string selectedProfilePath = null)
        {
            WindowPlacementStore.Attach(this, "Plant3DDrawingList.GeneratorWindow");
            InitializeComponent();
            _loading = true;
            IReadOnlyList<DrawingListProfileEntry> entries = DrawingListProfileStore.LoadCatalog();
            ProfileBox.ItemsSource = entries;
            // Picks the entry whose path matches the requested one, ignoring case, and otherwise
            // the first entry. When the catalog is empty the selection is null.
            ProfileBox.SelectedItem = entries.FirstOrDefault(e => string.Equals(e.FilePath, selectedProfilePath, StringComparison.OrdinalIgnoreCase))
                ?? entries.FirstOrDefault();
            _loading = false;
            // With an empty catalog Entry is null and ApplyProfile returns at once, leaving the
            // grid and tree empty.
            ApplyProfile();
            if (entries.Count == 0) StatusText.Text = "No shared Drawing List configurations were found.";
        }

        /// <summary>
        /// Null when nothing is selected or when the selected item is not a profile entry.
        /// </summary>
        private DrawingListProfileEntry Entry => ProfileBox.SelectedItem as DrawingListProfileEntry;
        private void ProfileBox_SelectionChanged(object sender, SelectionChangedEventArgs e) { if (!_loading) ApplyProfile(); }

        /// <summary>
        /// Clears the previous result because each profile has its own columns, so rows from
        /// another profile would not line up with the new grid.
        /// </summary>
        private void ApplyProfile()
        {
            if (Entry == null) return;
            BuildColumns(Entry.Profile);
            _result = null;
            PreviewGrid.ItemsSource = null;
            ExportButton.IsEnabled = false;
            LoadProjectTree();
        }

        private void BuildColumns(DrawingListProfile profile)
        {
            PreviewGrid.Columns.Clear();
            Style cellStyle = new Style(typeof(TextBlock));
            cellStyle.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(4, 2, 4, 2)));
            // The column order is Include, Status, the profile's columns, then File.
            // FitPreviewColumns finds columns by these indices.
            PreviewGrid.Columns.Add(new DataGridCheckBoxColumn { Header = "Include", Binding = new Binding("Include") { Mode = BindingMode.TwoWay }, Width = DataGridLength.Auto });
            PreviewGrid.Columns.Add(new DataGridTextColumn { Header = "Status", Binding = new Binding("Status"), IsReadOnly = true, Width = DataGridLength.Auto, ElementStyle = cellStyle });
            // Each profile column binds through the row indexer, with the header text as the key.
            // Two columns with the same header would show the same value.
            foreach (DrawingListColumn column in profile.Columns)
                PreviewGrid.Columns.Add(new DataGridTextColumn { Header = column.Header, Binding = new Binding("[" + column.Header + "]"), IsReadOnly = true, Width = DataGridLength.Auto, ElementStyle = cellStyle });
            PreviewGrid.Columns.Add(new DataGridTextColumn { Header = "File", Binding = new Binding("FilePath"), IsReadOnly = true, Width = DataGridLength.Auto, ElementStyle = cellStyle });
        }

        /// <summary>
        /// Measures text with an off-screen TextBlock that uses the grid's font. Each width is the
        /// larger of header+26 and each distinct value+10, rounded up. For example, a 60px header
        /// and a 90px longest value give max(86, 100) = 100.
        /// </summary>
        private void FitPreviewColumns(DrawingListProfile profile, IReadOnlyList<DrawingListRow> rows)
        {
            TextBlock measure = new TextBlock { FontFamily = PreviewGrid.FontFamily, FontSize = PreviewGrid.FontSize, FontStyle = PreviewGrid.FontStyle, FontWeight = PreviewGrid.FontWeight, FontStretch = PreviewGrid.FontStretch, Language = PreviewGrid.Language, FlowDirection = PreviewGrid.FlowDirection };
            double measureWidth(string text) { measure.Text = text; measure.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity)); return measure.DesiredSize.Width; }
            void fit(int index, IEnumerable<string> values)
            {
                DataGridColumn column = PreviewGrid.Columns[index];
                double width = measureWidth(column.Header?.ToString() ?? "") + 26;
                foreach (string value in values.Distinct(StringComparer.Ordinal)) width = Math.Max(width, measureWidth(value) + 10);
                column.Width = new DataGridLength(Math.Ceiling(width));
            }
            // The Include column holds only checkboxes, so only its header sets its width.
            fit(0, Array.Empty<string>());
            fit(1, rows.Select(row => row.Status));
            for (int i = 0; i < profile.Columns.Count; i++)
            {
                string header = profile.Columns[i].Header;
                // The offset of 2 skips the Include and Status columns.
                fit(i + 2, rows.Select(row => row[header]));
            }
            // The last column is always File, because BuildColumns adds it last.
            fit(PreviewGrid.Columns.Count - 1, rows.Select(row => row.FilePath));
        }

        private void LoadProjectTree()
        {
            // The tree is cleared before loading, so a failed load leaves no root. The error text
            // then goes to the status bar, and the summary below turns Scan off.
            ProjectTree.ItemsSource = null;
            _projectRoot = null;
            if (Entry == null) return;
            try
            {
                _projectRoot = ProjectDrawingCatalog.Load(Entry.Profile.DrawingKind, Entry.Profile.IncludeSubfolders);
                ProjectTree.ItemsSource = new[] { _projectRoot };
                StatusText.Text = "Project drawings loaded.";
            }
            catch (Exception ex)
            {
                StatusText.Text = ex.Message;
            }
            UpdateSelectionSummary();
        }

        private void RefreshProject_Click(object sender, RoutedEventArgs e) => LoadProjectTree();

        private void SelectAll_Click(object sender, RoutedEventArgs e)
        {
            if (_projectRoot != null) _projectRoot.IsChecked = true;
            UpdateSelectionSummary();
        }

        private void ClearSelection_Click(object sender, RoutedEventArgs e)
        {
            if (_projectRoot != null) _projectRoot.IsChecked = false;
            UpdateSelectionSummary();
        }

        private void ProjectNodeCheckBox_Click(object sender, RoutedEventArgs e)
        {
            // Queued on the dispatcher instead of run directly, so the count is taken after the
            // checkbox click has finished its own processing.
            Dispatcher.BeginInvoke(new Action(UpdateSelectionSummary));
        }

        private void UpdateSelectionSummary()
        {
            // A null root counts as zero selected, which turns Scan off.
            int selected = _projectRoot?.SelectedDrawings().Count() ?? 0;
            int total = CountDrawings(_projectRoot);
            SelectionText.Text = $"{selected} of {total} drawing(s) selected";
            ScanButton.IsEnabled = selected > 0;
        }

        private static int CountDrawings(ProjectDrawingTreeNode node)
        {
            // Counts only nodes marked as drawings, walking down through every level of children.
            // Folder nodes add only what their children add.
            return node == null ? 0 : (node.IsDrawing ? 1 : 0) + node.Children.Sum(CountDrawings);
        }

        private async void Scan_Click(object sender, RoutedEventArgs e)
        {
            if (Entry == null) { MessageBox.Show(this, "No shared Drawing List configuration is available.", Title); return; }
            List<DrawingListInput> drawings = _projectRoot?.SelectedDrawings().ToList() ?? new List<DrawingListInput>();
            if (drawings.Count == 0) { MessageBox.Show(this, "Select one or more project drawings first.", Title); return; }
            // The background scan gets the result of Clone() instead of Entry.Profile itself.
            DrawingListProfile profile = Entry.Profile.Clone();
            ScanButton.IsEnabled = false;
            ExportButton.IsEnabled = false;
            StatusText.Text = "Scanning selected project drawings...";
            ScanLoadingText.Text = $"Scanning {drawings.Count} drawing(s)...";
            ScanLoadingOverlay.Visibility = Visibility.Visible;
            // Yielding at Background priority lets the loading overlay draw before the scan
            // starts.
            await Dispatcher.Yield(DispatcherPriority.Background);
            try
            {
                RevisionProjectConfig revisionConfig = null;
                // Revision settings are loaded, on the UI thread, only when some column reads
                // LatestRevisionField and a document is active. Otherwise the scanner receives
                // null.
                if (profile.Columns.Any(c => c.Source == DrawingListSource.LatestRevisionField) && Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument is Document activeDocument)
                    revisionConfig = RevisionConfigStore.LoadEffective(activeDocument).Clone();
                // The scan runs off the UI thread. The code after the await sets UI properties
                // such as the grid source and status text.
                _result = await System.Threading.Tasks.Task.Run(() => DrawingListScanner.Scan(drawings, profile, revisionConfig));
                PreviewGrid.ItemsSource = _result.Rows;
                FitPreviewColumns(profile, _result.Rows);
                // Warnings are the rows that did not succeed. For example, 12 rows with 10
                // successful give 2 warnings.
                int failures = _result.Rows.Count - _result.Successful;
                StatusText.Text = $"{_result.Rows.Count} drawing(s) scanned. {failures} warning(s).";
                // Export is enabled only when the scan produced at least one row. The finally
                // block hides the overlay and lets the selection summary turn Scan back on.
                ExportButton.IsEnabled = _result.Rows.Count > 0;
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error); StatusText.Text = "Scan failed."; }
            finally { ScanLoadingOverlay.Visibility = Visibility.Collapsed; UpdateSelectionSummary(); }
        }

        private void Export_Click(object sender, RoutedEventArgs e)
        {
            // Without a current scan there is nothing to export, so the method returns quietly.
            if (Entry == null || _result == null) return;
            // Commit any open editing cell/row so the checkbox value included in export is not left in edit-only state.
            PreviewGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            PreviewGrid.CommitEdit(DataGridEditingUnit.Row, true);
            // The suggested name is the profile name with invalid characters replaced, followed by
            // today's date as yyyyMMdd and the .xlsx extension.
            SaveFileDialog dialog = new SaveFileDialog { Title = "Export Drawing List", Filter = "Excel workbook (*.xlsx)|*.xlsx", DefaultExt = ".xlsx", AddExtension = true, FileName = $"{SafeFileName(Entry.Profile.Name)}-{DateTime.Now:yyyyMMdd}.xlsx" };
            if (dialog.ShowDialog(this) != true) return;
            // The exporter receives every row, but the status message counts only rows with
            // Include ticked.
            try { DrawingListExcelExporter.Export(dialog.FileName, Entry.Profile, _result.Rows); StatusText.Text = $"Exported {_result.Rows.Count(r => r.Include)} drawing(s) to {dialog.FileName}."; }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "Excel Export", MessageBoxButton.OK, MessageBoxImage.Error); }
        }
        /// <summary>
        /// Replaces each character that Path.GetInvalidFileNameChars lists with '_' and keeps all
        /// other characters.
        /// </summary>
        private static string SafeFileName(string value) => string.Concat(value.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
    }

    /// <summary>
    /// Returns null when the Shell.Application type or its instance is not available, or when
    /// BrowseForFolder returns nothing.
    /// </summary>
    internal static class FolderPicker
    {
        public static string Pick(string title, string initial)
        {
            Type shell = Type.GetTypeFromProgID("Shell.Application");
            object dialog = shell == null ? null : Activator.CreateInstance(shell);
            if (shell == null || dialog == null) return null;
            // The fourth argument is the initial path when that folder exists, and the number 0
            // otherwise.
            object folder = shell.InvokeMember("BrowseForFolder", BindingFlags.InvokeMethod, null, dialog, new object[] { 0, title, 0, Directory.Exists(initial) ? initial : (object)0 });
            // The chosen folder's path is read through its Self item's Path property, each step
            // late-bound.
            object self = folder?.GetType().InvokeMember("Self", BindingFlags.GetProperty, null, folder, null);
            return self?.GetType().InvokeMember("Path", BindingFlags.GetProperty, null, self, null)?.ToString();
        }
    }
}
