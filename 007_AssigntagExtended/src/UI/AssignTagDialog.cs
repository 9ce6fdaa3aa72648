using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

using AssigntagExtended.Config;
using AssigntagExtended.Core;
using AssigntagExtended.Plant;
using ValueListResolver = Plant3DQuickEdit.Plant.ValueListResolver;

using AcApp = Autodesk.AutoCAD.ApplicationServices.Application;
using Document = Autodesk.AutoCAD.ApplicationServices.Document;
using ObjectId = Autodesk.AutoCAD.DatabaseServices.ObjectId;
using AcquisitionStatus = Autodesk.ProcessPower.ProjectManager.AcquisitionStatus;
using DlmDataLinksManager = Autodesk.ProcessPower.DataLinks.DataLinksManager;
using PnpDatabase = Autodesk.ProcessPower.DataObjects.PnPDatabase;
using PnpRow = Autodesk.ProcessPower.DataObjects.PnPRow;
using PnpTable = Autodesk.ProcessPower.DataObjects.PnPTable;
using ProjectManagerProject = Autodesk.ProcessPower.ProjectManager.Project;

namespace AssigntagExtended.UI
{
    /// <summary>
    /// "Assign Tag" dialog.  Built programmatically (no .resx).
    ///
    /// The dialog renders one editable input per placeholder in the project's effective
    /// tag format, plus -- when a Plant PID config has been saved -- a second section
    /// with the configured extra properties for the resolved class.  Reading is always
    /// allowed; assigning is disabled when there is no drawing object to write through.
    /// </summary>
    internal class AssignTagDialog : Form
    {
        private const int FieldLabelWidth = 180;
        private const int FieldInputWidth = 280;
        private const int FieldActionWidth = 32;
        private const int FieldRowWidth = 492;

        private readonly Document _doc;
        private readonly ObjectId _objectId;
        private readonly bool _targetIsRowOnly;
        private readonly ExtendedConfig _config;
        private AssignTagClassScope _configScope;
        private readonly bool _selectionQuickEditMode;

