/*
 * Wraps an OpcItem as an overview grid row, exposing its drawing name, computed connector label
 * and line number.
 */
namespace Plant3DDataManager.UI;

using PIDConnectorHelper.Models;

internal sealed class OpcOverviewRow(OpcItem source)
{
    public OpcItem Source { get; } = source;
    public string DrawingDisplayName => Source.DrawingDisplayName;
    public string ConnectorLabel => DataManagerWindowOpcHelpers.ConnectorLabel(Source);
    public string LineNumber => Source.LineNumber!;
}
