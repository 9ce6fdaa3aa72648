/*
 * Tri-state checkbox tree of class names, where true means checked, false means unchecked and null
 * means the children disagree. Setting IsChecked pushes a definite value down to every descendant
 * and then recomputes each ancestor from its children. GetSelectedClassNames turns the checks into
 * the smallest list of fully checked nodes, and RestoreFromNames rebuilds the checks from such a
 * list. PropertyChanged lets bound views follow every state change.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace Plant3DQuickEdit.Plant
{
    public class ClassTreeNode : INotifyPropertyChanged
    {
        public string Name { get; init; } = "";
        public string DisplayName { get; init; } = "";
        public ClassTreeNode? Parent { get; private set; }
        public ObservableCollection<ClassTreeNode> Children { get; } = new();

        private bool? _isChecked = false;
        private bool _isExpanded = true;

        public bool IsExpanded
        {
            get => _isExpanded;
            set { _isExpanded = value; OnPropertyChanged(nameof(IsExpanded)); }
        }

        public bool? IsChecked
        {
            get => _isChecked;
            set => SetIsChecked(value, updateChildren: true, updateParent: true);
        }

        /// <summary>
        /// The flags stop recursion in both directions from echoing back. Children are updated
        /// without updating their parent, and a parent recalculation does not push its mixed value
        /// back down.
        /// </summary>
        internal void SetIsChecked(bool? value, bool updateChildren, bool updateParent)
        {
            // This early return is also what ends the upward bubbling once an ancestor's state
            // stops changing.
            if (_isChecked == value) return;

            _isChecked = value;

            // A null (mixed) value is never pushed into children, because it only describes them.
            if (updateChildren && value.HasValue)
                foreach (var child in Children)
                    child.SetIsChecked(value, updateChildren: true, updateParent: false);

            if (updateParent)
                Parent?.RecalcFromChildren();

            // The event is raised after descendants and ancestors are updated, so a handler sees a
            // consistent tree.
            OnPropertyChanged(nameof(IsChecked));
        }

        /// <summary>
        /// Example: children [true, true] give true, [true, false] give null, and [false, false]
        /// give false. Callers reach this only with at least one child, because Parent is set only
        /// by AddChild and RestoreFromNames checks the count first.
        /// </summary>
        private void RecalcFromChildren()
        {
            bool? state = null;
            for (int i = 0; i < Children.Count; i++)
            {
                var c = Children[i].IsChecked;
                if (i == 0) { state = c; continue; }
                if (state != c) { state = null; break; }
            }
            // Passing updateParent true lets the change keep climbing toward the root.
            SetIsChecked(state, updateChildren: false, updateParent: true);
        }

        public void AddChild(ClassTreeNode child)
        {
            child.Parent = this;
            Children.Add(child);
        }

        /// <summary>
        /// A fully checked node yields only its own name and not its descendants. Example: a
        /// checked parent with three checked children yields one name, while a mixed node defers to
        /// its children.
        /// </summary>
        public IEnumerable<string> GetSelectedClassNames()
        {
            if (_isChecked == false) yield break;
            if (_isChecked == true) { yield return Name; yield break; }
            foreach (var child in Children)
                foreach (var name in child.GetSelectedClassNames())
                    yield return name;
        }

        /// <summary>
        /// A listed node checks its whole subtree. An unlisted leaf is unchecked. An unlisted inner
        /// node takes its state from its restored children. Name matching follows the comparer of
        /// the HashSet that is passed in.
        /// </summary>
        public void RestoreFromNames(HashSet<string> selectedNames)
        {
            if (selectedNames.Contains(Name))
            {
                SetIsChecked(true, updateChildren: true, updateParent: false);
                return;
            }
            if (Children.Count == 0)
            {
                SetIsChecked(false, updateChildren: false, updateParent: false);
                return;
            }
            foreach (var child in Children) child.RestoreFromNames(selectedNames);
            RecalcFromChildren();
        }

        /// <summary>
        /// Pre-order, depth-first: each node comes before its descendants.
        /// </summary>
        public IEnumerable<ClassTreeNode> Walk()
        {
            yield return this;
            foreach (var child in Children)
                foreach (var n in child.Walk())
                    yield return n;
        }

        /// <summary>
        /// Matching ignores case and returns the first hit in pre-order.
        /// </summary>
        public ClassTreeNode? Find(string className)
        {
            if (string.Equals(Name, className, StringComparison.OrdinalIgnoreCase))
                return this;
            foreach (var child in Children)
            {
                var found = child.Find(className);
                if (found != null) return found;
            }
            return null;
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged(string name)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
