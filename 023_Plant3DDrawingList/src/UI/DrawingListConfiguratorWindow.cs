/*
 * Edits the shared drawing-list profiles. The window loads the catalog into a list, and choosing
 * an entry copies its profile into the form fields and into a grid of column editors. Each editor
 * wraps a cloned column and maps its revision-field key against the fields from the active
 * drawing's revision configuration, which the constructor loads once. Save builds a new profile
 * from the form, resolves its revision columns, writes it to the shared folder and reloads the
 * catalog with the saved file selected.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.AutoCAD.ApplicationServices;
using Plant3DDrawingList.Config;
using Plant3DRevisionManager.Config;

namespace Plant3DDrawingList.UI
{
    /// <summary>
    /// Id and display text for one entry in a column's revision-field picker.
    /// </summary>
    public sealed record RevisionFieldChoice(string Id, string Label);

    /// <summary>
    /// Grid row model that edits a private clone of a column, so changes reach a profile only
    /// through ToColumn.
    /// </summary>
    public sealed class DrawingListColumnEditor : System.ComponentModel.INotifyPropertyChanged
    {
        private readonly DrawingListColumn _column;
        private readonly IReadOnlyList<Plant3DRevisionManager.Core.RevisionFieldDefinition> _fields;

        public DrawingListColumnEditor(DrawingListColumn column, IReadOnlyList<Plant3DRevisionManager.Core.RevisionFieldDefinition> fields)
        {
            _column = column.Clone();
            _fields = fields;
            // A stored revision key that resolves to a known field is replaced by that field's Id.
            // A key that does not resolve is kept as is, and the picker then shows it as
            // unavailable.
            if (IsRevisionSource)
            {
                var resolved = DrawingListRevisionFields.Resolve(_column.SourceKey, fields);
                if (resolved is not null)
                {
                    _column.SourceKey = resolved.Id;
                }
            }
        }
        public string Header { get => _column.Header; set => _column.Header = value; }
        public string DateFormat { get => _column.DateFormat; set => _column.DateFormat = value; }
        public DrawingListSource Source
        {
            get => _column.Source;
            set
            {
                // Returning early on an unchanged value avoids re-resolving the key and raising a
                // burst of notifications.
                if (_column.Source == value)
                {
                    return;
                }
                _column.Source = value;
                if (IsRevisionSource)
                {
                    var resolved = DrawingListRevisionFields.Resolve(_column.SourceKey, _fields);
                    if (resolved is not null)
                    {
                        _column.SourceKey = resolved.Id;
                    }
                }
                // These properties are all derived from Source, so the grid must re-read each of
                // them after a change.
                Changed(nameof(Source));
                Changed(nameof(IsRevisionSource));
                Changed(nameof(UsesSourceKey));
                Changed(nameof(RevisionFields));
                Changed(nameof(SourceKey));
            }
        }
        public string SourceKey
        {
            get => _column.SourceKey;
            set
            {
                // A null from the bound picker leaves the stored key unchanged rather than
                // clearing it.
                if (value is null || value == _column.SourceKey)
                {
                    return;
                }
                _column.SourceKey = value;
                Changed(nameof(SourceKey));
            }
        }
        public bool IsRevisionSource => Source == DrawingListSource.LatestRevisionField;
        /// <summary>
        /// Only these two sources take a free-text key.
        /// </summary>
        public bool UsesSourceKey => Source is DrawingListSource.TitleBlockAttribute or DrawingListSource.DrawingProperty;
        public IReadOnlyList<RevisionFieldChoice> RevisionFields
        {
            get
            {
                // Labels that appear on more than one field, compared case-insensitively, get the
                // Id appended. For example, two fields labelled "Date" with Ids a and b show as
                // "Date (a)" and "Date (b)".
                var choices = _fields.Select(f => new RevisionFieldChoice(f.Id,
                    _fields.Count(other => string.Equals(other.Label, f.Label, StringComparison.OrdinalIgnoreCase)) > 1
                        ? $"{f.Label} ({f.Id})" : f.Label)).ToList();
                // When the current key matches no field, a placeholder is inserted at the top so
                // the picker still has an item equal to SourceKey. A blank key shows a prompt, and
                // any other key is shown as unavailable.
                if (!choices.Any(f => f.Id == SourceKey))
                {
                    choices.Insert(0, new RevisionFieldChoice(SourceKey,
                        string.IsNullOrWhiteSpace(SourceKey) ? "Select revision field…" : $"Select field — unavailable: {SourceKey}"));
                }
                return choices;
            }
        }
        /// <summary>
        /// Returns a copy so the built profile and this editor do not share a column instance.
        /// </summary>
        public DrawingListColumn ToColumn() => _column.Clone();
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        private void Changed(string name) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
    }

    public partial class DrawingListConfiguratorWindow : Window
    {
        /// <summary>
        /// Stays null when no drawing is open or loading fails; CreateEditor then falls back to an
        /// empty field list.
        /// </summary>
        private Plant3DRevisionManager.Core.RevisionProjectConfig? _revisionConfig;

        private readonly ObservableCollection<DrawingListColumnEditor> _columns = new();
        private string? _currentPath;
        // Suppresses the ProfilesList selection handler while Reload repositions
        // the selection (reassign the items, then select the profile to edit).
        // Without this guard each programmatic change reenters LoadProfile.
        private bool _loading;

        public DrawingListConfiguratorWindow()
        {
            Plant3DToolkit.UI.WindowPlacementStore.Attach(
                this,
                "Plant3DDrawingList.ConfiguratorWindow");
            InitializeComponent();
            try
            {
                // A missing active document throws, which the catch below turns into help text
                // instead of failing the window.
                Document document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument
                    ?? throw new InvalidOperationException(
                        "Open a drawing to load Revision Manager fields.");
                _revisionConfig =
                    Plant3DRevisionManager.Config.RevisionConfigStore
                        .LoadEffective(document).Clone();
            }
            catch (Exception ex)
            {
                SourceHelpText.Text = $"Revision fields unavailable: {ex.Message}";
            }
            // Both pickers offer every value of their enum.
            KindBox.ItemsSource = Enum.GetValues(typeof(DrawingListKind));
            SourceColumn.ItemsSource = Enum.GetValues(typeof(DrawingListSource));
            ColumnsGrid.ItemsSource = _columns;
            FolderText.Text = DrawingListProfileStore.GetSharedFolder();
            Reload();
        }

        /// <summary>
        /// Selects the entry whose FilePath matches selectPath, ignoring case, or else the first
        /// entry. An empty catalog loads a blank new profile.
        /// </summary>
        private void Reload(string? selectPath = null)
        {
            _loading = true;
            var all = DrawingListProfileStore.LoadCatalog();
            ProfilesList.ItemsSource = all;
            ProfilesList.SelectedItem = all.FirstOrDefault(e => string.Equals(e.FilePath, selectPath, StringComparison.OrdinalIgnoreCase)) ?? all.FirstOrDefault();
            _loading = false;
            // Load the now-selected profile explicitly; relying on SelectionChanged
            // left the editor fields blank when the saved entry was already the
            // selection, since WPF suppresses SelectionChanged for a programmatic
            // reselect of the same item.
            if (ProfilesList.SelectedItem is DrawingListProfileEntry entry)
            {
                LoadProfile(entry);
            }
            else
            {
                LoadProfile(new DrawingListProfileEntry { Profile = new DrawingListProfile() });
            }
        }
        private void ProfilesList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (!_loading && ProfilesList.SelectedItem is DrawingListProfileEntry entry)
            {
                LoadProfile(entry);
            }
        }
        private void LoadProfile(DrawingListProfileEntry entry)
        {
            // Cloning keeps form edits away from the catalog entry until Save writes a new file.
            var profile = entry.Profile.Clone();
            // An entry with no path is an unsaved profile, so _currentPath becomes null and Save
            // treats it as new.
            _currentPath = string.IsNullOrWhiteSpace(entry.FilePath) ? null : entry.FilePath; NameBox.Text = profile.Name; KindBox.SelectedItem = profile.DrawingKind; BlockNameBox.Text = profile.TitleBlockName; SubfoldersCheck.IsChecked = profile.IncludeSubfolders;
            _columns.Clear();
            foreach (var c in profile.Columns)
            {
                _columns.Add(CreateEditor(c));
            }
        }
        /// <summary>
        /// Starts a blank profile with no path but leaves the list selection where it is.
        /// </summary>
        private void New_Click(object sender, RoutedEventArgs e) => LoadProfile(new DrawingListProfileEntry { Profile = new DrawingListProfile() });

        /// <summary>
        /// Without a revision config, revision columns get no choices, and the picker only shows
        /// its placeholder.
        /// </summary>
        private DrawingListColumnEditor CreateEditor(DrawingListColumn column)
            => new(column, _revisionConfig?.Fields
                ?? new System.Collections.Generic.List<
                    Plant3DRevisionManager.Core.RevisionFieldDefinition>());

        private void AddColumn_Click(object sender, RoutedEventArgs e) => _columns.Add(CreateEditor(new() { Header = "Column", Source = DrawingListSource.TitleBlockAttribute }));
        /// <summary>
        /// Does nothing when no row is selected.
        /// </summary>
        private void RemoveColumn_Click(object sender, RoutedEventArgs e) { if (ColumnsGrid.SelectedItem is DrawingListColumnEditor editor) _columns.Remove(editor); }
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // Grid cells may still be in edit mode, so the typed text / picker
            // selection lives in the cell's editor rather than the bound model.
            // Commit while the bindings are still live.
            ColumnsGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            ColumnsGrid.CommitEdit(DataGridEditingUnit.Row, true);

            // If no kind is selected, the enum's default value is used.
            var profile = new DrawingListProfile
            {
                Name = NameBox.Text,
                DrawingKind = KindBox.SelectedItem is DrawingListKind kind ? kind : default,
                TitleBlockName = BlockNameBox.Text,
                IncludeSubfolders = SubfoldersCheck.IsChecked == true,
                Columns = _columns.Select(c => c.ToColumn()).ToList()
            };
            try
            {
                // Can throw, which the catch below reports in a message box without saving.
                DrawingListRevisionFields.ResolveColumns(
                    profile, _revisionConfig);
                // The file name comes from the sanitized profile name. For example, "Area: 1"
                // becomes "Area_ 1.drawinglist.json".
                var path = Path.Combine(
                    DrawingListProfileStore.GetSharedFolder(),
                    SafeName(profile.Name)
                    + ".drawinglist.json");
                // Confirmation is asked only when the target file exists and is not the profile
                // being edited, such as a new profile with a taken name or a rename onto another
                // file. A path that differs only in case counts as the same file.
                if (File.Exists(path) &&
                    !string.Equals(
                        path,
                        _currentPath,
                        StringComparison.OrdinalIgnoreCase) &&
                    MessageBox.Show(
                        this,
                        $"Replace the shared configuration '{profile.Name}'?",
                        Title,
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning) != MessageBoxResult.Yes)
                {
                    return;
                }
                // The current path is passed along, and the returned path is used to reselect the
                // saved entry.
                var saved = DrawingListProfileStore.SaveShared(
                    profile,
                    _currentPath);
                // Reloading with the saved path reselects it and refreshes the editor from the
                // stored copy.
                Reload(saved);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    this,
                    ex.Message,
                    Title,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            if (ProfilesList.SelectedItem is not DrawingListProfileEntry entry)
            {
                return;
            }
            if (MessageBox.Show(
                this,
                $"Delete shared configuration '{entry.Profile.Name}'?",
                Title,
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }
            try
            {
                DrawingListProfileStore.DeleteShared(entry.FilePath);
                // With no path given, the reload selects the first remaining entry or a blank
                // profile.
                Reload();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    this,
                    ex.Message,
                    Title,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Each invalid file-name character becomes '_', then spaces and dots are trimmed from both
        /// ends, and null becomes empty. For example, " .Plan. " becomes "Plan".
        /// </summary>
        private static string SafeName(string? name)
            => string.Concat((name ?? "")
                .Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c))
                .Trim().Trim('.');
    }
}
