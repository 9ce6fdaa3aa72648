/*
 * Tests the P&ID connector helper on a project whose database ConnectorWorld extends with
 * relationship tables. ConnectorScanner reads each drawing and its off-page connectors together
 * with their line tags. SuggestionEngine proposes partners on other drawings. ConnectorService
 * connects, disconnects or clears a line number through tasks that finish only while the host
 * raises Idle, which ConnectorWorld.Run drives. What the service writes is checked by closing the
 * documents, reopening the project and scanning again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using PIDConnectorHelper.Core;
using PIDConnectorHelper.Models;
using Program.Tests.Support;
using Xunit;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Program.Tests.PIDConnectorHelper;

/// <summary>
/// A P&amp;ID part with two drawings, each holding two off-page connectors linked to Connectors
/// rows; each connector sits on a pipe line (LineOffPageConnector). P-001 has lines 10-P-001 and
/// 10-P-002, P-002 has 10-P-001 and 10-P-003.
/// </summary>
public sealed class ConnectorWorld : IDisposable
{
    public ConnectorWorld()
    {
        Project = new TestProject("PnId");
        // Adds the drawing type column and the relationship tables. PnPRelationshipTypes maps each
        // table to its two role columns: ConnectorsRelationship pairs two connectors, and
        // LineOffPageConnector ties a line row to a connector row.
        Project.Sql("PnId", "ALTER TABLE PnPDrawings ADD COLUMN PnPType TEXT;" +
            "CREATE TABLE PnPRelationshipTypes (Name TEXT, Role1 TEXT, Role2 TEXT);" +
            "INSERT INTO PnPRelationshipTypes VALUES ('ConnectorsRelationship', 'Connector1', 'Connector2'), ('LineOffPageConnector', 'Line', 'OffPageConnector');" +
            "CREATE TABLE ConnectorsRelationship (PnPID INTEGER PRIMARY KEY, Connector1 INTEGER, Connector2 INTEGER);" +
            "CREATE TABLE LineOffPageConnector (PnPID INTEGER PRIMARY KEY, Line INTEGER, OffPageConnector INTEGER);");
        Project.AddClass("PnId", "Connectors", null, "ConnectorNumber");
        Project.AddClass("PnId", "PipeLines", null, "Tag");
        // Maps each tag to the PnPID of its new PipeLines row.
        var lines = new[] { "10-P-001", "10-P-002", "10-P-003" }.ToDictionary(t => t, t => Project.AddRow("PnId", "PipeLines", ("Tag", t)));
        // C1 and C3 share 10-P-001 on different drawings, which makes them the only pair with the
        // same line. C2 (10-P-002) and C4 (10-P-003) have no partner.
        Drawing1 = AddDrawing(1, "P-001", ("C1", lines["10-P-001"]), ("C2", lines["10-P-002"]));
        Drawing2 = AddDrawing(2, "P-002", ("C3", lines["10-P-001"]), ("C4", lines["10-P-003"]));
        Project.Open();
    }

    public TestProject Project { get; }
    public string Drawing1 { get; }
    public string Drawing2 { get; }

    /// <summary>
    /// Saves a drawing holding one short Line per connector, 10 apart in x, and keeps the handles
    /// in order. It then registers the drawing, creates a Connectors row for each connector, links
    /// the row to the matching handle, and ties it to its line row.
    /// </summary>
    private string AddDrawing(int dwgId, string name, params (string Number, int LineRow)[] connectors)
    {
        var path = Path.Combine(Project.Folder, "PnId", name + ".dwg");
        var db = new Database(true, true);
        var handles = new List<long>();
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
            foreach (var _ in connectors)
            {
                var line = new Line(new Point3d(handles.Count * 10, 0, 0), new Point3d(handles.Count * 10 + 4, 0, 0));
                handles.Add(ms.AppendEntity(line).Handle.Value);
                tr.AddNewlyCreatedDBObject(line, true);
            }
            tr.Commit();
        }
        db.SaveAs(path, DwgVersion.Current);
        db.Dispose();
        Project.Sql("PnId", "INSERT INTO PnPDrawings (PnPID, Path, PnPRelativePath, Dwg, PnPType) VALUES (@p0, @p1, @p2, @p3, 'DWG')", dwgId, path, "PnId/" + name + ".dwg", name + ".dwg");
        for (int i = 0; i < connectors.Length; i++)
        {
            var row = Project.AddRow("PnId", "Connectors", ("ConnectorNumber", connectors[i].Number));
            // The data link row holds the connector row, the drawing id, the entity handle and 0.
            Project.Sql("PnId", "INSERT INTO PnPDataLinks VALUES (@p0, @p1, @p2, 0)", row, dwgId, handles[i]);
            // PnPID is left out, so SQLite assigns it as the integer primary key.
            Project.Sql("PnId", "INSERT INTO LineOffPageConnector (Line, OffPageConnector) VALUES (@p0, @p1)", connectors[i].LineRow, row);
        }
        return path;
    }

    public List<DrawingNode> Scan()
    {
        // Scanning uses the paths of the currently open project, so a test must reopen the project
        // before scanning again.
        var (dcfPath, projectFolder) = ConnectorScanner.GetProjectPaths();
        return ConnectorScanner.ScanFromPath(dcfPath, projectFolder);
    }

    /// <summary>
    /// Single throws if no connector or more than one connector has the number.
    /// </summary>
    public OpcItem Opc(List<DrawingNode> nodes, string number) => nodes.SelectMany(n => n.Connectors).Single(c => c.ConnectorNumber == number);

    /// <summary>Runs a connector operation, raising the host's Idle until it has run on the "main thread".</summary>
    public static ConnectResult Run(Task<ConnectResult> task)
    {
        // Each pass raises Idle so work queued for the host's main thread can run, then sleeps 5
        // ms, for up to 20 seconds.
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (!task.IsCompleted && DateTime.UtcNow < deadline)
        {
            AcApp.RaiseIdle();
            Thread.Sleep(5);
        }
        // A timeout fails with a message instead of blocking on task.Result.
        Assert.True(task.IsCompleted, "The connector operation did not finish.");
        return task.Result;
    }

    public void Dispose()
    {
        AcApp.DocumentManager.CloseAllForHost();
        Project.Dispose();
    }
}

public class ConnectorHelperTests
{
    [Fact]
    public void Scan_gives_the_drawing_to_connector_tree_with_line_numbers()
    {
        using var world = new ConnectorWorld();
        var nodes = world.Scan();

        Assert.Equal(new[] { "P-001", "P-002" }, nodes.Select(n => n.Name));
        Assert.Equal(new[] { world.Drawing1, world.Drawing2 }, nodes.Select(n => n.Path));
        Assert.Equal(new[] { "C1", "C2" }, nodes[0].Connectors.Select(c => c.ConnectorNumber));
        Assert.Equal("10-P-001", world.Opc(nodes, "C3").LineNumber);
        Assert.Equal("10-P-003", world.Opc(nodes, "C4").LineNumber);
        // A fresh project has no ConnectorsRelationship rows, so nothing is connected.
        Assert.All(nodes.SelectMany(n => n.Connectors), c => Assert.False(c.IsConnected));
    }

    [Fact]
    public void Suggestions_pair_connectors_of_other_drawings_by_line_number()
    {
        using var world = new ConnectorWorld();
        var nodes = world.Scan();

        var suggestions = SuggestionEngine.Compute(world.Opc(nodes, "C1"), nodes).ToList();

        var only = Assert.Single(suggestions);
        // The suggestion refers to the same OpcItem instance the scan returned.
        Assert.Same(world.Opc(nodes, "C3"), only.Opc);
        Assert.Contains("10-P-001", only.Reason);
        Assert.Empty(SuggestionEngine.Compute(world.Opc(nodes, "C2"), nodes));
    }

    [Fact]
    public void Suggestions_leave_out_connected_connectors_and_same_direction_pairs()
    {
        using var world = new ConnectorWorld();
        var nodes = world.Scan();
        var source = world.Opc(nodes, "C1");
        var partner = world.Opc(nodes, "C3");

        // Equal flow icons on both sides rule the pair out; opposite icons let it through.
        source.FlowDirectionIcon = "→";
        partner.FlowDirectionIcon = "→";
        Assert.Empty(SuggestionEngine.Compute(source, nodes));

        partner.FlowDirectionIcon = "←";
        Assert.Single(SuggestionEngine.Compute(source, nodes));

        // A partner that is already connected is not suggested.
        partner.IsConnected = true;
        Assert.Empty(SuggestionEngine.Compute(source, nodes));
    }

    [Fact]
    public void Connect_writes_the_connection_for_both_drawings_and_disconnect_clears_it()
    {
        using var world = new ConnectorWorld();
        var nodes = world.Scan();
        var c1 = world.Opc(nodes, "C1");
        var c3 = world.Opc(nodes, "C3");

        var connected = ConnectorWorld.Run(ConnectorService.ConnectAsync(c1, c3));
        Assert.True(connected.Success, connected.ErrorMessage);
        // Connecting also updates the two in-memory items.
        Assert.True(c1.IsConnected && c3.IsConnected);

        // Read back from the project after closing the drawings and reopening the project.
        AcApp.DocumentManager.CloseAllForHost();
        world.Project.Open();
        nodes = world.Scan();
        var again1 = world.Opc(nodes, "C1");
        var again3 = world.Opc(nodes, "C3");
        Assert.True(again1.IsConnected);
        // Each side records the other's row id.
        Assert.Equal(again3.RowId, again1.ConnectedToRowId);
        Assert.Equal(again1.RowId, again3.ConnectedToRowId);
        Assert.False(world.Opc(nodes, "C2").IsConnected);

        // Disconnecting one side is enough: the rescan below finds no connected connector.
        var disconnected = ConnectorWorld.Run(ConnectorService.DisconnectAsync(again1));
        Assert.True(disconnected.Success, disconnected.ErrorMessage);
        AcApp.DocumentManager.CloseAllForHost();
        world.Project.Open();
        Assert.All(world.Scan().SelectMany(n => n.Connectors), c => Assert.False(c.IsConnected));
    }

    [Fact]
    public void Connect_refuses_a_same_direction_pair_a_same_drawing_pair_and_a_line_mismatch()
    {
        using var world = new ConnectorWorld();
        var nodes = world.Scan();
        var c1 = world.Opc(nodes, "C1");
        var c3 = world.Opc(nodes, "C3");

        c1.FlowDirectionIcon = "→";
        c3.FlowDirectionIcon = "→";
        var sameDirection = ConnectorWorld.Run(ConnectorService.ConnectAsync(c1, c3));
        Assert.False(sameDirection.Success);
        Assert.Contains("opposite flow directions", sameDirection.ErrorMessage);

        // C1 and C2 are both on P-001.
        var sameDrawing = ConnectorWorld.Run(ConnectorService.ConnectAsync(c1, world.Opc(nodes, "C2")));
        Assert.False(sameDrawing.Success);

        // C2 (10-P-002) and C4 (10-P-003) are on different drawings but on different lines.
        var otherLine = ConnectorWorld.Run(ConnectorService.ConnectAsync(world.Opc(nodes, "C2"), world.Opc(nodes, "C4")));
        Assert.False(otherLine.Success);

        AcApp.DocumentManager.CloseAllForHost();
        world.Project.Open();
        // None of the refused connects wrote a connection.
        Assert.All(world.Scan().SelectMany(n => n.Connectors), c => Assert.False(c.IsConnected));
    }

    [Fact]
    public void Clear_line_number_clears_the_line_and_leaves_a_valve_on_it_tagged()
    {
        using var world = new ConnectorWorld();
        var line = Convert.ToInt32(world.Project.Scalar("PnId", "SELECT PnPID FROM PipeLines WHERE Tag='10-P-001'"));
        world.Project.AddClass("PnId", "HandValves", null, "Tag");
        var valve = world.Project.AddRow("PnId", "HandValves", ("Tag", "V-101"));
        world.Project.Sql("PnId", "INSERT INTO PnPRelationshipTypes VALUES ('LineInlineAsset', 'Line', 'Asset');" +
            "CREATE TABLE LineInlineAsset (PnPID INTEGER PRIMARY KEY, Line INTEGER, Asset INTEGER);");
        world.Project.Sql("PnId", "INSERT INTO LineInlineAsset (Line, Asset) VALUES (@p0, @p1)", line, valve);
        // Opens the saved P-001 drawing as a side database, adds one entity for each of the line
        // and the valve, links them in PnPDataLinks, saves the drawing back, and reopens the
        // project.
        var db = new Database(false, true);
        db.ReadDwgFile(world.Drawing1, FileOpenMode.OpenForReadAndAllShare, false, null);
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
            foreach (var row in new[] { line, valve })
            {
                // y = row * 10 keeps the two new entities apart.
                var entity = new Line(new Point3d(0, row * 10, 0), new Point3d(4, row * 10, 0));
                world.Project.Sql("PnId", "INSERT INTO PnPDataLinks VALUES (@p0, 1, @p1, 0)", row, ms.AppendEntity(entity).Handle.Value);
                tr.AddNewlyCreatedDBObject(entity, true);
            }
            tr.Commit();
        }
        db.SaveAs(world.Drawing1, DwgVersion.Current);
        db.Dispose();
        world.Project.Open();

        var cleared = ConnectorWorld.Run(ConnectorService.ClearLineNumberAsync(world.Opc(world.Scan(), "C1")));

        Assert.True(cleared.Success, cleared.ErrorMessage);
        // IFNULL makes a cleared Tag read as "" whether it was set to NULL or to an empty string.
        Assert.Equal("", Convert.ToString(world.Project.Scalar("PnId", "SELECT IFNULL(Tag, '') FROM PipeLines WHERE PnPID=@p0", line)));
        Assert.Equal("V-101", world.Project.Scalar("PnId", "SELECT Tag FROM HandValves WHERE PnPID=@p0", valve));
    }

    [Fact]
    public void Pdf_hotspot_diagnostics_list_the_linked_connectors_of_the_active_drawing()
    {
        using var world = new ConnectorWorld();
        var output = new System.Text.StringBuilder();
        Autodesk.AutoCAD.StandIn.HostIO.Reset();
        // Host output is collected so the diagnostics text can be checked.
        Autodesk.AutoCAD.StandIn.HostIO.Write = text => output.Append(text);
        AcApp.DocumentManager.OpenForHost(world.Drawing2);

        PdfHotspotDiagnostics.Run();

        Assert.Contains("P-002.dwg", output.ToString());
        // P-002 holds two linked connectors, C3 and C4, and two output lines contain " Connectors
        // (".
        Assert.Equal(2, output.ToString().Split('\n').Count(l => l.Contains(" Connectors (")));
        Assert.Contains("2 candidate(s).", output.ToString());
    }
}
