/*
 * Turns a support placement into preview faces. Most products become oriented boxes in a frame
 * built from the placement's axis, up normal and rotation. That frame's origin is moved back from
 * the anchor by the datum offset, so the datum point lands on the anchor. Each box yields quads,
 * and each pair of boxes gets extra faces from the overlap helper. Suspended bars skip the box
 * list and emit one six-face box. DatumHeight and DatumOffset hold the per-datum numbers, which
 * SupportStore also uses.
 */
using System; using System.Collections.Generic; using System.Globalization; using System.Linq; using System.Text.Json; using Autodesk.AutoCAD.DatabaseServices; using Autodesk.AutoCAD.Geometry; using Plant3DCableBasket.Display; using Plant3DCableBasket.Routing;
namespace Plant3DCableBasket.Supports
{
    internal static partial class SupportGeometry
    {
        internal static IReadOnlyList<TrayPreviewFace> Build(SupportPlacement placement)
        {
            placement.Validate();
            if (placement.Product.ModelKind == "SuspendedBar") return BuildBar(placement);
            var boxes = Boxes(placement);
            var faces = new List<TrayPreviewFace>();
            foreach (var box in boxes) faces.AddRange(TrayGeometryService.ToTrayPreviewQuads(box));
            var directions = new[] { new TrayDisplayVector(1, 0, 0), new TrayDisplayVector(0, 1, 0), new TrayDisplayVector(0, 0, 1) };
            // Each unordered pair is tried once along each of the three axes, so 3 boxes make 9
            // calls; null results add nothing.
            for (var a = 0; a < boxes.Count; a++) for (var b = a + 1; b < boxes.Count; b++) foreach (var d in directions)
                { var i = TrayGeometryService.BuildOverlapTrapezoidIfAny(boxes[a], boxes[b], d); if (i != null) faces.AddRange(TrayGeometryService.ToTrayPreviewQuads(i.Value)); }
            return faces;
        }

        /// <summary>
        /// The 1e-5 margin counts a point lying exactly at the datum height as current.
        /// </summary>
        internal static bool CurrentDatum(SupportPlacement placement, Point3d point) => DatumOrderedCoordinate(placement, point).Z > DatumHeight(placement, placement.Datum) - 1.0e-5;

        private static TrayBoundingBox Box(string name, TrayDisplayVector offset, TrayDisplayVector origin, TrayDisplayVector nx, TrayDisplayVector ny, TrayDisplayVector nz, double rotation, double radius, double a, double b, double height)
        {
            // Full extents become half-extents, widened by a positive radius: a rod with a=5 and
            // radius 4.5 gets half-extent 7. The rotation, in degrees, turns ny and nz about nx.
            a = radius > 0 ? a / 2 + radius : a / 2; b = radius > 0 ? b / 2 + radius : b / 2; double c = rotation * Math.PI / 180, cos = Math.Cos(c), sin = Math.Sin(c);
            // At 0° normalX is ny and normalY is nz; at 90° they become nz and -ny. Offsets are
            // read in this rotated frame.
            var normalX = ny * cos + nz * sin; var normalY = nz * cos - ny * sin; var center = origin + nx * offset.X + normalX * offset.Y + normalY * offset.Z;
            // The top ring (+height/2) comes first, then the bottom ring, each in the order -a,-b
            // / a,-b / a,b / -a,b.
            return new TrayBoundingBox(name, center + nx * -a + normalX * -b + normalY * height / 2, center + nx * a + normalX * -b + normalY * height / 2, center + nx * a + normalX * b + normalY * height / 2, center + nx * -a + normalX * b + normalY * height / 2,
                center + nx * -a + normalX * -b + normalY * -height / 2, center + nx * a + normalX * -b + normalY * -height / 2, center + nx * a + normalX * b + normalY * -height / 2, center + nx * -a + normalX * b + normalY * -height / 2, name);
        }

