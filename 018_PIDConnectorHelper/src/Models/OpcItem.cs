/*
 * Holds one off-page connector for lists and tree rows and keeps up to three copies of some values
 * in step: the typed property, the case-insensitive Properties dictionary and any TreeValues cell
 * whose property key matches. Setting LineNumber or FlowDirectionIcon writes the new text to both
 * stores and raises PropertyChanged for dependent computed properties such as DisplayTitle or
 * StatusIcon. Pairing is recorded through RowId and ConnectedToRowId. SuggestedPartner wraps a
 * candidate connector together with the reason it matched.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Collections.ObjectModel;

namespace PIDConnectorHelper.Models
{
    /// <summary>
    /// Represents a single OPC item — either half of an OPC pair.
    /// </summary>
    public class OpcItem : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// The line number starts empty and the icon starts as "?", so neither getter returns null;
        /// ConnectedToTag has no default and can be null.
        /// </summary>
        private string _lineNumber     = "";
        private string _flowDirectionIcon = "?";
        private bool   _isConnected;
        private string _connectedToTag;
        private bool _isManagerSelected;
        private bool _isSourceSelection;
        private bool _isTargetSelection;
        private bool _isTagMatch;

        public bool IsPlaceholder { get; set; }

        /// <summary>Unique per OPC instance.</summary>
        public int RowId { get; set; }

        /// <summary>
        /// True when either the origin/destination text or the connector number contains
        /// non-whitespace; if both are blank there is no number.
        /// </summary>
        public bool HasConnectorNumber =>
            !string.IsNullOrWhiteSpace(OriginOrDestination) ||
            !string.IsNullOrWhiteSpace(ConnectorNumber);

        public string LineNumber
        {
            get => _lineNumber;
            set
            {
                // Null is stored as empty text, so DisplayTitle can fall back to Tag. The equality
                // check keeps repeated sets from rewriting the display cells.
                string newValue = value ?? "";
                if (_lineNumber == newValue) return;
                _lineNumber = newValue;
                // The Line and DisplayTitle cells receive DisplayTitle rather than the raw value.
                // For example, setting "" when Tag is "OPC-3" puts "OPC-3" in both cells.
                SetDisplayProperty("LineNumber", newValue);
                SetDisplayProperty("Line", DisplayTitle);
                SetDisplayProperty("DisplayTitle", DisplayTitle);
                OnPropertyChanged();
                OnPropertyChanged(nameof(HasTaggedLineNumber));
                OnPropertyChanged(nameof(DisplayTitle));
            }
        }

        /// <summary>
        /// True when the raw OPC Number column contains human routing information.
        /// Placeholder OPCs can carry ?-? values that are useless for XML/DWG mapping.
        /// </summary>
        public bool HasTaggedLineNumber => IsTaggedLineNumber(LineNumber);

        /// <summary>
        /// Primary OPC label shown in object lists. Prefers the OPC Number field,
        /// falling back to the raw tag.
        /// </summary>
        public string DisplayTitle
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(LineNumber)) return LineNumber;
                return Tag;
            }
        }

        public string Tag { get; set; } = "";

        public string DrawingPath { get; set; } = "";
        public string DrawingNumber { get; set; } = "";
        
        public string DrawingName =>
            System.IO.Path.GetFileNameWithoutExtension(DrawingPath);

        /// <summary>Human drawing number when one is known; otherwise the DWG stem.</summary>
        public string DrawingDisplayName =>
            !string.IsNullOrWhiteSpace(DrawingNumber) ? DrawingNumber : DrawingName;

        public string ConnectedToDrawingPath { get; set; } = "";
        public string ConnectedToDrawingDisplayName { get; set; } = "";

        public string FlowDirectionIcon
        {
            get => _flowDirectionIcon;
            set
            {
                // Null or blank input becomes "?", which HasKnownFlowDirection treats as unknown.
                // The result is copied into Properties["FlowDirection"] and into each tree cell
                // whose key matches, ignoring case.
                string newValue = string.IsNullOrWhiteSpace(value) ? "?" : value;
                if (_flowDirectionIcon == newValue) return;

                _flowDirectionIcon = newValue;
                Properties["FlowDirection"] = newValue;

                foreach (var columnValue in TreeValues.Where(v =>
                             v.Property.Equals("FlowDirection", StringComparison.OrdinalIgnoreCase)))
                {
                    columnValue.Value = newValue;
                }

                // StatusIcon depends only on IsConnected, yet it is notified here as well, so
                // views bound to it also refresh when the icon changes.
                OnPropertyChanged();
                OnPropertyChanged(nameof(StatusIcon));
                OnPropertyChanged(nameof(HasKnownFlowDirection));
            }
        }

        /// <summary>
        /// Only the four arrow glyphs count; "?" or any other text gives false.
        /// </summary>
        public bool HasKnownFlowDirection =>
            FlowDirectionIcon is "←" or "↑" or "→" or "↓";

        /// <summary>
        /// Unlike the other setters, this one raises notifications even when the value is
        /// unchanged. It also refreshes StatusLabel and StatusIcon, which are derived from it.
        /// </summary>
        public bool IsConnected
        {
            get => _isConnected;
            set
            { _isConnected = value; OnPropertyChanged(); OnPropertyChanged(nameof(StatusLabel)); OnPropertyChanged(nameof(StatusIcon)); }
        }
        
        /// <summary>
        /// Raises notifications without an equality check, and also refreshes StatusLabel, which
        /// embeds this tag.
        /// </summary>
        public string ConnectedToTag
        {
            get => _connectedToTag;
            set
            { _connectedToTag = value; OnPropertyChanged(); OnPropertyChanged(nameof(StatusLabel)); }
        }
        
        /// <summary>
        /// RowId of the OPC this one is paired with.
        /// </summary>
        public int? ConnectedToRowId { get; set; }
        public bool IsConnectionTarget { get; set; }

        public bool IsManagerSelected
        {
            get => _isManagerSelected;
            set
            {
                if (_isManagerSelected == value) return;
                _isManagerSelected = value;
                OnPropertyChanged();
            }
        }

        public bool IsSourceSelection
        {
            get => _isSourceSelection;
            set
            {
                if (_isSourceSelection == value) return;
                _isSourceSelection = value;
                OnPropertyChanged();
            }
        }

        public bool IsTargetSelection
        {
            get => _isTargetSelection;
            set
            {
                if (_isTargetSelection == value) return;
                _isTargetSelection = value;
                OnPropertyChanged();
            }
        }

        public bool IsTagMatch
        {
            get => _isTagMatch;
            set
            {
                if (_isTagMatch == value) return;
                _isTagMatch = value;
                OnPropertyChanged();
            }
        }
        
        /// <summary>
        /// Keys ignore case, so "flowdirection" and "FlowDirection" are one entry.
        /// SetDisplayProperty and the FlowDirectionIcon setter keep it in step with the matching
        /// TreeValues cells.
        /// </summary>
        public Dictionary<string, string> Properties { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public ObservableCollection<ConnectorPropertyValue> TreeValues { get; } = new ObservableCollection<ConnectorPropertyValue>();
        public string ConnectorNumber { get; set; } = "";
        public string OriginOrDestination { get; set; } = "";
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));

        /// <summary>
        /// For example, IsConnected true with ConnectedToTag "OPC-7" gives "Connected to OPC-7";
        /// the setters of both properties notify this label.
        /// </summary>
        public string StatusLabel => IsConnected
            ? "Connected to " + ConnectedToTag
            : "Unconnected";

        public string StatusIcon => IsConnected ? "✓" : "⚠";

        /// <summary>
        /// The indexer adds the key or overwrites its value, and then every matching cell gets the
        /// same text, so the dictionary and the tree columns show one value.
        /// </summary>
        private void SetDisplayProperty(string property, string value)
        {
            Properties[property] = value;
            foreach (var columnValue in TreeValues.Where(v =>
                         v.Property.Equals(property, StringComparison.OrdinalIgnoreCase)))
            {
                columnValue.Value = value;
            }
        }

        /// <summary>
        /// Trims the text, removes the separators dot, hyphen, underscore and space, and then
        /// requires at least one character other than '?'. "?-?" becomes "??" and gives false;
        /// "10-P-101" becomes "10P101" and gives true; "-.-" becomes empty and gives false.
        /// </summary>
        private static bool IsTaggedLineNumber(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;
            string normalized = value.Trim()
                .Replace(".", "", StringComparison.OrdinalIgnoreCase)
                .Replace("-", "", StringComparison.OrdinalIgnoreCase)
                .Replace("_", "", StringComparison.OrdinalIgnoreCase)
                .Replace(" ", "", StringComparison.OrdinalIgnoreCase);
            return normalized.Length > 0 && normalized.Any(c => c != '?');
        }
    }
    
    /// <summary>
    /// A possible partner for a connector, listed in the right-hand panel.
    /// </summary>
    public sealed class SuggestedPartner
    {
        /// <summary>
        /// Both members are required and init-only, so a partner cannot be created without a
        /// connector and a reason.
        /// </summary>
        public required OpcItem Opc { get; init; }

        /// <summary>
        /// How this partner was matched. Shown under the row.
        /// </summary>
        public required string Reason { get; init; }

        /// <summary>Compact identity: the line/display name, with the drawing in the line so the manager's third column stays readable.</summary>
        public string Display => Opc.DisplayTitle + "  in  " + Opc.DrawingDisplayName;
    }
}
