/*
 * Drives the setup workflow for the validator panel and keeps its class and filter state
 * consistent. It shows a step-by-step hint in the empty results area, blocks validation until
 * classes are chosen and saved, and checks exclude regex patterns. It also saves and reapplies
 * named selection profiles and builds searchable class trees whose check marks feed per-side class
 * sets. The methods share the _selectedClassesA/B/C sets, the _classTreeRootA/B/C trees, the
 * _activeExcludeRegexA/B/C patterns and the _classSelectionApplied flag. Several
 * _suppress...Events flags mark programmatic changes so that handlers ignore them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Plant3DDataValidator.Core;
using Plant3DDataValidator.Models;

namespace Plant3DDataValidator.UI
{
    public partial class DataValidatorWindow : UserControl
    {
        /// <summary>
        /// Checks the workflow steps in order and shows the first one still unmet. For example, if
        /// both sources are chosen and loaded but no class is checked for A, "Choose classes" is
        /// shown even though no fields are mapped yet.
        /// </summary>
        private void UpdateResultsGuideOverlay()
        {
            // Lets the method be called safely when the overlay element is not available.
            if (ResultsGuideOverlay == null)
                return;

            // Once any validation result exists, the hint is hidden whatever the setup state is.
            if (_allIssues.Count > 0)
            {
                ResultsGuideOverlay.Visibility = Visibility.Collapsed;
                return;
            }

            ResultsGuideOverlay.Visibility = Visibility.Visible;
            if (!(SourceACombo.SelectedItem is ValidatorSourceOption)
                || !(SourceBCombo.SelectedItem is ValidatorSourceOption))
            {
                ResultsGuideTitle.Text = "Start with data sources";
                ResultsGuideText.Text = "Choose Data A and Data B. Data C is optional. Then click Load / Refresh to load metadata and class lists only.";
                return;
            }

            // Both sources are chosen, but _dataA or _dataB has not been filled, which means
            // metadata has not been loaded yet.
            if (_dataA == null || _dataB == null)
            {
                ResultsGuideTitle.Text = "Load metadata first";
                ResultsGuideText.Text = "Click Load / Refresh. This loads fields and class trees from the selected sources without loading validation rows.";
                return;
            }

            if (!HasRequiredClassSelections())
            {
                ResultsGuideTitle.Text = "Choose classes";
                ResultsGuideText.Text = "Select at least one class in Data A and Data B, then click Save class choices. Rows are not loaded until Validate.";
                return;
            }

            if (!_classSelectionApplied)
            {
                ResultsGuideTitle.Text = "Save class choices";
                ResultsGuideText.Text = "Click Save class choices before moving on. This keeps validation limited to the selected classes.";
                return;
            }

            // A mapping counts only when both FieldA and FieldB are non-blank. A row that has only
            // FieldA, or only FieldC, does not satisfy this step.
            if (!_mappings.Any(m => !string.IsNullOrWhiteSpace(m.FieldA) && !string.IsNullOrWhiteSpace(m.FieldB)))
            {
                ResultsGuideTitle.Text = "Choose fields to compare";
                ResultsGuideText.Text = "Go to Fields to Compare and add the properties that should be compared between Data A and Data B.";
                return;
            }

            ResultsGuideTitle.Text = "Ready to validate";
            ResultsGuideText.Text = "Optional: add Extra Fields to show more context in the result list. Click Validate when you are ready.";
        }

        /// <summary>
        /// Gate run before validation. On failure it switches to setup tab 0, writes the reason to
        /// StatusText and refreshes the hint. It returns true only when each required side has
        /// checked classes and those choices have been saved.
        /// </summary>
        private bool EnsureClassSelectionReadyForValidation()
        {
            if (!HasRequiredClassSelections())
            {
                SetupTabs.SelectedIndex = 0;
                StatusText.Text = "Choose at least one class for Data A and Data B before validating.";
                UpdateResultsGuideOverlay();
                return false;
            }

            if (!_classSelectionApplied)
            {
                SetupTabs.SelectedIndex = 0;
                StatusText.Text = "Click Save class choices before validating.";
                UpdateResultsGuideOverlay();
                return false;
            }

            return true;
        }

        /// <summary>
        /// A side passes when its class tree has not been built (root is null) or at least one of
        /// its classes is checked. Side C also passes when no C source is chosen. So a loaded
        /// source with an empty check set blocks validation.
        /// </summary>
        private bool HasRequiredClassSelections()
        {
            return (_classTreeRootA == null || _selectedClassesA.Count > 0)
                   && (_classTreeRootB == null || _selectedClassesB.Count > 0)
                   && (!(SourceCCombo.SelectedItem is ValidatorSourceOption) || _classTreeRootC == null || _selectedClassesC.Count > 0);
        }

        /// <summary>
        /// Applies the same per-side rule as HasRequiredClassSelections, so a change to one must be
        /// matched in the other. Any side string other than A, B or C counts as satisfied.
        /// </summary>
        private bool HasSideClassSelection(string side)
        {
            switch (side)
            {
                case "A":
                    return _classTreeRootA == null || _selectedClassesA.Count > 0;
                case "B":
                    return _classTreeRootB == null || _selectedClassesB.Count > 0;
                case "C":
                    return !(SourceCCombo.SelectedItem is ValidatorSourceOption) || _classTreeRootC == null || _selectedClassesC.Count > 0;
                default:
                    return true;
            }
        }

        /// <summary>
        /// These handlers depend on the tab order: tab 0 holds classes, tab 2 holds compare fields
        /// and tab 3 holds extra fields.
        /// </summary>
        private void GoToClasses_Click(object sender, RoutedEventArgs e)
        {
            SetupTabs.SelectedIndex = 0;
        }

        private void GoToCompareFields_Click(object sender, RoutedEventArgs e)
        {
            SetupTabs.SelectedIndex = 2;
        }

        private void GoToExtraFields_Click(object sender, RoutedEventArgs e)
        {
            SetupTabs.SelectedIndex = 3;
        }

        /// <summary>
        /// Rebuilds the status filter list from the kinds present in _allIssues and tries to keep
        /// the kind chosen before. If that kind is no longer present, it falls back to options[0].
        /// </summary>
        private void UpdateAvailableStatusFilters()
        {
            StatusFilterOption previous = StatusFilterCombo.SelectedItem as StatusFilterOption;
            ValidationIssueKind? currentKind = previous?.Kind;
            IReadOnlyList<StatusFilterOption> options = StatusFilterOption.CreateOptions(_allIssues.Select(i => i.Kind));
            // Marks the ItemsSource and SelectedItem changes below as programmatic, and the
            // finally block clears the flag even if an assignment throws.
            _suppressStatusFilterEvents = true;
            try
            {
                StatusFilterCombo.ItemsSource = options;
                StatusFilterCombo.SelectedItem = currentKind.HasValue
                    ? options.FirstOrDefault(o => o.Kind == currentKind.Value) ?? options[0]
                    : options[0];
                // The only-issues checkbox is enabled only when the selected option has no Kind,
                // because a specific kind filter overrides it in ShouldShowIssue.
                OnlyIssuesCheckBox.IsEnabled = (StatusFilterCombo.SelectedItem as StatusFilterOption)?.Kind == null;
            }
            finally
            {
                _suppressStatusFilterEvents = false;
            }
        }

        /// <summary>
        /// A kind filter takes precedence over the checkbox. For example, a filter with Kind =
        /// Match shows only Match rows even while only-issues is checked.
        /// </summary>
        private bool ShouldShowIssue(ValidationIssue issue)
        {
            StatusFilterOption filter = StatusFilterCombo.SelectedItem as StatusFilterOption;
            if (filter?.Kind != null)
                return issue.Kind == filter.Kind.Value;

            // With no kind filter, rows are hidden only when "only issues" is checked and the
            // row's Kind is Match.
            return !OnlyIssuesCheckBox.IsChecked.GetValueOrDefault()
                   || issue.Kind != ValidationIssueKind.Match;
        }

        /// <summary>
        /// Checks the active patterns, not the text typed in the boxes, for A, B and, when a C
        /// source is chosen, C. The &amp;&amp; short-circuits, so StatusText reports only the first
        /// side that fails.
        /// </summary>
        private bool ValidateExcludeFilters()
        {
            return ValidateExcludeFilter("A", false)
                   && ValidateExcludeFilter("B", false)
                   && (!(SourceCCombo.SelectedItem is ValidatorSourceOption)
                       || ValidateExcludeFilter("C", false));
        }

        /// <summary>
        /// useTypedPattern chooses between the textbox text and the active pattern. A blank pattern
        /// is accepted without a key field. A non-blank pattern needs a key field chosen for that
        /// side.
        /// </summary>
        private bool ValidateExcludeFilter(string side, bool useTypedPattern)
        {
            string pattern = useTypedPattern ? ExcludeRegexText(side) : ActiveExcludeRegexText(side);
            if (string.IsNullOrWhiteSpace(pattern))
                return true;

            string keyField = side == "A"
                ? SelectedComboField(KeyACombo)
                : side == "B"
                    ? SelectedComboField(KeyBCombo)
                    : side == "C"
                        ? SelectedComboField(KeyCCombo)
                        : "";
            if (string.IsNullOrWhiteSpace(keyField))
            {
                StatusText.Text = "Choose Key " + side + " before using the Data " + side + " exclude regex.";
                return false;
            }

            try
            {
                // Builds the regex only to test it and discards the result. An ArgumentException
                // from building it becomes a status message that includes the exception text.
                CreateExcludeRegex(pattern);
                return true;
            }
            catch (ArgumentException ex)
            {
                StatusText.Text = "Data " + side + " exclude regex is invalid: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Returns the trimmed box text. Null becomes empty, and any side other than A, B or C
        /// gives an empty string.
        /// </summary>
        private string ExcludeRegexText(string side)
        {
            string text = side == "A" ? ExcludeRegexABox.Text : side == "B" ? ExcludeRegexBBox.Text : side == "C" ? ExcludeRegexCBox.Text : "";
            return text?.Trim() ?? "";
        }

        /// <summary>
        /// The active patterns are the ones saved in profiles and checked by
        /// ValidateExcludeFilters, and they can differ from what is currently typed in the boxes.
        /// </summary>
        private string ActiveExcludeRegexText(string side)
        {
            return side == "A" ? _activeExcludeRegexA : side == "B" ? _activeExcludeRegexB : side == "C" ? _activeExcludeRegexC : "";
        }

        private static Regex CreateExcludeRegex(string pattern)
            => ValidationRowFilter.CreateExcludeRegex(pattern);

        private static ValidationDataSet FilterDataSet(
            ValidationDataSet source,
            IReadOnlyCollection<string> selectedClasses,
            string keyField,
            string excludeRegexPattern)
            => ValidationRowFilter.FilterDataSet(source, selectedClasses, keyField, excludeRegexPattern);

        /// <summary>
        /// Saves a named profile built from the current UI, taking the name from the editable text
        /// of SelectionCombo. Family lists are always saved empty, so only class names are stored.
        /// Mappings are kept when any of their three fields is non-blank, and they and the result
        /// columns are copied into new objects. C-side values are blanked when no C source is
        /// chosen. ReloadProfiles then reloads the store and selects the profile by name.
        /// </summary>
        private void SaveSelection_Click(object sender, RoutedEventArgs e)
        {
            var name = (SelectionCombo.Text ?? "").Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                StatusText.Text = "Type a selection name before saving.";
                return;
            }

            if (!(SourceACombo.SelectedItem is ValidatorSourceOption sourceA) || !(SourceBCombo.SelectedItem is ValidatorSourceOption sourceB))
            {
                StatusText.Text = "Choose both Data A and Data B before saving.";
                return;
            }

            var sourceC = SourceCCombo.SelectedItem as ValidatorSourceOption;
            var selection = new ValidatorSelectionProfile
            {
                Name = name,
                SourceAName = sourceA.Name,
                SourceBName = sourceB.Name,
                SourceCName = sourceC?.Name ?? "",
                KeyA = SelectedComboField(KeyACombo),
                KeyB = SelectedComboField(KeyBCombo),
                KeyC = sourceC == null ? "" : SelectedComboField(KeyCCombo),
                FamiliesA = new List<string>(),
                ClassesA = SelectedClassNames("A").ToList(),
                FamiliesB = new List<string>(),
                ClassesB = SelectedClassNames("B").ToList(),
                FamiliesC = new List<string>(),
                ClassesC = sourceC == null ? new List<string>() : SelectedClassNames("C").ToList(),
                Mappings = _mappings.Where(m => !string.IsNullOrWhiteSpace(m.FieldA) || !string.IsNullOrWhiteSpace(m.FieldB) || !string.IsNullOrWhiteSpace(m.FieldC))
                    .Select(m => new ValidationFieldMapping { FieldA = m.FieldA, FieldB = m.FieldB, FieldC = m.FieldC })
                    .ToList(),
                ResultColumns = _resultColumns
                    .Where(c => !string.IsNullOrWhiteSpace(c.Field))
                    .Select(c => new ValidationResultPropertyColumn
                    {
                        Source = c.Source,
                        Field = c.Field
                    })
                    .ToList(),
                ExcludeRegexA = _activeExcludeRegexA,
                ExcludeRegexB = _activeExcludeRegexB,
                ExcludeRegexC = sourceC == null ? "" : _activeExcludeRegexC,
                PreviewRowLimit = CurrentPreviewRowLimitSetting()
            };

            ValidatorSelectionStore.Save(selection);
            ReloadProfiles(selection.Name);
            StatusText.Text = "Selection '" + selection.Name + "' saved.";
        }

        /// <summary>
        /// Ignores changes made during ReloadProfiles or ApplySelectionProfile. It also ignores
        /// typed text that matches no item, because SelectedItem is then not a profile.
        /// </summary>
        private void SelectionCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressProfileEvents || !(SelectionCombo.SelectedItem is ValidatorSelectionProfile selection))
            {
                return;
            }

            ApplySelectionProfile(selection);
        }

        /// <summary>
        /// The order matters. The source list is loaded first, then the source combos are set with
        /// source events suppressed, then LoadCurrentSources loads metadata and class trees with
        /// the saved class lists. Keys, regex patterns, mappings and columns are applied only if
        /// that call returns true. Otherwise the method stops with the sources already switched.
        /// </summary>
        private void ApplySelectionProfile(ValidatorSelectionProfile profile)
        {
            try
            {
                _suppressProfileEvents = true;
                LoadSources(false, profile.SourceAName, profile.SourceBName, profile.SourceCName);
                _suppressSourceEvents = true;
                try
                {
                    SelectSource(SourceACombo, profile.SourceAName);
                    SelectSource(SourceBCombo, profile.SourceBName);
                    if (!String.IsNullOrWhiteSpace(profile.SourceCName))
                    {
                        SelectSource(SourceCCombo, profile.SourceCName);
                    }
                    else
                    {
                        // A profile without a C source clears any C source still selected from
                        // before.
                        SourceCCombo.SelectedItem = null;
                    }
                }
                finally
                {
                    _suppressSourceEvents = false;
                }

                // Passing the saved families and classes lets LoadClassTreeOptions pre-check them
                // in each side's tree.
                if (!LoadCurrentSources(false, true, profile.FamiliesA, profile.ClassesA, profile.FamiliesB, profile.ClassesB, profile.FamiliesC, profile.ClassesC))
                {
                    return;
                }

                SelectComboField(KeyACombo, profile.KeyA);
                SelectComboField(KeyBCombo, profile.KeyB);
                // Key C is forced blank when the profile has no C source.
                SelectComboField(KeyCCombo, String.IsNullOrWhiteSpace(profile.SourceCName) ? "" : profile.KeyC);
                // The active patterns and the textboxes get the same values, so the typed and
                // active patterns match right after loading.
                _activeExcludeRegexA = profile.ExcludeRegexA;
                _activeExcludeRegexB = profile.ExcludeRegexB;
                _activeExcludeRegexC = profile.ExcludeRegexC;
                ExcludeRegexABox.Text = profile.ExcludeRegexA;
                ExcludeRegexBBox.Text = profile.ExcludeRegexB;
                ExcludeRegexCBox.Text = profile.ExcludeRegexC;
                SelectPreviewRowLimit(profile.PreviewRowLimit);

                // Copies each mapping and column, so later edits to the live lists do not change
                // the profile objects held in _profiles.
                _mappings.Clear();
                foreach (ValidationFieldMapping mapping in profile.Mappings)
                {
                    _mappings.Add(new ValidationFieldMapping
                    {
                        FieldA = mapping.FieldA,
                        FieldB = mapping.FieldB,
                        FieldC = mapping.FieldC
                    });
                }

                _resultColumns.Clear();
                foreach (ValidationResultPropertyColumn column in profile.ResultColumns)
                {
                    _resultColumns.Add(new ValidationResultPropertyColumn
                    {
                        Source = column.Source,
                        Field = column.Field
                    });
                }

                UpdateResultColumns();
                // Class choices loaded from a profile count as saved when each required side has a
                // check, so no extra Save click is needed.
                _classSelectionApplied = HasRequiredClassSelections();
                RefreshPreviews();
                StatusText.Text = _classSelectionApplied ? "Selection '" + profile.Name + "' loaded. Review fields or click Validate." : "Selection '" + profile.Name + "' loaded. Choose classes before validating.";
                UpdateResultsGuideOverlay();
            }
            finally
            {
                // Cleared in finally, so it is reset even on the early return or on an exception.
                _suppressProfileEvents = false;
            }
        }

        /// <summary>
        /// Refills _profiles from the store and selects the profile whose name matches
        /// selectedName, ignoring case. If none matches, SelectedItem becomes null but the typed
        /// text still shows the name. The flag keeps SelectionCombo_SelectionChanged from
        /// reapplying the profile.
        /// </summary>
        private void ReloadProfiles(string selectedName)
        {
            _suppressProfileEvents = true;
            _profiles.Clear();
            foreach (ValidatorSelectionProfile item in ValidatorSelectionStore.Load())
            {
                _profiles.Add(item);
            }

            SelectionCombo.SelectedItem = _profiles.FirstOrDefault(p => String.Equals(p.Name, selectedName, StringComparison.OrdinalIgnoreCase));
            SelectionCombo.Text = selectedName;
            _suppressProfileEvents = false;
        }

        /// <summary>
        /// An unknown name leaves the combo's current selection unchanged. Matching ignores case.
        /// </summary>
        private void SelectSource(ComboBox combo, string sourceName)
        {
            ValidatorSourceOption match = _sourceOptions.FirstOrDefault(s => String.Equals(s.Name, sourceName, StringComparison.OrdinalIgnoreCase));
            if (match != null)
            {
                combo.SelectedItem = match;
            }
        }

        /// <summary>
        /// Builds a side's class tree and chooses which classes start checked. With no data set,
        /// only side C is reset, and A and B keep their old state. An explicit class list, even an
        /// empty one, is used as given. Legacy families apply only when the class list is null:
        /// families ["Pipe"] with null classes checks every class whose family is Pipe, but with
        /// classes [] nothing is checked.
        /// </summary>
        private void LoadClassTreeOptions(string side, IReadOnlyCollection<string> selectedFamilies = null, IReadOnlyCollection<string> selectedClasses = null)
        {
            ValidationDataSet dataSet = SideDataSet(side);
            if (dataSet == null)
            {
                if (side == "C")
                {
                    _classTreeRootC = null;
                    _selectedClassesC.Clear();
                    _classTreeItemsC.Clear();
                }
                return;
            }

            ValidationClassTreeNode root = ValidationClassTreeBuilder.Build(dataSet);
            HashSet<string> checkedClasses = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (selectedClasses != null)
            {
                checkedClasses = selectedClasses.ToHashSet(StringComparer.OrdinalIgnoreCase);
            }

            HashSet<string> legacyFamilies = new HashSet<string>(
                (selectedFamilies ?? Array.Empty<string>()).Where(f => !String.IsNullOrWhiteSpace(f)),
                StringComparer.OrdinalIgnoreCase);
            if (legacyFamilies.Count > 0 && selectedClasses == null)
            {
                checkedClasses.Clear();
                foreach (string className in dataSet.Classes.Where(c =>
                             dataSet.ClassFamilies.TryGetValue(c, out string family)
                             && legacyFamilies.Contains(family)))
                {
                    checkedClasses.Add(className);
                }
            }

            switch (side)
            {
                case "A":
                    _classTreeRootA = root;
                    // The new set replaces the old one for this side instead of being merged into
                    // it.
                    _selectedClassesA = checkedClasses;
                    break;
                case "B":
                    _classTreeRootB = root;
                    _selectedClassesB = checkedClasses;
                    break;
                case "C":
                    _classTreeRootC = root;
                    _selectedClassesC = checkedClasses;
                    break;
            }

            RebuildClassTree(side);
        }

        /// <summary>
        /// Shows a filtered clone of the stored root, so searching never changes the master tree.
        /// Items are cleared first, so stale nodes disappear even when the root is null or nothing
        /// matches the search.
        /// </summary>
        private void RebuildClassTree(string side)
        {
            ObservableCollection<ValidationClassTreeNode> items = side == "A" ? _classTreeItemsA
                : side == "B" ? _classTreeItemsB
                : side == "C" ? _classTreeItemsC
                : null;
            if (items == null)
                return;

            ValidationClassTreeNode source = side == "A" ? _classTreeRootA
                : side == "B" ? _classTreeRootB
                : side == "C" ? _classTreeRootC
                : null;
            HashSet<string> checkedClasses = side == "A" ? _selectedClassesA
                : side == "B" ? _selectedClassesB
                : side == "C" ? _selectedClassesC
                : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string filter = (side == "A" ? ClassATreeSearchBox.Text
                : side == "B" ? ClassBTreeSearchBox.Text
                : side == "C" ? ClassCTreeSearchBox.Text
                : "")?.Trim() ?? "";
            items.Clear();
            if (source == null)
                return;

            ValidationClassTreeNode clone = CloneClassTree(source, filter);
            if (clone == null)
                return;

            // Restore applies the side's check set to the clone. The flag makes
            // ClassTreeNode_CheckedChanged ignore these changes, so restoring checks does not mark
            // the selection as unsaved. Handlers are attached only afterwards.
            _suppressFilterEvents = true;
            clone.Restore(checkedClasses);
            _suppressFilterEvents = false;
            AssignClassTreeHandlers(clone, side);
            items.Add(clone);
        }

        /// <summary>
        /// Recursively copies the tree, keeping a node that matches the search or has a kept
        /// descendant. With no filter, each node keeps all its ClassNames. With a filter, a node
        /// keeps its own name only if it matches, plus the filtered names of its children, so
        /// checking a parent affects only the visible classes. For example, under filter "Gate", a
        /// non-matching "Valve" parent with child "GateValve" is kept and holds only the child's
        /// names.
        /// </summary>
        private ValidationClassTreeNode CloneClassTree(ValidationClassTreeNode source, string filter)
        {
            bool filtering = !String.IsNullOrWhiteSpace(filter);
            bool matches = !filtering
                           || Contains(source.Name, filter)
                           || Contains(source.Label, filter);
            ValidationClassTreeNode clone = new ValidationClassTreeNode
            {
                Name = source.Name,
                DisplayName = source.DisplayName,
                Label = source.Label,
                Count = source.Count,
                IsExpanded = filtering || source.IsExpanded
            };

            if (!filtering)
            {
                foreach (string className in source.ClassNames)
                {
                    clone.ClassNames.Add(className);
                }
            }
            else if (matches && source.ClassNames.Contains(source.Name))
            {
                clone.ClassNames.Add(source.Name);
            }

            foreach (ValidationClassTreeNode child in source.Children)
            {
                ValidationClassTreeNode cloneChild = CloneClassTree(child, filter);
                if (cloneChild == null)
                    continue;

                clone.AddChild(cloneChild);
                if (filtering)
                {
                    foreach (string className in cloneChild.ClassNames)
                    {
                        clone.ClassNames.Add(className);
                    }
                }
            }

            // Returning null tells the caller to drop this branch.
            return matches || clone.Children.Count > 0 ? clone : null;
        }

        /// <summary>
        /// The lambda captures side, so one shared handler knows which class set to update.
        /// </summary>
        private void AssignClassTreeHandlers(ValidationClassTreeNode node, string side)
        {
            node.CheckedChanged = (treeNode, isChecked) => ClassTreeNode_CheckedChanged(side, treeNode, isChecked);
            foreach (ValidationClassTreeNode child in node.Children)
            {
                AssignClassTreeHandlers(child, side);
            }
        }

        /// <summary>
        /// Adds or removes each of the node's ClassNames according to the new check state. An
        /// indeterminate (null) state is ignored. Any real change marks the selection unsaved until
        /// Save class choices is clicked again.
        /// </summary>
        private void ClassTreeNode_CheckedChanged(string side, ValidationClassTreeNode node, bool? isChecked)
        {
            if (_suppressFilterEvents || !isChecked.HasValue)
                return;

            HashSet<string> checkedClasses = side == "A" ? _selectedClassesA
                : side == "B" ? _selectedClassesB
                : side == "C" ? _selectedClassesC
                : null;
            if (checkedClasses == null)
                return;

            foreach (string className in node.ClassNames)
            {
                if (isChecked.Value)
                    checkedClasses.Add(className);
                else
                    checkedClasses.Remove(className);
            }

            _classSelectionApplied = false;
            StatusText.Text = "Class selection changed. Click Save class choices before validating.";
            UpdateResultsGuideOverlay();
        }

        /// <summary>
        /// Toggles the node itself: null or false becomes true, and true becomes false. Marking the
        /// event handled keeps the CheckBox's default click handling from toggling it a second
        /// time.
        /// </summary>
        private void ClassTreeCheckBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is CheckBox checkBox) || !(checkBox.DataContext is ValidationClassTreeNode node))
                return;

            node.IsChecked = !(node.IsChecked ?? false);
            e.Handled = true;
        }

        /// <summary>
        /// Gives the Space key the same toggle, so keyboard use matches the mouse.
        /// </summary>
        private void ClassTreeCheckBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Space
                || !(sender is CheckBox checkBox)
                || !(checkBox.DataContext is ValidationClassTreeNode node))
            {
                return;
            }

            node.IsChecked = !(node.IsChecked ?? false);
            e.Handled = true;
        }
    }
}
