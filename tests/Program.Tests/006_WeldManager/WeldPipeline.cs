using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ProcessPower.PnP3dObjects;
using Program.Tests.Support;
using WeldManager.Core;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Program.Tests.Welds;

/// <summary>
/// A Piping project and an open drawing made through the host stand-in: line L-100 (line group
/// with tag L-100) runs along X as pipes 0-10-20-30-40 with butt welds at 10, 20 and 30 (their rows
/// made in the order 30, 10, 20); line L-200 (tag only, no group) is a pipe, a weld at (10,10) and a
/// pipe. Every part is linked to its row through PnPDataLinks. The preview window's answer is given
/// by Confirm, and each plan shown is recorded.
/// </summary>
internal sealed class WeldPipeline : IDisposable
{
    public readonly TestProject Project = new("Piping");
    public readonly List<IReadOnlyList<WeldNumberChange>> Previews = new();
    public bool Confirm = true;
    public int Group, Weld10, Weld20, Weld30, Weld200, Pipe1Row;
    public Document Document = null!;
    private readonly Dictionary<int, long> _handles = new();
    private readonly List<(Entity Entity, int Row)> _pending = new();
    private readonly Func<IReadOnlyList<WeldNumberChange>, string, WeldPreviewDrawing, bool> _confirm = WeldNumberLocker.ConfirmPlan;

    public WeldPipeline(bool isoStartPointAt40 = false)
    {
        Project.AddClass("Piping", "Pipe", null, "LineNumberTag", "Material");
        Project.AddClass("Piping", "Buttweld", null, "LineNumberTag", "WeldNumber", "Material");
        Project.AddClass("Piping", "P3dLineGroup", null, "Tag");
        Project.AddClass("Piping", "IsoStartPoint", null, "LineNumberTag");
        Project.Sql("Piping", "CREATE TABLE PnPRelationshipTypes (Name TEXT, Role1 TEXT, Role2 TEXT);" +
            "INSERT INTO PnPRelationshipTypes VALUES ('P3dLineGroupPartRelationship', 'LineGroup', 'Part');" +
            "CREATE TABLE P3dLineGroupPartRelationship (PnPID INTEGER PRIMARY KEY, LineGroup INTEGER, Part INTEGER)");
        Group = Project.AddRow("Piping", "P3dLineGroup", ("Tag", "L-100"));

        Weld30 = Weld(new Point3d(30, 0, 0), "L-100");
        Pipe1Row = Pipe(new Point3d(0, 0, 0), new Point3d(10, 0, 0), "L-100", "CS");
        Weld10 = Weld(new Point3d(10, 0, 0), "L-100");
        Pipe(new Point3d(10, 0, 0), new Point3d(20, 0, 0), "L-100", "SS");
        Weld20 = Weld(new Point3d(20, 0, 0), "L-100");
        Pipe(new Point3d(20, 0, 0), new Point3d(30, 0, 0), "L-100", "SS");
        Pipe(new Point3d(30, 0, 0), new Point3d(40, 0, 0), "L-100", "SS");
        Pipe(new Point3d(0, 10, 0), new Point3d(10, 10, 0), "L-200", "CS");
        Weld200 = Weld(new Point3d(10, 10, 0), "L-200");
        Pipe(new Point3d(10, 10, 0), new Point3d(20, 10, 0), "L-200", "CS");
        if (isoStartPointAt40)
            Member(Add(new DBPoint(new Point3d(40, 0, 0)), Project.AddRow("Piping", "IsoStartPoint", ("LineNumberTag", "L-100"))), "L-100");

        string path = Path.Combine(Project.Folder, "Piping", "L100.dwg");
        using (var database = new Database(true, true))
        {
            using (var transaction = database.TransactionManager.StartTransaction())
            {
                var blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
                var space = (BlockTableRecord)transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
                foreach (var (entity, row) in _pending)
                {
                    space.AppendEntity(entity);
                    transaction.AddNewlyCreatedDBObject(entity, true);
                    _handles[row] = entity.Handle.Value;
                }
                transaction.Commit();
            }
            database.SaveAs(path, DwgVersion.Current);
        }
        int drawing = Project.AddRow("Piping", "PnPDrawings", ("Path", path));
        foreach (var link in _handles)
            Project.Sql("Piping", "INSERT INTO PnPDataLinks VALUES (@p0, @p1, @p2, 0)", link.Key, drawing, link.Value);

        Project.Open();
        Document = Application.DocumentManager.OpenForHost(path);
        WeldNumberLocker.ConfirmPlan = (plan, title, drawingName) => { Previews.Add(plan); return Confirm; };
    }

    private int Weld(Point3d at, string line) => Member(Add(new Connector(at, Vector3d.XAxis), Project.AddRow("Piping", "Buttweld", ("LineNumberTag", line))), line);

    private int Pipe(Point3d from, Point3d to, string line, string material) =>
        Member(Add(new Pipe(from, to), Project.AddRow("Piping", "Pipe", ("LineNumberTag", line), ("Material", material))), line);

    private int Add(Entity entity, int row) { _pending.Add((entity, row)); return row; }

    private int Member(int row, string line)
    {
        if (line == "L-100") Project.Sql("Piping", "INSERT INTO P3dLineGroupPartRelationship (LineGroup, Part) VALUES (@p0, @p1)", Group, row);
        return row;
    }

    /// <summary>The drawing object linked to a row.</summary>
    public ObjectId Id(int row) => Document.Database.TryGetObjectId(new Handle(_handles[row]), out var id) ? id : ObjectId.Null;

    public string Number(int weldRow) => Convert.ToString(Project.Scalar("Piping", "SELECT WeldNumber FROM Buttweld WHERE PnPID=@p0", weldRow)) ?? "";

    public void SetNumber(int weldRow, string number) => Project.Sql("Piping", "UPDATE Buttweld SET WeldNumber=@p0 WHERE PnPID=@p1", number, weldRow);

    public void Dispose()
    {
        WeldNumberLocker.ConfirmPlan = _confirm;
        Application.DocumentManager.CloseAllForHost();
        Project.Dispose();
    }
}
