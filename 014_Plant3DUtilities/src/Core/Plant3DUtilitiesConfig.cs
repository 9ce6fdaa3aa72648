/*
 * Holds the persisted drawing-frame settings, one primary and one secondary block name per scope,
 * and turns each pair into a cleaned list.
 */
using System.Collections.Generic;
using System.Linq;

namespace Plant3DUtilities.Core;

/// <summary>
/// Root model for the persisted tool settings.
/// </summary>
public sealed class Plant3DUtilitiesConfig
{
    public DrawingFrameTemplatesConfig DrawingFrameTemplates { get; set; } = new();
}

/// <summary>
/// Settings for the drawing-frame templates.
/// </summary>
public sealed class DrawingFrameTemplatesConfig
{
    public DrawingFrameTemplateScopeConfig PnId { get; set; } = new();

    public DrawingFrameTemplateScopeConfig Ortho { get; set; } = new();
}

public sealed class DrawingFrameTemplateScopeConfig
{
    public string PrimaryBlockName { get; set; } = "";

    public string SecondaryBlockName { get; set; } = "";

    /// <summary>
    /// Trims both names, drops blank or null ones, removes case-insensitive duplicates and keeps
    /// the primary first; for example, " Frame " and "FRAME" give ["Frame"].
    /// </summary>
    public IReadOnlyList<string> BlockNames()
        => new[] { PrimaryBlockName, SecondaryBlockName }
            .Select(name => name?.Trim() ?? "")
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
}
