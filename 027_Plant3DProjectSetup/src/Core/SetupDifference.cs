/*
 * Result of one comparison: the difference rows with display-ready values and origins, plus
 * warnings prefixed by their source.
 */
using System.Collections.Generic;
namespace Plant3DProjectSetup.Core;
public sealed class ProjectSetupComparison
{
    public List<SetupDifference> Differences { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
}
public sealed class SetupDifference
{
    /// <summary>
    /// A hash of the entry identity, or of "coverage:" plus the area for coverage rows. Saved
    /// exceptions match on it.
    /// </summary>
    public string Id { get; set; } = "";
    public string Area { get; set; } = "";
    public string ClassName { get; set; } = "";
    public string ItemName { get; set; } = "";
    public string Field { get; set; } = "";
    public string StandardValue { get; set; } = "";
    public string ProjectValue { get; set; } = "";
    public string StandardOrigin { get; set; } = "";
    public string ProjectOrigin { get; set; } = "";
    public SetupDifferenceStatus Status { get; set; }
    public string Reason { get; set; } = "";
}
