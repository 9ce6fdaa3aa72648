/*
 * Resolves a tag sent as JSON arguments to one Plant 3D component and opens its drawing zoomed to
 * it, either the 3D component itself or its P&ID counterpart. Navigate checks the arguments, scans
 * the Piping scope and narrows the results by tag and, where needed, by class. When the P&ID is
 * wanted, it scans for counterparts and requires a single match from MatchingEvaluator. Open turns
 * the chosen match and its scan snapshot into a DataManagerRow for DrawingNavigationService.
 * Lookup and navigation failures come back as a BrowserNavigationResult with an error code, while
 * malformed arguments throw ArgumentException.
 */
using System;
using System.Text.Json;
using System.Collections.Generic;
using System.Linq;
using Autodesk.ProcessPower.PlantInstance;
using Plant3DDataManager.Models;
using Plant3DToolkit.Matching;
using Plant3DToolkit.Matching.Plant;

namespace Plant3DDataManager.Core;

public static class BrowserNavigationService
{
    /// <summary>
    /// Longest tag and class inputs accepted; longer values are cut to this many characters instead
    /// of being rejected.
    /// </summary>
    private const int MaxTagLength = 200;
    private const int MaxClassLength = 200;

    /// <summary>
    /// Every return path in the code yields a BrowserNavigationResult, typed as object for the
    /// caller.
    /// </summary>
    public static object Navigate(JsonElement args)
    {
        if (PlantApplication.CurrentProject == null)
            return BrowserNavigationResult.Error("NO_PROJECT", "There is no open Plant 3D project.");

        // The comparison below is exact and case-sensitive on the trimmed text, so " PnId " passes
        // but "pnid" throws.
        var targetScope = ReadBoundedString(args, "targetScope", 20);
        if (targetScope != "PnId" && targetScope != "Piping")
            throw new ArgumentException("targetScope must be 'PnId' or 'Piping'.");
        var tag = ReadBoundedString(args, "tag", MaxTagLength);
        if (tag.Length == 0) throw new ArgumentException("tag is required.");
        var componentClass = ReadBoundedString(args, "componentClass", MaxClassLength);

        // The source is always looked up in the 3D Piping scope, even when the P&ID is the target,
        // and an incomplete scan is reported instead of matched against.
        var source = MatchingProjectScanner.ScanScope("Piping");
        if (!source.Data.IsComplete)
            return BrowserNavigationResult.Error("INCOMPLETE_PROJECT_READ", "The 3D project data could not be read completely: " + string.Join("; ", source.Data.Issues));
        var matches = source.Data.Objects.Where(item => SameTag(AutomaticMatching.TagOf(item), tag)).ToList();
        // Class only breaks ties: it is applied only when several components share the tag, and if
        // none fits the class the full list is kept and ends as AMBIGUOUS_SOURCE. A single tag
        // match is used even if its class differs.
        if (matches.Count > 1 && componentClass.Length > 0)
        {
            var classified = matches.Where(item => SameClass(item.ClassName, componentClass) ||
                item.AncestorClasses.Any(ancestor => SameClass(ancestor, componentClass))).ToList();
            if (classified.Count > 0) matches = classified;
        }
        if (matches.Count == 0)
            return BrowserNavigationResult.Error("NOT_FOUND", $"No 3D component with tag '{tag}' was found in the open Plant project.");
        if (matches.Count > 1)
            return BrowserNavigationResult.Error("AMBIGUOUS_SOURCE", $"{matches.Count} 3D components have tag '{tag}'. Add a unique tag or class before navigating from ACC.");
        var selected = matches[0];

        // For the 3D target the selection is opened with the Piping snapshot; the P&ID branch
        // below needs a second scan of counterparts.
        if (targetScope == "Piping") return Open(selected, source, "3D");
        if (!AutomaticMatching.CoversClass(selected))
            return BrowserNavigationResult.Error("NO_COUNTERPART", "This 3D component class does not have a tag-based P&ID counterpart. Select its equipment or line instead.");
        var target = MatchingProjectScanner.ScanCounterparts(selected);
        if (!target.Data.IsComplete)
            return BrowserNavigationResult.Error("INCOMPLETE_PROJECT_READ", "The P&ID project data could not be read completely: " + string.Join("; ", target.Data.Issues));
        var evaluated = MatchingEvaluator.Evaluate(selected, target.Data);
        if (evaluated.Status == MatchStatus.NoCounterpart)
            return BrowserNavigationResult.Error("NO_COUNTERPART", $"No P&ID counterpart was found for '{tag}'. " + string.Join("; ", evaluated.Reasons));
        if (evaluated.Status == MatchStatus.InsufficientIdentity)
            return BrowserNavigationResult.Error("INCOMPLETE_TAG", $"'{tag}' is not a complete Plant tag. " + string.Join("; ", evaluated.Reasons));
        // A Unique status is still rejected unless exactly one candidate came back, so
        // Candidates[0] below is the only one.
        if (evaluated.Status != MatchStatus.Unique || evaluated.Candidates.Count != 1)
            return BrowserNavigationResult.Error("AMBIGUOUS_TARGET", $"Several P&ID components match '{tag}'. Correct the duplicate tags before navigating from ACC.");
        return Open(evaluated.Candidates[0], target, "P&ID");
    }

