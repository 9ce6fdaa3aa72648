/*
 * Models a WPF tree of classes with three-state checkboxes, plus a converter that turns
 * ConditionOperator values into display labels. Setting IsChecked on a node pushes a definite
 * value down to all of its descendants. It then recomputes each ancestor up to the root as the
 * common value of its children, or null when they differ. GetSelectedClassNames and
 * RestoreFromNames convert between this tree state and a flat set of class names. Parent links
 * exist only for nodes added through AddChild, so upward updates depend on using that method.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Data;
using Plant3DDataBridge.Config;

namespace Plant3DDataBridge.UI
{
    public class ClassTreeNode : INotifyPropertyChanged
    {
        public string Name { get; init; } = "";
        public string DisplayName { get; init; } = "";

        /// <summary>
        /// Example: Name "Pipe" with DisplayName "Pipe Run" gives "Pipe Run (Pipe)". A blank
        /// DisplayName, or one equal to Name ignoring case, gives just "Pipe".
        /// </summary>
        public string Label =>
            !string.IsNullOrWhiteSpace(DisplayName) &&
            !string.Equals(Name, DisplayName, StringComparison.OrdinalIgnoreCase)
                ? $"{DisplayName} ({Name})"
                : Name;

        public ObservableCollection<ClassTreeNode> Children { get; } = new();
        public ClassTreeNode? Parent { get; private set; }

        /// <summary>
        /// New nodes start checked and expanded.
        /// </summary>
        private bool? _isChecked = true;
        private bool _isExpanded = true;

        public bool IsExpanded
        {
            get => _isExpanded;
            set { _isExpanded = value; OnPropertyChanged(nameof(IsExpanded)); }
        }

        // Three-state checked: true / false / null (indeterminate)
        public bool? IsChecked
        {
            get => _isChecked;
            set => SetIsChecked(value, updateChildren: true, updateParent: true);
        }

        internal void SetIsChecked(bool? value, bool updateChildren, bool updateParent)
        {
            // Returning early on an unchanged value ends the recursion and avoids repeated change
            // notifications.
            if (_isChecked == value) return;
            _isChecked = value;

            // Null is not pushed down, so the children keep their mixed states. The children are
            // told not to update their parent, so this node is not recomputed once per child while
            // they change.
            if (updateChildren && value.HasValue)
                foreach (var child in Children)
                    child.SetIsChecked(value, updateChildren: true, updateParent: false);

            // RecalcFromChildren passes updateParent as true, so the recalculation repeats through
            // every ancestor up to the root.
            if (updateParent)
                Parent?.RecalcFromChildren();

            OnPropertyChanged(nameof(IsChecked));
        }

        private void RecalcFromChildren()
        {
            SetIsChecked(GetAggregate(), updateChildren: false, updateParent: true);
        }

        /// <summary>
        /// Returns the first child's value when all children match, otherwise null. Example:
        /// children true, true, false give null. A node with no children also gives null.
        /// </summary>
        private bool? GetAggregate()
        {
            bool? first = null;
            for (int i = 0; i < Children.Count; i++)
            {
                bool? v = Children[i].IsChecked;
                if (i == 0) { first = v; continue; }
                if (first != v) return null;
            }
            return first;
        }

        public void AddChild(ClassTreeNode child)
        {
            child.Parent = this;
            Children.Add(child);
        }

        /// <summary>
        /// Yields only the roots of fully checked subtrees. Example: children A true, B false and C
        /// null, where C's child D is true, yield A and D.
        /// </summary>
        public IEnumerable<string> GetSelectedClassNames()
        {
            if (_isChecked == false) yield break;
            if (_isChecked == true) { yield return Name; yield break; }
            foreach (var child in Children)
                foreach (var n in child.GetSelectedClassNames())
                    yield return n;
        }

        public void RestoreFromNames(HashSet<string> selectedNames)
        {
            // An empty set is treated as selecting everything.
            if (selectedNames.Count == 0)
            {
                SetIsChecked(true, updateChildren: true, updateParent: false);
                return;
            }
            // When the node's own name is listed, its whole subtree is checked.
            if (selectedNames.Contains(Name))
            {
                SetIsChecked(true, updateChildren: true, updateParent: false);
                return;
            }
            // An unlisted leaf is unchecked.
            if (Children.Count == 0)
            {
                SetIsChecked(false, updateChildren: false, updateParent: false);
                return;
            }
            foreach (var child in Children)
                child.RestoreFromNames(selectedNames);
            // The children are restored first, then this node takes their aggregate, and that
            // change also moves up through its ancestors.
            RecalcFromChildren();
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged(string name) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    // Displays a friendly label for each ConditionOperator value in the ComboBox
    public class ConditionOperatorConverter : IValueConverter
    {
        /// <summary>
        /// The cast unboxes the value, so the binding must supply a ConditionOperator. Values that
        /// are not listed fall back to the enum member's name.
        /// </summary>
        public object? Convert(object value, Type targetType, object? parameter, CultureInfo culture) =>
            (ConditionOperator)value switch
            {
                ConditionOperator.Equals       => "Equals",
                ConditionOperator.IsEmpty      => "Is Empty",
                ConditionOperator.IsNotEmpty   => "Is Not Empty",
                ConditionOperator.Regex        => "Regex Match",
                ConditionOperator.RegexNotMatch => "Regex Not Match",
                _                              => value?.ToString() ?? ""
            };

        /// <summary>
        /// The converter works one way only, because any attempt to convert back throws.
        /// </summary>
        public object? ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }
}
