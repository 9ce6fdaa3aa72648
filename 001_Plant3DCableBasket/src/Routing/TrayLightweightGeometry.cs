/*
 * Builds low-detail quad meshes for interactive previews of tray routes and junctions. Build
 * extrudes the rectangular profile along each planned straight, trims the ends to the cut or miter
 * planes, and sweeps the profile around each bend in five-degree slices with optional straight
 * collars. Junction shapes reducers as tapered boxes, and tees or crosses as a flat outline with
 * rounded concave corners, an ear-clipped floor and walls, then maps every vertex through the
 * junction's placement. Orient flips the winding of faces that must face the other way, and
 * CheckBudget caps the face count.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Plant3DCableBasket.Display;

namespace Plant3DCableBasket.Routing;

internal static class TrayLightweightGeometry
{
    /// <summary>
    /// Shared tolerance for degenerate lengths, convexity tests and duplicate points.
    /// </summary>
    private const double Epsilon=1e-7;

    internal static IReadOnlyList<TrayPreviewFace>Build(TrayProfile profile,DirectTrayPlan plan,
        IReadOnlyList<WireBasketGeometry.Opening>?openings=null)
    {
        profile.Validate();
        var faces=new List<TrayPreviewFace>();
        // The profile is centred on the leg axis, with y running across from -halfWidth to
        // +halfWidth and z from rb at the bottom to rt at the top.
        double halfWidth=profile.WidthMm/2,rb=-profile.HeightMm/2,rt=profile.HeightMm/2;
        for(int legIndex=0;legIndex<plan.Straights.Count;legIndex++)
        {
            TrayDisplayFrame frame=plan.Straights[legIndex];
            // Returns the along-leg coordinate of a cut end for a point offset by y across and z
            // vertically. With no cut planes it is 0 or Length; otherwise the point is slid along
            // X until it lies on the plane with normal n.
            double EndX(bool end,double y,double z)
            {
                double ideal=end?frame.Length:0;
                if(plan.StraightCuts==null&&plan.MiterNormals==null)return ideal;
                TrayDisplayVector n=plan.StraightCuts!=null
                    ?(end?plan.StraightCuts[legIndex].EndNormal:plan.StraightCuts[legIndex].StartNormal)
                    :plan.MiterNormals![legIndex+(end?1:0)];
                // Solves (X*(x-ideal)+Y*y+Z*z)·n=0 for x. For example, a 45° normal (1,1,0)/√2
                // with y=50 gives x=ideal-50, so that corner is 50 shorter than the axis.
                return ideal-(frame.Y*y+frame.Z*z).Dot(n)/frame.X.Dot(n);
            }
            TrayDisplayVector Map(double x,double y,double z)=>frame.Start+frame.X*x+frame.Y*y+frame.Z*z;
            // If any corner's trimmed start reaches or passes its trimmed end, the cuts cross
            // inside the section, so the leg is rejected instead of drawn with inverted faces.
            foreach(double y in new[]{-halfWidth,halfWidth}) foreach(double z in new[]{rb,rt})
                if(EndX(true,y,z)-EndX(false,y,z)<=Epsilon)throw new InvalidDataException("This leg is too short for its miter cuts and outside section.");
            // Each leg adds six quads: floor and top, two sides and two end caps. The floor, the
            // +y side and the start cap are reversed so that their winding faces the other way.
            foreach(double z in new[]{rb,rt})faces.Add(Orient(new(
                Map(EndX(false,-halfWidth,z),-halfWidth,z), Map(EndX(true,-halfWidth,z),-halfWidth,z),
                Map(EndX(true,halfWidth,z),halfWidth,z), Map(EndX(false,halfWidth,z),halfWidth,z)),z==rb));
            foreach(int side in new[]{-1,1})
            {
                double o=side*halfWidth;
                faces.Add(Orient(new(
                    Map(EndX(false,o,rb),o,rb), Map(EndX(true,o,rb),o,rb),
                    Map(EndX(true,o,rt),o,rt), Map(EndX(false,o,rt),o,rt)),side>0));
            }
            foreach(bool end in new[]{false,true})faces.Add(Orient(new(
                Map(EndX(end,-halfWidth,rb),-halfWidth,rb), Map(EndX(end,halfWidth,rb),halfWidth,rb),
                Map(EndX(end,halfWidth,rt),halfWidth,rt), Map(EndX(end,-halfWidth,rt),-halfWidth,rt)),end==false));
        }
        foreach(TrayFittingShape bend in plan.Bends)
        {
            // a is the centreline arc length. Stations run from 0 to a, with collar stations
            // before 0 and past a.
            double a=bend.Radius*bend.Angle;
            TrayDisplayVector BendPoint(double station,double y,double z)
            {
                // Clamping holds the angle fixed outside the arc, and the next two lines slide the
                // point along the end tangent, so stations below 0 or past a form straight
                // collars.
                double angle=Math.Clamp(station/bend.Radius,0,bend.Angle);
                var tangent=new TrayDisplayVector(Math.Cos(angle),Math.Sin(angle),0);
                var centre=new TrayDisplayVector(bend.Radius*Math.Sin(angle),bend.Radius*(1-Math.Cos(angle)),0);
                if(station<0)centre+=tangent*station;
                if(station>a)centre+=tangent*(station-a);
                // The opening direction turns with the arc angle, and its cross product with the
                // tangent gives the direction scaled by y.
                var outward=new TrayDisplayVector(-bend.OpeningY*Math.Sin(angle),bend.OpeningY*Math.Cos(angle),bend.OpeningZ);
                return bend.Point(centre+outward.Cross(tangent)*y+outward*z);
            }
            // One slice per 5° (π/36), at least one. A 90° bend gets 18 slices and 19 arc
            // stations, plus one more at each end when there is a collar.
            int slices=Math.Max(1,(int)Math.Ceiling(bend.Angle/(Math.PI/36)));
            var stations=new List<double>();
            if(bend.Collar>Epsilon)stations.Add(-bend.Collar);
            stations.AddRange(Enumerable.Range(0,slices+1).Select(k=>bend.Radius*bend.Angle*k/slices));
            if(bend.Collar>Epsilon)stations.Add(bend.Radius*bend.Angle+bend.Collar);
            for(int i=0;i+1<stations.Count;i++)
            {
                foreach(double z in new[]{rb,rt})faces.Add(Orient(new TrayPreviewFace(
                    BendPoint(stations[i],-halfWidth,z),BendPoint(stations[i+1],-halfWidth,z),
                    BendPoint(stations[i+1],halfWidth,z),BendPoint(stations[i],halfWidth,z)),z==rb));
                foreach(int side in new[]{-1,1})faces.Add(Orient(new TrayPreviewFace(
                    BendPoint(stations[i],side*halfWidth,rb),BendPoint(stations[i+1],side*halfWidth,rb),
                    BendPoint(stations[i+1],side*halfWidth,rt),BendPoint(stations[i],side*halfWidth,rt)),side>0));
            }
            // The caps close the sweep at the first and last stations, and the start cap is
            // reversed.
            foreach(double cap in new[]{stations[0],stations[^1]})faces.Add(Orient(new TrayPreviewFace(
                BendPoint(cap,-halfWidth,rb),BendPoint(cap,halfWidth,rb),BendPoint(cap,halfWidth,rt),BendPoint(cap,-halfWidth,rt)),cap==stations[0]));
        }
        CheckBudget(faces);return faces;
    }

    internal static IReadOnlyList<TrayPreviewFace>Junction(TrayJunction junction)
    {
        junction.Validate();var d=junction.Definition;
        // A sheet tray with a radius uses the sheet-tray fitting mesh in lightweight mode, mapped
        // through junction.Point. This path returns before the budget check.
        if(d.Part.Product?.ModelId=="SheetTray"&&d.Radius>0)return SheetTrayFittingGeometry.Junction(d,TrayGraphicsMode.Lightweight).Select(f=>new TrayPreviewFace(
            junction.Point(f.A),junction.Point(f.B),junction.Point(f.C),junction.Point(f.D))).ToArray();
        var faces=new List<TrayPreviewFace>();
        double rb=-d.InletProfile.HeightMm/2,rt=d.InletProfile.HeightMm/2;
        switch(d.Kind)
        {
            case TrayJunctionKind.Reducer:
            {
                // A reducer whose straights overlap produces no faces.
                if(d.StraightOverlap)break;
                double inletHalf=d.InletProfile.WidthMm/2,outletHalf=d.OutletProfile.WidthMm/2;
                // Each entry is (x along the fitting, y of the centreline, half width). With a
                // collar, width and offset stay constant for Collar at each end and change only in
                // the middle span; without one, the taper spans the full length.
                var s=d.Collar>Epsilon
                    ?new[]{(0.0,0.0,inletHalf),(d.Collar,0.0,inletHalf),(d.Length-d.Collar,d.Offset,outletHalf),(d.Length,d.Offset,outletHalf)}
                    :new[]{(0.0,0.0,inletHalf),(d.Length,d.Offset,outletHalf)};
                for(int i=0;i+1<s.Length;i++)
                {
                    var (x0,y0,half0)=s[i];var (x1,y1,half1)=s[i+1];
                    foreach(double z in new[]{rb,rt})faces.Add(Orient(new TrayPreviewFace(
                        new TrayDisplayVector(x0,y0-half0,z),new TrayDisplayVector(x1,y1-half1,z),
                        new TrayDisplayVector(x1,y1+half1,z),new TrayDisplayVector(x0,y0+half0,z)),z==rb));
                    foreach(int side in new[]{-1,1})faces.Add(Orient(new TrayPreviewFace(
                        new TrayDisplayVector(x0,y0+side*half0,rb),new TrayDisplayVector(x1,y1+side*half1,rb),
                        new TrayDisplayVector(x1,y1+side*half1,rt),new TrayDisplayVector(x0,y0+side*half0,rt)),side>0));
                }
                foreach(var (x,y,half)in new[]{s[0],s[^1]})faces.Add(Orient(new TrayPreviewFace(
                    new TrayDisplayVector(x,y-half,rb),new TrayDisplayVector(x,y+half,rb),
                    new TrayDisplayVector(x,y+half,rt),new TrayDisplayVector(x,y-half,rt)),x==s[0].Item1));
                break;
            }
            default:
            {
                double main=d.MainHalfLength,branch=d.BranchReach,trunk=d.InletProfile.WidthMm/2,bw=d.BranchProfile.WidthMm/2;
                // Both outlines run counter-clockwise in XY. The trunk spans x from -main to main
                // with half width trunk, and each branch stub has half width bw and reaches
                // y=±branch; a tee has only the +y stub.
                List<TrayDisplayVector> outline=d.Kind==TrayJunctionKind.Cross
                    ?new(){new(-main,-trunk,0),new(-bw,-trunk,0),new(-bw,-branch,0),new(bw,-branch,0),new(bw,-trunk,0),new(main,-trunk,0),new(main,trunk,0),new(bw,trunk,0),new(bw,branch,0),new(-bw,branch,0),new(-bw,trunk,0),new(-main,trunk,0)}
                    :new(){new(-main,-trunk,0),new(main,-trunk,0),new(main,trunk,0),new(bw,trunk,0),new(bw,branch,0),new(-bw,branch,0),new(-bw,trunk,0),new(-main,trunk,0)};
                // Rounding is skipped when the straights overlap or the radius is negligible.
                if(!d.StraightOverlap&&d.Radius>Epsilon)outline=RoundConcave(outline,d.Radius);
                // The floor at rb is reversed so it faces down, while the top at rt faces up. The
                // wall quads that follow keep the outline's order.
                AddFloor(faces,outline,rb,true);AddFloor(faces,outline,rt);
                for(int i=0;i<outline.Count;i++)
                {
                    var a=outline[i];var b=outline[(i+1)%outline.Count];
                    faces.Add(new(new TrayDisplayVector(a.X,a.Y,rb),new TrayDisplayVector(b.X,b.Y,rb),
                        new TrayDisplayVector(b.X,b.Y,rt),new TrayDisplayVector(a.X,a.Y,rt)));
                }
                break;
            }
        }
        CheckBudget(faces);return faces.Select(f=>new TrayPreviewFace(junction.Point(f.A),junction.Point(f.B),junction.Point(f.C),junction.Point(f.D))).ToArray();
    }

    /// <summary>
    /// Replaces each right-turning (concave) corner of a counter-clockwise polygon with a 19-point
    /// quarter arc, and keeps convex and collinear corners as they are.
    /// </summary>
    private static List<TrayDisplayVector>RoundConcave(IReadOnlyList<TrayDisplayVector>polygon,double radius)
    {
        var output=new List<TrayDisplayVector>();
        for(int i=0;i<polygon.Count;i++)
        {
            TrayDisplayVector previous=polygon[(i+polygon.Count-1)%polygon.Count],point=polygon[i],next=polygon[(i+1)%polygon.Count];
            TrayDisplayVector inDir=(point-previous).Unit(),outDir=(next-point).Unit();
            if(inDir.Cross(outDir).Z>=-Epsilon){output.Add(point);continue;}
            // The radius is capped by the shorter adjacent edge, so the arc stays on both edges.
            double r=Math.Min(radius,Math.Min((point-previous).Length,(next-point).Length));
            // At a tee corner (bw,trunk), inDir=(-1,0) and outDir=(0,1), so center=(bw+r,trunk+r).
            // Rotating radial=(0,-r) through -90° in 5° steps runs the points from (bw+r,trunk) to
            // (bw,trunk+r).
            var center=point-inDir*r+outDir*r;
            var radial=-outDir*r;
            for(int step=0;step<=18;step++)
            {
                double angle=-Math.PI/2*step/18;
                var candidate=center+new TrayDisplayVector(radial.X*Math.Cos(angle)-radial.Y*Math.Sin(angle),
                    radial.X*Math.Sin(angle)+radial.Y*Math.Cos(angle),0);
                if(output.Count==0||(output[^1]-candidate).Length>Epsilon)output.Add(candidate);
            }
        }
        // The loop walks backwards so removals don't shift unvisited indices, and the last point
        // is compared with the first to drop a duplicate at the wrap.
        for(int i=output.Count-1;i>=0;i--)
            if(output.Count>1&&(output[i]-output[(i+1)%output.Count]).Length<Epsilon)output.RemoveAt(i);
        return output;
    }

    /// <summary>
    /// Triangulates a counter-clockwise outline at height z by ear clipping, and stores each
    /// triangle as a quad whose last vertex repeats.
    /// </summary>
    private static void AddFloor(List<TrayPreviewFace>faces,IReadOnlyList<TrayDisplayVector>outline,double z,bool reverse=false)
    {
        var polygon=outline.Select(p=>new TrayDisplayVector(p.X,p.Y,z)).ToList();
        while(polygon.Count>3)
        {
            bool clipped=false;
            for(int i=0;i<polygon.Count;i++)
            {
                TrayDisplayVector a=polygon[(i+polygon.Count-1)%polygon.Count],b=polygon[i],c=polygon[(i+1)%polygon.Count];
                var normal=(b-a).Cross(c-b);
                // Only left-turning (convex) vertices can be ears.
                if(normal.Z<=Epsilon)continue;
                // A vertex inside or on the candidate triangle blocks the ear. The two neighbours
                // are skipped because they are the triangle's own corners.
                bool containsOther=polygon.Where((_,j)=>j!=i&&j!=(i+1)%polygon.Count&&j!=(i+polygon.Count-1)%polygon.Count)
                    .Any(p=>
                    {
                        var winding=(b-a).Cross(p-a);if(winding.Z<-Epsilon)return false;
                        winding=(c-b).Cross(p-b);if(winding.Z<-Epsilon)return false;
                        winding=(a-c).Cross(p-c);return winding.Z>=-Epsilon;
                    });
                if(containsOther)continue;
                faces.Add(Orient(new TrayPreviewFace(a,b,c,c),reverse));polygon.RemoveAt(i);clipped=true;break;
            }
            // Without this check, a pass that clips nothing would loop forever.
            if(!clipped)throw new InvalidDataException("The lightweight junction floor could not be triangulated.");
        }
        if(polygon.Count==3)faces.Add(Orient(new TrayPreviewFace(polygon[0],polygon[1],polygon[2],polygon[2]),reverse));
    }

    /// <summary>
    /// Reverses the vertex order to flip the facing. A triangle stored as A,B,C,C becomes C,B,A,A,
    /// so the repeated vertex stays last.
    /// </summary>
    private static TrayPreviewFace Orient(TrayPreviewFace face,bool reverse)
        =>!reverse?face:face.C==face.D?new(face.C,face.B,face.A,face.A):new(face.D,face.C,face.B,face.A);

    /// <summary>
    /// Both Build and the non-sheet-tray Junction path pass through here, and more than 150,000
    /// faces throws.
    /// </summary>
    private static void CheckBudget(IReadOnlyCollection<TrayPreviewFace> faces){
        // Guards the lightweight path against an accidental explosion.
        if(faces.Count>150_000)throw new InvalidDataException("The lightweight route exceeds the interactive mesh budget. Split the assembly.");}
}