    private static BrowserNavigationResult Open(MatchObject item, MatchingProjectSnapshot snapshot, string targetLabel)
    {
        // A component counts as a pipeline group when its class or any ancestor class contains
        // "LineGroup" in any case. That flag picks both the scope and which contexts the scanner
        // offers.
        var pipeline = item.ClassName.Contains("LineGroup", System.StringComparison.OrdinalIgnoreCase) ||
            item.AncestorClasses.Any(value => value.Contains("LineGroup", System.StringComparison.OrdinalIgnoreCase));
        // Scope "PnId" in any case maps to a P&ID scope and anything else to a Piping scope. For
        // example, a PnId item with a LineGroup ancestor uses PnIdPipelineGroups.
        var wantedScope = string.Equals(item.Scope, "PnId", System.StringComparison.OrdinalIgnoreCase)
            ? pipeline ? ProjectScope.PnIdPipelineGroups : ProjectScope.PnId
            : pipeline ? ProjectScope.PipingPipelineGroups : ProjectScope.Piping;
        var context = DataManagerScanner.GetAvailableContexts(pipeline)
            .FirstOrDefault(candidate => candidate.Scope == wantedScope);
        if (context == null) return BrowserNavigationResult.Error("NO_PROJECT_PART", $"The {targetLabel} project part is not available.");
        // Lookup key into the snapshot's DrawingPaths and RelatedRowIds; for example, scope PnId
        // and row 42 give "PnId:42".
        var graphicKey = $"{item.Scope}:{item.RowId}";
        // Snapshot paths take precedence and lose duplicates that differ only in case. Without
        // them the item's own DrawingPath is used, and a blank one leaves the list empty, so
        // DrawingName and DrawingPath become empty strings.
        var drawings = snapshot.DrawingPaths.TryGetValue(graphicKey, out var paths)
            ? paths.Distinct(System.StringComparer.OrdinalIgnoreCase).ToList()
            : string.IsNullOrWhiteSpace(item.DrawingPath) ? new List<string>() : new List<string> { item.DrawingPath };
        var row = new DataManagerRow
        {
            Context = context,
            RowId = item.RowId,
            ClassName = item.ClassName,
            FamilyName = item.AncestorClasses.FirstOrDefault() ?? "",
            DrawingName = drawings.Count > 0 ? System.IO.Path.GetFileName(drawings[0]) : "",
            DrawingPath = drawings.FirstOrDefault() ?? "",
            IsPipelineGroup = pipeline
        };
        foreach (var value in item.Values) row.Values[value.Key] = value.Value;
        // A Tag value copied from the scan is kept over item.Tag.
        if (!row.Values.ContainsKey("Tag")) row.Values["Tag"] = item.Tag;
        foreach (var path in drawings) row.AffectedDrawings.Add(new DrawingInfo { Name = System.IO.Path.GetFileName(path), Path = path });
        // Only positive ids are passed on as affected rows.
        if (snapshot.RelatedRowIds.TryGetValue(graphicKey, out var related))
            row.AffectedRowIds.AddRange(related.Where(id => id > 0));
        var result = DrawingNavigationService.OpenAndZoomTo(row, DataManagerSettings.DefaultZoomFactor);
        // If the navigation result has a null message, both outcomes fall back to a generic text.
        return result.Success
            ? BrowserNavigationResult.Ok(targetLabel, AutomaticMatching.TagOf(item), item.ClassName, drawings.FirstOrDefault() ?? "", result.Message ?? $"Opened {targetLabel} and zoomed to the component.")
            : BrowserNavigationResult.Error("NAVIGATION_FAILED", result.Message ?? $"Could not open the {targetLabel} component.");
    }

    /// <summary>
    /// Returns an empty string when args is not an object or the property is missing, null or
    /// undefined, and throws for any other non-string kind such as a number. The text loses its NUL
    /// characters, is trimmed and is then cut to maxLength; for example, a 250-character tag keeps
    /// its first 200.
    /// </summary>
    private static string ReadBoundedString(JsonElement args, string name, int maxLength)
    {
        if (args.ValueKind != JsonValueKind.Object || !args.TryGetProperty(name, out var value) ||
            value.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined) return "";
        if (value.ValueKind != JsonValueKind.String) throw new ArgumentException($"{name} must be a string.");
        var text = (value.GetString() ?? "").Replace("\0", "").Trim();
        return text.Length <= maxLength ? text : text[..maxLength];
    }
    /// <summary>
    /// Tags match after trimming and ignoring case, so "p-101 " equals "P-101".
    /// </summary>
    private static bool SameTag(string left, string right) => string.Equals(left.Trim(), right.Trim(), System.StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Classes match after dropping every character that is not a letter or digit, ignoring case;
    /// for example, "Centrifugal_Pump" equals "centrifugal pump".
    /// </summary>
    private static bool SameClass(string left, string right) => string.Equals(NormalizeClass(left), NormalizeClass(right), System.StringComparison.OrdinalIgnoreCase);
    private static string NormalizeClass(string value) => new string(value.Where(char.IsLetterOrDigit).ToArray());
}

/// <summary>
/// Ok fills the target fields and leaves Code empty, while Error sets only Code and Message.
/// </summary>
public sealed class BrowserNavigationResult
{
    public bool Success { get; init; }
    public string Code { get; init; } = "";
    public string Message { get; init; } = "";
    public string TargetScope { get; init; } = "";
    public string Tag { get; init; } = "";
    public string ClassName { get; init; } = "";
    public string DrawingPath { get; init; } = "";
    public static BrowserNavigationResult Ok(string targetScope, string tag, string className, string drawingPath, string message) => new()
    { Success = true, Message = message, TargetScope = targetScope, Tag = tag, ClassName = className, DrawingPath = drawingPath };
    public static BrowserNavigationResult Error(string code, string message) => new() { Success = false, Code = code, Message = message };
}
