using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ProcessPower.PlantInstance;
using Plant3DDataBridge.Config;
using Program.Tests.Support;
using AcApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Program.Tests.DataBridge;

/// <summary>
/// A plant project with a Piping class "Pipe" (Tag, Service, Spec, Size, Area) and a drawing of
/// it made through the host stand-in, its lines linked to project rows; the Data Bridge's user
/// settings go to a folder of the test's own.
/// </summary>
internal sealed class BridgeProject : IDisposable
{
    private readonly string _previousSettingsRoot;

    public BridgeProject()
    {
        Project = new TestProject();
        Project.AddClass("Piping", "Pipe", null, "Tag", "Service", "Spec", "Size", "Area");
        // Size is acquired from the line, Area is read-only: the bridge must not write them.
        Project.Sql("Piping", "INSERT INTO PnPColumnAttributes VALUES ('Pipe', 'Size', 'Acquisition', 'LineNumber.Size')");
        Project.Sql("Piping", "INSERT INTO PnPColumnAttributes VALUES ('Pipe', 'Area', 'IsReadOnly', 'true')");
        Project.Open();
        _previousSettingsRoot = ConfigManager.UserSettingsRoot;
        ConfigManager.UserSettingsRoot = Path.Combine(Project.Folder, "user-settings");
    }

    public TestProject Project { get; }
    public string Folder => Project.Folder;

    /// <summary>Makes, registers and opens a drawing with one linked line per tag; returns the document.</summary>
    public Document Drawing(string name, params string[] tags)
    {
        var path = Path.Combine(Folder, "Piping", name);
        var database = new Database(true, true);
        var handles = new List<ObjectId>();
        using (var tr = database.TransactionManager.StartTransaction())
        {
            var blockTable = (BlockTable)tr.GetObject(database.BlockTableId, OpenMode.ForRead);
            var modelSpace = (BlockTableRecord)tr.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
            for (var i = 0; i < tags.Length; i++)
            {
                var line = new Line(new Point3d(i * 10, 0, 0), new Point3d(i * 10 + 5, 0, 0));
                modelSpace.AppendEntity(line);
                tr.AddNewlyCreatedDBObject(line, true);
            }
            tr.Commit();
        }
        database.SaveAs(path, DwgVersion.Current);
        var drawingId = Convert.ToInt32(Project.Scalar("Piping", "SELECT IFNULL(MAX(PnPID),0)+1000 FROM PnPDrawings"), CultureInfo.InvariantCulture);
        Project.Sql("Piping", "INSERT INTO PnPDrawings VALUES (@p0, @p1, NULL, @p2)", drawingId, path, name);
        var doc = AcApplication.DocumentManager.OpenForHost(path);
        var dlm = PlantApplication.CurrentProject!.ProjectParts["Piping"]!.DataLinksManager;
        using (var tr = doc.Database.TransactionManager.StartTransaction())
        {
            var blockTable = (BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForRead);
            var modelSpace = (BlockTableRecord)tr.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead);
            var i = 0;
            foreach (ObjectId id in modelSpace)
            {
                var rowId = Project.AddRow("Piping", "Pipe", ("Tag", tags[i++]), ("Service", "old"), ("Size", "50"), ("Area", "A0"));
                dlm.Link(id, rowId);
            }
            tr.Commit();
        }
        return doc;
    }

    /// <summary>Adds a closed rectangular outline to the open drawing, linked to a new row of the area class.</summary>
    public void Area(Document doc, string areaClass, double x0, double y0, double x1, double y1, params (string Column, string Value)[] values)
    {
        var dlm = PlantApplication.CurrentProject!.ProjectParts["Piping"]!.DataLinksManager;
        using var tr = doc.Database.TransactionManager.StartTransaction();
        var blockTable = (BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForRead);
        var modelSpace = (BlockTableRecord)tr.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
        var outline = new Polyline();
        outline.AddVertexAt(0, new Point2d(x0, y0), 0, 0, 0);
        outline.AddVertexAt(1, new Point2d(x1, y0), 0, 0, 0);
        outline.AddVertexAt(2, new Point2d(x1, y1), 0, 0, 0);
        outline.AddVertexAt(3, new Point2d(x0, y1), 0, 0, 0);
        outline.Closed = true;
        modelSpace.AppendEntity(outline);
        tr.AddNewlyCreatedDBObject(outline, true);
        tr.Commit();
        dlm.Link(outline.ObjectId, Project.AddRow("Piping", areaClass, values));
    }

    /// <summary>A property of the Pipe row with the tag, as the project database holds it.</summary>
    public string? Value(string tag, string column)
        => Project.Scalar("Piping", $"SELECT \"{column}\" FROM Pipe WHERE Tag=@p0", tag) as string;

    /// <summary>A configuration: Tag joins the source's Tag column; Service and Spec are written.</summary>
    public static BridgeConfiguration TagConfiguration(string source, NoMatchAction noMatch = NoMatchAction.DoNothing) => new()
    {
        Name = "Pipes from " + source,
        DataSourceName = source,
        NoMatchAction = noMatch,
        ConditionMappings = { new ConditionMapping { LocalProperty = "Tag", ExternalColumn = "Tag", Condition = ConditionOperator.Equals } },
        PropertyMappings =
        {
            new PropertyMapping { LocalProperty = "Service", ExternalColumn = "Service" },
            new PropertyMapping { LocalProperty = "Spec", ExternalColumn = "Spec" },
        },
    };

    /// <summary>Runs a command and returns what it wrote to the command line.</summary>
    public static string CommandLine(Action command)
    {
        var output = new System.Text.StringBuilder();
        var previous = Autodesk.AutoCAD.StandIn.HostIO.Write;
        Autodesk.AutoCAD.StandIn.HostIO.Write = text => output.Append(text);
        try { command(); }
        finally { Autodesk.AutoCAD.StandIn.HostIO.Write = previous; }
        return output.ToString();
    }

    public void Dispose()
    {
        AcApplication.DocumentManager.CloseAllForHost();
        ConfigManager.UserSettingsRoot = _previousSettingsRoot;
        Project.Dispose();
    }
}
