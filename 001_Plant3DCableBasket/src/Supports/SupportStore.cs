/*
 * Stores each support as a block reference to its own block definition, with the placement saved
 * as JSON in an Xrecord on the definition's extension dictionary. Build makes the geometry and
 * metadata with the anchor at the definition origin, and Create and Replace place the reference by
 * displacement only. TryRead checks the reference, the definition, the metadata and a SHA-256
 * fingerprint of the geometry. It then maps the stored anchor, axis and up through the block
 * transform. Replace and Delete call TryRead first and erase the old definition once nothing
 * references it.
 */
using System; using System.IO; using System.Linq; using System.Text.Json; using Autodesk.AutoCAD.DatabaseServices; using Autodesk.AutoCAD.Geometry; using Plant3DCableBasket.Display; using Plant3DCableBasket.Routing;
namespace Plant3DCableBasket.Supports
{
    internal static class SupportStore
    {
        /// <summary>
        /// The JSON cap in characters equals TryRead's 4000-entry limit at the 250-character chunks
        /// Build writes.
        /// </summary>
        internal const string Key = "GARMEVIA_CABLETRAY_SUPPORT_V1"; const int MaximumJsonLength = 1000000;

        internal static ObjectId Create(Transaction tr, Database db, SupportPlacement placement)
        {
            // A zero anchor keeps the geometry around the block origin; the orientation is baked
            // into the definition.
            RequireUnits(db); placement.Validate(); var definition = Build(tr,db,placement with{Anchor=new TrayDisplayVector(0,0,0)}); var space=(BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db),OpenMode.ForWrite);
            // The reference carries only the anchor, converted to drawing units.
            var block=new BlockReference(TrayDrawingUnits.ToDrawing(placement.Anchor,TrayDrawingUnits.For(db)),definition);block.SetDatabaseDefaults(db);space.AppendEntity(block);tr.AddNewlyCreatedDBObject(block,true);return block.ObjectId;
        }

        internal static bool HasMetadata(BlockReference block,Transaction tr) { var definition=(BlockTableRecord)tr.GetObject(block.BlockTableRecord,OpenMode.ForRead); return !definition.ExtensionDictionary.IsNull && ((DBDictionary)tr.GetObject(definition.ExtensionDictionary,OpenMode.ForRead)).Contains(Key); }

        /// <summary>
        /// Returns false only when support metadata is absent. Once metadata exists, a mismatch
        /// throws, so a foreign block and a damaged support stay distinguishable.
        /// </summary>
        internal static bool TryRead(BlockReference block,Transaction tr,out SupportPlacement placement)
        {
            placement=null;if(!HasMetadata(block,tr))return false;RequireUnits(block.Database);RequireRigid(block);
            // The stored geometry assumes a plain local definition based at the origin.
            var definition=(BlockTableRecord)tr.GetObject(block.BlockTableRecord,OpenMode.ForRead);if(definition.IsLayout||definition.IsDynamicBlock||definition.IsFromExternalReference||definition.Origin.DistanceTo(Point3d.Origin)>1e-8)throw new InvalidDataException("Support definition must be an ordinary local block.");
            var dictionary=(DBDictionary)tr.GetObject(definition.ExtensionDictionary,OpenMode.ForRead);var data=(tr.GetObject(dictionary.GetAt(Key),OpenMode.ForRead) as Xrecord??throw new InvalidDataException("Support metadata is not an Xrecord.")).Data;TypedValue[] values;string json;SupportPayload payload;TrayUnitScale units;SupportPlacement saved;Matrix3d transform;TrayDisplayVector origin;
            // Every entry must be a Text string. The count and length limits are checked before
            // deserializing, and the saved drawing units must match the current ones.
            try{values=data?.AsArray()??throw new InvalidDataException("Support metadata is empty.");if(values.Length==0||values.Length>4000||values.Any(v=>v.TypeCode!=(int)DxfCode.Text||!(v.Value is string)))throw new InvalidDataException("Support metadata schema is invalid.");json=string.Concat(values.Select(v=>(string)v.Value!));if(json.Length>MaximumJsonLength)throw new InvalidDataException("Support metadata exceeds its size limit.");try{payload=JsonSerializer.Deserialize<SupportPayload>(json)??throw new InvalidDataException("Support metadata is empty.");}catch(JsonException error){throw new InvalidDataException("Support metadata cannot be read.",error);}units=TrayDrawingUnits.For(block.Database);units.RequireSavedUnits(payload.DrawingUnits);saved=payload.ToPlacement();
                // A bar definition must hold exactly three entities (the bar and two rods), and
                // any other kind exactly one. A differing fingerprint means the definition's
                // geometry changed after Build.
                if(definition.Cast<ObjectId>().Count()!=(saved.Product.ModelKind=="SuspendedBar"?3:1)||Fingerprint(tr,definition)!=payload.Fingerprint)throw new InvalidDataException("Support geometry was edited separately. Repair or redraw this support before editing or exporting its BOM.");
                // The stored anchor is in definition space, so it goes to drawing units, through
                // the block transform and back to physical units. Axis and up rotate by the same
                // transform, so rotating the reference rotates the returned placement.
                transform=block.BlockTransform;origin=TrayDrawingUnits.ToPhysical(TrayDrawingUnits.ToDrawing(saved.Anchor,units).TransformBy(transform),units);placement=saved with{Anchor=new TrayDisplayVector(origin.X,origin.Y,origin.Z),Axis=D(V(saved.Axis).TransformBy(transform)),Up=D(V(saved.Up).TransformBy(transform))};placement.Validate();return true;
            }finally{data?.Dispose();}
        }

