/*
 * Turns a renderer's native preview result into a frozen WPF 3D model. Build validates the result,
 * converts each mesh with BuildShadedMesh into smooth-shaded geometry in one grey material, and
 * then appends orange port markers from BuildPorts, sized to the surfaces' bounds. BuildShadedMesh
 * merges corners that share a position and have a similar face normal into one vertex, so curved
 * surfaces shade smoothly while creases stay sharp. TransparentSurfaces reuses the built surface
 * geometry under a translucent material, and AddMarker draws each port as a ring with a cone
 * pointing along its direction. Every returned group is frozen, so it cannot be modified
 * afterwards.
 */
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using SpecEditorPreview.Protocol;

namespace SpecEditorPreview.Native;

internal static class NativeSceneBuilder
{
    internal static Model3DGroup Build(NativePreviewResult result,bool showPorts)
    {
        // The ports pattern also rejects a null array, while an empty one passes. The mesh count
        // must be between 1 and 10,000.
        if(!result.Success||result.Units!="mm"||result.Meshes is not {Length:>0 and <=10_000}||result.Ports is not {Length:<=100})
            throw new InvalidDataException("Native geometry, millimetre units and valid port data are required.");
        var model=new Model3DGroup();
        var surface=new DiffuseMaterial(new SolidColorBrush(Color.FromRgb(173,173,173)));
        // The total runs across all meshes, so the two-million cap applies to the whole result,
        // and it is checked before the current mesh is built.
        long triangles=0;
        foreach(var part in result.Meshes)
        {
            if(part.Positions is null||part.Triangles is null||part.Positions.Length%3!=0||part.Triangles.Length%3!=0)
                throw new InvalidDataException("Malformed native mesh.");
            triangles+=part.Triangles.Length/3;
            if(triangles>2_000_000) throw new InvalidDataException("Native mesh exceeds two million triangles.");
            var geometry=BuildShadedMesh(part);
            // A mesh whose triangles are all degenerate yields no indices and is dropped rather
            // than added empty.
            if(geometry.TriangleIndices.Count>0)
                model.Children.Add(new GeometryModel3D(geometry,surface){BackMaterial=surface});
        }
        if(model.Children.Count==0) throw new InvalidDataException("The renderer supplied no visible triangles.");
        // model.Bounds is taken before the markers are added, so marker size follows the surfaces
        // only. Ports are validated even when showPorts is false.
        foreach(var marker in BuildPorts(result,model.Bounds,showPorts).Children)
            model.Children.Add(marker);
        model.Freeze();
        return model;
    }

    static MeshGeometry3D BuildShadedMesh(PreviewMesh part)
    {
        var vertices=new Point3D[part.Positions.Length/3];
        for(int vertex=0;vertex<vertices.Length;vertex++)
        {
            int offset=vertex*3;
            var candidate=new Point3D(part.Positions[offset],part.Positions[offset+1],part.Positions[offset+2]);
            // The check is written as a negated less-than so that NaN, whose comparisons are all
            // false, is rejected along with infinities and any coordinate of magnitude 1e9 or
            // more.
            if(!(Math.Abs(candidate.X)<1e9)||!(Math.Abs(candidate.Y)<1e9)||!(Math.Abs(candidate.Z)<1e9))
                throw new InvalidDataException("Nonfinite or out-of-range native geometry.");
            vertices[vertex]=candidate;
        }

        // heads maps each distinct position to the newest output vertex created there, and each
        // group's Next links to the previous group at the same position, giving one list per
        // position.
        var heads=new Dictionary<Point3D,int>();
        var groups=new List<(Vector3D Normal,int Next)>();
        var normals=new List<Vector3D>();
        var positions=new Point3DCollection();
        var indices=new Int32Collection(part.Triangles.Length);
        Point3D Vertex(int index)
        {
            // The unsigned cast makes negative indices fail the same bounds test.
            if((uint)index>=(uint)vertices.Length) throw new InvalidDataException("Native triangle references an absent vertex.");
            return vertices[index];
        }
        void AddCorner(Point3D point,Vector3D normal,double weight)
        {
            int head=heads.GetValueOrDefault(point,-1);
            int group=head;
            // A corner joins the first group whose founding face normal has a dot product of at
            // least NativeEdgeBuilder.CreaseCosine with this face's normal. Otherwise it starts a
            // new output vertex at the same point, which keeps a hard edge.
            while(group>=0&&Vector3D.DotProduct(groups[group].Normal,normal)<NativeEdgeBuilder.CreaseCosine)
                group=groups[group].Next;
            if(group<0)
            {
                group=groups.Count;
                groups.Add((normal,head));
                heads[point]=group;
                positions.Add(point);
                normals.Add(default);
            }
            // Normals accumulate weighted by the corner angle and are normalised only at the end.
            normals[group]+=weight*normal;
            indices.Add(group);
        }

        for(int triangle=0;triangle<part.Triangles.Length;triangle+=3)
        {
            var a=Vertex(part.Triangles[triangle]);
            var b=Vertex(part.Triangles[triangle+1]);
            var c=Vertex(part.Triangles[triangle+2]);
            var face=Vector3D.CrossProduct(b-a,c-a);
            double length=face.Length;
            // Degenerate triangles are skipped, but their indices have already been checked by
            // Vertex.
            if(length==0) continue;
            face/=length;
            // atan2 of the cross length and the dot product gives the interior angle at each
            // corner. For a=(0,0,0), b=(1,0,0) and c=(0,1,0), the weights are π/2, π/4 and π/4.
            double wa=Math.Atan2(length,Vector3D.DotProduct(b-a,c-a));
            double wb=Math.Atan2(length,Vector3D.DotProduct(a-b,c-b));
            double wc=Math.Atan2(length,Vector3D.DotProduct(a-c,b-c));
            AddCorner(a,face,wa);
            AddCorner(b,face,wb);
            AddCorner(c,face,wc);
        }
        var averaged=new Vector3DCollection(normals.Count);
        foreach(var normal in normals)
        {
            var copy=normal;
            // A zero sum is left as zero instead of being normalised to NaN.
            if(copy.LengthSquared>0) copy.Normalize();
            averaged.Add(copy);
        }
        return new MeshGeometry3D{Positions=positions,Normals=averaged,TriangleIndices=indices};
    }

