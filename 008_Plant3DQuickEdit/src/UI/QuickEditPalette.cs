using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Plant3DQuickEdit.Config;
using Plant3DQuickEdit.Plant;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Plant3DQuickEdit.UI;

/// <summary>
/// Main palette control: shows and edits the properties of the selected
/// Plant 3D / P&ID objects and their related non-graphical rows.
/// </summary>
public class QuickEditPalette : UserControl
{
    /// <summary>
    /// Shown when the targets disagree on a value; both commit paths refuse to write a cell that
    /// still holds this text, so the marker never reaches the database, and the editable style
    /// colors it with VariesColor.
    /// </summary>
    private const string Varies = "<varies>";

    // ---- Property-cell icon markers and their Segoe MDL2 glyphs ----
    private const string PropertyIconLock = "Lock";
    /// <summary>
    /// Markers stored in the Tag of a row's name cell by SetPropertyCell; PaintPropertyCell draws
    /// LockGlyph for the Lock marker and InfoGlyph for any other marker string, and a null Tag
    /// leaves the default painting.
    /// </summary>
    private const string PropertyIconInfo = "Info";
    /// <summary>
    /// Glyph strings drawn with the "Segoe MDL2 Assets" font inside the name cell; only their
    /// pairing with the markers above matters to the code.
    /// </summary>
    private const string LockGlyph = "\uE72E";
    private const string InfoGlyph = "\uE946";

    /// <summary>
    /// The current selection, stored as the list reference passed to LoadObjects, not a copy; it
    /// feeds the status label, the Plant tab targets and the Related tab via each object's
    /// RelatedTargets.
    /// </summary>
    private System.Collections.Generic.List<PlantObjectData> _objects = new();
    /// <summary>
    /// Class chain of _displayedClass from ClassMembershipResolver.GetChain; settings and palette
    /// are resolved from it, and everything after its first entry is shown as the "inherits" line.
    /// Empty when no class is displayed.
    /// </summary>
    private System.Collections.Generic.List<string> _classChain = new();
    private QuickEditConfig _config = new();
    /// <summary>
    /// Settings resolved for the displayed chain; Plant-tab rows get this same object as their
    /// binding Settings, so renames and read-only toggles made through a binding also change it.
    /// </summary>
    private ResolvedClassSettings _resolved = new();
    /// <summary>
    /// Grouped property layout for the Plant tab; when no group holds any property,
    /// UpdateContentState shows the onboarding panel instead of the grid.
    /// </summary>
    private ResolvedPalette _palette = new();
    /// <summary>
    /// User-chosen collapse state by group Id, case-insensitive. A key in neither set falls back to
    /// group.IsCollapsedByDefault; CellClick moves keys between the two sets, and LoadObjects does
    /// not clear them, so choices persist across selections.
    /// </summary>
    private readonly HashSet<string> _collapsedGroups = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _expandedGroups = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Row indexes visited by Enter during selection quick edit, read by TryHandleQuickEditEnter
    /// and FocusQuickEditCell; ConfigureQuickEditRows empties it at the start of every PopulateGrid
    /// because row indexes change on each rebuild.
    /// </summary>
    private readonly System.Collections.Generic.List<int> _quickEditRows = new();
    /// <summary>
    /// Row whose acquired value is being overridden, or -1. While set, CellEndEdit and non-override
    /// commits return early so the value is written once, by CellValidating, with the override
    /// flag.
    /// </summary>
    private int _pendingOverrideRow = -1;
    /// <summary>
    /// Fonts owned by this control and disposed in Dispose; the two tab fonts are swapped by
    /// HighlightActiveTab to bold the active tab.
    /// </summary>
    private readonly Font _boldMenuFont = new("Segoe UI", 9f, FontStyle.Bold);
    private readonly Font _tabFont = new("Segoe UI", 8.5f, FontStyle.Regular);
    private readonly Font _tabFontBold = new("Segoe UI", 8.5f, FontStyle.Bold);
    private const string RelatedTabId = "__related__";
    /// <summary>
    /// Target database for write transactions; until the first LoadObjects it is null, and
    /// CellEndEdit and CommitValueCellIfChanged return without writing.
    /// </summary>
    private Database? _db;
    /// <summary>
    /// Scope of the first loaded object, or null when nothing is loaded; most configuration reads
    /// and writes need it and return early when it is missing.
    /// </summary>
    private ClassScope? _scope;
    private bool _committing;             // Guard against re-entrant Commit calls
    /// <summary>
    /// Cleared at the start of each TryCommitPendingEdit and set by CellEndEdit while _committing
    /// is true; when set, the explicit fallback write after EndEdit is skipped.
    /// </summary>
    private bool _cellEndEditObservedDuringCommit; // Suppress duplicate write after direct commit
    /// <summary>
    /// The single class shared by all loaded objects, or their nearest common ancestor when classes
    /// differ; null with no objects.
    /// </summary>
    private string? _displayedClass;
    /// <summary>
    /// Reset to false by every LoadObjects; while false, TryHandleQuickEditEnter returns false and
    /// Enter falls back to a plain commit.
    /// </summary>
    private bool _selectionQuickEditActive;
    /// <summary>
    /// Position inside _quickEditRows, clamped by FocusQuickEditCell; used when the current cell is
    /// not one of the quick-edit rows.
    /// </summary>
    private int _quickEditIndex;
    /// <summary>
    /// Chooses which tab PopulateGrid renders; RebuildTabs forces it back to false whenever no
    /// related targets exist.
    /// </summary>
    private bool _showRelatedTab;
    /// <summary>
    /// True while PopulateGrid clears and refills rows, so edit-end events raised by that rebuild
    /// cannot write anything.
    /// </summary>
    private bool _suppressEdit;
    private bool _showingWriteError;     // Dialog blocker - prevents stacked write-error popups
    /// <summary>
    /// Coalesces refresh requests: while a queued PopulateGrid has not run yet, further
    /// QueueGridRefresh calls do nothing.
    /// </summary>
    private bool _gridRefreshPending;
    /// <summary>
    /// True only during the synchronous focus and BeginEdit steps of FocusQuickEditCell; readable
    /// through IsSelectionQuickEditFocusing.
    /// </summary>
    private bool _selectionQuickEditFocusing;
    private int _lastActiveCellRow = -1;   // Track changes for copy-focus row repaint
    /// <summary>
    /// Brush and pen for the active-cell highlight, created lazily in CellPainting; ApplyTheme
    /// disposes and nulls them so the next paint rebuilds them from the current theme colors.
    /// </summary>
    private SolidBrush? _cachedActiveFill;
    private Pen? _cachedActiveBorderPen;

    // ---- Designer controls ------------------------------------------------
    private System.ComponentModel.IContainer? components;
    /// <summary>
    /// Designer fields declared non-null with null!; InitializeComponent, the first call in the
    /// constructor, assigns every one of them.
    /// </summary>
    private Panel panelStatus = null!;
    private Label lblStatusPrefix = null!;
    private Label lblStatus = null!;
    private Panel panelClassHeader = null!;
    private Label lblClassName = null!;
    private Label lblClassChain = null!;
    private Panel panelTabs = null!;
    private Label lblPlaceholder = null!;
    private Panel panelEmptyState = null!;
    private TableLayoutPanel emptyStateLayout = null!;
    private Label lblEmptyStateTitle = null!;
    private Label lblEmptyStateBody = null!;
    private Button btnEmptyStateConfigure = null!;
    private DataGridView dataGridView = null!;
    private DataGridViewTextBoxColumn colProperty = null!;
    private DataGridViewTextBoxColumn colValue = null!;
    private Panel panelBottom = null!;
    private Button btnConfigure = null!;
    private Button btnApply = null!;
    private Button btnReload = null!;
    private CheckBox chkManualReload = null!;
    private CheckBox chkPickAddZero = null!;
    private ToolTip toolTip = null!;

    public bool IsEditing => dataGridView.IsCurrentCellInEditMode;
    /// <summary>
    /// Needs both a non-empty selection and a scope; LoadObjects takes the scope from the first
    /// object, so the two normally appear together.
    /// </summary>
    public bool HasLoadedObjects => _objects.Count > 0 && _scope.HasValue;

    /// <summary>
    /// Flush the active in-cell editor into the DataGridView value and write
    /// it to the selected AutoCAD/Plant 3D property.
    /// </summary>
    public void TryCommitPendingEdit(bool commitFocusedEditor = true, bool commitFocusedComboEditor = true)
    {
        // Re-entrancy guard: CommitEdit and EndEdit raise CellEndEdit, LostFocus and Leave, which
        // call back here. While the write-error dialog is up, the focus moves it causes would
        // otherwise retry the write that just failed.
        if (_committing || _showingWriteError)
            return;

        // Set before the try so the finally clears it on every early return as well as on success.
        _committing = true;
        _cellEndEditObservedDuringCommit = false;
        try
        {
            if (dataGridView is null)
                return;

            if (!dataGridView.IsCurrentCellInEditMode)
                return;

            // Callers passing false leave an editor alone while it still holds focus or its
            // dropdown is open, so a focus event in flight does not end the edit under the user.
            if (!commitFocusedEditor && IsEditorStillActive())
                return;

            if (!commitFocusedComboEditor && IsFocusedComboEditorActive())
                return;

            // Position captured before the edit ends, so the fallback write below targets the cell
            // that was being edited even if ending the edit moves the current cell.
            int rowIndex = dataGridView.CurrentCell?.RowIndex ?? -1;
            int columnIndex = dataGridView.CurrentCell?.ColumnIndex ?? -1;
            // A DataGridViewComboBoxCell rejects values missing from its Items; adding the typed
            // text first lets a free-typed value commit instead of raising a DataError and
            // reverting.
            EnsureTypedTextAcceptedByComboCell();
            // CommitEdit copies the editor text into the cell Value; EndEdit then leaves edit mode
            // and raises CellEndEdit, which normally performs the write.
            dataGridView.CommitEdit(DataGridViewDataErrorContexts.Commit);
            dataGridView.EndEdit();

            // Some editors publish their value through CellEndEdit, others
            // do not reliably fire that event. If nothing committed already,
            // write the committed row explicitly.
            if (!_cellEndEditObservedDuringCommit)
                CommitValueCellIfChanged(rowIndex, columnIndex, isOverride: false);
        }
        catch
        {
            // Never let an edit lifecycle exception escape into Plant 3D.
        }
        finally
        {
            _committing = false;
        }
    }

    /// <summary>
    /// True when the editor or one of its children has focus, or when a combo editor's dropdown is
    /// open, since the open list holds focus outside the editor itself.
    /// </summary>
    private bool IsEditorStillActive()
    {
        var editor = dataGridView?.EditingControl;
        if (editor is null)
            return false;

        if (editor.Focused || editor.ContainsFocus)
            return true;

        return editor is ComboBox combo && combo.DroppedDown;
    }

    /// <summary>
    /// Only combo editors count; a text-box editor always yields false here, even when focused.
    /// </summary>
    private bool IsFocusedComboEditorActive()
    {
        return dataGridView?.EditingControl is ComboBox combo
            && (combo.Focused || combo.ContainsFocus || combo.DroppedDown);
    }

    /// <summary>
    /// Appends the editor's typed text to both the cell's item list and the live editor's list when
    /// either lacks it. Example: items A and B with "C" typed gives A, B, C in both, so the commit
    /// keeps "C". Empty text adds nothing.
    /// </summary>
    private void EnsureTypedTextAcceptedByComboCell()
    {
        if (dataGridView.EditingControl is not ComboBox combo)
            return;

        if (dataGridView.CurrentCell is not DataGridViewComboBoxCell comboCell)
            return;

        string typed = combo.Text ?? "";
        if (string.IsNullOrEmpty(typed))
            return;

        // Ordinal comparison of each item's ToString, so "a" does not match an existing "A" and is
        // added as a new item.
        bool listed(System.Collections.IList items) => items.Cast<object?>()
            .Any(i => string.Equals(i?.ToString(), typed, StringComparison.Ordinal));

        if (!listed(comboCell.Items))
            comboCell.Items.Add(typed);

        if (!listed(combo.Items))
            combo.Items.Add(typed);
    }

    // ---- Focus handling -----------------------------------------------------
    // When the palette loses focus, commit the pending edit.
    protected override void OnLeave(EventArgs e)
    {
        // Leaving the palette commits any open edit so the value is written before focus goes back
        // to the drawing.
        base.OnLeave(e);
        TryCommitPendingEdit();
    }

    // ---- ProcessCmdKey ------------------------------------------------------
    // Enter commits the pending edit (or moves to the next quick-edit cell);
    // Esc cancels an active edit.
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Masks off modifier bits, so Shift+Enter and Ctrl+Enter are handled the same as Enter.
        Keys keyCode = keyData & Keys.KeyCode;
        if (dataGridView is not null && dataGridView.IsCurrentCellInEditMode)
        {
            // Returning true stops the grid's own Enter handling, which would otherwise move to
            // the next row; the quick-edit path gets the first chance, then a plain commit.
            if (keyCode == Keys.Enter)
            {
                if (TryHandleQuickEditEnter())
                    return true;
                ApplyPendingEdit();
                return true;
            }

            if (keyCode == Keys.Escape)
            {
                // CancelEdit restores the value the cell had before editing; CancelOverride then
                // relocks the cell if an override was pending.
                try { dataGridView.CancelEdit(); } catch { }
                CancelOverride();
                return true;
            }
        }

        // Outside edit mode TryCommitPendingEdit returns at its edit-mode check, so a plain Enter
        // is consumed without a write unless quick edit handles it.
        if (keyCode == Keys.Enter)
        {
            if (TryHandleQuickEditEnter())
                return true;

            ApplyPendingEdit();
            return true;
        }

        // Every other key, including Escape outside edit mode, keeps the default handling.
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>
    /// Order matters: designer fields must exist before the resize hook, checkbox restore and
    /// layout calls touch them.
    /// </summary>
    public QuickEditPalette()
    {
        InitializeComponent();
        panelStatus.Resize += (_, _) => LayoutStatusButtons();
        // The CheckedChanged handlers are already wired, so when the saved value differs from the
        // unchecked default they fire here too and save the same value back.
        chkManualReload.Checked = SettingsManager.GetManualReload();
        chkPickAddZero.Checked  = SettingsManager.GetPickAddZero();
        // Pushes the PICKADD preference into AutoCAD at startup, even when the checkbox state did
        // not change.
        ApplyPickAddPreference();
        UpdateReloadButtonVisibility();
        LayoutStatusButtons();
        // Starts on the placeholder with all three status buttons disabled until LoadObjects runs.
        ShowPlaceholder(true);

        // A static application event; Dispose removes the handler so the event no longer
        // references this control.
        Application.SystemVariableChanged += OnSystemVariableChanged;
    }