        // Resolved (unique) row at open time.
        private ProjectManagerProject _project;
        private DlmDataLinksManager _dlm;
        private PnpTable _table;
        private int _quickEditIndex;
        private int _rowId = -1;
        private string _className = string.Empty;
        private string _displayClassName = string.Empty;
        private string _tagFormatDisplayName = string.Empty;
        private IReadOnlyList<TagFormatReader.Token> _tokens = Array.Empty<TagFormatReader.Token>();
        private readonly Dictionary<string, Control> _columnInputs =
            new Dictionary<string, Control>(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> _quickEditColumns = new List<string>();
        private readonly Dictionary<string, string> _originalValues =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Duplicate-tag warning that appears below the fields in red when the
        /// assembled tag already exists in the project.
        /// </summary>
        private Label _tagPreviewLabel;
        private TextBox _tagPreviewBox;
        private string _myOriginalTag;
        private string _counterColumnName;

        // Candidates handed out by Next that still have to be committed to Plant's
        // autogen counter once the assignment has been verified.
        private readonly Dictionary<string, ProjectAutogenNumberCandidate> _pendingProjectAutogen =
            new Dictionary<string, ProjectAutogenNumberCandidate>(StringComparer.OrdinalIgnoreCase);

        private readonly HashSet<string> _existingTags =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Occurrences per ASSIGNED tag string on other rows.  Lets live
        /// validation tell a second object sharing the dialog object's own original
        /// tag (a duplicate) apart from the dialog object's own assigned tag.</summary>
        private readonly Dictionary<string, int> _existingTagCounts =
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Assigned rows behind each existing tag, so validation can exclude
        /// this dialog's own rows without guessing from the original component fields.</summary>
        private readonly Dictionary<string, List<int>> _existingTagRowIds =
            new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, ColumnPolicy.FieldStatus> _columnStatus =
            new Dictionary<string, ColumnPolicy.FieldStatus>(StringComparer.OrdinalIgnoreCase);

        public IReadOnlyList<string> AppliedColumns { get; private set; } = Array.Empty<string>();
        private bool IsRowOnly => _targetIsRowOnly;
        private bool HasWriteGateway => _objectId != ObjectId.Null;

        /// <summary>Plant class resolved for the selected entity.</summary>
        public bool IsValidPlant3DObject => _table != null && _rowId >= 0;
        public string ClassName => _className;

        /// <summary>The exact tag string Plant 3D stored for this entity, or null if not verified.</summary>
        public string AppliedTag { get; private set; }

        /// <summary>
        /// Set when the dialog itself discovered that its row-direct write gateway
        /// was not acted on, so the command must hand off to Plant's native Assign
        /// Tag dialog.
        /// </summary>
        public bool NativeFallbackRequested { get; private set; }

        public bool HasQuickEditFields => _quickEditColumns.Count > 0;

        #region Constructors
        public AssignTagDialog(ObjectId objectId, ExtendedConfig config, Document doc,
            bool selectionQuickEditMode = false)
        {
            _objectId = objectId;
            _targetIsRowOnly = false;
            _config = config;
            _doc = doc;
            _selectionQuickEditMode = selectionQuickEditMode;

            // Use the project that actually contains this drawing object, and that
            // same project's DataLinksManager.
            var projectPart = AssigntagExtended.Core.PlantProjectPartResolver.ResolveForObject(_objectId);
            // An unresolved project part, or an object without a Plant row, leaves _table null and
            // _rowId at -1. The dialog then builds in its read-only "not a Plant 3D entity" state.
            if (projectPart != null)
            {
                _configScope = AssigntagExtended.Plant.PlantClassProvider.ScopeFromPartKey(
                    projectPart.PartKey);
                try
                {
                    DlmDataLinksManager dlm = projectPart.DataLinksManager;
                    int rowId = dlm.FindAcPpRowId(_objectId);
                    if (rowId >= 0)
                    {
                        string owningClass = dlm.GetObjectClassname(rowId);
                        PnpTable tbl = string.IsNullOrEmpty(owningClass)
                            ? null : dlm.GetPnPDatabase().Tables[owningClass];
                        if (tbl != null)
                            InitFromContext(projectPart.Project, dlm, tbl, rowId, owningClass);
                    }
                }
                catch { }
            }

            BuildUI();
        }

        public AssignTagDialog(int rowId, ProjectManagerProject project, DlmDataLinksManager dlm,
            PnpTable table, string className, ExtendedConfig config, Document doc,
            bool selectionQuickEditMode = false, string partKey = null,
            ObjectId writeGatewayObjectId = default)
        {
            // In row-only mode the gateway may be ObjectId.Null. HasWriteGateway is then false and
            // Assign is disabled.
            _objectId = writeGatewayObjectId;
            _targetIsRowOnly = true;
            _config = config;
            _doc = doc;
            _selectionQuickEditMode = selectionQuickEditMode;
            _configScope = AssigntagExtended.Plant.PlantClassProvider.ScopeFromPartKey(partKey);

            InitFromContext(project, dlm, table, rowId, className);
            BuildUI();
        }

        private void InitFromContext(ProjectManagerProject project, DlmDataLinksManager dlm,
            PnpTable table, int rowId, string className)
        {
            _project = project;
            _dlm = dlm;
            _table = table;
            _rowId = rowId;
            _className = className;
            // Presentation-only label; the canonical owning table is unchanged.
            string formatOwnerName = TagFormatReader.GetFormatOwnerDisplayName(table);
            // The format owner's name is used only for the header text. _className still keys the
            // config, the value lists and the Plant writes.
            _displayClassName = !string.IsNullOrEmpty(formatOwnerName) ? formatOwnerName : className;
            _tagFormatDisplayName = TagFormatReader.GetFormatDisplayName(project, table) ?? string.Empty;
        }
        #endregion

        private void BuildUI()
        {
            Text = "Assign Tag";
            // Start at 620x440; FitDialogToVisibleFields grows the dialog once the
            // body is populated.
            Size = new Size(620, 440);
            MinimumSize = new Size(520, 360);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ShowInTaskbar = false;
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96F, 96F);

            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(12, 14, 12, 10),
                ColumnCount = 1,
                RowCount = 4
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Controls.Add(root);

            // --- header (class label + beta badge + tag-format line) ---------
            var header = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = true,
                AutoSize = true,
                Padding = new Padding(0, 0, 0, 8)
            };
            var headerLabel = new Label
            {
                AutoSize = false,
                Width = 500,
                Height = 22,
                TextAlign = ContentAlignment.MiddleLeft,
                Text = IsValidPlant3DObject
                    ? "Class: " + _displayClassName
                    : "Selected object is not a Plant 3D entity.",
                Font = new Font(Font.FontFamily, 9f, FontStyle.Regular),
                Padding = new Padding(0, 0, 0, 0)
            };
            var headerInner = new TableLayoutPanel
            {
                Width = 500,
                Height = 22,
                ColumnCount = 2,
                RowCount = 1,
                Margin = new Padding(3)
            };
            headerInner.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            headerInner.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 54f));
            headerLabel.Dock = DockStyle.Fill;
            headerLabel.Margin = new Padding(0);
            headerInner.Controls.Add(headerLabel, 0, 0);
            var betaBadge = new Label
            {
                Text = "BETA",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font(Font.FontFamily, 8f, FontStyle.Bold),
                BackColor = Color.FromArgb(255, 224, 178),  // soft amber
                ForeColor = Color.FromArgb(133, 70, 0),     // dark amber text
                Margin = new Padding(4, 0, 0, 0),
                AccessibleName = "Extended Assign Tag beta"
            };
            headerInner.Controls.Add(betaBadge, 1, 0);
            header.Controls.Add(headerInner);
            header.Controls.Add(new Label
            {
                AutoSize = false,
                Width = 500,
                Height = 20,
                TextAlign = ContentAlignment.MiddleLeft,
                Text = string.IsNullOrEmpty(_tagFormatDisplayName)
                    ? "Tag Format:"
                    : "Tag Format: " + _tagFormatDisplayName,
                Font = new Font(Font.FontFamily, 9f, FontStyle.Regular)
            });

            // Related-entity swap buttons. Closing this dialog and opening one for
            // the related entity keeps the engineer in a continuous workflow with no
            // need to dig the other instance out of the model.
            if (IsValidPlant3DObject && _dlm != null && !IsRowOnly)
            {
                foreach (AssigntagExtended.Plant.PlantClassProvider.RelatedEntity rel
                         in AssigntagExtended.Plant.PlantClassProvider
                             .FindRelatedTaggableEntities(_dlm, _objectId))
                {
                    var capturedRel = rel;
                    var swapBtn = new Button
                    {
                        Text = "Edit " + rel.DisplayName + "...",
                        AutoSize = true,
                        Margin = new Padding(0, 2, 6, 2)
                    };
                    swapBtn.UseCompatibleTextRendering = true;
                    var swapTip = new ToolTip { AutoPopDelay = 8000, InitialDelay = 400 };
                    swapTip.SetToolTip(swapBtn,
                        "Close this dialog and re-open Assign Tag on the related " +
                        rel.ClassName + " entity. Useful when the value you want " +
                        "to change is acquired from that parent.");
                    swapBtn.Click += (_, _) => SwitchToRelatedEntity(capturedRel);
                    header.Controls.Add(swapBtn);
                }
            }

            root.Controls.Add(header, 0, 0);

            // --- body: dynamic field rows for tag columns + extras ----------
            // Top-down flow without scrolling; FitDialogToVisibleFields sizes the
            // dialog to the rows instead.
            var body = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = false,
                Padding = new Padding(18, 0, 10, 0)
            };
            root.Controls.Add(body, 0, 1);

            // PopulateBody must run before the duplicate cache, because the cache renders the
            // original tag from the _tokens and _originalValues it fills.
            if (IsValidPlant3DObject)
            {
                PopulateBody(body);
                CacheExistingTagsForDuplicateCheck();
            }

            // --- duplicate warning (always one full row, so a show/hide never
            // triggers a dialog relayout) ------------------------------------
            if (IsValidPlant3DObject && _tokens.Count > 0)
            {
                _tagPreviewLabel = new Label
                {
                    Dock = DockStyle.Fill,
                    AutoSize = true,
                    Margin = new Padding(30, 2, 0, 2),
                    Padding = new Padding(0),
                    Text = string.Empty,
                    Visible = false,
                    Font = new Font(Font.FontFamily, 9f, FontStyle.Italic),
                    ForeColor = Color.DimGray
                };
                root.Controls.Add(_tagPreviewLabel, 0, 2);
            }
            else
            {
                root.Controls.Add(new Panel { Height = 0 }, 0, 2);
            }

            // --- footer buttons ---------------------------------------------
            var footer = new FlowLayoutPanel
            {
                Dock = DockStyle.Right,
                FlowDirection = FlowDirection.LeftToRight,
                AutoSize = true,
                Padding = new Padding(0, 8, 0, 0)
            };

            var cancelBtn = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
            var configBtn = new Button { Text = "Config...", AutoSize = true, Enabled = IsValidPlant3DObject };
            configBtn.Click += OnConfigClicked;
            // DialogResult.None keeps the button from closing the form by itself. Only
            // TryApplyChanges closes it, and only on success or fallback.
            var okBtn = new Button { Text = "Assign", DialogResult = DialogResult.None, AutoSize = true, Enabled = IsValidPlant3DObject && HasWriteGateway };
            if (!HasWriteGateway)
            {
                footer.Controls.Add(new Label
                {
                    Text = "Read-only: no drawing object",
                    AutoSize = true,
                    Padding = new Padding(0, 6, 8, 0),
                    ForeColor = Color.DimGray
                });
            }
            okBtn.Click += OnOkClicked;

            footer.Controls.Add(okBtn);
            footer.Controls.Add(cancelBtn);
            footer.Controls.Add(configBtn);
            root.Controls.Add(footer, 0, 3);

            AcceptButton = okBtn;
            CancelButton = cancelBtn;

            // This runs after the body and the labels exist, so the first preview shows the
            // duplicate state of the tag as opened.
            UpdateTagPreview();
            FitDialogToVisibleFields(root, body);

            if (_selectionQuickEditMode)
            {
                Text = "Assign Tag - Quick Edit";
                ConfigureQuickEditInputs(_columnInputs.Keys.ToList());
                // Focus is deferred to Shown because a control cannot take focus before the form
                // is visible. ConfigureQuickEditInputs must have run by then, or the list is empty
                // and nothing is focused.
                Shown += (_, _) => FocusQuickEditField(0);
            }
        }

        private void FitDialogToVisibleFields(TableLayoutPanel outer, FlowLayoutPanel body)
        {
            if (!IsValidPlant3DObject)
                return;

            // Let the parent layout expand before measuring it. Both passes are
            // deterministic WinForms measurements; neither opens, saves, or edits
            // the drawing.
            outer.PerformLayout();
            body.PerformLayout();

            int visibleBodyWidth = body.Controls.Cast<Control>()
                .Where(control => control.Visible)
                .Select(control => control.Width + control.Margin.Horizontal)
                .DefaultIfEmpty(0)
                .Max();

            int contentWidth = body.Padding.Horizontal + visibleBodyWidth;
            int horizontalChrome =
                outer.Padding.Horizontal + body.Margin.Horizontal + contentWidth + 8;

            // The frame width is the outer size minus the client size, so the required width
            // covers the borders as well as the content.
            int frameWidth = Width - ClientSize.Width;
            int requiredWidth = horizontalChrome + frameWidth;
            if (requiredWidth > MinimumSize.Width)
                MinimumSize = new Size(requiredWidth, MinimumSize.Height);
            if (requiredWidth > Width)
                Width = requiredWidth;

            // Fit height too, but never beyond the screen's working area, so the
            // title bar and the close button stay reachable.
            int requiredBodyHeight = body.PreferredSize.Height + body.Margin.Vertical + 8;
            int headerRowsHeight = outer.Padding.Vertical;
            foreach (Control control in outer.Controls)
            {
                // Row 1 is the body. It is excluded here and measured by its preferred height,
                // because its Dock fill height reflects the current form size rather than its
                // content.
                if (outer.GetPositionFromControl(control).Row == 1)
                    continue;
                if (control.Visible)
                    headerRowsHeight += control.PreferredSize.Height + control.Margin.Vertical;
            }
            int requiredClient = headerRowsHeight + requiredBodyHeight;
            int frameHeight = Height - ClientSize.Height;
            int maximumUsefulHeight =
                Screen.FromControl(this).WorkingArea.Height - 80;
            // The working-area cap wins over MinimumSize.Height. On a small screen the result can
            // be below the minimum, and then Height is not changed.
            int requiredHeight = Math.Min(maximumUsefulHeight,
                Math.Max(MinimumSize.Height, requiredClient + frameHeight));
            if (requiredHeight > Height)
                Height = requiredHeight;
        }

        #region Body population
        private void PopulateBody(FlowLayoutPanel body)
        {
            _tokens = TagFormatReader.GetFormatTokens(_project, _table);
            IReadOnlyList<string> placeholderColumns = TagFormatReader.GetPlaceholderColumns(_tokens);
            if (placeholderColumns.Count > 0)
            {
                // The last placeholder is the counter segment.
                _counterColumnName = placeholderColumns[placeholderColumns.Count - 1];
                var rowValues = ReadRowValues(placeholderColumns);
                AddTagPreviewRow(body, TagFormatReader.Render(_tokens, rowValues));

                for (int i = 0; i < placeholderColumns.Count; i++)
                {
                    string columnName = placeholderColumns[i];
                    // Only the counter field gets the Next button.
                    bool isTagColumn = i == placeholderColumns.Count - 1;
                    rowValues.TryGetValue(columnName, out string currentValue);
                    // The originals are recorded as read, so null stands for an empty or missing
                    // value. Change detection later treats null and empty as equal.
                    _originalValues[columnName] = currentValue;

                    ColumnPolicy.FieldStatus status = ColumnPolicy.GetFieldStatus(
                        _project, _rowId, columnName, _table);
                    _columnStatus[columnName] = status;

                    string capturedName = columnName;
                    Control tagValueInput = AddTagFieldRow(body, columnName, currentValue, status,
                        GetEditableValueList(columnName, status),
                        isTagColumn ? () => OnNextCandidateClicked(capturedName) : null);

                    _columnInputs[columnName] = tagValueInput;
                    tagValueInput.TextChanged += (_, _) => UpdateTagPreview();
                }
            }

            // -------- Class-level custom extras (from the saved config) ---
            var scopedChain = PlantClassProvider.GetClassChain(_configScope, _className);
            // Always include the selected owner itself.
            if (scopedChain.Count == 0)
                scopedChain = new[] { _className };
            IReadOnlyList<ResolvedExtra> extras = _config.ResolveExtras(_configScope, scopedChain);

            // Skip extras that are also tag-format columns: they're already
            // rendered above with their proper format-derived label, so
            // re-rendering them here just duplicates the row.
            var tagSet = new HashSet<string>(placeholderColumns,
                                             StringComparer.OrdinalIgnoreCase);
            List<ResolvedExtra> filteredExtras = extras.Where(r => !tagSet.Contains(r.ColumnName)).ToList();

            if (filteredExtras.Count > 0)
            {
                body.Controls.Add(BuildSectionHeader("Additional properties"));
                List<string> extraColumns = filteredExtras.Select(r => r.ColumnName).ToList();
                Dictionary<string, string> extraValues = ReadRowValues(extraColumns);
                foreach (ResolvedExtra rule in filteredExtras)
                {
                    extraValues.TryGetValue(rule.ColumnName, out string currentValue);
                    _originalValues[rule.ColumnName] = currentValue;
                    string displayName = _config.ResolveDisplayName(_configScope, rule.ColumnName, scopedChain);
                    // Mention the owning class on the label so the engineer can see
                    // where an extra came from once it crosses the parent->child
                    // chain. Same-class extras stay unsuffixed - that's the common
                    // case and shouldn't get cluttered.
                    if (!string.Equals(rule.OwnerClass, _className, StringComparison.OrdinalIgnoreCase))
                        displayName = displayName + "  (from " + rule.OwnerClass + ")";

                    ColumnPolicy.FieldStatus status = ColumnPolicy.GetFieldStatus(
                        _project, _rowId, rule.ColumnName, _table);

                    _columnStatus[rule.ColumnName] = status;
                    var extraInput = AddLabeledTextBox(body, rule.ColumnName, displayName,
                                                       currentValue, status,
                                                       GetEditableValueList(rule.ColumnName, status));
                    _columnInputs[rule.ColumnName] = extraInput;
                }
            }
        }

        /// <summary>
        /// In quick-edit mode, attach an Enter handler to each editable input.
        /// </summary>
        private void ConfigureQuickEditInputs(IEnumerable<string> quickEditOrder)
        {
            _quickEditColumns.Clear();

            foreach (string columnName in quickEditOrder)
            {
                if (!_columnInputs.TryGetValue(columnName, out Control input))
                    continue;

                _columnStatus.TryGetValue(columnName, out ColumnPolicy.FieldStatus status);
                // The status defaults to Editable when none was recorded. The input's own Enabled
                // or ReadOnly state still excludes disabled fields.
                if (!IsEditableInput(input, status))
                    continue;

                _quickEditColumns.Add(columnName);
                // Removing the handler before adding it keeps it registered once, even if the
                // column is configured again.
                input.KeyDown -= QuickEditInput_KeyDown;
                input.KeyDown += QuickEditInput_KeyDown;
            }
        }

        public void FocusFirstQuickEditField() => FocusQuickEditField(0);

        /// <summary>
        /// Apply still-valid fields after a property selection without closing the
        /// user's modal tool. Returns true only when Plant verified the change.
        /// </summary>
        public bool TryApplyQuickEditChanges()
        {
            if (!IsValidPlant3DObject || _dlm == null)
                return false;
            return TryApplyChanges(showOverridePrompt: false, closeOnSuccess: false);
        }

        private void QuickEditInput_KeyDown(object sender, KeyEventArgs e)
        {
            if (!_selectionQuickEditMode || e.KeyCode != Keys.Enter)
                return;

            e.Handled = true;
            e.SuppressKeyPress = true;

            // Enter moves to the next field. On the last field it applies the changes and keeps
            // focus there, so repeated Enter presses re-apply rather than wrap round.
            if (_quickEditIndex < _quickEditColumns.Count - 1)
            {
                FocusQuickEditField(_quickEditIndex + 1);
            }
            else
            {
                // Last field: apply like the Assign button but stay open so the
                // user can continue editing.
                TryApplyQuickEditChanges();
                FocusQuickEditField(_quickEditIndex);
            }
        }

        private void FocusQuickEditField(int index)
        {
            if (_quickEditColumns.Count == 0)
                return;

            // The index is clamped, so an out-of-range request focuses the first or the last field
            // instead of throwing.
            _quickEditIndex = Math.Max(0, Math.Min(index, _quickEditColumns.Count - 1));
            if (!_columnInputs.TryGetValue(_quickEditColumns[_quickEditIndex], out Control input))
                return;

            input.Focus();

            switch (input)
            {
                case TextBox textBox:
                    textBox.SelectAll();
                    break;
                case ComboBox comboBox:
                    comboBox.SelectAll();
                    break;
            }
        }

        private static bool IsEditableInput(Control input, ColumnPolicy.FieldStatus status) =>
            status != ColumnPolicy.FieldStatus.Acquired
            && status != ColumnPolicy.FieldStatus.Locked
            && input.Enabled
            && !(input is TextBox { ReadOnly: true });

        /// <summary>
        /// Returns the project-wide value list for a class table column, or null
        /// for locked fields or when no value list is available.
        /// </summary>
        private IReadOnlyList<string> GetEditableValueList(string columnName, ColumnPolicy.FieldStatus status)
        {
            if (status == ColumnPolicy.FieldStatus.Locked)
                return null;
            if (_dlm == null || _table == null)
                return null;

            try
            {
                PnpDatabase db = _dlm.GetPnPDatabase();
                if (db == null)
                    return null;
                return ValueListResolver.GetValueList(db, _table, columnName);
            }
            catch { return null; }
        }

        /// <summary>
        /// Read all specified columns from the target row.  Tries the indexed
        /// DataLinksManager.GetProperties first, then falls back to PnPTable.Select.
        /// Each column read in the fallback is wrapped in its own try to avoid one
        /// bad column rendering the rest undiscoverable.
        /// </summary>
        private Dictionary<string, string> ReadRowValues(IEnumerable<string> columns)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var colList = columns.ToList();
            if (colList.Count == 0) return result;

            if (_dlm != null)
            {
                try
                {
                    var colFilter = new StringCollection();
                    foreach (string c in colList) colFilter.Add(c);

                    StringCollection values = _dlm.GetProperties(_rowId, colFilter, true);
                    // The indexed read is trusted only when it returns exactly one value per
                    // requested column, because the values are matched to columns by position. Any
                    // other count falls back to the table read.
                    if (values != null && values.Count == colList.Count)
                    {
                        for (int i = 0; i < colList.Count; i++)
                        {
                            string value = values[i];
                            // Empty strings become null, the same as DBNull in the fallback, so
                            // both read paths report a missing value the same way.
                            result[colList[i]] = string.IsNullOrEmpty(value) ? null : value;
                        }
                        return result;
                    }
                }
                catch { /* fall through to table-based read */ }
            }

            // -------- Fallback: PnPTable.Select + PnPRow array index --------
            try
            {
                // The first row matching the PnPID is used. No match returns an empty dictionary
                // and leaves every field blank.
                PnpRow[] found = _table.Select(string.Format("PnPID={0}", _rowId));
                if (found == null || found.Length == 0) return result;
                PnpRow row = found[0];
                foreach (string c in colList)
                {
                    try
                    {
                        object raw = row[c];
                        result[c] = raw == null || raw == DBNull.Value ? null : raw.ToString();
                    }
                    catch
                    {
                        result[c] = null;
                    }
                }
            }
            catch { /* class row no longer available */ }

            return result;
        }
        #endregion

        #region Control builders
        private static Label BuildSectionHeader(string text)
        {
            // Placed in the body rather than the header so it inherits the body's
            // padding and lines up with the field rows.
            return new Label
            {
                Text = text,
                AutoSize = true,
                Font = new Font(SystemFonts.DialogFont, FontStyle.Bold),
                Margin = new Padding(0, 8, 0, 4)
            };
        }

        /// <summary>
        /// Live preview of the tag assembled from the current input values, shown
        /// above the editable fields and updated by Next-driven fills as well as
        /// manual typing.  Read-only so it can never be mistaken for an editable
        /// value.
        /// </summary>
        private void AddTagPreviewRow(FlowLayoutPanel parent, string initialTag)
        {
            var row = new TableLayoutPanel
            {
                ColumnCount = 3,
                RowCount = 1,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowOnly,
                Margin = new Padding(0, 6, 0, 8),
                Width = FieldRowWidth
            };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, FieldLabelWidth));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, FieldInputWidth));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, FieldActionWidth));

            // Read-only + grayer background so the engineer never tries to type
            // into the field; the live tag is the rendered form of the editable
            // segment inputs below it.
            var label = new Label
            {
                Text = "Tag preview:",
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleRight,
                Dock = DockStyle.Fill
            };
            _tagPreviewBox = new TextBox
            {
                Text = initialTag,
                ReadOnly = true,
                TabStop = false,
                Width = FieldInputWidth,
                Anchor = AnchorStyles.Left,
                BackColor = SystemColors.Control,
                ForeColor = SystemColors.ControlText
            };
            row.Controls.Add(label, 0, 0);
            row.Controls.Add(_tagPreviewBox, 1, 0);
            parent.Controls.Add(row);

            // The stored tag is read once, at open, with no expected value. A null result or a "?"
            // in it is shown in red.
            TagAssigner.VerifyStoredTag(_dlm, _rowId, null, out string stored, out string storedMessage);
            parent.Controls.Add(new Label
            {
                Text = stored != null ? "Stored tag at opening: " + stored : storedMessage,
                AutoSize = true,
                MaximumSize = new Size(FieldInputWidth, 0),
                Margin = new Padding(FieldLabelWidth, 0, 0, 8),
                ForeColor = stored == null || stored.Contains("?") ? Color.Firebrick : Color.DimGray
            });
        }

        /// <summary>
        /// Add a labeled tag-segment input.  <paramref name="onNextRequested"/>,
        /// when supplied, renders a "Next" button on the row's third column
        /// that triggers the callback.  Used for the counter segment --
        /// clicking Next switches the input to the next unused counter number.
        /// Non-counter segments don't get the button.
        /// </summary>
        private Control AddTagFieldRow(FlowLayoutPanel parent, string labelText, string initial,
                                          ColumnPolicy.FieldStatus status,
                                          IReadOnlyList<string> valueList,
                                          Action onNextRequested)
        {
            var row = new TableLayoutPanel
            {
                ColumnCount = 3,
                RowCount = 1,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowOnly,
                Margin = new Padding(0, 2, 0, 2),
                Width = FieldRowWidth
            };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, FieldLabelWidth));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, FieldInputWidth));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, FieldActionWidth));

            var label = new Label
            {
                Text = DecorateLabel(labelText, status),
                AutoSize = false,
                Width = 175,
                TextAlign = ContentAlignment.MiddleRight,
                Anchor = AnchorStyles.Left
            };
            Control input = CreateValueInput(initial, status, valueList);

            ApplyStatusStyle(input, status, parent.FindForm());

            row.Controls.Add(label, 0, 0);
            row.Controls.Add(input, 1, 0);
            // Acquired fields on object targets get the override button instead of Next. The Next
            // button is added back if the override succeeds. Row-only targets get neither.
            if (status == ColumnPolicy.FieldStatus.Acquired && !_targetIsRowOnly)
            {
                row.Controls.Add(CreateOverrideButton(labelText, input, label, row, onNextRequested), 2, 0);
            }
            else if (onNextRequested != null && status != ColumnPolicy.FieldStatus.Locked)
            {
                row.Controls.Add(CreateNextNumberButton(input, onNextRequested), 2, 0);
            }
            parent.Controls.Add(row);
            return input;
        }

        private Button CreateOverrideButton(string columnName, Control input, Label label,
                                            TableLayoutPanel row, Action onNextRequested)
        {
            var button = new Button
            {
                Name = "OverridePropertyButton",
                Text = "⚡",
                Width = 28,
                Height = input.Height,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(2, 0, 0, 0),
                FlatStyle = FlatStyle.System,
                UseCompatibleTextRendering = true,
                AccessibleName = "Override " + columnName,
                AccessibleDescription = "Switch " + columnName + " from Acquire mode to Override mode."
            };
            var tip = new ToolTip { AutoPopDelay = 8000, InitialDelay = 400 };
            tip.SetToolTip(button, "Switch this property to Override mode");
            button.Click += (_, _) => OverrideProperty(columnName, input, label, row, onNextRequested);
            return button;
        }

        private static Button CreateNextNumberButton(Control input, Action onNextRequested)
        {
            var button = new Button
            {
                Name = "NextAvailableNumberButton",
                Text = "↻",
                Width = 28,
                Height = input.Height,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(2, 0, 0, 0),
                FlatStyle = FlatStyle.System,
                UseCompatibleTextRendering = false,
                AccessibleName = "Next available number",
                AccessibleDescription = "Fill the Number field with the next available tag number."
            };
            var tip = new ToolTip { AutoPopDelay = 8000, InitialDelay = 400 };
            tip.SetToolTip(button, "Next available number (uses Plant 3D's tag registry)");
            button.Click += (_, _) => onNextRequested();
            return button;
        }

        private void OverrideProperty(string columnName, Control input, Label label,
                                      TableLayoutPanel row, Action onNextRequested)
        {
            // Acquisition status is changed only through a drawing-object target. Row-only dialogs
            // refuse it even when they have a gateway.
            if (_project == null || _rowId < 0 || _targetIsRowOnly)
            {
                MessageBox.Show(this,
                    "This property has no drawing object through which Assign Tag can safely change acquisition mode.",
                    "Override property", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                // SetAcquisitionStatus is a Plant 3D state mutation; run it under the
                // document lock.
                using (_doc.LockDocument())
                {
                    AcquisitionStatus? before = _project.GetAcquisitionStatus(_rowId, columnName);
                    // NotOverridable is refused before any write. A null status (unknown) still
                    // goes on to attempt the switch.
                    if (before == AcquisitionStatus.NotOverridable)
                        throw new InvalidOperationException(
                            "Plant reports '" + columnName + "' as not overridable.");

                    // The set is skipped when the field is already Overridden, but the read-back
                    // below still confirms it.
                    if (before != AcquisitionStatus.Overridden
                        && !_project.SetAcquisitionStatus(
                            _rowId, columnName, AcquisitionStatus.Overridden))
                    {
                        throw new InvalidOperationException(
                            "Plant refused to switch '" + columnName + "' to Override mode.");
                    }

                    // Read back the authoritative status, not the requested enum.
                    AcquisitionStatus? persisted = _project.GetAcquisitionStatus(
                        _rowId, columnName);
                    if (persisted != AcquisitionStatus.Overridden)
                    {
                        throw new InvalidOperationException(
                            "Plant did not persist Override mode for '" + columnName + "'.");
                    }

                    // Remember the mode switch even if the dialog is cancelled in this
                    // session. Plant's acquisition status is a persistent project state,
                    // not a tentative editor state.
                    _columnStatus[columnName] = ColumnPolicy.FieldStatus.Overridden;
                    SetEditable(input);
                    ApplyStatusStyle(input, ColumnPolicy.FieldStatus.Overridden, this);
                    label.Text = DecorateLabel(label.Text, ColumnPolicy.FieldStatus.Overridden);
                    // Column 2 holds the override button. It is removed and disposed so that a
                    // Next button, if any, can take its cell.
                    Control oldButton = row.GetControlFromPosition(2, 0);
                    if (oldButton != null)
                    {
                        row.Controls.Remove(oldButton);
                        oldButton.Dispose();
                    }
                    if (onNextRequested != null)
                        row.Controls.Add(CreateNextNumberButton(input, onNextRequested), 2, 0);

                    if (_selectionQuickEditMode
                        && !_quickEditColumns.Contains(columnName, StringComparer.OrdinalIgnoreCase))
                    {
                        _quickEditColumns.Add(columnName);
                        input.KeyDown -= QuickEditInput_KeyDown;
                        input.KeyDown += QuickEditInput_KeyDown;
                    }

                    input.Focus();
                    switch (input)
                    {
                        case TextBox textBox:
                            textBox.SelectAll();
                            break;
                        case ComboBox comboBox:
                            comboBox.SelectAll();
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this,
                    "Could not override '" + columnName + "':\n\n" + ex.Message,
                    "Override property", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Render the field label as-is. The field's mode is conveyed by the
        /// input's colour and tooltip, which keeps the left column aligned.
        /// </summary>
        private static string DecorateLabel(string baseLabel, ColumnPolicy.FieldStatus status)
        {
            return baseLabel;
        }

        /// <summary>
        /// Apply tone + tooltip so the user can see at a glance which fields the
        /// host application manages and which they own to edit.  Acquired /
        /// Locked fields are read-only, so reflecting "you cannot type here"
        /// inside the input control matches the actual write rules.
        /// </summary>
        private static void ApplyStatusStyle(Control input, ColumnPolicy.FieldStatus status, Form owner)
        {
            switch (status)
            {
                case ColumnPolicy.FieldStatus.Acquired:
                    SetReadOnly(input);
                    input.BackColor = Color.FromArgb(230, 230, 245);    // pale lavender
                    input.ForeColor = Color.FromArgb(100, 100, 130);    // muted text
                    AttachTip(input, owner, "This value is acquired from a parent object. " +
                                            "Use the lightning button to switch it to Override mode.");
                    break;

                case ColumnPolicy.FieldStatus.Overridden:
                    input.BackColor = Color.FromArgb(255, 255, 180);    // pale yellow
                    input.ForeColor = Color.FromArgb(80, 70, 0);        // dark text
                    AttachTip(input, owner,
                        "This value normally comes from a parent object but has been " +
                        "explicitly overridden on this row. Editing it sets a new override.");
                    break;

                case ColumnPolicy.FieldStatus.Locked:
                    SetReadOnly(input);
                    input.BackColor = Color.FromArgb(245, 245, 245);    // light gray
                    input.ForeColor = Color.DimGray;
                    AttachTip(input, owner, "This value can't be overridden — Plant 3D won't accept a write.");
                    break;
                // Editable rows keep their default look.
            }
        }

        private static void SetReadOnly(Control input)
        {
            if (input is TextBox tb) tb.ReadOnly = true;
            else input.Enabled = false;
        }

        private static void SetEditable(Control input)
        {
            input.Enabled = true;
            input.TabStop = true;
            if (input is TextBox tb) tb.ReadOnly = false;
        }

        /// <summary>
        /// Attach a tooltip with a generous auto-pop window so engineers have
        /// time to read the explanation when they hover over a locked field.
        /// The Windows WinForms default (5 s) is too short for a sentence-level
        /// message.  Tooltip is disposed with the parent form so it doesn't
        /// leak when the dialog closes.
        /// </summary>
        private static void AttachTip(Control control, Form owner, string text)
        {
            var tip = new ToolTip { AutoPopDelay = 8000, InitialDelay = 400 };
            tip.SetToolTip(control, text);
            if (owner != null)
                owner.Disposed += (_, _) => tip.Dispose();
        }
        /// <summary>
        /// Next-click handler: ask NextTagCandidateService for a candidate for
        /// <paramref name="columnName"/>, then write it into the counter input.
        /// Does NOT commit to the registry until the dialog applies the tag, so
        /// clicking Next a few times is cheap.
        /// </summary>
        private void OnNextCandidateClicked(string columnName)
        {
            if (_dlm == null || _table == null)
                return;
            // Snapshot the in-progress input values so the resolver sees the
            // format prefix the user is actively typing rather than the stored
            // class values.
            var liveSnapshot = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, Control> kv in _columnInputs)
            {
                // Exclude the counter column from the snapshot -- it's the
                // one whose value we're trying to find, not a constraint.
                liveSnapshot[kv.Key] = string.Equals(kv.Key, columnName, StringComparison.OrdinalIgnoreCase)
                    ? string.Empty
                    : kv.Value.Text;
            }

            // This check comes after the snapshot is built. Without a project, Next does nothing
            // and shows no message.
            if (_project == null)
                return; // RefDes-only: no project row, nothing to query
            NextTagCandidateService.Result resolution = NextTagCandidateService.Resolve(
                _project, _dlm, _table, _className, columnName, _rowId,
                _tokens, liveSnapshot, _originalValues);

            CandidateLookupResult candidate = resolution.Candidate;
            ProjectAutogenNumberCandidate projectCandidate = resolution.ProjectAutogenCandidate;

            if (resolution.StoredTagIsStale)
            {
                // Informational only; the component fields are used for Next.
                try { _doc.Editor.WriteMessage(
                    $"\nATX_ASSIGN: stored Tag '{resolution.StoredTag}' differs from component fields " +
                    $"('{resolution.ComponentTag}'); component fields were used for Next.\n");
                } catch { }
            }

            if (candidate == null)
            {
                // Surface the registry diagnostic so the user can tell
                // whether the counter just isn't enlisted yet vs whether
                // discovery genuinely came up empty.
                MessageBox.Show(this,
                    "Plant 3D returned no candidate value for " + columnName + ".\n\n" +
                    (!string.IsNullOrWhiteSpace(resolution.ErrorMessage)
                        ? resolution.ErrorMessage + "\n\n"
                        : string.Empty) +
                    "This usually means the column isn't a counter in any " +
                    "tag registry for this class (or any of its parent " +
                    "classes), or the other tag fields don't yet form a " +
                    "unique prefix. Fill the other fields first, then retry.",
                    "Next number unavailable",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // A candidate with a blank value leaves the input and any pending autogen entry
            // unchanged.
            if (string.IsNullOrWhiteSpace(candidate.ColumnValue))
            {
                UpdateTagPreview();
                return;
            }

            try { _doc.Editor.WriteMessage(
                $"\nATX_ASSIGN: next-candidate for {columnName} resolved via " +
                $"registry '{candidate.Registry}' (class {candidate.MatchedClass}) " +
                $"-> value '{candidate.ColumnValue}', assembled tag '{candidate.AssembledTag}'.\n");
            } catch { }


            if (_columnInputs.TryGetValue(columnName, out Control input))
            {
                input.Text = candidate.ColumnValue;
                // Each click replaces the pending entry for the column. A result without a project
                // candidate clears it, so only the latest Next value can be committed.
                if (projectCandidate != null)
                    _pendingProjectAutogen[columnName] = projectCandidate;
                else
                    _pendingProjectAutogen.Remove(columnName);
                // The TextChanged hook on the input refreshes the preview, but be
                // explicit so the tag line always reflects the just-filled value.
                UpdateTagPreview();
            }
        }

        /// <summary>True when every character is 0-9 (no letters, spaces, symbols).</summary>
        private static bool IsAllDigits(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            foreach (char ch in text)
                if (!char.IsDigit(ch)) return false;
            return true;
        }

        /// <summary>
        /// Parse a positive decimal counter value.  Counters are unsigned; so
        /// "-1" or "000" are malformed and rejected, while "1", "7", "42" are
        /// accepted.  Does not interpret the value as octal/hex.
        /// </summary>
        private static bool TryParsePositiveInt(string value, out int number)
        {
            number = 0;
            if (string.IsNullOrWhiteSpace(value)) return false;
            string trimmed = value.Trim();
            // The digit check runs before int.Parse, so signs, separators and hex prefixes are
            // refused instead of being parsed.
            if (!IsAllDigits(trimmed)) return false;          // rejects "-1", "0x10",  "5.1"
            // All-digit values too large for int fail here and count as malformed.
            if (!int.TryParse(trimmed, out number)) return false;
            return number > 0;                                 // rejects "0", "000"
        }

        /// <summary>Defensive PnPID read -- handles int, long, and string-coerced values.</summary>
        private static int ReadRowId(PnpRow row)
        {
            try
            {
                object raw = row["PnPID"];
                if (raw == null || raw == DBNull.Value) return -1;
                if (raw is int ri) return ri;
                // Longs outside the int range fall through to string parsing, which also fails, so
                // the method returns -1.
                if (raw is long rl && rl <= int.MaxValue && rl >= int.MinValue) return (int)rl;
                return int.TryParse(raw.ToString(), out int parsed) ? parsed : -1;
            }
            catch { return -1; }
        }
        #endregion

        #region Events
        private void OnConfigClicked(object sender, EventArgs e)
        {
            using (var dlg = new ConfigDialog(_config, _configScope))
            {
                AcApp.ShowModalDialog(dlg);
                if (!dlg.SaveRequested) return;

                // The saved config is not applied to this dialog, which keeps using the _config it
                // was given. The fields change only when Assign Tag is reopened.
                ConfigStore.SaveForDocument(_doc, dlg.UpdatedConfig);
                try { _doc.Editor.WriteMessage("\nATX_CONFIG: configuration saved.\n"); }
                catch { }
                MessageBox.Show(this,
                    "Configuration saved. Re-open Assign Tag to refresh the visible fields.",
                    "Assign Tag configuration", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        private Control AddLabeledTextBox(FlowLayoutPanel parent, string columnName, string labelText,
                                            string initial,
                                            ColumnPolicy.FieldStatus status = ColumnPolicy.FieldStatus.Editable,
                                            IReadOnlyList<string> valueList = null)
        {
            var row = new TableLayoutPanel
            {
                ColumnCount = 3,
                RowCount = 1,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowOnly,
                Margin = new Padding(0, 2, 0, 2),
                Width = FieldRowWidth
            };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, FieldLabelWidth));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, FieldInputWidth));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, FieldActionWidth));

            var label = new Label
            {
                Text = DecorateLabel(labelText, status),
                AutoSize = false,
                Width = 175,
                TextAlign = ContentAlignment.MiddleRight,
                Anchor = AnchorStyles.Left
            };
            Control input = CreateValueInput(initial, status, valueList);

            ApplyStatusStyle(input, status, parent.FindForm());

            row.Controls.Add(label, 0, 0);
            row.Controls.Add(input, 1, 0);
            if (status == ColumnPolicy.FieldStatus.Acquired && !_targetIsRowOnly)
            {
                // Same Override button used on tag-segment rows.
                row.Controls.Add(CreateOverrideButton(columnName, input, label, row, null), 2, 0);
            }

            parent.Controls.Add(row);
            return input;
        }

        private static Control CreateValueInput(string initial, ColumnPolicy.FieldStatus status,
            IReadOnlyList<string> valueList)
        {
            // Locked fields always get a TextBox, so SetReadOnly can make them read-only while
            // keeping the text selectable.
            if (valueList != null && valueList.Count > 0 && status != ColumnPolicy.FieldStatus.Locked)
            {
                var combo = new ComboBox
                {
                    Text = initial ?? string.Empty,
                    Anchor = AnchorStyles.Left,
                    Width = FieldInputWidth,
                    DropDownStyle = ComboBoxStyle.DropDown,
                    AutoCompleteMode = AutoCompleteMode.SuggestAppend,
                    AutoCompleteSource = AutoCompleteSource.ListItems
                };
                foreach (string v in valueList) combo.Items.Add(v);
                // Keep the current (possibly non-canonical) value selectable
                // even when it isn't in the project's enumerated set.
                if (!string.IsNullOrEmpty(initial) &&
                    !valueList.Contains(initial, StringComparer.OrdinalIgnoreCase))
                {
                    combo.Items.Add(initial);
                }
                return combo;
            }

            return new TextBox
            {
                Text = initial ?? string.Empty,
                Anchor = AnchorStyles.Left,
                Width = FieldInputWidth
            };
        }
        #endregion

        #region Commit logic
        /// <summary>
        /// Read the current contents of all column inputs, then render the
        /// assembled tag string from the format.
        /// </summary>
        private string RenderPreview()
        {
            var fieldValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, Control> kv in _columnInputs)
            {
                fieldValues[kv.Key] = kv.Value.Text;
            }
            return TagFormatReader.Render(_tokens, fieldValues);
        }

        /// <summary>
        /// Refresh the live tag preview and the duplicate warning from the
        /// current input values.  The layout row is one fixed AutoSize block, so
        /// toggling Visible just re-fits the dialog inside it.
        /// </summary>
        private void UpdateTagPreview()
        {
            string assembled = RenderPreview();
            bool duplicate = IsDuplicateTag(assembled);

            if (_tagPreviewBox != null)
            {
                _tagPreviewBox.Text = assembled;
                // A duplicate tag still shows in the preview and does not block Assign. The red
                // text is only a warning.
                _tagPreviewBox.ForeColor = duplicate ? Color.Firebrick : SystemColors.WindowText;
            }
            if (_tagPreviewLabel != null)
            {
                _tagPreviewLabel.Text = duplicate
                    ? "Tag already exists in the project."
                    : string.Empty;
                _tagPreviewLabel.Visible = duplicate;
                _tagPreviewLabel.ForeColor = duplicate ? Color.Firebrick : Color.DimGray;
            }
        }

        /// <summary>True when <paramref name="assembled"/> is a real, non-empty tag
        /// that collides with another row's tag, or with a *different* matching tag
        /// that this object already carries (e.g. two objects sharing the object's
        /// original tag after a field edit).</summary>
        private bool IsDuplicateTag(string assembled)
        {
            if (string.IsNullOrEmpty(assembled))
                return false;

            // A tag that no row in the enlisted table holds is never a duplicate. That includes
            // every tag when the cache could not be built.
            if (!_existingTags.Contains(assembled))
                return false;

            // Compare by row identity, not by the object's original component fields.
            if (_existingTagRowIds.TryGetValue(assembled, out List<int> rowIds) && rowIds.Count > 0)
            {
                // Another row already holds this tag: a genuine collision. If only
                // this row holds it, the count decides.
                bool ownRowPresent = false;
                foreach (int rowId in rowIds)
                {
                    if (rowId == _rowId)
                        ownRowPresent = true;
                    else if (rowId >= 0)
                        return true;
                }

                // If only this row's id appears, the tag is a duplicate only when this row appears
                // more than once. If only unreadable ids appear, the tag is a duplicate unless it
                // is this object's original tag.
                return ownRowPresent
                    ? rowIds.Count(id => id == _rowId) > 1
                    : !string.Equals(assembled, _myOriginalTag, StringComparison.OrdinalIgnoreCase);
            }
            // This is only reached when the tag has no row-id list, which the cache never
            // produces, since every counted tag also gets a list.
            if (_existingTagCounts.TryGetValue(assembled, out int count))
            {
                // Another row carries this tag. It collides unless the match is only
                // this object's own original tag (one reference to it is ours); two or
                // more references means a second object shares it - a duplicate.
                return string.Equals(assembled, _myOriginalTag, StringComparison.OrdinalIgnoreCase)
                    ? count > 1
                    : count > 0;
            }

            // No other row carries it. A match to a *different* tag than this object
            // originally had is a collision; the object's own original tag never
            // collides.
            return !string.Equals(assembled, _myOriginalTag, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Cache the tags found in the enlisted tag table so live duplicate
        /// detection can test each edit against them without re-querying.
        /// </summary>
        private void CacheExistingTagsForDuplicateCheck()
        {
            if (_dlm == null)
                return;

            IReadOnlyList<string> tagChain =
                PlantClassProvider.GetClassChain(_configScope, _className);
            if (tagChain.Count == 0)
                tagChain = new[] { _className };

            EnlistmentMatch match = TagCandidateResolver.FindEnlistment(_dlm, tagChain);
            if (match == null)
                return;

            try
            {
                PnpTable table = _dlm.GetPnPDatabase()?.Tables[match.Table];
                if (table == null)
                    return;
                // An empty filter selects every row in the enlisted tag table. The whole table is
                // scanned once when the dialog opens, and edits never re-query it.
                foreach (PnpRow row in table.Select(""))
                {
                    object raw;
                    try { raw = row[match.Column]; } catch { continue; }
                    if (raw == null || raw == DBNull.Value)
                        continue;

                    // Keep the raw value (no trim) so comparison against the
                    // rendered preview matches Plant's stored value byte for byte.
                    string value = raw.ToString() ?? string.Empty;
                    if (value.Length == 0)
                        continue;

                    _existingTags.Add(value);
                    _existingTagCounts[value] = _existingTagCounts.TryGetValue(value, out int n)
                        ? n + 1 : 1;
                    if (!_existingTagRowIds.TryGetValue(value, out List<int> rowIds))
                    {
                        rowIds = new List<int>();
                        _existingTagRowIds[value] = rowIds;
                    }
                    rowIds.Add(ReadRowId(row));
                }
            }
            catch
            {
                // Ignore - the duplicate warning is best-effort.
            }

            // The object's own tag, as it was at dialog open (originals are still
            // untouched at this point). Used to tell its own assigned tag apart from
            // a second object carrying the same string.
            try { _myOriginalTag = TagFormatReader.Render(_tokens, _originalValues); }
            catch { _myOriginalTag = null; }
        }

        /// <summary>
        /// Close this dialog and re-open Assign Tag on the selected related entity.
        /// Used by the related-entity buttons in the dialog header. The current
        /// dialog closes first, then the target is opened on the next marshal so
        /// the engineer's loop is continuous and not nested.
        /// </summary>
        private void SwitchToRelatedEntity(PlantClassProvider.RelatedEntity rel)
        {
            // The dialog closes before the new one is created. A one-shot application Idle handler
            // defers the open, so the two modal dialogs are never nested.
            DialogResult = DialogResult.Cancel;
            Close();
            EventHandler onIdle = null;
            onIdle = (_, _) =>
            {
                AcApp.Idle -= onIdle;
                try
                {
                    // The new dialog always uses the object-based constructor without quick-edit
                    // mode, whatever mode this dialog was opened in.
                    using (var dlg = new AssignTagDialog(rel.ObjectId, _config, _doc))
                    {
                        if (!dlg.IsValidPlant3DObject)
                        {
                            MessageBox.Show("The " + rel.ClassName +
                                " entity is no longer a Plant 3D row.",
                                "Switch failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                        else
                        {
                            AcApp.ShowModalDialog(dlg);
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    MessageBox.Show("Failed to switch to " + rel.ClassName + ": " + ex.Message,
                        "Switch failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            };
            AcApp.Idle += onIdle;
        }

        private void OnOkClicked(object sender, EventArgs e)
            => TryApplyChanges(showOverridePrompt: true, closeOnSuccess: true);

        /// <summary>
        /// Apply pending field changes. In quick-edit mode the dialog stays
        /// open after a successful write so the user can continue editing.
        /// </summary>
        private bool TryApplyChanges(bool showOverridePrompt, bool closeOnSuccess)
        {
            if (!IsValidPlant3DObject || _dlm == null)
            {
                if (closeOnSuccess)
                {
                    DialogResult = DialogResult.Cancel;
                    Close();
                }
                return false;
            }

            // A snapshot is taken of every input, including read-only acquired and locked fields.
            // TagAssigner receives the originals too, so it can tell which values actually
            // changed.
            var columnValues = _columnInputs.ToDictionary(kv => kv.Key, kv => kv.Value.Text,
                                                          StringComparer.OrdinalIgnoreCase);

            // If any overridden field has changed, warn the user before the
            // override values are rewritten.
            var modifiedOverrides = new List<string>();
            foreach (KeyValuePair<string, ColumnPolicy.FieldStatus> kv in _columnStatus)
            {
                string col = kv.Key;
                ColumnPolicy.FieldStatus status = kv.Value;
                if (status != ColumnPolicy.FieldStatus.Overridden)
                    continue;
                _originalValues.TryGetValue(col, out string beforeStr);
                columnValues.TryGetValue(col, out string afterStr);
                // The comparison is ordinal, with null and empty treated as equal. A case-only
                // edit still counts as a modification of an override.
                if (!string.Equals(beforeStr ?? string.Empty, afterStr ?? string.Empty, StringComparison.Ordinal))
                {
                    modifiedOverrides.Add(col);
                }
            }

            // Quick-edit applies pass showOverridePrompt false, so they never ask and write
            // changed overrides directly.
            if (showOverridePrompt && modifiedOverrides.Count > 0)
            {
                string list = string.Join("\n", modifiedOverrides.Select(c => "  - " + c));
                DialogResult proceed = MessageBox.Show(this,
                    "The following properties are normally inherited from a parent " +
                    "object but have been overridden on this row, and you have " +
                    "changed them:\n\n" + list + "\n\nProceed and save the new override values?",
                    "Modifying overridden properties",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning);
                if (proceed != DialogResult.Yes)
                    return false;
            }

            // ---- Format-aware fixed-width enforcement ----------------------
            // Only numeric values of placeholders with a fixed numeric length are
            // checked; a value longer than that length is refused before any
            // write.  Any other text is never validated here.
            foreach (TagFormatReader.Token token in _tokens)
            {
                if (!token.IsPlaceholder)
                    continue;
                int fixedWidth = TagFormatReader.GetNumericFixedLengthForColumn(_tokens, token.ColumnName);
                if (fixedWidth <= 0)
                    continue; // no fixed width: no display limit
                if (!columnValues.TryGetValue(token.ColumnName, out string currentVal))
                    continue;
                if (string.IsNullOrWhiteSpace(currentVal))
                    continue; // optional/empty: nothing to validate
                // A non-numeric value such as "A12" passes this check whatever its length. Only
                // digit-only values longer than the fixed width are refused; for example, width 3
                // and value "1234" is refused.
                if (!IsAllDigits(currentVal))
                    continue; // not a numeric value: not our concern
                if (currentVal.Length > fixedWidth)
                {
                    MessageBox.Show(this,
                        $"{token.ColumnName} uses fixed numeric length {fixedWidth}. " +
                        $"The value {currentVal} is too long.",
                        "Assign Tag - invalid value",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
            }

            TagAssigner.AssignResult result = TagAssigner.ApplyChanges(
                _dlm, _objectId, _rowId, columnValues, _originalValues);

            if (!result.Success)
            {
                // Only a row-only target with a write gateway hands off on a gateway failure.
                // Every other failure keeps the dialog open and warns that changes may be partly
                // applied.
                if (result.GatewayFailure && _targetIsRowOnly && HasWriteGateway)
                {
                    NativeFallbackRequested = true;
                    MessageBox.Show(this,
                        "GarmeVia could not safely route this line tag through the selected P&ID segment. " +
                        "Plant 3D's native Assign Tag dialog will be opened instead.\n\n" +
                        result.ErrorMessage,
                        "Assign Tag - using native dialog",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    DialogResult = DialogResult.Cancel;
                    Close();
                    return false;
                }
                MessageBox.Show(this,
                    "Plant 3D could not complete or verify the assignment:\n\n" + result.ErrorMessage +
                    "\n\nSome property changes may already have been applied. Check Plant's properties before retrying.",
                    "Assign Tag - error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            AppliedColumns = result.WrittenColumns;
            AppliedTag = null;

            // The originals are advanced only for the columns that were written. Later
            // override-change checks and quick-edit applies then compare against what Plant now
            // holds.
            foreach (string col in result.WrittenColumns)
            {
                columnValues.TryGetValue(col, out string newVal);
                _originalValues[col] = newVal;
            }

            // -------- End-to-end tag verification ------------------------
            // Single source of truth: the tag Plant actually stored. A preview
            // mismatch after saving is reported exactly, never masked with the
            // preview expectation.
            IReadOnlyList<string> tagColumns =
                TagFormatReader.GetPlaceholderColumns(_tokens);
            // In quick-edit mode the tag is only verified when a tag column was
            // actually written.
            bool tagColumnsTouched = tagColumns.Count > 0
                && (!_selectionQuickEditMode
                    || result.WrittenColumns.Any(c => tagColumns.Contains(
                        c, StringComparer.OrdinalIgnoreCase)));
            if (tagColumnsTouched)
            {
                // Only compare against the preview when no placeholder carries a
                // format hint, width or foreign prefix.
                string expected = _tokens.Where(t => t.IsPlaceholder)
                    .All(t => string.IsNullOrWhiteSpace(t.FormatHint)
                              && t.WidthHint == 0
                              && (string.IsNullOrEmpty(t.Prefix)
                                  || string.Equals(t.Prefix, "TargetObject.",
                                                   StringComparison.OrdinalIgnoreCase)))
                    ? RenderPreview()
                    : null;
        // Verification runs even when no column was written, so a row whose stored tag was already
        // wrong still ends up in the native-reassignment branch.
        if (!TagAssigner.VerifyStoredTag(_dlm, _rowId, expected,
                out string storedTag, out string tagVerificationMessage))
        {
            // The wording depends on whether anything was written. Properties that were saved
            // cannot be rolled back from here, so the message says the tag is unconfirmed rather
            // than that nothing was applied.
            string failure = tagVerificationMessage + (result.WrittenColumns.Count > 0
                ? "\n\nThe component properties were saved, but the tag assignment is not confirmed."
                : "\n\nNo component properties changed. The existing tag needs native reassignment.");

            try { _doc.Editor.WriteMessage("\nATX_ASSIGN: " + failure + "\n"); }
            catch { }

            MessageBox.Show(this, failure +
                (HasWriteGateway
                    ? "\n\nPlant's native Assign Tag dialog will open. Check the values and click Assign."
                    : "\n\nOpen native Assign Tag on an object belonging to this row."),
                "Assign Tag - native reassignment required",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);

            // Without a drawing object there is nothing to hand to the native command, so the
            // dialog stays open and only the message is shown.
            if (HasWriteGateway)
            {
                NativeFallbackRequested = true;
                // A row-only target never queues a native command here. The caller reads
                // NativeFallbackRequested and opens the native dialog itself.
                if (!_targetIsRowOnly)
                {
                    // The scope chooses between the piping and the P&ID native command. Any scope
                    // other than Plant3D goes to the P&ID variant.
                    if (_configScope == AssignTagClassScope.Plant3D)
                        Commands.QueueNativePipingAssignTag(_doc, _doc.Editor, _objectId,
                            tagVerificationMessage ?? "the stored tag could not be verified");
                    else
                        Commands.QueueNativePnIdAssignTag(_doc, _doc.Editor, _objectId,
                            tagVerificationMessage ?? "the stored tag could not be verified");
                }
                // Close only after the native command was queued.
                DialogResult = DialogResult.Cancel;
                Close();
            }
            return false;
        }
                // AppliedTag is only ever set from the value Plant stored and verified, never from
                // the preview.
                AppliedTag = storedTag;
            }

            // Tag verification is the confirmation that Plant now owns the counter;
            // only then is the pending autogen number committed.
            if (_project != null)
            {
                foreach (string col in result.WrittenColumns)
                {
                    if (!_pendingProjectAutogen.TryGetValue(col, out ProjectAutogenNumberCandidate candidate))
                        continue;

                    columnValues.TryGetValue(col, out string writtenValue);
                    // The candidate is committed only if the written value still equals the number
                    // Next handed out. For example, if Next gave "0042" and the user then typed
                    // "0043", nothing is committed and the candidate stays pending.
                    if (!string.Equals(writtenValue ?? string.Empty,
                        candidate.ColumnValue, StringComparison.Ordinal))
                        continue;

                    if (!ProjectAutogenNumberResolver.Commit(_project, candidate))
                    {
                        string message = "The tag value was saved, but Plant's autogen counter '" +
                            candidate.Key + "' could not be committed. The next assignment must " +
                            "re-check availability.";
                        try { _doc.Editor.WriteMessage("\nATX_ASSIGN: " + message + "\n"); }
                        catch { }
                        MessageBox.Show(this, message,
                            "Assign Tag - counter state not committed",
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    // The candidate is dropped even when Commit fails, so a retry in the same
                    // session does not commit a stale number a second time.
                    _pendingProjectAutogen.Remove(col);
                }
            }

            if (closeOnSuccess)
            {
                DialogResult = DialogResult.OK;
                Close();
            }

            return true;
        }
        #endregion
    }
}
