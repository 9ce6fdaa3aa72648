/*
 * Lets the user choose which audit classes stay visible through a filterable checkbox tree, and
 * exposes the unchecked classes and the hidden legacy sources afterwards. The full tree built from
 * the options holds the real state. The tree on screen is a filtered copy, rebuilt whenever the
 * filter text changes or a bulk selection is made. Checkbox changes on the copy update a shared,
 * case-insensitive set of selected class names, which is then pushed back into the full tree with
 * Restore. Expand and collapse on the copy is written back to the full-tree node with the same
 * name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AssigntagExtended.Core;
using AssigntagExtended.Models;

namespace AssigntagExtended.UI
{
    public partial class AuditClassSettingsWindow : Window
    {
        private readonly AuditClassTreeNode _classTreeRoot;
        /// <summary>
        /// Filled only in the constructor, from legacy options that are not visible; names compare
        /// ignoring case, so "Wall" and "wall" count once.
        /// </summary>
        private readonly HashSet<string> _hiddenSourceNames = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Bound to ClassTree; holds at most one item, the filtered copy of _classTreeRoot, or
        /// nothing when the filter matches no node.
        /// </summary>
        private readonly System.Collections.ObjectModel.ObservableCollection<AuditClassTreeNode> _classTreeItems = new();
        private readonly HashSet<string> _selectableClassNames;
        /// <summary>
        /// The single record of which class names are checked; the full tree and each filtered copy
        /// take their check state from it through Restore.
        /// </summary>
        private HashSet<string> _selectedClassNames = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Set while the displayed items are swapped, so check changes raised during the swap do
        /// not alter the selection or the stored expand state.
        /// </summary>
        private bool _suppressClassTreeChanges;

        public AuditClassSettingsWindow(
            IEnumerable<AuditClassVisibilityOption> classOptions,
            IEnumerable<AuditClassVisibilityOption> legacySourceOptions = null)
        {
            InitializeComponent();

            var classOptionList = SortOptions(classOptions).ToList();
            if(legacySourceOptions != null)
            {
                foreach(var option in SortOptions(legacySourceOptions))
                {
                    // Entries whose class name starts with "category:" are skipped, whatever their
                    // visibility.
                    if(option.ClassName.StartsWith("category:", StringComparison.OrdinalIgnoreCase))
                        continue;

                    if(!option.IsVisible && !string.IsNullOrWhiteSpace(option.ClassName))
                        _hiddenSourceNames.Add(option.ClassName);
                }
            }

            _selectableClassNames = classOptionList
                .Where(o => !string.IsNullOrWhiteSpace(o.ClassName))
                .Where(o => !o.ClassName.StartsWith("category:", StringComparison.OrdinalIgnoreCase))
                .Select(o => o.ClassName)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            _classTreeRoot = AuditClassTreeBuilder.Build(classOptionList);
            // A class counts as selected when its option is visible; Restore then applies that set
            // to the full tree before the first copy is made.
            _selectedClassNames = classOptionList
                .Where(o => o.IsVisible)
                .Select(o => o.ClassName)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            _classTreeRoot.Restore(_selectedClassNames);

            ClassTree.ItemsSource = _classTreeItems;
            RebuildClassTree();
            DataContext = this;
        }

        public IReadOnlyList<string> HiddenSources
        {
            // Returns the legacy sources hidden at construction, sorted ignoring case; nothing in
            // this window changes the set later.
            get { return _hiddenSourceNames.OrderBy(c => c, StringComparer.OrdinalIgnoreCase).ToList(); }
        }

        public IReadOnlyList<string> HiddenClasses
        {
            get
            {
                // Every class name in the full tree that is not selected, with case-insensitive
                // duplicates removed and sorted, so the result reflects the checks at the moment
                // it is read.
                return _classTreeRoot.ClassNames
                    .Where(c => !_selectedClassNames.Contains(c))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(c => c, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
        }

        private static IReadOnlyList<AuditClassVisibilityOption> SortOptions(IEnumerable<AuditClassVisibilityOption> options)
        {
            // Orders by display name and breaks ties by class name, both ignoring case.
            return options
                .OrderBy(o => o.DisplayName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(o => o.ClassName, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        private void RebuildClassTree()
        {
            // Spaces around the filter are ignored; an empty or blank filter yields an unfiltered
            // copy.
            var filter = ClassTreeFilterBox.Text?.Trim() ?? "";
            var filtered = CloneClassTree(_classTreeRoot, filter);

            _suppressClassTreeChanges = true;
            _classTreeItems.Clear();
            if(filtered != null)
                _classTreeItems.Add(filtered);
            _suppressClassTreeChanges = false;

            // Handlers are attached only after the new items are in place and suppression is off,
            // so later checkbox changes on the copy reach the selection.
            if(filtered != null)
                AssignClassTreeHandlers(filtered);
        }

        /// <summary>
        /// Copies a node and its subtree, or returns null when the node neither matches the filter
        /// nor keeps a matching descendant. Example: with filter "wall", a "Doors" node whose child
        /// "Wall tags" matches is kept with that child, and its ClassNames hold only the child's
        /// names, not its own.
        /// </summary>
        private AuditClassTreeNode CloneClassTree(AuditClassTreeNode source, string filter)
        {
            var filtering = !string.IsNullOrWhiteSpace(filter);
            var matches = !filtering ||
                source.Label.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
                source.Name.Contains(filter, StringComparison.OrdinalIgnoreCase);

            var node = new AuditClassTreeNode
            {
                Name = source.Name,
                DisplayName = source.DisplayName,
                Label = source.Label,
                IsExpanded = filtering || source.IsExpanded
            };

            // Under a filter, a node keeps its own class names only if it matches, so checking a
            // parent acts just on the classes still shown; without a filter, the names and check
            // state are copied unchanged.
            if(filtering)
            {
                if(matches)
                {
                    foreach(var className in source.ClassNames)
                        node.ClassNames.Add(className);
                }
            }
            else
            {
                foreach(var className in source.ClassNames)
                    node.ClassNames.Add(className);
                node.IsChecked = source.IsChecked;
            }

            foreach(var child in source.Children)
            {
                var childNode = CloneClassTree(child, filter);
                if(childNode == null)
                    continue;

                node.AddChild(childNode);

                // Ancestors of a surviving node are expanded and gather its class names, so their
                // checkbox covers every visible class below them.
                if(filtering)
                {
                    node.IsExpanded = true;
                    foreach(var className in childNode.ClassNames)
                        node.ClassNames.Add(className);
                }
            }

            // Filtered copies take their check state from the selection rather than from the
            // source node, because their class-name sets differ from the source's.
            if(filtering)
                node.Restore(_selectedClassNames);

            // Without a filter, matches is always true, so only filtering can prune a node.
            if(!matches && node.Children.Count == 0)
                return null;

            return node;
        }

        /// <summary>
        /// Walks the copy and points each node's CheckedChanged at one handler, replacing any
        /// earlier one.
        /// </summary>
        private void AssignClassTreeHandlers(AuditClassTreeNode node)
        {
            node.CheckedChanged = null;
            node.CheckedChanged = ClassTreeNode_CheckedChanged;
            foreach(var child in node.Children)
                AssignClassTreeHandlers(child);
        }

        private void ClassTreeNode_CheckedChanged(AuditClassTreeNode node, bool? isChecked)
        {
            // An indeterminate state names no single choice for the node's classes, so it leaves
            // the selection unchanged.
            if(isChecked == null)
                return;

            UpdateRootSelection(node.ClassNames, isChecked.Value);
        }

        private void UpdateRootSelection(IEnumerable<string> classNames, bool isChecked)
        {
            if(_suppressClassTreeChanges)
                return;

            foreach(var className in classNames)
            {
                if(isChecked)
                    _selectedClassNames.Add(className);
                else
                    _selectedClassNames.Remove(className);
            }

            // Re-checks the full tree from the updated set, so the next unfiltered copy, which
            // copies IsChecked from the full tree, shows the same state.
            _classTreeRoot.Restore(_selectedClassNames);
        }

        private void SelectAllClasses_Click(object sender, RoutedEventArgs e)
        {
            SetVisibleClasses(VisibleClassNames(), true);
        }

        private void ClearClasses_Click(object sender, RoutedEventArgs e)
        {
            SetVisibleClasses(VisibleClassNames(), false);
        }

        /// <summary>
        /// Duplicates from nested nodes are removed before the update, and the copy is rebuilt
        /// afterwards so its checkboxes show the new selection.
        /// </summary>
        private void SetVisibleClasses(IEnumerable<string> classNames, bool isVisible)
        {
            UpdateRootSelection(classNames.Distinct(StringComparer.OrdinalIgnoreCase), isVisible);
            RebuildClassTree();
        }

        /// <summary>
        /// Collects the names under each displayed top-level node's children and skips that node's
        /// own names, so Select all and Clear act only on classes the current filter shows.
        /// </summary>
        private IEnumerable<string> VisibleClassNames()
        {
            foreach(var root in _classTreeItems)
            {
                foreach(var child in root.Children)
                {
                    foreach(var className in VisibleClassNames(child))
                        yield return className;
                }
            }
        }

        /// <summary>
        /// Yields a node's names, then its descendants' names depth-first; a name can appear more
        /// than once.
        /// </summary>
        private static IEnumerable<string> VisibleClassNames(AuditClassTreeNode node)
        {
            foreach(var className in node.ClassNames)
                yield return className;

            foreach(var child in node.Children)
            {
                foreach(var className in VisibleClassNames(child))
                    yield return className;
            }
        }

        private void ClassTreeFilterBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            RebuildClassTree();
        }

        private void ClassTreeItem_Expanded(object sender, RoutedEventArgs e)
        {
            SyncExpandedState(sender, e, true);
        }

        private void ClassTreeItem_Collapsed(object sender, RoutedEventArgs e)
        {
            SyncExpandedState(sender, e, false);
        }

        private void SyncExpandedState(object sender, RoutedEventArgs e, bool isExpanded)
        {
            // Only respond to the item's own expand/collapse, not from bubbled child events.
            if(_suppressClassTreeChanges || sender != e.OriginalSource)
                return;

            // Only tree items bound to a node are handled; the copy is rebuilt often, so the state
            // is stored on the full-tree node that carries the same name.
            if(!(sender is TreeViewItem item) || !(item.DataContext is AuditClassTreeNode filteredNode))
                return;

            // Find the matching node in the source tree and update its expanded state
            var sourceNode = FindRootNode(filteredNode.Name);
            if(sourceNode != null)
                sourceNode.IsExpanded = isExpanded;
        }

        private AuditClassTreeNode FindRootNode(string name)
        {
            return FindNode(_classTreeRoot, name);
        }

        /// <summary>
        /// Searches depth-first, parent before children, and returns the first node whose name
        /// matches ignoring case, so with duplicate names only the first one's expand state
        /// changes.
        /// </summary>
        private static AuditClassTreeNode FindNode(AuditClassTreeNode node, string name)
        {
            if(string.Equals(node.Name, name, StringComparison.OrdinalIgnoreCase))
                return node;

            foreach(var child in node.Children)
            {
                var found = FindNode(child, name);
                if(found != null)
                    return found;
            }

            return null;
        }

        private void ClassTreeCheckBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if(!(sender is CheckBox checkBox) || !(checkBox.DataContext is AuditClassTreeNode node))
                return;

            // Toggles the node directly, with an indeterminate box becoming checked, and marks the
            // event handled so the CheckBox does not toggle a second time.
            node.IsChecked = !(node.IsChecked ?? false);
            e.Handled = true;
        }

        private void ClassTreeCheckBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if(e.Key != Key.Space || !(sender is CheckBox checkBox) || !(checkBox.DataContext is AuditClassTreeNode node))
                return;

            // Space gets the same toggle as a mouse click and is marked handled for the same
            // reason.
            node.IsChecked = !(node.IsChecked ?? false);
            e.Handled = true;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // The true or false result lets the caller tell OK from Cancel; the selection made so
            // far stays in this window either way.
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
