/*
 * Builds the quad faces used to preview tray junction fittings (tees, crosses and reducers) and
 * places them through the junction's Point mapping. Build picks one geometry source: sheet-tray
 * fittings, overlapping stock straights, ladder fittings, or the local generators chosen by
 * junction kind. Each local generator checks the two sections with Profiles, validates its
 * dimensions, then branches to solid-tray or wire-basket geometry; bad input throws
 * InvalidDataException. Solid trays are made from boxes, sloped quad prisms or walls traced along
 * a plan outline; baskets are made from tubes that WireBasketGeometry sweeps along station lists.
 * Tees and crosses centre the main run on the origin along X with branches along Y, while reducers
 * run from X=0 to the length and shift the outlet by the offset in Y.
 */
namespace Plant3DCableBasket.Routing;

using Plant3DCableBasket.Display;

internal static class TrayJunctionGeometry{
/// <summary>
/// Every path maps all four corners of each local face through junction.Point, so the generators
/// below only ever work in the fitting's local frame.
/// </summary>
internal static IReadOnlyList<TrayPreviewFace>Build(TrayJunction junction){
junction.Validate();
var d=junction.Definition;
// A sheet-tray product with a positive radius takes its faces from the sheet-tray fitting
// generator, and the local generators are skipped.
if(d.Part.Product is{ModelId:"SheetTray"}&&d.Radius>0){
return[..SheetTrayFittingGeometry.Junction(d,TrayGraphicsMode.Detailed).Select(f=>new TrayPreviewFace(junction.Point(f.A),junction.Point(f.B),junction.Point(f.C),junction.Point(f.D)))];
}
// With StraightOverlap set, the junction is drawn as the meshes of its stock straights joined
// together, each one planned by DirectTrayMath.
if(d.StraightOverlap){
return[..d.StockStraights().SelectMany(run=>TrayRoutePreviewMesh.Build(run.Profile,DirectTrayMath.Plan(run),TrayGraphicsMode.Detailed)).Select(f=>new TrayPreviewFace(junction.Point(f.A),junction.Point(f.B),junction.Point(f.C),junction.Point(f.D)))];
}

IReadOnlyList<TrayPreviewFace>local;
// Ladder inlets use the ladder fitting generator. A tee throws when its branch profile is null,
// and any kind other than tee, cross or reducer throws.
if(d.InletProfile.Ladder is not null){local=CableLadderFittingGeometry.Junction(d);}
else{local=d.Kind switch{
    TrayJunctionKind.Tee=>Tee(d.InletProfile,d.BranchProfile??throw new InvalidDataException("Tee branch profile is missing."),d.MainHalfLength,d.BranchReach,d.Radius),
    TrayJunctionKind.Cross=>Cross(d.InletProfile,d.BranchProfile,d.MainHalfLength,d.BranchReach,d.Radius),
    TrayJunctionKind.Reducer=>Reducer(d.InletProfile,d.OutletProfile,d.Length,d.Offset,d.Collar),
    _=>throw new InvalidDataException("Unsupported junction kind.")
};}
return[..local.Select(f=>new TrayPreviewFace(junction.Point(f.A),junction.Point(f.B),junction.Point(f.C),junction.Point(f.D)))];
}

/// <summary>
/// Validates a cross whose main run spans X in [-a, a] and whose side legs reach Y = ±b. Legs must
/// be finite and within 1e6 in magnitude, and each must reach past the other run's half width.
/// </summary>
internal static IReadOnlyList<TrayPreviewFace>Cross(TrayProfile main,TrayProfile branch,double a,double b,double radius){
Profiles(main,branch);
if(new[]{a,b,radius}.Any(v=>!double.IsFinite(v)||Math.Abs(v)>1e6)||branch.WidthMm>main.WidthMm||a<=branch.WidthMm/2||b<=main.WidthMm/2||radius<0)throw new InvalidDataException("A cross needs positive main and side legs and equal or narrower shared side ports.");
return main.Basket is null
 ? SimpleCross(main,branch,a,b)
 : BasketCross(main,branch,a,b,radius);
}

/// <summary>
/// Closed sections go to ClosedBranch. Open sections get a floor plate plus rims, and sections that
/// are neither open nor closed get a solid block of full height.
/// </summary>
private static IReadOnlyList<TrayPreviewFace>SimpleCross(TrayProfile main,TrayProfile branch,double a,double b){
static TrayDisplayVector Z(TrayDisplayVector v,double z)=>new(v.X,v.Y,z);
if(main.Closed)return ClosedBranch(main,branch,a,b,true);
// high0 is the top of the floor plate for open trays and the full height otherwise, so every wall
// face below stops at high0.
var c=main.WidthMm/2;var d=branch.WidthMm/2;var low=-main.HeightMm/2;var high=main.HeightMm/2;var t=main.ThicknessMm;var high0=main.Open?low+t:high;
var faces=new List<TrayPreviewFace>();
// The plus-shaped plan outline traced in twelve corners. Every third edge (indices 2, 5, 8 and 11)
// is a port end across a leg.
var p=new[]{
 new TrayDisplayVector(-a,-c,0),new TrayDisplayVector(-d,-c,0),new TrayDisplayVector(-d,-b,0),new TrayDisplayVector(d,-b,0),
 new TrayDisplayVector(d,-c,0),new TrayDisplayVector(a,-c,0),new TrayDisplayVector(a,c,0),new TrayDisplayVector(d,c,0),
 new TrayDisplayVector(d,b,0),new TrayDisplayVector(-d,b,0),new TrayDisplayVector(-d,c,0),new TrayDisplayVector(-a,c,0)};
// The floor is split into three rectangles, the main strip and two side strips, which meet at y =
// ±c without overlapping.
foreach(var r in new(double,double,double,double)[]{(-a,a,-c,c),(-d,d,-b,-c),(-d,d,c,b)}){
 faces.Add(new(new(r.Item1,r.Item3,low),new(r.Item1,r.Item4,low),new(r.Item2,r.Item4,low),new(r.Item2,r.Item3,low)));
 if(!main.Open)faces.Add(new(new(r.Item1,r.Item3,high0),new(r.Item2,r.Item3,high0),new(r.Item2,r.Item4,high0),new(r.Item1,r.Item4,high0)));
}
// For open trays the top of the floor is inset by t on the walled sides, so it meets the inner
// face of the rim walls.
if(main.Open)foreach(var r in new(double,double,double,double)[]{(-a,a,-c+t,c-t),(-d+t,d-t,-b,-c+t),(-d+t,d-t,c-t,b)})faces.Add(new(new(r.Item1,r.Item3,high0),new(r.Item2,r.Item3,high0),new(r.Item2,r.Item4,high0),new(r.Item1,r.Item4,high0)));
// outer is p moved inward by t on the walled sides, and its index order matches p, so outer[i]
// pairs with p[i].
var outer=new[]{new TrayDisplayVector(-a,-c+t,0),new TrayDisplayVector(-d+t,-c+t,0),new TrayDisplayVector(-d+t,-b,0),new TrayDisplayVector(d-t,-b,0),new TrayDisplayVector(d-t,-c+t,0),new TrayDisplayVector(a,-c+t,0),new TrayDisplayVector(a,c-t,0),new TrayDisplayVector(d-t,c-t,0),new TrayDisplayVector(d-t,b,0),new TrayDisplayVector(-d+t,b,0),new TrayDisplayVector(-d+t,c-t,0),new TrayDisplayVector(-a,c-t,0)};
for(var i=0;i<p.Length;i++){
 var j=(i+1)%p.Length;var a0=p[i];var b0=p[j];var o0=outer[i];var o1=outer[j];
 faces.Add(new(Z(a0,low),Z(b0,low),Z(b0,high0),Z(a0,high0)));
 // Port-end edges (i%3==2) get no rim. Each remaining L-shaped pair of edges gets an outer face,
 // an inner face and a top face for the rim.
 if(main.Open&&i%3!=2){
   faces.Add(new(Z(a0,high0),Z(b0,high0),Z(b0,high),Z(a0,high)));
   faces.Add(new(Z(o1,high0),Z(o0,high0),Z(o0,high),Z(o1,high)));
   faces.Add(new(Z(a0,high),Z(b0,high),Z(o1,high),Z(o0,high)));
   // Edges with i%3==0 start at a port and edges with i%3==1 end at one, so these faces close the
   // rim's cut end at that port. For example, edge 1 runs from (-d,-c) to (-d,-b) and is capped at
   // (-d,-b).
   if(i%3==0)faces.Add(new(Z(a0,high0),Z(a0,high),Z(o0,high),Z(o0,high0)));
   if(i%3==1)faces.Add(new(Z(b0,high0),Z(o1,high0),Z(o1,high),Z(b0,high)));
 }
}
return faces;
}

/// <summary>
/// Wire-basket cross. Side wires of both runs stop short of the crossing, quarter arcs of radius
/// radius join them at the four reentrant corners, and floor wires run straight through.
/// </summary>
private static IReadOnlyList<TrayPreviewFace>BasketCross(TrayProfile main,TrayProfile branchProfile,double a,double b,double radius){
var basket=main.Basket!;var d=basket.WireDiameterMm;var corner=basket.CornerRadiusMm;
// radius must exceed the wire diameter, and each leg must run past the opposite half width plus
// radius plus d, so the straight wires outside the arcs have positive length.
if(radius<=d||a<=branchProfile.WidthMm/2+radius+d||b<=main.WidthMm/2+radius+d)throw new InvalidDataException("The wire cross needs four straight legs beyond its reentrant radii.");
// main0 and branch0 are the half widths of the wire centrelines, and low and high are the Z levels
// of those centrelines.
var main0=(main.WidthMm-d)/2;var branch0=(branchProfile.WidthMm-d)/2;var low=(-main.HeightMm+d)/2;var high=(main.HeightMm-d)/2;
var faces=new List<TrayPreviewFace>();
// Despite its name, Arc draws a straight two-station tube from p to q, with +Z as the station
// normal.
void Arc(TrayDisplayVector p,TrayDisplayVector q)=>Tube(faces,new[]{new WireBasketGeometry.Station(p,(q-p).Unit(),new(0,0,1)),new WireBasketGeometry.Station(q,(q-p).Unit(),new(0,0,1))},d);
foreach(var point in WireBasketGeometry.Section(main)){
 // Main-section points above the floor become two runs, from ±(branch0+radius) out to ±a. Floor
 // points run the full span from -a to a.
 if(point.Z>low){foreach(var sx in new[]{-1,1})Arc(new(sx*(branch0+radius),point.Y,point.Z),new(sx*a,point.Y,point.Z));}
 else Arc(new(-a,point.Y,point.Z),new(a,point.Y,point.Z));
}
// Branch-section points are laid along Y by using their Y as X. Floor wires cross the whole span
// from -b to b, and side wires start at ±(main0+radius).
foreach(var point in WireBasketGeometry.Section(branchProfile))
 if(point.Z==low)Arc(new(point.Y,-b,point.Z),new(point.Y,b,point.Z));
 else foreach(var sy in new[]{-1,1})Arc(new(point.Y,sy*(main0+radius),point.Z),new(point.Y,sy*b,point.Z));
// One ring of four corner arcs is made per side-wire level, spaced by SidePitchMm from low+corner
// up to high.
foreach(var z in WireBasketGeometry.Spread(low+corner,high,basket.SidePitchMm))foreach(var sx in new[]{-1,1})foreach(var sy in new[]{-1,1}){
 var centre=new TrayDisplayVector(sx*(branch0+radius),sy*(main0+radius),z);
 // There are 19 stations over 90°, 5° apart. At angle 0 a station sits on the branch side wire at
 // x = sx*branch0, and at 90° it sits on the main side wire at y = sy*main0, so each arc joins the
 // wire ends left open above.
 Tube(faces,Enumerable.Range(0,19).Select(i=>{var angle=Math.PI/2*i/18;return new WireBasketGeometry.Station(centre+new TrayDisplayVector(-sx*radius*Math.Cos(angle),-sy*radius*Math.Sin(angle),0),new(sx*Math.Sin(angle),-sy*Math.Cos(angle),0),new(0,0,1));}).ToArray(),d);
}
// Cross-wire positions are measured along each leg from the end of the reentrant radius, which is
// why the offsets below add the half width plus radius.
var mainSpine=WireBasketGeometry.CrossCentres(a-branchProfile.WidthMm/2-radius,d,basket.CrossPitchMm,basket.EndClearanceMm);
var branchSpine=WireBasketGeometry.CrossCentres(b-main.WidthMm/2-radius,d,basket.CrossPitchMm,basket.EndClearanceMm);
// U-shaped cross wires are only made in detail mode. Branch ones are rotated a quarter turn, the
// section's Y becoming -X and the normal becoming +Y.
if(basket.Detail){
 foreach(var sx in new[]{-1,1}){
   foreach(var x in mainSpine)Tube(faces,WireBasketGeometry.USection(main).Select(s=>s with{Point=s.Point+new TrayDisplayVector(sx*(branchProfile.WidthMm/2+radius+x),0,0)}).ToArray(),d);
   foreach(var x in branchSpine)Tube(faces,WireBasketGeometry.USection(branchProfile).Select(s=>new WireBasketGeometry.Station(new(-s.Point.Y,sx*(main.WidthMm/2+radius+x),s.Point.Z),new(-s.Tangent.Y,0,s.Tangent.Z),new(0,1,0))).ToArray(),d);
 }
}
return faces;
}

/// <summary>
/// A tee's main run spans X in [-mainHalfLength, mainHalfLength], and its single branch runs along
/// +Y to branchReach.
/// </summary>
internal static IReadOnlyList<TrayPreviewFace>Tee(TrayProfile main,TrayProfile branch,double mainHalfLength,double branchReach,double cornerRadius){
Profiles(main,branch);
if(!double.IsFinite(mainHalfLength)||!double.IsFinite(branchReach)||!double.IsFinite(cornerRadius)||mainHalfLength<=branch.WidthMm/2||branchReach<=main.WidthMm/2||cornerRadius<0)throw new InvalidDataException("Tee dimensions do not leave three positive straight ports.");
// Only the solid tee limits the branch to the main width. The basket tee allows a wider branch.
if(main.Basket is null&&branch.WidthMm>main.WidthMm)throw new InvalidDataException("The native Simple Cabletray tee branch cannot exceed its main width.");
return main.Basket is null
 ? SimpleTee(main,branch,mainHalfLength,branchReach)
 : BasketTee(main,branch,mainHalfLength,branchReach,cornerRadius);
}

/// <summary>
/// The inlet starts at X=0 and the outlet ends at X=length, with its centreline shifted by offset
/// in Y. When collar is positive, straight collars of that length sit at both ends.
/// </summary>
internal static IReadOnlyList<TrayPreviewFace>Reducer(TrayProfile inlet,TrayProfile outlet,double length,double offset,double collar){
Profiles(inlet,outlet);
if(new[]{length,offset,collar}.Any(v=>!double.IsFinite(v))||length<=2*collar||collar<0||inlet.WidthMm==outlet.WidthMm)throw new InvalidDataException("Reducer requires differing widths and a positive taper between collars.");
return inlet.Basket is null
 ? SimpleReducer(inlet,outlet,length,offset,collar)
 : BasketReducer(inlet,outlet,length,offset,collar);
}
/// <summary>
/// Every local generator starts here, so later code can read height, thickness, Open, Closed and
/// Basket from either section alike.
/// </summary>
private static void Profiles(TrayProfile inlet,TrayProfile outlet){
inlet.Validate();outlet.Validate();
if(inlet.Ladder is not null||outlet.Ladder is not null)throw new InvalidDataException("Cable ladder junctions require a verified fitting model.");
// Basket settings must compare equal too, so basket code can take every wire parameter from the
// first section alone.
if(inlet.HeightMm!=outlet.HeightMm||inlet.Open!=outlet.Open||inlet.ThicknessMm!=outlet.ThicknessMm||inlet.Basket!=outlet.Basket||inlet.Closed!=outlet.Closed)throw new InvalidDataException("Junction sections must share height, physical type and wall/wire parameters.");
}
/// <summary>
/// Solid tee built from boxes. For open trays the near main wall is split into two pieces, leaving
/// a gap at the branch mouth.
/// </summary>
private static IReadOnlyList<TrayPreviewFace>SimpleTee(TrayProfile main,TrayProfile branch,double a,double b){
if(main.Closed)return ClosedBranch(main,branch,a,b,false);
var faces=new List<TrayPreviewFace>();
var mainHalf=main.WidthMm/2;var branchHalf=branch.WidthMm/2;var low=-main.HeightMm/2;var high=main.HeightMm/2;var t=main.ThicknessMm;
// The floor is a plate of thickness t for open trays and a full-height block otherwise. The branch
// box starts at y = mainHalf so the two do not overlap.
Box(faces,-a,a,-mainHalf,mainHalf,low,main.Open?low+t:high);Box(faces,-branchHalf,branchHalf,mainHalf,b,low,main.Open?low+t:high);
// The walls sit between low+t and high, and the branch walls start at mainHalf-t so they meet the
// split main wall at its inner face.
if(main.Open){Box(faces,-a,a,-mainHalf,-mainHalf+t,low+t,high);Box(faces,-a,-branchHalf,mainHalf-t,mainHalf,low+t,high);Box(faces,branchHalf,a,mainHalf-t,mainHalf,low+t,high);Box(faces,-branchHalf,-branchHalf+t,mainHalf-t,b,low+t,high);Box(faces,branchHalf-t,branchHalf,mainHalf-t,b,low+t,high);}
return faces;
}
/// <summary>
/// Solid reducer. A floor, walls and lid are tapered between the collars, and straight collar boxes
/// sit at each end.
/// </summary>
private static IReadOnlyList<TrayPreviewFace>SimpleReducer(TrayProfile inlet,TrayProfile outlet,double length,double offset,double c){
var faces=new List<TrayPreviewFace>();
var inletHalf=inlet.WidthMm/2;var outletHalf=outlet.WidthMm/2;var low=-inlet.HeightMm/2;var high=inlet.HeightMm/2;
// e is the length of the tapered part, and top drops by t when a closed lid takes up the upper
// layer.
var t=inlet.ThicknessMm;var e=length-2*c;
var top=inlet.Closed?high-t:high;
void Collar(double x0,double x1,double centre,double half){
 Box(faces,x0,x1,centre-half,centre+half,low,inlet.Open?low+t:high);
 if(inlet.Open){Box(faces,x0,x1,centre-half,centre-half+t,low+t,top);Box(faces,x0,x1,centre+half-t,centre+half,low+t,top);}
 if(inlet.Closed)Box(faces,x0,x1,centre-half,centre+half,high-t,high);
}
// m and n are the plan slopes of the lower and upper side edges over the taper. Example: widths
// 300→200, offset 0, length 200 and collar 50 give e=100, m=0.5 and n=-0.5.
var m=(offset-(outletHalf-inletHalf))/e;var n=(offset+(outletHalf-inletHalf))/e;
// A small tolerance above 1 lets an edge at exactly 45° pass.
if(Math.Max(Math.Abs(m),Math.Abs(n))>1.000000001)throw new InvalidDataException("The native tray reducer side angle cannot exceed 45 degrees.");
// A wall of normal thickness t on slope m takes up t*sqrt(1+m²) in Y. With t=2 and m=0.5 that is
// about 2.236.
var startInset=t*Math.Sqrt(1+m*m);var endInset=t*Math.Sqrt(1+n*n);
// Rejects sections where the two sloped walls together would fill the narrower end.
if(2*Math.Min(inletHalf,outletHalf)<=startInset+endInset)throw new InvalidDataException("The native reducer walls close the opening.");
// Floor of the taper: a quad from the inlet edges at x=c to the offset outlet edges at x=length-c.
QuadPrism(faces,new TrayDisplayVector(c,-inletHalf,0),new(length-c,offset-outletHalf,0),new(length-c,offset+outletHalf,0),new(c,inletHalf,0),low,inlet.Open?low+t:high);
if(inlet.Open){
 QuadPrism(faces,new(c,-inletHalf,0),new(length-c,offset-outletHalf,0),new(length-c,offset-outletHalf+startInset,0),new(c,-inletHalf+startInset,0),low+t,top);
 QuadPrism(faces,new(c,inletHalf-endInset,0),new(length-c,offset+outletHalf-endInset,0),new(length-c,offset+outletHalf,0),new(c,inletHalf,0),low+t,top);
}
if(inlet.Closed)QuadPrism(faces,new(c,-inletHalf,0),new(length-c,offset-outletHalf,0),new(length-c,offset+outletHalf,0),new(c,inletHalf,0),high-t,high);
// Collars are only added when c is positive, because QuadPrism throws on zero-length boxes.
if(c>0){
 Collar(0,c,0,inletHalf);
 Collar(length-c,length,offset,outletHalf);
}
return faces;
}

/// <summary>
/// Builds closed tray walls for a tee or a cross: outer and inner outlines traced in matching
/// order, caps top and bottom, and open rectangular frames at each port.
/// </summary>
private static IReadOnlyList<TrayPreviewFace>ClosedBranch(TrayProfile main,TrayProfile branch,double a,double b,bool cross){
static TrayDisplayVector Z(TrayDisplayVector v,double z)=>new(v.X,v.Y,z);
var mainHalf=main.WidthMm/2;var branchHalf=branch.WidthMm/2;var t=main.ThicknessMm;var low=-main.HeightMm/2;var high=main.HeightMm/2;
var outer=cross?new[]{new TrayDisplayVector(-a,-mainHalf,0),new TrayDisplayVector(-branchHalf,-mainHalf,0),new TrayDisplayVector(-branchHalf,-b,0),new TrayDisplayVector(branchHalf,-b,0),new TrayDisplayVector(branchHalf,-mainHalf,0),new TrayDisplayVector(a,-mainHalf,0),new TrayDisplayVector(a,mainHalf,0),new TrayDisplayVector(branchHalf,mainHalf,0),new TrayDisplayVector(branchHalf,b,0),new TrayDisplayVector(-branchHalf,b,0),new TrayDisplayVector(-branchHalf,mainHalf,0),new TrayDisplayVector(-a,mainHalf,0)}:new TrayDisplayVector[]{new(-a,-mainHalf,0),new(a,-mainHalf,0),new(a,mainHalf,0),new(branchHalf,mainHalf,0),new(branchHalf,b,0),new(-branchHalf,b,0),new(-branchHalf,mainHalf,0),new(-a,mainHalf,0)};
var inner=cross?new TrayDisplayVector[]{new(-a,-mainHalf+t,0),new(-branchHalf+t,-mainHalf+t,0),new(-branchHalf+t,-b,0),new(branchHalf-t,-b,0),new(branchHalf-t,-mainHalf+t,0),new(a,-mainHalf+t,0),new(a,mainHalf-t,0),new(branchHalf-t,mainHalf-t,0),new(branchHalf-t,b,0),new(-branchHalf+t,b,0),new(-branchHalf+t,mainHalf-t,0),new(-a,mainHalf-t,0)}:new TrayDisplayVector[]{new(-a,-mainHalf+t,0),new(a,-mainHalf+t,0),new(a,mainHalf-t,0),new(branchHalf-t,mainHalf-t,0),new(branchHalf-t,b,0),new(-branchHalf+t,b,0),new(-branchHalf+t,mainHalf-t,0),new(-a,mainHalf-t,0)};
// The indices of the port-end edges in the outline: three for a tee and four for a cross.
var outerCuts=cross?new HashSet<int>{2,5,8,11}:new HashSet<int>{1,4,7};
// caps cover the outer plan by leg, and holes cover the inner hollow, which is inset by t.
// Adjacent rectangles meet edge to edge.
var caps=new List<(double,double,double,double)>{(-a,a,-mainHalf,mainHalf),(-branchHalf,branchHalf,mainHalf,b)};
var holes=new List<(double,double,double,double)>{(-a,a,-mainHalf+t,mainHalf-t),(-branchHalf+t,branchHalf-t,mainHalf-t,b)};
if(cross){caps.Add((-branchHalf,branchHalf,-b,-mainHalf));holes.Add((-branchHalf+t,branchHalf-t,-b,-mainHalf+t));}
var faces=new List<TrayPreviewFace>();
// up=false reverses the corner order, flipping the face so it points down instead of up.
void Cap((double,double,double,double)r,double z,bool up){
 var f=new TrayPreviewFace(new(r.Item1,r.Item3,z),new(r.Item2,r.Item3,z),new(r.Item2,r.Item4,z),new(r.Item1,r.Item4,z));
 faces.Add(up?f:new(f.D,f.C,f.B,f.A));
}
// Outer bottoms face down and outer tops face up. The hollow's floor faces up and its ceiling
// faces down, so all of them face away from solid material.
foreach(var r in caps){Cap(r,low,false);Cap(r,high,true);}
foreach(var r in holes){Cap(r,low+t,true);Cap(r,high-t,false);}
for(var i=0;i<outer.Length;i++){
 int j=(i+1)%outer.Length;var a0=outer[i];var b0=outer[j];var i0=inner[i];var i1=inner[j];
 // A port edge gets a rectangular ring with strips of thickness t, bottom, top and both ends,
 // leaving the hollow open. Other edges get a full outer wall and an inward-facing inner wall
 // between low+t and high-t.
 if(outerCuts.Contains(i)){
   faces.Add(new(Z(a0,low),Z(b0,low),Z(b0,low+t),Z(a0,low+t)));
   faces.Add(new(Z(a0,high-t),Z(b0,high-t),Z(b0,high),Z(a0,high)));
   faces.Add(new(Z(i0,low+t),Z(i0,high-t),Z(a0,high-t),Z(a0,low+t)));
   faces.Add(new(Z(b0,high-t),Z(i1,high-t),Z(i1,low+t),Z(b0,low+t)));
 }
 else{faces.Add(new(Z(a0,low),Z(b0,low),Z(b0,high),Z(a0,high)));faces.Add(new(Z(i1,low+t),Z(i0,low+t),Z(i0,high-t),Z(i1,high-t)));}
}
return faces;
}

/// <summary>
/// Basket tee. The main side wire facing the branch is split at the mouth, the branch side wires
/// start past the corner arcs, and the floor wires run through.
/// </summary>
private static IReadOnlyList<TrayPreviewFace>BasketTee(TrayProfile main,TrayProfile branchProfile,double a,double b,double radius){
var b0=main.Basket!;var d=b0.WireDiameterMm;var corner=b0.CornerRadiusMm;
var halfMain=(main.WidthMm-d)/2;var halfBranch=(branchProfile.WidthMm-d)/2;var low=(-main.HeightMm+d)/2;var high=(main.HeightMm-d)/2;
if(radius<=d||a<=branchProfile.WidthMm/2+radius+d||b<=main.WidthMm/2+radius+d)throw new InvalidDataException("The native basket tee has insufficient straight legs around its reentrant corners.");
var faces=new List<TrayPreviewFace>();
void Straight(TrayDisplayVector p,TrayDisplayVector q)=>Tube(faces,new[]{new WireBasketGeometry.Station(p,(q-p).Unit(),new(0,0,1)),new WireBasketGeometry.Station(q,(q-p).Unit(),new(0,0,1))},d);
// A main wire lies on the branch side when its Y equals halfMain within 1e-8. Such wires above the
// floor become two runs from ±a to ±(halfBranch+radius).
foreach(var point in WireBasketGeometry.Section(main))
 if(Math.Abs(point.Y-halfMain)<1e-8&&point.Z>low){foreach(var sx in new[]{-1,1})Straight(new(sx*a,point.Y,point.Z),new(sx*(halfBranch+radius),point.Y,point.Z));}
 else Straight(new(-a,point.Y,point.Z),new(a,point.Y,point.Z));
// Branch side wires above the floor start at halfMain+radius, where the corner arcs end, and all
// other branch wires start at the main centreline, y=0.
foreach(var s in WireBasketGeometry.Section(branchProfile))
 Straight(new(s.Y,Math.Abs(Math.Abs(s.Y)-halfBranch)<1e-8&&s.Z>low?halfMain+radius:0,s.Z),new(s.Y,b,s.Z));
// Starting at 1.5π for the left arc and π for the right arc sweeps each quarter turn
// counterclockwise from the main side wire to the branch side wire. For example, on the right it
// runs from (halfBranch, halfMain+radius) at π to (halfBranch+radius, halfMain) at 1.5π.
foreach(var z in WireBasketGeometry.Spread(low+corner,high,b0.SidePitchMm))foreach(var sx in new[]{-1,1}){
 var first=sx<0?1.5*Math.PI:Math.PI;var centre=new TrayDisplayVector(sx*(halfBranch+radius),halfMain+radius,z);
 Tube(faces,Enumerable.Range(0,19).Select(i=>{var a=first+Math.PI/2*i/18;return new WireBasketGeometry.Station(centre+new TrayDisplayVector(radius*Math.Cos(a),radius*Math.Sin(a),0),new(-Math.Sin(a),Math.Cos(a),0),new(0,0,1));}).ToArray(),d);
}
var mainSpine=WireBasketGeometry.CrossCentres(a-branchProfile.WidthMm/2-radius,d,b0.CrossPitchMm,b0.EndClearanceMm);
var branchSpine=WireBasketGeometry.CrossCentres(b-main.WidthMm/2-radius,d,b0.CrossPitchMm,b0.EndClearanceMm);
if(b0.Detail){
 foreach(var sx in new[]{-1,1})foreach(var x in mainSpine)Tube(faces,WireBasketGeometry.USection(main).Select(s=>s with{Point=s.Point+new TrayDisplayVector(sx*(branchProfile.WidthMm/2+radius+x),0,0)}).ToArray(),d);
 foreach(var x in branchSpine)Tube(faces,WireBasketGeometry.USection(branchProfile).Select(s=>new WireBasketGeometry.Station(new(-s.Point.Y,main.WidthMm/2+radius+x,s.Point.Z),new(-s.Tangent.Y,0,s.Tangent.Z),new(0,1,0))).ToArray(),d);
 // In detail mode, extra floor wires at BottomPitchMm spacing across the branch width run in Y
 // from the far main wall up to the end of the corner arcs.
 foreach(var y in WireBasketGeometry.Spread(-halfBranch+corner,halfBranch-corner,b0.BottomPitchMm))Straight(new(y,-halfMain+corner,low),new(y,halfMain+radius,low));
}
return faces;
}

/// <summary>
/// Basket reducer. Floor and side wires run straight from the inlet at X=0 to the offset outlet,
/// and detail mode adds U-shaped cross wires sized to the local width.
/// </summary>
private static IReadOnlyList<TrayPreviewFace>BasketReducer(TrayProfile inlet,TrayProfile outlet,double length,double offset,double collar){
var basket=inlet.Basket!;var d=basket.WireDiameterMm;var corner=basket.CornerRadiusMm;
if(collar!=0)throw new InvalidDataException("The native wire basket reducer has no collar parameter.");
var wide=inlet.WidthMm;var narrow=outlet.WidthMm;var low=(-inlet.HeightMm+d)/2;var high=(inlet.HeightMm-d)/2;
// This is the steepest side-edge slope in plan, taken over both edges.
var sideSlope=Math.Max(Math.Abs(offset+(narrow-wide)/2),Math.Abs(offset-(narrow-wide)/2))/length;
// Rejects slopes above 2 and ends where the narrower width, less the wire's slope allowance,
// leaves no room for two corner radii and a wire.
if(sideSlope>2||Math.Min(wide,narrow)-d*sideSlope<=2*corner+d)throw new InvalidDataException("The native basket transition is too steep or narrow.");
var faces=new List<TrayPreviewFace>();
// Runs a wire straight from (0,y0,z) to (length,y1,z), passing clip=true to AppendTube.
void Longitudinal(double y0,double y1,double z){
 var q=new TrayDisplayVector(length,y1-y0,0).Unit();
 Tube(faces,new[]{new WireBasketGeometry.Station(new(0,y0,z),q,new(0,0,1)),new WireBasketGeometry.Station(new(length,y1,z),q,new(0,0,1))},d,true);
}
// Example: widths 300/200, d=4, corner=10 and pitch 50 give ceil(276/50)=6, so seven floor wires
// are drawn at fractions -0.5 to 0.5 of each end's span.
var visibleCount=Math.Max(1,(int)Math.Ceiling((Math.Max(wide,narrow)-d-2*corner)/basket.BottomPitchMm));
for(var i=0;i<=visibleCount;i++){var lateral=i/(double)visibleCount-.5;Longitudinal(lateral*(wide-d-2*corner),offset+lateral*(narrow-d-2*corner),low);}
foreach(var sy in new[]{-1,1})foreach(var z in WireBasketGeometry.Spread(low+corner,high,basket.SidePitchMm)){
 var edgeOffset=offset+sy*(narrow-wide)/2;
 // The centreline inset measured along Y is d/2 scaled by the edge's slope factor, so a sloped
 // side wire stays within the edge.
 var edgeAngle=d/2*Math.Sqrt(1+Math.Pow(edgeOffset/length,2));
 Longitudinal(sy*(wide/2-edgeAngle),offset+sy*(narrow/2-edgeAngle),z);
}
// The spacing passed for cross wires is widened by the same slope factor used for the width check.
var spine=WireBasketGeometry.CrossCentres(length,d*Math.Sqrt(1+sideSlope*sideSlope),basket.CrossPitchMm,basket.EndClearanceMm);
// Each cross wire uses a copy of the inlet profile with its width interpolated linearly at x0,
// less d*sideSlope, and is centred on the offset centreline at that point.
if(basket.Detail)foreach(var x0 in spine){var width=wide+(narrow-wide)*x0/length-d*sideSlope;var profile=inlet with{WidthMm=width};Tube(faces,WireBasketGeometry.USection(profile).Select(s=>s with{Point=s.Point+new TrayDisplayVector(x0,offset*x0/length,0)}).ToArray(),d);}
return faces;
}
private static void Tube(List<TrayPreviewFace>faces,IReadOnlyList<WireBasketGeometry.Station>stations,double diameter,bool clip=false)=>WireBasketGeometry.AppendTube(faces,stations,diameter,clip);
private static void Box(List<TrayPreviewFace>faces,double x0,double x1,double y0,double y1,double z0,double z1)=>QuadPrism(faces,new(x0,y0,0),new(x1,y0,0),new(x1,y1,0),new(x0,y1,0),z0,z1);
/// <summary>
/// Extrudes a plan quad a,b,c,d between two Z levels into six faces: the bottom (reversed order),
/// the top, then one face per side edge.
/// </summary>
private static void QuadPrism(List<TrayPreviewFace>faces,TrayDisplayVector a,TrayDisplayVector b,TrayDisplayVector c,TrayDisplayVector d,double low,double high){
static TrayDisplayVector Z(TrayDisplayVector p,double z)=>new(p.X,p.Y,z);
// Throws when the height is not positive or when the edges meeting at corner a span almost no
// area.
if(high<=low||((b-a).Cross(d-a)).Length<1e-10)throw new InvalidDataException("A junction prism is degenerate.");
var a0=Z(a,low);var b0=Z(b,low);var c0=Z(c,low);var d0=Z(d,low);
var a1=Z(a,high);var b1=Z(b,high);var c1=Z(c,high);var d1=Z(d,high);
faces.Add(new(a0,d0,c0,b0));faces.Add(new(a1,b1,c1,d1));faces.Add(new(a0,b0,b1,a1));faces.Add(new(b0,c0,c1,b1));faces.Add(new(c0,d0,d1,c1));faces.Add(new(d0,a0,a1,d1));
}
}
