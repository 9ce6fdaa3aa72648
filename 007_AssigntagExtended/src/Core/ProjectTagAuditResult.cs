/*
 * Bundles a project tag audit's drawings, source and class visibility options, message and success
 * flag.
 */
using System.Collections.Generic;
using AssigntagExtended.Models;

namespace AssigntagExtended.Core;

/// <summary>
/// Record equality compares the list references, not the lists' contents.
/// </summary>
internal sealed record ProjectTagAuditResult(
    IReadOnlyList<ProjectTagAuditDrawing> Drawings,
    IReadOnlyList<AuditClassVisibilityOption> SourceOptions,
    IReadOnlyList<AuditClassVisibilityOption> ClassOptions,
    string Message,
    bool Success);
