using System;
using System.Collections.Generic;
using System.Linq;
using PIDConnectorHelper.Models;

namespace PIDConnectorHelper.Core;

/// <summary>
/// Lists likely partners for a source connector: unconnected connectors on other drawings that
/// carry the same line number (best) or the same tag, leaving out pairs whose known flow
/// directions are not opposite.
/// </summary>
public static class SuggestionEngine
{
    public static IEnumerable<SuggestedPartner> Compute(OpcItem? source, IEnumerable<DrawingNode> drawings)
    {
        if (source == null || source.IsPlaceholder || source.IsConnected) yield break;

        string line = NormalizeLine(source.LineNumber);
        var candidates = drawings
            .Where(d => !string.Equals(d.Path, source.DrawingPath, StringComparison.OrdinalIgnoreCase))
            .SelectMany(d => d.Connectors)
            .Where(c => !c.IsPlaceholder && !c.IsConnected && !ReferenceEquals(c, source))
            .Where(c => !ConnectorDirectionService.IsKnownDirection(source.FlowDirectionIcon)
                        || !ConnectorDirectionService.IsKnownDirection(c.FlowDirectionIcon)
                        || ConnectorDirectionService.AreCounterparts(source.FlowDirectionIcon, c.FlowDirectionIcon))
            .ToList();

        var seen = new HashSet<OpcItem>();
        if (source.HasTaggedLineNumber)
            foreach (var c in candidates.Where(c => c.HasTaggedLineNumber && NormalizeLine(c.LineNumber) == line))
                if (seen.Add(c))
                    yield return new SuggestedPartner { Opc = c, Reason = "Same line number " + source.LineNumber.Trim() };

        if (!string.IsNullOrWhiteSpace(source.Tag))
            foreach (var c in candidates.Where(c => string.Equals(c.Tag, source.Tag, StringComparison.OrdinalIgnoreCase)))
                if (seen.Add(c))
                    yield return new SuggestedPartner { Opc = c, Reason = "Same tag " + source.Tag };
    }

    /// <summary>Case and surrounding blanks are ignored, and a trailing pending "?" marker.</summary>
    private static string NormalizeLine(string? value) => (value ?? "").Trim().TrimEnd('?').Trim().ToUpperInvariant();
}
