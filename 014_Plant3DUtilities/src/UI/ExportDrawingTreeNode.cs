/*
 * Builds and maintains a checkbox tree of folder and drawing nodes over a set of drawings. Build
 * groups drawings into folder nodes by the segments of their RelativeFolder, sorts the tree, then
 * pulls check states from the model. A leaf's check state is written through to
 * Drawing.IsSelected. A folder's state is derived from its children as true, false or null
 * (mixed), and is recomputed upward to the root after each change. Filtering hides leaves that do
 * not match and folders with no matching leaves, and checking a folder only touches its visible
 * children.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Plant3DUtilities.Core;

namespace Plant3DUtilities.UI
{
    public sealed class ExportDrawingTreeNode : INotifyPropertyChanged
    {
        /// <summary>
        /// Invoked after every IsChecked assignment without a null check, so a null callback makes
        /// that setter throw.
        /// </summary>
        private readonly Action _selectionChanged;
        private bool _isExpanded;
        private ExportNodeStatusKind _statusKind;
        /// <summary>
        /// Null means a folder whose children are mixed; folders stay false until RefreshFromModel
        /// or a recompute runs.
        /// </summary>
        private bool? _isChecked = false;
        private bool _isVisible = true;
        private string _status = "";

        public ExportDrawingTreeNode(
            string name,
            PlainAutoCadDrawing drawing,
            ExportDrawingTreeNode parent,
            Action selectionChanged
        )
        {
            Name = name;
            Drawing = drawing;
            Parent = parent;
            _selectionChanged = selectionChanged;

            if (drawing != null)
            {
                _isChecked = drawing.IsSelected;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string Name { get; }
        public PlainAutoCadDrawing Drawing { get; }
        public ObservableCollection<ExportDrawingTreeNode> Children { get; } = new();
        public ExportDrawingTreeNode Parent { get; }

        public bool IsFolder
        {
            get { return Drawing == null; }
        }

        public string ToolTip
        {
            get { return Drawing?.Path ?? Name; }
        }

        public bool? IsChecked
        {
            get { return _isChecked; }
            set
            {
                // A null coming from a three-state checkbox is treated as a request to check.
                var checkedValue = value ?? true;
                // Clicking a partly checked folder cycles it to false, which would clear it; this
                // forces it to check all instead, so a mixed folder fills first unless every visible
                // drawing is already checked.
                if (IsFolder && _isChecked == null && value == false && VisibleDrawingNodes().Any(node => node.IsChecked != true))
                {
                    checkedValue = true;
                }

                // Model and ancestor states are already updated when the callback runs, so it sees
                // the final selection.
                SetChecked(checkedValue);
                _selectionChanged();
            }
        }

        public bool IsExpanded
        {
            get { return _isExpanded; }
            set
            {
                if (_isExpanded != value)
                {
                    _isExpanded = value;
                    Raise(nameof(IsExpanded));
                }
            }
        }

        public bool IsVisible
        {
            get { return _isVisible; }
            private set
            {
                if (_isVisible != value)
                {
                    _isVisible = value;
                    Raise(nameof(IsVisible));
                }
            }
        }

        public string Status
        {
            get { return _status; }
            private set
            {
                if (_status != value)
                {
                    _status = value;
                    Raise(nameof(Status));
                }
            }
        }

        public ExportNodeStatusKind StatusKind
        {
            get { return _statusKind; }
            private set
            {
                if (_statusKind != value)
                {
                    _statusKind = value;
                    Raise(nameof(StatusKind));
                }
            }
        }

        /// <summary>
        /// Counts every drawing below the folder, hidden ones included, reading Drawing.IsSelected
        /// directly; a leaf gives an empty string.
        /// </summary>
        public string CountText
        {
            get
            {
                if (!IsFolder)
                {
                    return "";
                }

                int total = 0;
                int selected = 0;
                foreach (var node in DrawingNodes())
                {
                    total++;
                    if (node.Drawing.IsSelected)
                    {
                        selected++;
                    }
                }

                // For example, 5 drawings with 2 selected give "2/5", and with none selected give
                // "5".
                return selected > 0 ? $"{selected}/{total}" : $"{total}";
            }
        }

        public void SetStatus(string text, ExportNodeStatusKind kind)
        {
            Status = text;
            StatusKind = kind;
        }

        /// <summary>
        /// Clears this node first and then each descendant, depth first.
        /// </summary>
        public void ClearStatusRecursive()
        {
            SetStatus("", ExportNodeStatusKind.None);
            foreach (var child in Children)
            {
                child.ClearStatusRecursive();
            }
        }

        /// <summary>
        /// Yields leaves depth first in Children order, ignoring visibility; a folder with no
        /// drawings yields nothing.
        /// </summary>
        public IEnumerable<ExportDrawingTreeNode> DrawingNodes()
        {
            if (!IsFolder)
            {
                yield return this;
                yield break;
            }

            foreach (var child in Children)
            {
                foreach (var drawingNode in child.DrawingNodes())
                {
                    yield return drawingNode;
                }
            }
        }

        public IEnumerable<ExportDrawingTreeNode> VisibleDrawingNodes()
        {
            return DrawingNodes().Where(node => node.IsVisible);
        }

        /// <summary>
        /// Hidden children keep their state, so checking a folder while a filter is active can
        /// leave it mixed; ancestors are recomputed once, after the whole subtree is set.
        /// </summary>
        public void SetChecked(bool value)
        {
            if (IsFolder)
            {
                foreach (var child in Children.Where(child => child.IsVisible))
                {
                    child.SetCheckedDown(value);
                }

                RecomputeFromChildren();
            }
            else
            {
                SetCheckedDown(value);
            }

            Parent?.RecomputeUp();
        }

        /// <summary>
        /// Copies Drawing.IsSelected into the leaves without writing back or invoking the callback;
        /// folders are recomputed after their children, bottom up.
        /// </summary>
        public void RefreshFromModel()
        {
            if (!IsFolder)
            {
                SetCheckedValue(Drawing.IsSelected);
                return;
            }

            foreach (var child in Children)
            {
                child.RefreshFromModel();
            }

            RecomputeFromChildren();
        }

        /// <summary>
        /// Returns whether any leaf below matches. The |= visits every child without
        /// short-circuiting, so every node's IsVisible is updated. Folders are only ever expanded
        /// here, never collapsed. For example, a folder holding matching leaf A and non-matching
        /// leaf B shows A, hides B, stays visible and returns true.
        /// </summary>
        public bool ApplyFilter(Func<PlainAutoCadDrawing, bool> matches, bool expandMatches)
        {
            bool visible;
            if (!IsFolder)
            {
                visible = matches(Drawing);
            }
            else
            {
                visible = false;
                foreach (var child in Children)
                {
                    visible |= child.ApplyFilter(matches, expandMatches);
                }

                if (visible && expandMatches)
                {
                    IsExpanded = true;
                }
            }

            // The root folder, having no parent, stays visible even when nothing matches.
            IsVisible = visible || (IsFolder && Parent == null);
            return visible;
        }

        /// <summary>
        /// Runs children first, so a folder expands when a child drawing is checked or a child
        /// folder is expanded, checked or mixed. This opens the path down to each checked drawing,
        /// and any already expanded folder also opens its ancestors.
        /// </summary>
        public void ExpandToSelection()
        {
            if (!IsFolder)
            {
                return;
            }

            foreach (var child in Children)
            {
                child.ExpandToSelection();
            }

            if (Children.Any(child => child.IsFolder ? child.IsExpanded || child.IsChecked != false : child.IsChecked == true))
            {
                IsExpanded = true;
            }
        }

        public void SortRecursive()
        {
            if (!IsFolder)
            {
                return;
            }

            // Folders sort before drawings, then by name, ignoring case under the current culture.
            var sorted = Children
                .OrderBy(child => child.IsFolder ? 0 : 1)
                .ThenBy(child => child.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            // Refilling the same collection keeps bindings to Children, and each child is sorted
            // before being added back.
            Children.Clear();
            foreach (var child in sorted)
            {
                child.SortRecursive();
                Children.Add(child);
            }
        }

        /// <summary>
        /// Same downward walk as SetChecked but without the upward recompute, so the recursion does
        /// not recompute ancestors at every level.
        /// </summary>
        private void SetCheckedDown(bool value)
        {
            if (IsFolder)
            {
                foreach (var child in Children.Where(child => child.IsVisible))
                {
                    child.SetCheckedDown(value);
                }

                RecomputeFromChildren();
                return;
            }

            Drawing.IsSelected = value;
            SetCheckedValue(value);
        }

        private void RecomputeUp()
        {
            RecomputeFromChildren();
            Parent?.RecomputeUp();
        }

        /// <summary>
        /// A mixed child counts as both checked and unchecked, and hidden children are counted too.
        /// Children {true, false} give null, {true, true} give true, {null} gives null, and no
        /// children give false.
        /// </summary>
        private void RecomputeFromChildren()
        {
            bool hasChecked = false;
            bool hasUnchecked = false;

            foreach (var child in Children)
            {
                if (child.IsChecked != false)
                {
                    hasChecked = true;
                }

                if (child.IsChecked != true)
                {
                    hasUnchecked = true;
                }
            }

            bool? value = hasChecked && hasUnchecked ? null : hasChecked;
            SetCheckedValue(value);
            // The folder's count may change even when its check state does not, so this is raised
            // on every recompute.
            Raise(nameof(CountText));
        }

        /// <summary>
        /// Changes only the displayed state and raises IsChecked only when the value differs; it
        /// neither touches the model nor invokes the callback.
        /// </summary>
        private void SetCheckedValue(bool? value)
        {
            if (_isChecked == value)
            {
                return;
            }

            _isChecked = value;
            Raise(nameof(IsChecked));
        }

        private void Raise(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public static ExportDrawingTreeNode Build(
            string rootName,
            IEnumerable<PlainAutoCadDrawing> drawings,
            Action selectionChanged
        )
        {
            var root = new ExportDrawingTreeNode(rootName, null, null, selectionChanged)
            {
                IsExpanded = true
            };

            // Keys are folder paths joined with a backslash and compared ignoring case, so "A/b"
            // and "a\B" share one node, named by the first spelling seen. The empty key maps to
            // the root, so drawings with a null or empty RelativeFolder go directly under it.
            var folders = new Dictionary<string, ExportDrawingTreeNode>(StringComparer.OrdinalIgnoreCase);
            folders[""] = root;

            foreach (var drawing in drawings)
            {
                // Both separators are accepted and empty segments are dropped, so "\A//B\" yields
                // A then B.
                var parts = (drawing.RelativeFolder ?? "").Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
                var current = root;
                string path = "";

                foreach (var part in parts)
                {
                    path = path.Length == 0 ? part : path + "\\" + part;
                    if (!folders.TryGetValue(path, out var folder))
                    {
                        folder = new ExportDrawingTreeNode(part, null, current, selectionChanged);
                        current.Children.Add(folder);
                        folders[path] = folder;
                    }

                    current = folder;
                }

                current.Children.Add(new ExportDrawingTreeNode(drawing.DisplayName, drawing, current, selectionChanged));
            }

            root.SortRecursive();
            // When there is exactly one top-level folder it is opened as well, so its contents
            // show at once.
            if (root.Children.Count(child => child.IsFolder) == 1)
            {
                root.Children.First(child => child.IsFolder).IsExpanded = true;
            }

            // Sets leaf and folder check states from the model after sorting, without invoking the
            // callback.
            root.RefreshFromModel();
            return root;
        }
    }
}
