/*
 * Shows a dialog for reviewing planned property changes, with one row per object and one diff
 * column per property. The user can accept changes cell by cell, object by object, or all at once.
 * The constructor builds rows through SyncPreviewModel.BuildRows, derives the property columns,
 * applies the search filter and sets up the buttons. Later actions change the Selected, Staged and
 * IsObjectSelected flags on rows and cells, then call RefreshButtons to recompute counts and
 * labels. Search text is debounced and parsed into OR groups of AND terms, and pasted lists become
 * OR queries. On submit, staged cells become PlannedChange items via
 * SyncPreviewModel.AcceptedChanges, and the window closes with DialogResult true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Plant3DDataBridge.Sync;

namespace Plant3DDataBridge.UI
{
    public partial class SyncPreviewWindow : Window
    {
        /// <summary>
        /// Every row built from the incoming changes, whatever the search filter. Selection
        /// clearing, staging and the staged counts all walk this list, so rows hidden by a search
        /// still keep and count their accepted cells.
        /// </summary>
        private readonly List<SyncPreviewRow> _allRows = new List<SyncPreviewRow>();
        /// <summary>
        /// Distinct property names in the order they first appear in the changes. This list decides
        /// the order of the diff columns and which template columns count as property columns.
        /// </summary>
        private readonly List<string> _propColumns = new List<string>();
        /// <summary>
        /// The subset currently bound to the grid. It is replaced, not edited, on each search, and
        /// the status line counts from it.
        /// </summary>
        private List<SyncPreviewRow> _filteredRows = new List<SyncPreviewRow>();
        /// <summary>
        /// Restarted on every keystroke, so filtering runs once, 250 ms after the last change to
        /// the search text.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _searchDebounce =
            new System.Windows.Threading.DispatcherTimer();
        /// <summary>
        /// Rows picked as whole objects, by selecting a fixed column such as Tag. When this list is
        /// non-empty, "Accept" stages every unstaged cell of these rows instead of only the
        /// selected cells.
        /// </summary>
        private readonly List<SyncPreviewRow> _objectApplyRows = new List<SyncPreviewRow>();
        /// <summary>
        /// Set around programmatic clears of the grid selection, so the selection handler does not
        /// wipe and rebuild the flags that were just staged.
        /// </summary>
        private bool _suppressSelectionHandler;
        /// <summary>
        /// Cell column and row under the mouse at the last right-click, captured before the context
        /// menu opens. Both are null when the click was outside a row or cell.
        /// </summary>
        private DataGridColumn _contextColumn;
        private SyncPreviewRow _contextRow;

        /// <summary>
        /// Filled only by CollectAccepted, just before the dialog closes with DialogResult true.
        /// The caller reads it after ShowDialog returns.
        /// </summary>
        public List<PlannedChange> AcceptedChanges { get; } = new List<PlannedChange>();

        public SyncPreviewWindow(IReadOnlyList<PlannedChange> changes)
        {
            Plant3DToolkit.UI.WindowPlacementStore.Attach(this, "Plant3DDataBridge.SyncPreviewWindow");
            InitializeComponent();

            // Hooked here so that closing by the title bar also goes through the discard prompt.
            Closing += Window_Closing;

            _searchDebounce.Interval = TimeSpan.FromMilliseconds(250);
            // The tick stops the timer before filtering, so each burst of typing produces exactly
            // one ApplySearch.
            _searchDebounce.Tick += (_, _) => { _searchDebounce.Stop(); ApplySearch(); };

            // Order matters: BuildColumns reads _propColumns filled by BuildData, ApplySearch
            // binds the rows to those columns, and RefreshButtons needs the rows to count staged
            // and selected cells.
            BuildData(changes);
            BuildColumns();
            ApplySearch();
            RefreshButtons();
        }

        private void BuildData(IReadOnlyList<PlannedChange> changes)
        {
            _allRows.AddRange(SyncPreviewModel.BuildRows(changes));

            foreach (var c in changes)
            {
                // A property seen in several changes gets only one column, for example three
                // changes to "Size" on different objects.
                if (!_propColumns.Contains(c.Property))
                    _propColumns.Add(c.Property);
            }
        }

        private void BuildColumns()
        {
            // Rebuilt from scratch, so the column set always matches _propColumns. The four fixed
            // columns come first, then one column per property.
            Grid.Columns.Clear();

            Grid.Columns.Add(new DataGridTextColumn
            {
                Header = "Tag",
                Binding = new System.Windows.Data.Binding("Tag"),
                Width = DataGridLength.Auto,
                IsReadOnly = true,
                ElementStyle = CreateTagStyle()
            });

            Grid.Columns.Add(new DataGridTextColumn
            {
                Header = "Class",
                Binding = new System.Windows.Data.Binding("ClassName"),
                Width = DataGridLength.Auto,
                IsReadOnly = true,
                ElementStyle = CreateMutedStyle()
            });

            Grid.Columns.Add(new DataGridTextColumn
            {
                Header = "Key",
                Width = DataGridLength.Auto,
                IsReadOnly = true,
                Binding = new System.Windows.Data.Binding("KeyValue") { FallbackValue = "" },
                ElementStyle = CreateMutedStyle()
            });

            Grid.Columns.Add(new DataGridTextColumn
            {
                Header = "Drawing",
                Binding = new System.Windows.Data.Binding("DrawingName"),
                Width = DataGridLength.Auto,
                IsReadOnly = true,
                ElementStyle = CreateMutedStyle()
            });

            foreach (var prop in _propColumns)
            {
                // Template columns mark property columns: GetColumnPropertyName recognises only
                // template columns whose header is a known property name.
                var col = new DataGridTemplateColumn
                {
                    Header = prop,
                    Width = DataGridLength.Auto,
                    IsReadOnly = true,
                    SortMemberPath = prop
                };
                col.CellTemplate = CreateDiffCellTemplate(prop);
                Grid.Columns.Add(col);
            }
        }

        /// <summary>
        /// Each diff cell is a padded Border around a StackPanel. The panel's attached
        /// DiffText.Cell property is bound to this row's cell for the property through the indexer
        /// path Cells[propName].
        /// </summary>
        private DataTemplate CreateDiffCellTemplate(string propName)
        {
            var factory = new FrameworkElementFactory(typeof(Border));
            factory.SetValue(Border.PaddingProperty, new Thickness(8, 4, 8, 4));
            // The border style is built per property, because its triggers bind to that property's
            // cell flags.
            factory.SetValue(FrameworkElement.StyleProperty, CreateDiffBorderStyle(propName));

            var sp = new FrameworkElementFactory(typeof(StackPanel));
            sp.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            sp.SetBinding(DiffText.CellProperty, new System.Windows.Data.Binding($"Cells[{propName}]"));

            factory.AppendChild(sp);

            var template = new DataTemplate();
            template.VisualTree = factory;
            return template;
        }

        /// <summary>
        /// Starts transparent and recolours from the cell's flags. When several triggers are true,
        /// the later one in the collection wins, as WPF style triggers do. A cell that is a clear
        /// and also staged therefore shows the editable brush, not the warning tint.
        /// </summary>
        private Style CreateDiffBorderStyle(string propName)
        {
            var style = new Style(typeof(Border));
            style.Setters.Add(new Setter(Border.BackgroundProperty, System.Windows.Media.Brushes.Transparent));

            var warnTrigger = new DataTrigger
            {
                Binding = new System.Windows.Data.Binding($"Cells[{propName}].IsClear"),
                Value = true
            };
            // FindResource throws if the brush key is not in the window's resources, so these
            // styles need the themed resources loaded by InitializeComponent.
            warnTrigger.Setters.Add(new Setter(Border.BackgroundProperty,
                FindResource("DmWarningTint")));
            style.Triggers.Add(warnTrigger);

            var selectedTrigger = new DataTrigger
            {
                Binding = new System.Windows.Data.Binding($"Cells[{propName}].Selected"),
                Value = true
            };
            selectedTrigger.Setters.Add(new Setter(Border.BackgroundProperty,
                FindResource("DmAccentTint")));
            style.Triggers.Add(selectedTrigger);

            var stagedTrigger = new DataTrigger
            {
                Binding = new System.Windows.Data.Binding($"Cells[{propName}].Staged"),
                Value = true
            };
            stagedTrigger.Setters.Add(new Setter(Border.BackgroundProperty,
                FindResource("DmEditableBrush")));
            style.Triggers.Add(stagedTrigger);

            return style;
        }

        private Style CreateTagStyle()
        {
            var style = new Style(typeof(TextBlock));
            style.Setters.Add(new Setter(TextBlock.FontWeightProperty, FontWeights.SemiBold));
            style.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center));
            style.Setters.Add(new Setter(TextBlock.PaddingProperty, new Thickness(0)));
            style.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(0)));
            return style;
        }

        private Style CreateMutedStyle()
        {
            var style = new Style(typeof(TextBlock));
            style.Setters.Add(new Setter(TextBlock.ForegroundProperty, FindResource("DmMutedTextBrush")));
            style.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center));
            return style;
        }

        /// <summary>
        /// Stop then Start restarts the interval. Typing "P-1" quickly triggers one search about
        /// 250 ms after the "1".
        /// </summary>
        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            _searchDebounce.Stop();
            _searchDebounce.Start();
        }

        /// <summary>
        /// Intercepts Ctrl+V and menu paste before the TextBox runs it. The normalised text is
        /// inserted only when it differs from the raw clipboard text; otherwise the ordinary paste
        /// goes ahead.
        /// </summary>
        private void SearchBox_PreviewExecuted(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            if (ReferenceEquals(e.Command, System.Windows.Input.ApplicationCommands.Paste)
                && sender is TextBox tb)
            {
                string clipboardText = GetClipboardSearchPasteText();
                // The field prefix under the caret decides whether later list values repeat the
                // field, as traced in NormalizePastedSearchList.
                string normalizedText = NormalizePastedSearchList(clipboardText, ActiveSearchFieldPrefix(tb));
                if (!string.IsNullOrEmpty(normalizedText) && normalizedText != clipboardText)
                {
                    InsertSearchText(tb, normalizedText);
                    // Marking the command handled stops the built-in paste, so the text is not
                    // inserted twice.
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Covers pastes that arrive as a data object, such as drag and drop, with the same rules
        /// as the command handler. Unicode text is tried before ANSI text.
        /// </summary>
        private void SearchBox_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            if (sender is not TextBox tb)
                return;

            string pastedText = e.DataObject.GetData(DataFormats.UnicodeText) as string
                ?? e.DataObject.GetData(DataFormats.Text) as string;
            string normalizedText = NormalizePastedSearchList(pastedText, ActiveSearchFieldPrefix(tb));
            if (string.IsNullOrEmpty(normalizedText) || normalizedText == pastedText)
                return;

            InsertSearchText(tb, normalizedText);
            // Cancelling stops the original data from being inserted after the normalised text.
            e.CancelCommand();
        }

        private void ApplySearch()
        {
            // Leading and trailing spaces are ignored, and a blank query shows every row as a copy
            // of _allRows.
            string query = SearchBox.Text.Trim();
            if (string.IsNullOrEmpty(query))
                _filteredRows = _allRows.ToList();
            else
                _filteredRows = _allRows.Where(r => MatchesSearch(r, query)).ToList();

            Grid.ItemsSource = _filteredRows;
            UpdateStatus();
            // Bound rows may change the columns' measured widths, so the padding pass is queued
            // after each rebind.
            QueueAutoSizePadding();
        }

        /// <summary>
        /// A query is an OR of '|'-separated groups, and each group is an AND of space-separated
        /// terms; quotes keep separators literal. "tag:P1 class:Pipe | dwg:A" matches rows with P1
        /// in the tag and Pipe in the class, or rows whose drawing contains A.
        /// </summary>
        private static bool MatchesSearch(SyncPreviewRow row, string query)
        {
            foreach (string anyTerm in SplitQuery(query, '|'))
            {
                var terms = SplitQuery(anyTerm, ' ');
                // A group that is empty after trimming is skipped rather than treated as matching
                // every row.
                if (terms.Count == 0)
                    continue;

                if (terms.All(term => MatchesTerm(row, term)))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Turns a multi-value paste into an OR query. "A1\r\nA2\r\nA3" becomes "A1|A2|A3". With
        /// field prefix "Tag:" it becomes "A1|Tag:A2|Tag:A3": the first value follows the prefix
        /// already typed. Null input returns "".
        /// </summary>
        private static string NormalizePastedSearchList(string pastedText, string fieldPrefix = null)
        {
            // Text that is blank, or that contains a quote or colon, is returned as it is, so
            // pasted search syntax is never rewritten.
            if (string.IsNullOrWhiteSpace(pastedText) || !LooksLikePastedSearchList(pastedText))
                return pastedText ?? "";

            var values = new List<string>();
            foreach (string token in SplitPastedSearchValues(pastedText))
            {
                string value = token.Trim();
                if (!string.IsNullOrWhiteSpace(value))
                    values.Add(value);
            }

            // A single value, such as "A1," once the empty token is dropped, is only trimmed and
            // not joined.
            if (values.Count <= 1)
                return pastedText.Trim();

            if (string.IsNullOrWhiteSpace(fieldPrefix))
                return string.Join("|", values);

            var terms = new List<string> { values[0] };
            terms.AddRange(values.Skip(1).Select(value => fieldPrefix + value));
            return string.Join("|", terms);
        }

        /// <summary>
        /// Tries CSV, then Unicode, then ANSI text. It returns the first format whose text looks
        /// like a list; failing that, the first non-blank text; failing that, null.
        /// </summary>
        private static string GetClipboardSearchPasteText()
        {
            string firstText = null;
            foreach (TextDataFormat format in new[] {
                TextDataFormat.CommaSeparatedValue,
                TextDataFormat.UnicodeText,
                TextDataFormat.Text,
            })
            {
                string text = GetClipboardText(format);
                if (string.IsNullOrWhiteSpace(text))
                    continue;

                firstText ??= text;
                if (LooksLikePastedSearchList(text))
                    return text;
            }

            return firstText;
        }

        /// <summary>
        /// Clipboard access can throw when another process holds the clipboard, so any failure
        /// reads as no text for that format.
        /// </summary>
        private static string GetClipboardText(TextDataFormat format)
        {
            try
            {
                return Clipboard.ContainsText(format) ? Clipboard.GetText(format) : null;
            }
            catch
            {
                return null;
            }
        }

        private static bool LooksLikePastedSearchList(string pastedText)
        {
            // A quote or colon means the text already uses search syntax such as tag:"A B", so it
            // is never treated as a list.
            if (pastedText.Contains('"') || pastedText.Contains(':'))
                return false;

            return pastedText.Contains('\r')
                || pastedText.Contains('\n')
                || pastedText.Contains('\t')
                || pastedText.Contains(',')
                || pastedText.Contains('|');
        }

        /// <summary>
        /// Splits on line breaks, tabs, commas and '|', and drops empty tokens from runs of
        /// separators. "A,,B\r\n" yields "A" and "B". Tokens are not trimmed here; the caller trims
        /// them.
        /// </summary>
        private static IEnumerable<string> SplitPastedSearchValues(string pastedText)
        {
            var token = new StringBuilder();
            foreach (char c in pastedText)
            {
                bool separator = c == '\r'
                    || c == '\n'
                    || c == '\t'
                    || c == ','
                    || c == '|';

                if (separator)
                {
                    if (token.Length > 0)
                    {
                        yield return token.ToString();
                        token.Clear();
                    }
                    continue;
                }

                token.Append(c);
            }

            if (token.Length > 0)
                yield return token.ToString();
        }

        /// <summary>
        /// Replaces the current selection with the text and puts the caret after it. Setting Text
        /// raises TextChanged, which starts the debounced search.
        /// </summary>
        private static void InsertSearchText(TextBox textBox, string text)
        {
            int selectionStart = textBox.SelectionStart;
            string current = textBox.Text ?? "";
            textBox.Text = current
                .Remove(selectionStart, textBox.SelectionLength)
                .Insert(selectionStart, text);
            textBox.CaretIndex = selectionStart + text.Length;
        }

        /// <summary>
        /// Returns the whole token before the caret when it is a bare field prefix ending in a
        /// colon, such as "tag:" or "\"Line Number\":". It returns null when the caret is at the
        /// start, the token has no colon, the colon is not last, or the field name is blank.
        /// </summary>
        private static string ActiveSearchFieldPrefix(TextBox textBox)
        {
            string current = textBox.Text ?? "";
            // SelectionStart is used, so with text selected the prefix is read from the text
            // before the selection.
            int caret = textBox.SelectionStart;
            if (caret <= 0 || caret > current.Length)
                return null;

            string beforeCaret = current.Substring(0, caret);
            int tokenStart = LastSearchTokenStart(beforeCaret);
            string token = beforeCaret.Substring(tokenStart).TrimStart();
            int colon = FindFieldColon(token);
            // A colon at index 0 (":x") or one followed by more text ("tag:P") means the user is
            // not at an empty field prefix.
            if (colon <= 0 || colon != token.Length - 1)
                return null;

            string field = Unquote(token.Substring(0, colon).Trim());
            return string.IsNullOrWhiteSpace(field) ? null : token;
        }

        /// <summary>
        /// Scans backward for the last space or '|' outside quotes. For "class:Pipe tag:" it
        /// returns 11, the start of "tag:". Quotes are toggled from the end, so a space inside
        /// "\"Line Number\":" is skipped.
        /// </summary>
        private static int LastSearchTokenStart(string text)
        {
            bool inQuotes = false;
            for (int i = text.Length - 1; i >= 0; i--)
            {
                char c = text[i];
                if (c == '"')
                {
                    inQuotes = !inQuotes;
                    continue;
                }

                if (inQuotes)
                    continue;

                if (char.IsWhiteSpace(c) || c == '|')
                    return i + 1;
            }

            return 0;
        }

        /// <summary>
        /// Evaluates one term against a row. A term with no colon is searched in all text of the
        /// row; "field:value" is checked against that field only, case-insensitively.
        /// </summary>
        private static bool MatchesTerm(SyncPreviewRow row, string term)
        {
            // Quotes around the whole term are removed first, so "\"A B\"" searches for A B.
            string value = Unquote(term.Trim());
            if (string.IsNullOrWhiteSpace(value))
                return true;

            string field = null;
            int colon = FindFieldColon(value);
            // A colon at index 0 is not a field separator, so ":x" searches every field for ":x".
            if (colon > 0)
            {
                field = Unquote(value.Substring(0, colon).Trim());
                string afterColon = Unquote(value.Substring(colon + 1).Trim());
                // A field with nothing after it, as while typing "tag:", matches every row, so the
                // grid does not empty before a value is typed.
                if (!string.IsNullOrWhiteSpace(field) && string.IsNullOrWhiteSpace(afterColon))
                    return true;
                value = afterColon;
            }

            if (field == null)
                return MatchesAny(row, value);

            // Field names other than the four fixed ones are looked up as property names. Both
            // "drawing" and "dwg" mean the drawing column.
            return field.ToLowerInvariant() switch
            {
                "tag" => row.Tag.Contains(value, StringComparison.OrdinalIgnoreCase),
                "class" => row.ClassName.Contains(value, StringComparison.OrdinalIgnoreCase),
                "drawing" or "dwg" => row.DrawingName.Contains(value, StringComparison.OrdinalIgnoreCase),
                "key" => (row.KeyValue ?? "").Contains(value, StringComparison.OrdinalIgnoreCase),
                _ => MatchesCellField(row, field, value),
            };
        }

        /// <summary>
        /// Free-text match across the fixed columns, then every cell's old value, new value and
        /// property name. Null values count as "".
        /// </summary>
        private static bool MatchesAny(SyncPreviewRow row, string term)
        {
            if (row.Tag.Contains(term, StringComparison.OrdinalIgnoreCase))
                return true;
            if (row.ClassName.Contains(term, StringComparison.OrdinalIgnoreCase))
                return true;
            if (row.DrawingName.Contains(term, StringComparison.OrdinalIgnoreCase))
                return true;
            if ((row.KeyValue ?? "").Contains(term, StringComparison.OrdinalIgnoreCase))
                return true;

            foreach (var cell in row.Cells.Values)
            {
                if ((cell.OldValue ?? "").Contains(term, StringComparison.OrdinalIgnoreCase))
                    return true;
                if ((cell.NewValue ?? "").Contains(term, StringComparison.OrdinalIgnoreCase))
                    return true;
                if (cell.Property.Contains(term, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// A row without a cell for the named property never matches that field term.
        /// </summary>
        private static bool MatchesCellField(SyncPreviewRow row, string field, string term)
        {
            if (!row.Cells.TryGetValue(field, out var cell))
                return false;

            return (cell.OldValue ?? "").Contains(term, StringComparison.OrdinalIgnoreCase)
                || (cell.NewValue ?? "").Contains(term, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Splits on the separator only outside quotes and keeps the quote characters in the
        /// tokens, so later steps can still see quoted field names. "\"A|B\"|C" with '|' gives
        /// "\"A|B\"" and "C".
        /// </summary>
        private static List<string> SplitQuery(string query, char separator)
        {
            var result = new List<string>();
            var sb = new StringBuilder();
            bool inQuotes = false;

            foreach (char c in query)
            {
                if (c == '"')
                {
                    inQuotes = !inQuotes;
                    sb.Append(c);
                    continue;
                }

                if (!inQuotes && c == separator)
                {
                    AddToken(result, sb);
                    continue;
                }

                sb.Append(c);
            }

            AddToken(result, sb);
            return result;
        }

        /// <summary>
        /// Trims the pending token and keeps it only if non-blank, then resets the builder for the
        /// next token.
        /// </summary>
        private static void AddToken(List<string> result, StringBuilder sb)
        {
            string token = sb.ToString().Trim();
            if (!string.IsNullOrWhiteSpace(token))
                result.Add(token);
            sb.Clear();
        }

        /// <summary>
        /// Returns the index of the first colon outside quotes, or -1. In "\"a:b\":x" it returns 5.
        /// </summary>
        private static int FindFieldColon(string term)
        {
            bool inQuotes = false;
            for (int i = 0; i < term.Length; i++)
            {
                if (term[i] == '"')
                {
                    inQuotes = !inQuotes;
                    continue;
                }

                if (!inQuotes && term[i] == ':')
                    return i;
            }

            return -1;
        }

        /// <summary>
        /// Strips one pair of surrounding quotes after trimming. A lone '"' is left as it is,
        /// because the length must be at least 2.
        /// </summary>
        private static string Unquote(string text)
        {
            text = text.Trim();
            if (text.Length >= 2 && text[0] == '"' && text[^1] == '"')
                return text[1..^1];
            return text;
        }

        /// <summary>
        /// Runs at Loaded priority, after layout has measured the auto columns. Each auto column is
        /// then fixed at its measured width rounded up plus 2 pixels, for example 57.3 becomes 60.
        /// A fixed column is no longer auto, so later calls leave it at that width.
        /// </summary>
        private void QueueAutoSizePadding()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                foreach (DataGridColumn col in Grid.Columns)
                {
                    if (col.ActualWidth > 0 && col.Width.IsAuto)
                        col.Width = new DataGridLength(Math.Ceiling(col.ActualWidth) + 2);
                }
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        private void SearchHelpButton_Click(object sender, RoutedEventArgs e)
        {
            SearchHelpPopup.IsOpen = !SearchHelpPopup.IsOpen;
        }

        /// <summary>
        /// The column submenu is found by its Tag "SearchColumns" and refilled on each opening, so
        /// it lists the current property columns.
        /// </summary>
        private void SearchBoxContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            if (SearchBox.ContextMenu == null) return;
            var columnsMenu =
                SearchBox.ContextMenu.Items.OfType<MenuItem>()
                    .FirstOrDefault(item => Equals(item.Tag, "SearchColumns"));

            if (columnsMenu == null) return;

            columnsMenu.Items.Clear();
            foreach (string column in SearchableColumnNames())
            {
                var item = new MenuItem { Header = column, Tag = column };
                item.Click += SearchColumnInsert_Click;
                columnsMenu.Items.Add(item);
            }
        }

        /// <summary>
        /// Fixed columns come first, in grid order; property names follow in case-insensitive
        /// alphabetical order.
        /// </summary>
        private IEnumerable<string> SearchableColumnNames()
        {
            yield return "Tag";
            yield return "Class";
            yield return "Key";
            yield return "Drawing";

            foreach (string prop in _propColumns.OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
                yield return prop;
        }

        private void SearchColumnInsert_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem item && item.Tag is string column)
                InsertColumnSearch(column);
        }

        /// <summary>
        /// Names with a space are quoted so the colon parse keeps them whole: "Line Number" becomes
        /// "\"Line Number\":". With text "tag:P1" and the caret at the end, the result is "tag:P1
        /// Class:".
        /// </summary>
        private void InsertColumnSearch(string column)
        {
            string token = column.Contains(' ') ? $"\"{column}\":" : $"{column}:";
            string existing = SearchBox.Text;
            // A space is added only when the existing text is non-blank and does not already end
            // in a space.
            string spacer = string.IsNullOrWhiteSpace(existing) || existing.EndsWith(" ") ? "" : " ";
            int caret = SearchBox.CaretIndex;
            SearchBox.Text = existing.Insert(caret, spacer + token);
            SearchBox.CaretIndex = caret + spacer.Length + token.Length;
            SearchBox.Focus();
        }

        /// <summary>
        /// Counts come from the filtered rows, except for the total object count. The drawing note
        /// appears whenever the distinct drawing count is not exactly one, so an empty result shows
        /// "· 0 drawings".
        /// </summary>
        private void UpdateStatus()
        {
            int changeCount = _filteredRows.Sum(r => r.Cells.Count);
            int stagedCount = _filteredRows.Sum(r => r.StagedCount);
            string drawingInfo = _filteredRows.Select(r => r.DrawingName).Distinct().Count() != 1
                ? $" · {_filteredRows.Select(r => r.DrawingName).Distinct().Count()} drawings"
                : "";
            StatusText.Text = $"Showing {_filteredRows.Count} of {_allRows.Count} objects · {changeCount} changes · {stagedCount} accepted{drawingInfo}";
        }

        /// <summary>
        /// Recomputes all selection flags from the grid's selected cells. If any selected cell lies
        /// outside a property column, every distinct selected row that still has an unstaged cell
        /// becomes an object selection. Otherwise only the selected unstaged property cells are
        /// flagged.
        /// </summary>
        private void Grid_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
        {
            if (_suppressSelectionHandler)
                return;

            // Flags are cleared on every row, not only the visible ones, so a filtered-out row
            // keeps no stale selection.
            foreach (SyncPreviewRow row in _allRows)
            {
                row.IsObjectSelected = false;
                foreach (SyncPreviewCell cell in row.Cells.Values)
                    cell.Selected = false;
            }
            _objectApplyRows.Clear();

            var infos = Grid.SelectedCells.Where(info => info.Item is SyncPreviewRow).ToList();
            if (infos.Any(info => GetColumnPropertyName(info.Column) == null))
            {
                // Rows with all cells already staged are left out, so accepting an object never
                // counts it twice.
                foreach (SyncPreviewRow row in infos
                    .Select(info => info.Item)
                    .OfType<SyncPreviewRow>()
                    .Distinct()
                    .Where(row => row.Cells.Values.Any(cell => !cell.Staged)))
                {
                    _objectApplyRows.Add(row);
                    row.IsObjectSelected = true;
                }
            }
            else
            {
                foreach (DataGridCellInfo info in Grid.SelectedCells)
                {
                    if (info.Item is not SyncPreviewRow row) continue;
                    DataGridColumn col = info.Column;
                    if (col == null) continue;

                    string prop = GetColumnPropertyName(col);
                    if (prop != null && row.Cells.TryGetValue(prop, out SyncPreviewCell cell)
                        && !cell.Staged)
                    {
                        // Staged cells are never marked selected, so the accept count covers only
                        // new work.
                        cell.Selected = true;
                    }
                }
            }

            // Every row is refreshed because flags may have been cleared on rows outside the
            // current selection.
            foreach (SyncPreviewRow row in _allRows)
                row.RefreshRow();

            RefreshButtons();
        }

        private void Grid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        /// <summary>
        /// Returns the header text for template columns whose header is a known property, and null
        /// for the fixed columns and anything else.
        /// </summary>
        private string GetColumnPropertyName(DataGridColumn col)
        {
            if (col is DataGridTemplateColumn tc)
            {
                string header = tc.Header as string;
                if (header != null && _propColumns.Contains(header))
                    return header;
            }

            return null;
        }

        /// <summary>
        /// In object mode, every cell of the chosen rows is staged and its selection cleared.
        /// Otherwise only cells flagged Selected and not yet staged are staged. The grid selection
        /// is then cleared with the handler suppressed, so the cleared selection does not rebuild
        /// flags.
        /// </summary>
        private void ApplySelected_Click(object sender, RoutedEventArgs e)
        {
            if (_objectApplyRows.Count > 0)
            {
                foreach (SyncPreviewRow row in _objectApplyRows)
                {
                    foreach (SyncPreviewCell cell in row.Cells.Values)
                    {
                        if (!cell.Staged)
                            cell.Staged = true;
                        cell.Selected = false;
                    }
                    row.IsObjectSelected = false;
                    row.RefreshRow();
                }
                _objectApplyRows.Clear();
            }
            else
            {
                foreach (SyncPreviewRow row in _allRows)
                {
                    foreach (SyncPreviewCell cell in row.Cells.Values)
                    {
                        if (cell.Selected && !cell.Staged)
                        {
                            cell.Staged = true;
                            cell.Selected = false;
                        }
                    }
                    row.RefreshRow();
                }
            }

            _suppressSelectionHandler = true;
            Grid.SelectedCells.Clear();
            _suppressSelectionHandler = false;

            // Items.Refresh re-renders the rows so the border triggers pick up the new Staged
            // values.
            Grid.Items.Refresh();
            RefreshButtons();
        }

        /// <summary>
        /// Stages every cell of every row, including rows hidden by the search, then submits
        /// immediately.
        /// </summary>
        private void ApplyAll_Click(object sender, RoutedEventArgs e)
        {
            foreach (SyncPreviewRow row in _allRows)
            {
                foreach (SyncPreviewCell cell in row.Cells.Values)
                {
                    cell.Staged = true;
                    cell.Selected = false;
                }
                row.RefreshRow();
            }

            _suppressSelectionHandler = true;
            Grid.SelectedCells.Clear();
            _suppressSelectionHandler = false;

            Grid.Items.Refresh();

            SubmitChanges();
        }

        private void Submit_Click(object sender, RoutedEventArgs e)
        {
            SubmitChanges();
        }

        /// <summary>
        /// With nothing staged the dialog stays open and explains what to do. Otherwise
        /// DialogResult true closes it, and Window_Closing then skips its discard prompt.
        /// </summary>
        private void SubmitChanges()
        {
            CollectAccepted();

            if (AcceptedChanges.Count == 0)
            {
                MessageBox.Show("No changes are accepted. Select cells and use \"Accept change\" first.",
                    "External Data Bridge - Sync Preview", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            DialogResult = true;
            Close();
        }

        private void CollectAccepted()
        {
            AcceptedChanges.Clear();
            // The list is rebuilt from all rows, not the filtered ones, so a search never drops
            // accepted changes.
            AcceptedChanges.AddRange(SyncPreviewModel.AcceptedChanges(_allRows));
        }

        /// <summary>
        /// Closing without submitting asks before discarding staged changes. Cancel, or closing the
        /// prompt, keeps the window open.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (DialogResult == true)
                return;

            int staged = _allRows.Sum(r => r.StagedCount);
            if (staged > 0)
            {
                var result = MessageBox.Show("Discard all accepted changes and close?",
                    "External Data Bridge - Sync Preview",
                    MessageBoxButton.OKCancel, MessageBoxImage.Question);
                if (result != MessageBoxResult.OK)
                    e.Cancel = true;
            }
        }

        /// <summary>
        /// Object selection takes precedence in the label. Two object rows with 3 and 2 unstaged
        /// cells give "Accept object changes (5)". The Apply button and ready text show only while
        /// something is staged.
        /// </summary>
        private void RefreshButtons()
        {
            int selected = _allRows.Sum(r => r.SelectedCount);
            int objectSelected = _objectApplyRows.Sum(row =>
                row.Cells.Values.Count(cell => !cell.Staged));
            ApplySelectedButton.IsEnabled = objectSelected > 0 || selected > 0;
            ApplySelectedButton.Content = objectSelected > 0
                ? $"Accept object changes ({objectSelected})"
                : selected > 0
                    ? (selected == 1 ? "Accept change" : $"Accept changes ({selected})")
                    : "Accept change";

            int staged = _allRows.Sum(r => r.StagedCount);
            SubmitButton.Visibility = staged > 0 ? Visibility.Visible : Visibility.Collapsed;
            SubmitButton.Content = $"Apply ({staged})";
            ReadyToSubmitText.Visibility = staged > 0 ? Visibility.Visible : Visibility.Collapsed;
            ReadyToSubmitText.Text = staged > 0 ? $"{staged} accepted change{(staged == 1 ? "" : "s")} ready to apply" : "";
            UpdateStatus();
        }

        /// <summary>
        /// Runs before the context menu opens, and resets both captures so a click on empty grid
        /// space leaves the row-based menu items disabled.
        /// </summary>
        private void Grid_PreviewMouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            _contextRow = null;
            _contextColumn = null;

            var original = e.OriginalSource as DependencyObject;
            if (original != null)
            {
                var row = TryFindRow(original);
                if (row != null)
                    _contextRow = row;

                var cell = TryFindCell(original);
                if (cell != null)
                    _contextColumn = cell.Column;
            }
        }

        /// <summary>
        /// Walks up from the clicked element to its DataGridRow. VisualTreeHelper.GetParent throws
        /// for non-visual elements such as text runs, so those fall back to the logical parent.
        /// </summary>
        private SyncPreviewRow TryFindRow(DependencyObject d)
        {
            while (d != null)
            {
                if (d is DataGridRow row && row.Item is SyncPreviewRow r)
                    return r;
                try { d = System.Windows.Media.VisualTreeHelper.GetParent(d); }
                catch (System.InvalidOperationException) { d = System.Windows.LogicalTreeHelper.GetParent(d); }
            }
            return null;
        }

        private static DataGridCell TryFindCell(DependencyObject d)
        {
            while (d != null)
            {
                if (d is DataGridCell cell)
                    return cell;
                try { d = System.Windows.Media.VisualTreeHelper.GetParent(d); }
                catch (System.InvalidOperationException) { d = System.Windows.LogicalTreeHelper.GetParent(d); }
            }
            return null;
        }

        /// <summary>
        /// Zoom needs a captured row. Search-by-column needs a clicked column that maps to a
        /// searchable name, which is stored in the item's Tag for SearchColumn_Click.
        /// </summary>
        private void RowContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            ZoomMenuItem.IsEnabled = _contextRow != null;
            string searchColumn = _contextColumn == null ? null : GetSearchColumnName(_contextColumn);
            SearchColumnMenuItem.IsEnabled = searchColumn != null;
            SearchColumnMenuItem.Tag = searchColumn;
        }

        private void Zoom_Click(object sender, RoutedEventArgs e)
        {
            if (_contextRow == null) return;
            ZoomToRow(_contextRow);
        }

        /// <summary>
        /// Brings the row's drawing forward and zooms to its entity by handle. A Piping row with no
        /// handle and a positive RowId zooms to its pipeline group instead. Any failure is reported
        /// in a message box, and a failure of the message box itself is swallowed.
        /// </summary>
        private void ZoomToRow(SyncPreviewRow row)
        {
            try
            {
                var doc = FindOpenDocument(row.SourceDocument);
                if (doc == null)
                {
                    MessageBox.Show(
                        $"Drawing '{row.DrawingName}' is not open. Open it first to zoom to the object.",
                        "External Data Bridge", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // The document must be active and locked before its view and implied selection are
                // changed from this window.
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument = doc;

                using (doc.LockDocument())
                {
                    if (string.IsNullOrEmpty(row.EntityHandle))
                    {
                        if (row.PartKey.Equals("Piping", StringComparison.OrdinalIgnoreCase)
                            && row.RowId > 0)
                            ZoomToPipelineGroup(doc, row.RowId);
                        return;
                    }

                    // The handle text is hexadecimal, as the sync engine writes it. A handle that
                    // does not resolve in this database gives a null ObjectId, and nothing is zoomed.
                    var handle = new Autodesk.AutoCAD.DatabaseServices.Handle(
                        long.Parse(row.EntityHandle, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture));
                    Autodesk.AutoCAD.DatabaseServices.ObjectId objId =
                        doc.Database.GetObjectId(false, handle, 0);
                    if (objId.IsNull)
                        return;

                    ZoomToEntity(doc, objId);
                }
            }
            catch (System.Exception ex)
            {
                try
                {
                    MessageBox.Show($"Could not zoom: {ex.Message}",
                        "External Data Bridge", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                catch { }
            }
        }

        /// <summary>
        /// Finds the row's document among those still open, by reference. A closed drawing
        /// therefore returns null, even if a file with the same name is open again.
        /// </summary>
        private static Autodesk.AutoCAD.ApplicationServices.Document FindOpenDocument(
            Autodesk.AutoCAD.ApplicationServices.Document original)
        {
            if (original == null) return null;
            foreach (Autodesk.AutoCAD.ApplicationServices.Document d in
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager)
            {
                try
                {
                    if (ReferenceEquals(d, original))
                        return d;
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Centres the view on the middle of the entity's XY extents and shows four times its size,
        /// with each side at least 1 unit. A 10 by 2 entity gets a 40 by 8 view; a zero-size entity
        /// gets 4 by 4. The entity is then made the implied selection.
        /// </summary>
        private static void ZoomToEntity(Autodesk.AutoCAD.ApplicationServices.Document doc,
            Autodesk.AutoCAD.DatabaseServices.ObjectId id)
        {
            Autodesk.AutoCAD.Geometry.Extents3d ext;
            using (var trans = doc.Database.TransactionManager.StartTransaction())
            {
                var entity = (Autodesk.AutoCAD.DatabaseServices.Entity)
                    trans.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                ext = entity.GeometricExtents;
                trans.Commit();
            }

            using (var view = doc.Editor.GetCurrentView())
            {
                view.CenterPoint = new Autodesk.AutoCAD.Geometry.Point2d(
                    (ext.MinPoint.X + ext.MaxPoint.X) / 2,
                    (ext.MinPoint.Y + ext.MaxPoint.Y) / 2);
                double w = Math.Abs(ext.MaxPoint.X - ext.MinPoint.X);
                double h = Math.Abs(ext.MaxPoint.Y - ext.MinPoint.Y);
                view.Width = Math.Max(w, 1) * 4;
                view.Height = Math.Max(h, 1) * 4;
                doc.Editor.SetCurrentView(view);
                doc.Editor.SetImpliedSelection(new[] { id });
                doc.Editor.UpdateScreen();
            }
        }

        /// <summary>
        /// Scans model space for the first object whose line group id equals the row id, and skips
        /// objects whose lookup throws. Nothing is zoomed when none matches.
        /// </summary>
        private static void ZoomToPipelineGroup(
            Autodesk.AutoCAD.ApplicationServices.Document doc, int lineGroupRowId)
        {
            using (var trans = doc.Database.TransactionManager.StartTransaction())
            {
                var bt = (Autodesk.AutoCAD.DatabaseServices.BlockTable)
                    trans.GetObject(doc.Database.BlockTableId,
                        Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                var ms = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)
                    trans.GetObject(bt[Autodesk.AutoCAD.DatabaseServices.BlockTableRecord.ModelSpace],
                        Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);

                Autodesk.AutoCAD.DatabaseServices.ObjectId? match = null;
                foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId objId in ms)
                {
                    try
                    {
                        if (Autodesk.ProcessPower.PnP3dTagUtil.PnP3dTagFormat.lineGroupIdFromObjId(objId) == lineGroupRowId)
                        {
                            match = objId;
                            break;
                        }
                    }
                    catch { }
                }
                trans.Commit();

                if (match.HasValue && !match.Value.IsNull)
                    ZoomToEntity(doc, match.Value);
            }
        }

        /// <summary>
        /// Copies one tab-separated line: tag, class, drawing, then "prop: old -&gt; new" for each
        /// property cell the row has. A null old value shows "(empty)"; a null new value shows
        /// "(clear)" for clearing changes and "(empty)" otherwise. Clipboard failures are ignored.
        /// </summary>
        private void CopyRow_Click(object sender, RoutedEventArgs e)
        {
            if (_contextRow == null) return;
            var sb = new System.Text.StringBuilder();
            sb.Append($"{_contextRow.Tag}\t{_contextRow.ClassName}\t{_contextRow.DrawingName}");
            foreach (string prop in _propColumns)
            {
                if (_contextRow.Cells.TryGetValue(prop, out var cell))
                    sb.Append($"\t{prop}: {cell.OldValue ?? "(empty)"} -> {cell.NewValue ?? (cell.IsClear ? "(clear)" : "(empty)")}");
            }
            try { Clipboard.SetText(sb.ToString()); }
            catch { }
        }

        private void SearchColumn_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem item && item.Tag is string column)
                InsertColumnSearch(column);
        }

        /// <summary>
        /// Property columns map to their property name, the four fixed headers map to themselves,
        /// and any other column gives null, which disables the menu item.
        /// </summary>
        private string GetSearchColumnName(DataGridColumn column)
        {
            string propertyName = GetColumnPropertyName(column);
            if (!string.IsNullOrWhiteSpace(propertyName))
                return propertyName;

            return (column.Header as string) switch
            {
                "Tag" => "Tag",
                "Class" => "Class",
                "Key" => "Key",
                "Drawing" => "Drawing",
                _ => null,
            };
        }
    }
}
