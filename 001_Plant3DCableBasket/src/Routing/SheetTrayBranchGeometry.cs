/*
 * Builds preview faces for an open sheet tray run and the branches that meet it. In Lightweight
 * mode each branch on the run becomes a wall opening, the straights go to TrayLightweightGeometry
 * and the bends to TrayRoutePreviewMesh. In Detailed mode each straight is modelled in its own
 * frame as floor and wall boxes, minus pocket boxes where branches enter. Thin contact boxes mark
 * where other trays touch the run. AddBoundary turns these boxes into exterior quads in world
 * space, and mitre planes then clip them. Both modes throw once more than 150000 faces are
 * produced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Plant3DCableBasket.Display;
namespace Plant3DCableBasket.Routing;
/// <summary>Creates one mitred sheet segment and real in-plane sheet Branch pockets over all branches touching it.</summary>
internal static class SheetTrayBranchGeometry
{
    const double Eps = 1e-7;
    /// <summary>
    /// True only for an open, not closed profile that has no basket or ladder description.
    /// </summary>
    internal static bool IsSheet(TrayProfile p) =>
        p.Open && !p.Closed && p.Basket is null && p.Ladder is null;

    /// <summary>
    /// When onlySegment is given, only that straight is built and bends are left out.
    /// </summary>
    internal static IReadOnlyList<TrayPreviewFace> Build(DirectTrayRoute root,int runIndex,int? onlySegment=null)
    {
        var n=root.Network ?? throw new System.IO.InvalidDataException("Sheet Branch geometry requires a network.");
        var run=n.Runs[runIndex];var p=run.Profile;p.Validate();if(!IsSheet(p))throw new System.IO.InvalidDataException("A Branch requires open sheet tray sections.");
        var plan=DirectTrayMath.Plan(run);var branches=n.Branches ?? System.Array.Empty<TraySideBranch>();
        var openings=branches.Where(b=>b.MainRun==runIndex).Select(b=>{
            var br=n.Runs[b.BranchRun];var frame=plan.Straights[b.MainSegment];double width=TrayNetworkMath.BranchMouthWidth(n,b);
            // The opening top is the box bottom plus the interface height; for example, HeightMm
            // 100 and FIT_H 60 give -50+60 = 10.
            double box=-p.HeightMm/2,interfaceHeight=b.Attachment?.Product?.Parameters["FIT_H"]??br.Profile.HeightMm;
            return new WireBasketGeometry.Opening(frame,b.Distance,width,b.Side,box+interfaceHeight);}).ToArray();
        if(root.GraphicsMode==TrayGraphicsMode.Lightweight){
            // For the whole run the plan is rebuilt without fittings or parts, so only straights
            // go through this call and the bends are added once below.
            var source=onlySegment.HasValue?plan.Straight(onlySegment.Value):new DirectTrayPlan(plan.Straights,System.Array.Empty<TrayFittingShape>(),System.Array.Empty<DirectTrayPart>(),plan.MiterNormals,plan.StraightCuts);
            var f=TrayLightweightGeometry.Build(p,source,openings).ToList();
            if(!onlySegment.HasValue)f.AddRange(TrayRoutePreviewMesh.Build(p,new DirectTrayPlan(System.Array.Empty<TrayDisplayFrame>(),plan.Bends,plan.BendParts,null,null),TrayGraphicsMode.Lightweight));
            if(f.Count>150000)throw new System.IO.InvalidDataException("The sheet Branch exceeds the interactive mesh budget. Split the assembly.");
            return f;
        }
        var r=new List<TrayPreviewFace>();
        for(int segment=0;segment<plan.Straights.Count;segment++){if(onlySegment.HasValue&&onlySegment.Value!=segment)continue;
            var frame=plan.Straights[segment];double x=p.WidthMm/2,lo=-p.HeightMm/2,hi=p.HeightMm/2,th=p.ThicknessMm;
            // Per-segment cuts win; otherwise they come from the miter normals at this segment's
            // two ends; with neither, the segment is not clipped.
            var cuts=plan.StraightCuts?[segment]??(plan.MiterNormals is {} normals?new TrayStraightCuts(normals[segment],normals[segment+1]):null);
            double t0=0,t1=frame.Length;
            // The station range spans the smallest start and largest end CutStation over the four
            // section corners, so the boxes cover the whole mitred length before clipping.
            if(cuts is {} c){var pts=new[]{(-x,lo),(-x,hi),(x,lo),(x,hi)};
                t0=pts.Min(q=>DirectTrayMath.CutStation(frame,c,false,q.Item1,q.Item2));
                t1=pts.Max(q=>DirectTrayMath.CutStation(frame,c,true,q.Item1,q.Item2));}
            // Floor across the full width, then one wall of thickness th on each side, from the
            // floor top up to hi.
            var solids=new List<Box>{
                new(t0,t1,-x,x,lo,lo+th),
                new(t0,t1,-x,-x+th,lo+th,hi),
                new(t0,t1,x-th,x,lo+th,hi)};
            var pockets=new List<Box>();var contacts=new List<Box>();
            foreach(var b in branches.Where(b=>b.MainRun==runIndex&&b.MainSegment==segment)){
                var attached=n.Runs[b.BranchRun].Profile;double width=TrayNetworkMath.BranchMouthWidth(n,b);
                double c0=b.Distance-width/2,c1=b.Distance+width/2;
                // A negative Side picks the wall at -x, any other value the wall at +x.
                double y0=b.Side<0?-x:x-th,y1=b.Side<0?-x+th:x;
                // Without an attachment, the pocket is narrowed by the incoming tray's thickness
                // at each end; with one, it keeps the full mouth width.
                double metal=b.Attachment is null?attached.ThicknessMm:0;
                // Keep a full reveal around a real incoming fitting.
                pockets.Add(new Box(c0+metal,c1-metal,y0,y1,lo+th,lo+(b.Attachment?.Product?.Parameters["FIT_H"]??attached.HeightMm)));
                // Contact slabs lie 1 mm outside the wall; faces that look into them are dropped,
                // so the joint to the branch tray stays open.
                double oy0=b.Side<0?-x-1:x,oy1=b.Side<0?-x:x+1;
                contacts.Add(new Box(c0,c1,oy0,oy1,lo,lo+attached.ThicknessMm));
                contacts.Add(new Box(c0,c0+attached.ThicknessMm,oy0,oy1,lo+attached.ThicknessMm,lo+attached.HeightMm));
                contacts.Add(new Box(c1-attached.ThicknessMm,c1,oy0,oy1,lo+attached.ThicknessMm,lo+attached.HeightMm));}
            // On the first straight of a run that branches off another, contacts just before
            // station 0 open the start face where it meets the parent profile.
            if(segment==0)foreach(var parent in branches.Where(b=>b.BranchRun==runIndex&&b.Attachment is null)){
                var parentProfile=n.Runs[parent.MainRun].Profile;
                contacts.Add(new Box(-1,0,-x,x,lo,lo+parentProfile.ThicknessMm));
                contacts.Add(new Box(-1,0,-x,-x+th,lo+parentProfile.ThicknessMm,lo+parentProfile.HeightMm));
                contacts.Add(new Box(-1,0,x-th,x,lo+parentProfile.ThicknessMm,lo+parentProfile.HeightMm));}
            var faces=new List<TrayPreviewFace>();AddBoundary(frame,solids,pockets,contacts,faces);
            if(cuts is {} mitre){
                faces=WireBasketGeometry.Clip(faces,new WireBasketGeometry.CutPlane(frame.Start,mitre.StartNormal));
                // The end normal is negated so the two planes face opposite ways along the
                // segment.
                faces=WireBasketGeometry.Clip(faces,new WireBasketGeometry.CutPlane(frame.Start+frame.X*frame.Length,-mitre.EndNormal));
            }
            r.AddRange(faces);}
        if(!onlySegment.HasValue)r.AddRange(TrayRoutePreviewMesh.Build(p,new DirectTrayPlan(System.Array.Empty<TrayDisplayFrame>(),plan.Bends,plan.BendParts,null,null),TrayGraphicsMode.Detailed));
        if(r.Count>150000)throw new System.IO.InvalidDataException("The sheet Branch exceeds the interactive mesh budget. Split the assembly.");
        return r;}

    /// <summary>
    /// Local coordinates: X is station, Y is across the width, Z is height; Contains widens each
    /// side by Eps.
    /// </summary>
    readonly record struct Box(double X0,double X1,double Y0,double Y1,double Z0,double Z1)
    {internal bool Contains(double x,double y,double z)=>x>X0-Eps&&x<X1+Eps&&y>Y0-Eps&&y<Y1+Eps&&z>Z0-Eps&&z<Z1+Eps;}
    /// <summary>Builds exterior faces from the exact set-difference of all sheet boxes.</summary>
    static void AddBoundary(TrayDisplayFrame frame,IReadOnlyList<Box> solids,IReadOnlyList<Box> cuts,IReadOnlyList<Box> contacts,List<TrayPreviewFace> result)
    {
        bool[,,] filled;
        var all=solids.Concat(cuts).Concat(contacts).ToArray();
        // Grid lines are every box bound, clamped to the solids' extent, with duplicates removed
        // and sorted, so no cell straddles a box edge.
        double[] Axis(System.Func<Box,double> lo,System.Func<Box,double> hi,double min,double max)=>
            all.SelectMany(b=>new[]{Math.Clamp(lo(b),min,max),Math.Clamp(hi(b),min,max)}).Distinct().OrderBy(q=>q).ToArray();
        var xs=Axis(b=>b.X0,b=>b.X1,solids.Min(b=>b.X0),solids.Max(b=>b.X1));
        var ys=Axis(b=>b.Y0,b=>b.Y1,solids.Min(b=>b.Y0),solids.Max(b=>b.Y1));
        var zs=Axis(b=>b.Z0,b=>b.Z1,solids.Min(b=>b.Z0),solids.Max(b=>b.Z1));
        void Face(int r,int s,int t,TrayDisplayVector a,TrayDisplayVector b,TrayDisplayVector c,TrayDisplayVector d)
        {
            // A face between two filled cells is interior and skipped; a neighbour off the grid
            // counts as empty.
            if(r>=0&&r<xs.Length-1&&s>=0&&s<ys.Length-1&&t>=0&&t<zs.Length-1&&filled[r,s,t])return;
            // The normal comes from the corner winding; a point 1e-5 outside is tested against the
            // contacts.
            var mid=(a+b+c+d)/4;var normal=(b-a).Cross(c-b).Unit();var outside=mid+normal*1e-5;
            if(contacts.Any(box=>box.Contains(outside.X,outside.Y,outside.Z)))return;
            result.Add(new(Map(a),Map(b),Map(c),Map(d)));
            if(result.Count>150000)throw new System.IO.InvalidDataException("The sheet Branch exceeds the interactive mesh budget. Split the assembly.");
        }
        // Checked in long before allocation, so a large grid cannot overflow the product.
        if((long)(xs.Length-1)*(ys.Length-1)*(zs.Length-1)>1000000)throw new System.IO.InvalidDataException("Too many sheet Branch subdivisions. Split the assembly.");
        filled=new bool[xs.Length-1,ys.Length-1,zs.Length-1];
        for(int r=0;r<xs.Length-1;r++)for(int s=0;s<ys.Length-1;s++)for(int t=0;t<zs.Length-1;t++){
            double x=(xs[r]+xs[r+1])/2,y=(ys[s]+ys[s+1])/2,z=(zs[t]+zs[t+1])/2;
            // A cell is solid when its centre is in some solid box and in no pocket box.
            filled[r,s,t]=solids.Any(b=>b.Contains(x,y,z))&&!cuts.Any(b=>b.Contains(x,y,z));
        }
        TrayDisplayVector Map(TrayDisplayVector p)=>frame.Start+frame.X*p.X+frame.Y*p.Y+frame.Z*p.Z;
        for(int r=0;r<xs.Length-1;r++)for(int s=0;s<ys.Length-1;s++)for(int t=0;t<zs.Length-1;t++)
        {
            if(!filled[r,s,t])continue;
            double x0=xs[r],x1=xs[r+1],y0=ys[s],y1=ys[s+1],z0=zs[t],z1=zs[t+1];
            // The corners are wound so that each face normal points toward the neighbour cell; for
            // the -X face, (0,0,dz)×(0,dy,0) gives -X.
            Face(r-1,s,t,new(x0,y0,z0),new(x0,y0,z1),new(x0,y1,z1),new(x0,y1,z0));
            Face(r+1,s,t,new(x1,y0,z0),new(x1,y1,z0),new(x1,y1,z1),new(x1,y0,z1));
            Face(r,s-1,t,new(x0,y0,z0),new(x1,y0,z0),new(x1,y0,z1),new(x0,y0,z1));
            Face(r,s+1,t,new(x0,y1,z0),new(x0,y1,z1),new(x1,y1,z1),new(x1,y1,z0));
            Face(r,s,t-1,new(x0,y0,z0),new(x0,y1,z0),new(x1,y1,z0),new(x1,y0,z0));
            Face(r,s,t+1,new(x0,y0,z1),new(x1,y0,z1),new(x1,y1,z1),new(x0,y1,z1));}
    }
}
