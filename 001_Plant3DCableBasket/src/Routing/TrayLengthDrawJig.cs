/*
 * Lets the user drag along one straight of a tray route to change its length, previewing the
 * resized route as the cursor moves. The constructor plans the route, takes the chosen straight's
 * frame, and projects the grab point and the straight's axis into view space. Each Sampler call
 * projects the cursor's screen offset onto that axis, converts it to a physical length and
 * rebuilds the preview through the resize delegate. WorldDraw paints the current faces and, after
 * a failed resize, a red line to the proposed end. Callers read Result, Valid, Error, Input and
 * ManualInputRequested once the drag ends.
 */
using System;
using System.IO;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Geometry;
using Plant3DCableBasket.Display;

namespace Plant3DCableBasket.Routing;

internal sealed class TrayLengthDrawJig:DrawJig,IDisposable
{
 /// <summary>
 /// The preview starts from originalFaces and falls back to them whenever a resize throws, and
 /// previous holds the last cursor point so repeated samples can be skipped.
 /// </summary>
 private readonly DirectTrayRoute route;private readonly int index;private readonly Point3d grab;private readonly Matrix3d toView;private readonly Point3d screenGrab;private readonly Vector3d screenAxis;private readonly TrayDisplayFrame frame;private readonly Func<double,DirectTrayRoute> resize;private readonly System.Collections.Generic.IReadOnlyList<TrayPreviewFace> originalFaces;private readonly TrayPreviewGraphics graphics=new();private Point3d?previous;private TrayDisplayVector proposedEnd;
 internal DirectTrayRoute Result{get;private set;}
 internal bool Valid{get;private set;}
 internal string?Error{get;private set;}
 internal string?Input{get;private set;}
 internal bool ManualInputRequested{get;private set;}
 internal TrayLengthDrawJig(DirectTrayRoute route,int index,Point3d grab,Matrix3d toView,Func<double,DirectTrayRoute>?resize=null)
 {
  // Result starts as the unchanged route and is then replaced by resize at the current length, so
  // an unmoved drag already gives the delegate's output. Valid stays false until a sample
  // succeeds.
  this.route=Result=route;this.index=index;this.grab=grab;this.toView=toView;var plan=DirectTrayMath.Plan(route);frame=plan.Straights[index];this.resize=resize??(length=>TrayRouteEditMath.SetStraightLength(route,index,length));Result=this.resize(frame.Length);
  proposedEnd=frame.Start+frame.X*frame.Length;
  screenGrab=grab.TransformBy(toView);screenAxis=new Vector3d(frame.X.X,frame.X.Y,frame.X.Z).TransformBy(toView);originalFaces=TrayNetworkGeometry.Build(Result);graphics.SetFaces(originalFaces);
 }
 protected override SamplerStatus Sampler(JigPrompts prompts)
 {
  // The drag is the primary interaction; a keyword keeps exact-value entry
  // available without giving up the visual preview.
  const string suffix="\nDrag to extend; click to accept, type a length or +/- change in ";
  var jo=new JigPromptPointOptions(suffix+TrayDrawingUnits.Active.Symbol+", or [Length] for manual input")
  {
   BasePoint=grab,UseBasePoint=true,Cursor=CursorType.NotSet,AppendKeywordsToMessage=false,
   UserInputControls=UserInputControls.Accept3dCoordinates|UserInputControls.AcceptOtherInputString
  };jo.Keywords.Add("Length");
  // Each drag starts without the text or keyword typed at an earlier one.
  Input=null;ManualInputRequested=false;
  var p=prompts.AcquirePoint(jo);
  // Typed text that is not a point cancels the jig and is passed back through Input for the caller
  // to parse.
  if(p.Status==PromptStatus.Other){Input=p.StringResult;return SamplerStatus.Cancel;}
  // The Length keyword only sets a flag, and the caller runs the manual entry.
  if(p.Status==PromptStatus.Keyword&&p.StringResult=="Length"){ManualInputRequested=true;return SamplerStatus.Cancel;}
  if(p.Status==PromptStatus.Keyword){Input=p.StringResult;return SamplerStatus.Cancel;}
  if(p.Status!=PromptStatus.OK)return SamplerStatus.Cancel;
  // A cursor move under 1e-7 keeps the current preview, so the mesh is not rebuilt for the same
  // point.
  if(previous.HasValue&&previous.Value.DistanceTo(p.Value)<1e-7)return SamplerStatus.NoChange;
  previous=p.Value;
  try
  {
   var screen=p.Value.TransformBy(toView);double old=frame.Length;
   TrayUnitScale units=TrayDrawingUnits.Active;
   // Only the screen X/Y of the drag is projected onto the straight's screen axis, so on-screen
   // movement across the straight adds nothing. The delta is converted to physical units before it
   // is added to the starting length.
   double length=old+units.ToPhysical(TrayRouteEditMath.ProjectDragDelta(screen.X-screenGrab.X,screen.Y-screenGrab.Y,screenAxis.X,screenAxis.Y));
   proposedEnd=frame.Start+frame.X*length;
   // If resize throws, Result keeps the last valid preview, Valid turns false and the original
   // faces are shown again.
   var preview=resize(length);graphics.SetFaces(TrayNetworkGeometry.Build(preview));Result=preview;Valid=true;Error=null;
  }
  catch(Exception ex)when(ex is ArgumentException or InvalidDataException){Valid=false;Error=ex.Message;graphics.SetFaces(originalFaces);}
  return SamplerStatus.OK;
 }
 protected override bool WorldDraw(WorldDraw draw)
 {
  graphics.Draw(draw,3);
  // An uncleared straight is explicit guidance, never an invented route.
  if(!Valid&&Error!=null){draw.SubEntityTraits.Color=1;draw.Geometry.WorldLine(P(frame.Start),P(proposedEnd));}
  return true;
 }
 public void Dispose()=>graphics.Dispose();
 private static Point3d P(TrayDisplayVector p)=>TrayDrawingUnits.ToDrawing(p);
}
