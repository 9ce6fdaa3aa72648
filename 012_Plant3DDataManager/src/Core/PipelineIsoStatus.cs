/*
 * Holds, as an immutable value record, eight yes/no flags about a pipeline's isometric details and
 * two read-only lists of drawing object references for zooming to insulation and open-end
 * comments.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.ProcessPower.DataLinks;
using Plant3DDataManager.Models;

namespace Plant3DDataManager.Core;

internal sealed record PipelineIsoStatus(
    bool HasLocationPoint,
    bool HasFloorSymbol,
    bool HasFlowArrow,
    bool HasInsulation,
    bool HasInsulationSymbol,
    bool HasBreakPoint,
    bool HasOpenEnd,
    bool HasOpenEndComment,
    IReadOnlyList<DrawingObjectReference> InsulationZoomTargets,
    IReadOnlyList<DrawingObjectReference> OpenEndCommentZoomTargets);