    internal static Model3DGroup TransparentSurfaces(Model3DGroup surfaces)
    {
        var transparent=new DiffuseMaterial(new SolidColorBrush(Color.FromArgb(70,173,173,173)));
        var overlay=new Model3DGroup();
        // The explicit cast needs every child to be a GeometryModel3D, as Build produces. The same
        // geometry object is passed to the overlay, and alpha 70 of 255 makes it mostly
        // see-through.
        foreach(GeometryModel3D surface in surfaces.Children)
            overlay.Children.Add(new GeometryModel3D(surface.Geometry,transparent){BackMaterial=transparent});
        overlay.Freeze();
        return overlay;
    }

    internal static Model3DGroup BuildPorts(NativePreviewResult result,Rect3D bounds,bool showPorts=true)
    {
        var group=new Model3DGroup();
        // Marker size is 2.5% of the largest bounds dimension, with a floor of 0.2. Bounds of
        // 400×100×50 give 10.
        double size=Math.Max(0.2,Math.Max(bounds.SizeX,Math.Max(bounds.SizeY,bounds.SizeZ))*0.025);
        foreach(var port in result.Ports)
        {
            if(port.Position is not {Length:3}||port.Direction is not {Length:3}||
                !port.Position.Concat(port.Direction).All(double.IsFinite))
                throw new InvalidDataException("Invalid native port coordinates.");
            var direction=new Vector3D(port.Direction[0],port.Direction[1],port.Direction[2]);
            if(direction.Length<1e-12) throw new InvalidDataException("Native port has no direction.");
            if(!showPorts) continue;
            direction.Normalize();
            var origin=new Point3D(port.Position[0],port.Position[1],port.Position[2]);
            AddMarker(group,origin,direction,size);
        }
        group.Freeze();
        return group;
    }

    static void AddMarker(Model3DGroup group,Point3D point,Vector3D direction,double size)
    {
        // Crossing with Z, or with Y when the direction lies nearly along Z, keeps the cross
        // product away from zero. side and across then span the plane perpendicular to the
        // direction.
        var side=Vector3D.CrossProduct(direction,Math.Abs(direction.Z)<.9?new Vector3D(0,0,1):new Vector3D(0,1,0));
        side.Normalize();
        var across=Vector3D.CrossProduct(direction,side);
        var mesh=new MeshGeometry3D();
        void Tri(Point3D a,Point3D b,Point3D c)
        {
            // Each triangle gets its own three positions, so no vertex is shared between
            // triangles.
            int first=mesh.Positions.Count;
            mesh.Positions.Add(a);mesh.Positions.Add(b);mesh.Positions.Add(c);
            mesh.TriangleIndices.Add(first);mesh.TriangleIndices.Add(first+1);mesh.TriangleIndices.Add(first+2);
        }
        // 24 steps of π/12 cover the full circle. In each step, two triangles build a flat ring
        // from 0.72 to 1 times size, and one builds a slice of a cone with its tip 3×size along
        // the direction and a base of radius 0.4×size at 1.5×size.
        for(int i=0;i<24;i++)
        {
            double a=i*Math.PI/12,b=(i+1)*Math.PI/12;
            var ao=(side*Math.Cos(a)+across*Math.Sin(a))*size;
            var bo=(side*Math.Cos(b)+across*Math.Sin(b))*size;
            Tri(point+ao,point+bo,point+bo*0.72);
            Tri(point+ao,point+bo*0.72,point+ao*0.72);
            Tri(point+direction*size*3,point+direction*size*1.5+ao*0.4,point+direction*size*1.5+bo*0.4);
        }
        var material=new DiffuseMaterial(new SolidColorBrush(Color.FromRgb(245,144,41)));
        group.Children.Add(new GeometryModel3D(mesh,material){BackMaterial=material});
    }
}
