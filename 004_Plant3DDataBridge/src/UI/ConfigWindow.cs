/*
 * A WPF dialog that edits private copies of one or two BridgeConfig objects: a user config and,
 * optionally, a shared config. The caller reads the results back through Config, UserConfig,
 * SharedConfig and the two Changed flags. Config points at whichever copy the shared-config
 * checkbox selects, and ConfigList shows that copy's configurations sorted by priority and then
 * name. Selecting a configuration loads it into the detail controls. Their change handlers write
 * straight into the selected BridgeConfiguration and record which scope changed, while
 * _suppressEvents keeps them from firing when code fills the controls itself. Pick lists come from
 * the open Plant 3D project database and from the external data source, and read-only mode
 * disables the controls while most handlers also return early.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Plant3DDataBridge.Config;
using Plant3DDataBridge.DataAccess;
using Plant3DDataBridge.Sync;

namespace Plant3DDataBridge.UI;

public partial class ConfigWindow : System.Windows.Window
{
    /// <summary>
    /// Every value of ConditionOperator, in declaration order, as a read-only list; the cast works
    /// because Enum.GetValues returns an array typed as the enum.
    /// </summary>
    public static readonly IReadOnlyList<ConditionOperator> ConditionOperators =
        (ConditionOperator[])Enum.GetValues(typeof(ConditionOperator));

    /// <summary>
    /// Mapping targets offered when the selected configuration's Type is AutoCADProperties.
    /// RefreshPropertyLists adds them before any data source lookup, so they appear even when no
    /// data source is assigned.
    /// </summary>
    private static readonly string[] AutoCADPropertyNames = { "Color", "Layer", "LineType", "LineTypeScale", "LineWeight" };
    /// <summary>
    /// Used only by WriteDiagnostic to print to this document's command line.
    /// </summary>
    private readonly Document _doc;
    /// <summary>
    /// Fixed at construction. ApplyReadOnlyMode disables controls from it, and most handlers check
    /// it again before writing anything.
    /// </summary>
    private readonly bool _isReadOnly;
    /// <summary>
    /// The configuration selected in ConfigList, or null when nothing is selected. Handlers edit
    /// this object in place, so changes land directly in the active Config's Configurations list.
    /// </summary>
    private BridgeConfiguration? _currentCfg;
    /// <summary>
    /// True while code fills controls (LoadCurrentConfig, data source refreshes,
    /// UpdateModeVisibility). Handlers that check it return without writing back into _currentCfg
    /// or marking anything changed.
    /// </summary>
    private bool _suppressEvents;
    /// <summary>
    /// Guards only the shared-config checkbox handlers, so unchecking it after a declined
    /// confirmation does not switch scope.
    /// </summary>
    private bool _suppressScopeToggle;
    /// <summary>
    /// Built by CloneConfig, so configuration edits go to new objects rather than to the instance
    /// the caller passed in.
    /// </summary>
    private readonly BridgeConfig? _userConfig;
    /// <summary>
    /// Stays null when no shared config is supplied. Only the hierarchical mode, with both copies
    /// present, sets the Changed flags.
    /// </summary>
    private readonly BridgeConfig? _sharedConfig;

    /// <summary>
    /// Holds either _userConfig or _sharedConfig, whichever scope is being edited.
    /// SwitchConfigScope reassigns it, and the list, combos and most handlers read through it.
    /// </summary>
    public BridgeConfig Config { get; private set; } = null!;
    public bool IsEditingSharedConfig { get; private set; }
    /// <summary>
    /// These expose the clones, not the caller's originals. SharedConfig yields null when the
    /// window was built without a shared config.
    /// </summary>
    public BridgeConfig UserConfig => _userConfig!;
    public BridgeConfig SharedConfig => _sharedConfig!;
    /// <summary>
    /// Set by MarkActiveConfigChanged and DataSourcesButton_Click only when both configs exist, so
    /// with the single-config constructor they stay false.
    /// </summary>
    public bool UserConfigChanged { get; private set; }
    public bool SharedConfigChanged { get; private set; }

    /// <summary>
    /// Single-config form: no shared config and empty paths, so the scope checkbox is not made
    /// visible and the scope text stays blank.
    /// </summary>
    public ConfigWindow(BridgeConfig config, Document doc, bool isReadOnly = false)
        : this(config, null, doc, isReadOnly, "", "")
    { }

    /// <summary>
    /// Shown in ConfigScopeText. The shared path is only assigned when a shared config is supplied.
    /// </summary>
    private readonly string _userConfigPath = "";
    private readonly string _sharedConfigPath = "";

    /// <summary>
    /// These lists are cleared and refilled in place by RefreshPropertyLists and
    /// RefreshExternalColumnList rather than replaced, so anything holding these instances sees the
    /// new names. InteractiveSettingsWindow receives the condition-property and external-column
    /// lists.
    /// </summary>
    public ObservableCollection<string> AvailableConditionProperties { get; } = new();
    public ObservableCollection<string> AvailableMappingProperties { get; } = new();
    public ObservableCollection<string> AvailableExternalColumns { get; } = new();

    public ConfigWindow(BridgeConfig userConfig, BridgeConfig? sharedConfig, Document doc, bool isReadOnly,
        string userConfigPath, string sharedConfigPath)
    {
        // Registers the window with WindowPlacementStore under a fixed key.
        Plant3DToolkit.UI.WindowPlacementStore.Attach(this, "Plant3DDataBridge.ConfigWindow");
        _userConfig = CloneConfig(userConfig);
        _userConfigPath = userConfigPath;
        if (sharedConfig != null)
        {
            _sharedConfig = CloneConfig(sharedConfig);
            _sharedConfigPath = sharedConfigPath;
        }

        // Editing starts in the user scope; IsEditingSharedConfig stays false until the checkbox
        // is checked.
        Config = _userConfig;
        _doc = doc;
        _isReadOnly = isReadOnly;
        // Named controls only exist after InitializeComponent, so all control setup follows it.
        // RefreshConfigList selects the first configuration, which loads it through
        // ConfigList_SelectionChanged. ApplyReadOnlyMode runs last, so its disabled states
        // override those set during that first load.
        InitializeComponent();
        ConfigTitleColorCombo.ItemsSource = TitleColorPalette.Values;
        SyncOnOpenCheckBox.IsChecked = Config.SyncOnOpen;
        SyncOnSaveCheckBox.IsChecked = Config.SyncOnSave;
        SuppressPreviewCheckBox.IsChecked = Config.SuppressSyncPreview;
        if (_sharedConfig != null) SharedConfigCheckBox.Visibility = System.Windows.Visibility.Visible;
        UpdateConfigScopeStatus();
        RefreshConfigList();
        ApplyReadOnlyMode();
    }

    /// <summary>
    /// Copies the three scalar flags and clones each data source through its own Clone. It rebuilds
    /// every configuration with new condition, mapping, filter and display-column lists, so adding,
    /// removing or editing rows does not change the caller's configurations. CopyConfig_Click
    /// copies the same set of configuration fields, so a new BridgeConfiguration field must be
    /// added in both places.
    /// </summary>
    private static BridgeConfig CloneConfig(BridgeConfig config)
    {
        return new BridgeConfig
        {
            SyncOnOpen = config.SyncOnOpen,
            SyncOnSave = config.SyncOnSave,
            SuppressSyncPreview = config.SuppressSyncPreview,
            DataSources = config.DataSources.Select(d => d.Clone()).ToList(),
            Configurations = config.Configurations.Select(c => new BridgeConfiguration
            {
                Name = c.Name,
                TitleColor = c.TitleColor,
                DataSourceName = c.DataSourceName,
                Type = c.Type,
                Mode = c.Mode,
                Enabled = c.Enabled,
                Priority = c.Priority,
                ConditionLogic = c.ConditionLogic,
                MapEmptyValues = c.MapEmptyValues,
                NoMatchAction = c.NoMatchAction,
                ConditionMappings = c.ConditionMappings.Select(m => new ConditionMapping
                {
                    LocalProperty = m.LocalProperty,
                    UseFixedValue = m.UseFixedValue,
                    FixedValue = m.FixedValue,
                    Condition = m.Condition,
                    ExternalColumn = m.ExternalColumn,
                    RegexPattern = m.RegexPattern,
                }).ToList(),
                PropertyMappings = c.PropertyMappings.Select(m => new PropertyMapping
                {
                    LocalProperty = m.LocalProperty,
                    ExternalColumn = m.ExternalColumn,
                    StaticValue = m.StaticValue
                }).ToList(),
                InteractiveFilters = c.InteractiveFilters.Select(f => new InteractiveFilter
                {
                    ExternalColumn = f.ExternalColumn,
                    Source = f.Source,
                    LocalProperty = f.LocalProperty,
                    FixedValue = f.FixedValue,
                    Label = f.Label
                }).ToList(),
                DisplayColumns = [.. c.DisplayColumns]
            }).ToList()
        };
    }

    /// <summary>
    /// Sorts Config.Configurations itself, in place, by ascending Priority and then by Name
    /// ignoring case. Example: (100,"b"), (100,"A"), (50,"z") becomes z, A, b.
    /// </summary>
    private void RefreshConfigList(BridgeConfiguration? preserveSelection = null)
    {
        Config.Configurations.Sort((a, b) =>
        {
            var cmp = a.Priority.CompareTo(b.Priority);
            return cmp != 0 ? cmp : string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
        });

        // ItemsSource is cleared first because assigning the same List instance again would not
        // make the control re-read a list that raises no change notifications.
        ConfigList.ItemsSource = null;
        ConfigList.ItemsSource = Config.Configurations;
        // Keeps the given configuration selected if it is still in the list, otherwise selects the
        // first; an empty list leaves nothing selected. Setting the selection raises
        // ConfigList_SelectionChanged, which reloads the detail controls.
        if (preserveSelection != null && Config.Configurations.Contains(preserveSelection))
            ConfigList.SelectedItem = preserveSelection;
        else if (Config.Configurations.Count > 0)
            ConfigList.SelectedIndex = 0;
    }

    private void ConfigList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // A null or non-configuration item gives null, and LoadCurrentConfig then shows the empty
        // state.
        _currentCfg = ConfigList.SelectedItem as BridgeConfiguration;
        LoadCurrentConfig();
    }

    private void AddConfig_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_isReadOnly) return;
        // Places the new entry after all others. Example: priorities 100 and 105 give 106, and an
        // empty list starts at 100.
        var nextPriority = Config.Configurations.Count == 0 ? 100 : Config.Configurations.Max(c => c.Priority) + 1;
        var cfg = new BridgeConfiguration
        {
            Name = "New Configuration",
            Priority = nextPriority,
            Enabled = true
        };
        Config.Configurations.Add(cfg);
        MarkActiveConfigChanged();
        // Passing cfg keeps the new entry selected after sorting, so its details load at once.
        RefreshConfigList(cfg);
    }

    private void RemoveConfig_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_isReadOnly) return;
        if (_currentCfg == null) return;
        // RefreshConfigList then selects the first remaining configuration, or nothing if the list
        // is now empty.
        Config.Configurations.Remove(_currentCfg);
        MarkActiveConfigChanged();
        _currentCfg = null;
        RefreshConfigList();
    }

    private void CopyConfig_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_isReadOnly) return;
        if (_currentCfg == null) return;
        // Builds new mapping, filter and column lists so the copy and the original can be edited
        // independently.
        var copy = new BridgeConfiguration
        {
            Name = _currentCfg.Name + " (copy)",
            DataSourceName = _currentCfg.DataSourceName,
            Type = _currentCfg.Type,
            Mode = _currentCfg.Mode,
            Enabled = _currentCfg.Enabled,
            Priority = _currentCfg.Priority + 1,
            TitleColor = _currentCfg.TitleColor,
            MapEmptyValues = _currentCfg.MapEmptyValues,
            NoMatchAction = _currentCfg.NoMatchAction,
            ConditionLogic = _currentCfg.ConditionLogic,
            ConditionMappings = _currentCfg.ConditionMappings.Select(c => new ConditionMapping
            {
                LocalProperty = c.LocalProperty,
                UseFixedValue = c.UseFixedValue,
                FixedValue = c.FixedValue,
                Condition = c.Condition,
                ExternalColumn = c.ExternalColumn,
                RegexPattern = c.RegexPattern
            }).ToList(),
            PropertyMappings = _currentCfg.PropertyMappings.Select(p => new PropertyMapping
            {
                LocalProperty = p.LocalProperty,
                ExternalColumn = p.ExternalColumn,
                StaticValue = p.StaticValue
            }).ToList(),
            InteractiveFilters = _currentCfg.InteractiveFilters.Select(f => new InteractiveFilter
            {
                ExternalColumn = f.ExternalColumn,
                Source = f.Source,
                LocalProperty = f.LocalProperty,
                FixedValue = f.FixedValue,
                Label = f.Label
            }).ToList(),
            DisplayColumns = [.. _currentCfg.DisplayColumns]
        };
        Config.Configurations.Add(copy);
        MarkActiveConfigChanged();
        RefreshConfigList(copy);
    }

    /// <summary>
    /// Pushes _currentCfg into every detail control. The whole body runs with _suppressEvents set,
    /// so the change events it triggers do not write back or mark the scope changed.
    /// </summary>
    private void LoadCurrentConfig()
    {
        _suppressEvents = true;
        try
        {
            var hasConfig = _currentCfg != null;
            ConfigDetailContent.Visibility = hasConfig
                ? System.Windows.Visibility.Visible
                : System.Windows.Visibility.Collapsed;
            ConfigDetailEmptyState.Visibility = hasConfig
                ? System.Windows.Visibility.Collapsed
                : System.Windows.Visibility.Visible;
            // With no selection, the first-run guide shows when there are no configurations at
            // all; otherwise a prompt to pick one shows.
            if (!hasConfig)
            {
                var noConfigs = Config.Configurations.Count == 0;
                FirstRunGuide.Visibility = noConfigs
                    ? System.Windows.Visibility.Visible
                    : System.Windows.Visibility.Collapsed;
                NoSelectionPrompt.Visibility = noConfigs
                    ? System.Windows.Visibility.Collapsed
                    : System.Windows.Visibility.Visible;
            }

            ConfigNameBox.Text = _currentCfg?.Name ?? "";
            SyncOnOpenCheckBox.IsEnabled = true;
            SyncOnSaveCheckBox.IsEnabled = true;
            SuppressPreviewCheckBox.IsEnabled = true;
            PriorityBox.Text = _currentCfg?.Priority.ToString(CultureInfo.InvariantCulture) ?? "";
            // When nothing is selected, Enabled and MapEmptyValues show as checked.
            EnabledCheckBox.IsChecked = _currentCfg?.Enabled ?? true;
            MapEmptyValuesCheckBox.IsChecked = _currentCfg?.MapEmptyValues ?? true;
            ConfigTitleColorCombo.SelectedValue = _currentCfg?.TitleColor ?? "";
            // Each two-item combo maps index 1 to one enum value and index 0 to the other: Type 1
            // = AutoCADProperties, Mode 1 = InteractiveLookup, NoMatch 1 = ClearValues, Logic 1 =
            // Or.
            TypeCombo.SelectedIndex = _currentCfg?.Type == ConfigType.AutoCADProperties ? 1 : 0;
            ModeCombo.SelectedIndex = _currentCfg?.Mode == ConfigurationMode.InteractiveLookup ? 1 : 0;
            // The items are reset before selecting. The match on DataSourceName is exact and
            // case-sensitive; no match leaves the combo empty but keeps the stored name, because
            // events are suppressed.
            RefreshDataSourceCombo();
            DataSourceCombo.SelectedItem = Config.DataSources.FirstOrDefault(d => d.Name == _currentCfg?.DataSourceName);
            NoMatchCombo.SelectedIndex = _currentCfg?.NoMatchAction == NoMatchAction.ClearValues ? 1 : 0;
            ConditionLogicCombo.SelectedIndex = _currentCfg?.ConditionLogic == ConditionLogic.Or ? 1 : 0;
            // The grids are still bound to the previous configuration's lists here, so committing
            // first writes any pending row edit into that configuration before the lists are
            // swapped.
            ConditionGrid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Row, true);
            MappingGrid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Row, true);
            ConditionGrid.ItemsSource = null;
            ConditionGrid.ItemsSource = _currentCfg?.ConditionMappings;
            MappingGrid.ItemsSource = null;
            MappingGrid.ItemsSource = _currentCfg?.PropertyMappings;
            MappingPropertyColumn.Header = _currentCfg?.Type == ConfigType.AutoCADProperties
                ? "AutoCAD Property"
                : "Plant 3D Property";
            // These run after the data source combo is set because RefreshExternalColumnList reads
            // DataSourceCombo.SelectedItem first.
            RefreshPropertyLists();
            RefreshExternalColumnList();
            // Runs last because it may force Type back to Plant3DProperties and overwrite the
            // TypeCombo index set above.
            UpdateModeVisibility();
        }
        finally
        {
            // Cleared in finally so an exception while loading does not leave every handler
            // disabled.
            _suppressEvents = false;
        }
    }

    private void ConfigNameBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (_isReadOnly || _suppressEvents || _currentCfg == null) return;
        // Items.Refresh redraws the list text without re-sorting, so a rename does not move the
        // entry until the next RefreshConfigList.
        _currentCfg.Name = ConfigNameBox.Text;
        MarkActiveConfigChanged();
        ConfigList.Items.Refresh();
    }

    private void PriorityBox_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
    {
        // Accepts digits anywhere, or one minus sign only at the start when none is there yet.
        // Example: typing "-" with the caret at 0 in "12" gives "-12", while a second "-" is
        // rejected.
        var isDigit = e.Text.All(char.IsDigit);
        var isLeadingMinus = e.Text == "-" && PriorityBox.SelectionStart == 0 && !PriorityBox.Text.StartsWith("-", StringComparison.Ordinal);
        e.Handled = !(isDigit || isLeadingMinus);
    }

    private void PriorityBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (_isReadOnly || _suppressEvents || _currentCfg == null) return;
        // Text that does not parse, such as "" or "-", leaves the stored priority unchanged. A
        // value equal to the stored one, as when "7" becomes "07", does not mark a change.
        if (!int.TryParse(PriorityBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var priority)) return;
        if (priority == _currentCfg.Priority) return;
        _currentCfg.Priority = priority;
        MarkActiveConfigChanged();
        // The list is only redrawn, not re-sorted, so the entry stays in place while typing.
        // Sorting waits for CommitPrioritySort.
        ConfigList.Items.Refresh();
    }

    private void PriorityBox_LostFocus(object sender, System.Windows.RoutedEventArgs e)
    {
        CommitPrioritySort();
    }

    private void PriorityBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter) return;
        // Enter is marked handled so the key goes no further once the sort is committed.
        CommitPrioritySort();
        e.Handled = true;
    }

    private void CommitPrioritySort()
    {
        // Re-sorts only when the box holds a valid integer, keeping the edited configuration
        // selected so its details stay loaded.
        if (_isReadOnly || _suppressEvents || _currentCfg == null) return;
        if (!int.TryParse(PriorityBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out _)) return;
        RefreshConfigList(_currentCfg);
    }

    private void EnabledCheckBox_Changed(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_isReadOnly || _suppressEvents || _currentCfg == null) return;
        // A null (indeterminate) check state is stored as false.
        _currentCfg.Enabled = EnabledCheckBox.IsChecked == true;
        MarkActiveConfigChanged();
        ConfigList.Items.Refresh();
    }

    private void MapEmptyValuesCheckBox_Changed(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_isReadOnly || _suppressEvents || _currentCfg == null) return;
        _currentCfg.MapEmptyValues = MapEmptyValuesCheckBox.IsChecked == true;
        MarkActiveConfigChanged();
    }

    private void ConfigTitleColorCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_isReadOnly || _suppressEvents || _currentCfg == null) return;
        // A selection that is not a string is stored as "".
        _currentCfg.TitleColor = ConfigTitleColorCombo.SelectedValue as string ?? "";
        MarkActiveConfigChanged();
        ConfigList.Items.Refresh();
    }

    private void ListEnabledCheckBox_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_isReadOnly) return;
        // Only when the clicked row is the loaded configuration, the row's already-updated Enabled
        // value is copied into the detail checkbox under suppression, so EnabledCheckBox_Changed
        // does not run again.
        if (sender is System.Windows.Controls.CheckBox checkBox
            && checkBox.DataContext is BridgeConfiguration config
            && config == _currentCfg)
        {
            _suppressEvents = true;
            try
            {
                EnabledCheckBox.IsChecked = config.Enabled;
            }
            finally
            {
                _suppressEvents = false;
            }
        }

        // Marks the change for any row, not only the loaded one.
        MarkActiveConfigChanged();
        ConfigList.Items.Refresh();
    }

    private void TypeCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_isReadOnly || _suppressEvents || _currentCfg == null) return;
        _currentCfg.Type = TypeCombo.SelectedIndex == 1 ? ConfigType.AutoCADProperties : ConfigType.Plant3DProperties;
        MarkActiveConfigChanged();
        // The mapping column header follows the type, and the property lists are rebuilt because
        // AutoCAD and Plant 3D types offer different mapping targets.
        MappingPropertyColumn.Header = _currentCfg.Type == ConfigType.AutoCADProperties
            ? "AutoCAD Property"
            : "Plant 3D Property";
        RefreshPropertyLists();
    }

    private void ModeCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_isReadOnly || _suppressEvents || _currentCfg == null) return;
        _currentCfg.Mode = ModeCombo.SelectedIndex == 1 ? ConfigurationMode.InteractiveLookup : ConfigurationMode.AutomaticSync;
        MarkActiveConfigChanged();
        // The new mode decides which cards show and may force Type back to Plant3DProperties.
        UpdateModeVisibility();
    }

    /// <summary>
    /// Switches the detail cards between the automatic, interactive and geometric-area layouts. It
    /// may also change the configuration, because interactive mode always forces Type to
    /// Plant3DProperties.
    /// </summary>
    private void UpdateModeVisibility()
    {
        var interactive = _currentCfg?.Mode == ConfigurationMode.InteractiveLookup;

        if (interactive && _currentCfg != null)
        {
            // Outside suppression, the index change raises TypeCombo_SelectionChanged, which marks
            // the change and refreshes the property lists. Inside LoadCurrentConfig the type is
            // stored without marking.
            _currentCfg.Type = ConfigType.Plant3DProperties;
            TypeCombo.SelectedIndex = 0;
        }

        // Determine whether this configuration uses geometric area mode
        var ds = Config.DataSources.FirstOrDefault(d => d.Name == _currentCfg?.DataSourceName);
        // Geometric-area layout applies only to automatic-sync configurations whose data source is
        // found by name and has type GeometricArea.
        var isGeometricArea = !interactive
            && ds?.DataSourceType == DataSourceType.GeometricArea;

        TypeCombo.IsEnabled = !interactive && !_isReadOnly;
        // This gives three layouts: automatic conditions for plain automatic sync, the
        // geometric-area card for geometric sources, and the interactive card with the sync-only
        // options hidden for interactive lookup.
        AutomaticConditionsCard.Visibility = !interactive && !isGeometricArea
            ? System.Windows.Visibility.Visible
            : System.Windows.Visibility.Collapsed;
        InteractiveSettingsCard.Visibility = interactive
            ? System.Windows.Visibility.Visible
            : System.Windows.Visibility.Collapsed;
        GeometricAreaConditionsCard.Visibility = isGeometricArea
            ? System.Windows.Visibility.Visible
            : System.Windows.Visibility.Collapsed;
        SyncOnlyOptionsPanel.Visibility = interactive
            ? System.Windows.Visibility.Collapsed
            : System.Windows.Visibility.Visible;
        // The previous flag is restored rather than cleared, because this method also runs inside
        // LoadCurrentConfig, where suppression must stay on.
        var wasSuppressed = _suppressEvents;
        _suppressEvents = true;
        // Interactive mode shows the box unchecked without changing the stored value. With no
        // configuration, null != false gives true.
        try { MapEmptyValuesCheckBox.IsChecked = interactive ? false : _currentCfg?.MapEmptyValues != false; }
        finally { _suppressEvents = wasSuppressed; }
    }

    private void InteractiveSettingsButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_currentCfg == null) return;
        // The lists are refreshed first so the child window receives current property and column
        // names.
        RefreshPropertyLists();
        RefreshExternalColumnList();
        var win = new InteractiveSettingsWindow(
            _currentCfg.InteractiveFilters,
            _currentCfg.DisplayColumns,
            AvailableConditionProperties,
            AvailableExternalColumns,
            _isReadOnly);
        Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(win);
        // The filters and columns are replaced only after OK in an editable window. In read-only
        // mode the child window is only for viewing.
        if (_isReadOnly || win.DialogResult != true) return;
        _currentCfg.InteractiveFilters = win.Filters;
        _currentCfg.DisplayColumns = win.DisplayColumns;
        MarkActiveConfigChanged();
    }

    private void DataSourceCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_isReadOnly || _suppressEvents || _currentCfg == null) return;
        var selected = DataSourceCombo.SelectedItem as DataSourceDef;
        // Clearing the selection stores "" as the data source name.
        _currentCfg.DataSourceName = selected?.Name ?? "";
        MarkActiveConfigChanged();
        RefreshPropertyLists();
        // Changing the source can change both pick lists and the layout, because geometric-area
        // sources use their own card.
        RefreshExternalColumnList();
        UpdateModeVisibility();
    }

    private void NoMatchCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_isReadOnly || _suppressEvents || _currentCfg == null) return;
        _currentCfg.NoMatchAction = NoMatchCombo.SelectedIndex == 1 ? NoMatchAction.ClearValues : NoMatchAction.DoNothing;
        MarkActiveConfigChanged();
    }

    private void ConditionLogicCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_isReadOnly || _suppressEvents || _currentCfg == null) return;
        _currentCfg.ConditionLogic = ConditionLogicCombo.SelectedIndex == 1 ? ConditionLogic.Or : ConditionLogic.And;
        MarkActiveConfigChanged();
    }

    private void RegexHelp_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        System.Windows.MessageBox.Show(
            "Regex (regular expression) conditions:\n\n" +
            "Regex Match — passes when the local property value matches the pattern.\n" +
            "Regex Not Match — passes when the value does NOT match the pattern.\n\n" +
            "Common patterns:\n" +
            "  ^ABC          — value starts with 'ABC'\n" +
            "  XYZ$          — value ends with 'XYZ'\n" +
            "  ^ABC.*XYZ$    — starts with ABC and ends with XYZ\n" +
            "  ^123$         — value is exactly '123'\n" +
            "  \\?$           — value ends with '?' (escape ? with \\? )\n" +
            "  .*hello.*     — value contains 'hello' (case-sensitive)\n" +
            "  (?i).*hello.*  — value contains 'hello' (case-insensitive)\n" +
            "  ^\\d+$          — value is all digits\n" +
            "  ^[A-Z]-\\d+    — pattern like 'A-123'\n\n" +
            "Tip: Use ^ and $ to anchor at start/end, otherwise the pattern can match anywhere.",
            "Regex Help — Condition Matching",
            System.Windows.MessageBoxButton.OK,
            System.Windows.MessageBoxImage.Information);
    }

    private void FixedLookup_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_suppressEvents || _isReadOnly) return;
        if (sender is System.Windows.FrameworkElement fe && fe.DataContext is ConditionMapping m)
        {
            // When picking a fixed lookup, force condition to Equals
            if (m.UseFixedValue) m.Condition = ConditionOperator.Equals;
            // By this point the binding has already toggled UseFixedValue; a row switched to a
            // fixed value gets Equals. Unchecking leaves the condition as it was.
            MarkActiveConfigChanged();
        }
    }

    private void AddCondition_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_isReadOnly) return;
        // Commits any open row first so the pending edit is not lost. Items.Refresh is needed
        // because adding to a List raises no change notification.
        ConditionGrid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Row, true);
        _currentCfg?.ConditionMappings.Add(new ConditionMapping());
        MarkActiveConfigChanged();
        ConditionGrid.Items.Refresh();
    }

    private void RemoveCondition_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_isReadOnly) return;
        if (ConditionGrid.SelectedItem is ConditionMapping m)
        {
            // The pending edit is committed before the selected row is removed, then the grid is
            // redrawn from the list.
            ConditionGrid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Row, true);
            _currentCfg?.ConditionMappings.Remove(m);
            MarkActiveConfigChanged();
            ConditionGrid.Items.Refresh();
        }
    }
    private void ConditionGrid_CellEditEnding(object sender,
        System.Windows.Controls.DataGridCellEditEndingEventArgs e)
    {
        if (_isReadOnly || _currentCfg == null) return;
        // Marks the scope changed when any cell edit ends, since the grid writes through bindings
        // rather than through a handler here.
        MarkActiveConfigChanged();
    }
    private void AddMapping_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_isReadOnly) return;
        // Commits any open row, adds an empty mapping and redraws, as for conditions.
        MappingGrid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Row, true);
        _currentCfg?.PropertyMappings.Add(new PropertyMapping());
        MarkActiveConfigChanged();
        MappingGrid.Items.Refresh();
    }

    private void RemoveMapping_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_isReadOnly) return;
        if (MappingGrid.SelectedItem is PropertyMapping m)
        {
            // Commits the pending edit, removes the selected mapping and redraws the grid.
            MappingGrid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Row, true);
            _currentCfg?.PropertyMappings.Remove(m);
            MarkActiveConfigChanged();
            MappingGrid.Items.Refresh();
        }
    }

    private void MappingGrid_CellEditEnding(object sender,
        System.Windows.Controls.DataGridCellEditEndingEventArgs e)
    {
        if (_isReadOnly || _currentCfg == null) return;
        MarkActiveConfigChanged();
    }

    private void DataSourcesButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_isReadOnly) return;
        DataSourcesWindow win;
        // Hierarchical mode, with both scopes, lets the child window edit both data source lists
        // at once. Otherwise it edits only the active Config's list.
        var hierarchical = _userConfig != null && _sharedConfig != null;
        if (hierarchical)
        {
            win = new DataSourcesWindow(_userConfig!, _sharedConfig!,
                _userConfigPath, _sharedConfigPath);
        }
        else
        {
            win = new DataSourcesWindow(Config.DataSources);
        }
        win.Owner = this;
        // Anything but OK leaves all data sources untouched.
        if (win.ShowDialog() != true) return;

        if (hierarchical)
        {
            // Contents are replaced through Clear and Add rather than by assigning new lists, so
            // Config, which points at one of these objects, sees the new sources.
            _userConfig!.DataSources.Clear();
            foreach (var ds in win.UserDataSources) _userConfig.DataSources.Add(ds);
            _sharedConfig!.DataSources.Clear();
            foreach (var ds in win.SharedDataSources) _sharedConfig.DataSources.Add(ds);
            if (win.UserDataSourcesChanged)
                UserConfigChanged = true;
            if (win.SharedDataSourcesChanged)
                SharedConfigChanged = true;
        }
        else
        {
            Config.DataSources.Clear();
            foreach (var ds in win.DataSources) Config.DataSources.Add(ds);
        }
        // Resetting ItemsSource clears the combo's selection. Without suppression,
        // DataSourceCombo_SelectionChanged would then store "" as the configuration's data source
        // name.
        _suppressEvents = true;
        try { RefreshDataSourceCombo(); }
        finally { _suppressEvents = false; }
        if (_currentCfg != null)
        {
            _suppressEvents = true;
            try
            {
                // The source is re-selected by name. If it was renamed or removed, the combo stays
                // empty but the stored name is kept.
                DataSourceCombo.SelectedItem = Config.DataSources.FirstOrDefault(d => d.Name == _currentCfg.DataSourceName);
            }
            finally { _suppressEvents = false; }
            RefreshPropertyLists();
            RefreshExternalColumnList();
            UpdateModeVisibility();
        }
    }

    private void RefreshDataSourceCombo()
    {
        DataSourceCombo.ItemsSource = null;
        // The combo binds to the live DataSources list and shows each source's Name.
        DataSourceCombo.ItemsSource = Config.DataSources;
        DataSourceCombo.DisplayMemberPath = "Name";
    }

    /// <summary>
    /// Rebuilds both property pick lists. Condition properties get every non-system column found
    /// for the data source's classes. Mapping properties get the AutoCAD names for AutoCAD types,
    /// or only the writable columns for Plant 3D types. Both lists stay empty of database names
    /// when no data source matches or the project yields none.
    /// </summary>
    private void RefreshPropertyLists()
    {
        AvailableConditionProperties.Clear();
        AvailableMappingProperties.Clear();

        if (_currentCfg?.Type == ConfigType.AutoCADProperties)
        {
            foreach (var prop in AutoCADPropertyNames)
                AvailableMappingProperties.Add(prop);
        }

        var ds = Config.DataSources.FirstOrDefault(d => d.Name == _currentCfg?.DataSourceName);
        if (ds == null)
        {
            WriteDiagnostic("RefreshPropertyLists: no data source assigned to configuration.");
            return;
        }

        // Gather Plant 3D property names from the project database
        var props = new SortedDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        // Maps column name to writability, ignoring case and iterating in sorted order, so the
        // pick lists come out alphabetical.
        try
        {
            // The data source's own scope is searched first and the other part only if it yields
            // nothing. Example: a PnID scope tries "PnId", then "Piping".
            var scopeKey = ds.Scope == ClassScope.PnID ? "PnId" : "Piping";
            var secondaryKey = ds.Scope == ClassScope.PnID ? "Piping" : "PnId";

            foreach (var partKey in new[] { scopeKey, secondaryKey })
            {
                CollectColumnsFromProjectPart(partKey, ds, props);
                if (props.Count > 0) break; // found columns in this scope — no need to check the other
            }

            if (props.Count == 0)
            {
                // Nothing found usually means no project is open or the chosen classes match no
                // tables.
                WriteDiagnostic($"RefreshPropertyLists: no Plant 3D properties found. " +
                    $"Scope={ds.Scope}, SelectedClasses=[{string.Join(",", ds.SelectedClasses)}]. " +
                    $"Is a Plant 3D project loaded?");
                return;
            }

            // A name goes into the mapping list only if it is writable in every table where it was
            // seen, and only for Plant 3D types.
            foreach (var (name, isWritable) in props)
            {
                AvailableConditionProperties.Add(name);
                if (isWritable && _currentCfg?.Type == ConfigType.Plant3DProperties)
                    AvailableMappingProperties.Add(name);
            }
        }
        catch (Exception ex)
        {
            // Any failure leaves the lists as filled so far, and the message goes to the command
            // line.
            WriteDiagnostic($"RefreshPropertyLists error: {ex.Message}");
        }
    }

    /// <summary>
    /// Adds the columns of the data source's selected tables, and of their direct derived tables,
    /// from one project part into props. Any exception ends the collection silently, keeping what
    /// was gathered so far.
    /// </summary>
    private static void CollectColumnsFromProjectPart(string partKey, DataSourceDef ds,
        SortedDictionary<string, bool> props)
    {
        try
        {
            // The project part is looked up by key; with no open project or no such part, nothing
            // is added.
            var part = Autodesk.ProcessPower.PlantInstance.PlantApplication.CurrentProject?.ProjectParts?[partKey];
            if (part == null) return;

            var db = part.DataLinksManager.GetPnPDatabase();
            var tableNames = new List<string>();
            tableNames.AddRange(ds.SelectedClasses);
            // Fall back to all principal base classes if the user hasn't picked any
            if (tableNames.Count == 0)
            {
                // Only principal base tables are used as the fallback. Derived tables are reached
                // through the loop below.
                foreach (Autodesk.ProcessPower.DataObjects.PnPTable t in db.Tables)
                    if (t.IsPrincipalBase)
                        tableNames.Add(t.Name);
            }

            foreach (var tableName in tableNames)
            {
                // Selected class names that are not tables in this part are skipped.
                var table = db.Tables[tableName];
                if (table == null) continue;
                AddColumns(part, table, props);
                // Also collect columns from derived tables (subclasses)
                if (table.HasDerivedTables)
                {
                    // Only the tables that DerivedTables lists for each table are visited; their
                    // own derived tables are not followed further here.
                    foreach (string derivedName in table.DerivedTables)
                    {
                        var derivedTable = db.Tables[derivedName];
                        if (derivedTable != null)
                            AddColumns(part, derivedTable, props);
                    }
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Skips the ID, GUID and PnPSys_ system columns. For each remaining column it records whether
    /// SyncEngine considers it writable.
    /// </summary>
    private static void AddColumns(Autodesk.ProcessPower.ProjectManager.Project project,
        Autodesk.ProcessPower.DataObjects.PnPTable table, SortedDictionary<string, bool> props)
    {
        try
        {
            foreach (Autodesk.ProcessPower.DataObjects.PnPColumn col in table.AllColumns)
            {
                var name = col.Name;
                if (name.Equals("PnPID", StringComparison.OrdinalIgnoreCase)) continue;
                if (name.Equals("PnPGuid", StringComparison.OrdinalIgnoreCase)) continue;
                if (name.StartsWith("PnPSys_", StringComparison.OrdinalIgnoreCase)) continue;
                var isWritable = SyncEngine.IsWritableColumn(project, table, name);
                // Writability is combined with AND across tables, so a column writable in Pipe but
                // not in a derived table ends up false.
                if (props.TryGetValue(name, out var existing))
                    props[name] = existing && isWritable;
                else
                    props[name] = isWritable;
            }
        }
        catch { }
    }

    /// <summary>
    /// Writes a diagnostic line to the AutoCAD command line.
    /// </summary>
    private void WriteDiagnostic(string message)
    {
        try
        {
            // Prefixed and wrapped in newlines so the message stands on its own command-line row.
            _doc?.Editor.WriteMessage($"\n[ExternalDataBridge] {message}\n");
        }
        catch { /* ignore if editor unavailable */ }
    }

    /// <summary>
    /// Fills AvailableExternalColumns from the chosen data source. It leaves the list empty when no
    /// source is found, required settings are blank, or reading columns fails.
    /// </summary>
    private void RefreshExternalColumnList()
    {
        AvailableExternalColumns.Clear();
        // The combo's selection wins. The name lookup covers the case where the combo holds
        // nothing matching the configuration's name.
        var ds = DataSourceCombo.SelectedItem as DataSourceDef
            ?? Config.DataSources.FirstOrDefault(d => d.Name == _currentCfg?.DataSourceName);
        if (ds == null) return;

        // Geometric Area mode: derive column names from the area class in the Plant 3D project
        // instead of an external connection.
        if (ds.DataSourceType == DataSourceType.GeometricArea)
        {
            // A blank area class gives no columns. Otherwise a temporary source selecting just
            // that class is searched in both parts, and the results are merged, unlike
            // RefreshPropertyLists, which stops at the first part with columns.
            if (string.IsNullOrWhiteSpace(ds.AreaClassName)) return;
            var props = new SortedDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            var areaSource = new DataSourceDef { SelectedClasses = new List<string> { ds.AreaClassName } };
            CollectColumnsFromProjectPart("PnId", areaSource, props);
            CollectColumnsFromProjectPart("Piping", areaSource, props);
            foreach (var prop in props.Keys) AvailableExternalColumns.Add(prop);
            return;
        }

        // A blank connection string gives no columns; the other types also need a table or view,
        // except Excel, ExcelSharePoint and OData.
        if (string.IsNullOrWhiteSpace(ds.ConnectionString)) return;

        // Excel and OData don't need TableOrView
        if (ds.DataSourceType != DataSourceType.Excel
         && ds.DataSourceType != DataSourceType.ExcelSharePoint
         && ds.DataSourceType != DataSourceType.OData
         && string.IsNullOrWhiteSpace(ds.TableOrView)) return;

        try
        {
            // The source is disposed at the end of the try block even if reading the columns
            // throws.
            using var src = ExternalDataSourceFactory.Create(ds);
            foreach (var col in src.GetColumns())
                AvailableExternalColumns.Add(col);
        }
        catch { }
    }

    private void OkButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Read-only mode closes with a true result without copying any checkbox values.
        if (_isReadOnly)
        {
            DialogResult = true;
            return;
        }
        // The sync checkboxes are written into the active Config only.
        Config.SyncOnOpen = SyncOnOpenCheckBox.IsChecked == true;
        Config.SyncOnSave = SyncOnSaveCheckBox.IsChecked == true;
        Config.SuppressSyncPreview = SuppressPreviewCheckBox.IsChecked == true;
        // OK always marks the active scope as changed, so scalar settings such as the
        // sync checkboxes are not lost.
        if (_sharedConfig != null) MarkActiveConfigChanged();
        // In single-config mode the Changed flags stay false, so the caller relies on the dialog
        // result.
        DialogResult = true;
    }

    private void CancelButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void SharedConfigCheckBox_Checked(object sender,
        System.Windows.RoutedEventArgs args)
    {
        if (_suppressScopeToggle) return;
        // Switching to the shared scope needs an explicit Yes.
        if (System.Windows.MessageBox.Show(
            "You are about to edit shared Data Bridge config files for this project.\n\n" +
            "These settings are shared by all users on the project. Changes should, as a minimum, " +
            "be coordinated with the project or system administrator before you make them.\n\n" +
            "Continue editing the shared config?",
            "Edit Shared Data Bridge Config",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning)
            != System.Windows.MessageBoxResult.Yes)
        {
            // The checkbox is reset under _suppressScopeToggle so the Unchecked handler does not
            // run SwitchConfigScope.
            _suppressScopeToggle = true;
            try { SharedConfigCheckBox.IsChecked = false; }
            finally { _suppressScopeToggle = false; }
            return;
        }
        SwitchConfigScope(editShared: true);
    }

    private void SharedConfigCheckBox_Unchecked(object sender,
        System.Windows.RoutedEventArgs args)
    {
        if (_suppressScopeToggle) return;
        SwitchConfigScope(editShared: false);
    }

    private void SwitchConfigScope(bool editShared)
    {
        // Needs both copies; in single-config mode there is nothing to switch to.
        if (_userConfig == null || _sharedConfig == null) return;
        // DataGrid uses deferred TwoWay binding — flush any pending cell edit
        // back to _currentCfg before swapping scope, or the grid contents
        // (new rows, edits) are lost in the switch.
        ConditionGrid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Row, true);
        MappingGrid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Row, true);
        IsEditingSharedConfig = editShared;
        // From here on, handlers, lists and OK act on the newly chosen copy. RefreshConfigList
        // selects that copy's first configuration and reloads the details.
        Config = editShared ? _sharedConfig : _userConfig;
        SyncOnOpenCheckBox.IsChecked = Config.SyncOnOpen;
        SyncOnSaveCheckBox.IsChecked = Config.SyncOnSave;
        SuppressPreviewCheckBox.IsChecked = Config.SuppressSyncPreview;
        UpdateConfigScopeStatus();
        RefreshConfigList();
    }

    private void UpdateConfigScopeStatus()
    {
        // Returns early if the scope text element is absent.
        if (ConfigScopeText == null) return;
        // The single-config constructor passes empty paths, so no scope line shows.
        if (string.IsNullOrWhiteSpace(_userConfigPath) && string.IsNullOrWhiteSpace(_sharedConfigPath))
        {
            ConfigScopeText.Text = "";
            return;
        }
        var scope = IsEditingSharedConfig ? "Shared config" : "User config";
        var path = IsEditingSharedConfig ? _sharedConfigPath : _userConfigPath;
        ConfigScopeText.Text = $"{scope}: {path}";
    }

    private void MarkActiveConfigChanged()
    {
        // Only tracks changes when both scopes exist, and flags whichever scope
        // IsEditingSharedConfig names.
        if (_userConfig == null || _sharedConfig == null) return;
        if (IsEditingSharedConfig)
            SharedConfigChanged = true;
        else
            UserConfigChanged = true;
    }

    /// <summary>
    /// Disables or locks the editing controls once at construction, and renames OK to Close, since
    /// OK only closes in this mode.
    /// </summary>
    private void ApplyReadOnlyMode()
    {
        if (!_isReadOnly) return;

        Title += " (Read-only)";
        OkButton.Content = "Close";

        DataSourcesButton.IsEnabled = false;
        AddConfigButton.IsEnabled = false;
        RemoveConfigButton.IsEnabled = false;
        CopyConfigButton.IsEnabled = false;
        AddConditionButton.IsEnabled = false;
        RemoveConditionButton.IsEnabled = false;
        AddMappingButton.IsEnabled = false;
        RemoveMappingButton.IsEnabled = false;

        SyncOnOpenCheckBox.IsEnabled = false;
        SyncOnSaveCheckBox.IsEnabled = false;
        SuppressPreviewCheckBox.IsEnabled = false;
        ConfigNameBox.IsReadOnly = true;
        PriorityBox.IsReadOnly = true;
        DataSourceCombo.IsEnabled = false;
        TypeCombo.IsEnabled = false;
        ModeCombo.IsEnabled = false;
        InteractiveSettingsButton.IsEnabled = false;
        MapEmptyValuesCheckBox.IsEnabled = false;
        EnabledCheckBox.IsEnabled = false;
        ConfigTitleColorCombo.IsEnabled = false;
        ConditionLogicCombo.IsEnabled = false;
        NoMatchCombo.IsEnabled = false;

        // The grids are set read-only here, and their CellEditEnding handlers also return early.
        ConditionGrid.IsReadOnly = true;
        MappingGrid.IsReadOnly = true;
    }
}
