/*
 * Runs spec search end to end against a fresh SpecProject per test. It loads rows from registered
 * spec files, filters them for the Spec Bar, picks the drawn pipe and resolves its P&ID line,
 * parses class maps, and inserts valves into the pipe. Prompt answers are queued on HostIO, so
 * each Enqueue must come before the call that reads it. Rows are reloaded whenever needed, and
 * ModelSpace and Value read the drawing and data links back for the assertions.
 */
using System;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.StandIn;
using Autodesk.ProcessPower.PnP3dObjects;
using Plant3DSpecSearch.Context;
using Plant3DSpecSearch.Core;
using Plant3DSpecSearch.Models;
using Xunit;

namespace Program.Tests.SpecSearch;

public class SpecSearchTests
{
    /// <summary>
    /// Loads every spec found from the fixture document's project.
    /// </summary>
    private static SpecSearchLoadResult Load(SpecProject fixture) =>
        SpecSearchScanner.Load(SpecSearchScanner.DiscoverSpecSources(fixture.Document), loadAllSpecs: true);

    /// <summary>
    /// Single throws unless exactly one loaded row has the item code.
    /// </summary>
    private static SpecSearchRow Row(SpecProject fixture, string itemCode) => Load(fixture).Rows.Single(r => r.ItemCode == itemCode);

    [Fact]
    public void Registered_specs_are_found_and_their_run_components_read_from_the_spec_file()
    {
        using var fixture = new SpecProject();
        // A second spec sheet is registered without a .pspc beside it.
        fixture.Project.Sql("Piping", "INSERT INTO PnPDrawings (Path, PnPRelativePath, PnPType) VALUES ('', 'Spec Sheets/SS300.pspx', 'SPEC')");

        var result = Load(fixture);

        // SS300 is not listed because it has no parts file; it shows up as a warning instead.
        Assert.Equal(new[] { "CS150" }, result.Specs);
        // Pipe is a routing part, left out unless routing parts are asked for.
        Assert.Equal(new[] { "GV-4", "GV-6", "WN-4" }, result.Rows.Select(r => r.ItemCode).OrderBy(c => c));
        var valve = result.Rows.Single(r => r.ItemCode == "GV-4");
        Assert.Equal(("CS150", "Valve", "4"), (valve.Spec, valve.Type, valve.Size));
        // The hierarchy value lists the class first and each base after it, joined by |.
        Assert.Equal("Valve|PipeRunComponent|EngineeringItems|PnPBase", valve.GetValue("GarmeViaClassHierarchy"));
        Assert.Equal(fixture.Valve4.ToString(), valve.GetValue("SizeRecordId"));
        Assert.Contains(result.Warnings, w => w.Contains("SS300") && w.Contains("companion spec database was not found"));
    }

    [Fact]
    public void Spec_bar_filter_keeps_the_category_search_terms_and_routing_size()
    {
        using var fixture = new SpecProject();
        var rows = Load(fixture).Rows;

        // The terms "gate cl150" match both valve descriptions. The 4 in routing size with
        // followRoutingSize keeps only GV-4. SS300 yields nothing.
        var valves = QuickAccessCatalog.Filter(rows, "CS150", QuickAccessCategory.Valve, search: "gate cl150");
        var fourInch = QuickAccessCatalog.Filter(rows, "CS150", QuickAccessCategory.Valve, routingSize: new QuickAccessNominalSize(4, "in"), followRoutingSize: true);
        var otherSpec = QuickAccessCatalog.Filter(rows, "SS300", QuickAccessCategory.Valve);

        Assert.Equal(new[] { "GV-4", "GV-6" }, valves.Select(r => r.ItemCode));
        Assert.Equal(new[] { "GV-4" }, fourInch.Select(r => r.ItemCode));
        Assert.Empty(otherSpec);
        Assert.Equal(QuickAccessCategory.Flange, QuickAccessCatalog.Classify(rows.Single(r => r.ItemCode == "WN-4")));
        // A size given as 6 inch matches GV-6, whose unit is stored as in.
        Assert.True(QuickAccessSizeMatching.Matches(rows.Single(r => r.ItemCode == "GV-6"), new QuickAccessNominalSize(6, "inch")));
        Assert.False(QuickAccessSizeMatching.Matches(rows.Single(r => r.ItemCode == "GV-6"), new QuickAccessNominalSize(4, "in")));
    }