        internal static void Replace(Transaction tr, Database db, BlockReference block, SupportPlacement placement)
        {
            if(!TryRead(block,tr,out _))throw new InvalidDataException("Select a CableTray support.");
            // Inverting the current transform resets the reference to identity before the swap.
            // The new definition already carries the orientation, so without this reset it would
            // be rotated twice.
            placement.Validate();var previous=block.BlockTableRecord;var next=Build(tr,db,placement with{Anchor=new TrayDisplayVector(0,0,0)});if(!block.IsWriteEnabled)block.UpgradeOpen();block.TransformBy(block.BlockTransform.Inverse());
            // Only a displacement to the new anchor remains on the reference.
            block.BlockTableRecord=next;block.TransformBy(Matrix3d.Displacement(TrayDrawingUnits.ToDrawing(placement.Anchor,TrayDrawingUnits.For(db)).GetAsVector()));EraseUnusedDefinition(tr,db,previous);
        }

        internal static void Delete(Transaction tr, BlockReference block)
        {
            // The definition id and database are taken before Erase so the definition can be
            // purged afterwards.
            if(!TryRead(block,tr,out _))throw new InvalidDataException("Select a CableTray support.");var definition=block.BlockTableRecord;var db=block.Database;if(!block.IsWriteEnabled)block.UpgradeOpen();block.Erase();EraseUnusedDefinition(tr,db,definition);
        }

        private static void EraseUnusedDefinition(Transaction tr, Database db, ObjectId id)
        {
            // Purge drops every still-referenced id from the collection, so the id survives only
            // when nothing uses it. An unused definition without the support prefix throws instead
            // of being erased.
            using var ids=new ObjectIdCollection(new[]{id});db.Purge(ids);if(ids.Count!=1||ids[0]!=id)return;var definition=(BlockTableRecord)tr.GetObject(id,OpenMode.ForWrite);if(!definition.Name.StartsWith("_GARMEVIA_SUPPORT_",StringComparison.Ordinal))throw new InvalidDataException("Support cleanup encountered an unrelated block definition.");definition.Erase();
        }

