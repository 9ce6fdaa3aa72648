/*
 * A dialog that lists candidate tree columns, filters them by search text and, once closed, turns
 * the ticked ones into column definitions. The constructor copies the options into an observable
 * collection and attaches a filter to its default view before the XAML loads, so the list binds to
 * a filtered view from the start. Each change to SearchText re-runs the filter. Save and Cancel
 * set DialogResult, and after a true result the caller can read SelectedColumns.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Data;
using PIDConnectorHelper.Models;

namespace PIDConnectorHelper.UI
{
    /// <summary>
    /// Configures the connector-manager tree columns: tick which OPC properties
    /// become tree columns and set their display names and widths.
    /// </summary>
    public partial class ConnectorTreeConfigWindow : Window, INotifyPropertyChanged
    {
        public ObservableCollection<ConnectorTreeColumnOption> Options { get; }
        public ICollectionView OptionsView { get; }
        public string ConfigPath { get; }

        private string _searchText = "";
        public string SearchText
        {
            get => _searchText;
            set
            {
                _searchText = value;
                OnPropertyChanged();
                // Refresh re-runs FilterOption over every option; without it the visible list
                // would not follow what is typed.
                OptionsView.Refresh();
            }
        }

        public ConnectorTreeConfigWindow(IEnumerable<ConnectorTreeColumnOption> options, string configPath)
        {
            Options = new ObservableCollection<ConnectorTreeColumnOption>(options);
            ConfigPath = configPath;
            // The default view is the one WPF bindings to Options also use, so the filter set next
            // applies to them.
            OptionsView = CollectionViewSource.GetDefaultView(Options);
            OptionsView.Filter = FilterOption;
            InitializeComponent();
            DataContext = this;
        }

        /// <summary>
        /// Rebuilt from the current option state on every read. A blank header falls back to the
        /// property name, and widths below 40 are raised, so 25 becomes 40 and 120 stays 120.
        /// </summary>
        public List<ConnectorTreeColumn> SelectedColumns =>
            Options
                .Where(o => o.IsSelected)
                .Select(o => new ConnectorTreeColumn
                {
                    Header = string.IsNullOrWhiteSpace(o.Header) ? o.Property : o.Header,
                    Property = o.Property,
                    Width = o.Width < 40 ? 40 : o.Width
                })
                .ToList();

        private bool FilterOption(object value)
        {
            if (value is not ConnectorTreeColumnOption option) return false;
            if (string.IsNullOrWhiteSpace(SearchText)) return true;

            // A case-insensitive substring match on any of three fields; for example "flow"
            // matches the property "FlowRate".
            return option.Property.Contains(SearchText, StringComparison.OrdinalIgnoreCase)
                || option.Header.Contains(SearchText, StringComparison.OrdinalIgnoreCase)
                || option.SampleValue.Contains(SearchText, StringComparison.OrdinalIgnoreCase);
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult only works on a window opened with ShowDialog, and true tells
            // the caller that the ticked columns were accepted.
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