    [Fact]
    public void Context_search_finds_the_pid_valve_on_the_picked_pipes_line_and_its_spec_row()
    {
        using var fixture = new SpecProject();
        // The pipe's handle text answers the pick prompt.
        HostIO.Enqueue(fixture.PipeId.Handle.ToString());

        var component = ContextComponentService.Pick(fixture.Document)!;
        var profile = ContextSearchProfileStore.Load();
        Assert.True(profile.IsUsable, profile.Error);
        var resolution = ContextResolutionService.Resolve(component, profile.Profile!);

        // The port unit and value come from the 4 in size properties the fixture set on the pipe.
        Assert.Equal(("CS150", "Pipe", "in", 4.0), (component.Spec, component.ClassName, component.SelectedPort!.NominalUnit, component.SelectedPort.NominalValue));
        Assert.Equal(new[] { fixture.LineGroupRow }, component.LineGroupRowIds);
        var line = Assert.Single(resolution.Lines);
        var valve = Assert.Single(line.Tags);
        Assert.Equal(("V-101", ContextComponentCategory.Valve), (valve.DisplayTag, valve.Category));
        // No 3D valve has that tag yet.
        Assert.Equal(ContextPlacementStatus.NotFound, valve.PlacementStatus);

        var rows = Load(fixture).Rows;
        // GV-4 matches the 4 in pipe and the Size 4 valve. GV-6 differs in size, and WN-4 is a
        // flange rather than a valve. The reason text is passed as the failure message.
        Assert.True(ContextSpecMatcher.Matches(rows.Single(r => r.ItemCode == "GV-4"), component, valve, profile.Profile!, valve.Category, out var reason), reason);
        Assert.False(ContextSpecMatcher.Matches(rows.Single(r => r.ItemCode == "GV-6"), component, valve, profile.Profile!, valve.Category, out reason));
        Assert.False(ContextSpecMatcher.Matches(rows.Single(r => r.ItemCode == "WN-4"), component, valve, profile.Profile!, valve.Category, out reason));
        // Nothing changed in the drawing since the pick, so the component is still current.
        Assert.True(ContextComponentService.IsCurrent(component, fixture.Document, out reason), reason);
    }

    [Fact]
    public void A_parent_class_map_keeps_no_valve_subtypes_of_the_subclass_map_nested_in_it()
    {
        // The Gate subtype is declared only on GateValve, nested inside the Valve map.
        var map = PlantSpecClassMapping.Parse(
            "<PnPClassMaps><PnPClassMap><Name>Valve</Name><PnPClassMap><Name>GateValve</Name><PnPPropertyPairs><PnPPropertyPair>" +
            "<Name>PnP_PID_To_3d_Valve_Class_Subtypes</Name><ExternalPropertyName>Gate::::Inline</ExternalPropertyName>" +
            "</PnPPropertyPair></PnPPropertyPairs></PnPClassMap></PnPClassMap></PnPClassMaps>");

        // Valve alone gets no subtypes. Asking with GateValve first yields Gate/Inline.
        Assert.Empty(map.For(new[] { "Valve" }));
        Assert.Equal(new SpecValveType("Gate", "Inline"), Assert.Single(map.For(new[] { "GateValve", "Valve" })));
    }

    [Fact]
    public void Queued_insert_puts_the_valve_at_the_picked_point_and_breaks_and_connects_the_pipe()
    {
        using var fixture = new SpecProject();
        // The point is queued after queuing the part, and RunQueuedInsert reads it.
        Assert.True(SpecPartInserter.Queue(Row(fixture, "GV-4")));
        HostIO.Enqueue("500,0,0");

        Plant3DSpecSearch.Commands.RunQueuedInsert();

        Assert.True(fixture.Output.ToString().Contains("Inserted Valve: GATE VALVE 4\" CL150 RF."), fixture.Output.ToString());
        var objects = ModelSpace(fixture);
        var valve = objects.OfType<PipeInlineAsset>().Single();
        var ports = valve.GetPorts(PortType.All);
        // With the first port at the picked 500, the part's 100 mm length puts the second port at
        // 600.
        Assert.True(ports[0].Position.IsEqualTo(new Point3d(500, 0, 0)));
        Assert.True(ports[1].Position.IsEqualTo(new Point3d(600, 0, 0)));
        var pipes = objects.OfType<Pipe>().OrderBy(p => p.StartPoint.X).ToList();
        // The pipe from 0 to 1000 is broken into 0–500 and 600–1000, leaving the valve's 100 mm
        // gap.
        Assert.Equal(new[] { (0.0, 500.0), (600.0, 1000.0) }, pipes.Select(p => (p.StartPoint.X, p.EndPoint.X)));
        using (var connections = new ConnectionManager())
            Assert.True(connections.IsConnected(new Pair { ObjectId = valve.ObjectId, Port = ports[0] }) && connections.IsConnected(new Pair { ObjectId = valve.ObjectId, Port = ports[1] }));

        var links = Autodesk.ProcessPower.PlantInstance.PlantApplication.CurrentProject!.ProjectParts["Piping"]!.DataLinksManager;
        int valveRow = links.FindAcPpRowId(valve.ObjectId);
        Assert.Equal(("Valve", "GV-4", "CS150"), (links.GetObjectClassname(valveRow), Value(links, valveRow, "ItemCode"), Value(links, valveRow, "Spec")));
        // The new tail pipe keeps the original line number L-100.
        int tailRow = links.FindAcPpRowId(pipes[1].ObjectId);
        Assert.Equal(("Pipe", "L-100"), (links.GetObjectClassname(tailRow), Value(links, tailRow, "LineNumberTag")));
        // The inserted valve is related to line group L-100.
        Assert.Contains(fixture.LineGroupRow, links.GetRelatedRowIds(valveRow));
    }

