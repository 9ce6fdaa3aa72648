/*
 * A WPF window lists the support families returned by SupportLibrary.Read and shows the editable
 * products of the chosen family as string rows in a grid. It previews the selected row and writes
 * edits back through SupportLibrary.Save. Each ProductRow wraps its original SupportProduct, and
 * the dirty state is worked out again by comparing the rows with the current family's catalogue.
 * The loading flag mutes the selection and edit handlers while code fills the combo box or grid.
 * Discard asks the user before a pending edit is lost through reload, install, a family switch or
 * closing.
 */
namespace Plant3DCableBasket.UI;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Plant3DCableBasket.Display;
using Plant3DCableBasket.Supports;

/// Catalogue and dimension editor. Writes support.user.json, never support.json.
internal sealed class SupportLibraryWindow : Window
{
    /// <summary>
    /// Library root folder. Families are shown under its Supports subfolder, and the root itself is
    /// opened through the shell.
    /// </summary>
    private readonly string root;
    private readonly ComboBox families = new() { MinWidth = 300, DisplayMemberPath = "Name", Padding = new Thickness(4) };
    private readonly DataGrid table = new()
    {
        AutoGenerateColumns = false,
        CanUserAddRows = false,
        CanUserDeleteRows = false,
        MinHeight = 170,
    };
    /// <summary>
    /// Grid source, holding only the products that pass Editable. The other products stay out of
    /// the grid and are added back on save.
    /// </summary>
    private readonly ObservableCollection<ProductRow> rows = [];
    private readonly SupportPreview preview = new();
    private readonly TextBlock status = SettingsStyle.Text("", 12);
    private readonly TextBlock folder = SettingsStyle.Text("", 11, SettingsStyle.Muted);
    private readonly Button copyButton;
    private readonly Button saveButton;
    /// <summary>
    /// The family whose rows are shown. It is null when the library has no families.
    /// </summary>
    private SupportLibraryFamily? current;
    /// <summary>
    /// loading is true while code changes the combo box or rows, so the resulting events do not
    /// re-enter SelectFamily or mark edits. dirty caches the last result of UpdateDirtyMark.
    /// </summary>
    private bool loading, dirty;

    internal SupportLibraryWindow(string libraryRoot)
    {
        root = libraryRoot;
        Title = "Support families — sizes and BOM properties";
        Width = 1060;
        Height = 720;
        MinWidth = 850;
        MinHeight = 500;
        // Keep the window on-screen.
        MaxHeight = Math.Max(500, SystemParameters.WorkArea.Height - 40);
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = SettingsStyle.Surface;
        var layout = new DockPanel { Margin = new Thickness(18), Background = SettingsStyle.Surface };
        Content = layout;
        var header = new StackPanel();
        DockPanel.SetDock(header, Dock.Top);
        layout.Children.Add(header);
        header.Children.Add(SettingsStyle.Text("Support families", 22, null, true));
        header.Children.Add(SettingsStyle.Text("Edit dimensions and BOM properties in the same library as CableTray. Changes affect new placements; existing supports keep their saved version.", 12));
        var pick = new WrapPanel { Margin = new Thickness(0, 10, 0, 8) };
        header.Children.Add(pick);
        pick.Children.Add(families);
        pick.Children.Add(SettingsStyle.Button("Install supplied families", Install));
        pick.Children.Add(SettingsStyle.Button("Reload", () =>
        {
            // Passing null to Reload selects the first family again.
            if (Discard())
            {
                dirty = false;
                Reload(null);
            }
        }));
        copyButton = SettingsStyle.Button("Add / copy article", CopyArticle);
        pick.Children.Add(copyButton);
        pick.Children.Add(SettingsStyle.Button("Open library folder", () =>
            Guard(() => Process.Start(new ProcessStartInfo(this.root) { UseShellExecute = true }))));
        header.Children.Add(folder);

        var footer = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        DockPanel.SetDock(footer, Dock.Bottom);
        layout.Children.Add(footer);
        footer.Children.Add(status);
        footer.Children.Add(SettingsStyle.Text("Saves go to support.user.json. Supplier files stay unchanged. Only families with placement models appear in Place Support.", 11, SettingsStyle.Muted));
        var buttons = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        footer.Children.Add(buttons);
        saveButton = SettingsStyle.Button("Save family", Save, true);
        buttons.Children.Add(saveButton);
        buttons.Children.Add(SettingsStyle.Button("Close", Close));

        var content = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        layout.Children.Add(content);
        // The preview is docked before the table is added, so the table, as the last child, fills
        // the remaining space.
        DockPanel.SetDock(preview, Dock.Bottom);
        content.Children.Add(preview);
        content.Children.Add(table);
        table.Columns.Add(Column("Article", "Article", 100));
        table.Columns.Add(Column("Description", "Description", 240));
        table.Columns.Add(Column("Material", "Material", 80));
        table.Columns.Add(Column("Length mm", "Length", 95));
        table.Columns.Add(Column("Width mm", "Width", 90));
        table.Columns.Add(Column("Height mm", "Height", 90));
        // The checkbox pushes its value at once, while the text columns push theirs only when they
        // lose focus.
        table.Columns.Add(new DataGridCheckBoxColumn { Header = "Show in picker", Width = 100,
            Binding = new System.Windows.Data.Binding("Enabled") { Mode = System.Windows.Data.BindingMode.TwoWay,
                UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged } });
        table.ItemsSource = rows;
        table.SelectionChanged += (_, _) => ShowSelected();
        // CellEditEnding fires before the edited value reaches the row, so the dirty check and
        // preview wait on the dispatcher until the commit has run.
        table.CellEditEnding += (_, _) => { if (!loading) Dispatcher.BeginInvoke(new Action(() => { UpdateDirtyMark(); ShowSelected(); })); };
        families.SelectionChanged += (_, _) => SelectFamily();
        Closing += (_, e) => { if (!Discard()) e.Cancel = true; };
        // This runs last because SelectFamily touches the buttons, table and preview, which must
        // exist first.
        Reload();
    }

