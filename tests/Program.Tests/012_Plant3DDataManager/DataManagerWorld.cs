/*
 * Builds a small Plant project for the data manager tests. Classes, tag formats and a line-group
 * relationship table go into the Piping and PnId databases. Then rows are added, and each entity
 * is queued by Add under a drawing name together with its row id. Save writes one queued drawing
 * into model space, records the handle of each linked entity, and inserts the drawing row and one
 * data link per linked row. The project is opened only after all three saves. Load and Value read
 * results back, and Dispose closes the host's documents before disposing the project.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ProcessPower.PnP3dObjects;
using Plant3DDataManager.Core;
using Plant3DDataManager.Models;
using Program.Tests.Support;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Program.Tests.DataManager;

/// <summary>
/// A project made through the host stand-in. Piping: pump P-101 (class Pump under Equipment) and
/// pipes of line L-100 in A.dwg, pipes of L-100 and L-200 in B.dwg, so line group L-100 spans two
/// drawings; every part is linked to its row and L-100's and L-200's pipes are members of their
/// line groups; a flow arrow marker sits on the end of L-100's pipe in A. P&amp;ID: pump P-101 in
/// PID-001.dwg.
/// </summary>
internal sealed class DataManagerWorld : IDisposable
{
    /// <summary>
    /// Every SQL call and drawing path goes through this project, and Dispose releases it after the
    /// host's documents are closed.
    /// </summary>
    public readonly TestProject Project = new();
    /// <summary>
    /// PnPID row ids returned by AddRow. PipeA is L-100's pipe in A and PipeB is L-100's pipe in B;
    /// tests use these ids to read rows and handles.
    /// </summary>
    public int Pump, PidPump, GroupL100, GroupL200, PipeA, PipeB;
    public string DrawingA = "", DrawingB = "", PidDrawing = "";
    /// <summary>
    /// Entities waiting to be written, keyed by drawing name ("A", "B", "PID-001"). A row of 0
    /// marks an entity with no data link, such as the arrow marker.
    /// </summary>
    private readonly Dictionary<string, List<(Entity Entity, int Row)>> _pending = new();
    /// <summary>
    /// Filled only inside Save, so Handle throws for a row before its drawing is saved or for an
    /// entity queued with row 0.
    /// </summary>
    private readonly Dictionary<int, long> _handles = new();

    public DataManagerWorld()
    {
        // Equipment is given as the base of Pump, and Pump rows below are filled with Tag and
        // Description as well as Capacity.
        Project.AddClass("Piping", "Equipment", null, "Tag", "Description");
        Project.AddClass("Piping", "Pump", "Equipment", "Capacity");
        Project.AddClass("Piping", "Pipe", null, "LineNumberTag", "Material");
        Project.AddClass("Piping", "P3dLineGroup", null, "Tag", "Service");
        // The relationship type names the roles LineGroup and Part, matching the columns Member
        // writes to.
        Project.Sql("Piping", "CREATE TABLE PnPRelationshipTypes (Name TEXT, Role1 TEXT, Role2 TEXT);" +
            "INSERT INTO PnPRelationshipTypes VALUES ('P3dLineGroupPartRelationship', 'LineGroup', 'Part');" +
            "CREATE TABLE P3dLineGroupPartRelationship (PnPID INTEGER PRIMARY KEY, LineGroup INTEGER, Part INTEGER)");
        Project.AddClass("PnId", "Equipment", null, "Tag", "Description");
        Project.AddClass("PnId", "Pump", "Equipment", "Capacity");
        // Both parts get the same Equipment tag format, so the Piping pump and the P&ID pump both
        // tag as their Tag value, P-101.
        foreach (var part in new[] { "PnId", "Piping" })
        {
            Project.Sql(part, "INSERT INTO PnPTableAttributes VALUES ('Equipment','TagFormatName','EquipmentTag')");
            Project.Sql(part, "INSERT INTO PnPTagFormats VALUES ('EquipmentTag','#(Equipment.Tag)','Equipment tag')");
        }

        // Line groups are rows with no drawing. They are created first so Member has group ids to
        // relate pipes to.
        GroupL100 = Project.AddRow("Piping", "P3dLineGroup", ("Tag", "L-100"), ("Service", "Water"));
        GroupL200 = Project.AddRow("Piping", "P3dLineGroup", ("Tag", "L-200"), ("Service", "Steam"));
        // The row is created inside the call, and its id is both queued with the entity for
        // drawing A and returned into the field.
        Pump = Add("A", new Pipe(new Point3d(50, 0, 0), new Point3d(52, 0, 0)),
            Project.AddRow("Piping", "Pump", ("Tag", "P-101"), ("Description", "Feed pump"), ("Capacity", "10")));
        // Add runs before Member, so each pipe is first queued for its drawing and then related to
        // its group; both return the row id unchanged.
        PipeA = Member(GroupL100, Add("A", new Pipe(new Point3d(0, 0, 0), new Point3d(10, 0, 0)),
            Project.AddRow("Piping", "Pipe", ("LineNumberTag", "L-100"), ("Material", "CS"))));
        PipeB = Member(GroupL100, Add("B", new Pipe(new Point3d(0, 0, 0), new Point3d(0, 10, 0)),
            Project.AddRow("Piping", "Pipe", ("LineNumberTag", "L-100"), ("Material", "CS"))));
        // L-200's pipe id is not kept in a field; it is reachable only through its relationship to
        // GroupL200.
        Member(GroupL200, Add("B", new Pipe(new Point3d(5, 5, 0), new Point3d(15, 5, 0)),
            Project.AddRow("Piping", "Pipe", ("LineNumberTag", "L-200"), ("Material", "SS"))));
        // A flow arrow marker placed on the end of L-100's pipe in A (not linked to a row).
        Add("A", new IsoArrowSymbol(new Point3d(10, 0, 0)), 0);
        // The P&ID pump is a plain line whose row lives in the PnId database, apart from the
        // Piping pump with the same tag.
        PidPump = Add("PID-001", new Line(new Point3d(0, 0, 0), new Point3d(4, 0, 0)),
            Project.AddRow("PnId", "Pump", ("Tag", "P-101"), ("Capacity", "10")));

        // Drawing ids are per part, so PID-001 reuses id 1 in the PnId database. All saves run
        // before Project.Open, so drawing and link rows exist when the project is opened.
        DrawingA = Save("Piping", "A", 1);
        DrawingB = Save("Piping", "B", 2);
        PidDrawing = Save("PnId", "PID-001", 1);
        Project.Open();
    }

    /// <summary>
    /// Single throws unless exactly one available context has the requested scope; the
    /// pipeline-group flag comes from the scope itself.
    /// </summary>
    public ProjectPartContext Context(ProjectScope scope) =>
        DataManagerScanner.GetAvailableContexts(scope.IsPipelineGroupScope()).Single(context => context.Scope == scope);

    /// <summary>
    /// An empty class list is passed as null rather than as an empty set. Given names go into a set
    /// compared case-insensitively.
    /// </summary>
    public DataManagerResult Load(ProjectScope scope, params string[] classes) =>
        DataManagerScanner.Load(Context(scope), DataManagerLoadScope.FullProject, null, null, default,
            classes.Length == 0 ? null : new HashSet<string>(classes, StringComparer.OrdinalIgnoreCase).AsReadOnlySet());

    /// <summary>
    /// Table and column names are quoted into the SQL text, while the row id is a parameter; the ??
    /// keeps the result a non-null string.
    /// </summary>
    public string Value(string part, string table, string column, int row) =>
        Convert.ToString(Project.Scalar(part, $"SELECT \"{column}\" FROM \"{table}\" WHERE PnPID=@p0", row)) ?? "";

    public long Handle(int row) => _handles[row];

    /// <summary>
    /// Creates the drawing's list on first use. The order of the list is the order in which Save
    /// appends the entities. It returns the row so calls can nest inside Member.
    /// </summary>
    private int Add(string drawing, Entity entity, int row)
    {
        if (!_pending.TryGetValue(drawing, out var list)) _pending[drawing] = list = new();
        list.Add((entity, row));
        return row;
    }

    /// <summary>
    /// Adds one relationship row; its PnPID is assigned by SQLite as the integer primary key.
    /// </summary>
    private int Member(int group, int row)
    {
        Project.Sql("Piping", "INSERT INTO P3dLineGroupPartRelationship (LineGroup, Part) VALUES (@p0, @p1)", group, row);
        return row;
    }

    /// <summary>
    /// Throws if nothing was queued under the name. Handles exist only once entities are appended,
    /// so they are recorded inside the transaction before the link rows are written.
    /// </summary>
    private string Save(string part, string name, int drawingId)
    {
        var path = Path.Combine(Project.Folder, part, name + ".dwg");
        using (var database = new Database(true, true))
        {
            using (var transaction = database.TransactionManager.StartTransaction())
            {
                var space = (BlockTableRecord)transaction.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(database), OpenMode.ForWrite);
                foreach (var (entity, row) in _pending[name])
                {
                    space.AppendEntity(entity);
                    transaction.AddNewlyCreatedDBObject(entity, true);
                    // Row 0 entities get no handle entry, which also keeps them out of the link
                    // loop below.
                    if (row > 0) _handles[row] = entity.Handle.Value;
                }
                transaction.Commit();
            }
            database.SaveAs(path, DwgVersion.Current);
        }

        // The drawing row holds the id, the absolute path, the project-relative path (for example
        // Piping/A.dwg) and the file name.
        Project.Sql(part, "INSERT INTO PnPDrawings VALUES (@p0, @p1, @p2, @p3)", drawingId, path, part + "/" + name + ".dwg", name + ".dwg");
        // One data link per linked entity, pairing its row with this drawing's id and the handle
        // saved above.
        foreach (var (_, row) in _pending[name].Where(item => item.Row > 0))
            Project.Sql(part, "INSERT INTO PnPDataLinks VALUES (@p0, @p1, @p2, 0)", row, drawingId, _handles[row]);
        return path;
    }

    public void Dispose()
    {
        // Documents are closed first, while the project they belong to still exists.
        AcApp.DocumentManager.CloseAllForHost();
        Project.Dispose();
    }
}
