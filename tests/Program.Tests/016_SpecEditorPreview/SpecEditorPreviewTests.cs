/*
 * Tests the path from a Spec Editor selection to preview geometry. ClipboardSelectionReader parses
 * copied JSON into an exact size or a family anchor. SelectedSizeRequest.Create combines an anchor
 * with the editor's visible state (EditorSnapshot) into a request. NativePreviewEngine.Process
 * resolves a request against a TestCatalog database into meshes, ports and parameters, or into a
 * failure message. Copied and Visible build the two kinds of input, and Axis and SurfaceArea
 * measure the returned mesh. Each test creates its own catalog and disposes it with using.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SpecEditorNativeBridge;
using SpecEditorPreview.Integration;
using SpecEditorPreview.Native;
using SpecEditorPreview.Protocol;
using Xunit;

namespace Program.Tests.SpecEditorPreview;

/// <summary>
/// Reading the part selected in Spec Editor (copied rows, the editor's visible size) into a preview
/// request, and rendering it in-process into meshes and ports. The window that shows them is WPF and
/// does not run here.
/// </summary>
public class SpecEditorPreviewTests
{
    /// <summary>
    /// Builds the copied text. Backslashes in the catalog path are doubled so the path stays a
    /// valid JSON string. familyField lets a test use another key, and PartSizeId is left out when
    /// size is null. For example, Copied(c, null, "PartFamiliyId") gives CatalogPath,
    /// PartFamiliyId, PartType and Description only.
    /// </summary>
    private static string Copied(TestCatalog catalog, Guid? size, string familyField = "PartFamilyId") =>
        "{\"CatalogPath\":\"" + catalog.Path_.Replace("\\", "\\\\") + "\",\"" + familyField + "\":\"" + catalog.Family +
        "\"" + (size is null ? "" : ",\"PartSizeId\":\"" + size + "\"") + ",\"PartType\":\"Valve\",\"Description\":\"Gate valve\"}";

    /// <summary>
    /// Builds what the editor shows: the size description and size, labelled values for family and
    /// size description plus the nominal unit, and the geometry parameters as name/value pairs.
    /// With no pairs the dictionary is empty, and SelectedSizeRequest.Create throws on that (see
    /// the fourth test).
    /// </summary>
    private static EditorSnapshot Visible(string sizeDescription, string size, params (string Name, string Value)[] geometry) =>
        new(true, "", sizeDescription, size, new Dictionary<string, string>
        {
            ["Long Description (Family)"] = TestCatalog.FamilyDescription,
            ["Long Description (Size)"] = sizeDescription,
            ["Nominal Unit"] = "in"
        }) { GeometryParameters = geometry.ToDictionary(g => g.Name, g => g.Value) };

    [Fact]
    public void A_copied_size_row_is_previewed_as_its_exact_size_with_meshes_and_ports()
    {
        using var catalog = new TestCatalog();
        // ParseJson is the exact-size reader; a copied size row gives SourceKind "Size".
        var copied = ClipboardSelectionReader.ParseJson(Copied(catalog, catalog.Size3));
        Assert.True(copied.Success, copied.Message);
        Assert.Equal((catalog.Size3, catalog.Family, "Size"), (copied.Selection.PartSizeId, copied.Selection.FamilyId, copied.Selection.SourceKind));

        var result = NativePreviewEngine.Process(catalog.Exact(copied.Selection.PartSizeId));

        Assert.True(result.Success, result.Message);
        Assert.Equal(catalog.Size3.ToString(), result.PartSizeId);
        Assert.Equal(catalog.Family.ToString(), result.FamilyId);
        // Units comes from the catalog's LengthUnit ('mm'), while the ports keep their nominal
        // unit 'in'.
        Assert.Equal("mm", result.Units);
        // The fingerprint has 64 characters; the last test passes it back as
        // ExpectedSourceFingerprint to pin a request.
        Assert.Equal(64, result.SourceFingerprint!.Length);
        var mesh = Assert.Single(result.Meshes);
        // The 250 x 90 x 90 body: six faces of two triangles, all inside its box, covering its surface.
        Assert.Equal(12, mesh.Triangles.Length / 3);
        // Positions holds flat x,y,z triples, so the vertex count is Length / 3 and every index
        // must be below it.
        Assert.All(mesh.Triangles, i => Assert.InRange(i, 0, mesh.Positions.Length / 3 - 1));
        // Axis 0 is x, spanning 0 to L = 250. Axis 2 is z, spanning ±D/2 = ±45 for D = 90.
        Assert.Equal((0.0, 250.0), (Axis(mesh, 0).Min(), Axis(mesh, 0).Max()));
        Assert.Equal((-45.0, 45.0), (Axis(mesh, 2).Min(), Axis(mesh, 2).Max()));
        // Two 90 x 90 ends and four 250 x 90 sides: 2*8100 + 4*22500 = 106200, compared to 6
        // decimal places.
        Assert.Equal(2 * 90 * 90 + 4 * 250 * 90, SurfaceArea(mesh), 6);
        Assert.Equal(new[] { "S1", "S2" }, result.Ports.Select(p => p.Name));
        // S2 sits at the far end of the body, x = L = 250, and faces outward along +x.
        Assert.Equal(new[] { 250.0, 0, 0 }, result.Ports[1].Position);
        Assert.Equal(new[] { 1.0, 0, 0 }, result.Ports[1].Direction);
        Assert.Equal(("FL", 3.0, "in"), (result.Ports[1].EndType, result.Ports[1].NominalDiameter, result.Ports[1].NominalUnit));
        // The host's script metadata is out of reach: the definition is listed, read-only.
        Assert.Equal(new[] { "L", "D" }, result.Parameters.Select(p => p.Name));
        Assert.All(result.Parameters, p => Assert.False(p.Editable));
        Assert.False(result.ParameterPreviewSupported);
    }

    [Fact]
    public void A_copied_family_with_the_typo_alias_anchors_the_visible_size_which_reloads_across_the_catalog()
    {
        using var catalog = new TestCatalog();
        // ParseSelectionJson accepts the misspelled key "PartFamiliyId". With no PartSizeId it
        // returns only a family anchor, so ExactSize is null.
        var copied = ClipboardSelectionReader.ParseSelectionJson(Copied(catalog, null, "PartFamiliyId"));
        Assert.True(copied.Success, copied.Message);
        Assert.Null(copied.ExactSize);
        Assert.Equal(catalog.Path_, copied.Family!.CatalogPath);

        // The anchor plus the visible 2" size with L=200 and D=60 make a request with an empty
        // PartSizeId and MatchAcrossCatalogFamilies set, so the engine has to find the saved size
        // itself.
        var request = SelectedSizeRequest.Create(copied.Family, Visible("GATE VALVE 2\" CL150 RF", "2\"", ("L", "200"), ("D", "60")));
        Assert.True(request.MatchAcrossCatalogFamilies);
        Assert.Equal("", request.PartSizeId);
        var result = NativePreviewEngine.Process(request);

        Assert.True(result.Success, result.Message);
        Assert.Equal(catalog.Size2.ToString(), result.PartSizeId);
        Assert.Equal("Valve", result.PartType);
        Assert.Contains("Catalog-wide saved-size identity verified", result.Message);
        // S2's x equals L of the matched 2" size, 200.
        Assert.Equal(200.0, result.Ports[1].Position[0]);
    }

    [Fact]
    public void Copied_rows_are_refused_where_they_do_not_identify_what_the_reader_needs()
    {
        using var catalog = new TestCatalog();
        // The exact-size and family readers refuse the typo alias; the exact one refuses a family.
        Assert.False(ClipboardSelectionReader.ParseJson(Copied(catalog, catalog.Size2, "PartFamiliyId")).Success);
        Assert.False(ClipboardSelectionReader.ParseFamilyAnchorJson(Copied(catalog, null, "PartFamiliyId")).Success);
        Assert.Contains("not one exact size row", ClipboardSelectionReader.ParseJson(Copied(catalog, null)).Message);
        // The family-anchor reader also accepts text that carries a PartSizeId.
        Assert.True(ClipboardSelectionReader.ParseFamilyAnchorJson(Copied(catalog, catalog.Size2)).Success);
        // A repeated field, a non-object and a catalog that is not a .pcat are refused.
        var json = Copied(catalog, catalog.Size2);
        // The Replace inserts a second "PartType" key ahead of the original one, so the object has
        // a duplicate key.
        Assert.Contains("repeats a field", ClipboardSelectionReader.ParseJson(json.Replace(",\"PartType\"", ",\"PartType\":\"Valve\",\"PartType\"")).Message);
        Assert.False(ClipboardSelectionReader.ParseJson("[" + json + "]").Success);
        // Changing the extension to .pspx makes the catalog path fail the .pcat check.
        Assert.False(ClipboardSelectionReader.ParseJson(json.Replace(".pcat", ".pspx")).Success);
        // The same copied text gives the same identity token; another copy another one.
        Assert.Equal(ClipboardSelectionReader.ParseSelectionJson(json).IdentityToken, ClipboardSelectionReader.ParseSelectionJson(json).IdentityToken);
        // Copying the Size3 row instead of Size2 gives a different token.
        Assert.NotEqual(ClipboardSelectionReader.ParseSelectionJson(json).IdentityToken, ClipboardSelectionReader.ParseSelectionJson(Copied(catalog, catalog.Size3)).IdentityToken);
    }

    [Fact]
    public void The_visible_size_must_show_its_block_or_parameters_and_match_one_saved_size()
    {
        using var catalog = new TestCatalog();
        var anchor = new CopiedFamilyAnchor(catalog.Path_, catalog.Family, "Valve", "");
        Assert.Throws<InvalidOperationException>(() => SelectedSizeRequest.Create(anchor, Visible("GATE VALVE 2\" CL150 RF", "2\"")));
        // A parameter that differs from the saved definition matches no size.
        var differs = NativePreviewEngine.Process(SelectedSizeRequest.Create(anchor, Visible("GATE VALVE 2\" CL150 RF", "2\"", ("L", "210"), ("D", "60"))));
        Assert.False(differs.Success);
        Assert.Contains("No saved size", differs.Message);
        // Two saved sizes with one visible signature are ambiguous.
        catalog.AddSize(Guid.NewGuid(), "GATE VALVE 2\" CL150 RF", "L=200,D=60", 2);
        var twice = NativePreviewEngine.Process(SelectedSizeRequest.Create(anchor, Visible("GATE VALVE 2\" CL150 RF", "2\"", ("L", "200"), ("D", "60"))));
        Assert.False(twice.Success);
        Assert.Contains("Several saved sizes", twice.Message);
    }

    [Fact]
    public void A_request_fails_without_geometry_when_its_size_its_fingerprint_or_its_overrides_cannot_be_verified()
    {
        using var catalog = new TestCatalog();
        // A freshly generated size id is in no catalog row.
        var missing = NativePreviewEngine.Process(catalog.Exact(Guid.NewGuid()));
        Assert.Contains("not found in the saved catalog", missing.Message);
        // Any fingerprint other than the catalog's current one is reported as changed.
        var changed = NativePreviewEngine.Process(catalog.Exact(catalog.Size2) with { ExpectedSourceFingerprint = new string('0', 64) });
        Assert.Contains("fingerprint changed", changed.Message);
        var overrides = catalog.Exact(catalog.Size2);
        // Overrides without ExpectedSourceFingerprint are refused.
        overrides.ParameterOverrides["L"] = "300";
        Assert.Contains("Temporary parameters require", NativePreviewEngine.Process(overrides).Message);
        // With the fingerprint, the override still fails: no parameter is editable without the host's metadata.
        var pinned = NativePreviewEngine.Process(overrides with { ExpectedSourceFingerprint = NativePreviewEngine.Process(catalog.Exact(catalog.Size2)).SourceFingerprint });
        Assert.False(pinned.Success);
        // None of the three failures returns geometry.
        Assert.All(new[] { missing, changed, pinned }, r => Assert.Empty(r.Meshes));
    }

    /// <summary>
    /// Picks every third value starting at the given axis (0 = x, 1 = y, 2 = z) from the flat
    /// position array.
    /// </summary>
    private static IEnumerable<double> Axis(PreviewMesh mesh, int axis) => mesh.Positions.Where((_, i) => i % 3 == axis);

    /// <summary>
    /// Sums each triangle's area as half the length of the cross product of two edges. For example,
    /// (0,0,0), (250,0,0), (0,90,0) gives u=(250,0,0), v=(0,90,0), cross z = 22500 and area 11250;
    /// two such triangles cover one 250 x 90 side.
    /// </summary>
    private static double SurfaceArea(PreviewMesh mesh)
    {
        double area = 0;
        double[] P(int i) => new[] { mesh.Positions[i * 3], mesh.Positions[i * 3 + 1], mesh.Positions[i * 3 + 2] };
        for (int t = 0; t < mesh.Triangles.Length; t += 3)
        {
            double[] a = P(mesh.Triangles[t]), b = P(mesh.Triangles[t + 1]), c = P(mesh.Triangles[t + 2]);
            double[] u = { b[0] - a[0], b[1] - a[1], b[2] - a[2] }, v = { c[0] - a[0], c[1] - a[1], c[2] - a[2] };
            double x = u[1] * v[2] - u[2] * v[1], y = u[2] * v[0] - u[0] * v[2], z = u[0] * v[1] - u[1] * v[0];
            area += Math.Sqrt(x * x + y * y + z * z) / 2;
        }
        return area;
    }
}