        private static ObjectId Build(Transaction tr, Database db, SupportPlacement placement)
        {
            RequireUnits(db);placement.Validate();var faces=SupportGeometry.Build(placement);if(faces.Count==0||faces.Count>150000)throw new InvalidDataException("Support geometry is empty or exceeds the supported mesh size.");BlockTableRecord definition;Matrix3d transform;double length;using(var vertices=new Point3dCollection()){var indices=new Int32Collection();
                // Repeated corners are dropped, so a quad with two equal corners becomes a
                // triangle. Faces share no vertices; each index entry is the corner count followed
                // by the new vertex indices, so a triangle added after 8 vertices adds 3, 8, 9,
                // 10.
                foreach(var face in faces){var distinct=new[]{face.A,face.B,face.C,face.D}.Distinct().ToArray();if(distinct.Length<3||distinct.Any(p=>!p.IsFinite))throw new InvalidDataException("Support geometry contains an invalid surface.");int start=vertices.Count;foreach(var p in distinct)vertices.Add(P(p));indices.Add(distinct.Length);for(int i=0;i<distinct.Length;i++)indices.Add(start+i);}
                // The GUID gives each support its own definition under the prefix that cleanup
                // checks.
                var table=(BlockTable)tr.GetObject(db.BlockTableId,OpenMode.ForWrite);definition=new BlockTableRecord{Name="_GARMEVIA_SUPPORT_"+Guid.NewGuid().ToString("N")};table.Add(definition);tr.AddNewlyCreatedDBObject(definition,true);
                // Bars become native solids. Up is made perpendicular to the axis and side
                // completes the frame. The rotation turns side and up about the axis, and
                // transform maps the local axes onto that frame at the datum-adjusted origin.
                if(placement.Product.ModelKind=="SuspendedBar"){var d=placement.Product.DimensionsMm;var nx=placement.Axis.Unit();var up=(placement.Up.Unit()-nx*placement.Up.Unit().Dot(nx)).Unit();var side=up.Cross(nx).Unit();var angle=placement.RotationDegrees*Math.PI/180;var ny=side*Math.Cos(angle)+up*Math.Sin(angle);var nz=up*Math.Cos(angle)-side*Math.Sin(angle);var datum=SupportGeometry.DatumOffset(placement.Product,placement.Datum);var origin=placement.Anchor-nx*datum.X-ny*datum.Y-nz*datum.Z;transform=Matrix3d.AlignCoordinateSystem(Point3d.Origin,Vector3d.XAxis,Vector3d.YAxis,Vector3d.ZAxis,P(origin),V(nx),V(ny),V(nz));length=d["Length"];AddSolid(length/2,20,false);AddSolid(10,placement.LeftRodLengthMm,true);AddSolid(length-10,placement.RightRodLengthMm,true);}
                else{var mesh=new SubDMesh();try{mesh.SetSubDMesh(vertices,indices,0);mesh.SetDatabaseDefaults(db);mesh.Layer="0";mesh.ColorIndex=0;mesh.Linetype="ByBlock";mesh.LineWeight=LineWeight.ByBlock;definition.AppendEntity(mesh);tr.AddNewlyCreatedDBObject(mesh,true);}catch{var id=mesh.ObjectId;if(id.IsNull)mesh.Dispose();throw;}}
                // Scaling comes before the fingerprint, so the stored hash matches the geometry
                // TryRead will see.
                foreach(ObjectId id in definition)TrayDrawingUnits.ScaleGeometry((Entity)tr.GetObject(id,OpenMode.ForWrite),db);
                var payload=SupportPayload.FromPlacement(placement,Fingerprint(tr,definition)) with{DrawingUnits=(int)db.Insunits};var json=JsonSerializer.Serialize(payload);if(json.Length>MaximumJsonLength)throw new InvalidDataException("This support's saved product data exceeds the supported DWG metadata size.");definition.CreateExtensionDictionary();
                // The chunk count rounds up: 600 characters give (600+249)/250 = 3 chunks of 250,
                // 250 and 100.
                var dictionary=(DBDictionary)tr.GetObject(definition.ExtensionDictionary,OpenMode.ForWrite);var record=new Xrecord();dictionary.SetAt(Key,record);tr.AddNewlyCreatedDBObject(record,true);using var buffer=new ResultBuffer(Enumerable.Range(0,(json.Length+249)/250).Select(i=>new TypedValue((int)DxfCode.Text,json.Substring(i*250,Math.Min(250,json.Length-i*250)))).ToArray());record.Data=buffer;return definition.ObjectId;
            }
            // A rod is a radius-5 cylinder rising height from z=0. The bar is Length × 40 × 20
            // with its top at z=0. Station shifts the solid along x before the bar frame applies.
            void AddSolid(double station,double height,bool rod)
            {
                var solid=new Solid3d();try
                {
                    if(rod)solid.CreateFrustum(height,5,5,5);else solid.CreateBox(length,40,20);
                    // The Z shift uses the measured extents, so the bottom lands exactly at 0 for
                    // a rod or -20 for the bar.
                    var before=solid.GeometricExtents;solid.TransformBy(Matrix3d.Displacement(new Vector3d(station,0,(rod?0:-20)-before.MinPoint.Z)));var actual=solid.GeometricExtents;
                    var expected=rod?Math.PI*5*5*height:length*40*20;
                    // The volume tolerance is relative: a 1000-long bar expects 800000, with 0.08
                    // allowed.
                    if(Math.Abs(actual.MinPoint.Z-(rod?0:-20))>1e-6||Math.Abs(actual.MaxPoint.Z-(rod?height:0))>1e-6||Math.Abs(solid.MassProperties.Volume-expected)>Math.Max(1e-5,expected*1e-7))throw new InvalidDataException("Native support solid does not match its requested dimensions.");
                    // Layer 0 and ByBlock properties let the reference's own settings control the
                    // display.
                    solid.TransformBy(transform);solid.SetDatabaseDefaults(db);solid.Layer="0";solid.ColorIndex=0;solid.Linetype="ByBlock";solid.LineWeight=LineWeight.ByBlock;definition.AppendEntity(solid);tr.AddNewlyCreatedDBObject(solid,true);
                }catch{if(solid.ObjectId.IsNull)solid.Dispose();throw;}
            }
        }

