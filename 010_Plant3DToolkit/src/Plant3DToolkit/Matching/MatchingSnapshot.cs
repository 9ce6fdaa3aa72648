using System.Collections.Generic;

namespace Plant3DToolkit.Matching;

/// <summary>
/// The objects of one project scan that <see cref="MatchingEvaluator"/> matches against. An
/// incomplete snapshot can establish neither uniqueness nor absence; its issues say why.
/// </summary>
public sealed class MatchingSnapshot
{
    public string ProjectIdentity { get; set; } = "";
    public bool IsComplete { get; set; }
    public List<string> Issues { get; set; } = new List<string>();
    public List<MatchObject> Objects { get; set; } = new List<MatchObject>();
}
