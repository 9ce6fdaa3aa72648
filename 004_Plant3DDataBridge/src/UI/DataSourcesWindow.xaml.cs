using System.Data;
using System.Security;
using System.Windows;
using System.Windows.Controls;
using Plant3DDataBridge.Config;
using Plant3DDataBridge.DataAccess;

namespace Plant3DDataBridge.UI;

/// <summary>
/// Adds, edits and previews data sources: those of one list, or those of the user's and the
/// project's shared files (a scope switch picks which list is edited). Edits are made on copies;
/// the caller reads the lists after OK.
/// </summary>
public partial class DataSourcesWindow : Window
{
    private const int PreviewRows = 100;
    private readonly List<DataSourceDef> _originalUser;
    private readonly List<DataSourceDef> _originalShared;
    private readonly bool _hierarchical;
    private readonly string _userPath = "";
    private readonly string _sharedPath = "";
    private List<DataSourceDef> _current;
    private bool _loading;

    public List<DataSourceDef> UserDataSources { get; }
    public List<DataSourceDef> SharedDataSources { get; }
    /// <summary>The edited list of the single-list form.</summary>
    public List<DataSourceDef> DataSources => UserDataSources;
    public bool UserDataSourcesChanged => DataSourceEditing.Differ(_originalUser, UserDataSources);
    /// <summary>
    /// Always false in the single-list form, where the shared list stays empty.
    /// </summary>
    public bool SharedDataSourcesChanged => _hierarchical && DataSourceEditing.Differ(_originalShared, SharedDataSources);

    public DataSourcesWindow(List<DataSourceDef> dataSources)
    {
        // One clone is kept as the baseline for the Changed checks and the other is edited, so the
        // caller's list is never touched.
        _originalUser = dataSources.Select(d => d.Clone()).ToList();
        _originalShared = new List<DataSourceDef>();
        // The edited copy, read by the caller after OK.
        UserDataSources = dataSources.Select(d => d.Clone()).ToList();
        SharedDataSources = new List<DataSourceDef>();
        _current = UserDataSources;
        InitializeComponent();
        Initialize();
    }

    public DataSourcesWindow(BridgeConfig userConfig, BridgeConfig sharedConfig, string userConfigPath, string sharedConfigPath)
    {
        _hierarchical = true;
        _userPath = userConfigPath;
        _sharedPath = sharedConfigPath;
        _originalUser = userConfig.DataSources.Select(d => d.Clone()).ToList();
        _originalShared = sharedConfig.DataSources.Select(d => d.Clone()).ToList();
        UserDataSources = userConfig.DataSources.Select(d => d.Clone()).ToList();
        SharedDataSources = sharedConfig.DataSources.Select(d => d.Clone()).ToList();
        _current = UserDataSources;
        InitializeComponent();
        Initialize();
    }

    private void Initialize()
    {
        Plant3DToolkit.UI.WindowPlacementStore.Attach(this, "Plant3DDataBridge.DataSourcesWindow");
        TypeCombo.ItemsSource = Enum.GetValues(typeof(DataSourceType));
        ScopeCombo.ItemsSource = Enum.GetValues(typeof(ClassScope));
        SqlAuthCombo.ItemsSource = Enum.GetValues(typeof(SqlServerAuthenticationMode));
        ODataAuthCombo.ItemsSource = Enum.GetValues(typeof(ODataAuthenticationMode));
        // The user/shared switch exists only in the two-file form.
        ConfigScopePanel.Visibility = _hierarchical ? Visibility.Visible : Visibility.Collapsed;
        RefreshList();
        UpdatePathText();
    }

    private DataSourceDef? Selected => SourceList.SelectedItem as DataSourceDef;

    private void RefreshList(DataSourceDef? select = null)
    {
        // The lists do not raise change notifications, and assigning the same list again does not
        // rebuild the view. Clearing first makes added and removed sources show.
        SourceList.ItemsSource = null;
        SourceList.ItemsSource = _current;
        SourceList.DisplayMemberPath = nameof(DataSourceDef.Name);
        if (select != null) SourceList.SelectedItem = select;
        else if (_current.Count > 0) SourceList.SelectedIndex = 0;
        LoadSelected();
    }

    private void UpdatePathText()
    {
        // The single-list form has no file path to show.
        PathText.Text = !_hierarchical ? "" : SharedScopeRadio.IsChecked == true ? "Shared: " + _sharedPath : "User: " + _userPath;
    }

