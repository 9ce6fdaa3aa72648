/*
 * Maps a side letter (A, B or C) to that side's own field, collection or combo box, and builds
 * string keys for caching row reads and for keeping a user's picks when the source list is
 * refreshed. It also drives the inline progress bar and copies each update to the loader window
 * when one is open. It parses and checks the results search box as well. TokenizeSearchQuery
 * splits the text, ParseSearchQuery puts terms joined by "|" into OR groups, and
 * MatchesSearchQuery requires every group to match.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Threading;
using Plant3DDataBridge.Config;
using Plant3DDataValidator.Models;

namespace Plant3DDataValidator.UI
{
    /// <summary>
    /// UI for the Plant 3D Data Validator.
    /// </summary>
    public partial class DataValidatorWindow : UserControl, IComponentConnector, IStyleConnector
    {
        // ----- Generic per-side helpers -----
        private void SetTreeChecked(string side, bool isChecked)
        {
            // Only the root nodes are set here. The side letter picks the matching tree
            // collection, and an unknown letter leaves it null.
            ObservableCollection<ValidationClassTreeNode> treeItems;
            switch (side)
            {
                case "A":
                    treeItems = _classTreeItemsA;
                    break;
                case "B":
                    treeItems = _classTreeItemsB;
                    break;
                case "C":
                    treeItems = _classTreeItemsC;
                    break;
                default:
                    treeItems = null;
                    break;
            }
            // An unknown side returns before anything changes, so the saved-selection flag and the
            // status text stay as they were.
            if (treeItems == null) return;
            foreach (var root in treeItems)
            {
                root.IsChecked = isChecked;
            }
            // Clearing this flag means the current class choices must be saved again before
            // validating, and the overlay is refreshed to show that.
            _classSelectionApplied = false;
            StatusText.Text = "Class selection changed. Click Save class choices before validating.";
            UpdateResultsGuideOverlay();
        }

        /// <summary>
        /// Single CTS lifecycle helper for user-initiated loads. Cancels any
        /// previous in-flight load, then issues a fresh CTS. Callers must call
        /// EndCancelableLoad() when the load is finished (success or failure).
        /// </summary>
        private CancellationTokenSource BeginCancelableLoad()
        {
            // The old source is cancelled before it is disposed, so a load still holding its token
            // sees the cancellation. The returned source is the same instance that is stored in
            // the field.
            _loadCancellation?.Cancel();
            _loadCancellation?.Dispose();
            _loadCancellation = new CancellationTokenSource();
            return _loadCancellation;
        }

        private void EndCancelableLoad()
        {
            // Clearing the field means the next BeginCancelableLoad has nothing left to cancel or
            // dispose.
            _loadCancellation?.Dispose();
            _loadCancellation = null;
        }

        private void RefreshPreviews()
        {
            // Each side is rebound only if its data has been loaded. Side C also needs an option
            // selected in its source combo, so a loaded C dataset stays hidden once C has no
            // source.
            if (_dataA != null) BindDataSet(_dataA, KeyACombo, PreviewAGrid, PreviewATitle, "A");
            if (_dataB != null) BindDataSet(_dataB, KeyBCombo, PreviewBGrid, PreviewBTitle, "B");
            if (_dataC != null && SourceCCombo.SelectedItem is ValidatorSourceOption) BindDataSet(_dataC, KeyCCombo, PreviewCGrid, PreviewCTitle, "C");
        }

        private IReadOnlyCollection<string> SelectedClassNames(string side)
        {
            HashSet<string> classSet;
            switch (side)
            {
                case "A":
                    classSet = _selectedClassesA;
                    break;
                case "B":
                    classSet = _selectedClassesB;
                    break;
                case "C":
                    classSet = _selectedClassesC;
                    break;
                default:
                    // An unknown side gets an empty case-insensitive set, so callers receive an
                    // empty list rather than null.
                    classSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    break;
            }
            // ToList returns a copy, so callers cannot change the stored selection through the
            // result.
            return classSet.ToList();
        }

        private bool HasClassTree(string side)
        {
            switch (side)
            {
                case "A": return _classTreeRootA != null;
                case "B": return _classTreeRootB != null;
                case "C": return _classTreeRootC != null;
                default: return false;
            }
        }

        private ValidationDataSet SideDataSet(string side)
        {
            switch (side)
            {
                case "A": return _dataA;
                case "B": return _dataB;
                case "C": return _dataC;
                default: return null;
            }
        }

        /// <summary>
        /// An unknown side letter is ignored and no field changes.
        /// </summary>
        private void SetSideDataSet(string side, ValidationDataSet dataSet)
        {
            switch (side)
            {
                case "A": _dataA = dataSet; break;
                case "B": _dataB = dataSet; break;
                case "C": _dataC = dataSet; break;
            }
        }

        /// <summary>
        /// An unknown side letter is ignored, as in SetSideDataSet.
        /// </summary>
        private void SetSidePreviewLimit(string side, int limit)
        {
            switch (side)
            {
                case "A": _previewLoadLimitA = limit; break;
                case "B": _previewLoadLimitB = limit; break;
                case "C": _previewLoadLimitC = limit; break;
            }
        }

        private HashSet<string> SideSelectedClasses(string side)
        {
            switch (side)
            {
                case "A": return _selectedClassesA;
                case "B": return _selectedClassesB;
                case "C": return _selectedClassesC;
                // This fresh set is not stored anywhere, so anything a caller adds to it for an
                // unknown side is lost.
                default: return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            }
        }

        private ValidatorSourceOption SideSource(string side)
        {
            switch (side)
            {
                // The "as" cast gives null when nothing is selected or the selected item is not a
                // ValidatorSourceOption.
                case "A": return SourceACombo.SelectedItem as ValidatorSourceOption;
                case "B": return SourceBCombo.SelectedItem as ValidatorSourceOption;
                case "C": return SourceCCombo.SelectedItem as ValidatorSourceOption;
                default: return null;
            }
        }

        private static string SourceCacheKey(ValidatorSourceOption source)
        {
            // The cache key includes the definition's type, connection string, table or view,
            // sheet and entity set, so a source whose connection details change no longer matches
            // older cached rows. Without a DataSourceDef the key falls back to "Kind:Name".
            DataSourceDef def = source.Definition as DataSourceDef;
            if (def == null)
                return string.Format("{0}:{1}", source.Kind, source.Name);
            return string.Format("{0}:{1}:{2}:{3}:{4}:{5}:{6}",
                source.Kind, source.Name,
                def.DataSourceType,
                def.ConnectionString,
                def.TableOrView,
                def.SheetName,
                def.EntitySet);
        }

        /// <summary>
        /// Stable selection identity for a single ValidatorSourceOption — used when
        /// reconciling a refreshed catalog with the user's prior picks. Deliberately
        /// does NOT include the underlying Definition's connection details, so a
        /// refreshed definition for the same logical source keeps the selection.
        /// </summary>
        private static string SourceSelectionKey(ValidatorSourceOption source)
        {
            return string.Format("{0}:{1}", source.Kind, source.Name);
        }

        private static string SelectedSourceSelectionKey(ComboBox combo)
        {
            // Returns null when the combo has no ValidatorSourceOption selected.
            var option = combo.SelectedItem as ValidatorSourceOption;
            return option != null ? SourceSelectionKey(option) : null;
        }

        /// <summary>
        /// Merge a freshly-enumerated catalog with the previously-bound one so a
        /// refresh does not strand the user's selection or any source referenced
        /// by a required name. Missing entries are carried over from the previous
        /// catalog, matched by SourceSelectionKey or by name.
        /// </summary>
        private static IReadOnlyList<ValidatorSourceOption> ReconcileSourceOptions(
            IReadOnlyList<ValidatorSourceOption> refreshedOptions,
            IReadOnlyList<ValidatorSourceOption> previousOptions,
            bool preserveSelection,
            IEnumerable<string> requiredSelectionKeys,
            IEnumerable<string> requiredNames)
        {
            // An empty refreshed catalog returns the whole previous catalog, so a refresh that
            // finds nothing does not clear the list.
            if (previousOptions.Count == 0) return refreshedOptions;
            if (refreshedOptions.Count == 0) return previousOptions;

            // Works on a copy, so the caller's refreshed list is left unchanged.
            var merged = refreshedOptions.ToList();

            if (preserveSelection)
            {
                // Selection keys are restored only when preserveSelection is true, but required
                // names below are always restored. Blank keys are skipped. Keys compare
                // case-insensitively, and an entry is added only if the refreshed list lacks it
                // and the previous list has it.
                foreach (string key in requiredSelectionKeys.Where(k => !string.IsNullOrWhiteSpace(k)))
                {
                    if (merged.Any(s => string.Equals(SourceSelectionKey(s), key, StringComparison.OrdinalIgnoreCase)))
                        continue;
                    var priorMatch = previousOptions.FirstOrDefault(s => string.Equals(SourceSelectionKey(s), key, StringComparison.OrdinalIgnoreCase));
                    if (priorMatch != null) merged.Add(priorMatch);
                }
            }

            // Required names are matched by Name alone, so a previous entry comes back even if its
            // Kind differs from a refreshed entry's Kind.
            foreach (string name in requiredNames.Where(n => !string.IsNullOrWhiteSpace(n)))
            {
                if (merged.Any(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)))
                    continue;
                var priorMatch = previousOptions.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
                if (priorMatch != null) merged.Add(priorMatch);
            }

            return merged;
        }

        private ValidatorSourceOption FindSource(string selectionKey, string name, ValidatorSourceOption exclude = null)
        {
            // The selection key is tried first. The name is a fallback used only when no key match
            // exists. Any option equal to exclude (compared with !=) is skipped in both lookups.
            ValidatorSourceOption match = !string.IsNullOrWhiteSpace(selectionKey) 
                ? _sourceOptions.FirstOrDefault(s => s != exclude && string.Equals(SourceSelectionKey(s), selectionKey, StringComparison.OrdinalIgnoreCase)) 
                : null;
            if (match == null)
            {
                // With no key match and a blank name there is nothing to search for, so the result
                // is null.
                if (string.IsNullOrWhiteSpace(name)) return null;
                match = _sourceOptions.FirstOrDefault(s => s != exclude && string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
            }
            return match;
        }

        private static string RowCacheKey(ValidatorSourceOption source, ValidatorRowLoadRequest request)
        {
            // Order-insensitive on Fields/Families/Classes so a re-sorted request
            // still hits the cache. MaxRows participates explicitly so a limited
            // preview read never satisfies a full-data validation read.
            string fields = string.Join("|", request.Fields.OrderBy(f => f, StringComparer.OrdinalIgnoreCase));
            string families = string.Join("|", request.Families.OrderBy(f => f, StringComparer.OrdinalIgnoreCase));
            string classes = string.Join("|", request.Classes.OrderBy(c => c, StringComparer.OrdinalIgnoreCase));
            // For example, fields ["b", "A"] with no families or classes and MaxRows 500 give
            // "<source key>::F=A|b::Fam=::UseCls=False::Cls=::Max=500".
            return string.Format("{0}::F={1}::Fam={2}::UseCls={3}::Cls={4}::Max={5}",
                SourceCacheKey(source),
                fields,
                families,
                request.UseClassFilter,
                classes,
                request.MaxRows);
        }

        /// <summary>
        /// SharePoint Excel sources are counted together with OData here.
        /// </summary>
        private static bool IsODataSource(ValidatorSourceOption source)
        {
            // Returns false when the Definition is not a DataSourceDef.
            DataSourceDef def = source.Definition as DataSourceDef;
            if (def == null) return false;
            DataSourceType type = def.DataSourceType;
            return type == DataSourceType.ExcelSharePoint || type == DataSourceType.OData;
        }

        // ----- Progress-bar helpers -----
        private void ShowProgress(string message)
        {
            // The indeterminate style fits loads where no count is known yet, so Value is reset to
            // 0. The same message goes to the status bar and, if open, to the loader window.
            LoadProgressBar.Visibility = Visibility.Visible;
            LoadProgressText.Visibility = Visibility.Visible;
            LoadProgressBar.IsIndeterminate = true;
            LoadProgressBar.Value = 0;
            LoadProgressText.Text = message;
            StatusText.Text = message;
            if (_viewLoaderWindow != null) _viewLoaderWindow.SetIndeterminate(message, "");
            PumpUi();
        }

        private void UpdateProgress(string phase, int current, int total, string detail = "")
        {
            LoadProgressBar.Visibility = Visibility.Visible;
            LoadProgressText.Visibility = Visibility.Visible;
            LoadProgressBar.IsIndeterminate = false;
            // The maximum is at least 1, so a zero total still gives a valid range. Value is
            // clamped to the range 0 to total, but the text shows the raw count. For example,
            // current 120 with total 100 fills the bar and reads "Phase 120/100".
            LoadProgressBar.Maximum = Math.Max(1, total);
            LoadProgressBar.Value = Math.Max(0, Math.Min(current, total));
            string detailPart = string.IsNullOrWhiteSpace(detail) ? "" : (" - " + detail);
            // The n0 format adds the current culture's group separators, so 1234 shows as "1,234"
            // in an English culture.
            LoadProgressText.Text = string.Format("{0} {1:n0}/{2:n0}{3}", phase, current, total, detailPart);
            StatusText.Text = LoadProgressText.Text;
            if (_viewLoaderWindow != null) _viewLoaderWindow.SetProgress(phase, current, total, detail);
            PumpUi();
        }

        private void UpdateRowProgress(string phase, int rowsLoaded, int processed, int? total)
        {
            LoadProgressBar.Visibility = Visibility.Visible;
            LoadProgressText.Visibility = Visibility.Visible;

            // A null or non-positive total switches to indeterminate mode and drops the "scanned"
            // part. For example, total null with 250 rows loaded reads "Phase: 250 row(s) loaded".
            if (total.GetValueOrDefault() > 0)
            {
                LoadProgressBar.IsIndeterminate = false;
                LoadProgressBar.Maximum = total.Value;
                LoadProgressBar.Value = Math.Max(0, Math.Min(processed, total.Value));
                LoadProgressText.Text = string.Format(
                    "{0}: {1:n0} row(s) loaded, {2:n0}/{3:n0} scanned",
                    phase, rowsLoaded, processed, total.Value);
            }
            else
            {
                LoadProgressBar.IsIndeterminate = true;
                LoadProgressText.Text = string.Format(
                    "{0}: {1:n0} row(s) loaded",
                    phase, rowsLoaded);
            }

            StatusText.Text = LoadProgressText.Text;
            if (_viewLoaderWindow != null)
            {
                // The loader window receives the processed count as its current value and 0 as its
                // total when the total is unknown. Its detail text repeats the inline message
                // without the phase.
                _viewLoaderWindow.SetProgress(
                    phase,
                    processed,
                    total.GetValueOrDefault(),
                    total.GetValueOrDefault() > 0 ? string.Format("{0:n0} row(s) loaded, {1:n0}/{2:n0} scanned", rowsLoaded, processed, total.Value) : string.Format("{0:n0} row(s) loaded", rowsLoaded));
            }
            PumpUi();
        }

        private void HideProgress()
        {
            // StatusText is left alone here, so the last progress message stays visible after the
            // bar is hidden.
            LoadProgressBar.IsIndeterminate = false;
            LoadProgressBar.Value = 0;
            LoadProgressBar.Visibility = Visibility.Collapsed;
            LoadProgressText.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Lets WPF flush any pending UI work so the progress bar repaints
        /// mid-load instead of waiting for the synchronous load to finish.
        /// </summary>
        private void PumpUi()
        {
            // Invoking an empty action at Background priority from the UI thread runs a nested
            // dispatcher loop. That loop first processes the higher-priority queued work, such as
            // layout and render, so the progress changes paint before the synchronous load goes
            // on.
            Dispatcher.Invoke(DispatcherPriority.Background, (Action)(() => { }));
        }

        private static IReadOnlyList<List<SearchTerm>> ParseSearchQuery(string search)
        {
            // Each term starts a new group unless a "|" came just before it. For example, "a b|c"
            // gives the groups [a] and [b, c], meaning a AND (b OR c). A leading "|" has no group
            // to join, and a trailing "|" is dropped.
            var alternatives = new List<List<SearchTerm>>();
            List<SearchTerm> current = null;
            bool nextOnly = false;
            foreach (string token in TokenizeSearchQuery(search))
            {
                if (token == "|")
                {
                    nextOnly = true;
                    continue;
                }

                SearchTerm term = ParseSearchTerm(token);
                // A dropped term such as "tag:" does not reset nextOnly, so in "x | tag: y" the
                // term y still joins x's group.
                if (term == null)
                    continue;

                if (current == null || !nextOnly)
                {
                    current = new List<SearchTerm>();
                    alternatives.Add(current);
                }
                current.Add(term);
                nextOnly = false;
            }
            return alternatives;
        }

        private static SearchTerm ParseSearchTerm(string token)
        {
            int colon = token.IndexOf(':');
            // A token ending in its first colon, such as "tag:", names a field with no value and
            // is dropped.
            if (colon > 0 && colon == token.Length - 1)
                return null;
            // No colon, or a colon at position 0 such as ":abc", makes the whole token free text.
            if (colon <= 0)
                return new SearchTerm(null, token);

            string field = token.Substring(0, colon).Trim();
            string value = token.Substring(colon + 1).Trim();
            // This covers a quoted blank value such as tag:" ", which becomes "tag: " after the
            // quotes are removed. It is dropped like "tag:".
            if (!string.IsNullOrWhiteSpace(field) && string.IsNullOrWhiteSpace(value))
                return null;

            // A blank field name can only come from a quoted token such as " :x". It falls back to
            // free text on the whole token.
            return string.IsNullOrWhiteSpace(field)
                ? new SearchTerm(null, token)
                : new SearchTerm(field, value);
        }

        private static IEnumerable<string> TokenizeSearchQuery(string search)
        {
            var token = new StringBuilder();
            bool inQuote = false;
            // Quote marks only toggle quoting and are never kept. Inside quotes, whitespace and
            // "|" are literal. For example, tag:"A B"|x gives "tag:A B", "|", "x". An unclosed
            // quote keeps the rest of the text in one token.
            foreach (char c in search)
            {
                if (c == '"')
                {
                    inQuote = !inQuote;
                }
                else if (!inQuote && char.IsWhiteSpace(c))
                {
                    if (token.Length > 0)
                    {
                        yield return token.ToString();
                        token.Clear();
                    }
                }
                else if (!inQuote && c == '|')
                {
                    if (token.Length > 0)
                    {
                        yield return token.ToString();
                        token.Clear();
                    }
                    yield return "|";
                }
                else
                {
                    token.Append(c);
                }
            }

            if (token.Length > 0)
                yield return token.ToString();
        }

        private bool MatchesSearchQuery(ValidationIssue issue, IReadOnlyList<List<SearchTerm>> groups)
        {
            // An empty query, such as a blank search box, matches every issue. Otherwise every
            // group needs at least one matching term.
            return groups.Count == 0 || groups.All(group => group.Any(term => MatchesSearchTerm(issue, term)));
        }

        private bool MatchesSearchTerm(ValidationIssue issue, SearchTerm term)
        {
            // A term without a field is checked against all searchable text joined together. A
            // fielded term matches if any value of the named field contains it.
            if (string.IsNullOrWhiteSpace(term.Field))
                return Contains(ResultSearchIndex(issue), term.Value);

            foreach (string value in ResultFieldValues(issue, term.Field))
            {
                if (Contains(value, term.Value))
                    return true;
            }
            return false;
        }

        private IEnumerable<string> ResultFieldValues(ValidationIssue issue, string field)
        {
            // Normalising lets "Field A", "field_a" and "FieldA" all become "fielda". A plain name
            // such as "field" or "value" returns the values of every side, and side C only counts
            // when a C source is present.
            string normalized = NormalizeSearchField(field);

            if (normalized == "status" || normalized == "kind")
                yield return issue.Status;
            if (normalized == "key" || normalized == "tag")
                yield return issue.Key;
            if (normalized == "field" || normalized == "fielda" || normalized == "afield")
                yield return issue.FieldA;
            if (normalized == "field" || normalized == "fieldb" || normalized == "bfield")
                yield return issue.FieldB;
            if (HasDataCSource && (normalized == "field" || normalized == "fieldc" || normalized == "cfield"))
                yield return issue.FieldC;
            if (normalized == "value" || normalized == "valuea" || normalized == "avalue")
                yield return issue.ValueA;
            if (normalized == "value" || normalized == "valueb" || normalized == "bvalue")
                yield return issue.ValueB;
            if (HasDataCSource && (normalized == "value" || normalized == "valuec" || normalized == "cvalue"))
                yield return issue.ValueC;
            if (normalized == "location" || normalized == "locationa" || normalized == "alocation")
                yield return issue.LocationA;
            if (normalized == "location" || normalized == "locationb" || normalized == "blocation")
                yield return issue.LocationB;
            if (HasDataCSource && (normalized == "location" || normalized == "locationc" || normalized == "clocation"))
                yield return issue.LocationC;
            if (normalized == "message")
                yield return issue.Message;

            // Extra columns are matched by their normalised header as well. A header that
            // normalises to a built-in name, such as "Status", yields both values.
            foreach (var column in VisibleResultPropertyColumns())
            {
                if (normalized == NormalizeSearchField(column.Header))
                {
                    yield return ExtraResultValue(issue, column);
                }
            }
        }

        private string ResultSearchIndex(ValidationIssue issue)
        {
            // Values are joined with single spaces, so a quoted term containing a space can match
            // across the end of one value and the start of the next.
            var values = new List<string>
            {
                issue.Status, issue.Key,
                issue.FieldA, issue.FieldB,
                issue.ValueA, issue.ValueB,
                issue.LocationA, issue.LocationB,
                issue.Message
            };
            if (HasDataCSource)
            {
                values.Add(issue.FieldC);
                values.Add(issue.ValueC);
                values.Add(issue.LocationC);
            }
            values.AddRange(VisibleResultPropertyColumns().Select(column => ExtraResultValue(issue, column)));
            return string.Join(" ", values);
        }

        private static string ExtraResultValue(ValidationIssue issue, ValidationResultPropertyColumn column)
        {
            string saved;
            // A saved extra value, looked up by the exact column header, takes precedence over
            // reading the live row.
            if (issue.SavedExtraValues.TryGetValue(column.Header, out saved))
                return saved;

            ValidationRow row;
            // A null or unrecognised column Source reads from row A. A missing row or field gives
            // "".
            switch (column.Source?.ToUpperInvariant())
            {
                case "B":
                    row = issue.RowB;
                    break;
                case "C":
                    row = issue.RowC;
                    break;
                case "A":
                default:
                    row = issue.RowA;
                    break;
            }
            return row?.Text(column.Field) ?? "";
        }

        private static bool Contains(string source, string value)
        {
            // The comparison is culture-aware and ignores case and non-spacing marks, so "resume"
            // matches "Résumé". Null on either side is treated as "".
            return CultureInfo.CurrentCulture.CompareInfo.IndexOf(
                source ?? "",
                value ?? "",
                CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0;
        }

        private static string NormalizeSearchField(string field)
        {
            // Keeps only letters and digits, lowercased, so "Location B" becomes "locationb".
            return new string(field.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
        }

        // Picks the most-likely-unique identifier from a field list. Strong candidates are
        // common tag-style names; falls back to whichever field exists first. Returns "" when
        // there are no fields.
        private static string PreferredKey(IReadOnlyList<string> fields)
        {
            string[] preferType = { "Tag", "TagNo", "Tag Number", "TagNumber", "LineNumber", "ItemNumber", "PnPID" };
            // The order of this list decides the result, not the order of the fields. Fields
            // ["PnPID", "tag"] give "Tag", spelled as in this list rather than as in the field
            // list, because matching ignores case.
            return preferType.FirstOrDefault(p => fields.Any(f => string.Equals(f, p, StringComparison.OrdinalIgnoreCase)))
                ?? fields.FirstOrDefault()
                ?? "";
        }
    }
}
