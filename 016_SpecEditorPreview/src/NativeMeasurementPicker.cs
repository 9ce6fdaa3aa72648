/*
 * Answers measurement picks against verified millimetre geometry from a native preview. The
 * constructor checks the result, keeps every non-degenerate triangle and its distinct corners, and
 * builds a bounding-box tree over the triangles. Pick turns the pointer into a camera ray, finds
 * the nearest surface hit through that tree and, depending on the snap mode, returns a face plane,
 * a surface point or the best port, vertex or feature-edge candidate near the pointer. Every snap
 * candidate except ports in Ports mode must pass a visibility ray test through the same tree.
 */
using System;using System.Collections.Generic;using System.IO;using System.Linq;using System.Text;using System.Windows;using System.Windows.Media.Media3D;using SpecEditorPreview.Protocol;namespace SpecEditorPreview.Native;
/// <summary>
/// The tree's nodes hold Start/Count ranges into this array, so the array's order after BuildNode
/// must not change.
/// </summary>
internal sealed class NativeMeasurementPicker{readonly Triangle[] triangles;readonly Node root;
 readonly NativeEdgeBuilder.Features features;readonly Point3D[] vertices;readonly PreviewPort[] ports;readonly double visibilityTolerance;
 internal NativeMeasurementPicker(NativePreviewResult result,NativeEdgeBuilder.Features preparedFeatures=null)
 {if(!result.Success||result.Units!="mm"||result.Meshes==null||result.Ports==null)throw new InvalidDataException("Measurement requires verified native geometry in millimetres.");
 // The tolerance scales with model size but has a floor, e.g. a 500 mm diagonal gives 5e-5 mm,
 // while a 0.1 mm diagonal still gets 1e-7.
 features=preparedFeatures??NativeEdgeBuilder.FindFeatures(result);visibilityTolerance=Math.Max(1e-7,features.Diagonal*1e-7);ports=result.Ports;
 if(ports.Length>100||ports.Any(p=>p.Position==null||p.Position.Length!=3||!p.Position.All(double.IsFinite)))throw new InvalidDataException("Invalid native measurement port positions.");
 // Triangles whose doubled area is at most 1e-12 mm² are dropped. The size limit is checked after
 // each add, so the throw comes at the 2,000,001st kept triangle.
 var list=new List<Triangle>();foreach(var m in result.Meshes){for(int i=0;i<m.Triangles.Length;i+=3){var a=P(m.Triangles[i],m);var b=P(m.Triangles[i+1],m);var c=P(m.Triangles[i+2],m);if(Vector3D.CrossProduct(b-a,c-a).LengthSquared>1e-24)list.Add(new(a,b,c));if(list.Count>2000000)throw new InvalidDataException("Measurement mesh exceeds two million triangles.");}}
 // Corners are deduplicated by exact coordinate equality, so nearly coincident corners stay
 // separate vertex candidates.
 if(list.Count==0)throw new InvalidDataException("No native triangles available for measurement.");triangles=list.ToArray();vertices=[..triangles.SelectMany(t=>new[]{t.A,t.B,t.C}).Distinct()];root=BuildNode(0,triangles.Length);}
 /// <summary>
 /// snapRadius is in the pointer's screen units. Hit leaves distance at infinity when nothing is
 /// struck. A hit that cannot be projected back, because it lies outside the near/far depth range,
 /// is treated as no surface.
 /// </summary>
 internal NativeMeasurementPick Pick(Point pointer,Size viewport,PerspectiveCamera camera,NativeMeasurementSnapMode mode=NativeMeasurementSnapMode.Automatic,bool includePorts=true,double snapRadius=12)
 {if(!Projection.TryCreate(viewport,camera,out var projection)||!double.IsFinite(pointer.X)||!double.IsFinite(pointer.Y))return null;var ray=projection.Ray(pointer);double distance=double.PositiveInfinity;int hit=-1;Hit(root,ray,ref distance,ref hit);Point3D? surface=double.IsFinite(distance)?ray.Origin+ray.Direction*distance:null;if(surface.HasValue&&!projection.Project(surface.Value,out _,out _))surface=null;
  // The normal follows the A, B, C winding of the hit triangle, so its sign depends on the mesh's
  // winding order.
  if(mode==NativeMeasurementSnapMode.FacePlanes)
  {if(!surface.HasValue||hit<0)return null;var t=triangles[hit];var normal=Vector3D.CrossProduct(t.B-t.A,t.C-t.A);normal.Normalize();return new(surface.Value,NativeMeasurementPickKind.FaceProxy,"Mesh face plane (approximate)",null,null,false,normal,[t.A,t.B,t.C]);}
  if(mode==NativeMeasurementSnapMode.Surface) {return surface.HasValue?new(surface.Value,NativeMeasurementPickKind.Surface,"Tessellated surface (approximate)",null,null,false,null):null;}
  var candidates=new List<(NativeMeasurementPick Pick,double ScreenDistance,int Priority)>();
  // Ports hidden by geometry are kept only in Ports mode, where they are labelled as behind the
  // surface. All other modes skip them.
  if(includePorts)foreach(var p in ports){Point3D point=new(p.Position[0],p.Position[1],p.Position[2]);if(!projection.Project(point,out var screenPoint,out _)||(screenPoint-pointer).Length>snapRadius)continue;bool behind=!Visible(point,projection);if(behind&&mode!=NativeMeasurementSnapMode.Ports)continue;candidates.Add((new(point,NativeMeasurementPickKind.PortCentre,"Native port "+p.Name+" centre"+(behind?" (behind surface)":""),null,null,behind),(screenPoint-pointer).Length,0));}
  if(mode!=NativeMeasurementSnapMode.Ports)
  {foreach(var vertex in vertices){if(!projection.Project(vertex,out var screen,out _)||(screen-pointer).Length>snapRadius||!Visible(vertex,projection))continue;candidates.Add((new(vertex,NativeMeasurementPickKind.PreciseVertex,"Mesh vertex (tessellated, approximate)",null,null,false),(screen-pointer).Length,1));}
   // The nearest point is found on the projected 2D segment, then mapped back to 3D with
   // perspective correction. With depths da=1, db=3 and screen fraction 0.5, clipFraction =
   // 0.5·1/(3·0.5+1·0.5) = 0.25, so the 3D point lies a quarter of the way from a.
   foreach(var edge in features.Edges){Point3D a=features.Points[edge.A],b=features.Points[edge.B];if(!projection.Project(a,out var sa,out var da)||!projection.Project(b,out var sb,out var db))continue;Vector segment=sb-sa;if(segment.LengthSquared<1e-12)continue;double fraction=Math.Clamp(Vector.Multiply(pointer-sa,segment)/segment.LengthSquared,0,1);if((sa+segment*fraction-pointer).Length>snapRadius)continue;double clipFraction=fraction*da/(db*(1-fraction)+da*fraction);Point3D point=a+(b-a)*clipFraction;if(Visible(point,projection))candidates.Add((new(point,NativeMeasurementPickKind.ApproximateEdge,"Mesh feature edge (tessellated, approximate)",a,b,false),(sa+segment*fraction-pointer).Length,2));}}
  // Priority wins before distance: any port in radius beats a nearer vertex, and any vertex beats
  // a nearer edge.
  if(candidates.Count>0)return candidates.OrderBy(c=>c.Priority).ThenBy(c=>c.ScreenDistance).First().Pick;
  // Ports mode never falls back to the surface hit.
  return mode!=NativeMeasurementSnapMode.Ports&&surface.HasValue?new(surface.Value,NativeMeasurementPickKind.Surface,"Tessellated surface (approximate)",null,null,false,null):null;
 }
 /// <summary>
 /// Returns false for an unusable camera or viewport, or a point outside the near/far depth range.
 /// </summary>
 internal static bool TryProject(Point3D point,Size viewport,PerspectiveCamera camera,out Point screen){screen=default;return Projection.TryCreate(viewport,camera,out var p)&&p.Project(point,out screen,out _);}
 /// <summary>
 /// A point is visible when no triangle is hit nearer than its own distance minus the tolerance, so
 /// the triangle it lies on does not hide it. A point at the camera position counts as hidden.
 /// </summary>
 bool Visible(Point3D point,Projection projection){var delta=point-projection.Position;double distance=delta.Length;if(distance<1e-12)return false;delta/=distance;double closest=double.PositiveInfinity;int hit=-1;double scale=Vector3D.DotProduct(delta,projection.Forward);Hit(root,new(projection.Position,delta,projection.Near/scale,projection.Far/scale),ref closest,ref hit);return closest>=distance-visibilityTolerance;}
 /// <summary>
 /// Leaves hold at most 12 triangles. Larger ranges are sorted in place by centroid along the box's
 /// longest axis and split at count/2, e.g. 25 becomes 12 and 13. Each child sorts only its own
 /// subrange.
 /// </summary>
 Node BuildNode(int start,int count){var bounds=Rect3D.Empty;for(int i=start;i<start+count;i++){bounds.Union(triangles[i].A);bounds.Union(triangles[i].B);bounds.Union(triangles[i].C);}if(count<=12)return new(bounds,start,count,null,null);int axis=bounds.SizeX>=bounds.SizeY&&bounds.SizeX>=bounds.SizeZ?0:bounds.SizeY>=bounds.SizeZ?1:2;Array.Sort(triangles,start,count,Comparer<Triangle>.Create((a,b)=>Coordinate(a.Centre,axis).CompareTo(Coordinate(b.Centre,axis))));int half=count/2;return new(bounds,start,count,BuildNode(start,half),BuildNode(start+half,count-half));}
 /// <summary>
 /// This is a ray–triangle test over the tree, where the current closest distance prunes boxes. The
 /// determinant cut, relative to edge lengths, rejects rays nearly parallel to the triangle. The
 /// small barycentric slack keeps hits that land exactly on shared edges.
 /// </summary>
 void Hit(Node node,Ray ray,ref double closest,ref int hitIndex){if(!BoxHit(node.Bounds,ray,closest))return;if(node.Left!=null&&node.Right!=null){Hit(node.Left,ray,ref closest,ref hitIndex);Hit(node.Right,ray,ref closest,ref hitIndex);return;}for(int i=node.Start;i<node.Start+node.Count;i++){var t=triangles[i];var edge1=t.B-t.A;var edge2=t.C-t.A;var h=Vector3D.CrossProduct(ray.Direction,edge2);double determinant=Vector3D.DotProduct(edge1,h);if(Math.Abs(determinant)<=1e-13*edge1.Length*edge2.Length)continue;var s=ray.Origin-t.A;double u=Vector3D.DotProduct(s,h)/determinant;if(u<-1e-10||u>1.0000000001)continue;var q=Vector3D.CrossProduct(s,edge1);double v=Vector3D.DotProduct(ray.Direction,q)/determinant;if(v<-1e-10||u+v>1.0000000001)continue;double d=Vector3D.DotProduct(edge2,q)/determinant;if(d<ray.MinimumDistance||d>ray.MaximumDistance)continue;if(d<closest){closest=d;hitIndex=i;}}}
 /// <summary>
 /// A slab test narrows the allowed ray interval axis by axis. A direction component below 1e-15 is
 /// treated as parallel, so the origin must already lie within that slab.
 /// </summary>
 static bool BoxHit(Rect3D bounds,Ray ray,double maximum)
 {double min=ray.MinimumDistance;maximum=Math.Min(maximum,ray.MaximumDistance);for(int axis=0;axis<3;axis++){double origin=Coordinate(ray.Origin,axis),direction=axis==0?ray.Direction.X:axis==1?ray.Direction.Y:ray.Direction.Z;double start=axis==0?bounds.X:axis==1?bounds.Y:bounds.Z,end=start+(axis==0?bounds.SizeX:axis==1?bounds.SizeY:bounds.SizeZ);if(Math.Abs(direction)<1e-15){if(origin<start||origin>end)return false;continue;}double a=(start-origin)/direction,b=(end-origin)/direction;min=Math.Max(min,Math.Min(a,b));maximum=Math.Min(maximum,Math.Max(a,b));if(min>maximum)return false;}return true;}
 static double Coordinate(Point3D p,int axis)=>axis==0?p.X:axis==1?p.Y:p.Z;
 /// <summary>
 /// Indices are validated against whole xyz triples, so a trailing partial triple is never read.
 /// </summary>
 private static Point3D P(int index,PreviewMesh mesh){if(index<0||index>=mesh.Positions.Length/3)throw new InvalidDataException("Invalid measurement triangle index.");return new(mesh.Positions[index*3],mesh.Positions[index*3+1],mesh.Positions[index*3+2]);}
 readonly record struct Triangle(Point3D A,Point3D B,Point3D C){internal Point3D Centre=>new((A.X+B.X+C.X)/3,(A.Y+B.Y+C.Y)/3,(A.Z+B.Z+C.Z)/3);}readonly record struct Ray(Point3D Origin,Vector3D Direction,double MinimumDistance,double MaximumDistance);
 private sealed record Node(Rect3D Bounds,int Start,int Count,Node Left=null,Node Right=null);
 /// <summary>
 /// Only an untransformed camera is accepted. FieldOfView is treated as horizontal, and the
 /// vertical extent follows from height/width. Ray divides Near/Far by the cosine to the forward
 /// axis so they bound perpendicular depth. Project inverts Ray, so a point straight ahead lands at
 /// the viewport centre.
 /// </summary>
 private readonly record struct Projection(Point3D Position,Vector3D Forward,Vector3D Right,Vector3D Up,Size Viewport,double TanHalfFieldOfView,double Near,double Far)
 {internal static bool TryCreate(Size viewport,PerspectiveCamera camera,out Projection projection){projection=default;if(!double.IsFinite(viewport.Width)||!double.IsFinite(viewport.Height)||viewport.Width<=0||viewport.Height<=0||camera.FieldOfView<=0||camera.FieldOfView>=180||!double.IsFinite(camera.FieldOfView)||!camera.Transform.Value.IsIdentity)return false;var lookDirection=camera.LookDirection;if(lookDirection.Length<1e-12)return false;lookDirection.Normalize();var right=Vector3D.CrossProduct(lookDirection,camera.UpDirection);if(right.Length<1e-12)return false;right.Normalize();var up=Vector3D.CrossProduct(right,lookDirection);projection=new(camera.Position,lookDirection,right,up,viewport,Math.Tan(camera.FieldOfView*Math.PI/360),camera.NearPlaneDistance,camera.FarPlaneDistance);return true;}internal Ray Ray(Point point){double x=(point.X*2/Viewport.Width-1)*TanHalfFieldOfView,y=(1-point.Y*2/Viewport.Height)*TanHalfFieldOfView*Viewport.Height/Viewport.Width;var direction=Forward+Right*x+Up*y;direction.Normalize();double scale=Vector3D.DotProduct(direction,Forward);return new(Position,direction,Near/scale,Far/scale);}internal bool Project(Point3D point,out Point screen,out double depth){var delta=point-Position;depth=Vector3D.DotProduct(delta,Forward);screen=default;if(!double.IsFinite(depth)||depth<=Math.Max(0,Near)||depth>=Far)return false;screen=new(Viewport.Width*.5*(1+Vector3D.DotProduct(delta,Right)/(depth*TanHalfFieldOfView)),Viewport.Height*.5-Vector3D.DotProduct(delta,Up)*Viewport.Width/(2*depth*TanHalfFieldOfView));return double.IsFinite(screen.X)&&double.IsFinite(screen.Y);}}
}