    [Fact]
    public void Insert_reports_cancel_unsupported_rows_and_an_empty_queue_without_adding_anything()
    {
        using var fixture = new SpecProject();
        // Only the first insert is given an answer, and that answer cancels it.
        HostIO.Enqueue("*cancel*");
        var cancelled = SpecPartInserter.InsertWithResult(Row(fixture, "GV-4"));
        var pipe = SpecPartInserter.InsertWithResult(new SpecSearchRow { Spec = "CS150", Type = "Pipe" });
        var missing = SpecPartInserter.InsertWithResult(new SpecSearchRow { Spec = "CS150", Type = "Valve", ItemCode = "GV-99", Size = "4" });

        Assert.Equal(SpecInsertionStatus.Cancelled, cancelled.Status);
        Assert.Equal(SpecInsertionStatus.Failed, pipe.Status);
        Assert.StartsWith("Pipe insertion from Spec Browser is not supported", pipe.Message);
        Assert.Equal(SpecInsertionStatus.Failed, missing.Status);
        Assert.StartsWith("Could not find an exact insertable spec part", missing.Message);
        // Nothing was queued in this test, so InsertQueued reports an empty queue.
        Assert.StartsWith("No queued spec part.", SpecPartInserter.InsertQueued());
        // None of the four calls leaves a valve in model space.
        Assert.Empty(ModelSpace(fixture).OfType<PipeInlineAsset>());
    }

    [Fact]
    public void Tags_are_copied_only_when_the_part_is_attached_on_the_picked_line()
    {
        using var fixture = new SpecProject();
        HostIO.Enqueue(fixture.PipeId.Handle.ToString());
        var component = ContextComponentService.Pick(fixture.Document)!;
        component.LineGroupRowIds.Add(fixture.LineGroupRow);
        var row = Row(fixture, "GV-4");
        int transfers = 0;
        // Counts calls and always reports Applied, so the counter shows how many inserts tried a
        // tag copy.
        SpecTagTransferResult Transfer(ObjectId id) { transfers++; return new SpecTagTransferResult(SpecTagTransferStatus.Applied, "Tag V-101 copied."); }

        HostIO.Enqueue("500,0,0");
        var onPipe = SpecPartInserter.InsertWithResult(row, Transfer, attachmentContext: component);
        // The pipe's far half is a new pipe of the same line group: still the picked line.
        HostIO.Enqueue("800,0,0");
        var onTail = SpecPartInserter.InsertWithResult(row, Transfer, attachmentContext: component);
        // A point off the pipe, followed by an empty answer, for a free placement.
        HostIO.Enqueue("300,300,0");
        HostIO.Enqueue("");
        var free = SpecPartInserter.InsertWithResult(row, Transfer, attachmentContext: component);

        Assert.Equal(SpecTagTransferStatus.Applied, onPipe.TagTransfer!.Status);
        Assert.Equal(SpecTagTransferStatus.Applied, onTail.TagTransfer!.Status);
        Assert.Equal((SpecInsertionStatus.Inserted, SpecTagTransferStatus.Skipped), (free.Status, free.TagTransfer!.Status));
        Assert.Contains("placed freely", free.TagTransfer.Message);
        // Only the two inserts on the picked line called Transfer.
        Assert.Equal(2, transfers);
    }

    [Fact]
    public void Spec_bar_placement_stays_behind_the_licence_check()
    {
        using var fixture = new SpecProject();
        string? completed = null;

        // The request is refused; the callback gets the same message and nothing is left queued.
        var message = QuickAccessPlacementService.Request(Row(fixture, "GV-4"), m => completed = m);

        Assert.Equal("A valid license is required for Spec Bar placement.", message);
        Assert.Equal(message, completed);
        Assert.False(QuickAccessPlacementService.HasPendingTransport);
        Assert.Equal("No Spec Bar placement is queued.", QuickAccessPlacementService.ExecuteQueued());
    }

    /// <summary>
    /// Returns the non-erased model space entities. The transaction is never committed and only
    /// reads.
    /// </summary>
    private static System.Collections.Generic.List<Entity> ModelSpace(SpecProject fixture)
    {
        using var transaction = fixture.Document.Database.TransactionManager.StartTransaction();
        var space = (BlockTableRecord)transaction.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(fixture.Document.Database), OpenMode.ForRead);
        return space.Cast<ObjectId>().Where(id => !id.IsErased).Select(id => (Entity)transaction.GetObject(id, OpenMode.ForRead)).ToList();
    }

    /// <summary>
    /// Single throws if the row has no property with that name.
    /// </summary>
    private static string Value(Autodesk.ProcessPower.DataLinks.DataLinksManager links, int rowId, string name) =>
        links.GetAllProperties(rowId, true).Single(p => p.Key == name).Value;
}
