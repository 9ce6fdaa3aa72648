/*
 * Loads and validates up to three data sources in this window: A and B are required and C is
 * optional. Load / Refresh gets only metadata through LoadCurrentSources and LoadMetadataDataSet,
 * then fills the class trees, key combos and preview grids. Validate first loads rows through
 * EnsureValidationRowsLoaded, BuildRowLoadRequest and LoadRowsDataSet, then filters each side and
 * passes them to ValidationEngine.Validate. The handlers share the _dataA/_dataB/_dataC fields,
 * _mappings, _resultColumns, the in-memory metadata and row caches, and
 * _bypassPersistentRowCacheForNextRowLoads, which a forced metadata refresh sets and the next row
 * load clears. View mode hides the setup area so the results fill the window, and exiting view
 * mode restores it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Plant3DDataValidator.Core;
using Plant3DDataValidator.Models;

namespace Plant3DDataValidator.UI;

public partial class DataValidatorWindow : UserControl
{
    /// <summary>
    /// Returns false for a null data set or a blank field name; otherwise it matches field names
    /// ignoring case, so "Tag" finds "TAG".
    /// </summary>
    private static bool ContainsField(ValidationDataSet? dataSet, string field)
        => dataSet != null
           && !string.IsNullOrWhiteSpace(field)
           && dataSet.Fields.Contains(field, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Collapses the setup header, tabs and splitter, and sets their rows to zero height so the
    /// results row takes all of the star space.
    /// </summary>
    private void EnterViewMode(ValidatorViewEntry entry)
    {
        ConfigurationHeader.Visibility = Visibility.Collapsed;
        SetupTabs.Visibility = Visibility.Collapsed;
        SetupSplitter.Visibility = Visibility.Collapsed;
        SetupRow.Height = new GridLength(0);
        SetupSplitterRow.Height = new GridLength(0);
        ResultsRow.Height = new GridLength(1, GridUnitType.Star);
        ViewModeHeader.Visibility = Visibility.Visible;
        ActiveViewTitle.Text = entry.Name;
        // The subtitle is the entry's origin label followed by fixed text.
        ActiveViewSubtitle.Text = entry.OriginLabel + " validator view - validation preview";
    }

    /// <summary>
    /// Reverses EnterViewMode: setup and results share the height 2:3, with a fixed 5-unit splitter
    /// row between them.
    /// </summary>
    private void ExitViewMode()
    {
        ViewModeHeader.Visibility = Visibility.Collapsed;
        ConfigurationHeader.Visibility = Visibility.Visible;
        SetupTabs.Visibility = Visibility.Visible;
        SetupSplitter.Visibility = Visibility.Visible;
        SetupRow.Height = new GridLength(2, GridUnitType.Star);
        SetupSplitterRow.Height = new GridLength(5);
        ResultsRow.Height = new GridLength(3, GridUnitType.Star);
    }

    private void RefreshActiveView_Click(object sender, RoutedEventArgs e)
    {
        // Nothing happens when no saved view is active.
        if (_activeViewEntry == null)
        {
            return;
        }

        RunValidatorView(_activeViewEntry);
    }

    private void ChooseAnotherView_Click(object sender, RoutedEventArgs e)
    {
        ExitViewMode();
        StatusText.Text = "Choose another saved view from the Data Validator ribbon dropdown.";
    }

    private void ConfigureActiveView_Click(object sender, RoutedEventArgs e)
    {
        ExitViewMode();
        // Keeps the combo's current text when there is no active entry.
        SelectionCombo.Text = _activeViewEntry?.Name ?? SelectionCombo.Text;
        // Only shared-origin views get the read-only message; every other origin, including no
        // active entry, gets the local-view message.
        StatusText.Text = _activeViewEntry?.Origin == ValidatorViewOrigin.Shared
            ? "Shared view loaded for review. Saving creates or updates a local view; the shared file remains read-only."
            : "Local view loaded. You can adjust and save its configuration.";
    }

    private void SourceCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Set while code changes a source combo itself, as in ClearSourceC_Click, so that change
        // does not clear loaded data a second time.
        if (_suppressSourceEvents)
        {
            return;
        }

        // Only the side whose combo changed is discarded; the other sides' loaded data stays.
        if (ReferenceEquals(sender, SourceACombo))
        {
            ClearLoadedSide("A");
        }
        else if (ReferenceEquals(sender, SourceBCombo))
        {
            ClearLoadedSide("B");
        }
        else if (ReferenceEquals(sender, SourceCCombo))
        {
            ClearLoadedSide("C");
            // Only a change to C rebuilds the result columns here, because C may add or remove
            // C-sourced columns.
            UpdateResultColumns();
        }

        // Any source change invalidates saved class choices, so they must be saved again after
        // reloading.
        _classSelectionApplied = false;
        UpdateResultsGuideOverlay();
        StatusText.Text = "Source changed. Click Load / Refresh to refresh fields and previews.";
    }

    private void ClearLoadedSide(string side)
    {
        // An unrecognised side string matches no case and clears nothing.
        switch (side)
        {
            case "A":
                _dataA = null;
                _previewLoadLimitA = null;
                _classTreeRootA = null;
                _selectedClassesA.Clear();
                _classTreeItemsA.Clear();
                // The key selection is blanked before its ItemsSource is removed.
                SelectComboField(KeyACombo, "");
                KeyACombo.ItemsSource = null;
                PreviewAGrid.ItemsSource = null;
                PreviewAGrid.Columns.Clear();
                PreviewATitle.Text = "Data A preview";
                break;
            case "B":
                _dataB = null;
                _previewLoadLimitB = null;
                _classTreeRootB = null;
                _selectedClassesB.Clear();
                _classTreeItemsB.Clear();
                SelectComboField(KeyBCombo, "");
                KeyBCombo.ItemsSource = null;
                PreviewBGrid.ItemsSource = null;
                PreviewBGrid.Columns.Clear();
                PreviewBTitle.Text = "Data B preview";
                break;
            case "C":
                _dataC = null;
                _previewLoadLimitC = null;
                _classTreeRootC = null;
                _selectedClassesC.Clear();
                _classTreeItemsC.Clear();
                SelectComboField(KeyCCombo, "");
                KeyCCombo.ItemsSource = null;
                PreviewCGrid.ItemsSource = null;
                PreviewCGrid.Columns.Clear();
                PreviewCTitle.Text = "Data C preview";
                break;
        }
    }

    private void ClearSourceC_Click(object sender, RoutedEventArgs e)
    {
        // The suppression flag is reset in finally so a failure while clearing the selection
        // cannot leave source events disabled.
        _suppressSourceEvents = true;
        try
        {
            SourceCCombo.SelectedItem = null;
        }
        finally
        {
            _suppressSourceEvents = false;
        }

        SelectComboField(KeyCCombo, "");
        KeyCCombo.ItemsSource = null;
        _dataC = null;
        _previewLoadLimitC = null;
        _classTreeRootC = null;
        _selectedClassesC.Clear();
        _classSelectionApplied = false;
        _classTreeItemsC.Clear();
        // Clearing C also drops its active exclude pattern, result field and search text, so
        // nothing from the old C source carries over.
        _activeExcludeRegexC = "";
        ExcludeRegexCBox.Text = "";
        ResultCFieldCombo.ItemsSource = null;
        ResultCFieldCombo.Text = "";
        FieldCSearchBox.Text = "";
        _mappingFieldsC.Clear();
        // The list is copied first because _mappings is cleared before being refilled; each
        // mapping becomes a new object with the same A and B fields, a blank C field, and the same
        // order.
        var retainedMappings = _mappings
            .Select(m => new ValidationFieldMapping { FieldA = m.FieldA, FieldB = m.FieldB, FieldC = "" })
            .ToList();
        _mappings.Clear();
        foreach (var mapping in retainedMappings)
        {
            _mappings.Add(mapping);
        }

        // Iterates backwards so RemoveAt does not shift entries still to be visited; with sources
        // [A, C, C], indexes 2 and then 1 are removed, leaving [A].
        for (var i = _resultColumns.Count - 1; i >= 0; i--)
        {
            if (string.Equals(_resultColumns[i].Source, "C", StringComparison.OrdinalIgnoreCase))
            {
                _resultColumns.RemoveAt(i);
            }
        }

        UpdateResultColumns();
        UpdateCDependentResultUi();
        PreviewCGrid.ItemsSource = null;
        PreviewCGrid.Columns.Clear();
        PreviewCTitle.Text = "Data C preview";
        StatusText.Text = "Data C cleared. Validation will compare A vs B only.";
        UpdateResultsGuideOverlay();
    }

    private void LoadRefresh_Click(object sender, RoutedEventArgs e)
    {
        // Forces a metadata reload and keeps the current class choices only when they were saved;
        // otherwise it passes null for every side.
        if (!LoadCurrentSources(
                forceRefresh: true,
                resetSelection: false,
                selectedFamiliesA: null,
                selectedClassesA: _classSelectionApplied ? SelectedClassNames("A") : null,
                selectedFamiliesB: null,
                selectedClassesB: _classSelectionApplied ? SelectedClassNames("B") : null,
                selectedFamiliesC: null,
                selectedClassesC: _classSelectionApplied ? SelectedClassNames("C") : null))
        {
            return;
        }

        // After a successful reload the class choices count as unsaved, and the first setup tab is
        // shown.
        _classSelectionApplied = false;
        SetupTabs.SelectedIndex = 0;
        StatusText.Text = "Metadata loaded. Choose classes, then click Save class choices.";
        UpdateResultsGuideOverlay();
    }

    /// <summary>
    /// Returns false when A or B is not chosen, when a load yields no data, when the OData check
    /// fails, or when any exception occurs; the finally block hides progress on every path,
    /// including early returns.
    /// </summary>
    private bool LoadCurrentSources(
        bool forceRefresh,
        bool resetSelection,
        IReadOnlyCollection<string>? selectedFamiliesA = null,
        IReadOnlyCollection<string>? selectedClassesA = null,
        IReadOnlyCollection<string>? selectedFamiliesB = null,
        IReadOnlyCollection<string>? selectedClassesB = null,
        IReadOnlyCollection<string>? selectedFamiliesC = null,
        IReadOnlyCollection<string>? selectedClassesC = null)
    {
        try
        {
            if (SourceACombo.SelectedItem is not ValidatorSourceOption sourceA
                || SourceBCombo.SelectedItem is not ValidatorSourceOption sourceB)
            {
                StatusText.Text = "Choose both Data A and Data B.";
                return false;
            }

            var sourceC = SourceCCombo.SelectedItem as ValidatorSourceOption;
            // The step count depends on whether C is present: without C progress runs 1/2 and 2/2,
            // and with C it runs 1/3, 2/3 and 3/3.
            var totalSteps = sourceC == null ? 2 : 3;
            var step = 0;

            ShowProgress("Loading Data A metadata...");
            StatusText.Text = "Loading Data A metadata...";
            _dataA = LoadMetadataDataSet(sourceA, forceRefresh, "Data A");
            // A metadata load resets the side's preview limit to null; row loads in
            // EnsureValidationRowsLoaded set it to 0 instead.
            _previewLoadLimitA = null;
            UpdateProgress(
                "Loading Data A metadata",
                ++step,
                totalSteps,
                $"{_dataA.Fields.Count:n0} field(s)");

            StatusText.Text = "Loading Data B metadata...";
            _dataB = LoadMetadataDataSet(sourceB, forceRefresh, "Data B");
            _previewLoadLimitB = null;
            UpdateProgress(
                "Loading Data B metadata",
                ++step,
                totalSteps,
                $"{_dataB.Fields.Count:n0} field(s)");

            if (sourceC != null)
            {
                StatusText.Text = "Loading Data C metadata...";
                _dataC = LoadMetadataDataSet(sourceC, forceRefresh, "Data C");
                _previewLoadLimitC = null;
                UpdateProgress(
                    "Loading Data C metadata",
                    ++step,
                    totalSteps,
                    $"{_dataC.Fields.Count:n0} field(s)");
            }
            else
            {
                // When no C source is chosen, any previously loaded C data is dropped so it cannot
                // take part in validation.
                _dataC = null;
                _previewLoadLimitC = null;
            }

            // && binds tighter than ||, so a missing C data set fails the load only when a C
            // source is selected.
            if (_dataA == null || _dataB == null || sourceC != null && _dataC == null
                || !EnsureCurrentODataData())
            {
                return false;
            }

            LoadClassTreeOptions("A", selectedFamiliesA, selectedClassesA);
            LoadClassTreeOptions("B", selectedFamiliesB, selectedClassesB);
            // C's class tree is loaded even when no C source is selected.
            LoadClassTreeOptions("C", selectedFamiliesC, selectedClassesC);

            // A reset clears keys, mappings, result columns and all stored results, so no earlier
            // validation output remains for the new sources.
            if (resetSelection)
            {
                SelectComboField(KeyACombo, "");
                SelectComboField(KeyBCombo, "");
                SelectComboField(KeyCCombo, "");
                _mappings.Clear();
                _resultColumns.Clear();
                UpdateResultColumns();
                _allIssues.Clear();
                _issues.Clear();
                _resultODataProofs.Clear();
                _resultSourceKinds.Clear();
                _lastValidatedAt = null;
                UpdateResultsTitle();
            }

            BindDataSet(_dataA, KeyACombo, PreviewAGrid, PreviewATitle, "A");
            BindDataSet(_dataB, KeyBCombo, PreviewBGrid, PreviewBTitle, "B");
            if (_dataC != null)
            {
                BindDataSet(_dataC, KeyCCombo, PreviewCGrid, PreviewCTitle, "C");
            }
            else
            {
                ClearPreviewGrid(PreviewCGrid, PreviewCTitle);
            }
            ConfigureMappingColumns();
            UpdateResultColumns();
            // A forced refresh empties the in-memory row cache and makes the next row load skip
            // both the memory and disk caches.
            if (forceRefresh)
            {
                _rowCache.Clear();
                _bypassPersistentRowCacheForNextRowLoads = true;
            }

            var action = forceRefresh ? "Refreshed" : "Loaded";
            var cMeta = _dataC == null ? "" : $", {_dataC.Fields.Count:n0} C field(s)";
            // Field counts use the n0 format, so 1234 fields shows as "1,234" under an English
            // culture.
            StatusText.Text = $"{action} metadata: {_dataA.Fields.Count:n0} A field(s), {_dataB.Fields.Count:n0} B field(s){cMeta}. Choose classes before validating.";
            UpdateResultsGuideOverlay();
            return true;
        }
        catch (Exception ex)
        {
            StatusText.Text = "Load failed: " + ex.Message;
            return false;
        }
        finally
        {
            HideProgress();
        }
    }

    /// <summary>
    /// OData sources are loaded directly and never cached. Other sources are cached by
    /// SourceCacheKey; forceRefresh skips reading the cache but still stores the fresh result.
    /// </summary>
    private ValidationDataSet LoadMetadataDataSet(
        ValidatorSourceOption source,
        bool forceRefresh,
        string label)
    {
        if (IsODataSource(source))
        {
            return ValidatorDataLoader.LoadMetadata(source);
        }

        var key = SourceCacheKey(source);
        if (!forceRefresh
            && _metadataCache.TryGetValue(key, out var cached))
        {
            // A cache hit reports a single completed step (1 of 1) under a label that says the
            // data came from cache.
            UpdateProgress(
                label + " metadata from cache",
                1,
                1,
                $"{cached.Fields.Count:n0} field(s)");
            return cached;
        }

        var loaded = ValidatorDataLoader.LoadMetadata(source);
        _metadataCache[key] = loaded;
        return loaded;
    }

    private void Validate_Click(object sender, RoutedEventArgs e)
    {
        // The gates run in a fixed order: exclude filters, loaded metadata, key fields, class
        // selection, a usable mapping, loaded rows, and current OData data. Each failing gate
        // returns and leaves the previous results in place.
        if (!ValidateExcludeFilters())
        {
            return;
        }

        if (_dataA == null || _dataB == null)
        {
            // If metadata is missing it is loaded without forcing a refresh, so cached metadata
            // may be used; the null check is repeated because that load can fail.
            LoadCurrentSources(forceRefresh: false, resetSelection: false);
            if (_dataA == null || _dataB == null)
            {
                return;
            }
        }

        var keyA = SelectedComboField(KeyACombo);
        var keyB = SelectedComboField(KeyBCombo);
        var keyC = SelectedComboField(KeyCCombo);
        var sourceCOption = SourceCCombo.SelectedItem as ValidatorSourceOption;
        var hasSourceC = sourceCOption != null;

        if (string.IsNullOrWhiteSpace(keyA) || string.IsNullOrWhiteSpace(keyB))
        {
            StatusText.Text = "Choose key fields for both Data A and Data B.";
            return;
        }

        // A selected C source with no key stops validation; clearing C removes that requirement.
        if (hasSourceC && string.IsNullOrWhiteSpace(keyC))
        {
            StatusText.Text = "Choose a key field for Data C, or click Clear C to drop it.";
            return;
        }

        if (!EnsureClassSelectionReadyForValidation())
        {
            return;
        }

        // A mapping counts only when both its A and B fields are set; its C field is optional.
        // Failing this moves to setup tab index 2.
        if (!_mappings.Any(m =>
                !string.IsNullOrWhiteSpace(m.FieldA)
                && !string.IsNullOrWhiteSpace(m.FieldB)))
        {
            SetupTabs.SelectedIndex = 2;
            StatusText.Text = "Choose at least one Data A and Data B field to compare.";
            UpdateResultsGuideOverlay();
            return;
        }

        if (!EnsureValidationRowsLoaded(keyA, keyB, keyC))
        {
            return;
        }
        if (!EnsureCurrentODataData())
        {
            return;
        }

        var dataA = _dataA;
        var dataB = _dataB;
        var dataC = _dataC;

        // OData proofs are collected before filtering and validation, then checked again
        // afterwards; an unset C is skipped by the null-conditional.
        var validatedProofs = new[] { dataA, dataB, dataC }
            .Where(data => data?.ODataProof != null)
            .Select(data => data!.ODataProof!)
            .ToList();

        ShowProgress("Validating data...");
        // One step per side plus a final "Preparing results" step: without C the progress reads
        // 1/3, 2/3, 3/3.
        var preparationSteps = hasSourceC ? 4 : 3;
        var preparationStep = 0;
        var filteredA = FilterDataSet(dataA, SelectedClassNames("A"), keyA, ActiveExcludeRegexText("A"));
        UpdateProgress(
            "Preparing Data A",
            ++preparationStep,
            preparationSteps,
            $"{filteredA.Rows.Count:n0} row(s)");
        var filteredB = FilterDataSet(dataB, SelectedClassNames("B"), keyB, ActiveExcludeRegexText("B"));
        UpdateProgress(
            "Preparing Data B",
            ++preparationStep,
            preparationSteps,
            $"{filteredB.Rows.Count:n0} row(s)");
        ValidationDataSet? filteredC = null;
        if (hasSourceC && dataC != null)
        {
            filteredC = FilterDataSet(dataC, SelectedClassNames("C"), keyC, ActiveExcludeRegexText("C"));
            UpdateProgress(
                "Preparing Data C",
                ++preparationStep,
                preparationSteps,
                $"{filteredC.Rows.Count:n0} row(s)");
        }
        // The mappings are copied before validation.
        var mappings = _mappings.ToList();
        var issues = ValidationEngine.Validate(
            filteredA,
            keyA,
            filteredB,
            keyB,
            filteredC,
            hasSourceC ? keyC : "",
            mappings);
        UpdateProgress("Preparing results", ++preparationStep, preparationSteps, $"{issues.Count:n0} issue(s)");
        // There is no finally block here, so progress must be hidden before returning; failing
        // this check discards the new issues and keeps the previous results.
        if (!EnsureCurrentODataProofs(validatedProofs))
        {
            HideProgress();
            return;
        }
        _resultODataProofs.Clear();
        _resultODataProofs.AddRange(validatedProofs);
        _resultSourceKinds.Clear();
        _resultSourceKinds.Add(dataA.Source.Kind);
        _resultSourceKinds.Add(dataB.Source.Kind);
        if (hasSourceC && dataC != null)
        {
            _resultSourceKinds.Add(dataC.Source.Kind);
        }
        // The timestamp and stored issues are replaced only after every check has passed.
        _lastValidatedAt = DateTimeOffset.Now;
        _allIssues.Clear();
        _allIssues.AddRange(issues);
        CaptureSnapshotLocationsAndExtras(_allIssues);
        UpdateAvailableStatusFilters();
        ApplyResultFilters();
        SaveCurrentResults();
        HideProgress();

        // The reported count leaves out MissingInA, MissingInB and MissingInC issues; for example,
        // 10 issues including 3 MissingInB gives "7 issue(s) found".
        StatusText.Text = $"Validation complete. {issues.Count(i => i.Kind is not (ValidationIssueKind.MissingInA or ValidationIssueKind.MissingInB or ValidationIssueKind.MissingInC)):n0} issue(s) found.";
        UpdateResultsTitle();
    }

    /// <summary>
    /// Builds all row requests before loading anything and reads the cache-bypass flag once, so
    /// every side in this run uses the same setting. The finally block always clears that flag and
    /// ends the cancelable load.
    /// </summary>
    private bool EnsureValidationRowsLoaded(string keyA, string keyB, string keyC)
    {
        if (SourceACombo.SelectedItem is not ValidatorSourceOption sourceA
            || SourceBCombo.SelectedItem is not ValidatorSourceOption sourceB)
        {
            StatusText.Text = "Choose both Data A and Data B.";
            return false;
        }

        var sourceC = SourceCCombo.SelectedItem as ValidatorSourceOption;
        var hasSourceC = sourceC != null;
        var totalSteps = hasSourceC ? 3 : 2;
        var step = 0;
        var requestA = BuildRowLoadRequest("A", keyA);
        var requestB = BuildRowLoadRequest("B", keyB);
        var requestC = hasSourceC ? BuildRowLoadRequest("C", keyC) : null;
        var bypassPersistentRowCache = _bypassPersistentRowCacheForNextRowLoads;

        ShowProgress("Loading rows for validation...");
        try
        {
            var cancellation = BeginCancelableLoad();
            // Every side gets the same cancellation token, so one cancel stops the remaining loads
            // too.
            _dataA = LoadRowsDataSet(sourceA, requestA, "Data A", cancellation.Token, bypassPersistentRowCache);
            // After rows are loaded the side's preview limit is set to 0.
            _previewLoadLimitA = 0;
            UpdateProgress(
                "Rows loaded for Data A",
                ++step,
                totalSteps,
                $"{_dataA.Rows.Count:n0} row(s)");
            // The class tree is rebuilt from the row data while keeping the side's current class
            // selection.
            LoadClassTreeOptions("A", null, _selectedClassesA);

            _dataB = LoadRowsDataSet(sourceB, requestB, "Data B", cancellation.Token, bypassPersistentRowCache);
            _previewLoadLimitB = 0;
            UpdateProgress(
                "Rows loaded for Data B",
                ++step,
                totalSteps,
                $"{_dataB.Rows.Count:n0} row(s)");
            LoadClassTreeOptions("B", null, _selectedClassesB);

            if (hasSourceC && sourceC != null && requestC != null)
            {
                _dataC = LoadRowsDataSet(sourceC, requestC, "Data C", cancellation.Token, bypassPersistentRowCache);
                _previewLoadLimitC = 0;
                UpdateProgress(
                    "Rows loaded for Data C",
                    ++step,
                    totalSteps,
                    $"{_dataC.Rows.Count:n0} row(s)");
                LoadClassTreeOptions("C", null, _selectedClassesC);
            }

            // The same precedence rule as in LoadCurrentSources applies: a null C data set fails
            // the load only when C is selected.
            if (_dataA == null || _dataB == null || hasSourceC && _dataC == null
                || !EnsureCurrentODataData())
            {
                return false;
            }

            BindDataSet(_dataA, KeyACombo, PreviewAGrid, PreviewATitle, "A");
            BindDataSet(_dataB, KeyBCombo, PreviewBGrid, PreviewBTitle, "B");
            if (_dataC != null && hasSourceC)
            {
                BindDataSet(_dataC, KeyCCombo, PreviewCGrid, PreviewCTitle, "C");
            }

            return true;
        }
        catch (OperationCanceledException)
        {
            // The cancellation message is not shown while the window is closing.
            if (!_isClosing)
            {
                StatusText.Text = "Validation row load cancelled.";
            }
            return false;
        }
        catch (Exception ex)
        {
            StatusText.Text = "Validation row load failed: " + ex.Message;
            return false;
        }
        finally
        {
            _bypassPersistentRowCacheForNextRowLoads = false;
            EndCancelableLoad();
            HideProgress();
        }
    }

    /// <summary>
    /// The requested fields are the union of the key field, this side's mapping fields and the
    /// fields of this side's result columns, with duplicates removed ignoring case. For example,
    /// key "Tag" plus mapping "tag" requests "Tag" only, because the first spelling added is kept.
    /// An unknown side contributes only its key field and result-column fields.
    /// </summary>
    private ValidatorRowLoadRequest BuildRowLoadRequest(string side, string keyField)
    {
        var fields = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrWhiteSpace(keyField))
        {
            fields.Add(keyField);
        }

        foreach (var mapping in _mappings)
        {
            var field = side switch
            {
                "A" => mapping.FieldA,
                "B" => mapping.FieldB,
                "C" => mapping.FieldC,
                _ => ""
            };
            if (!string.IsNullOrWhiteSpace(field))
            {
                fields.Add(field);
            }
        }

        foreach (var column in _resultColumns.Where(c =>
                     string.Equals(c.Source, side, StringComparison.OrdinalIgnoreCase)))
        {
            if (!string.IsNullOrWhiteSpace(column.Field))
            {
                fields.Add(column.Field);
            }
        }

        // MaxRows is 0, no families are passed, and the class filter is turned on only when the
        // side has a class tree.
        return new ValidatorRowLoadRequest
        {
            Fields = fields.ToList(),
            Families = Array.Empty<string>(),
            Classes = SelectedClassNames(side),
            UseClassFilter = HasClassTree(side),
            MaxRows = 0
        };
    }

    /// <summary>
    /// OData sources always load live and skip both caches and the metadata merge. Other sources
    /// try the memory cache, then the disk cache, then the loader. A disk hit is merged and kept in
    /// memory, and a fresh load is merged, kept in memory and saved to disk. Bypassing skips only
    /// the cache reads; the fresh result is still written to both caches.
    /// </summary>
    private ValidationDataSet LoadRowsDataSet(
        ValidatorSourceOption source,
        ValidatorRowLoadRequest request,
        string label,
        CancellationToken cancellationToken = default,
        bool bypassPersistentCache = false)
    {
        if (IsODataSource(source))
        {
            return ValidatorDataLoader.LoadRows(
                source,
                request,
                progress => UpdateRowProgress(
                    label,
                    progress.RowsLoaded,
                    progress.Processed,
                    progress.Total),
                cancellationToken);
        }

        var key = RowCacheKey(source, request);
        if (!bypassPersistentCache
            && _rowCache.TryGetValue(key, out var cached))
        {
            // Cache hits never reach the loader, so cancellation is checked here explicitly.
            cancellationToken.ThrowIfCancellationRequested();
            // A cache hit reports its row count as rows loaded, processed and total, which shows
            // as complete.
            UpdateRowProgress(
                label + " rows from cache",
                cached.Rows.Count,
                cached.Rows.Count,
                cached.Rows.Count);
            return cached;
        }

        if (!bypassPersistentCache
            && ValidationDataCacheStore.Load(source, request) is { } diskCached)
        {
            cancellationToken.ThrowIfCancellationRequested();
            RestoreMetadataLists(source, diskCached);
            _rowCache[key] = diskCached;
            UpdateRowProgress(
                label + " rows from disk cache",
                diskCached.Rows.Count,
                diskCached.Rows.Count,
                diskCached.Rows.Count);
            return diskCached;
        }

        var loaded = ValidatorDataLoader.LoadRows(
            source,
            request,
            progress => UpdateRowProgress(
                label,
                progress.RowsLoaded,
                progress.Processed,
                progress.Total),
            cancellationToken);
        RestoreMetadataLists(source, loaded);
        _rowCache[key] = loaded;
        ValidationDataCacheStore.Save(source, request, loaded);
        return loaded;
    }

    private int CurrentPreviewRowLimitSetting()
    {
        // Falls back to DefaultPreviewRowLimit when nothing is selected or the selection is not a
        // PreviewRowLimitOption.
        if (PreviewRowLimitCombo.SelectedItem is not PreviewRowLimitOption selected)
        {
            return DefaultPreviewRowLimit;
        }

        return NormalizePreviewRowLimit(selected.Limit);
    }

    private void SelectPreviewRowLimit(int limit)
    {
        // The limit is normalised first, so an unlisted value selects the default option if one
        // exists; otherwise the first item in the combo is chosen.
        limit = NormalizePreviewRowLimit(limit);
        foreach (PreviewRowLimitOption option in PreviewRowLimitCombo.Items)
        {
            if (option.Limit == limit)
            {
                PreviewRowLimitCombo.SelectedItem = option;
                return;
            }
        }

        PreviewRowLimitCombo.SelectedIndex = 0;
    }

    /// <summary>
    /// Only 0, 500, 1000 and 5000 pass through unchanged; 250 and any other value, such as 750,
    /// become DefaultPreviewRowLimit.
    /// </summary>
    private static int NormalizePreviewRowLimit(int value)
        => value switch
        {
            0 => 0,
            250 => DefaultPreviewRowLimit,
            500 => 500,
            1000 => 1000,
            5000 => 5000,
            _ => DefaultPreviewRowLimit
        };

    /// <summary>
    /// Does nothing when no metadata is cached for the source. Otherwise it adds cached fields,
    /// families, classes, class families and display names that the row data lacks; TryAdd never
    /// overwrites an entry the row data already has.
    /// </summary>
    private void RestoreMetadataLists(ValidatorSourceOption source, ValidationDataSet loaded)
    {
        if (!_metadataCache.TryGetValue(SourceCacheKey(source), out var metadata))
        {
            return;
        }

        MergeMissing(loaded.Fields, metadata.Fields);
        MergeMissing(loaded.Families, metadata.Families);
        MergeMissing(loaded.Classes, metadata.Classes);
        foreach (var pair in metadata.ClassFamilies)
        {
            loaded.ClassFamilies.TryAdd(pair.Key, pair.Value);
        }

        foreach (var pair in metadata.FieldDisplayNames)
        {
            loaded.FieldDisplayNames.TryAdd(pair.Key, pair.Value);
        }
    }

    /// <summary>
    /// Existing entries keep their order, and new non-blank values are appended in case-insensitive
    /// sorted order, skipping case-insensitive duplicates, including duplicates within the source
    /// itself. For example, target [b] with source [c, A, B] becomes [b, A, c].
    /// </summary>
    private static void MergeMissing(List<string> target, IEnumerable<string> source)
    {
        var targetSet = target.ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var value in source.Where(v => !string.IsNullOrWhiteSpace(v)).OrderBy(v => v, StringComparer.OrdinalIgnoreCase))
        {
            if (targetSet.Add(value))
            {
                target.Add(value);
            }
        }
    }

    private void AddMapping_Click(object sender, RoutedEventArgs e)
    {
        AddBlankMappingRow();
        // Selects the newly added row, which is always the last one.
        MappingsGrid.SelectedIndex = _mappings.Count - 1;
        StatusText.Text = "Mapping row added. Choose the fields to compare.";
        UpdateResultsGuideOverlay();
    }

    private void AddBlankMappingRow()
    {
        _mappings.Add(new ValidationFieldMapping());
    }

    private void EnsureInitialCompareMapping()
    {
        // Adds a starter mapping only when there are no mappings yet and both A and B data are
        // loaded.
        if (_mappings.Count > 0 || _dataA == null || _dataB == null)
        {
            return;
        }

        AddBlankMappingRow();
        MappingsGrid.SelectedIndex = 0;
        UpdateFieldSearchLists();
    }
}
