/*
 * Plain data shapes for connector tree columns: an option the user can tick, shown with a sample
 * value; a chosen column's header, property key and width; and a per-row cell value. Only the cell
 * value raises change notification, so a bound cell refreshes when its text changes. Widths start
 * at 120 in all three types.
 */
using System.ComponentModel;

namespace PIDConnectorHelper.Models
{
    public class ConnectorTreeColumnOption
    {
        public bool IsSelected { get; set; }
        public string Property { get; set; } = "";
        public string Header { get; set; } = "";
        public double Width { get; set; } = 120;
        public string SampleValue { get; set; } = "";
    }

    public class ConnectorTreeColumn
    {
        public string Header { get; set; } = "";
        public string Property { get; set; } = "";
        public double Width { get; set; } = 120;
    }

    public class ConnectorPropertyValue : INotifyPropertyChanged
    {
        private string _value = "";

        public string Header { get; set; } = "";
        public string Property { get; set; } = "";
        public double Width { get; set; } = 120;

        public string Value
        {
            get => _value;
            set
            {
                // Ordinal string comparison: setting the same text raises no PropertyChanged, so
                // an unchanged value does not refresh the cell.
                if (_value == value) return;
                _value = value;
                OnPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