    private static DataGridTextColumn Column(string name, string property, double width) =>
        new()
        {
            Header = name,
            Width = width,
            Binding = new System.Windows.Data.Binding(property)
            {
                Mode = System.Windows.Data.BindingMode.TwoWay,
                UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.LostFocus,
            },
        };

    private void Commit()
    {
        // The cell is committed before the row, so a value still being typed reaches its
        // ProductRow before a dirty check or save reads it.
        table.CommitEdit(DataGridEditingUnit.Cell, true);
        table.CommitEdit(DataGridEditingUnit.Row, true);
    }

    private bool Discard()
    {
        Commit();
        UpdateDirtyMark();
        // The result is true when there is nothing to lose or the user answers Yes.
        return !dirty || MessageBox.Show(this, "Discard unsaved support family edits?", "Unsaved changes",
            MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
    }

    private void UpdateDirtyMark()
    {
        // The count check catches added copies. For example, 3 editable products with 4 rows
        // counts as dirty even if no field changed.
        dirty = current != null && (rows.Count != current.Catalog.Products.Count(Editable) ||
            rows.Any(r => r.HasEdits));
        Title = "Support families — sizes and BOM properties" + (dirty ? " *" : "");
    }

    private void Reload(string? selected = null)
    {
        Guard(() =>
        {
            var messages = new List<string>();
            // Read problems are collected as messages rather than thrown, and they are shown in
            // the status line below.
            var all = SupportLibrary.Read(root, messages.Add);
            // Under loading, setting ItemsSource and SelectedItem does not trigger a prompting
            // SelectFamily. The explicit call afterwards loads the rows without a prompt.
            loading = true;
            families.ItemsSource = all;
            families.SelectedItem = all.FirstOrDefault(f => f.Folder == selected) ?? all.FirstOrDefault();
            loading = false;
            SelectFamily(false);
            // The status shows, in order of priority: read messages, the hint for an uninstalled
            // supplied library, the empty-library hint, then the editing guidance.
            status.Text = messages.Count > 0
                ? string.Join("\n", messages)
                : current?.Revision == "embedded"
                    ? "Supplied models are available read-only. Click Install supplied families to manage them here."
                    : current == null
                        ? "No installed support families. Install supplied families or add a family folder containing support.json."
                        : "Edit dimensions carefully. Suspended bars require a 40 × 20 mm section; mounting plate dimensions remain in the family file.";
        });
    }

    private void SelectFamily(bool prompt = true)
    {
        if (loading) return;
        if (prompt && !Discard())
        {
            // When the user keeps the edits, the previous family is selected again under loading,
            // so the restore does not prompt a second time.
            loading = true; families.SelectedItem = current; loading = false; return;
        }
        current = families.SelectedItem as SupportLibraryFamily;
        loading = true;
        rows.Clear();
        if (current != null) foreach (var product in current.Catalog.Products.Where(Editable)) rows.Add(new ProductRow(product));
        loading = false;
        dirty = false;
        UpdateDirtyMark();
        // An "embedded" family is read-only: the grid is locked and copy and save are disabled.
        table.IsReadOnly = current == null || current.Revision == "embedded";
        copyButton.IsEnabled = saveButton.IsEnabled = current != null && current.Revision != "embedded";
        folder.Text = current == null ? Path.Combine(root, "Supports")
            : current.Revision == "embedded" ? "Supplied library — install to " + Path.Combine(root, "Supports")
            : SupportLibrary.FamilyFolder(root, current.Folder);
        // Selecting the first row raises SelectionChanged, which draws its preview. With no rows
        // the preview is cleared.
        if (rows.Count > 0) table.SelectedIndex = 0; else preview.Show(null);
    }

    private void Save()
    {
        Guard(() =>
        {
            Commit();
            if (current == null) throw new InvalidDataException("Choose a support family.");
            // Grid rows come first and non-editable products follow, so the saved catalogue keeps
            // every product but changes their order.
            var editable = rows.Select(r => r.Product());
            var others = current.Catalog.Products.Where(p => !Editable(p));
            var path = SupportLibrary.Save(root, current, editable.Concat(others).ToArray());
            // The folder is captured before Reload replaces current, so the same family is
            // selected again.
            var selected = current.Folder;
            dirty = false;
            Reload(selected);
            // Reload replaces the save summary; restore the useful confirmation.
            status.Text = path;
        });
    }

    /// <summary>
    /// ProductRow reads the Length, Width and Height keys directly, so only products that have all
    /// three appear in the grid.
    /// </summary>
    private static bool Editable(SupportProduct product) =>
        product.ModelKind is
        "ArmEnvelope" or "SuspendedBar" &&
        new[] { "Length", "Width", "Height" }.All(product.DimensionsMm.ContainsKey);

    private void CopyArticle()
    {
        Guard(() =>
        {
            Commit();
            if (current?.Revision == "embedded" || table.SelectedItem is not ProductRow row)
                throw new InvalidDataException("Install a family and select an article to copy.");
            var source = row.Product();
            var article = source.ArticleNumber + "-copy";
            // For source ABC the name tried is ABC-copy, then ABC-copy-2, ABC-copy-3 and so on,
            // until no row uses it.
            for (var i = 2; rows.Any(r => r.Article == article); i++)
                article = source.ArticleNumber + "-copy-" + i;
            // The copy wraps the source as its original. Its changed article makes HasEdits true,
            // so Product() builds a new product and clears the EAN.
            var copy = new ProductRow(source) { Article = article, Description = source.Description + " (copy)" };
            rows.Add(copy);
            dirty = true;
            table.SelectedItem = copy;
            table.ScrollIntoView(copy);
            UpdateDirtyMark();
            status.Text = "Copied article. Enter its item number and dimensions, then save. The original EAN is cleared when the item number changes.";
        });
    }

    private void ShowSelected()
    {
        Guard(() =>
        {
            preview.Show(null);
            if (table.SelectedItem is not ProductRow row) { preview.Show(null); return; }
            var product = row.Product();
            // A product with placement disabled shows an empty preview. SuspendedBar is measured
            // from the top of the structural member, and other kinds from the model origin.
            preview.Show(product.PlacementEnabled
                ? new SupportPlacement(product, new TrayDisplayVector(0, 0, 0),
                    new TrayDisplayVector(1, 0, 0), new TrayDisplayVector(0, 0, 1),
                    product.ModelKind == "SuspendedBar" ? SupportDatum.TopOfStructuralMember : SupportDatum.ModelOrigin,
                    0, 1000, 1000)
                : null);
        });
    }

    private void Guard(Action action)
    {
        // Only the listed exception types are caught. Resetting loading keeps a failure during
        // population from leaving the handlers muted.
        try { action(); }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException or ArgumentException or System.ComponentModel.Win32Exception)
        { loading = false; status.Text = ex.Message; }
    }