        /// <summary>
        /// Values are rounded to 6 decimals and written with invariant formatting, so the text, and
        /// thus the hash, does not depend on culture. Entities are read in definition order. Hidden
        /// entities, smoothed meshes and any other entity type throw.
        /// </summary>
        private static string Fingerprint(Transaction tr,BlockTableRecord definition)
        {var text=new System.Text.StringBuilder();foreach(ObjectId id in definition){if(tr.GetObject(id,OpenMode.ForRead) is Solid3d solid && solid.Visible){var bounds=solid.GeometricExtents;var mass=solid.MassProperties;text.Append("solid|");foreach(var value in new[]{bounds.MinPoint.X,bounds.MinPoint.Y,bounds.MinPoint.Z,bounds.MaxPoint.X,bounds.MaxPoint.Y,bounds.MaxPoint.Z,mass.Volume,mass.Centroid.X,mass.Centroid.Y,mass.Centroid.Z}){if(!double.IsFinite(value))throw new InvalidDataException("Support solid geometry is invalid.");text.Append(Math.Round(value,6).ToString("R",System.Globalization.CultureInfo.InvariantCulture)).Append('|');}continue;}if(!(tr.GetObject(id,OpenMode.ForRead) is SubDMesh mesh && mesh.Visible)||mesh.SmoothLevel!=0)throw new InvalidDataException("Support definition contains unsupported or edited geometry.");text.Append("mesh|");using(var vertices=mesh.Vertices){foreach(Point3d point in vertices)foreach(var c in new[]{point.X,point.Y,point.Z}){if(!double.IsFinite(c))throw new InvalidDataException("Support mesh coordinates are invalid.");text.Append(Math.Round(c,6).ToString("R",System.Globalization.CultureInfo.InvariantCulture)).Append('|');}}text.Append("faces|");foreach(int v in mesh.FaceArray)text.Append(v.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append('|');}return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text.ToString())));}
        /// <summary>
        /// The result is discarded; only the checks inside TrayDrawingUnits.For matter.
        /// </summary>
        private static void RequireUnits(Database db) => TrayDrawingUnits.For(db);
        /// <summary>
        /// The mapped axes must be finite, unit length, orthogonal and right-handed (x × y = z), so
        /// any scale or mirror throws.
        /// </summary>
        private static void RequireRigid(BlockReference reference)
        {var transform=reference.BlockTransform;var xAxis=Vector3d.XAxis.TransformBy(transform);var yAxis=Vector3d.YAxis.TransformBy(transform);var zAxis=Vector3d.ZAxis.TransformBy(transform);var origin=Point3d.Origin.TransformBy(transform);if(!D(xAxis).IsFinite||!D(yAxis).IsFinite||!D(zAxis).IsFinite||!double.IsFinite(origin.X)||!double.IsFinite(origin.Y)||!double.IsFinite(origin.Z)||Math.Abs(xAxis.Length-1)>1e-8||Math.Abs(yAxis.Length-1)>1e-8||Math.Abs(zAxis.Length-1)>1e-8||Math.Abs(xAxis.DotProduct(yAxis))>1e-8||(xAxis.CrossProduct(yAxis)-zAxis).Length>1e-8)throw new InvalidDataException("Scaled or mirrored supports require redrawing at their physical dimensions before editing or BOM export.");}
        private static TrayDisplayVector D(Vector3d v)=>new(v.X,v.Y,v.Z);private static Point3d P(TrayDisplayVector p)=>new(p.X,p.Y,p.Z);private static Vector3d V(TrayDisplayVector v)=>new(v.X,v.Y,v.Z);
    }
}
