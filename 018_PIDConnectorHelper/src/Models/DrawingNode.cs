/*
 * Groups one drawing's connectors under a tree node that has a display name and three
 * change-notifying flags for loaded, loading and expanded state. The name is fixed at
 * construction: a non-blank drawing number wins, then the file name without its extension, then a
 * placeholder text. Each flag setter raises PropertyChanged only when the value actually changes.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;

namespace PIDConnectorHelper.Models
{
    public class DrawingNode : INotifyPropertyChanged
    {
        private bool _isLoaded;
        private bool _isLoading;
        private bool _isExpanded;

        public string Path { get; }
        public string Name { get; }
        public ObservableCollection<OpcItem> Connectors { get; }

        public bool IsLoaded
        {
            get => _isLoaded;
            set
            {
                if (_isLoaded == value) return;
                _isLoaded = value;
                OnPropertyChanged();
            }
        }

        public bool IsLoading
        {
            get => _isLoading;
            set
            {
                if (_isLoading == value) return;
                _isLoading = value;
                OnPropertyChanged();
            }
        }

        public bool IsExpanded
        {
            get => _isExpanded;
            set
            {
                if (_isExpanded == value) return;
                _isExpanded = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Passes an empty drawing number, so the name falls back to the file stem or the
        /// placeholder.
        /// </summary>
        public DrawingNode(string path, IEnumerable<OpcItem> connectors)
            : this(path, "", connectors)
        {
        }

        public DrawingNode(string path, string drawingNumber, IEnumerable<OpcItem> connectors)
        {
            Path = path;
            Name = ResolveName(path, drawingNumber);
            // The incoming sequence is copied into a new ObservableCollection, so later changes to
            // the caller's sequence do not appear here, while additions made here notify bound
            // views.
            Connectors = new ObservableCollection<OpcItem>(connectors);
        }

        /// <summary>
        /// Examples: ("C:\P\PID-001.dwg", " ") gives "PID-001"; ("C:\P\PID-001.dwg", "D-12") gives
        /// "D-12"; ("", "") gives "(Unknown Drawing)". The number is checked for whitespace, but
        /// the path only for null or empty.
        /// </summary>
        private static string ResolveName(string path, string drawingNumber)
        {
            if (!string.IsNullOrWhiteSpace(drawingNumber))
                return drawingNumber;

            if (!string.IsNullOrEmpty(path))
                return System.IO.Path.GetFileNameWithoutExtension(path);

            return "(Unknown Drawing)";
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
