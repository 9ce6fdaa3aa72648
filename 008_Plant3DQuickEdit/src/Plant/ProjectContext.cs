using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.ProjectManager;

namespace Plant3DQuickEdit.Plant;

/// <summary>
/// The (Scope, Project, DLM, Db) bundle every Quick Edit dialog needs.
/// Replaces the four parallel <c>string scopeName</c> /
/// <c>Project? project</c> / <c>DataLinksManager? dlm</c> /
/// <c>PnPDatabase? db</c> parameters that flowed through every dialog
/// constructor.
/// </summary>
public sealed record ProjectContext(
    ClassScope Scope,
    Project Project,
    DataLinksManager Dlm,
    PnPDatabase Db);
