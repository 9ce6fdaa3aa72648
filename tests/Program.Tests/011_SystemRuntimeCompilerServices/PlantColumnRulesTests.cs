/*
 * Builds a one-class P&ID test project, flags two columns through PnPColumnAttributes rows, and
 * checks which columns PlantColumnRules offers to users and to the palette.
 */
using Autodesk.ProcessPower.PlantInstance;
using Plant3DToolkit.PlantSchema;
using Program.Tests.Support;
using Xunit;

namespace Program.Tests.PlantSchema;

public class PlantColumnRulesTests
{
    [Fact]
    public void System_flagged_and_hidden_columns_are_left_out_of_the_palette()
    {
        using var project = new TestProject("PnId");
        project.AddClass("PnId", "Valve", null, "Tag", "Size", "Class", "Computed", "Secret");
        // The attribute names and values differ in case ('isHidden', 'TRUE'), so the rules must
        // read them without regard to case.
        project.Sql("PnId", "INSERT INTO PnPColumnAttributes VALUES ('Valve','Computed','IsExpression','true'), ('Valve','Secret','isHidden','TRUE')");
        project.Open();
        var table = PlantApplication.CurrentProject!.ProjectParts["PnId"]!.DataLinksManager.GetPnPDatabase().Tables["Valve"];

        // The lowercase name still finds the Class column, and that column is not user-facing.
        Assert.False(PlantColumnRules.IsUserFacingColumn(table, "class"));
        Assert.False(PlantColumnRules.IsUserFacingColumn(table, "Computed"));
        Assert.True(PlantColumnRules.IsUserFacingColumn(table, "Size"));
        Assert.True(PlantColumnRules.TryGetPaletteColumns(table, out var columns));
        Assert.Equal(new[] { "Size", "Tag" }, System.Linq.Enumerable.OrderBy(columns, c => c));
    }
}