    private void Install()
    {
        // After the supplied families are installed, a full reload selects the first family.
        Guard(() => { if (!Discard()) return; SupportLibrary.InstallBuiltIns(root); dirty = false; Reload(); });
    }

    /// <summary>
    /// Fields are kept as strings so that any text can be typed, and it is parsed only when
    /// Product() runs.
    /// </summary>
    internal sealed class ProductRow
    {
        private readonly SupportProduct original;
        public string Article { get; set; }
        public string Description { get; set; }
        public string Material { get; set; }
        public string Length { get; set; }
        public string Width { get; set; }
        public string Height { get; set; }
        public bool Enabled { get; set; }
        /// <summary>
        /// The comparison uses the same invariant "G" text as the constructor, so retyping 1200 as
        /// 1200.0 counts as an edit.
        /// </summary>
        internal bool HasEdits => Article != original.ArticleNumber ||
            Description != original.Description || Material != original.Material ||
            Length != original.DimensionsMm["Length"].ToString("G", CultureInfo.InvariantCulture) ||
            Width != original.DimensionsMm["Width"].ToString("G", CultureInfo.InvariantCulture) ||
            Height != original.DimensionsMm["Height"].ToString("G", CultureInfo.InvariantCulture) ||
            Enabled != original.PlacementEnabled;
        internal ProductRow(SupportProduct p)
        {
            original = p; Article = p.ArticleNumber; Description = p.Description; Material = p.Material;
            Length = p.DimensionsMm["Length"].ToString("G", CultureInfo.InvariantCulture);
            Width = p.DimensionsMm["Width"].ToString("G", CultureInfo.InvariantCulture);
            Height = p.DimensionsMm["Height"].ToString("G", CultureInfo.InvariantCulture);
            Enabled = p.PlacementEnabled;
        }
        internal SupportProduct Product()
        {
            // An untouched row returns its original object, so an unedited product is passed to
            // Save unchanged.
            if (!HasEdits) return original;
            // The dimensions are copied into a new dictionary, so the original product's map is
            // not changed.
            var dims = original.DimensionsMm.ToDictionary(p => p.Key, p => p.Value);
            dims["Length"] = SupportInput.Number(Length, "Length", .001, 1_000_000);
            dims["Width"] = SupportInput.Number(Width, "Width", .001, 1_000_000);
            dims["Height"] = SupportInput.Number(Height, "Height", .001, 1_000_000);
            var article = Article.Trim();
            // Id keeps everything up to and including the first colon, so "X:123" with article 456
            // becomes "X:456". With no colon the Id is the article alone. The EAN is kept only
            // while the article is unchanged.
            return (original with
            {
                ArticleNumber = article,
                Id = original.Id[..(original.Id.IndexOf(':') + 1)] + article,
                Description = Description.Trim(),
                Material = Material.Trim(),
                DimensionsMm = dims,
                Ean = article == original.ArticleNumber ? original.Ean : "",
                PlacementEnabled = Enabled,
                DimensionText = $"{dims["Length"]:G} × {dims["Width"]:G} × {dims["Height"]:G} mm",
            }).Snapshot();
        }
    }

    private void ReloadWithPrompt()
    {
        // This is the same discard-then-reload sequence as the Reload button.
        if (Discard()) { dirty = false; Reload(); }
    }

    private void OpenFolder()
    {
        Guard(() => Process.Start(new ProcessStartInfo(root) { UseShellExecute = true }));
    }

    private void TableSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        ShowSelected();
    }

    private void TableCellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
    {
        // The edit is deferred until after the commit, as in the constructor's handler.
        if (!loading) Dispatcher.BeginInvoke(new Action(() => { UpdateDirtyMark(); ShowSelected(); }));
    }

    private void FamilySelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        SelectFamily();
    }

    private void WindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        if (!Discard()) e.Cancel = true;
    }
}
