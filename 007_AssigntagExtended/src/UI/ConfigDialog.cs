/*
 * Edits the extra columns and column labels of each class of one scope, working on a deep copy of
 * the config. Choosing a class in the combo box runs LoadClass, which fills the checked list from
 * the class's table columns and the configured extras. Checking an item updates that class's
 * ExtraColumns. Selecting an item loads its label into the text box, and edits there are stored in
 * DisplayNames. The _loadingClass flag stops these handlers from writing back while the controls
 * are filled from code. A class entry is created only on the first edit, through GetOrAddEntry.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using AssigntagExtended.Config;
using AssigntagExtended.Plant;

namespace AssigntagExtended.UI
{
    /// <summary>
    /// "Assign Tag configuration" dialog (built in code): per class of one scope, the extra
    /// columns the Assign Tag dialog and the tag audit show, and their labels. Edits a copy of the
    /// config; the caller saves <see cref="UpdatedConfig"/> when <see cref="SaveRequested"/>.
    /// </summary>
    internal class ConfigDialog : Form
    {
        private readonly AssignTagClassScope _scope;
        private readonly ComboBox _classBox;
        private readonly CheckedListBox _columnList;
        private readonly TextBox _labelBox;
        /// <summary>
        /// Set while LoadClass or LoadLabel fills controls. OnColumnChecked and StoreLabel return
        /// early while it is true.
        /// </summary>
        private bool _loadingClass;

        public ConfigDialog(ExtendedConfig config, AssignTagClassScope scope)
        {
            _scope = scope;
            // All edits go to this clone, so Cancel leaves the caller's config unchanged.
            UpdatedConfig = Clone(config);

            Text = "Assign Tag configuration - " + PlantClassProvider.DisplayNameForScope(scope);
            Size = new Size(520, 560);
            MinimumSize = new Size(420, 400);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.Sizable;
            ShowInTaskbar = false;

            // Six rows: only row 3, the column list, takes the spare height.
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(10), ColumnCount = 1, RowCount = 6 };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Controls.Add(root);

            root.Controls.Add(new Label { Text = "Class:", AutoSize = true }, 0, 0);
            // Items are ClassItem objects. Name is the key used in the config, and Text is the
            // label shown.
            _classBox = new ComboBox { Name = "ClassBox", Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = nameof(ClassItem.Text) };
            foreach (PlantClassProvider.ClassInfo info in PlantClassProvider.GetClasses(scope))
                _classBox.Items.Add(new ClassItem(info.Name, PlantClassProvider.FormatPropertyLabel(info.Name, info.DisplayName)));
            _classBox.SelectedIndexChanged += (_, _) => LoadClass();
            root.Controls.Add(_classBox, 0, 1);

            root.Controls.Add(new Label { Text = "Extra properties shown in Assign Tag and Tag Audit:", AutoSize = true, Padding = new Padding(0, 8, 0, 0) }, 0, 2);
            _columnList = new CheckedListBox { Name = "ColumnList", Dock = DockStyle.Fill, CheckOnClick = true, IntegralHeight = false };
            // ItemCheck fires before the check state changes, so the handler reads e.NewValue
            // rather than the list's state.
            _columnList.ItemCheck += OnColumnChecked;
            _columnList.SelectedIndexChanged += (_, _) => LoadLabel();
            root.Controls.Add(_columnList, 0, 3);

            var labelRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, AutoSize = true };
            labelRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            labelRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            labelRow.Controls.Add(new Label { Text = "Label:", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, 0, 0);
            _labelBox = new TextBox { Name = "LabelBox", Dock = DockStyle.Fill, Enabled = false };
            // Every keystroke is stored at once. There is no separate apply step.
            _labelBox.TextChanged += (_, _) => StoreLabel();
            labelRow.Controls.Add(_labelBox, 1, 0);
            root.Controls.Add(labelRow, 0, 4);

            var footer = new FlowLayoutPanel { Dock = DockStyle.Right, FlowDirection = FlowDirection.LeftToRight, AutoSize = true, Padding = new Padding(0, 8, 0, 0) };
            var saveBtn = new Button { Name = "SaveButton", Text = "Save", AutoSize = true };
            // Save sets SaveRequested before closing. Cancel only closes, with
            // DialogResult.Cancel.
            saveBtn.Click += (_, _) =>
            {
                SaveRequested = true;
                DialogResult = DialogResult.OK;
                Close();
            };
            var cancelBtn = new Button { Name = "CancelButton", Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
            footer.Controls.Add(saveBtn);
            footer.Controls.Add(cancelBtn);
            root.Controls.Add(footer, 0, 5);
            AcceptButton = saveBtn;
            CancelButton = cancelBtn;

            // Selecting the first class runs LoadClass. With no classes, the list stays empty and
            // the label box disabled.
            if (_classBox.Items.Count > 0) _classBox.SelectedIndex = 0;
        }

        /// <summary>True once the user pressed Save.</summary>
        public bool SaveRequested { get; private set; }

        /// <summary>The edited copy of the config.</summary>
        public ExtendedConfig UpdatedConfig { get; }

        private string? SelectedClass => (_classBox.SelectedItem as ClassItem)?.Name;

        private void LoadClass()
        {
            _loadingClass = true;
            try
            {
                // Clearing the items also clears the selection, so the label box is emptied and
                // disabled until a column is picked.
                _columnList.Items.Clear();
                _labelBox.Text = "";
                _labelBox.Enabled = false;
                string? className = SelectedClass;
                if (className is null) return;

                var found = PlantClassProvider.FindTable(_scope, className);
                // A class without a table lists only its configured columns.
                IReadOnlyList<string> columns = found is null ? Array.Empty<string>() : PlantClassProvider.GetAllColumnNames(found.Value.Table);
                UpdatedConfig.For(_scope).TryGetValue(className, out ClassEntry? entry);
                // Example: with configured [Size, OldCol] and table columns [Size, Spec], the list
                // shows Size (checked), Spec, and OldCol (checked). System-managed table columns
                // are left out, and stay in ExtraColumns only if already configured.
                var selected = new HashSet<string>(entry?.ExtraColumns ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
                // Configured columns the class no longer has stay listed, so they are not dropped unseen.
                foreach (string column in columns.Where(c => !ColumnPolicy.SystemManagedColumns.Contains(c)).Concat(selected.Where(s => !columns.Contains(s, StringComparer.OrdinalIgnoreCase))))
                    _columnList.Items.Add(column, selected.Contains(column));
            }
            finally
            {
                _loadingClass = false;
            }
        }

        private void OnColumnChecked(object? sender, ItemCheckEventArgs e)
        {
            // Changes made while loading, or with no class selected, are ignored.
            if (_loadingClass || SelectedClass is not string className) return;
            string column = (string)_columnList.Items[e.Index];
            ClassEntry entry = GetOrAddEntry(className);
            // Every case variant is removed first, so checking never duplicates a column and
            // unchecking drops it entirely.
            entry.ExtraColumns.RemoveAll(c => string.Equals(c, column, StringComparison.OrdinalIgnoreCase));
            if (e.NewValue == CheckState.Checked) entry.ExtraColumns.Add(column);
        }

        private void LoadLabel()
        {
            string? column = _columnList.SelectedItem as string;
            // Raised so that setting the text below does not run StoreLabel and rewrite the label
            // being loaded.
            _loadingClass = true;
            try
            {
                _labelBox.Enabled = column != null;
                string? label = null;
                if (column != null && SelectedClass is string className &&
                    UpdatedConfig.For(_scope).TryGetValue(className, out ClassEntry? entry))
                    entry.DisplayNames.TryGetValue(column, out label);
                _labelBox.Text = label ?? "";
            }
            finally
            {
                _loadingClass = false;
            }
        }

        /// <summary>
        /// A blank label removes the entry, so the column falls back to its name. Otherwise the
        /// trimmed text is stored.
        /// </summary>
        private void StoreLabel()
        {
            if (_loadingClass || SelectedClass is not string className || _columnList.SelectedItem is not string column) return;
            ClassEntry entry = GetOrAddEntry(className);
            if (string.IsNullOrWhiteSpace(_labelBox.Text)) entry.DisplayNames.Remove(column);
            else entry.DisplayNames[column] = _labelBox.Text.Trim();
        }

        /// <summary>
        /// Returns the class's entry, adding an empty one first if it is missing or null, so the
        /// first edit of a class creates it.
        /// </summary>
        private ClassEntry GetOrAddEntry(string className)
        {
            var map = UpdatedConfig.For(_scope);
            if (!map.TryGetValue(className, out ClassEntry? entry) || entry is null)
                map[className] = entry = new ClassEntry();
            return entry;
        }

        /// <summary>
        /// Lists and label maps are copied, so edits do not reach the source config. Null class
        /// entries are dropped, and the maps keep case-insensitive keys.
        /// </summary>
        private static ExtendedConfig Clone(ExtendedConfig source)
        {
            static Dictionary<string, ClassEntry> CloneMap(Dictionary<string, ClassEntry> map) =>
                map.Where(kv => kv.Value != null).ToDictionary(
                    kv => kv.Key,
                    kv => new ClassEntry
                    {
                        ExtraColumns = kv.Value.ExtraColumns.ToList(),
                        QuickEditColumns = kv.Value.QuickEditColumns.ToList(),
                        DisplayNames = new Dictionary<string, string>(kv.Value.DisplayNames, StringComparer.OrdinalIgnoreCase)
                    },
                    StringComparer.OrdinalIgnoreCase);

            return new ExtendedConfig
            {
                Version = source.Version,
                TakeoverAssignTag = source.TakeoverAssignTag,
                SelectionQuickEditEnabled = source.SelectionQuickEditEnabled,
                PnIdClasses = CloneMap(source.PnIdClasses),
                Plant3DClasses = CloneMap(source.Plant3DClasses),
                HiddenAuditSources = source.HiddenAuditSources.ToList(),
                HiddenAuditClassFilters = source.HiddenAuditClassFilters.ToList()
            };
        }

        /// <summary>
        /// ToString returns Text, so the combo box shows the label even without DisplayMember.
        /// </summary>
        private sealed class ClassItem
        {
            public ClassItem(string name, string text) { Name = name; Text = text; }
            public string Name { get; }
            public string Text { get; }
            public override string ToString() => Text;
        }
    }
}
