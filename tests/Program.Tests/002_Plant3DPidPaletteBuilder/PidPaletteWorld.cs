/*
 * Sets up a P&ID test project and its symbol style drawing for palette-building tests. The
 * constructor adds the classes with their tag format and display name rows, writes
 * projSymbolStyle.dwg and only then opens the project, with host output collected in Output.
 * WriteStyles can be called again to rewrite the style drawing with another pump radius, and
 * OpenRegisteredDrawing adds a drawing row and opens that drawing. Dispose resets host output,
 * closes every host document and then disposes the project.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.StandIn;
using Autodesk.ProcessPower.Styles;
using Program.Tests.Support;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Program.Tests.PidPaletteBuilder;

/// <summary>
/// A project whose P&amp;ID part has Equipment (tag format EQ) / Pump / CentrifugalPump, GateValve
/// and PipeLine classes, and a projSymbolStyle.dwg with three styles: a tagged pump with its
/// block, an untagged valve whose block is missing and a tagged line whose class has no format.
/// </summary>
public sealed class PidPaletteWorld : IDisposable
{
    public PidPaletteWorld()
    {
        Project = new TestProject("PnId");
        // Tag is given only on Equipment, GateValve and PipeLine; Pump and CentrifugalPump pass
        // the class above them as third argument.
        Project.AddClass("PnId", "Equipment", null, "Tag");
        Project.AddClass("PnId", "Pump", "Equipment");
        Project.AddClass("PnId", "CentrifugalPump", "Pump");
        Project.AddClass("PnId", "GateValve", null, "Tag");
        Project.AddClass("PnId", "PipeLine", null, "Tag");
        // EQ is attached to Equipment alone: neither CentrifugalPump nor PipeLine has a
        // TagFormatName row of its own, and only CentrifugalPump gets a display name.
        Project.Sql("PnId", "INSERT INTO PnPTableAttributes VALUES ('Equipment', 'TagFormatName', 'EQ');" +
            "INSERT INTO PnPTableAttributes VALUES ('CentrifugalPump', 'DisplayName', 'Centrifugal Pump');" +
            "INSERT INTO PnPTagFormats VALUES ('EQ', 'P-[Number]', 'Equipment tag');");
        StyleDwg = Path.Combine(Project.Folder, "projSymbolStyle.dwg");
        WriteStyles(pumpRadius: 2);
        Project.Open();
        HostIO.Reset();
        // Every host write from here on is appended to Output, so tests can read what commands
        // printed.
        HostIO.Write = text => Output.Append(text);
    }

    public TestProject Project { get; }
    public string StyleDwg { get; }
    public System.Text.StringBuilder Output { get; } = new System.Text.StringBuilder();

    /// <summary>Writes the style drawing; the pump block is a line and a circle of the given radius.</summary>
    public void WriteStyles(double pumpRadius)
    {
        using var db = new Database();
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var blocks = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
            // The line spans x from -3 to 3 and the circle 2r in both directions, so radius 2
            // gives a block 6 wide and 4 high, and radius 4 one 8 by 8.
            var pump = new BlockTableRecord { Name = "PUMP_BLK" };
            blocks.Add(pump);
            tr.AddNewlyCreatedDBObject(pump, true);
            foreach (Entity entity in new Entity[] { new Line(new Point3d(-3, 0, 0), new Point3d(3, 0, 0)), new Circle(Point3d.Origin, Vector3d.ZAxis, pumpRadius) })
            {
                pump.AppendEntity(entity);
                tr.AddNewlyCreatedDBObject(entity, true);
            }
            // Styles live in a PNP_STYLES dictionary under the named objects dictionary, each
            // keyed by its style name.
            var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite);
            var styles = new DBDictionary();
            nod.SetAt("PNP_STYLES", styles);
            tr.AddNewlyCreatedDBObject(styles, true);
            // Only PUMP_BLK is defined above: the valve style's VALVE_BLK has no block record, and
            // the line style names no symbol.
            foreach (var (name, style) in new (string, Style)[]
            {
                ("Centrifugal Pump Style", new Style { ClassName = "CentrifugalPump", SymbolName = "PUMP_BLK", Description = "Centrifugal pump", TagType = TagType.Numeric }),
                ("Gate Valve Style", new Style { ClassName = "GateValve", SymbolName = "VALVE_BLK", TagType = TagType.Untagged }),
                ("Primary Line", new LineStyle { ClassName = "PipeLine", TagType = TagType.Numeric }),
            })
            {
                styles.SetAt(name, style);
                tr.AddNewlyCreatedDBObject(style, true);
            }
            tr.Commit();
        }
        // Each call saves over the same StyleDwg path.
        db.SaveAs(StyleDwg, DwgVersion.Current);
    }

    /// <summary>Opens a drawing registered in the P&amp;ID part and makes it current.</summary>
    public Document OpenRegisteredDrawing()
    {
        var path = Path.Combine(Project.Folder, "PnId", "PID-001.dwg");
        using (var db = new Database()) db.SaveAs(path, DwgVersion.Current);
        // The row gives drawing id 1, the absolute path as parameter, then the relative path and
        // file name; it is added before the open so the drawing is already in the project's
        // drawing table.
        Project.Sql("PnId", "INSERT INTO PnPDrawings VALUES (1, @p0, 'PnId/PID-001.dwg', 'PID-001.dwg')", path);
        return AcApp.DocumentManager.OpenForHost(path);
    }

    public void Dispose()
    {
        // Output capture is dropped and documents are closed before the project is disposed.
        HostIO.Reset();
        AcApp.DocumentManager.CloseAllForHost();
        Project.Dispose();
    }
}