        private static IReadOnlyList<TrayBoundingBox> Boxes(SupportPlacement p)
        {
            // ny = nz × nx completes a right-handed frame. Subtracting the datum offset puts that
            // datum point exactly on the anchor.
            var m = p.Product.DimensionsMm; var datum = DatumOffset(p.Product, p.Datum); var nx = p.Axis.Unit(); var nz = p.NormalUp(); var ny = nz.Cross(nx).Unit(); var origin = p.Anchor - nx * datum.X - ny * datum.Y - nz * datum.Z;
            TrayBoundingBox B(string name, TrayDisplayVector off, double len, double w, double h) => Box(name, off, origin, nx, ny, nz, p.RotationDegrees, 0, len, w, h);
            switch (p.Product.ModelKind)
            {
                // The base is centred at 10 - t/2, so its top stays at 10 for any thickness (t=4
                // spans 6..10), matching the Footing TOS height.
                case "Block": { double t=m["Thickness"]; return new[]{B("Base",new TrayDisplayVector(0,0,10-t/2),m["Length"],m["Width"],t),B("Mounting surface",new TrayDisplayVector(m["Length"]/2,-m["Depth"]/2,m["Height"]/2),m["Length"],m["Depth"],m["Height"])}; }
                case "Level support": return new[]{Box("Channel",new TrayDisplayVector(m["Length"]/2,0,0),origin,nx,ny,nz,p.RotationDegrees,0,m["Length"],20,20)};
                // Rods stand 10 in from each end, with their top at -20 and their length extending
                // below that.
                case "Suspended support": return new[]{Box("Channel",new TrayDisplayVector(m["Length"]/2,0,0),origin,nx,ny,nz,p.RotationDegrees,0,m["Length"],20,20),Box("Left rod",new TrayDisplayVector(10,0,-20-p.LeftRodLengthMm/2),origin,nx,ny,nz,p.RotationDegrees,4.5,5,5,p.LeftRodLengthMm),Box("Right rod",new TrayDisplayVector(m["Length"]-10,0,-20-p.RightRodLengthMm/2),origin,nx,ny,nz,p.RotationDegrees,4.5,5,5,p.RightRodLengthMm)};
                // The arm hangs Length1 down at the far end. Its width spans -Gap..Width: Width 40
                // and Gap 10 give centre 15, half-width 25, range -10..40.
                case "Right-angle step": return new[]{Box("Channel",new TrayDisplayVector(m["Length2"]/2,0,0),origin,nx,ny,nz,p.RotationDegrees,0,m["Length2"],m["Width"],m["Thickness"]),Box("Arm",new TrayDisplayVector(m["Length2"],m["Width"]/2-m["Gap"]/2,-m["Length1"]/2),origin,nx,ny,nz,p.RotationDegrees,0,m["Thickness"],m["Width"]+m["Gap"],m["Length1"])};
                case "Elevation change": return new[]{Box("Side",new TrayDisplayVector(m["Length1"]/2,0,0),origin,nx,ny,nz,p.RotationDegrees,0,m["Length1"],20,20),Box("End",new TrayDisplayVector(m["Length1"],0,-m["Height"]/2),origin,nx,ny,nz,p.RotationDegrees,0,20,20,m["Height"])};
                // Unknown kinds throw rather than giving an empty preview.
                default: throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// A suspended bar is one 60 mm tall box of Length by Depth, shifted down by the datum
        /// height.
        /// </summary>
        private static IReadOnlyList<TrayPreviewFace> BuildBar(SupportPlacement p)
        {
            // Unlike Boxes, no rotation or datum X/Y offset is applied, so the anchor is the x=0,
            // y=0 corner.
            var d = p.Product.DimensionsMm; var nz = p.NormalUp(); var nx = p.Axis.Unit(); var ny = nz.Cross(nx).Unit(); var t = DatumHeight(p, p.Datum);
            TrayDisplayVector P(double x, double y, double z) => p.Anchor + nx * x + ny * y + nz * (z - t);
            var c=new[]{P(0,0,0),P(0,0,60),P(d["Length"],0,60),P(d["Length"],0,0),P(0,d["Depth"],0),P(0,d["Depth"],60),P(d["Length"],d["Depth"],60),P(d["Length"],d["Depth"],0)};
            // The rows are the y=0 side, the y=Depth side (in reversed order), x=0, top, x=Length
            // and bottom.
            int[][] idx={new[]{0,1,2,3},new[]{4,7,6,5},new[]{0,4,5,1},new[]{1,5,6,2},new[]{2,6,7,3},new[]{3,7,4,0}};
            return idx.Select(i=>new TrayPreviewFace(c[i[0]],c[i[1]],c[i[2]],c[i[3]])).ToArray();
        }

        /// <summary>
        /// Heights read from dimensions are clamped at 0, so a TopEdgeHeight of -5 gives 0. Unnamed
        /// datums fall back to 0 for bars and to 20 otherwise.
        /// </summary>
        internal static double DatumHeight(SupportPlacement p, string datum) => datum switch { "Footing TOS" => 10, "Top edge of channels" => Math.Max(0, p.Product.DimensionsMm["TopEdgeHeight"]), "Top chord" => Math.Max(0, p.Product.DimensionsMm["TopChordHeight"]), "Mounting axis" => Math.Max(0, p.Product.DimensionsMm["MountAxisHeight"]), _ => p.Product.ModelKind == "SuspendedBar" ? 0 : 20 };

        /// <summary>
        /// Gives the datum point in frame coordinates, with X along the axis and Z up. A 600-long
        /// product with Footing TOS gets X 300, which puts the anchor at mid-length. Mounting axis
        /// takes MountAxisOffset, else Length2, else 0.
        /// </summary>
        internal static TrayDisplayVector DatumOffset(SupportProductModel product, string datum) => datum switch
        {
            "Footing TOS" => new TrayDisplayVector(product.DimensionsMm["Length"] / 2, 0, 0),
            "Top edge of channels" => new TrayDisplayVector(product.DimensionsMm["Length"] / 2, 0, product.DimensionsMm["TopEdgeHeight"]),
            "Top chord" => new TrayDisplayVector(product.DimensionsMm["Length"] / 2, 0, product.DimensionsMm["TopChordHeight"]),
            "Mounting axis" => new TrayDisplayVector(product.DimensionsMm.TryGetValue("MountAxisOffset", out var offset) ? offset : product.DimensionsMm.TryGetValue("Length2", out var length) ? length : 0,
                    0, product.DimensionsMm["MountAxisHeight"]),
            _ => new TrayDisplayVector(product.DimensionsMm.TryGetValue("Length", out var length) ? length / 2 : 0,
                    0, product.ModelKind == "SuspendedBar" ? 0 : -20)
        };
    }
}