    // ---- ApplyTheme -------------------------------------------------------
    protected override void OnHandleCreated(EventArgs e)
    {
        // Colors are applied once the window handle exists and again every time the palette
        // becomes visible.
        base.OnHandleCreated(e);
        ApplyTheme();
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        if (Visible)
            ApplyTheme();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Unsubscribed first so a COLORTHEME change during teardown cannot call ApplyTheme on
            // controls being disposed.
            Application.SystemVariableChanged -= OnSystemVariableChanged;
            _boldMenuFont?.Dispose();
            _tabFont?.Dispose();
            _tabFontBold?.Dispose();
            // The cached highlight brush and pen exist only once a focused value cell has been
            // painted; the null-conditional calls cover the case where they never were.
            _cachedActiveFill?.Dispose();
            _cachedActiveBorderPen?.Dispose();
            components?.Dispose();
        }
        base.Dispose(disposing);
    }

    // ---- Public API ------------------------------------------------------
    public void LoadObjects(System.Collections.Generic.List<PlantObjectData> objects, Database db)
    {
        // Configuration is reloaded from the active document on every load, replacing the
        // in-memory copy and any state held in it.
        _objects = objects;
        _db = db;
        _config = ConfigStore.LoadMergedForDocument(AcadApp.Application.DocumentManager.MdiActiveDocument);
        // Scope comes from the first object only; with objects of mixed scopes every later lookup
        // uses that first scope.
        _scope = _objects.Count > 0 ? _objects[0].Scope : (ClassScope?)null;

        _displayedClass = ResolveDisplayedClass();
        // Without a displayed class the chain is empty, and Resolve and ResolvePalette below
        // receive that empty chain.
        _classChain = _displayedClass is not null && _scope.HasValue
            ? ClassMembershipResolver.GetChain(_displayedClass, _scope.Value)
            : new();

        // Auto-pin newly-encountered classes
        bool anySeeded = false;
        // Seeding runs for the displayed class and for each distinct scope/class pair of the
        // related targets; |= keeps any true result, and one true triggers a single save below.
        if (_scope.HasValue && !string.IsNullOrWhiteSpace(_displayedClass))
            anySeeded |= _config.SeedDefaultGroupsForClass(_scope.Value, _displayedClass);
        // Anonymous types compare by value, so Distinct removes repeated scope/class pairs across
        // all objects' related targets.
        foreach (var target in _objects.SelectMany(o => o.RelatedTargets).Select(t => new { t.Scope, t.ClassName }).Distinct())
            anySeeded |= _config.SeedDefaultGroupsForClass(target.Scope, target.ClassName);

        // Resolved after seeding so newly seeded default groups already appear in the settings and
        // palette.
        _resolved = _scope.HasValue
            ? _config.Resolve(_classChain, _scope.Value)
            : new ResolvedClassSettings();

        _palette = _scope.HasValue
            ? _config.ResolvePalette(_classChain, _scope.Value)
            : new ResolvedPalette();
        _selectionQuickEditActive = false;

        // Saves only when seeding added something, so loading a known class does not rewrite the
        // document configuration.
        if (anySeeded)
            ConfigStore.SaveForDocument(AcadApp.Application.DocumentManager.MdiActiveDocument, _config);

        // Passes the raw handle values of the loaded objects to the selection monitor.
        SelectionMonitor.NotifyManualLoad(_objects.Select(o => o.ObjectId.Handle.Value));

        // RebuildTabs may reset _showRelatedTab, which PopulateGrid and UpdateContentState then
        // read, so the tabs must be rebuilt before the grid.
        UpdateStatusLabel();
        UpdateClassHeader();
        RebuildTabs();
        PopulateGrid();
        UpdateConfigureButton();
        UpdateContentState();
    }

    /// <summary>
    /// One distinct class name is returned as is; several go to NearestCommonAncestor. Distinct
    /// uses default case-sensitive string equality, so "Pipe" and "pipe" count as two classes.
    /// </summary>
    private string? ResolveDisplayedClass()
    {
        if (_objects.Count == 0 || !_scope.HasValue) return null;
        var distinct = _objects.Select(o => o.ClassName).Distinct().ToList();
        if (distinct.Count == 1) return distinct[0];
        return ClassMembershipResolver.NearestCommonAncestor(distinct, _scope.Value);
    }

    // ---- Placeholder -----------------------------------------------------
    private void ShowPlaceholder(bool show)
    {
        // Hiding the placeholder is delegated to UpdateContentState, which works out the real
        // panel from current state.
        if (!show) { UpdateContentState(); return; }
        lblPlaceholder.Visible = true;
        panelEmptyState.Visible = false;
        dataGridView.Visible = false;
        panelClassHeader.Visible = false;
        panelTabs.Visible = false;
        btnConfigure.Enabled = false;
        btnApply.Enabled = false;
        btnReload.Enabled = false;
        lblPlaceholder.BringToFront();
    }

    /// <summary>
    /// Chooses among the placeholder (no objects), the onboarding panel (objects loaded, Plant tab,
    /// and no group holding any property) and the grid. Example: three groups that all have empty
    /// Properties still give the onboarding panel.
    /// </summary>
    private void UpdateContentState()
    {
        bool hasObjects = _objects.Count > 0 && _scope.HasValue;
        bool hasGroups = _palette.Groups.SelectMany(group => group.Properties).Any();
        bool showEmptyState = hasObjects && !_showRelatedTab && !hasGroups;

        lblPlaceholder.Visible = !hasObjects;
        panelEmptyState.Visible = showEmptyState;
        dataGridView.Visible = hasObjects && !showEmptyState;
        panelClassHeader.Visible = hasObjects;
        btnConfigure.Enabled = hasObjects;
        // Apply stays disabled in the onboarding state because no value cell is shown.
        btnApply.Enabled = hasObjects && !showEmptyState;
        btnReload.Enabled = hasObjects;

        if (showEmptyState)
        {
            // The body text names the displayed class, or a generic phrase when none is known.
            string className = string.IsNullOrWhiteSpace(_displayedClass) ? "the active selection" : _displayedClass!;
            lblEmptyStateBody.Text =
                "Choose which properties should appear for " + className + ".\n" +
                "You can change this setup at any time.";
            panelEmptyState.BringToFront();
        }
        else if (!hasObjects)
        {
            lblPlaceholder.BringToFront();
        }
        else
        {
            dataGridView.BringToFront();
        }
    }

    // ---- Tabs - Plant / Related ------------------------------------------
    private void RebuildTabs()
    {
        // Layout is suspended while all tab buttons are removed and recreated; every return path
        // resumes it.
        panelTabs.SuspendLayout();
        panelTabs.Controls.Clear();

        // Tabs appear only when some loaded object has related targets; otherwise the view is
        // forced back to the Plant tab.
        bool hasRelated = _objects.SelectMany(o => o.RelatedTargets).Any();
        panelTabs.Visible = hasRelated;
        if (!hasRelated)
        {
            _showRelatedTab = false;
            panelTabs.ResumeLayout();
            return;
        }

        int x = 0;
        // Width is the wider of the regular and bold measurements plus 28, so bolding the active
        // tab never resizes it. Example: text 40 px wide gives a 68 px button, and the next tab
        // starts at x + 70.
        Button MakeTab(string title, object? tag)
        {
            int textWidth = Math.Max(
                TextRenderer.MeasureText(title, _tabFont).Width,
                TextRenderer.MeasureText(title, _tabFontBold).Width);
            var b = new Button
            {
                Text = title,
                FlatStyle = FlatStyle.Flat,
                Margin = new Padding(0),
                Padding = new Padding(10, 2, 10, 2),
                AutoSize = false,
                Size = new Size(textWidth + 28, 22),
                Location = new Point(x, 3),
                Tag = tag,
                TextAlign = ContentAlignment.MiddleCenter
            };
            // Force solid background in both states so the bold-text
            // swap on click never produces a white/transparent flash.
            b.BackColor = ThemeHelper.PanelColor;
            // Tab buttons start in the inactive look; HighlightActiveTab below applies the active
            // colors and font.
            b.ForeColor = ThemeHelper.TextColor;
            b.FlatAppearance.BorderColor = ThemeHelper.GridLine;
            b.Click += ViewTabButton_Click;
            panelTabs.Controls.Add(b);
            x += b.Width + 2;
            return b;
        }

        // The bool Tag marks the tab: false for Plant, true for Related; click handling and
        // highlighting read only this Tag.
        MakeTab("Plant", false);
        MakeTab("Related", true);
        // Keeps the current _showRelatedTab across reloads, so a user on the Related tab stays
        // there while related targets exist.
        HighlightActiveTab();
        panelTabs.ResumeLayout();
    }

    /// <summary>
    /// Only buttons whose Tag is a bool switch tabs; the grid and the visible panel are rebuilt for
    /// the newly chosen set.
    /// </summary>
    private void ViewTabButton_Click(object? sender, EventArgs e)
    {
        if (sender is Button b && b.Tag is bool isRelated)
        {
            _showRelatedTab = isRelated;
            HighlightActiveTab();
            // Tab switch must rebuild every row - the grid rows belong to
            // the displayed target set, not a static schema.
            PopulateGrid();
            UpdateContentState();
        }
    }

    /// <summary>
    /// Marks the tab whose Tag equals _showRelatedTab as active with the accent fill, selection
    /// text color and bold font.
    /// </summary>
    private void HighlightActiveTab()
    {
        foreach (Control c in panelTabs.Controls)
        {
            if (c is not Button b || b.Tag is not bool isRelated) continue;
            bool active = isRelated == _showRelatedTab;
            // Keep solid background in both states.
            b.BackColor = active ? ThemeHelper.ActiveCellFill : ThemeHelper.PanelColor;
            b.ForeColor = active ? ThemeHelper.SelectionText : ThemeHelper.TextColor;
            b.Font = active ? _tabFontBold : _tabFont;
        }
    }

    // ---- Selection status ------------------------------------------------
    private void UpdateStatusLabel()
    {
        // Example: three objects of two classes in P&ID scope give "3 objects (P&ID, 2 classes)";
        // one class adds no class count.
        int n = _objects.Count;
        string s = n == 1 ? "1 object" : $"{n} objects";
        string scope = _scope == ClassScope.PnID ? "P&ID" :
                       _scope == ClassScope.Plant3D ? "3D Piping" : "(none)";
        int distinctClasses = _objects.Select(o => o.ClassName).Distinct().Count();
        string mixed = distinctClasses > 1 ? $", {distinctClasses} classes" : "";
        lblStatus.Text = $"{s} ({scope}{mixed})";
    }

    /// <summary>
    /// The header shows _displayedClass, and the line below lists the chain after its first entry.
    /// Example: chain [A, B, C] gives "inherits B &gt; C"; a one-entry chain leaves the line empty.
    /// </summary>
    private void UpdateClassHeader()
    {
        if (string.IsNullOrEmpty(_displayedClass))
        {
            lblClassName.Text = "-";
            lblClassChain.Text = "";
            return;
        }

        lblClassName.Text = _displayedClass;
        var parents = _classChain.Skip(1).ToList();
        lblClassChain.Text = parents.Count == 0
            ? ""
            : "inherits " + string.Join(" > ", parents);
    }

    /// <summary>
    /// Reload is visible only in manual-reload mode; the status buttons are then re-laid-out to
    /// close the gap.
    /// </summary>
    private void UpdateReloadButtonVisibility()
    {
        btnReload.Visible = chkManualReload.Checked;
        LayoutStatusButtons();
    }

    /// <summary>
    /// The label counts properties over all palette groups. Example: 5 properties give "Properties
    /// (5)" at width 96; none gives "Choose properties" at width 116.
    /// </summary>
    private void UpdateConfigureButton()
    {
        int visibleCount = _palette.Groups.Sum(group => group.Properties.Count);
        btnConfigure.Text = visibleCount == 0 ? "Choose properties" : $"Properties ({visibleCount})";
        btnConfigure.Width = visibleCount == 0 ? 116 : 96;
        LayoutStatusButtons();
    }

    /// <summary>
    /// Places visible buttons right to left with 4 px gaps, then caps lblStatus width. Example:
    /// width 400, right padding 6, Reload hidden: Apply (58) at 336, Configure (96) at 236, leaving
    /// right 232; lblStatus at left 104 may use max(40, 228 - 104) = 124 px.
    /// </summary>
    private void LayoutStatusButtons()
    {
        // Guards calls made before the designer fields exist.
        if (panelStatus == null || btnConfigure == null || btnApply == null || btnReload == null)
            return;

        int right = panelStatus.ClientSize.Width - panelStatus.Padding.Right;
        // Control.Visible reads false while any parent is hidden, so hidden parents skip
        // placement; the panelStatus.Resize hook reruns this layout later.
        void Place(Button button)
        {
            if (!button.Visible) return;
            right -= button.Width;
            button.Location = new Point(Math.Max(0, right), 4);
            right -= 4;
        }

        Place(btnReload);
        Place(btnApply);
        Place(btnConfigure);
        // Never lets the status text area start left of the prefix label plus an 8 px gap.
        int available = Math.Max(lblStatusPrefix.Right + 8, right - 4);
        lblStatus.MaximumSize = new Size(Math.Max(40, available - lblStatus.Left), 0);
    }

    // ---- Theme ----------------------------------------------------------
    public void ApplyTheme()
    {
        // Discard cached GDI resources so they are recreated with the new palette
        _cachedActiveFill?.Dispose();
        // Clearing the references makes CellPainting's ??= create new objects with the current
        // theme colors.
        _cachedActiveFill = null;
        _cachedActiveBorderPen?.Dispose();
        _cachedActiveBorderPen = null;

        BackColor = ThemeHelper.Background;

        panelStatus.BackColor = ThemeHelper.HeaderColor;
        panelBottom.BackColor = ThemeHelper.PanelColor;
        panelTabs.BackColor = ThemeHelper.PanelColor;
        panelClassHeader.BackColor = ThemeHelper.SectionHeaderBack;
        lblClassName.BackColor = ThemeHelper.SectionHeaderBack;
        lblClassName.ForeColor = ThemeHelper.SectionHeaderText;
        lblClassChain.BackColor = ThemeHelper.SectionHeaderBack;
        lblClassChain.ForeColor = ThemeHelper.MutedText;
        lblStatusPrefix.ForeColor = ThemeHelper.MutedText;
        lblStatus.ForeColor = ThemeHelper.HeaderText;
        lblPlaceholder.BackColor = ThemeHelper.Background;
        lblPlaceholder.ForeColor = ThemeHelper.MutedText;
        panelEmptyState.BackColor = ThemeHelper.Background;
        emptyStateLayout.BackColor = ThemeHelper.Background;
        lblEmptyStateTitle.BackColor = ThemeHelper.Background;
        lblEmptyStateTitle.ForeColor = ThemeHelper.TextColor;
        lblEmptyStateBody.BackColor = ThemeHelper.Background;
        lblEmptyStateBody.ForeColor = ThemeHelper.MutedText;

        chkManualReload.BackColor = ThemeHelper.PanelColor;
        chkManualReload.ForeColor = ThemeHelper.TextColor;
        chkPickAddZero.BackColor  = ThemeHelper.PanelColor;
        chkPickAddZero.ForeColor  = ThemeHelper.TextColor;

        StyleFlatButton(btnConfigure);
        StyleFlatButton(btnApply);
        StyleFlatButton(btnReload);
        StylePrimaryButton(btnConfigure);
        StylePrimaryButton(btnEmptyStateConfigure);

        // EnableHeadersVisualStyles must be false or the header colors set below are ignored in
        // favour of the system visual style.
        dataGridView.BackgroundColor = ThemeHelper.Background;
        dataGridView.GridColor = ThemeHelper.GridLine;
        dataGridView.EnableHeadersVisualStyles = false;
        // Only horizontal gridlines are drawn between rows.
        dataGridView.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;

        var dgvStyle = dataGridView.DefaultCellStyle;
        dgvStyle.BackColor = ThemeHelper.Background;
        dgvStyle.ForeColor = ThemeHelper.TextColor;
        dgvStyle.SelectionBackColor = ThemeHelper.SelectionBack;
        dgvStyle.SelectionForeColor = ThemeHelper.SelectionText;

        var altStyle = dataGridView.AlternatingRowsDefaultCellStyle;
        altStyle.BackColor = ThemeHelper.AltRow;
        altStyle.ForeColor = ThemeHelper.TextColor;
        altStyle.SelectionBackColor = ThemeHelper.SelectionBack;
        altStyle.SelectionForeColor = ThemeHelper.SelectionText;

        // The name column has its own DefaultCellStyle, so it is themed explicitly as well.
        colProperty.DefaultCellStyle.BackColor = ThemeHelper.Background;
        colProperty.DefaultCellStyle.ForeColor = ThemeHelper.TextColor;
        colProperty.DefaultCellStyle.SelectionBackColor = ThemeHelper.SelectionBack;
        colProperty.DefaultCellStyle.SelectionForeColor = ThemeHelper.SelectionText;

        var headerStyle = dataGridView.ColumnHeadersDefaultCellStyle;
        headerStyle.BackColor = ThemeHelper.HeaderColor;
        headerStyle.ForeColor = ThemeHelper.HeaderText;
        headerStyle.SelectionBackColor = ThemeHelper.HeaderColor;
        headerStyle.SelectionForeColor = ThemeHelper.HeaderText;

        // Re-apply per-row colors so section headers and property cells
        // honour the new theme (the default-style assignments above can
        // overwrite specific-row overrides).
        ReapplyRowStyles();

        LayoutStatusButtons();
        // Invalidate(true) also repaints child controls, so every themed control picks up the new
        // colors.
        Invalidate(true);
    }

    /// <summary>
    /// Neutral flat look for status buttons; btnConfigure gets this first and StylePrimaryButton
    /// then replaces its colors with the accent set.
    /// </summary>
    private void StyleFlatButton(Button b)
    {
        b.FlatStyle = FlatStyle.Flat;
        b.BackColor = ThemeHelper.ButtonBack;
        b.ForeColor = ThemeHelper.ButtonText;
        b.FlatAppearance.BorderColor = ThemeHelper.GridLine;
        b.FlatAppearance.MouseOverBackColor = ThemeHelper.ButtonHoverBack;
        b.FlatAppearance.MouseDownBackColor = ThemeHelper.SelectionBack;
    }

    /// <summary>
    /// Accent colors for the prominent buttons; hover and pressed share one color.
    /// </summary>
    private static void StylePrimaryButton(Button button)
    {
        button.FlatStyle = FlatStyle.Flat;
        button.BackColor = ThemeHelper.AccentBackground;
        button.ForeColor = ThemeHelper.AccentForeground;
        button.FlatAppearance.BorderColor = ThemeHelper.AccentBackground;
        button.FlatAppearance.BorderSize = 1;
        button.FlatAppearance.MouseOverBackColor = ThemeHelper.AccentBackgroundHover;
        button.FlatAppearance.MouseDownBackColor = ThemeHelper.AccentBackgroundHover;
    }

    /// <summary>
    /// Rebuilds every row from scratch; with _suppressEdit set, edit-end events raised by clearing
    /// rows cannot write.
    /// </summary>
    private void PopulateGrid()
    {
        _suppressEdit = true;
        dataGridView.Rows.Clear();
        // Quick-edit rows are cleared because every row index is about to change.
        ConfigureQuickEditRows();

        if (_objects.Count == 0)
        {
            _suppressEdit = false;
            return;
        }

        // The Related tab uses its own row builder; the Plant palette groups are not shown there.
        if (_showRelatedTab)
        {
            AddRelatedTargetRows();
            _suppressEdit = false;
            return;
        }

        var groups = _palette.Groups;
        // The section detail depends on how the targets write. If any target cannot write through
        // its owner object, it reads "Selected object" or "N selected objects"; otherwise it
        // counts distinct RowIds: one gives "Shared line group row #id", more give "K shared line
        // group rows".
        var targets = _objects.Cast<IQuickEditPropertyTarget>().ToList();
        var displayClass = string.IsNullOrWhiteSpace(_displayedClass) ? "Plant" : _displayedClass!;
        string detail = targets.Count <= 0 || !targets.All(t => t.CanWriteThroughOwnerObject)
            ? (_objects.Count == 1 ? "Selected object" : $"{_objects.Count:n0} selected objects")
            : targets.Select(t => t.RowId).Distinct().Count() != 1
                ? $"{targets.Select(t => t.RowId).Distinct().Count():n0} shared line group rows"
                : $"Shared line group row #{targets[0].RowId}";

        AddSectionRow(
            displayClass,
            detail,
            isRelated: false);

        // Each group adds its header row; collapsed non-headline groups add no property rows under
        // it.
        foreach (var group in groups)
        {
            AddGroupHeaderRow(group);
            AddPropertyRowsForGroup(targets, _resolved, _displayedClass ?? "", group, isRelated: false);
        }

        _suppressEdit = false;
    }

    // ============================================================
    // Collapsible group support
    // ============================================================

    private void AddGroupHeaderRow(ResolvedPaletteGroup group)
    {
        // Collapse precedence: headline groups are always expanded, then the collapsed set, then
        // the expanded set, then the group default; AddPropertyRowsForGroup applies the same order
        // so header and rows agree.
        string key = GroupKey(group);
        bool headline = group.IsHeadline;
        bool collapsed;
        if (headline)
        {
            collapsed = false;
        }
        else if (_collapsedGroups.Contains(key))
        {
            collapsed = true;
        }
        else if (_expandedGroups.Contains(key))
        {
            collapsed = false;
        }
        else
        {
            collapsed = group.IsCollapsedByDefault;
        }

        // Headline groups get a star prefix and the second column reads "headline"; others read
        // "(collapsed)" or nothing.
        string label = headline ? "★  " + group.Title : group.Title;

        int rowIdx = dataGridView.Rows.Add(label, headline ? "headline" : collapsed ? "(collapsed)" : "");
        var row = dataGridView.Rows[rowIdx];
        // IsGroupHeader true is what lets CellClick toggle this row; plain section rows leave it
        // false.
        row.Tag = new SectionRowBinding(
            label,
            headline ? "headline" : collapsed ? "(collapsed)" : "",
            IsRelated: false, TabId: null,
            GroupId: group.Id, IsGroupHeader: true, IsHeadline: headline);
        row.ReadOnly = true;
        row.Height = 22;
        ApplySectionRowStyle(row);
        row.Cells[0].ToolTipText = headline
            ? "Headline group — always shown expanded at the top of this tab."
            : "Click to collapse / expand group.";
        row.Cells[1].ToolTipText = "";
    }

    /// <summary>
    /// The Id serves both as collapse key and as the GroupId stored on the header, so clicks and
    /// rendering use the same key.
    /// </summary>
    private static string GroupKey(ResolvedPaletteGroup group) => group.Id;

    /// <summary>
    /// Adds rows for one palette group, skipping system-managed columns and ordering by Priority,
    /// then Order, then display name case-insensitively.
    /// </summary>
    private void AddPropertyRowsForGroup(
        IReadOnlyList<IQuickEditPropertyTarget> targets,
        ResolvedClassSettings settings,
        string className,
        ResolvedPaletteGroup group,
        bool isRelated)
    {
        if (targets.Count == 0) return;

        // Honor collapsed state for non-headline groups
        if (!group.IsHeadline)
        {
            // Collapsed groups return before any property row is built.
            string key = GroupKey(group);
            bool collapsed = _collapsedGroups.Contains(key);
            if (!collapsed && !_expandedGroups.Contains(key))
                collapsed = group.IsCollapsedByDefault;
            if (collapsed) return;
        }

        var present = targets.SelectMany(o => o.AllPropertyNames())
                            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var sorted = group.Properties
            .Where(p => !ColumnPolicy.SystemManagedColumns.Contains(p.Name))
            .OrderBy(p => p.Priority)
            .ThenBy(p => p.Order)
            .ThenBy(p => GetDisplayName(settings, p.Name, className, targets[0].Scope),
                    StringComparer.OrdinalIgnoreCase)
            .ToList();

        foreach (var prop in sorted)
        {
            string propName = prop.Name;
            // Null values count as empty, and Distinct compares ordinally. Example: "10", "10",
            // "12" give two values, so the cell shows Varies; three "10" values show "10".
            var values = targets.Select(o => o.GetProperty(propName) ?? string.Empty)
                                .Distinct().ToList();
            string displayValue = values.Count == 1 ? values[0] : Varies;

            // All rows of one group share the same targets list and settings object through their
            // bindings.
            var binding = new PropertyRowBinding(
                propName, className, targets[0].Scope, settings, targets, isRelated);
            int rowIdx = dataGridView.Rows.Add(
                GetDisplayName(binding, prop),
                displayValue);
            var row = dataGridView.Rows[rowIdx];
            row.Tag = binding;
            // The combo cell replaces Cells[1] first, so ApplyRowStyle afterwards styles and locks
            // the cell that actually stays in the row.
            MaybeInstallComboCell(row, binding, displayValue);
            ApplyRowStyle(row, binding, displayValue);
        }
    }

    // ---- Related non-graphical Plant target rows ---------------------------
    private void AddRelatedTargetRows()
    {
        // Related targets are grouped by header, class and scope, then ordered by header and class
        // ignoring case; grouping itself uses case-sensitive tuple equality.
        var groups = _objects
            .SelectMany(o => o.RelatedTargets)
            .GroupBy(t => (t.Header, t.ClassName, t.Scope))
            .OrderBy(g => g.Key.Header, StringComparer.OrdinalIgnoreCase)
            .ThenBy(g => g.Key.ClassName, StringComparer.OrdinalIgnoreCase)
            .ToList();

        foreach (var group in groups)
        {
            var targets = group.Cast<IQuickEditPropertyTarget>().ToList();
            // Example: a single target gives "ClassName #RowId"; 12 targets give "12 ClassName
            // rows".
            string detail = targets.Count == 1
                ? $"{group.Key.ClassName} #{targets[0].RowId}"
                : $"{targets.Count:n0} {group.Key.ClassName} rows";
            AddSectionRow(group.Key.Header, detail, isRelated: true);
            // Each related group resolves settings from its own class chain, so renames and
            // toggles on those rows change that class's configuration, not the displayed class's.
            var chain = ClassMembershipResolver.GetChain(group.Key.ClassName, group.Key.Scope);
            var settings = _config.Resolve(chain, group.Key.Scope);
            // Related sections list the class's Visible properties rather than palette groups.
            AddPropertyRows(targets, settings, group.Key.ClassName, isRelated: true);
        }
    }

    /// <summary>
    /// Section rows are read-only, fixed at 22 px and tagged with IsGroupHeader false, so clicking
    /// them does nothing.
    /// </summary>
    private void AddSectionRow(string title, string detail, bool isRelated)
    {
        int rowIdx = dataGridView.Rows.Add(title, detail);
        var row = dataGridView.Rows[rowIdx];
        // Tag tells click handlers this is a non-clickable section marker
        row.Tag = new SectionRowBinding(title, detail, isRelated);
        row.ReadOnly = true;
        row.Height = 22;
        ApplySectionRowStyle(row);
        row.Cells[0].ToolTipText = isRelated
            ? "Related non-graphical Plant row."
            : "Selected Plant object.";
        row.Cells[1].ToolTipText = isRelated
            ? "Properties below write to this related row."
            : "Properties below write to the selected object.";
    }

    private void ApplySectionRowStyle(DataGridViewRow row)
    {
        // Section / group headers - theme-driven, no hardcoded hex.
        row.DefaultCellStyle.BackColor = ThemeHelper.SectionHeaderBack;
        // Selection colors match the normal colors, so selecting a header shows no highlight.
        row.DefaultCellStyle.ForeColor = ThemeHelper.SectionHeaderText;
        row.DefaultCellStyle.SelectionBackColor = ThemeHelper.SectionHeaderBack;
        row.DefaultCellStyle.SelectionForeColor = ThemeHelper.SectionHeaderText;
        // A bold font is created only when the row lacks one, so repeated theme reapplies do not
        // keep allocating fonts.
        if (row.DefaultCellStyle.Font == null ||
            row.DefaultCellStyle.Font.Style != FontStyle.Bold)
        {
            row.DefaultCellStyle.Font = new Font(
                dataGridView.Font, FontStyle.Bold);
        }
        // Cell styles take precedence over the row default, so setting them too keeps the header
        // colors against any cell style set earlier.
        foreach (DataGridViewCell c in row.Cells)
        {
            c.Style.BackColor = ThemeHelper.SectionHeaderBack;
            c.Style.ForeColor = ThemeHelper.SectionHeaderText;
            c.Style.SelectionBackColor = ThemeHelper.SectionHeaderBack;
            c.Style.SelectionForeColor = ThemeHelper.SectionHeaderText;
        }
    }

    // ---- Build rows from the Visible list, per-target properties -----------
    private void AddPropertyRows(IReadOnlyList<IQuickEditPropertyTarget> targets, ResolvedClassSettings settings, string className, bool isRelated)
    {
        // Lists only Visible properties that at least one target has, matched case-insensitively,
        // sorted by display name. Example: Visible {Size, Spec, Foo} where no target has Foo
        // yields rows for Size and Spec.
        if (targets.Count == 0) return;

        // Present = union of props across all targets in the section
        var present = targets.SelectMany(o => o.AllPropertyNames())
                             .ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var propName in settings.Visible
                    .Where(p => present.Contains(p))
                    .OrderBy(p => GetDisplayName(settings, p, className, targets[0].Scope),
                             StringComparer.OrdinalIgnoreCase)
                    .ToList())
        {
            var values = targets.Select(o => o.GetProperty(propName) ?? string.Empty)
                               .Distinct().ToList();
            string displayValue = values.Count == 1 ? values[0] : Varies;

            var binding = new PropertyRowBinding(
                propName,
                className,
                targets[0].Scope,
                settings,
                targets,
                isRelated);
            int rowIdx = dataGridView.Rows.Add(
                GetDisplayName(binding),
                displayValue);
            var row = dataGridView.Rows[rowIdx];
            row.Tag = binding;

            MaybeInstallComboCell(row, binding, displayValue);
            ApplyRowStyle(row, binding, displayValue);
        }
    }

    // ---- Display name resolution -----------------------------------------
    private string GetDisplayName(string propName)
    {
        // Resolves against _resolved and the first object's class, not the displayed class.
        return GetDisplayName(_resolved, propName, _objects.FirstOrDefault()?.ClassName, _scope);
    }

    /// <summary>
    /// Lookup order: a non-empty user display name, then the class column display name from
    /// PlantClassProvider when class and scope are known, then the raw property name.
    /// </summary>
    private static string GetDisplayName(ResolvedClassSettings settings, string propName,
        string? className, ClassScope? scope)
    {
        if (settings.DisplayNames.TryGetValue(propName, out var dn) && !string.IsNullOrEmpty(dn))
            return dn;

        if (!string.IsNullOrEmpty(className) && scope.HasValue)
        {
            var colDn = PlantClassProvider.GetColumnDisplayName(scope.Value, className, propName);
            if (!string.IsNullOrEmpty(colDn))
                return colDn!;
        }

        return propName;
    }

    private static string GetDisplayName(PropertyRowBinding binding)
    {
        return GetDisplayName(binding.Settings, binding.PropertyName,
            binding.ClassName, binding.Scope);
    }

    /// <summary>
    /// A non-blank palette display name wins over user names and the class column name.
    /// </summary>
    private static string GetDisplayName(PropertyRowBinding binding, ResolvedPaletteProperty prop)
    {
        if (!string.IsNullOrWhiteSpace(prop.DisplayName))
            return prop.DisplayName!;
        return GetDisplayName(binding);
    }

    private void ConfigureQuickEditRows()
    {
        _quickEditRows.Clear();
        _quickEditIndex = 0;
    }

    private void FocusFirstQuickEditCell()
    {
        FocusQuickEditCell(0);
    }

    /// <summary>
    /// Finds the current row among the quick-edit rows, falling back to the stored index, commits,
    /// then moves on. Example: rows [3, 5, 8] with the cursor on row 5 commits and focuses row 8;
    /// on row 8 it commits and stays there.
    /// </summary>
    private bool TryHandleQuickEditEnter()
    {
        if (!_selectionQuickEditActive || _quickEditRows.Count == 0)
            return false;

        int currentRow = dataGridView.CurrentCell?.RowIndex ?? -1;
        int activeIndex = currentRow >= 0 ? _quickEditRows.IndexOf(currentRow) : _quickEditIndex;
        if (activeIndex < 0)
            activeIndex = _quickEditIndex;

        ApplyPendingEdit();

        if (activeIndex < _quickEditRows.Count - 1)
            FocusQuickEditCell(activeIndex + 1);
        else
            FocusQuickEditCell(activeIndex);
        return true;
    }

    /// <summary>
    /// Index is clamped to the list: 7 with three rows becomes 2, and -1 becomes 0. Nothing happens
    /// when the target value cell is read-only or hidden.
    /// </summary>
    private void FocusQuickEditCell(int index)
    {
        if (!_selectionQuickEditActive || _quickEditRows.Count == 0)
            return;

        _quickEditIndex = Math.Max(0, Math.Min(index, _quickEditRows.Count - 1));
        int rowIndex = _quickEditRows[_quickEditIndex];
        if (rowIndex < 0 || !IsEditableValueCell(rowIndex))
            return;

        _selectionQuickEditFocusing = true;
        try
        {
            dataGridView.Focus();
            dataGridView.CurrentCell = dataGridView.Rows[rowIndex].Cells[1];
            dataGridView.BeginEdit(selectAll: true);
            SelectEditingControlText();
        }
        finally
        {
            _selectionQuickEditFocusing = false;
        }

        // DataGridView can change focus back to the grid after BeginEdit;
        // once the edit control exists, move focus into it.
        BeginInvoke(new Action(() =>
        {
            // The deferred step checks again because the edit may have ended before this message
            // is processed.
            if (!dataGridView.IsCurrentCellInEditMode)
                return;

            var editor = dataGridView.EditingControl;
            if (editor != null && !editor.Focused)
            {
                editor.Focus();
                SelectEditingControlText();
            }
        }));
    }

    /// <summary>
    /// Lets outside code tell focus moves caused by quick edit apart from user focus changes.
    /// </summary>
    public bool IsSelectionQuickEditFocusing => _selectionQuickEditFocusing;

    /// <summary>
    /// Returns the bound property name, a plain string Tag, or null for section rows and when no
    /// valid cell is current.
    /// </summary>
    private string? CurrentPropertyName()
    {
        int rowIndex = dataGridView.CurrentCell?.RowIndex ?? -1;
        if (rowIndex < 0 || rowIndex >= dataGridView.Rows.Count)
            return null;
        return dataGridView.Rows[rowIndex].Tag is PropertyRowBinding binding
            ? binding.PropertyName
            : dataGridView.Rows[rowIndex].Tag as string;
    }

    /// <summary>
    /// Returns the first row whose string Tag or binding name matches ignoring case, or -1; when a
    /// Plant row and a related row share a name, the earlier row wins.
    /// </summary>
    private int FindRowIndex(string propName)
    {
        for (int i = 0; i < dataGridView.Rows.Count; i++)
        {
            if (dataGridView.Rows[i].Tag is string tag &&
                tag.Equals(propName, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
            if (dataGridView.Rows[i].Tag is PropertyRowBinding binding &&
                binding.PropertyName.Equals(propName, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// A value cell counts as editable only when it is both writable and visible.
    /// </summary>
    private bool IsEditableValueCell(int rowIndex)
    {
        if (rowIndex < 0 || rowIndex >= dataGridView.Rows.Count)
            return false;

        var cell = dataGridView.Rows[rowIndex].Cells[1];
        return !cell.ReadOnly && cell.Visible;
    }

    /// <summary>
    /// Selecting all text lets the first keystroke replace the whole value; other editor types are
    /// left as they are.
    /// </summary>
    private void SelectEditingControlText()
    {
        switch (dataGridView.EditingControl)
        {
            case TextBox textBox:
                textBox.SelectAll();
                break;
            case ComboBox comboBox:
                comboBox.SelectAll();
                break;
        }
    }

    // ---- ComboBoxCell injection (ColumnPolicy: only WRITABLE ValueList) -----
    private void MaybeInstallComboCell(DataGridViewRow row, string propName,
        string currentValue)
    {
        // Takes the value list from the first loaded object with a non-empty list; a text cell is
        // kept when no list exists or any object is hard read-only.
        System.Collections.Generic.IReadOnlyList<string>? valueList = null;
        foreach (var o in _objects)
        {
            var s = o.GetState(propName);
            if (s?.ValueList != null && s.ValueList.Count > 0) { valueList = s.ValueList; break; }
        }
        if (valueList == null) return;

        bool anyReadOnly = _objects.Any(o =>
        {
            var state = o.GetState(propName);
            return IsHardReadOnly(o, state);
        });
        if (anyReadOnly) return;

        var combo = new DataGridViewComboBoxCell { FlatStyle = FlatStyle.Flat, DisplayStyle = DataGridViewComboBoxDisplayStyle.DropDownButton };
        foreach (var v in valueList) combo.Items.Add(v);
        // The current value is inserted first when missing from the list, so assigning it as Value
        // is accepted. Example: a Varies row gets the Varies text as its first item.
        if (!combo.Items.Cast<object?>().Any(i =>
            string.Equals(i?.ToString(), currentValue, StringComparison.Ordinal)))
        {
            combo.Items.Insert(0, currentValue);
        }
        combo.Value = currentValue;
        combo.ToolTipText = row.Cells[1].ToolTipText;
        // Replacing the cell discards the previous cell's style, so row styling has to be applied
        // after this.
        row.Cells[1] = combo;
    }

    /// <summary>
    /// Same rule as <see cref="MaybeInstallComboCell(System.Windows.Forms.DataGridViewRow, string, string)"/>, but reads
    /// the value list from the binding's own targets.
    /// </summary>
    private void MaybeInstallComboCell(
        DataGridViewRow row,
        PropertyRowBinding binding,
        string currentValue)
    {
        // Same rule, with the value list taken from the first binding target whose state has a
        // non-empty list.
        System.Collections.Generic.IReadOnlyList<string>? valueList = null;
        foreach (var target in binding.Targets)
        {
            var state = target.GetState(binding.PropertyName);
            if (state?.ValueList is { Count: > 0 })
            {
                valueList = state.ValueList;
                break;
            }
        }
        if (valueList == null)
            return;

        // One hard read-only target anywhere keeps the plain text cell for the whole row.
        if (binding.Targets.Any(target => IsHardReadOnly(target, target.GetState(binding.PropertyName))))
            return;

        var combo = new DataGridViewComboBoxCell
        {
            FlatStyle = FlatStyle.Flat,
            DisplayStyle = DataGridViewComboBoxDisplayStyle.DropDownButton
        };
        foreach (var value in valueList)
            combo.Items.Add(value);
        if (!combo.Items.Cast<object?>().Any(i =>
            string.Equals(i?.ToString(), currentValue, StringComparison.Ordinal)))
        {
            combo.Items.Insert(0, currentValue);
        }
        combo.Value = currentValue;
        combo.ToolTipText = row.Cells[1].ToolTipText;
        row.Cells[1] = combo;
    }

    // ---- Editing control configuration -------------------------------------
    private void dataGridView_EditingControlShowing(object? sender, DataGridViewEditingControlShowingEventArgs e)
    {
        // The combo editor of a DataGridViewComboBoxCell defaults to a drop-down list; DropDown
        // lets users type values outside the list, which EnsureTypedTextAcceptedByComboCell then
        // adds.
        if (e.Control is ComboBox combo)
        {
            combo.DropDownStyle = ComboBoxStyle.DropDown;
            combo.FlatStyle = FlatStyle.Flat;
        }

        e.Control.BackColor = ThemeHelper.EditorBack;
        e.Control.ForeColor = ThemeHelper.TextColor;

        // Add the same fallback commit handlers to EVERY editor
        e.Control.LostFocus -= EditingControl_LostFocus;
        // The grid reuses editing controls between cells, so each handler is removed before being
        // added to avoid stacking duplicates.
        e.Control.LostFocus += EditingControl_LostFocus;

        // PreviewKeyDown marks Enter and Esc as input keys for the editor.
        e.Control.PreviewKeyDown -= EditingControl_PreviewKeyDown;
        e.Control.PreviewKeyDown += EditingControl_PreviewKeyDown;

        // Process Enter (commit) and Esc (cancel)
        e.Control.KeyDown -= EditingControl_KeyDown;
        e.Control.KeyDown += EditingControl_KeyDown;
    }

    /// <summary>
    /// Without this, Enter and Escape would be treated as dialog keys and never reach the editor's
    /// KeyDown.
    /// </summary>
    private void EditingControl_PreviewKeyDown(object? sender, PreviewKeyDownEventArgs e)
    {
        // Treat Enter and Esc as input keys so the editor's KeyDown sees them.
        if (e.KeyCode == Keys.Enter || e.KeyCode == Keys.Escape)
            e.IsInputKey = true;
    }

    /// <summary>
    /// Non-combo editors commit immediately when they lose focus.
    /// </summary>
    private void EditingControl_LostFocus(object? sender, EventArgs e)
    {
        // A combo box loses focus to its own dropdown list: defer the commit
        // and skip it while the dropdown, the combo or the grid holds focus.
        if (sender is ComboBox combo)
        {
            // BeginInvoke runs the check after pending focus messages, when it is clear whether
            // focus went to the dropdown, back to the combo, to the grid or elsewhere.
            BeginInvoke(new Action(() =>
            {
                if (this.IsDisposed || dataGridView is null)
                    return;
                if (!dataGridView.IsCurrentCellInEditMode)
                    return;
                if (combo.IsDisposed)
                    return;
                if (combo.DroppedDown || combo.Focused || dataGridView.Focused)
                    return;
                TryCommitPendingEdit(commitFocusedEditor: true, commitFocusedComboEditor: true);
            }));
            return;
        }

        TryCommitPendingEdit(commitFocusedEditor: true, commitFocusedComboEditor: true);
    }

    /// <summary>
    /// Handled and SuppressKeyPress keep Enter and Escape from producing a KeyPress in the editor;
    /// the actions match ProcessCmdKey.
    /// </summary>
    private void EditingControl_KeyDown(object? sender, KeyEventArgs e)
    {
        switch (e.KeyCode)
        {
            case Keys.Enter:
                e.Handled = true;
                e.SuppressKeyPress = true;
                if (TryHandleQuickEditEnter())
                    break;
                ApplyPendingEdit();
                break;
            case Keys.Escape:
                e.Handled = true;
                e.SuppressKeyPress = true;
                try { dataGridView.CancelEdit(); } catch { }
                CancelOverride();
                break;
            // Arrow keys: let the control handle them naturally
        }
    }

    private void dataGridView_MouseDown(object? sender, MouseEventArgs e)
    {
        // When editing, commit when the user clicks another cell or
        // outside the cells.
        if (!dataGridView.IsCurrentCellInEditMode || dataGridView.CurrentCell is null)
            return;

        // Clicking inside the cell being edited keeps the edit open; any other cell or empty grid
        // area commits.
        var hit = dataGridView.HitTest(e.X, e.Y);

        // Hit on a cell other than the one being edited
        bool hitOtherCell = hit.Type == DataGridViewHitTestType.Cell &&
            (hit.RowIndex != dataGridView.CurrentCell.RowIndex ||
             hit.ColumnIndex != dataGridView.CurrentCell.ColumnIndex);

        // Hit outside any cell
        bool hitElsewhere = hit.Type != DataGridViewHitTestType.Cell;

        if (!hitOtherCell && !hitElsewhere)
            return;

        TryCommitPendingEdit(commitFocusedEditor: true, commitFocusedComboEditor: true);
    }

    // ---- Cell styling ------------------------------------------------------
    private void ApplyRowStyle(DataGridViewRow row, string propName, string displayValue)
    {
        // Styles a row tagged with a plain property name using all loaded objects and _resolved.
        // The precedence is the same as the binding overload: overridden, acquired, hard read-only
        // or tag, user read-only, editable.
        var cell = row.Cells[1];
        bool overridden = _objects.Any(o => o.IsOverridden(propName));
        bool acquired = _objects.All(o => o.IsAcquired(propName));
        bool canOverride = _objects.All(o => o.CanOverride(propName));
        bool anyReadOnly = _objects.Any(o =>
        {
            var state = o.GetState(propName);
            return IsHardReadOnly(o, state);
        });
        bool userReadOnly = _resolved.ReadOnly.Contains(propName);
        bool isTag = IsTagProperty(propName);

        string? fromClass = acquired
            ? _objects.Select(o => o.GetState(propName)?.AcquiredFromClass)
                     .FirstOrDefault(c => !string.IsNullOrEmpty(c))
            : null;

        string displayName = GetDisplayName(propName);

        if (overridden)
        {
            cell.ReadOnly = userReadOnly || isTag;
            cell.Style.BackColor = ThemeHelper.OverriddenCell;
            cell.Style.ForeColor = ThemeHelper.OverriddenText;
            cell.ToolTipText = "Overridden - value differs from inherited.";
            SetPropertyCell(row, displayName, PropertyIconInfo);
        }
        else if (acquired)
        {
            // Acquired from a parent class: the schema column is owned by
            // the parent. Hard-block - ReadOnly regardless of any user
            // toggle. The user can still "Override" via the right-click
            // menu if they really want a local divergence.
            cell.ReadOnly = true;
            cell.Style.BackColor = ThemeHelper.AcquiredCell;
            cell.Style.ForeColor = ThemeHelper.AcquiredText;
            cell.ToolTipText = string.IsNullOrEmpty(fromClass)
                ? (canOverride ? "Acquired from parent class.\nRight-click -> Override property..."
                               : "Acquired from parent class and cannot be overridden.")
                : (canOverride
                    ? $"Acquired from {fromClass}.{propName}\nRight-click -> Override property..."
                    : $"Acquired from {fromClass}.{propName} and cannot be overridden.");
            SetPropertyCell(row, displayName, PropertyIconLock);
        }
        else if (anyReadOnly || isTag)
        {
            cell.ReadOnly = true;
            cell.Style.BackColor = ThemeHelper.ReadOnlyCell;
            cell.Style.ForeColor = ThemeHelper.MutedText;
            // The tooltip uses the first non-empty read-only reason found among the object states,
            // falling back to "Read-only.".
            cell.ToolTipText = isTag
                ? "Tag - double-click to assign via Plant 3D dialog."
                : _objects.Select(o => o.GetState(propName)?.ReadOnly)
                          .Select(t => t?.ToTooltip(propName))
                          .FirstOrDefault(t => !string.IsNullOrEmpty(t))
                  ?? ("Read-only.");
            SetPropertyCell(row, displayName, PropertyIconLock);
        }
        else if (userReadOnly)
        {
            cell.ReadOnly = true;
            cell.Style.BackColor = ThemeHelper.ReadOnlyCell;
            cell.Style.ForeColor = ThemeHelper.MutedText;
            cell.ToolTipText = "Marked read-only by user (right-click to allow editing).";
            SetPropertyCell(row, displayName, PropertyIconLock);
        }
        else
        {
            cell.ReadOnly = false;
            cell.Style.BackColor = ThemeHelper.Background;
            cell.Style.ForeColor = displayValue == Varies
                ? ThemeHelper.VariesColor : ThemeHelper.TextColor;
            cell.ToolTipText = string.Empty;
            SetPropertyCell(row, displayName, null);
        }
    }

    /// <summary>
    /// Precedence: overridden stays editable unless user read-only or a tag; all targets acquired
    /// locks the cell with a lock icon; any hard read-only target or a tag locks it; a user
    /// read-only mark locks it; otherwise it is editable. Example: two targets, one overridden,
    /// show the info icon and overridden colors.
    /// </summary>
    private void ApplyRowStyle(DataGridViewRow row, PropertyRowBinding binding,
        string displayValue)
    {
        var cell = row.Cells[1];
        string propName = binding.PropertyName;
        var targets = binding.Targets;

        bool overridden = targets.Any(o => o.IsOverridden(propName));
        // All() on an empty list is true, so the count check keeps an empty target list from
        // counting as acquired or overridable.
        bool acquired = targets.Count > 0 && targets.All(o => o.IsAcquired(propName));
        bool canOverride = targets.Count > 0 && targets.All(o => o.CanOverride(propName));
        bool anyReadOnly = targets.Any(o =>
        {
            var state = o.GetState(propName);
            return IsHardReadOnly(o, state);
        });
        bool userReadOnly = binding.Settings.ReadOnly.Contains(propName);
        bool isTag = IsTagProperty(propName);

        string? fromClass = acquired
            ? targets.Select(o => o.GetState(propName)?.AcquiredFromClass)
                     .FirstOrDefault(c => !string.IsNullOrEmpty(c))
            : null;

        string displayName = GetDisplayName(binding);
        // Related rows are indented by two spaces; rename and reset add the same prefix back when
        // they rewrite the label.
        if (binding.IsRelated)
            displayName = "  " + displayName;

        if (overridden)
        {
            cell.ReadOnly = userReadOnly || isTag;
            cell.Style.BackColor = ThemeHelper.OverriddenCell;
            cell.Style.ForeColor = ThemeHelper.OverriddenText;
            cell.ToolTipText = "Overridden - value differs from inherited.";
            SetPropertyCell(row, displayName, PropertyIconInfo);
        }
        else if (acquired)
        {
            cell.ReadOnly = true;
            cell.Style.BackColor = ThemeHelper.AcquiredCell;
            cell.Style.ForeColor = ThemeHelper.AcquiredText;
            cell.ToolTipText = string.IsNullOrEmpty(fromClass)
                ? (canOverride ? "Acquired from parent class.\nRight-click -> Override property..."
                               : "Acquired from parent class and cannot be overridden.")
                : (canOverride
                    ? $"Acquired from {fromClass}.{propName}\nRight-click -> Override property..."
                    : $"Acquired from {fromClass}.{propName} and cannot be overridden.");
            SetPropertyCell(row, displayName, PropertyIconLock);
        }
        else if (anyReadOnly || isTag)
        {
            cell.ReadOnly = true;
            cell.Style.BackColor = ThemeHelper.ReadOnlyCell;
            cell.Style.ForeColor = ThemeHelper.MutedText;
            cell.ToolTipText = isTag
                ? "Tag - use the Plant 3D tag command."
                : targets.Select(o => o.GetState(propName)?.ReadOnly)
                         .Select(t => t?.ToTooltip(propName))
                         .FirstOrDefault(t => !string.IsNullOrEmpty(t))
                  ?? ("Read-only.");
            SetPropertyCell(row, displayName, PropertyIconLock);
        }
        else if (userReadOnly)
        {
            cell.ReadOnly = true;
            cell.Style.BackColor = ThemeHelper.ReadOnlyCell;
            cell.Style.ForeColor = ThemeHelper.MutedText;
            cell.ToolTipText = "Marked read-only by user (right-click to allow editing).";
            SetPropertyCell(row, displayName, PropertyIconLock);
        }
        else
        {
            cell.ReadOnly = false;
            cell.Style.BackColor = ThemeHelper.Background;
            cell.Style.ForeColor = displayValue == Varies
                ? ThemeHelper.VariesColor : ThemeHelper.TextColor;
            // Editable related rows still carry this tooltip about when the related row accepts
            // edits.
            cell.ToolTipText = binding.IsRelated
                ? "The related " + binding.ClassName + " row is editable only when it has its own drawing object."
                : string.Empty;
            SetPropertyCell(row, displayName, null);
        }
    }

    /// <summary>
    /// Set the property-cell display name + icon marker (Tag of the cell[0]).
    /// The actual glyph is drawn in CellPainting. Property name value is
    /// stored separately (row.Tag) so context menu lookups by propName work.
    /// </summary>
    private static void SetPropertyCell(DataGridViewRow row, string label, string? icon)
    {
        // The label is what users see; the property name stays in row.Tag, so context-menu lookups
        // are unaffected by renames.
        row.Cells[0].Value = label;
        row.Cells[0].Tag = icon;
    }

    // ---- Re-apply per-row styles after a theme swap ----------------------
    private void ReapplyRowStyles()
    {
        // Reapplies styles so rows keep their state colors after the grid-wide theme defaults
        // change.
        foreach (DataGridViewRow row in dataGridView.Rows)
        {
            // Section headers carry a SectionRowBinding tag - re-enforce
            // the header style so theme changes do not strip the per-row
            // override set when the row was first populated.
            if (row.Tag is SectionRowBinding)
            {
                ApplySectionRowStyle(row);
                continue;
            }
            // Resolve the per-row display value for VariesColor handling
            if (row.Tag is PropertyRowBinding binding)
            {
                // Uses the cell's current text so a row showing Varies keeps the Varies color.
                string dv = row.Cells[1].Value?.ToString() ?? "";
                ApplyRowStyle(row, binding, dv);
                continue;
            }

            // Fallback for rows tagged with a plain property name.
            string propName = row.Tag?.ToString() ?? "";
            // Rows tagged with a plain name go through the overload that reads the loaded objects
            // and _resolved.
            string displayValue = row.Cells[1].Value?.ToString() ?? "";
            ApplyRowStyle(row, propName, displayValue);
        }
    }

    // ---- Tag guard --------------------------------------------------------
    private static bool IsTagProperty(string propName) =>
        propName.Equals("Tag", StringComparison.OrdinalIgnoreCase) ||
        propName.Equals("TagNo", StringComparison.OrdinalIgnoreCase) ||
        propName.Equals("Tag No", StringComparison.OrdinalIgnoreCase) ||
        propName.Equals("TagNumber", StringComparison.OrdinalIgnoreCase) ||
        propName.Equals("Tag Number", StringComparison.OrdinalIgnoreCase) ||
        propName.Equals("TagValue", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Hard read-only is decided entirely by ColumnPolicy for the target and its state.
    /// </summary>
    private static bool IsHardReadOnly(IQuickEditPropertyTarget target, PropertyState? state)
        => ColumnPolicy.IsHardReadOnlyForTarget(target, state);

    // ---- Focus-row paint refresh ----------------------------------------
    private void dataGridView_CurrentCellChanged(object? sender, EventArgs e)
    {
        // Repaint the row that just lost the focus highlight and the row that just gained it
        if (_lastActiveCellRow >= 0 && _lastActiveCellRow < dataGridView.Rows.Count)
        {
            // The highlight is drawn only on the current value cell, so the previous one must be
            // repainted to erase it.
            dataGridView.InvalidateCell(1, _lastActiveCellRow);
        }
        var now = dataGridView.CurrentCell;
        if (now is not null && now.ColumnIndex == 1)
        {
            dataGridView.InvalidateCell(1, now.RowIndex);
            // Only value-column focus is tracked; focus in the name column clears the tracked row.
            _lastActiveCellRow = now.RowIndex;
        }
        else
        {
            _lastActiveCellRow = -1;
        }
    }

    /// <summary>
    /// Column 0 gets the icon painter; column 1 gets the accent highlight only when it is the
    /// current, writable cell, and every other cell keeps default painting.
    /// </summary>
    private void dataGridView_CellPainting(object? sender, DataGridViewCellPaintingEventArgs e)
    {
        // ---- Paint property-name cell with leading icon ----
        if (e.RowIndex >= 0 && e.ColumnIndex == 0)
        {
            PaintPropertyCell(e);
            return;
        }

        // ---- Paint focus highlight on the active value cell ----
        if (e.RowIndex < 0 || e.ColumnIndex != 1)
            return;
        // Only the current cell is highlighted.
        var cur = dataGridView.CurrentCell;
        if (cur is null || cur.RowIndex != e.RowIndex || cur.ColumnIndex != e.ColumnIndex)
            return;
        var row = dataGridView.Rows[e.RowIndex];
        if (row.Cells[1].ReadOnly)
            return;  // never highlight read-only cells as input target

        // Let the default painter draw the cell content first
        e.Paint(e.ClipBounds, DataGridViewPaintParts.All
            & ~DataGridViewPaintParts.Border
            & ~DataGridViewPaintParts.Focus);

        // Paint a translucent accent fill and a 2px accent border
        if (e.Graphics is not null)
        {
            // Alpha 60 of 255 gives a fill of about 24% opacity over the cell content painted just
            // before.
            _cachedActiveFill ??= new SolidBrush(Color.FromArgb(60, ThemeHelper.ActiveCellFill));
            // Shrinking by 1 px on each side keeps the fill off the gridlines.
            e.Graphics.FillRectangle(_cachedActiveFill, Rectangle.Inflate(e.CellBounds, -1, -1));
        }
        if (e.Graphics is not null)
        {
            _cachedActiveBorderPen ??= new Pen(ThemeHelper.ActiveCellBorder, 2f);
            var rect = e.CellBounds;
            // DrawRectangle covers width + 1 and height + 1 pixels, so the size is reduced to stay
            // inside the cell.
            rect.Width  -= 1;
            rect.Height -= 1;
            e.Graphics.DrawRectangle(_cachedActiveBorderPen, rect);
        }
        // Marks the cell as painted so the grid does not draw over the highlight.
        e.Handled = true;
    }

    private void PaintPropertyCell(DataGridViewCellPaintingEventArgs e)
    {
        var cell = dataGridView.Rows[e.RowIndex].Cells[0];
        // Without an icon marker the method returns without setting Handled, so the grid paints
        // the cell normally.
        if (cell.Tag is not string iconTag)
            return;  // no icon - default painting handles the cell

        // Background, border and selection are painted by the grid; the icon and text are drawn by
        // hand below.
        e.Paint(e.CellBounds, DataGridViewPaintParts.Background
            | DataGridViewPaintParts.Border
            | DataGridViewPaintParts.SelectionBackground);

        var style = e.CellStyle ?? dataGridView.DefaultCellStyle;
        // Selected cells use the selection text color so the icon and label stay readable on the
        // selection fill.
        Color textColor = ((e.State & DataGridViewElementStates.Selected) != 0)
            ? style.SelectionForeColor
            : style.ForeColor;

        // ---- Icon glyph (square, single cell) ---------------------------
        int size = Math.Max(12, Math.Min(16, e.CellBounds.Height - 5));
        // The icon side is height - 5 clamped to 12..16 px: a 23 px row gives 16, a 15 px row
        // gives 12; it sits 4 px from the left edge, centered vertically.
        var iconRect = new Rectangle(
            e.CellBounds.Left + 4,
            e.CellBounds.Top + (e.CellBounds.Height - size) / 2,
            size, size);

        string glyph = iconTag == PropertyIconLock ? LockGlyph : InfoGlyph;
        // The font is sized in pixels at size - 2 and, like the brush, disposed after each draw.
        using (var f = new Font("Segoe MDL2 Assets", size - 2, FontStyle.Regular, GraphicsUnit.Pixel))
        using (var b = new SolidBrush(textColor))
        {
            e.Graphics?.DrawString(glyph, f, b, iconRect);
        }

        // ---- Property name text (after icon) ----
        string label = e.FormattedValue?.ToString() ?? "";
        // The label starts 4 px after the icon and is clipped with an ellipsis so long names never
        // overflow the cell.
        var textRect = new Rectangle(
            iconRect.Right + 4,
            e.CellBounds.Top,
            Math.Max(0, e.CellBounds.Right - iconRect.Right - 6),
            e.CellBounds.Height);
        TextRenderer.DrawText(e.Graphics, label, style.Font, textRect, textColor,
            TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);

        e.Handled = true;
    }

    // ---- CellBeginEdit guard ------------------------------------------------
    // Only property rows of the value column (col 1) may be edited, and
    // never a Tag property.
    private void dataGridView_CellBeginEdit(object? sender, DataGridViewCellCancelEventArgs e)
    {
        // Only value-column edits are checked; the name column is read-only at column level.
        if (e.ColumnIndex != 1) return;
        var binding = dataGridView.Rows[e.RowIndex].Tag as PropertyRowBinding;
        if (binding is null)
        {
            // Section and group header rows carry no PropertyRowBinding and are never edited.
            e.Cancel = true;
            return;
        }
        // Tag-named properties ("Tag", "TagNo", "Tag Number" and similar spellings, any case)
        // never open an editor.
        if (IsTagProperty(binding.PropertyName))
            e.Cancel = true;
    }

    // ---- CellValidating - commit override ONLY -----------------------------
    private void dataGridView_CellValidating(object? sender, DataGridViewCellValidatingEventArgs e)
    {
        // Only the row from BeginOverride is written here; FormattedValue is the editor text
        // before it is parsed into the cell.
        if (e.ColumnIndex != 1 || _pendingOverrideRow < 0)
            return;

        if (e.RowIndex != _pendingOverrideRow)
            return;

        var binding = dataGridView.Rows[e.RowIndex].Tag as PropertyRowBinding;
        if (binding is null)
            return;
        string newValue = e.FormattedValue?.ToString() ?? "";
        if (!string.IsNullOrEmpty(binding.PropertyName) && newValue != Varies)
        {
            // Writes with isOverride true, which CommitToDatabase passes to the writer and then
            // marks on each target.
            CommitToDatabase(binding, newValue, e.RowIndex, isOverride: true);
        }
        // Cleared after the attempt whether or not anything was written, ending the override mode.
        _pendingOverrideRow = -1;
    }

    // ---- CellEndEdit write ---------------------------------------------------
    // While TryCommitPendingEdit runs, record that CellEndEdit fired so the
    // explicit commit there does not write the value a second time.
    private void dataGridView_CellEndEdit(object? sender, DataGridViewCellEventArgs e)
    {
        // Recorded before the other checks so TryCommitPendingEdit skips its fallback even when
        // this handler writes nothing.
        if (_committing)
            _cellEndEditObservedDuringCommit = true;

        if (_suppressEdit || _db is null)
            return;
        if (e.ColumnIndex != 1)
            return;
        // A pending override is written by CellValidating instead.
        if (_pendingOverrideRow >= 0)
            return;

        CommitValueCellIfChanged(e.RowIndex, e.ColumnIndex, isOverride: false);
    }

    /// <summary>
    /// Shared write path for CellEndEdit and the commit fallback; it reads the committed cell
    /// value, skips section rows and Varies, and skips unchanged values when exactly one object is
    /// loaded.
    /// </summary>
    private void CommitValueCellIfChanged(int rowIndex, int columnIndex, bool isOverride)
    {
        if (_suppressEdit || _db is null || columnIndex != 1)
            return;
        if (rowIndex < 0 || rowIndex >= dataGridView.Rows.Count)
            return;
        if (_pendingOverrideRow >= 0 && !isOverride)
            return;

        var row = dataGridView.Rows[rowIndex];
        if (row.Tag is not PropertyRowBinding binding)
            return; // section or metadata marker

        string newValue = row.Cells[1].Value?.ToString() ?? "";
        if (string.IsNullOrEmpty(binding.PropertyName) || newValue == Varies)
            return;

        // Skip if the value hasn't actually changed for a single object
        string cur = _objects.Count == 1
            ? (binding.Targets[0].GetProperty(binding.PropertyName) ?? "")
            : "";
        // With several objects the comparison base is empty, so a non-empty value is always
        // written. Example: three objects all at "10", retyped as "10", are still written.
        if (_objects.Count == 1 && newValue == cur)
            return;

        CommitToDatabase(binding, newValue, rowIndex, isOverride);
    }

    // ---- Click section header -> toggle collapse --------------------------
    private void dataGridView_CellClick(object? sender, DataGridViewCellEventArgs e)
    {
        // Clicks on group header rows only: plain section rows and headline groups return, and
        // other groups flip their collapse state.
        if (e.RowIndex < 0) return;
        var tag = dataGridView.Rows[e.RowIndex].Tag;
        if (tag is not SectionRowBinding section || !section.IsGroupHeader) return;

        if (section.GroupId is null)
            return;

        // Headline groups are always expanded - ignore clicks.
        if (section.IsHeadline)
            return;

        // A key sits in at most one set; a click moves it to the other, and a first click on a key
        // in neither set puts it in the collapsed set.
        string key = section.GroupId;
        // Toggle: if currently collapsed -> expand;
        // if currently expanded -> collapse.
        if (_collapsedGroups.Contains(key))
        {
            // The grid is rebuilt so the group's rows appear or disappear under the header.
            _collapsedGroups.Remove(key);
            _expandedGroups.Add(key);
        }
        else if (_expandedGroups.Contains(key))
        {
            _expandedGroups.Remove(key);
            _collapsedGroups.Add(key);
        }
        else
        {
            // Not in either set - currently expanded via default, so collapse
            _collapsedGroups.Add(key);
        }
        PopulateGrid();
    }

    // ---- Right-click context menu -----------------------------------------
    private void dataGridView_CellMouseDown(object? sender, DataGridViewCellMouseEventArgs e)
    {
        // Right-click selects the row and moves the current cell to the read-only name column,
        // which ends any open value edit.
        if (e.Button != MouseButtons.Right || e.RowIndex < 0) return;
        dataGridView.ClearSelection();
        dataGridView.Rows[e.RowIndex].Selected = true;
        dataGridView.CurrentCell = dataGridView.Rows[e.RowIndex].Cells[0];

        // Section rows get no menu.
        if (dataGridView.Rows[e.RowIndex].Tag is not PropertyRowBinding binding) return;
        var propName = binding.PropertyName;
        if (string.IsNullOrEmpty(propName)) return;

        var menu = new ContextMenuStrip();

        bool anyReadOnly = binding.Targets.Any(o => {
            var s = o.GetState(propName);
            return IsHardReadOnly(o, s);
        });
        bool allAcquired = binding.Targets.All(o => o.IsAcquired(propName));
        bool allCanOverride = binding.Targets.All(o => o.CanOverride(propName));

        // Override is offered only when every target is acquired and overridable and none is hard
        // read-only.
        if (allAcquired && allCanOverride && !anyReadOnly)
        {
            var item = new ToolStripMenuItem("Override property...") { Font = _boldMenuFont };
            item.Click += (_, _) => BeginOverride(e.RowIndex);
            menu.Items.Add(item);
        }
        else if (binding.Targets.Any(o => o.IsOverridden(propName)))
        {
            menu.Items.Add(new ToolStripMenuItem("Overridden (was acquired)")
            {
                Enabled = false
            });
        }

        var renameItem = new ToolStripMenuItem("Rename...");
        renameItem.Click += (_, _) => RenameProperty(binding, e.RowIndex);
        menu.Items.Add(renameItem);

        // Reset appears only when the row's settings already hold a display name for this
        // property.
        if (binding.Settings.DisplayNames.ContainsKey(propName))
        {
            var resetNameItem = new ToolStripMenuItem("Reset to default name");
            resetNameItem.Click += (_, _) => ResetDisplayName(binding, e.RowIndex);
            menu.Items.Add(resetNameItem);
        }

        menu.Items.Add(new ToolStripSeparator());

        // Read-only toggle: hidden when the column is acquired (parent owns
        // it) or hard read-only, since a user toggle is meaningless there.
        // A user read-only toggle does nothing on acquired or hard read-only cells, so it is
        // hidden there.
        if (!allAcquired && !anyReadOnly)
        {
            // The label shows the action that will be taken, based on the current user read-only
            // mark.
            var userToggle = new ToolStripMenuItem(
                binding.Settings.ReadOnly.Contains(propName)
                    ? "Make editable"
                    : "Make read-only");
            userToggle.Click += (_, _) => ToggleUserReadOnly(binding, e.RowIndex);
            menu.Items.Add(userToggle);
        }

        menu.Items.Add(new ToolStripSeparator());
        // Detach this property from this class (visible list and per-class settings)
        var unpin = new ToolStripMenuItem("Remove from this class")
        {
            ForeColor = Color.Firebrick
        };
        // Removing the property rewrites configuration and rebuilds the whole grid.
        unpin.Click += (_, _) => UnpinFromCurrentClass(binding);
        menu.Items.Add(unpin);

        menu.Show(dataGridView, dataGridView.PointToClient(Cursor.Position));
    }

    // ---- Override flow ----------------------------------------------------
    private void BeginOverride(int rowIndex)
    {
        // Unlocks the acquired cell and opens its editor; the write happens in CellValidating, and
        // Escape relocks the cell through CancelOverride.
        var cell = dataGridView.Rows[rowIndex].Cells[1];
        cell.ReadOnly = false;
        _pendingOverrideRow = rowIndex;
        dataGridView.CurrentCell = cell;
        dataGridView.BeginEdit(selectAll: true);
    }

    private void CancelOverride()
    {
        // The cancelled override leaves its acquired cell locked again.
        if (_pendingOverrideRow >= 0 && dataGridView.CurrentCell?.RowIndex == _pendingOverrideRow)
            dataGridView.CurrentCell.ReadOnly = true;
        // Cleared even when the current cell moved away, so later edits go through the normal
        // path.
        _pendingOverrideRow = -1;
    }

    // ---- Rename in per-class DisplayNames ---------------------------------
    private void RenameProperty(string propName, int rowIndex)
    {
        // Writes the name to the displayed class's settings, saves and mirrors it in _resolved;
        // InputBox returns an empty string on cancel, which leaves the name unchanged.
        string current = GetDisplayName(propName);
        string? input = Microsoft.VisualBasic.Interaction.InputBox(
            "Display name:", "Rename Property", current);
        if (string.IsNullOrWhiteSpace(input)) return;

        if (_scope == null || _displayedClass == null) return;

        _config.For(_scope.Value).GetOrAdd(_displayedClass).DisplayNames[propName] = input.Trim();
        ConfigStore.SaveForDocument(AcadApp.Application.DocumentManager.MdiActiveDocument, _config);
        _resolved.DisplayNames[propName] = input.Trim();
        dataGridView.Rows[rowIndex].Cells[0].Value = input.Trim();
        ApplyRowStyle(dataGridView.Rows[rowIndex], propName,
            dataGridView.Rows[rowIndex].Cells[1].Value?.ToString() ?? "");
    }

    /// <summary>
    /// Stores the trimmed name under the binding's own class and scope, then updates the binding's
    /// shared settings so other rows built from them pick up the name when restyled.
    /// </summary>
    private void RenameProperty(PropertyRowBinding binding, int rowIndex)
    {
        var propName = binding.PropertyName;
        var current = GetDisplayName(binding);
        var input = Microsoft.VisualBasic.Interaction.InputBox(
            "Display name:", "Rename Property", current);
        if (string.IsNullOrWhiteSpace(input)) return;

        _config.For(binding.Scope)
            .GetOrAdd(binding.ClassName)
            .DisplayNames[propName] = input.Trim();
        ConfigStore.SaveForDocument(AcadApp.Application.DocumentManager.MdiActiveDocument, _config);
        binding.Settings.DisplayNames[propName] = input.Trim();
        dataGridView.Rows[rowIndex].Cells[0].Value = (binding.IsRelated ? "  " : "") + input.Trim();
        ApplyRowStyle(dataGridView.Rows[rowIndex], binding,
            dataGridView.Rows[rowIndex].Cells[1].Value?.ToString() ?? "");
    }

    /// <summary>
    /// Removing the entry makes GetDisplayName fall back to the class column name or raw name; the
    /// cell shows the raw name until rows are rebuilt.
    /// </summary>
    private void ResetDisplayName(string propName, int rowIndex)
    {
        if (_scope == null || _displayedClass == null) return;
        _config.For(_scope.Value).GetOrAdd(_displayedClass).DisplayNames.Remove(propName);
        ConfigStore.SaveForDocument(AcadApp.Application.DocumentManager.MdiActiveDocument, _config);
        _resolved.DisplayNames.Remove(propName);
        dataGridView.Rows[rowIndex].Cells[0].Value = propName;
        ApplyRowStyle(dataGridView.Rows[rowIndex], propName,
            dataGridView.Rows[rowIndex].Cells[1].Value?.ToString() ?? "");
    }

    /// <summary>
    /// Reset for bound rows writes to the binding's class and keeps the related indent.
    /// </summary>
    private void ResetDisplayName(PropertyRowBinding binding, int rowIndex)
    {
        var propName = binding.PropertyName;
        _config.For(binding.Scope)
            .GetOrAdd(binding.ClassName)
            .DisplayNames.Remove(propName);
        ConfigStore.SaveForDocument(AcadApp.Application.DocumentManager.MdiActiveDocument, _config);
        binding.Settings.DisplayNames.Remove(propName);
        dataGridView.Rows[rowIndex].Cells[0].Value =
            (binding.IsRelated ? "  " : "") + propName;
        ApplyRowStyle(dataGridView.Rows[rowIndex], binding,
            dataGridView.Rows[rowIndex].Cells[1].Value?.ToString() ?? "");
    }

    // ---- Toggle read-only -------------------------------------------------
    private void ToggleUserReadOnly(string propName, int rowIndex)
    {
        // Removes every case-insensitive match when marked, otherwise appends the name, then saves
        // and restyles the row.
        if (_scope == null || _displayedClass == null) return;
        var cs = _config.For(_scope.Value).GetOrAdd(_displayedClass);
        if (cs.ReadOnly.Any(p => p.Equals(propName, StringComparison.OrdinalIgnoreCase)))
        {
            cs.ReadOnly.RemoveAll(p => p.Equals(propName, StringComparison.OrdinalIgnoreCase));
            _resolved.ReadOnly.Remove(propName);
        }
        else
        {
            cs.ReadOnly.Add(propName);
            _resolved.ReadOnly.Add(propName);
        }
        ConfigStore.SaveForDocument(AcadApp.Application.DocumentManager.MdiActiveDocument, _config);
        ApplyRowStyle(dataGridView.Rows[rowIndex], propName,
            dataGridView.Rows[rowIndex].Cells[1].Value?.ToString() ?? "");
    }

    /// <summary>
    /// The toggle applies to the binding's own class and its shared resolved settings, so the
    /// change follows the row that was clicked.
    /// </summary>
    private void ToggleUserReadOnly(PropertyRowBinding binding, int rowIndex)
    {
        var propName = binding.PropertyName;
        var cs = _config.For(binding.Scope).GetOrAdd(binding.ClassName);
        if (cs.ReadOnly.Any(p => p.Equals(propName, StringComparison.OrdinalIgnoreCase)))
        {
            cs.ReadOnly.RemoveAll(p => p.Equals(propName, StringComparison.OrdinalIgnoreCase));
            binding.Settings.ReadOnly.Remove(propName);
        }
        else
        {
            cs.ReadOnly.Add(propName);
            binding.Settings.ReadOnly.Add(propName);
        }
        ConfigStore.SaveForDocument(AcadApp.Application.DocumentManager.MdiActiveDocument, _config);
        ApplyRowStyle(dataGridView.Rows[rowIndex], binding,
            dataGridView.Rows[rowIndex].Cells[1].Value?.ToString() ?? "");
    }

    // ---- Unpin from current class -----------------------------------------
    private void UnpinFromCurrentClass(string propName)
    {
        // Drops the property from the displayed class's Visible, ReadOnly and DisplayNames, saves,
        // and re-resolves everything from _classChain before rebuilding.
        if (_scope == null || _displayedClass == null) return;
        var cs = _config.For(_scope.Value).GetOrAdd(_displayedClass);
        cs.Visible.RemoveAll(p => p.Equals(propName, StringComparison.OrdinalIgnoreCase));
        cs.ReadOnly.RemoveAll(p => p.Equals(propName, StringComparison.OrdinalIgnoreCase));
        cs.DisplayNames.Remove(propName);
        ConfigStore.SaveForDocument(AcadApp.Application.DocumentManager.MdiActiveDocument, _config);

        _resolved = _config.Resolve(_classChain, _scope.Value);
        _palette = _scope is not null
            ? _config.ResolvePalette(_classChain, _scope.Value)
            : new ResolvedPalette();
        RebuildTabs();
        PopulateGrid();
        UpdateConfigureButton();
        UpdateContentState();
    }

    /// <summary>
    /// Edits the binding's class, but the Plant settings and palette are still re-resolved from
    /// _classChain; related rows resolve their own settings again in the rebuild.
    /// </summary>
    private void UnpinFromCurrentClass(PropertyRowBinding binding)
    {
        var propName = binding.PropertyName;
        var cs = _config.For(binding.Scope).GetOrAdd(binding.ClassName);
        cs.Visible.RemoveAll(p => p.Equals(propName, StringComparison.OrdinalIgnoreCase));
        cs.ReadOnly.RemoveAll(p => p.Equals(propName, StringComparison.OrdinalIgnoreCase));
        cs.DisplayNames.Remove(propName);
        ConfigStore.SaveForDocument(AcadApp.Application.DocumentManager.MdiActiveDocument, _config);

        _resolved = _scope.HasValue ? _config.Resolve(_classChain, _scope.Value) : new ResolvedClassSettings();
        _palette = _scope.HasValue
            ? _config.ResolvePalette(_classChain, _scope.Value)
            : new ResolvedPalette();
        RebuildTabs();
        PopulateGrid();
        UpdateConfigureButton();
        UpdateContentState();
    }

    // ---- DB write ---------------------------------------------------------
    private void CommitToDatabase(string propName, string newValue, int rowIndex,
        bool isOverride)
    {
        // Modeless palette code must lock the document before writing; the lock and the
        // transaction are released when the method exits.
        using var docLock = AcadApp.Application.DocumentManager.MdiActiveDocument?.LockDocument();
        using var tr = _db!.TransactionManager.StartTransaction();
        try
        {
            // One write per distinct storage target, so objects sharing a row are written once.
            foreach (var o in DistinctWriteTargets(_objects))
            {
                var names = new System.Collections.Specialized.StringCollection { propName };
                var values = new System.Collections.Specialized.StringCollection { newValue };
                DrawingLinkedPropertyWriter.SetProperties(o, names, values, isOverride);
            }

            tr.Commit();

            // In-memory values are updated only after a successful commit, so a failed write
            // leaves the cached values as they were.
            foreach (var o in _objects)
            {
                o.SetProperty(propName, newValue);
                if (isOverride) o.MarkOverridden(propName);
            }

            ApplyRowStyle(dataGridView.Rows[rowIndex], propName, newValue);
        }
        catch (System.Exception ex)
        {
            tr.Abort();
            ShowWriteErrorAndRefresh(propName, ex);
        }
    }

    /// <summary>
    /// Shared entry for Enter and Apply; it relies on TryCommitPendingEdit's guards.
    /// </summary>
    private void ApplyPendingEdit()
        => TryCommitPendingEdit();

    // ---- Apply button -------------------------------------------------------
    private void btnApply_Click(object? sender, EventArgs e)
        => ApplyPendingEdit();

    /// <summary>
    /// Public entry point for the top-level ribbon button.
    /// </summary>
    public void OpenPropertySelectionDialog()
    {
        // Without a scope no class settings exist, so the user is told to select an object first.
        if (!_scope.HasValue)
        {
            MessageBox.Show("No selection scope yet - select a Plant 3D / P&ID object first.",
                "Quick Edit", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        using var dlg = new PropertySelectionDialog(_config, _scope.Value, _objects);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;

        // The dialog returns a whole new configuration, which replaces the current one, is saved,
        // and is resolved again.
        _config = dlg.UpdatedConfig;
        ConfigStore.SaveForDocument(AcadApp.Application.DocumentManager.MdiActiveDocument, _config);
        _resolved = _config.Resolve(_classChain, _scope.Value);
        _palette = _config.ResolvePalette(_classChain, _scope.Value);

        RebuildTabs();
        PopulateGrid();
        UpdateConfigureButton();
        UpdateContentState();
    }

    /// <summary>
    /// Writes one value to every distinct storage target of the binding, commits, then updates each
    /// target's cached value, marks overrides and restyles the row with the new value, which clears
    /// the Varies color.
    /// </summary>
    private void CommitToDatabase(PropertyRowBinding binding, string newValue, int rowIndex, bool isOverride)
    {
        using var docLock = AcadApp.Application.DocumentManager.MdiActiveDocument?.LockDocument();
        using var tr = _db!.TransactionManager.StartTransaction();
        string propName = binding.PropertyName;
        try
        {
            foreach (var o in DistinctWriteTargets(binding.Targets))
            {
                var names = new System.Collections.Specialized.StringCollection { propName };
                var values = new System.Collections.Specialized.StringCollection { newValue };
                DrawingLinkedPropertyWriter.SetProperties(o, names, values, isOverride);
            }

            tr.Commit();

            foreach (var o in binding.Targets)
            {
                o.SetProperty(propName, newValue);
                if (isOverride) o.MarkOverridden(propName);
            }

            ApplyRowStyle(dataGridView.Rows[rowIndex], binding, newValue);
        }
        catch (System.Exception ex)
        {
            tr.Abort();
            ShowWriteErrorAndRefresh(propName, ex);
        }
    }

    /// <summary>
    /// The flag blocks TryCommitPendingEdit while the modal dialog moves focus, so focus events
    /// cannot retry the failed write or open a second dialog.
    /// </summary>
    private void ShowWriteErrorAndRefresh(string propName, Exception exception)
    {
        _showingWriteError = true;
        try
        {
            MessageBox.Show(this,
                "Could not update \"" + propName + "\":\n\n" + exception.Message,
                "Quick Edit - Write Error",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
        finally
        {
            _showingWriteError = false;
        }

        // When the write throws before the commit, cached values were never changed, so the
        // rebuilt grid shows the values from before the edit.
        QueueGridRefresh();
    }

    /// <summary>
    /// BeginInvoke defers the rebuild until the current grid event has unwound, so rows are not
    /// cleared inside the grid's own edit handling.
    /// </summary>
    private void QueueGridRefresh()
    {
        if (_gridRefreshPending || IsDisposed || Disposing)
            return;

        _gridRefreshPending = true;
        BeginInvoke(new Action(() =>
        {
            // Cleared before the disposal check so a later refresh request is accepted again.
            _gridRefreshPending = false;
            if (IsDisposed || Disposing)
                return;
            PopulateGrid();
        }));
    }

    /// <summary>
    /// Targets that write by row id are keyed on manager plus RowId, others on manager plus object
    /// handle. Example: two objects sharing row 42 produce one write; the unused key fields are
    /// fixed at -1 or 0 so they never split a group.
    /// </summary>
    private static IEnumerable<IQuickEditPropertyTarget> DistinctWriteTargets(
        IEnumerable<IQuickEditPropertyTarget> targets)
        => targets.DistinctBy(target => new WriteTargetKey(
            target.Dlm,
            target.WritesByRowId ? target.RowId : -1,
            target.WritesByRowId ? 0 : target.ObjectId.Handle.Value,
            target.WritesByRowId));

    /// <summary>
    /// Tag for section and group header rows; IsGroupHeader, GroupId and IsHeadline drive collapse
    /// handling in CellClick.
    /// </summary>
    private sealed record SectionRowBinding(
        string Title,
        string Detail,
        bool IsRelated,
        string? TabId = null,
        string? GroupId = null,
        bool IsGroupHeader = false,
        bool IsHeadline = false);

    /// <summary>
    /// Tag for editable property rows; Settings and Targets are shared references, so changes
    /// through one binding are seen by every row built from the same section.
    /// </summary>
    private sealed record PropertyRowBinding(
        string PropertyName,
        string ClassName,
        ClassScope Scope,
        ResolvedClassSettings Settings,
        IReadOnlyList<IQuickEditPropertyTarget> Targets,
        bool IsRelated);

    /// <summary>
    /// Value-equality key for DistinctWriteTargets; equal fields mean one physical write.
    /// </summary>
    private sealed record WriteTargetKey(
        Autodesk.ProcessPower.DataLinks.DataLinksManager Dlm,
        int RowId,
        long ObjectHandle,
        bool WritesByRowId);

    private void btnConfigure_Click(object? sender, EventArgs e)
        => OpenPropertySelectionDialog();

    /// <summary>
    /// Asks the selection monitor to update now instead of waiting for a selection change.
    /// </summary>
    private void btnReload_Click(object? sender, EventArgs e)
        => SelectionMonitor.ForceUpdate();

    /// <summary>
    /// Saves the choice and shows or hides Reload together with the status layout.
    /// </summary>
    private void chkManualReload_CheckedChanged(object? sender, EventArgs e)
    {
        SettingsManager.SaveManualReload(chkManualReload.Checked);
        UpdateReloadButtonVisibility();
    }

    private void chkPickAddZero_CheckedChanged(object? sender, EventArgs e)
    {
        SettingsManager.SavePickAddZero(chkPickAddZero.Checked);
        ApplyPickAddPreference();
    }

    /// <summary>
    /// PICKADD is 0 when checked and 2 when cleared; it is passed as a short because AutoCAD
    /// expects the integer system variable boxed as Int16. A failure is only traced.
    /// </summary>
    public void ApplyPickAddPreference()
    {
        try
        {
            Application.SetSystemVariable(
                "PICKADD",
                (short)(chkPickAddZero.Checked ? 0 : 2));
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.WriteLine(
                "Plant3DQuickEdit: Failed to set PICKADD — " + ex.Message);
        }
    }

    /// <summary>
    /// Other system variable changes are ignored.
    /// </summary>
    private void OnSystemVariableChanged(object? sender, Autodesk.AutoCAD.ApplicationServices.SystemVariableChangedEventArgs e)
    {
        // React only to the AutoCAD Color Theme variable.
        if (string.Equals(e.Name, "COLORTHEME", StringComparison.OrdinalIgnoreCase))
            ApplyTheme();
    }

    // ---- WinForms designer ------------------------------------------------
    private void InitializeComponent()
    {
        this.components = new System.ComponentModel.Container();
        this.panelStatus = new System.Windows.Forms.Panel();
        this.lblStatusPrefix = new System.Windows.Forms.Label();
        this.lblStatus = new System.Windows.Forms.Label();
        this.panelClassHeader = new System.Windows.Forms.Panel();
        this.lblClassName = new System.Windows.Forms.Label();
        this.lblClassChain = new System.Windows.Forms.Label();
        this.panelTabs = new System.Windows.Forms.Panel();
        this.lblPlaceholder = new System.Windows.Forms.Label();
        this.panelEmptyState = new System.Windows.Forms.Panel();
        this.emptyStateLayout = new System.Windows.Forms.TableLayoutPanel();
        this.lblEmptyStateTitle = new System.Windows.Forms.Label();
        this.lblEmptyStateBody = new System.Windows.Forms.Label();
        this.btnEmptyStateConfigure = new System.Windows.Forms.Button();
        this.dataGridView = new System.Windows.Forms.DataGridView();
        this.colProperty = new System.Windows.Forms.DataGridViewTextBoxColumn();
        this.colValue = new System.Windows.Forms.DataGridViewTextBoxColumn();
        this.panelBottom = new System.Windows.Forms.Panel();
        this.btnConfigure = new System.Windows.Forms.Button();
        this.btnApply = new System.Windows.Forms.Button();
        this.btnReload = new System.Windows.Forms.Button();
        this.chkManualReload = new System.Windows.Forms.CheckBox();
        this.chkPickAddZero = new System.Windows.Forms.CheckBox();
        this.toolTip = new System.Windows.Forms.ToolTip(this.components);

        ((System.ComponentModel.ISupportInitialize)dataGridView).BeginInit();
        panelStatus.SuspendLayout();
        panelClassHeader.SuspendLayout();
        panelBottom.SuspendLayout();
        panelEmptyState.SuspendLayout();
        emptyStateLayout.SuspendLayout();
        SuspendLayout();

        // ---- panelStatus -----------------------------------------------
        panelStatus.Dock = DockStyle.Top;
        panelStatus.Height = 32;
        panelStatus.Name = "panelStatus";
        panelStatus.Padding = new System.Windows.Forms.Padding(6, 4, 6, 4);
        panelStatus.Controls.Add(btnReload);
        panelStatus.Controls.Add(btnApply);
        panelStatus.Controls.Add(btnConfigure);
        panelStatus.Controls.Add(lblStatus);
        panelStatus.Controls.Add(lblStatusPrefix);

        lblStatusPrefix.AutoSize = true;
        lblStatusPrefix.Location = new System.Drawing.Point(8, 8);
        lblStatusPrefix.Font = new Font("Segoe UI", 8.5f);
        lblStatusPrefix.Text = "Quick Property";
        lblStatusPrefix.Name = "lblStatusPrefix";

        lblStatus.AutoSize = true;
        lblStatus.Location = new System.Drawing.Point(104, 8);
        lblStatus.Font = new System.Drawing.Font("Segoe UI", 8.5f, FontStyle.Bold);
        lblStatus.Text = "none";
        lblStatus.Name = "lblStatus";

        btnConfigure.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        btnConfigure.Location = new Point(176, 4);
        btnConfigure.Size = new Size(96, 24);
        btnConfigure.Name = "btnConfigure";
        btnConfigure.Text = "Properties";
        btnConfigure.Font = new System.Drawing.Font("Segoe UI Semibold", 8.5f, FontStyle.Bold);
        btnConfigure.FlatStyle = FlatStyle.Flat;
        btnConfigure.Click += btnConfigure_Click;
        toolTip.SetToolTip(btnConfigure,
            "Choose which properties are shown for the selected Plant 3D class or family.");

        btnApply.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        btnApply.Location = new Point(276, 4);
        btnApply.Size = new Size(58, 24);
        btnApply.Name = "btnApply";
        btnApply.Text = "Apply";
        btnApply.FlatStyle = FlatStyle.Flat;
        btnApply.Click += btnApply_Click;

        btnReload.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        btnReload.Location = new Point(338, 4);
        btnReload.Size = new Size(64, 24);
        btnReload.Name = "btnReload";
        btnReload.Text = "Reload";
        btnReload.FlatStyle = FlatStyle.Flat;
        btnReload.Visible = false;
        btnReload.Click += btnReload_Click;

        // ---- panelClassHeader ------------------------------------------
        panelClassHeader.Dock = DockStyle.Top;
        panelClassHeader.Height = 38;
        panelClassHeader.Padding = new System.Windows.Forms.Padding(8, 3, 8, 3);
        panelClassHeader.Name = "panelClassHeader";
        panelClassHeader.Controls.Add(lblClassChain);
        panelClassHeader.Controls.Add(lblClassName);

        lblClassName.Dock = DockStyle.Top;
        lblClassName.Height = 19;
        lblClassName.Font = new System.Drawing.Font("Segoe UI Semibold", 9.5f, FontStyle.Bold);
        lblClassName.Text = "-";
        lblClassName.Name = "lblClassName";

        lblClassChain.Dock = DockStyle.Bottom;
        lblClassChain.Height = 14;
        lblClassChain.Font = new System.Drawing.Font("Segoe UI", 7.5f);
        lblClassChain.Text = "";
        lblClassChain.Name = "lblClassChain";

        // ---- panelTabs -------------------------------------------------
        panelTabs.Dock = DockStyle.Top;
        panelTabs.Height = 28;
        panelTabs.Name = "panelTabs";
        panelTabs.BackColor = Color.FromArgb(240, 240, 240);
        panelTabs.Visible = false;

        // ---- lblPlaceholder --------------------------------------------
        lblPlaceholder.Dock = DockStyle.Fill;
        lblPlaceholder.TextAlign = ContentAlignment.MiddleCenter;
        lblPlaceholder.Font = new System.Drawing.Font("Segoe UI", 9f);
        lblPlaceholder.Text = "Select Plant 3D / P&ID objects in the drawing.\n\nType QEDIT to load them, or clear Manual reload\nto update automatically on selection.";
        lblPlaceholder.Name = "lblPlaceholder";

        // ---- empty onboarding prompt ------------------------------------
        panelEmptyState.Dock = DockStyle.Fill;
        panelEmptyState.Name = "panelEmptyState";
        panelEmptyState.Padding = new System.Windows.Forms.Padding(16);
        panelEmptyState.Visible = false;
        panelEmptyState.Controls.Add(emptyStateLayout);

        emptyStateLayout.Dock = DockStyle.Fill;
        emptyStateLayout.Name = "emptyStateLayout";
        emptyStateLayout.ColumnCount = 1;
        emptyStateLayout.RowCount = 5;
        emptyStateLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        emptyStateLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
        emptyStateLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        emptyStateLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        emptyStateLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        emptyStateLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
        emptyStateLayout.Controls.Add(lblEmptyStateTitle, 0, 1);
        emptyStateLayout.Controls.Add(lblEmptyStateBody, 0, 2);
        emptyStateLayout.Controls.Add(btnEmptyStateConfigure, 0, 3);

        lblEmptyStateTitle.AutoSize = true;
        lblEmptyStateTitle.Anchor = AnchorStyles.None;
        lblEmptyStateTitle.Font = new Font("Segoe UI Semibold", 11f, FontStyle.Bold);
        lblEmptyStateTitle.Margin = new Padding(6, 0, 6, 6);
        lblEmptyStateTitle.Name = "lblEmptyStateTitle";
        lblEmptyStateTitle.Text = "No properties selected";
        lblEmptyStateTitle.TextAlign = ContentAlignment.MiddleCenter;

        lblEmptyStateBody.AutoSize = true;
        lblEmptyStateBody.Anchor = AnchorStyles.None;
        lblEmptyStateBody.Font = new Font("Segoe UI", 9f);
        lblEmptyStateBody.Margin = new Padding(6, 0, 6, 14);
        lblEmptyStateBody.MaximumSize = new Size(340, 0);
        lblEmptyStateBody.Name = "lblEmptyStateBody";
        lblEmptyStateBody.Text = "Choose which properties should appear for the active selection.";
        lblEmptyStateBody.TextAlign = ContentAlignment.MiddleCenter;

        btnEmptyStateConfigure.Anchor = AnchorStyles.None;
        btnEmptyStateConfigure.AutoSize = true;
        btnEmptyStateConfigure.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        btnEmptyStateConfigure.Font = new Font("Segoe UI Semibold", 9f, FontStyle.Bold);
        btnEmptyStateConfigure.MinimumSize = new Size(132, 32);
        btnEmptyStateConfigure.Padding = new Padding(8, 2, 8, 2);
        btnEmptyStateConfigure.Name = "btnEmptyStateConfigure";
        btnEmptyStateConfigure.Text = "Choose properties";
        btnEmptyStateConfigure.FlatStyle = FlatStyle.Flat;
        btnEmptyStateConfigure.Click += btnConfigure_Click;
        toolTip.SetToolTip(btnEmptyStateConfigure,
            "Open property setup for the selected Plant 3D class or family.");

        // ---- dataGridView ----------------------------------------------
        dataGridView.Dock = DockStyle.Fill;
        dataGridView.Name = "dataGridView";
        dataGridView.AllowUserToAddRows = false;
        dataGridView.AllowUserToDeleteRows = false;
        dataGridView.AllowUserToResizeRows = false;
        dataGridView.RowHeadersVisible = false;
        dataGridView.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        dataGridView.ColumnHeadersVisible = false;
        dataGridView.RowTemplate.Height = 23;
        DataGridViewExtensions.DoubleBuffered(dataGridView, true);
        dataGridView.SelectionMode = DataGridViewSelectionMode.CellSelect;
        dataGridView.EditMode = DataGridViewEditMode.EditOnEnter;
        dataGridView.MultiSelect = false;
        dataGridView.EnableHeadersVisualStyles = false;
        dataGridView.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        dataGridView.BorderStyle = BorderStyle.None;
        dataGridView.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            colProperty, colValue});
        dataGridView.CellBeginEdit += dataGridView_CellBeginEdit;
        dataGridView.CellValidating += dataGridView_CellValidating;
        dataGridView.CellEndEdit += dataGridView_CellEndEdit;
        dataGridView.CellMouseDown += dataGridView_CellMouseDown;
        dataGridView.CellClick += dataGridView_CellClick;
        // DataGridView editing code can throw inside reentrant event handlers
        // (PopulateGrid during CellEndEdit, etc.).
        dataGridView.DataError += (_, e) => { e.ThrowException = false; };
        dataGridView.MouseDown += dataGridView_MouseDown;
        dataGridView.CellPainting += dataGridView_CellPainting;
        dataGridView.EditingControlShowing += dataGridView_EditingControlShowing;
        dataGridView.CurrentCellChanged += dataGridView_CurrentCellChanged;
        dataGridView.Leave += (_, _) => TryCommitPendingEdit();

        colProperty.HeaderText = "Property";
        colProperty.Name = "colProperty";
        colProperty.ReadOnly = true;
        colProperty.FillWeight = 48F;
        colValue.HeaderText = "Value";
        colValue.Name = "colValue";
        colValue.FillWeight = 52F;

        // ---- panelBottom -----------------------------------------------
        panelBottom.Dock = DockStyle.Bottom;
        panelBottom.Height = 30;
        panelBottom.Name = "panelBottom";
        panelBottom.Controls.Add(chkManualReload);
        panelBottom.Controls.Add(chkPickAddZero);

        chkManualReload.AutoSize = true;
        chkManualReload.Location = new System.Drawing.Point(8, 7);
        chkManualReload.Name = "chkManualReload";
        chkManualReload.Text = "Manual reload";
        chkManualReload.Font = new System.Drawing.Font("Segoe UI", 8.5f);
        chkManualReload.CheckedChanged += chkManualReload_CheckedChanged;

        chkPickAddZero.AutoSize = true;
        chkPickAddZero.Location = new System.Drawing.Point(124, 7);
        chkPickAddZero.Name = "chkPickAddZero";
        chkPickAddZero.Text = "PICKADD = 0";
        chkPickAddZero.Font = new System.Drawing.Font("Segoe UI", 8.5f);
        chkPickAddZero.CheckedChanged += chkPickAddZero_CheckedChanged;
        toolTip.SetToolTip(chkPickAddZero,
            "Select one object at a time. Clear this option to restore additive selection (PICKADD = 2).");

        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        Dock = DockStyle.Fill;
        Name = "QuickEditPalette";
        Controls.Add(dataGridView);
        Controls.Add(lblPlaceholder);
        Controls.Add(panelEmptyState);
        Controls.Add(panelTabs);
        Controls.Add(panelClassHeader);
        Controls.Add(panelStatus);
        Controls.Add(panelBottom);

        ((System.ComponentModel.ISupportInitialize)dataGridView).EndInit();
        panelStatus.ResumeLayout(false);
        panelStatus.PerformLayout();
        panelClassHeader.ResumeLayout(false);
        panelBottom.ResumeLayout(false);
        panelBottom.PerformLayout();
        panelEmptyState.ResumeLayout(false);
        emptyStateLayout.ResumeLayout(false);
        emptyStateLayout.PerformLayout();
        ResumeLayout(false);
    }
}
