using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using Plant3DQuickEdit.Config;
using Plant3DQuickEdit.Plant;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core;

namespace Plant3DQuickEdit.UI;

/// <summary>
/// Chooses which properties the Quick Edit palette shows for a class, with
/// their display names and user read-only flags (QEDITPROPS, PPROPCONFIG,
/// the palette's Configure buttons). Works on a copy of the config: the
/// caller takes <see cref="UpdatedConfig"/> after OK and saves it.
/// </summary>
public class PropertySelectionDialog : Form
{
    private const int ColVisible = 0;
    private const int ColName = 1;
    private const int ColDisplayName = 2;
    private const int ColReadOnly = 3;

    private readonly ClassScope _scope;
    private readonly List<PlantObjectData> _objects;
    private readonly string _className;
    private readonly ClassTreeNode _classTree;
    private QuickEditConfig _config;

    internal TreeView treeClasses = null!;
    internal DataGridView gridProperties = null!;
    internal Label lblClass = null!;
    internal Label lblConfigLocation = null!;
    internal Button btnEssential = null!;
    internal Button btnConfigFolder = null!;
    internal Button btnDefaultLocation = null!;
    internal Button btnOk = null!;
    internal Button btnCancel = null!;

    public PropertySelectionDialog(QuickEditConfig config, ClassScope scope, List<PlantObjectData> objects)
    {
        // The dialog edits a deep copy (the JSON form the config is stored in), so Cancel leaves
        // the caller's config untouched.
        _config = Clone(config);
        _scope = scope;
        _objects = objects ?? new List<PlantObjectData>();

        var classes = _objects.Select(o => o.ClassName).Where(n => !string.IsNullOrWhiteSpace(n))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // One class edits that class; a mixed selection edits the nearest common ancestor, as the
        // palette displays it.
        _className = classes.Count == 1 ? classes[0]
            : ClassMembershipResolver.NearestCommonAncestor(classes, scope) ?? "";

        _classTree = PlantClassProvider.BuildTree(scope);

        InitializeComponent();
        PopulateClassTree();
        PopulateGrid();
        UpdateConfigLocationState();
    }

    /// <summary>The edited config; valid after the dialog closed with OK.</summary>
    public QuickEditConfig UpdatedConfig => _config;

    /// <summary>The class whose settings the grid shows.</summary>
    internal string ClassName => _className;

    // ---- Class tree ---------------------------------------------------------

    private void PopulateClassTree()
    {
        // The edited class is checked first, so by default the selection applies to it alone.
        if (!string.IsNullOrWhiteSpace(_className))
            _classTree.RestoreFromNames(new HashSet<string>(new[] { _className }, StringComparer.OrdinalIgnoreCase));

        treeClasses.BeginUpdate();
        treeClasses.Nodes.Clear();
        treeClasses.Nodes.Add(BuildTreeNode(_classTree));
        treeClasses.EndUpdate();
        treeClasses.ExpandAll();
    }

    private static TreeNode BuildTreeNode(ClassTreeNode node)
    {
        var tn = new TreeNode(PlantClassProvider.FormatClassLabel(node.Name, node.DisplayName))
        {
            Tag = node,
            Checked = node.IsChecked == true,
        };
        foreach (var child in node.Children)
            tn.Nodes.Add(BuildTreeNode(child));
        return tn;
    }

    private bool _syncingTree;

    private void treeClasses_AfterCheck(object? sender, TreeViewEventArgs e)
    {
        if (_syncingTree || e.Node?.Tag is not ClassTreeNode node) return;
        // The class tree decides the tri-state logic; the view is then refreshed from it.
        node.IsChecked = e.Node.Checked;
        _syncingTree = true;
        try { SyncTreeChecks(treeClasses.Nodes); }
        finally { _syncingTree = false; }
    }

    private static void SyncTreeChecks(TreeNodeCollection nodes)
    {
        foreach (TreeNode tn in nodes)
        {
            if (tn.Tag is ClassTreeNode node) tn.Checked = node.IsChecked == true;
            SyncTreeChecks(tn.Nodes);
        }
    }

    /// <summary>
    /// The classes the selection is written to: the checked classes of the tree (a fully
    /// checked branch as its top class), and the edited class when it is checked (its own
    /// entry would win over its branch) or none is checked.
    /// </summary>
    internal IReadOnlyList<string> TargetClasses
    {
        get
        {
            // The root only groups the classes (the database or a default label), so the
            // selection is read from its children.
            var names = _classTree.Children.SelectMany(c => c.GetSelectedClassNames())
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if ((names.Count == 0 || _classTree.Find(_className)?.IsChecked == true)
                && !string.IsNullOrWhiteSpace(_className) && !names.Contains(_className, StringComparer.OrdinalIgnoreCase))
                names.Add(_className);
            return names;
        }
    }

