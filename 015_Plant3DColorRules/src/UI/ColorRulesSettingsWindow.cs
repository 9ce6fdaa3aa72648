/*
 * Runs a WPF editor for color sets, with a list of stored sets beside an editor for the selected
 * set's name, property, value-to-color rows and fallback colors. LoadEntry copies an entry into
 * the controls and private color fields, then stores a JSON snapshot of what BuildSet reads back.
 * IsDirty compares a fresh snapshot against that stored one, so switching sets, New, Duplicate and
 * closing can ask before discarding edits. The _loading flag is raised around changes made by code
 * to lists and boxes, so their change handlers skip work. Save, Duplicate and Delete go through
 * ColorSetStore and end with Reload, which rebuilds the list and reselects by key. Apply passes a
 * set to ColorRuleService and refreshes the active markers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Plant3DColorRules.Core;
using Plant3DColorRules.Models;
using Plant3DColorRules.Plant;

namespace Plant3DColorRules.UI
{
    public partial class ColorRulesSettingsWindow : Window
    {
        /// <summary>
        /// Rows bound to the values list, each holding a value, its color, an optional scanned
        /// count and an editing flag. Adding, removing or clearing rows refreshes the summary
        /// through CollectionChanged, but a change to a single row's name or color does not.
        /// </summary>
        private readonly ObservableCollection<ValueColorRow> _rows = new ObservableCollection<ValueColorRow>();
        /// <summary>
        /// Default view over _rows that carries the value filter. It is assigned only after
        /// InitializeComponent, so handlers raised while the controls are being built can still see
        /// it as null.
        /// </summary>
        private readonly ICollectionView _rowsView;

        /// <summary>
        /// Property options for the current source. ReloadPropertyCatalog replaces this list, and
        /// the list's default view carries the search filter.
        /// </summary>
        private List<PropertyOption> _catalog = new List<PropertyOption>();
        /// <summary>
        /// Entry being edited. Null means a new local set that has not been saved yet. Its Key is
        /// compared with list items to detect re-selection.
        /// </summary>
        private ColorSetEntry _current;
        /// <summary>
        /// Set while code changes selections or loads values, so the selection handlers do nothing.
        /// Every place that sets it clears it again before calling code that must react normally.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// Serialized form of the set as last loaded or saved. IsDirty compares against it.
        /// </summary>
        private string _loadedSnapshot = "";
        /// <summary>
        /// Name a row had when its rename began. Escape and a name conflict restore it, and EndEdit
        /// clears it.
        /// </summary>
        private string _valueBeforeEdit;

        /// <summary>
        /// Working colors for the empty-value, other-values and color-others options. They keep the
        /// last picked color even while their checkbox is off. BuildSet writes the first two only
        /// when ticked, and always writes _othersColor next to its Enabled flag.
        /// </summary>
        private RuleColor _emptyColor = RuleColor.FromAci(9);
        private RuleColor _otherColor = RuleColor.FromAci(8);
        private RuleColor _othersColor = RuleColor.FromAci(8);

        /// <summary>
        /// The property source must be set before the catalog is loaded, and the catalog must exist
        /// before Reload, because LoadEntry looks property names up in it.
        /// </summary>
        public ColorRulesSettingsWindow()
        {
            Plant3DToolkit.UI.WindowPlacementStore.Attach(this, "Plant3DColorRules.SettingsWindow");
            InitializeComponent();

            // The filter reads ValueFilterBox.Text when the view is refreshed, not when the text
            // is typed. ValueFilterBox_TextChanged and EndEdit trigger the refresh.
            ValuesItems.ItemsSource = _rows;
            _rowsView = CollectionViewSource.GetDefaultView(_rows);
            _rowsView.Filter = item => item is ValueColorRow row && row.Matches(ValueFilterBox.Text);
            _rows.CollectionChanged += delegate { UpdateValuesSummary(); };

            // Throughout this window index 0 means Component and index 1 means PipelineGroup.
            PropertySourceBox.SelectedIndex = 0;
            ReloadPropertyCatalog();

            // The tooltip shows both folders. The visible text shows only the shared folder, or a
            // notice that it is not configured.
            SharedFolderText.Text = ColorSetStore.IsSharedFolderConfigured
                ? "Shared: " + ColorSetStore.GetSharedFolder()
                : "Shared Admin Folder is not configured";
            SharedFolderText.ToolTip = "Local: " + ColorSetStore.GetFolder()
                + "\n" + SharedFolderText.Text;

            // Opens on the active set if it is in the catalog. Otherwise it opens the first set,
            // or a blank new set when the catalog is empty.
            Reload(selectKey: ColorRuleService.ActiveKey);
        }

        #region Sets list

        /// <summary>
        /// Rebuilds the list from ColorSetStore.LoadCatalog and marks the entry whose key matches
        /// ColorRuleService.ActiveKey, ignoring case. It selects selectKey, or the first item when
        /// nothing matches. The selection is made under _loading, so SetsList_SelectionChanged
        /// neither prompts nor loads. LoadEntry is then called directly, which replaces the editor
        /// contents without asking, so any caller that could lose edits must confirm first.
        /// </summary>
        private void Reload(string selectKey = null)
        {
            _loading = true;

            string active = ColorRuleService.ActiveKey;
            List<SetListItem> items = ColorSetStore.LoadCatalog()
                .Select(e => new SetListItem(e, string.Equals(e.Key, active, StringComparison.OrdinalIgnoreCase)))
                .ToList();
            SetsList.ItemsSource = items;

            SetListItem selected = items.FirstOrDefault(i => string.Equals(i.Entry.Key, selectKey, StringComparison.OrdinalIgnoreCase))
                ?? items.FirstOrDefault();
            SetsList.SelectedItem = selected;

            _loading = false;

            // With an empty catalog there is no selection, and the editor shows a new blank set.
            if (selected != null)
                LoadEntry(selected.Entry);
            else
                LoadEntry(null);
        }

        /// <summary>
        /// Runs when the user picks a set. A change made by code under _loading is ignored, as is a
        /// null selection.
        /// </summary>
        private void SetsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_loading) return;

            SetListItem item = SetsList.SelectedItem as SetListItem;
            if (item == null) return;

            // Re-selected the current item (e.g. focus moved away from this control).
            if (item.Entry.Key == _current?.Key) return;

            // If the user keeps the edits, the item being left (taken from RemovedItems) is
            // selected again under _loading, so this handler does not run again for the restore.
            if (!ConfirmDiscard())
            {
                _loading = true;
                SetsList.SelectedItem = e.RemovedItems.Count > 0 ? e.RemovedItems[0] : null;
                _loading = false;
                return;
            }

            LoadEntry(item.Entry);
        }

        /// <summary>
        /// Copies an entry into the editor. A null entry starts a set named "New color set" on the
        /// Status property. The set is cloned so editing never touches the cached entry. Everything
        /// runs under _loading, and the snapshot is taken last from BuildSet, so a set that has
        /// just loaded is never dirty, even where the controls trim text or round the transparency.
        /// </summary>
        private void LoadEntry(ColorSetEntry entry)
        {
            _loading = true;

            _current = entry;
            ColorSet set = entry?.Set.Clone() ?? new ColorSet { Name = "New color set", PropertyName = "Status" };

            NameBox.Text = set.Name;
            // The source is set before ReloadPropertyCatalog so the catalog matches it. Because
            // _loading is true, the source handler does not blank PropertyNameBox, and the name is
            // written afterwards.
            PropertySourceBox.SelectedIndex = set.PropertySource == ColorPropertySource.PipelineGroup ? 1 : 0;
            ReloadPropertyCatalog();
            PropertyNameBox.Text = set.PropertyName;

            // Clearing the filter before refilling the rows means every loaded value is visible.
            ValueFilterBox.Text = "";
            AddValueBox.Text = "";
            _rows.Clear();
            foreach (ValueColor vc in set.Values)
                _rows.Add(new ValueColorRow(vc.Value, vc.Color));

            // A null color means the option is off. The working color then falls back to a
            // default, so the picker still has a starting color if the user enables it later.
            EmptyEnabledCheck.IsChecked = set.EmptyValueColor != null;
            _emptyColor = set.EmptyValueColor?.Clone() ?? RuleColor.FromAci(9);

            OtherEnabledCheck.IsChecked = set.OtherValuesColor != null;
            _otherColor = set.OtherValuesColor?.Clone() ?? RuleColor.FromAci(8);

            // Color-others stores its own Enabled flag, so its color and transparency load whether
            // or not the option is on.
            OthersEnabledCheck.IsChecked = set.ColorOthers.Enabled;
            _othersColor = set.ColorOthers.Color.Clone();
            TransparencySlider.Value = set.ColorOthers.TransparencyPercent;

            IncludeInPlotCheck.IsChecked = set.IncludeInPlot;

            UpdateSwatches();
            UpdatePropertyLabel();
            UpdateTransparencyText();
            UpdateValuesSummary();

            // Read-only entries come from a project or the shared folder. For them editing is
            // disabled, Save is off, Delete is offered only for local entries, and Duplicate is
            // offered for any existing entry.
            bool readOnly = entry?.IsReadOnly == true;
            SetEditable(!readOnly);
            ReadOnlyBanner.Visibility = readOnly ? Visibility.Visible : Visibility.Collapsed;
            // Project entries get their own banner text. Every other read-only origin gets the
            // shared wording.
            ReadOnlyText.Text = entry?.Origin == ColorSetOrigin.Project
                ? "Project – read only (from Project Setup). Use Duplicate to Local to make an editable copy."
                : "Shared – read only. Use Duplicate to Local to make an editable copy.";
            SaveButton.IsEnabled = !readOnly;
            DeleteButton.IsEnabled = entry?.Origin == ColorSetOrigin.Local;
            DuplicateButton.IsEnabled = entry != null;

            StatusText.Text = entry == null
                ? "New local set. Saved to " + ColorSetStore.GetFolder()
                : entry.Origin == ColorSetOrigin.Local
                    ? "Local: " + entry.FilePath
                    : entry.OriginLabel + ": " + (string.IsNullOrWhiteSpace(entry.FilePath) ? "Project Setup" : entry.FilePath);

            // The snapshot comes from the controls rather than from the entry, so values the
            // controls normalise do not count as edits.
            _loadedSnapshot = Snapshot(BuildSet());
            _loading = false;
        }

        /// <summary>
        /// Disables only the editing panels. The sets list and the toolbar buttons are left as they
        /// are, so the user can still leave or duplicate a read-only set.
        /// </summary>
        private void SetEditable(bool editable)
        {
            NameBox.IsReadOnly = !editable;
            PropertyPickerToggle.IsEnabled = editable;
            PropertySourceBox.IsEnabled = editable;
            ValueActionsPanel.IsEnabled = editable;
            AddValuePanel.IsEnabled = editable;
            ValuesItems.IsEnabled = editable;
            OptionsPanel.IsEnabled = editable;
        }

        #endregion

        #region Build / diff

        /// <summary>
        /// Reads the controls back into a new ColorSet. Text is trimmed and every color is cloned,
        /// so later edits to rows or fields cannot reach the returned set. SavedAt is copied from
        /// the loaded entry, not taken from the UI.
        /// </summary>
        private ColorSet BuildSet()
        {
            // Commits any open rename first, so the typed name goes in and is checked for
            // duplicates. As a result, every IsDirty check also closes an open rename.
            EndAllEdits();

            ColorSet set = new ColorSet
            {
                Name = (NameBox.Text ?? "").Trim(),
                PropertyName = (PropertyNameBox.Text ?? "").Trim(),
                PropertySource = PropertySourceBox.SelectedIndex == 1 ? ColorPropertySource.PipelineGroup : ColorPropertySource.Component,
                Values = _rows.Select(r => new ValueColor { Value = (r.Value ?? "").Trim(), Color = r.Color.Clone() }).ToList(),
                EmptyValueColor = EmptyEnabledCheck.IsChecked == true ? _emptyColor.Clone() : null,
                OtherValuesColor = OtherEnabledCheck.IsChecked == true ? _otherColor.Clone() : null,
                ColorOthers = new ColorOthersOptions
                {
                    Enabled = OthersEnabledCheck.IsChecked == true,
                    Color = _othersColor.Clone(),
                    TransparencyPercent = (int)Math.Round(TransparencySlider.Value)
                },
                IncludeInPlot = IncludeInPlotCheck.IsChecked == true
            };

            set.SavedAt = _current?.Set.SavedAt;
            return set;
        }

        /// <summary>
        /// Produces JSON of a copy with SavedAt cleared, so two sets that differ only in save time
        /// give the same text.
        /// </summary>
        private static string Snapshot(ColorSet set)
        {
            ColorSet copy = set.Clone();
            copy.SavedAt = null; // provenance, not content
            return System.Text.Json.JsonSerializer.Serialize(copy);
        }

        /// <summary>
        /// Read-only entries are never dirty, since their editors are disabled. Each read builds
        /// and serializes a complete set.
        /// </summary>
        private bool IsDirty => _current?.IsReadOnly != true && Snapshot(BuildSet()) != _loadedSnapshot;

        /// <summary>
        /// Returns true when nothing would be lost or the user chooses Yes. No keeps the edits, and
        /// the caller must then abort.
        /// </summary>
        private bool ConfirmDiscard()
        {
            if (!IsDirty) return true;
            MessageBoxResult answer = MessageBox.Show(this,
                "Discard unsaved changes to this color set?",
                Title, MessageBoxButton.YesNo, MessageBoxImage.Question);
            return answer == MessageBoxResult.Yes;
        }

        #endregion

        #region Property picker

        /// <summary>
        /// PropertyList is null while InitializeComponent sets the first selection. During
        /// LoadEntry, _loading protects the loaded name. When the user changes the source, the name
        /// is cleared and the catalog is rebuilt for the new source.
        /// </summary>
        private void PropertySourceBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (PropertyList == null || _loading) return;
            PropertyNameBox.Text = "";
            ReloadPropertyCatalog();
        }

        /// <summary>
        /// Wraps the PipingPropertyCatalog items for the selected source and installs a search
        /// filter on the new list's default view. The filter reads PropertySearchBox.Text on each
        /// refresh. The label is updated because the typed name may or may not exist in the new
        /// catalog.
        /// </summary>
        private void ReloadPropertyCatalog()
        {
            ColorPropertySource source = PropertySourceBox.SelectedIndex == 1 ? ColorPropertySource.PipelineGroup : ColorPropertySource.Component;
            _catalog = PipingPropertyCatalog.Build(source).Select(i => new PropertyOption(i)).ToList();

            PropertyList.ItemsSource = _catalog;
            CollectionViewSource.GetDefaultView(_catalog).Filter =
                item => item is PropertyOption option && option.Matches(PropertySearchBox.Text);

            UpdateCatalogCount();
            UpdatePropertyLabel();
        }

        /// <summary>
        /// Preselects the option matching the typed name, ignoring case, and clears the search.
        /// Under _loading, PropertyList_SelectionChanged does not write back a ColumnName that
        /// differs only in case from the typed text.
        /// </summary>
        private void PropertyPopup_Opened(object sender, EventArgs e)
        {
            string current = (PropertyNameBox.Text ?? "").Trim();
            PropertyOption selected = _catalog.FirstOrDefault(p => string.Equals(p.ColumnName, current, StringComparison.OrdinalIgnoreCase));

            _loading = true;
            PropertySearchBox.Text = "";
            PropertyList.SelectedItem = selected;
            _loading = false;

            if (selected != null)
                PropertyList.ScrollIntoView(selected);

            // Steal focus after the popup is on screen.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() =>
            {
                PropertySearchBox.Focus();
                Keyboard.Focus(PropertySearchBox);
            }));
        }

        private void PropertySearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Re-runs the filter against the new search text and updates the "n of m" count.
            CollectionViewSource.GetDefaultView(_catalog).Refresh();
            UpdateCatalogCount();
        }

        /// <summary>
        /// Enter takes the selected option, or the only one left when the filter shows exactly one,
        /// then closes the popup. Escape closes without changing the name. Down moves focus into
        /// the list, selecting the first item if none is selected. Other keys reach the text box
        /// unchanged.
        /// </summary>
        private void PropertySearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Return:
                    // For example, typing until a single option is left and pressing Enter picks
                    // it even though nothing was selected.
                    PropertyOption chosen = PropertyList.SelectedItem as PropertyOption
                        ?? (PropertyList.Items.Count == 1 ? PropertyList.Items[0] as PropertyOption : null);
                    if (chosen != null)
                        PropertyNameBox.Text = chosen.ColumnName;
                    ClosePropertyPopup();
                    e.Handled = true;
                    break;

                case Key.Escape:
                    ClosePropertyPopup();
                    e.Handled = true;
                    break;

                case Key.Down:
                    if (PropertyList.Items.Count > 0)
                    {
                        // Setting SelectedIndex here runs PropertyList_SelectionChanged, which
                        // writes that option's name at once.
                        if (PropertyList.SelectedIndex < 0) PropertyList.SelectedIndex = 0;
                        FocusSelectedProperty();
                    }
                    e.Handled = true;
                    break;
            }
        }

        /// <summary>
        /// Scrolls the item into view and forces layout so its container exists if the list had not
        /// generated it yet. It then focuses that container, or the list itself when there is still
        /// none.
        /// </summary>
        private void FocusSelectedProperty()
        {
            PropertyList.ScrollIntoView(PropertyList.SelectedItem);
            PropertyList.UpdateLayout();

            if (PropertyList.ItemContainerGenerator.ContainerFromItem(PropertyList.SelectedItem) is ListBoxItem container)
                container.Focus();
            else
                PropertyList.Focus();
        }

        /// <summary>
        /// Arrowing through the list has already written each selected name, so Enter only closes.
        /// Escape also closes and keeps whatever name the last selection wrote.
        /// </summary>
        private void PropertyList_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Return:
                    ClosePropertyPopup();
                    e.Handled = true;
                    break;
                case Key.Escape:
                    ClosePropertyPopup();
                    e.Handled = true;
                    break;
            }
        }

        /// <summary>
        /// Closing is queued at Input priority, so the list finishes handling the click before the
        /// popup goes away.
        /// </summary>
        private void PropertyList_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Only close when the click landed on a row; clicks on the scroll bar keep the popup open.
            if (FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject) != null)
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(ClosePropertyPopup));
        }

        /// <summary>
        /// Enter and Escape in the name box close the popup and are marked handled, so they do not
        /// reach the window.
        /// </summary>
        private void PropertyNameBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Return:
                case Key.Escape:
                    ClosePropertyPopup();
                    e.Handled = true;
                    break;
            }
        }

        /// <summary>
        /// Every close path (Enter, Escape, row click) comes through here, so each one leaves focus
        /// on the toggle.
        /// </summary>
        private void ClosePropertyPopup()
        {
            PropertyPickerToggle.IsChecked = false;
            PropertyPickerToggle.Focus();
        }

        /// <summary>
        /// Skipped under _loading. Otherwise every selection, including keyboard arrowing, writes
        /// the column name immediately.
        /// </summary>
        private void PropertyList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_loading) return;
            if (PropertyList.SelectedItem is PropertyOption option)
                PropertyNameBox.Text = option.ColumnName;
        }

        private void PropertyNameBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdatePropertyLabel();
        }

        /// <summary>
        /// Counts the items that pass the current filter by enumerating the view. While searching
        /// this shows, for example, "3 of 40", and with no filter "40 properties". An empty catalog
        /// gets a message that depends on the source instead.
        /// </summary>
        private void UpdateCatalogCount()
        {
            if (_catalog.Count == 0)
            {
                CatalogCountText.Text = PropertySourceBox.SelectedIndex == 1
                    ? "No P3dLineGroup properties available"
                    : "No 3D Piping project properties available";
                return;
            }

            int shown = CollectionViewSource.GetDefaultView(_catalog).Cast<object>().Count();
            CatalogCountText.Text = shown == _catalog.Count ? string.Format("{0} properties", _catalog.Count)
                : string.Format("{0} of {1}", shown, _catalog.Count);
        }

        /// <summary>
        /// Shows one of three states. An empty name gives an italic prompt. A name matching a
        /// catalog column, ignoring case, shows that column's title, subtitle and class count. An
        /// unknown name is still shown, and is flagged as not found only when the catalog has
        /// entries.
        /// </summary>
        private void UpdatePropertyLabel()
        {
            string current = (PropertyNameBox.Text ?? "").Trim();
            PropertyOption match = _catalog.FirstOrDefault(p => string.Equals(p.ColumnName, current, StringComparison.OrdinalIgnoreCase));

            PropertyClassTag.Visibility = match != null ? Visibility.Visible : Visibility.Collapsed;
            PropertyClassText.Text = match?.ClassCountText ?? "";

            PropertyLabelText.FontStyle = FontStyles.Normal;
            if (current.Length == 0)
            {
                PropertyLabelText.Text = "Choose a property";
                PropertyLabelText.FontStyle = FontStyles.Italic;
                PropertyColumnText.Text = "";
            }
            else if (match != null)
            {
                PropertyLabelText.Text = match.Title;
                PropertyColumnText.Text = match.Subtitle;
            }
            else
            {
                PropertyLabelText.Text = current;
                PropertyColumnText.Text = _catalog.Count == 0 ? "" : "not found in the project's 3D classes";
            }

            PropertyPickerToggle.ToolTip = match != null
                ? match.Item.Label + " · " + match.ClassCountText
                : "Choose the Plant property (column) that decides the color.";
        }

        #endregion

        #region Values grid

        private void ValueFilterBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Null during InitializeComponent, because the view is created after it.
            if (_rowsView == null) return;
            _rowsView.Refresh();
            UpdateValuesSummary();
        }

        /// <summary>
        /// The null check covers calls made while the window is being built. "scanned" is shown
        /// only after at least one row has a count, and rows without a count add 0. For example, 5
        /// rows, 2 passing the filter, with counts 10 and 4 give "5 values · 2 shown · 14 objects
        /// scanned". The empty-state text tells "no values" apart from "nothing matches".
        /// </summary>
        private void UpdateValuesSummary()
        {
            if (ValuesSummaryText == null) return;

            int total = _rows.Count;
            int shown = _rowsView.Cast<object>().Count();
            int? scanned = _rows.Any(r => r.Count != null) ? _rows.Sum(r => r.Count ?? 0) : (int?)null;

            string summary = total == 1 ? "1 value" : string.Format("{0} values", total);
            if (shown != total) summary += string.Format(" · {0} shown", shown);
            if (scanned != null) summary += string.Format(" · {0} objects scanned", scanned);
            ValuesSummaryText.Text = summary;

            ValuesEmptyText.Text = total == 0
                ? "No values yet. Use Scan drawing to collect the values in the active drawing, or add them one by one."
                : "No values match the filter.";
            ValuesEmptyText.Visibility = shown == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void AddValueBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return) return;
            AddValueFromBox();
            e.Handled = true;
        }

        private void AddValue_Click(object sender, RoutedEventArgs e) => AddValueFromBox();

        /// <summary>
        /// Rejects a value already listed, comparing trimmed text and ignoring case. This also
        /// stops a second empty value. The text is left selected for correction. An empty box is
        /// accepted once and adds the empty value.
        /// </summary>
        private void AddValueFromBox()
        {
            string value = (AddValueBox.Text ?? "").Trim();

            ValueColorRow existing = _rows.FirstOrDefault(r => string.Equals((r.Value ?? "").Trim(), value, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                StatusText.Text = "'" + existing.DisplayValue + "' is already listed.";
                AddValueBox.SelectAll();
                AddValueBox.Focus();
                return;
            }

            // Empty value keeps the default color; others take the next palette color.
            RuleColor color = value.Length == 0
                ? RuleColor.FromAci(9)
                : NextPaletteColor(_rows.Count(r => !r.IsEmptyValue));

            // With three non-empty rows already listed, the new value gets palette entry 3,
            // wrapped by NextPaletteColor, so colors follow the order in which values were added.
            _rows.Add(new ValueColorRow(value, color));
            AddValueBox.Text = "";

            // Keep the new value visible even if a filter is active.
            if (!string.IsNullOrEmpty(ValueFilterBox.Text) && !_rows[_rows.Count - 1].Matches(ValueFilterBox.Text))
                ValueFilterBox.Text = "";

            // Focus returns to the add box so several values can be typed in a row.
            AddValueBox.Focus();
        }

        /// <summary>
        /// Removes the row that owns the clicked button and marks the click handled so it goes no
        /// further.
        /// </summary>
        private void RemoveValue_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is ValueColorRow row)
                _rows.Remove(row);
            e.Handled = true;
        }

        /// <summary>
        /// Asks only when there is something to clear. Each removal is reflected by
        /// CollectionChanged.
        /// </summary>
        private void ClearValues_Click(object sender, RoutedEventArgs e)
        {
            if (_rows.Count == 0) return;
            MessageBoxResult answer = MessageBox.Show(this,
                string.Format("Remove all {0} values from this color set?", _rows.Count),
                Title, MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (answer != MessageBoxResult.Yes) return;
            _rows.Clear();
        }

        /// <summary>
        /// Ends any other open rename first, so only one row edits at a time and _valueBeforeEdit
        /// belongs to this row.
        /// </summary>
        private void RenameValue_Click(object sender, RoutedEventArgs e)
        {
            if (!((sender as FrameworkElement)?.DataContext is ValueColorRow row)) return;
            EndAllEdits();
            _valueBeforeEdit = row.Value;
            row.IsEditing = true;
        }

        /// <summary>
        /// A click on the value name starts a rename. Marking it handled keeps the click from going
        /// any further.
        /// </summary>
        private void ValueName_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            RenameValue_Click(sender, e);
            e.Handled = true;
        }

        /// <summary>
        /// When the edit box becomes visible, focus and select-all are queued at Input priority so
        /// they run after the visibility change has been processed.
        /// </summary>
        private void ValueEditBox_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (sender is TextBox box && box.IsVisible)
            {
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() =>
                {
                    box.Focus();
                    box.SelectAll();
                }));
            }
        }

        /// <summary>
        /// Enter commits through EndEdit. Escape first puts back the old name, so EndEdit sees no
        /// change.
        /// </summary>
        private void ValueEditBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (!((sender as FrameworkElement)?.DataContext is ValueColorRow row)) return;

            if (e.Key == Key.Return)
            {
                EndEdit(row);
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                if (_valueBeforeEdit != null) row.Value = _valueBeforeEdit;
                EndEdit(row);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Losing focus also commits, so clicking elsewhere keeps the typed name unless it
        /// conflicts.
        /// </summary>
        private void ValueEditBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is ValueColorRow row && row.IsEditing)
                EndEdit(row);
        }

        /// <summary>
        /// Clears IsEditing before anything else, so a call made again during this one, such as a
        /// lost-focus event, returns at the guard. Renaming "A" to " a " while another row holds
        /// "A" restores the old name. Otherwise the trimmed text is kept. An empty name is accepted
        /// unless another row is already empty.
        /// </summary>
        private void EndEdit(ValueColorRow row)
        {
            if (!row.IsEditing) return;

            row.IsEditing = false;

            // Duplicate names are not allowed: fall back to the original name on conflict.
            string trimmed = (row.Value ?? "").Trim();
            bool conflict = _rows.Any(r => !ReferenceEquals(r, row)
                && string.Equals((r.Value ?? "").Trim(), trimmed, StringComparison.OrdinalIgnoreCase));
            if (conflict)
            {
                StatusText.Text = "'" + (trimmed.Length == 0 ? "(empty)" : trimmed) + "' is already listed; rename undone.";
                if (_valueBeforeEdit != null) row.Value = _valueBeforeEdit;
            }
            else
            {
                row.Value = trimmed;
            }

            _valueBeforeEdit = null;
            // The view is refreshed because the new name may no longer pass the filter.
            _rowsView.Refresh();
            UpdateValuesSummary();
        }

        /// <summary>
        /// The editing rows are copied to a list first, so the set of rows to close is fixed before
        /// EndEdit changes any of them.
        /// </summary>
        private void EndAllEdits()
        {
            foreach (ValueColorRow row in _rows.Where(r => r.IsEditing).ToList())
                EndEdit(row);
        }

        /// <summary>
        /// Recolors every row in list order. Blank values get the empty color and do not use up a
        /// palette slot. For example, rows "A", "", "B" get palette 0, the empty color and palette
        /// 1. Colors picked earlier are overwritten without asking.
        /// </summary>
        private void AutoAssign_Click(object sender, RoutedEventArgs e)
        {
            int i = 0;
            foreach (ValueColorRow row in _rows)
                row.Color = string.IsNullOrWhiteSpace(row.Value) ? RuleColor.FromAci(9) : NextPaletteColor(i++);
        }

        #endregion

        #region Scan drawing

        /// <summary>
        /// Needs a property name and an active AutoCAD document. The source index maps as it does
        /// elsewhere. The wait cursor is put back in finally whatever the scan does.
        /// </summary>
        private void Scan_Click(object sender, RoutedEventArgs e)
        {
            string property = (PropertyNameBox.Text ?? "").Trim();
            if (property.Length == 0)
            {
                StatusText.Text = "Choose a property before scanning.";
                return;
            }

            Autodesk.AutoCAD.ApplicationServices.Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                StatusText.Text = "Open a 3D piping drawing to scan.";
                return;
            }

            Cursor before = Cursor;
            Cursor = Cursors.Wait;
            try
            {
                ColorPropertySource source = PropertySourceBox.SelectedIndex == 1 ? ColorPropertySource.PipelineGroup : ColorPropertySource.Component;
                Engine.ScanResult result = ColorRuleService.Engine.ScanDistinctValues(doc, property, source);
                ApplyScanResult(result, property);
            }
            finally
            {
                Cursor = before;
            }
        }

        /// <summary>
        /// First resets every row's count, so rows the scan did not find show 0 instead of an old
        /// number. It then walks the scanned values in culture-aware order that ignores case,
        /// updating the counts of matching rows and appending new ones. Existing rows keep their
        /// colors.
        /// </summary>
        private void ApplyScanResult(Engine.ScanResult result, string property)
        {
            int added = 0;

            // Counts are per value, not per added row color (rows that already existed keep their color).
            foreach (ValueColorRow row in _rows)
            {
                int count;
                // The lookup uses the row's trimmed value as the key into the scan result.
                row.Count = result.Values.TryGetValue((row.Value ?? "").Trim(), out count) ? count : 0;
            }

            foreach (KeyValuePair<string, int> pair in result.Values.OrderBy(p => p.Key, StringComparer.CurrentCultureIgnoreCase))
            {
                ValueColorRow existing = _rows.FirstOrDefault(r => string.Equals((r.Value ?? "").Trim(), pair.Key, StringComparison.OrdinalIgnoreCase));
                if (existing != null)
                {
                    existing.Count = pair.Value;
                    continue;
                }

                // New rows are colored by the count of non-blank rows, so each added value moves
                // to the next palette entry. An empty scanned value gets the default empty color.
                RuleColor color = pair.Key.Length == 0 ? RuleColor.FromAci(9) : NextPaletteColor(_rows.Count(r => !string.IsNullOrWhiteSpace(r.Value)));
                _rows.Add(new ValueColorRow(pair.Key, color) { Count = pair.Value });
                added++;
            }

            UpdateValuesSummary();

            // At most three scan notes are appended. A typical line reads "Scanned 120 Plant
            // objects: 80 have 'Status', 4 distinct values, 2 added, 3 unreadable."
            string notes = result.Notes.Count == 0 ? "" : " " + string.Join(" ", result.Notes.Take(3));
            StatusText.Text = string.Format("Scanned {0} Plant objects: {1} have '{2}', ", result.PlantObjects, result.ObjectsWithProperty, property)
                + string.Format("{0} distinct values, {1} added", result.Values.Count, added)
                + (result.ReadFailures > 0 ? string.Format(", {0} unreadable", result.ReadFailures) : "")
                + "." + notes;
        }

        #endregion

        #region Colors

        /// <summary>
        /// A null result from the picker means the user cancelled, and the row keeps its color.
        /// </summary>
        private void PickRowColor_Click(object sender, RoutedEventArgs e)
        {
            if (!((sender as FrameworkElement)?.DataContext is ValueColorRow row)) return;
            RuleColor picked = ColorUi.Pick(row.Color);
            if (picked != null) row.Color = picked;
        }

        /// <summary>
        /// Wraps modulo the palette length, and Math.Abs keeps a negative index in range. With a
        /// ten-entry palette, index 12 gives entry 2.
        /// </summary>
        private static RuleColor NextPaletteColor(int index)
        {
            return RuleColor.FromAci(ColorUi.Palette[Math.Abs(index) % ColorUi.Palette.Length]);
        }

        /// <summary>
        /// Picking a color also ticks the matching option, so a chosen color is not left unused.
        /// The other two color buttons work the same way.
        /// </summary>
        private void EmptyColor_Click(object sender, RoutedEventArgs e)
        {
            RuleColor picked = ColorUi.Pick(_emptyColor);
            if (picked == null) return;
            _emptyColor = picked;
            EmptyEnabledCheck.IsChecked = true;
            UpdateSwatches();
        }

        private void OtherColor_Click(object sender, RoutedEventArgs e)
        {
            RuleColor picked = ColorUi.Pick(_otherColor);
            if (picked == null) return;
            _otherColor = picked;
            OtherEnabledCheck.IsChecked = true;
            UpdateSwatches();
        }

        private void OthersColor_Click(object sender, RoutedEventArgs e)
        {
            RuleColor picked = ColorUi.Pick(_othersColor);
            if (picked == null) return;
            _othersColor = picked;
            OthersEnabledCheck.IsChecked = true;
            UpdateSwatches();
        }

        private void TransparencySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            UpdateTransparencyText();
        }

        /// <summary>
        /// TransparencyText can be null if the slider raises ValueChanged while the window is still
        /// being built.
        /// </summary>
        private void UpdateTransparencyText()
        {
            if (TransparencyText != null)
                TransparencyText.Text = string.Format("{0} %", (int)Math.Round(TransparencySlider.Value));
        }

        /// <summary>
        /// Swatches are rebuilt from the working fields, so they must be refreshed after LoadEntry
        /// or any color pick.
        /// </summary>
        private void UpdateSwatches()
        {
            EmptyColorButton.Content = SwatchContent(_emptyColor);
            OtherColorButton.Content = SwatchContent(_otherColor);
            OthersColorButton.Content = SwatchContent(_othersColor);
        }

        /// <summary>
        /// Builds a new round 16-pixel chip with the color's label on every call. Each button needs
        /// its own element, because a WPF element can have only one parent.
        /// </summary>
        private object SwatchContent(RuleColor color)
        {
            ChipBrushes brushes = ColorUi.GetChipBrushes(color);
            return new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children =
                {
                    new Border
                    {
                        Width = 16, Height = 16, CornerRadius = new CornerRadius(8),
                        Background = brushes.Background,
                        BorderBrush = brushes.Border,
                        BorderThickness = new Thickness(1),
                        Margin = new Thickness(0, 0, 6, 0),
                        VerticalAlignment = VerticalAlignment.Center
                    },
                    new TextBlock { Text = color.Label, VerticalAlignment = VerticalAlignment.Center }
                }
            };
        }

        #endregion

        #region Toolbar

        /// <summary>
        /// Clears the list selection under _loading, so the selection handler does not prompt a
        /// second time. It then loads a blank set and selects its name for typing.
        /// </summary>
        private void New_Click(object sender, RoutedEventArgs e)
        {
            if (!ConfirmDiscard()) return;

            _loading = true;
            SetsList.SelectedItem = null;
            _loading = false;

            LoadEntry(null);
            NameBox.Focus();
            NameBox.SelectAll();
        }

        /// <summary>
        /// Read-only sets are copied as stored, and editable ones from the editor, so edits not yet
        /// saved go into the copy. The copy gets a free local name and no SavedAt, is saved as a
        /// new file (null current path), and is selected.
        /// </summary>
        private void Duplicate_Click(object sender, RoutedEventArgs e)
        {
            if (_current == null) return;
            if (!ConfirmDiscard()) return;

            ColorSet copy = (_current.IsReadOnly ? _current.Set : BuildSet()).Clone();
            copy.Name = UniqueLocalName(copy.Name);
            copy.SavedAt = null;

            try
            {
                string path = ColorSetStore.SaveLocal(copy, null);
                // An entry is built only to compute the Key that the reloaded catalog will hold
                // for the new file, so Reload can select it.
                Reload(selectKey: new ColorSetEntry { Set = copy, Origin = ColorSetOrigin.Local, FilePath = path }.Key);
                StatusText.Text = "Duplicated to local set '" + copy.Name + "'.";
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Works only for local sets. If this set is the active one, coloring is turned off before
        /// the file is deleted.
        /// </summary>
        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            if (_current == null || _current.Origin != ColorSetOrigin.Local) return;

            MessageBoxResult answer = MessageBox.Show(this,
                "Delete local color set '" + _current.Name + "'?",
                Title, MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (answer != MessageBoxResult.Yes) return;

            try
            {
                if (string.Equals(ColorRuleService.ActiveKey, _current.Key, StringComparison.OrdinalIgnoreCase))
                    ColorRuleService.Off();

                ColorSetStore.DeleteLocal(_current);
                // _current is cleared before Reload, which then loads the first remaining set
                // without a discard prompt.
                _current = null;
                Reload(null);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Save_Click(object sender, RoutedEventArgs e) => TrySave();

        /// <summary>
        /// Read-only entries return false. Name and property are required. The target path comes
        /// from the name, so renaming a local set writes to a new path. A file already at that path
        /// counts as a conflict only when it is not the file being edited, compared by full path
        /// ignoring case. SaveLocal gets the current path, or null for new and non-local sets.
        /// </summary>
        private bool TrySave()
        {
            if (_current?.IsReadOnly == true) return false;

            ColorSet set = BuildSet();
            if (string.IsNullOrWhiteSpace(set.Name))
            {
                MessageBox.Show(this, "Enter a name for the color set.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }
            if (string.IsNullOrWhiteSpace(set.PropertyName))
            {
                MessageBox.Show(this, "Choose the property to color by.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }

            string targetPath = ColorSetStore.GetLocalPath(set.Name);
            string currentPath = _current?.Origin == ColorSetOrigin.Local ? _current.FilePath : null;
            // For example, saving "Status" unchanged targets its own file and raises no prompt.
            // Renaming it to "Sizes" when a Sizes file exists asks before replacing it.
            bool taken = System.IO.File.Exists(targetPath)
                && !string.Equals(System.IO.Path.GetFullPath(targetPath), currentPath == null ? null : System.IO.Path.GetFullPath(currentPath), StringComparison.OrdinalIgnoreCase);

            if (taken)
            {
                MessageBoxResult answer = MessageBox.Show(this,
                    "A local color set named '" + set.Name + "' already exists. Replace it?",
                    Title, MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (answer != MessageBoxResult.Yes) return false;
            }

            try
            {
                string path = ColorSetStore.SaveLocal(set, currentPath);
                ColorSetEntry entry = new ColorSetEntry { Set = set, Origin = ColorSetOrigin.Local, FilePath = path };
                Reload(selectKey: entry.Key);
                StatusText.Text = "Saved to " + path;
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }

        /// <summary>
        /// Read-only entries are applied as stored. Otherwise the editor's content is applied as a
        /// local entry without being saved, so unsaved edits take effect. The callback writes the
        /// service's messages to the status line.
        /// </summary>
        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            ColorSetEntry toApply;
            if (_current != null && _current.IsReadOnly)
            {
                toApply = _current;
            }
            else
            {
                ColorSet set = BuildSet();
                toApply = new ColorSetEntry { Set = set, Origin = ColorSetOrigin.Local, FilePath = _current?.FilePath ?? "" };
            }

            ColorRuleService.Apply(toApply, message => StatusText.Text = message);
            RefreshActiveTags();
        }

        /// <summary>
        /// Rebuilds the item wrappers with fresh active flags instead of reloading from disk, and
        /// keeps the same selection by key. _loading stops that reselection from loading or
        /// prompting.
        /// </summary>
        private void RefreshActiveTags()
        {
            if (!(SetsList.ItemsSource is IEnumerable<SetListItem> current)) return;
            string active = ColorRuleService.ActiveKey;
            List<SetListItem> items = current
                .Select(i => new SetListItem(i.Entry, string.Equals(i.Entry.Key, active, StringComparison.OrdinalIgnoreCase)))
                .ToList();
            string selectedKey = (SetsList.SelectedItem as SetListItem)?.Entry.Key;
            _loading = true;
            SetsList.ItemsSource = items;
            SetsList.SelectedItem = items.FirstOrDefault(i => i.Entry.Key == selectedKey);
            _loading = false;
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// Cancels the close when the user keeps unsaved edits. The base handler still runs with
        /// the flag set.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            if (!ConfirmDiscard())
                e.Cancel = true;
            base.OnClosing(e);
        }

        /// <summary>
        /// Blank names become "Color set". It tries the base name, then "name (2)", "name (3)" and
        /// so on until no local file exists. For example, with "Pipes" and "Pipes (2)" taken it
        /// returns "Pipes (3)".
        /// </summary>
        private static string UniqueLocalName(string name)
        {
            string baseName = string.IsNullOrWhiteSpace(name) ? "Color set" : name.Trim();
            string candidate = baseName;
            int n = 2;
            while (System.IO.File.Exists(ColorSetStore.GetLocalPath(candidate)))
                candidate = baseName + " (" + (n++) + ")";
            return candidate;
        }

        #endregion

        /// <summary>
        /// Walks up from a hit-test source to the nearest T. It follows the visual parent for
        /// Visual and Visual3D nodes and the logical parent otherwise, since content elements are
        /// not in the visual tree. Returns null at the root.
        /// </summary>
        private static T FindAncestor<T>(DependencyObject node) where T : DependencyObject
        {
            while (node != null)
            {
                if (node is T match)
                    return match;

                node = node is Visual || node is System.Windows.Media.Media3D.Visual3D
                    ? VisualTreeHelper.GetParent(node)
                    : LogicalTreeHelper.GetParent(node);
            }
            return null;
        }
    }
}
