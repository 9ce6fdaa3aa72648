/*
 * Row types for a selection tree. A group node has init-only header, badge and comment, is
 * expanded by default and holds a change-notifying list of children of any type. A line node is a
 * flat row of init-only display strings.
 */
using System.Collections.ObjectModel;
using System.Windows;
using PIDConnectorHelper.Models;

namespace PIDConnectorHelper.UI
{
    public sealed class SelectionGroupNode
    {
        public string Header { get; init; } = "";
        public string Badge { get; init; } = "";
        public string Comment { get; init; } = "";
        public bool IsExpanded { get; set; } = true;
        public ObservableCollection<object> Children { get; } = new ObservableCollection<object>();
    }

    public sealed class SelectionLineNode
    {
        public string Line { get; init; } = "";
        public string Size { get; init; } = "";
        public string Connector { get; init; } = "";
        public string Detail { get; init; } = "";
        public string Status { get; init; } = "";
    }
}