    // ---- Property grid ------------------------------------------------------

    /// <summary>
    /// Property names offered: the class's user-facing columns in schema order, then any other
    /// property the selected objects carry; system-managed columns are never offered.
    /// </summary>
    private List<string> AvailableProperties()
    {
        var names = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void Add(string name)
        {
            if (string.IsNullOrWhiteSpace(name) || ColumnPolicy.SystemManagedColumns.Contains(name)) return;
            if (seen.Add(name)) names.Add(name);
        }
        foreach (var name in PlantClassProvider.GetUserFacingColumns(_scope, _className)) Add(name);
        foreach (var name in _objects.SelectMany(o => o.AllPropertyNames())) Add(name);
        return names;
    }

    internal void PopulateGrid()
    {
        var chain = string.IsNullOrWhiteSpace(_className)
            ? new List<string>()
            : ClassMembershipResolver.GetChain(_className, _scope);
        var resolved = _config.Resolve(chain, _scope);
        var palette = _config.ResolvePalette(chain, _scope);
        var shown = palette.Groups.SelectMany(g => g.Properties)
            .GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        lblClass.Text = string.IsNullOrWhiteSpace(_className)
            ? "No class selected"
            : "Properties of " + _className + (_scope == ClassScope.PnID ? " (P&ID)" : " (3D Piping)");

        gridProperties.Rows.Clear();
        foreach (var name in AvailableProperties())
        {
            shown.TryGetValue(name, out var paletteProp);
            string displayName = !string.IsNullOrWhiteSpace(paletteProp?.DisplayName)
                ? paletteProp!.DisplayName!
                : resolved.DisplayNames.TryGetValue(name, out var dn) ? dn : "";
            bool readOnly = (paletteProp?.ReadOnly ?? false) || resolved.ReadOnly.Contains(name);
            gridProperties.Rows.Add(paletteProp != null, name, displayName, readOnly);
        }
    }

