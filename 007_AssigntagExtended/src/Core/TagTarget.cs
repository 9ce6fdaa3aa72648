/*
 * Bundles a drawing object with its source and tag row ids and class names, part key, project,
 * data-links manager and table.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.ProjectManager;

namespace AssigntagExtended.Core;

internal sealed record TagTarget(
    ObjectId ObjectId,
    int SourceRowId,
    string SourceClassName,
    int TagRowId,
    string TagClassName,
    string PartKey,
    Project Project,
    DataLinksManager DataLinksManager,
    PnPTable Table);
