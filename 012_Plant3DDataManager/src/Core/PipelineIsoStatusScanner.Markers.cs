using Autodesk.AutoCAD.DatabaseServices;

namespace Plant3DDataManager.Core;

/// <summary>
/// The Information Type an Iso Information marker carries; None when it has none or an unknown one.
/// </summary>
internal enum IsoInformationType
{
    None,
    LocationPoint,
    FloorSymbol,
    FlowArrow,
    InsulationSymbol,
    BreakPoint
}

internal static partial class PipelineIsoStatusScanner
{
    /// <summary>
    /// Adds the registered application names and values of the object's XData to the tokens.
    /// </summary>
    private static void AddXDataTokens(DBObject dbObject, Transaction transaction, List<string> tokens)
    {
        try
        {
            AddResultBufferTokens(dbObject.XData, tokens);
        }
        catch
        {
            // XData is metadata and may not exist.
        }
    }
}