    private void btnEssential_Click(object? sender, EventArgs e)
    {
        // The preset is written for the edited class and then shown, so the user can adjust it
        // before pressing OK.
        if (string.IsNullOrWhiteSpace(_className)) return;
        if (!_config.ApplyEssentialPresetForClass(_scope, _className, AvailableProperties()))
        {
            MessageBox.Show(this, "None of the essential properties exist on " + _className + ".",
                "Quick Edit", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        PopulateGrid();
    }

    // ---- Config location ----------------------------------------------------

    private void btnConfigFolder_Click(object? sender, EventArgs e)
    {
        using var dlg = new FolderBrowserDialog { Description = "Folder for the shared Quick Edit configuration" };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            ConfigStore.SetCustomConfigRoot(AcadApp.Application.DocumentManager.MdiActiveDocument, dlg.SelectedPath);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Quick Edit", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        UpdateConfigLocationState();
    }

    private void btnDefaultLocation_Click(object? sender, EventArgs e)
    {
        ConfigStore.ClearCustomConfigPath(AcadApp.Application.DocumentManager.MdiActiveDocument);
        UpdateConfigLocationState();
    }

    private void UpdateConfigLocationState()
    {
        var doc = AcadApp.Application.DocumentManager.MdiActiveDocument;
        bool readOnly = ConfigStore.IsConfigReadOnly(doc);
        lblConfigLocation.Text = readOnly
            ? "The configuration file is read-only: changes cannot be saved."
            : "Shared configuration: " + ConfigStore.GetSharedConfigPath(doc);
        btnOk.Enabled = !readOnly;
    }

    // ---- OK -------------------------------------------------------------------

    private void btnOk_Click(object? sender, EventArgs e)
    {
        ApplySelection();
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// Writes the grid into the config of every target class: one "general" group holding every
    /// offered property (explicit visibility, so the choice wins over a base class), and the flat
    /// Visible, ReadOnly and DisplayNames lists kept to match it.
    /// </summary>
    internal void ApplySelection()
    {
        gridProperties.EndEdit();
        var rows = gridProperties.Rows.Cast<DataGridViewRow>()
            .Where(r => !r.IsNewRow)
            .Select(r => (
                Visible: r.Cells[ColVisible].Value is true,
                Name: Convert.ToString(r.Cells[ColName].Value) ?? "",
                DisplayName: (Convert.ToString(r.Cells[ColDisplayName].Value) ?? "").Trim(),
                ReadOnly: r.Cells[ColReadOnly].Value is true))
            .Where(r => r.Name.Length > 0)
            .ToList();

        foreach (var className in TargetClasses)
        {
            var cls = _config.For(_scope).GetOrAdd(className);
            var group = new PaletteGroup { Id = "general", Title = "General", Order = 0 };
            int order = 0;
            foreach (var row in rows)
            {
                group.Properties.Add(new PaletteProperty
                {
                    Name = row.Name,
                    Visible = row.Visible,
                    VisibilityOverride = row.Visible,
                    DisplayName = row.DisplayName.Length > 0 ? row.DisplayName : null,
                    Order = order++,
                    ReadOnly = row.ReadOnly,
                });
            }
            cls.Groups.Clear();
            cls.Groups.Add(group);
            cls.Tabs = null;
            cls.Visible.Clear();
            cls.Visible.AddRange(rows.Where(r => r.Visible).Select(r => r.Name));
            cls.ReadOnly.Clear();
            cls.ReadOnly.AddRange(rows.Where(r => r.ReadOnly).Select(r => r.Name));
            cls.DisplayNames.Clear();
            foreach (var row in rows.Where(r => r.DisplayName.Length > 0))
                cls.DisplayNames[row.Name] = row.DisplayName;
            cls.QuickEditColumns.RemoveAll(name => !cls.Visible.Contains(name, StringComparer.OrdinalIgnoreCase));
            // Stamped as current so the palette's seeding does not replace the user's choice.
            cls.NativeDefaultsVersion = QuickEditConfig.CurrentNativeDefaultsVersion;
        }
        _config.Version = QuickEditConfig.CurrentVersion;
    }

    private static QuickEditConfig Clone(QuickEditConfig config)
        => JsonSerializer.Deserialize<QuickEditConfig>(JsonSerializer.Serialize(config ?? new QuickEditConfig()))
           ?? new QuickEditConfig();

    // ---- Layout -----------------------------------------------------------------

    private void InitializeComponent()
    {
        Text = "Quick Edit - Property Selection";
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        ShowInTaskbar = false;
        ClientSize = new Size(720, 480);
        Font = new Font("Segoe UI", 9f);

        lblClass = new Label { Dock = DockStyle.Top, Height = 24, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(6, 0, 0, 0) };

        treeClasses = new TreeView { Dock = DockStyle.Left, Width = 220, CheckBoxes = true, HideSelection = false };
        treeClasses.AfterCheck += treeClasses_AfterCheck;

        gridProperties = new DataGridView
        {
            Dock = DockStyle.Fill,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            RowHeadersVisible = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
        };
        gridProperties.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "Show", FillWeight = 15 });
        gridProperties.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Property", ReadOnly = true, FillWeight = 40 });
        gridProperties.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Display name", FillWeight = 40 });
        gridProperties.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "Read-only", FillWeight = 20 });

        lblConfigLocation = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
        btnEssential = new Button { Text = "Essential", Width = 80 };
        btnEssential.Click += btnEssential_Click;
        btnConfigFolder = new Button { Text = "Config folder...", Width = 110 };
        btnConfigFolder.Click += btnConfigFolder_Click;
        btnDefaultLocation = new Button { Text = "Default location", Width = 110 };
        btnDefaultLocation.Click += btnDefaultLocation_Click;
        btnOk = new Button { Text = "OK", Width = 80 };
        btnOk.Click += btnOk_Click;
        btnCancel = new Button { Text = "Cancel", Width = 80, DialogResult = DialogResult.Cancel };

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Right, FlowDirection = FlowDirection.LeftToRight, AutoSize = true, WrapContents = false };
        buttons.Controls.AddRange(new Control[] { btnEssential, btnConfigFolder, btnDefaultLocation, btnOk, btnCancel });
        var bottom = new Panel { Dock = DockStyle.Bottom, Height = 36, Padding = new Padding(6, 4, 6, 4) };
        bottom.Controls.Add(lblConfigLocation);
        bottom.Controls.Add(buttons);

        Controls.Add(gridProperties);
        Controls.Add(treeClasses);
        Controls.Add(lblClass);
        Controls.Add(bottom);

        AcceptButton = btnOk;
        CancelButton = btnCancel;
    }
}
