// WeldAutomaticLinkLookup.cs
namespace WeldManager.Core;

/// <summary>The project row of a newly appended part, or why it is not known yet.</summary>
internal sealed record WeldAutomaticLinkResult(int RowId, bool Retry, string Reason);

/// <summary>
/// Finds the project row of a part appended by another command. Plant links a new part to its row
/// after the part is appended, so a connector (a weld may be one) that has no row yet is retried;
/// any other part without a row is given up.
/// </summary>
internal static class WeldAutomaticLinkLookup
{
    internal static WeldAutomaticLinkResult Resolve(string typeName, Func<int> findRowId)
    {
        string reason;
        try
        {
            int rowId = findRowId();
            if (rowId > 0) return new(rowId, false, "");
            reason = "the object is not linked to a project row yet";
        }
        catch (Exception ex)
        {
            reason = "the data link lookup failed: " + ex.Message;
        }
        bool mayBeWeld = typeName.Contains("connector", StringComparison.OrdinalIgnoreCase)
            || typeName.Contains("weld", StringComparison.OrdinalIgnoreCase);
        return new(-1, mayBeWeld, mayBeWeld ? reason : "");
    }
}