    private void Scope_Checked(object sender, RoutedEventArgs e)
    {
        // Checked can fire while InitializeComponent is still building the window, before
        // SourceList is assigned.
        if (SourceList == null) return;
        // Edits are written into the list being left before _current points at the other one.
        StoreSelected();
        _current = SharedScopeRadio.IsChecked == true ? SharedDataSources : UserDataSources;
        UpdatePathText();
        RefreshList();
    }

    private void SourceList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Set while LoadSelected fills the editor, so a change raised meanwhile does not write
        // half-loaded fields back.
        if (_loading) return;
        // RemovedItems holds the source the editor was showing. Edits are stored there before the
        // newly selected source overwrites the controls.
        foreach (var removed in e.RemovedItems.OfType<DataSourceDef>()) Store(removed);
        LoadSelected();
    }

    private void LoadSelected()
    {
        _loading = true;
        try
        {
            var ds = Selected;
            EditorPanel.IsEnabled = ds != null;
            if (ds == null) return;
            NameBox.Text = ds.Name;
            TypeCombo.SelectedItem = ds.DataSourceType;
            ConnectionBox.Text = ds.ConnectionString;
            TableBox.Text = ds.TableOrView;
            SheetBox.Text = ds.SheetName;
            HeaderRowBox.Text = ds.HeaderRowNumber.ToString(System.Globalization.CultureInfo.InvariantCulture);
            ScopeCombo.SelectedItem = ds.Scope;
            // ParseClasses reads this ", " list back in Store.
            ClassesBox.Text = string.Join(", ", ds.SelectedClasses);
            AreaClassBox.Text = ds.AreaClassName;
            SqlAuthCombo.SelectedItem = ds.SqlAuthentication;
            EntitySetBox.Text = ds.EntitySet;
            SelectBox.Text = ds.ODataSelect;
            FilterBox.Text = ds.ODataFilter;
            PageSizeBox.Text = ds.ODataPageSize.ToString(System.Globalization.CultureInfo.InvariantCulture);
            CacheAgeBox.Text = ds.ODataCacheMaxAgeMinutes.ToString(System.Globalization.CultureInfo.InvariantCulture);
            ODataAuthCombo.SelectedItem = ds.ODataAuthentication.Mode;
            TenantBox.Text = ds.ODataAuthentication.TenantId;
            ClientBox.Text = ds.ODataAuthentication.ClientId;
            PreviewGrid.ItemsSource = null;
            StatusText.Text = "";
        }
        finally { _loading = false; }
    }

    private void StoreSelected()
    {
        if (Selected != null) Store(Selected);
    }

    private void Store(DataSourceDef ds)
    {
        ds.Name = NameBox.Text.Trim();
        // A combo with no selection leaves the stored value unchanged.
        if (TypeCombo.SelectedItem is DataSourceType type) ds.DataSourceType = type;
        ds.ConnectionString = ConnectionBox.Text.Trim();
        ds.TableOrView = TableBox.Text.Trim();
        ds.SheetName = SheetBox.Text.Trim();
        // Only a positive whole number is taken; other text keeps the previous header row.
        if (int.TryParse(HeaderRowBox.Text, out var header) && header > 0) ds.HeaderRowNumber = header;
        if (ScopeCombo.SelectedItem is ClassScope scope) ds.Scope = scope;
        ds.SelectedClasses = DataSourceEditing.ParseClasses(ClassesBox.Text);
        ds.AreaClassName = AreaClassBox.Text.Trim();
        if (SqlAuthCombo.SelectedItem is SqlServerAuthenticationMode sql) ds.SqlAuthentication = sql;
        ds.EntitySet = EntitySetBox.Text.Trim();
        ds.ODataSelect = SelectBox.Text.Trim();
        ds.ODataFilter = FilterBox.Text.Trim();
        // Text that is not a whole number keeps the previous value. Zero and negatives are taken
        // as typed.
        if (int.TryParse(PageSizeBox.Text, out var pageSize)) ds.ODataPageSize = pageSize;
        if (int.TryParse(CacheAgeBox.Text, out var age)) ds.ODataCacheMaxAgeMinutes = age;
        if (ODataAuthCombo.SelectedItem is ODataAuthenticationMode mode) ds.ODataAuthentication.Mode = mode;
        ds.ODataAuthentication.TenantId = TenantBox.Text.Trim();
        ds.ODataAuthentication.ClientId = ClientBox.Text.Trim();
    }

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        // Stored first so pending edits to the shown source are not lost when the list is rebuilt.
        StoreSelected();
        // UniqueName keeps the new name apart from those already in the current list.
        var ds = new DataSourceDef { Name = DataSourceEditing.UniqueName(_current, "New source") };
        _current.Add(ds);
        RefreshList(ds);
    }

    private void Duplicate_Click(object sender, RoutedEventArgs e)
    {
        if (Selected == null) return;
        // Stored before cloning so the copy carries edits not yet written back.
        StoreSelected();
        var copy = Selected.Clone();
        copy.Name = DataSourceEditing.UniqueName(_current, Selected.Name + " (copy)");
        _current.Add(copy);
        RefreshList(copy);
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (Selected == null) return;
        // Edits to the removed source are dropped with it.
        _current.Remove(Selected);
        RefreshList();
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Excel workbooks (*.xlsx;*.xls)|*.xlsx;*.xls|SQLite databases (*.sqlite;*.db;*.dcf)|*.sqlite;*.db;*.dcf|All files (*.*)|*.*",
        };
        if (dialog.ShowDialog(this) != true) return;
        // The current combo selection decides the form. SQLite gets a read-only connection string;
        // other types take the bare path.
        ConnectionBox.Text = TypeCombo.SelectedItem is DataSourceType.Sqlite
            ? "Data Source=" + dialog.FileName + ";Mode=ReadOnly"
            : dialog.FileName;
    }

    private void Preview_Click(object sender, RoutedEventArgs e)
    {
        if (Selected == null) return;
        // The preview uses what the editor shows, including text not yet stored.
        StoreSelected();
        // Any failure except running out of memory becomes status text instead of leaving the
        // dialog.
        try
        {
            var table = DataSourceEditing.LoadPreview(Selected, PreviewRows);
            PreviewGrid.ItemsSource = table.DefaultView;
            StatusText.Text = $"{table.Rows.Count} row(s), {table.Columns.Count} column(s).";
        }
        catch (Exception ex) when (!(ex is OutOfMemoryException))
        {
            PreviewGrid.ItemsSource = null;
            StatusText.Text = ex.Message;
        }
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        if (Selected == null) return;
        StoreSelected();
        // Only OData sources have local data to refresh.
        if (Selected.DataSourceType != DataSourceType.OData)
        {
            StatusText.Text = "Only OData sources keep local data.";
            return;
        }
        // Disabled until the refresh ends, in the finally, so a second click cannot start another
        // while one runs.
        RefreshButton.IsEnabled = false;
        StatusText.Text = "Refreshing local data...";
        try
        {
            var rows = await DataSourceEditing.RefreshODataAsync(Selected, interactiveSignIn: true);
            StatusText.Text = $"Local data refreshed: {rows} row(s).";
        }
        catch (Exception ex) when (!(ex is OutOfMemoryException))
        {
            StatusText.Text = ex.Message;
        }
        finally { RefreshButton.IsEnabled = true; }
    }

    private void StorePassword_Click(object sender, RoutedEventArgs e)
    {
        if (Selected == null) return;
        StoreSelected();
        // Only these exception types are shown as status; others propagate.
        try
        {
            using var secure = new SecureString();
            foreach (var c in PasswordBox.Password) secure.AppendChar(c);
            secure.MakeReadOnly();
            SqlServerAuthentication.SavePassword(Selected, secure);
            // Cleared only after a successful save, so after a failure the password can be stored
            // again.
            PasswordBox.Clear();
            StatusText.Text = "Password stored for this Windows user.";
        }
        catch (Exception ex) when (ex is InvalidOperationException || ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException)
        {
            StatusText.Text = ex.Message;
        }
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // The last edits are stored first so they are part of the name check.
        StoreSelected();
        // Both lists are checked. In the single-list form the shared list is empty and adds
        // nothing.
        var problems = DataSourceEditing.NameProblems(UserDataSources).Concat(DataSourceEditing.NameProblems(SharedDataSources)).ToList();
        if (problems.Count > 0)
        {
            MessageBox.Show(this, string.Join("\n", problems), "Data Sources", MessageBoxButton.OK, MessageBoxImage.Warning);
            // The window stays open for correction; DialogResult is set only when no problem is
            // found.
            return;
        }
        DialogResult = true;
    }
}
