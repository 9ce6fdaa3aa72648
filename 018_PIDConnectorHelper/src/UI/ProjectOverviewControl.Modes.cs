/*
 * Declares two private enums for the overview control: one chooses what a line label shows
 * (maximum size, pipe tag or both), the other chooses how the overview is laid out.
 */
using System.Data.OleDb;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Text.Json;
using Autodesk.AutoCAD.ApplicationServices;
using PIDConnectorHelper.Core;
using PIDConnectorHelper.Models;

namespace PIDConnectorHelper.UI
{
    public partial class ProjectOverviewControl : UserControl
    {
        private enum LineLabelMode
        {
            MaxSize,
            PipeTag,
            Both
        }

        private enum OverviewLayoutMode
        {
            ClusterMap,
            DrawingNumber,
            PipeImportance,
            BridgeClusters,
            OpenOpc,
            ForceDirected,
            Manual
        }
    }
}
