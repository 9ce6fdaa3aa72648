using System.Collections.Generic;
using System.Linq;
using PIDConnectorHelper.Core;

namespace PIDConnectorHelper.UI
{
    public partial class ProjectOverviewControl
    {
        /// <summary>
        /// Natural order ("L-2" before "L-10"), the scanner's comparer.
        /// </summary>
        private static class LocalNaturalStringComparer
        {
            public static IComparer<string> Instance => ConnectorScanner.NaturalStringComparer.Instance;
        }

        /// <summary>
        /// The drawing number as shown under a box's name in the HTML export: trimmed, and cut to
        /// its last 24 characters (with a leading ellipsis) when longer.
        /// </summary>
        private static string ShortNumber(string number)
        {
            var text = (number ?? "").Trim();
            return text.Length <= 24 ? text : "\u2026" + text.Substring(text.Length - 24);
        }

        /// <summary>
        /// One row of the pipe bridge list: a drawing-to-drawing route, keyed by its RouteKey so a
        /// selected row selects the route on the canvas.
        /// </summary>
        private sealed class PipeBridgeRow
        {
            public PipeBridgeRow(ConnectionRoute route)
            {
                RouteKey = route.RouteKey;
                Route = route.Route;
                PairCount = route.PairCount;
                MaxSize = route.MaxSizeLabel;
                Lines = string.Join(", ", route.Lines);
            }

            public string RouteKey { get; }
            public string Route { get; }
            public int PairCount { get; }
            public string MaxSize { get; }
            public string Lines { get; }
        }

        /// <summary>
        /// The columns of a selection row; the From* factories fill the ones that apply.
        /// </summary>
        private sealed partial class OverviewSelectionRow
        {
            public string Type { get; init; } = "";
            public string Drawing { get; init; } = "";
            public string LineNumber { get; init; } = "";
            public string Size { get; init; } = "";
            public string From { get; init; } = "";
            public string To { get; init; } = "";
            public string Connector { get; init; } = "";
            public string Status { get; init; } = "";
            public string Area { get; init; } = "";
            public string Spec { get; init; } = "";
            public string Insulation { get; init; } = "";
            public string HeatTracing { get; init; } = "";
            public string GroupTag { get; init; } = "";
            public string Properties { get; init; } = "";
        }
    }
}
