/*
 * A named, checkable filter entry that raises PropertyChanged when its checked state changes, so
 * bound checkboxes and listeners stay in sync.
 */
using System.ComponentModel;

namespace Plant3DDataValidator.UI
{
    public sealed class FilterOption : INotifyPropertyChanged
    {
        private bool _isChecked;
        public string Name { get; set; } = "";
        public string Label => Name;

        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                // Setting the same value raises no event.
                if (_isChecked == value)
                    return;

                _isChecked = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
