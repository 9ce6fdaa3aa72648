/*
 * Checks the data manager's load and write paths against a DataManagerWorld: reading class rows
 * with values, drawing and field access, keeping only the current drawing, listing pipeline line
 * groups across drawings, staging and writing edits, and an Excel export and import round trip.
 * Edits are staged by DataManagerPendingChangeService.Stage into a dictionary whose values
 * DataManagerWriter.WriteChanges writes. The tests then read the stored value back through the
 * world to prove each write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Plant3DDataManager.Core;
using Plant3DDataManager.Models;
using Xunit;

namespace Program.Tests.DataManager;

public class DataManagerTests
{
    [Fact]
    public void Load_reads_the_rows_of_a_class_with_values_drawing_and_field_access()
    {
        using var world = new DataManagerWorld();

        var result = world.Load(ProjectScope.Piping, "Pump");

        var row = Assert.Single(result.Rows);
        Assert.Equal((world.Pump, "Pump", "P-101"), (row.RowId, row.ClassName, row.DisplayTag));
        Assert.Equal("Feed pump", row["Description"]);
        Assert.Equal(world.DrawingA, row.DrawingPath);
        // Tag is marked for the tag commands rather than as a plain field, while Capacity is
        // editable and appears among the row's editable fields and the result's fields.
        Assert.Equal(FieldAccessKind.TagCommand, row.Fields["Tag"].Kind);
        Assert.True(row.Fields["Capacity"].IsEditable);
        Assert.Contains("Capacity", row.EditableFields);
        Assert.Contains("Capacity", result.Fields);
        Assert.Equal(new[] { "Pump" }, result.Classes);
    }

    [Fact]
    public void Current_drawing_mode_keeps_the_rows_of_the_active_drawing_and_warns_without_one()
    {
        using var world = new DataManagerWorld();
        var context = world.Context(ProjectScope.Piping);
        var documentB = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.OpenForHost(world.DrawingB);

        // With CurrentDrawing and a document, only rows of that drawing are kept, and a line group
        // counts when it has a member there.
        var inB = DataManagerScanner.Load(context, DataManagerLoadScope.CurrentDrawing, documentB);
        // B's two pipes and the two line groups with members in B; A's pump is left out.
        Assert.Equal(new[] { "Pipe", "Pipe", "P3dLineGroup", "P3dLineGroup" }.OrderBy(c => c), inB.Rows.Select(r => r.ClassName).OrderBy(c => c));
        Assert.All(inB.Rows, row => Assert.Equal(world.DrawingB, row.DrawingPath));

        // Without a document the mode yields no rows and a warning rather than an exception.
        var none = DataManagerScanner.Load(context, DataManagerLoadScope.CurrentDrawing, null);
        Assert.Empty(none.Rows);
        Assert.Contains(none.Warnings, warning => warning.Contains("Current drawing mode"));
    }

    [Fact]
    public void Pipeline_groups_list_one_row_per_group_with_every_drawing_it_spans()
    {
        using var world = new DataManagerWorld();

        var result = world.Load(ProjectScope.PipingPipelineGroups);

        var l100 = Assert.Single(result.Rows, row => row.DisplayTag == "L-100");
        var l200 = Assert.Single(result.Rows, row => row.DisplayTag == "L-200");
        Assert.True(l100.IsPipelineGroup);
        Assert.Equal(world.GroupL100, l100.RowId);
        // A group's affected drawings list every drawing holding one of its members; the paths are
        // sorted because their order is not asserted.
        Assert.Equal(new[] { world.DrawingA, world.DrawingB }, l100.AffectedDrawings.Select(d => d.Path).OrderBy(p => p));
        Assert.Contains(world.PipeA, l100.AffectedRowIds);
        Assert.Contains(world.PipeB, l100.AffectedRowIds);
        Assert.Equal(new[] { world.DrawingB }, l200.AffectedDrawings.Select(d => d.Path));
        Assert.Equal("Water", l100["Service"]);
    }

    [Fact]
    public void A_pending_edit_is_written_through_its_drawing_and_read_back()
    {
        using var world = new DataManagerWorld();
        var row = Assert.Single(world.Load(ProjectScope.Piping, "Pump").Rows);
        var pending = new Dictionary<string, DataManagerCellChange>();

        // Stage takes the original and the new value and marks the field pending on the row; the
        // writer clears that mark after a successful write.
        DataManagerPendingChangeService.Stage(pending, row, "Capacity", row["Capacity"], "25");
        Assert.Contains("Capacity", row.PendingFields);
        var result = DataManagerWriter.WriteChanges(pending.Values.ToList());

        Assert.True(result.Success, result.Message);
        Assert.Equal("25", world.Value("Piping", "Pump", "Capacity", world.Pump));
        Assert.Empty(row.PendingFields);
        Assert.Equal("25", Assert.Single(world.Load(ProjectScope.Piping, "Pump").Rows)["Capacity"]);
    }

    [Fact]
    public void Staging_back_to_the_original_value_cancels_the_change_and_locked_fields_are_not_written()
    {
        using var world = new DataManagerWorld();
        var row = Assert.Single(world.Load(ProjectScope.Piping, "Pump").Rows);
        var pending = new Dictionary<string, DataManagerCellChange>();

        // Staging 10 to 30 and then 30 back to 10 removes the entry, so an edit that returns to
        // the original value leaves nothing pending.
        DataManagerPendingChangeService.Stage(pending, row, "Capacity", "10", "30");
        DataManagerPendingChangeService.Stage(pending, row, "Capacity", "30", "10");
        Assert.Empty(pending);
        Assert.Empty(row.PendingFields);

        // Tag goes through the tag commands: a staged tag edit is dropped by the writer.
        DataManagerPendingChangeService.Stage(pending, row, "Tag", "P-101", "P-999");
        // The writer reports success although it skips the tag edit, so a skipped locked field is
        // not treated as an error.
        var result = DataManagerWriter.WriteChanges(pending.Values.ToList());
        Assert.True(result.Success, result.Message);
        Assert.Equal("P-101", world.Value("Piping", "Pump", "Tag", world.Pump));
    }

    [Fact]
    public void A_pipeline_group_edit_is_written_by_row_id_through_a_drawing_holding_a_member()
    {
        using var world = new DataManagerWorld();
        var group = Assert.Single(world.Load(ProjectScope.PipingPipelineGroups).Rows, row => row.DisplayTag == "L-200");
        var pending = new Dictionary<string, DataManagerCellChange>();

        // The group edit is written by its row id through a drawing holding a member; L-200 has
        // members only in drawing B, which is why B ends up active.
        DataManagerPendingChangeService.Stage(pending, group, "Service", group["Service"], "Condensate");
        var result = DataManagerWriter.WriteChanges(pending.Values.ToList());

        Assert.True(result.Success, result.Message);
        Assert.Equal("Condensate", world.Value("Piping", "P3dLineGroup", "Service", world.GroupL200));
        Assert.Equal(world.DrawingB, Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Name);
    }

    [Fact]
    public void Excel_export_then_import_gives_the_same_rows_and_the_result_copy_holds_comments_and_changes()
    {
        using var world = new DataManagerWorld();
        var rows = world.Load(ProjectScope.Piping, "Pipe").Rows.OrderBy(r => r.RowId).ToList();
        // Each column pairs a header with a function from row index to cell text, read in the
        // order of the sorted rows.
        var path = Path.Combine(world.Project.Folder, "export.xlsx");
        var columns = new List<ExcelExportColumn>
        {
            new("GarmeVia Object ID", false, i => "Piping:" + rows[i].RowId, true),
            new("Row", false, i => rows[i].RowId.ToString()),
            new("LineNumberTag", false, i => rows[i]["LineNumberTag"]),
            new("Material", true, i => rows[i]["Material"])
        };

        // Export writes rows.Count data rows; Import returns the headers and each row's values
        // together with its sheet row index.
        ExcelExportImport.Export(path, columns, rows.Count);
        var sheet = ExcelExportImport.Import(path);

        Assert.Equal(columns.Select(c => c.Header), sheet.Headers);
        Assert.Equal(
            rows.Select(r => new[] { "Piping:" + r.RowId, r.RowId.ToString(), r["LineNumberTag"], r["Material"] }),
            sheet.Rows.Select(r => r.Values.ToArray()));
        // The header takes sheet row 1, so the three pipes land on rows 2 to 4.
        Assert.Equal(new[] { 2, 3, 4 }, sheet.Rows.Select(r => r.SheetRowIndex));

        // The comment map is keyed by sheet row; the copy gains a comment column at the end,
        // filled for row 3 and null for rows without a comment.
        var copy = ExcelExportImport.SaveImportResultCopy(path,
            new Dictionary<int, string> { [3] = "Changed columns: Material." },
            new[] { new ExcelImportChange(3, "B", rows[1].RowId, "Pipe", "Material", "CS", "SS", "Excel import") });
        var marked = ExcelExportImport.Import(copy);
        Assert.Equal("GarmeVia Import Comment", marked.Headers.Last());
        Assert.Equal("Changed columns: Material.", marked.Rows.Single(r => r.SheetRowIndex == 3).Values.Last());
        Assert.Null(marked.Rows.Single(r => r.SheetRowIndex == 2).Values.Last());
    }
}
