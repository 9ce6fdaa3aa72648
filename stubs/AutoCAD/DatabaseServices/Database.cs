// Stand-in for the CAD host's API: Database (in-memory objects keyed by handle, saved in the stand-in's own text format), transactions.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class DatabaseIOEventArgs : EventArgs
    {
        public DatabaseIOEventArgs(string fileName) { FileName = fileName; }
        public string FileName { get; }
    }
    public delegate void DatabaseIOEventHandler(object sender, DatabaseIOEventArgs e);
    public class XrefSubCommandEventArgs : EventArgs { public ObjectId[] Ids { get; set; } = Array.Empty<ObjectId>(); public int SubCommand { get; set; } }
    public delegate void XrefSubCommandEventHandler(object sender, XrefSubCommandEventArgs e);

    public class Database : DisposableWrapper
    {
        private readonly Dictionary<long, DBObject> _objects = new Dictionary<long, DBObject>();
        internal long NextHandle = 1;
        internal TransactionManager? _tm;

        public Database() : this(true, false) { }
        /// <summary>
        /// noDocument is ignored in this stub, whereas AutoCAD uses it to decide whether the new
        /// database is tied to the current document.
        /// </summary>
        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            if (!buildDefaultDrawing) return;
            BuildDefaults();
        }

        internal void BuildDefaults()
        {
            var bt = new BlockTable(); Add(bt, ObjectId.Null); BlockTableId = bt.ObjectId;
            var lt = new LayerTable(); Add(lt, ObjectId.Null); LayerTableId = lt.ObjectId;
            var ltt = new LinetypeTable(); Add(ltt, ObjectId.Null); LinetypeTableId = ltt.ObjectId;
            var rat = new RegAppTable(); Add(rat, ObjectId.Null); RegAppTableId = rat.ObjectId;
            var tst = new TextStyleTable(); Add(tst, ObjectId.Null); TextStyleTableId = tst.ObjectId;
            var vt = new ViewTable(); Add(vt, ObjectId.Null); ViewTableId = vt.ObjectId;
            var vpt = new ViewportTable(); Add(vpt, ObjectId.Null); ViewportTableId = vpt.ObjectId;
            var nod = new DBDictionary(); Add(nod, ObjectId.Null); NamedObjectsDictionaryId = nod.ObjectId;
            var layouts = new DBDictionary(); nod.SetAt("ACAD_LAYOUT", layouts); LayoutDictionaryId = layouts.ObjectId;
            var groups = new DBDictionary(); nod.SetAt("ACAD_GROUP", groups); GroupDictionaryId = groups.ObjectId;
            foreach (var name in new[] { "ByBlock", "ByLayer", "Continuous" }) ltt.Add(new LinetypeTableRecord { Name = name });
            var layer0 = new LayerTableRecord { Name = "0" }; lt.Add(layer0); Clayer = layer0.ObjectId;
            Celtype = ltt["ByLayer"];
            var std = new TextStyleTableRecord { Name = "Standard" }; tst.Add(std); Textstyle = std.ObjectId;
            rat.Add(new RegAppTableRecord { Name = "ACAD" });
            vpt.Add(new ViewportTableRecord { Name = "*Active" });
            foreach (var (space, layoutName, tab) in new[] { (BlockTableRecord.ModelSpace, "Model", 0), (BlockTableRecord.PaperSpace, "Layout1", 1) })
            {
                var btr = new BlockTableRecord { Name = space }; bt.Add(btr);
                var layout = new Layout { LayoutName = layoutName, TabOrder = tab, BlockTableRecordId = btr.ObjectId, ModelType = tab == 0 };
                layouts.SetAt(layoutName, layout); btr.LayoutId = layout.ObjectId;
            }
            CurrentSpaceId = ((BlockTable)BlockTableId.Target!)[BlockTableRecord.ModelSpace];
        }

        internal ObjectId IdOf(string key) => Props.TryGetValue(key, out var v) && v is long h ? new ObjectId(this, h) : ObjectId.Null;
        internal void SetId(string key, ObjectId id) => Props[key] = id.IsNull ? 0L : id.Handle.Value;
        internal readonly Dictionary<string, object?> Props = new Dictionary<string, object?>();
        private T Var<T>(string key, T fallback) => Props.TryGetValue(key, out var v) && v is T t ? t : fallback;

        public ObjectId BlockTableId { get => IdOf(nameof(BlockTableId)); private set => SetId(nameof(BlockTableId), value); }
        public ObjectId LayerTableId { get => IdOf(nameof(LayerTableId)); private set => SetId(nameof(LayerTableId), value); }
        public ObjectId LinetypeTableId { get => IdOf(nameof(LinetypeTableId)); private set => SetId(nameof(LinetypeTableId), value); }
        public ObjectId RegAppTableId { get => IdOf(nameof(RegAppTableId)); private set => SetId(nameof(RegAppTableId), value); }
        public ObjectId TextStyleTableId { get => IdOf(nameof(TextStyleTableId)); private set => SetId(nameof(TextStyleTableId), value); }
        public ObjectId ViewTableId { get => IdOf(nameof(ViewTableId)); private set => SetId(nameof(ViewTableId), value); }
        public ObjectId ViewportTableId { get => IdOf(nameof(ViewportTableId)); private set => SetId(nameof(ViewportTableId), value); }
        public ObjectId NamedObjectsDictionaryId { get => IdOf(nameof(NamedObjectsDictionaryId)); private set => SetId(nameof(NamedObjectsDictionaryId), value); }
        public ObjectId LayoutDictionaryId { get => IdOf(nameof(LayoutDictionaryId)); private set => SetId(nameof(LayoutDictionaryId), value); }
        public ObjectId GroupDictionaryId { get => IdOf(nameof(GroupDictionaryId)); private set => SetId(nameof(GroupDictionaryId), value); }
        public ObjectId CurrentSpaceId { get => IdOf(nameof(CurrentSpaceId)); set => SetId(nameof(CurrentSpaceId), value); }
        public ObjectId Clayer { get => IdOf(nameof(Clayer)); set => SetId(nameof(Clayer), value); }
        public ObjectId Celtype { get => IdOf(nameof(Celtype)); set => SetId(nameof(Celtype), value); }
        public ObjectId Textstyle { get => IdOf(nameof(Textstyle)); set => SetId(nameof(Textstyle), value); }
        public ObjectId CurrentViewportTableRecordId => ((ViewportTable)ViewportTableId.Target!).FirstId;
        public UnitsValue Insunits { get => (UnitsValue)Var(nameof(Insunits), (long)UnitsValue.Millimeters); set => Props[nameof(Insunits)] = (long)value; }
        public MeasurementValue Measurement { get => (MeasurementValue)Var(nameof(Measurement), 1L); set => Props[nameof(Measurement)] = (long)value; }
        public bool TileMode { get => Var(nameof(TileMode), true); set => Props[nameof(TileMode)] = value; }
        public bool PlotStyleMode { get => Var(nameof(PlotStyleMode), true); set => Props[nameof(PlotStyleMode)] = value; }
        public double Ltscale { get => Var(nameof(Ltscale), 1.0); set => Props[nameof(Ltscale)] = value; }
        public int Lunits { get => (int)Var(nameof(Lunits), 2L); set => Props[nameof(Lunits)] = (long)value; }
        public int Luprec { get => (int)Var(nameof(Luprec), 4L); set => Props[nameof(Luprec)] = (long)value; }
        /// <summary>
        /// Extents are worked out from the model space entities on every read here, so the empty
        /// UpdateExt changes nothing; AutoCAD stores EXTMIN and EXTMAX in the drawing, and they can
        /// be stale until UpdateExt runs.
        /// </summary>
        public Geometry.Point3d Extmin => ComputeExtents().MinPoint;
        public Geometry.Point3d Extmax => ComputeExtents().MaxPoint;
        public string Filename { get; private set; } = "";
        public DwgVersion OriginalFileVersion { get; private set; } = DwgVersion.Current;
        public DwgVersion LastSavedAsVersion { get; private set; } = DwgVersion.Current;
        public bool IsBeingDestroyed => false;
        private static long _lastPointer;
        private readonly IntPtr _pointer = new IntPtr(0x10000 + System.Threading.Interlocked.Increment(ref _lastPointer));
        /// <summary>The database's native pointer: one value per database, as the host's are.</summary>
        public new IntPtr UnmanagedObject => _pointer;
        public Guid FingerprintGuid { get; } = Guid.NewGuid();
        public string Name => Filename;

        public TransactionManager TransactionManager => _tm ??= new TransactionManager(this);
        internal Transaction? CurrentTransaction => _tm?.TopTransaction;

        public event ObjectEventHandler? ObjectAppended;
        public event ObjectEventHandler? ObjectUnappended;
        public event ObjectEventHandler? ObjectReappended;
        public event ObjectEventHandler? ObjectModified;
        public event ObjectErasedEventHandler? ObjectErased;
        public event EventHandler? DatabaseToBeDestroyed;
        public event DatabaseIOEventHandler? BeginSave;
        public event EventHandler? SaveComplete;
        public event XrefSubCommandEventHandler? XrefSubCommandEnd;

        internal DBObject? Find(long handle) => _objects.TryGetValue(handle, out var o) ? o : null;
        internal IEnumerable<DBObject> AllObjects => _objects.Values;

        internal void Add(DBObject obj, ObjectId owner)
        {
            if (obj.Db != null) { if (obj.Db != this) throw new Runtime.Exception(ErrorStatus.WrongDatabase); return; }
            obj.Db = this; if (obj.HandleValue == 0) obj.HandleValue = NextHandle++;
            else NextHandle = Math.Max(NextHandle, obj.HandleValue + 1);
            _objects[obj.HandleValue] = obj;
            obj.Props["OwnerId"] = owner;
            CurrentTransaction?.Created(obj);
            ObjectAppended?.Invoke(this, new ObjectEventArgs(obj));
        }
        internal void Remove(DBObject obj)
        {
            _objects.Remove(obj.HandleValue); obj.Db = null; obj.HandleValue = 0;
            ObjectUnappended?.Invoke(this, new ObjectEventArgs(obj));
        }
        internal void NotifyModified(DBObject obj) { if (obj.Db == this) { obj.RaiseModified(); ObjectModified?.Invoke(this, new ObjectEventArgs(obj)); } }
        internal void NotifyErased(DBObject obj, bool erased) { obj.RaiseErased(erased); ObjectErased?.Invoke(this, new ObjectErasedEventArgs(obj, erased)); }

        public ObjectId GetObjectId(bool createIfNotFound, Handle objHandle, int identifier)
        {
            if (_objects.ContainsKey(objHandle.Value)) return new ObjectId(this, objHandle.Value);
            throw new Runtime.Exception(ErrorStatus.UnknownHandle);
        }
        public bool TryGetObjectId(Handle handle, out ObjectId id)
        {
            id = _objects.ContainsKey(handle.Value) ? new ObjectId(this, handle.Value) : ObjectId.Null; return !id.IsNull;
        }

        private Geometry.Extents3d ComputeExtents()
        {
            var ext = new Geometry.Extents3d(); var any = false;
            var ms = (BlockTableRecord)((BlockTable)BlockTableId.Target!)[BlockTableRecord.ModelSpace].Target!;
            foreach (var id in ms) if (id.Target is Entity e && !e.IsErased && e.TryGetExtents(out var x)) { ext.AddExtents(x); any = true; }
            return any ? ext : new Geometry.Extents3d(Geometry.Point3d.Origin, Geometry.Point3d.Origin);
        }
        public void UpdateExt(bool bestFit) { }

        public void SaveAs(string fileName, DwgVersion version) => SaveAs(fileName, true, version, null);
        /// <summary>
        /// The file is written as text in this stub's own format, not as DWG, and version is only
        /// recorded in LastSavedAsVersion; bBakAndRename and security are ignored, whereas AutoCAD
        /// can keep a .bak copy of the old file.
        /// </summary>
        public void SaveAs(string fileName, bool bBakAndRename, DwgVersion version, object? security)
        {
            BeginSave?.Invoke(this, new DatabaseIOEventArgs(fileName));
            var dir = Path.GetDirectoryName(Path.GetFullPath(fileName)); if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(fileName, Storage.Write(this));
            Filename = Path.GetFullPath(fileName); LastSavedAsVersion = version;
            SaveComplete?.Invoke(this, EventArgs.Empty);
        }
        public void Save() { if (string.IsNullOrEmpty(Filename)) throw new Runtime.Exception(ErrorStatus.FileNotFound); SaveAs(Filename, DwgVersion.Current); }

        public void ReadDwgFile(string fileName, FileOpenMode mode, bool allowCPConversion, string? password) => Read(fileName);
        public void ReadDwgFile(string fileName, FileShare shareMode, bool allowCPConversion, string? password) => Read(fileName);
        public void ReadDwgFile(string fileName, int shareMode, bool allowCPConversion, string? password) => Read(fileName);
        /// <summary>
        /// Only files in this stub's own text format load; a real DWG fails with BadDwgFile, and
        /// the open mode, code page flag and password are ignored.
        /// </summary>
        private void Read(string fileName)
        {
            if (!File.Exists(fileName)) throw new Runtime.Exception(ErrorStatus.FileNotFound, "File not found: " + fileName);
            _objects.Clear(); Props.Clear(); NextHandle = 1;
            try { Storage.Read(this, File.ReadAllText(fileName)); }
            catch (System.Exception ex) when (!(ex is Runtime.Exception)) { throw new Runtime.Exception(ErrorStatus.BadDwgFile, "Not a stand-in drawing: " + fileName + ": " + ex.Message); }
            Filename = Path.GetFullPath(fileName);
        }
        internal void AddLoaded(DBObject obj) { obj.Db = this; _objects[obj.HandleValue] = obj; NextHandle = Math.Max(NextHandle, obj.HandleValue + 1); }
        /// <summary>
        /// CloseInput is empty because Read takes in the whole file at once, whereas AutoCAD loads
        /// any objects still on disk and then lets go of the file.
        /// </summary>
        public void CloseInput(bool closeFile) { }

        public void Purge(ObjectIdCollection ids)
        {
            var referenced = new HashSet<ObjectId>();
            foreach (var o in _objects.Values.Where(o => !o.IsErased))
                foreach (var v in o.Props.Values) { if (v is ObjectId id) referenced.Add(id); }
            foreach (var e in _objects.Values.OfType<Entity>().Where(e => !e.IsErased)) { referenced.Add(e.LayerId); if (e is BlockReference br) referenced.Add(br.BlockTableRecord); }
            foreach (var id in ids.ToArray()) if (referenced.Contains(id)) ids.Remove(id);
        }
        /// <summary>
        /// Purging by ObjectIdGraph does nothing in this stub, unlike AutoCAD, which takes
        /// referenced objects out of the graph.
        /// </summary>
        public void Purge(ObjectIdGraph graph) { }

        /// <summary>
        /// Only the listed objects are copied, and ids inside their properties still point into the
        /// source database; deferTranslation is ignored. AutoCAD also clones the objects they
        /// hard-reference into this database and translates the ids.
        /// </summary>
        public void WblockCloneObjects(ObjectIdCollection ids, ObjectId ownerId, IdMapping mapping, DuplicateRecordCloning cloning, bool deferTranslation)
        {
            var owner = ownerId.Target ?? throw new Runtime.Exception(ErrorStatus.NullObjectId);
            foreach (var id in ids)
            {
                if (!(id.Target is DBObject src)) continue;
                var copy = src.Clone();
                if (owner is BlockTableRecord btr && copy is Entity ent) btr.AppendEntity(ent);
                else if (owner is SymbolTable table && copy is SymbolTableRecord rec)
                {
                    if (table.Has(rec.Name)) { if (cloning == DuplicateRecordCloning.Ignore) { mapping.Add(new IdPair(id, table[rec.Name], false)); continue; } if (cloning == DuplicateRecordCloning.Replace) table[rec.Name].Target!.Erase(); else rec.Name = "$0$" + rec.Name; }
                    table.Add(rec);
                }
                else if (owner is DBDictionary dict) dict.SetAt(((DBDictionary)src.Db!.Find(src.OwnerId.Handle.Value)!).NameAt(id) ?? copy.Handle.ToString(), copy);
                else ownerId.Database.Add(copy, ownerId);
                mapping.Add(new IdPair(id, copy.ObjectId, true));
            }
        }
        /// <summary>
        /// Finds each loaded xref's file: a rooted path as stored, a relative one beside this drawing.
        /// The xref's status becomes Resolved or FileNotFound.
        /// </summary>
        public void ResolveXrefs(bool useThreadEngine, bool doNewOnly)
        {
            // No xref drawing is read in here, and useThreadEngine and doNewOnly are ignored;
            // AutoCAD loads each xref's database while resolving it.
            foreach (var record in _objects.Values.OfType<BlockTableRecord>().Where(r => !r.IsErased && r.IsFromExternalReference && !r.IsUnloaded).ToList())
            {
                var path = XrefFile(record);
                record.Props["XrefFileStatus"] = File.Exists(path) ? nameof(XrefStatus.Resolved) : nameof(XrefStatus.FileNotFound);
            }
        }

        /// <summary>
        /// Turns resolved xrefs into ordinary blocks holding the model space of their drawings. Insert
        /// keeps the xref's layer and block names; Bind prefixes them as "xref$0$name".
        /// </summary>
        public void BindXrefs(ObjectIdCollection xrefIds, bool insertBind)
        {
            foreach (ObjectId id in xrefIds)
            {
                if (!(id.Target is BlockTableRecord record) || !record.IsFromExternalReference) continue;
                var path = XrefFile(record);
                if (record.IsUnloaded || !File.Exists(path)) throw new Runtime.Exception(ErrorStatus.FileNotFound, "Xref not found: " + record.PathName);
                using var source = new Database(false, true);
                source.ReadDwgFile(path, FileOpenMode.OpenForReadAndAllShare, true, "");
                var prefix = insertBind ? "" : record.Name + "$0$";
                var blocks = new Dictionary<long, ObjectId>();
                var sourceModel = (BlockTableRecord)((BlockTable)source.BlockTableId.Target!)[BlockTableRecord.ModelSpace].Target!;
                foreach (var entityId in sourceModel) if (entityId.Target is Entity entity) AppendBound(record, entity, prefix, blocks);
                record.IsFromExternalReference = false; record.IsFromOverlayReference = false; record.PathName = "";
                record.Props.Remove("XrefFileStatus");
            }
        }

        private string XrefFile(BlockTableRecord record)
        {
            var stored = record.PathName ?? "";
            if (stored.Length == 0) return "";
            if (Path.IsPathRooted(stored)) return stored;
            var folder = string.IsNullOrEmpty(Filename) ? Directory.GetCurrentDirectory() : Path.GetDirectoryName(Filename) ?? "";
            return Path.GetFullPath(Path.Combine(folder, stored));
        }

        /// <summary>Appends to owner a copy of an xref entity, its layer and block (with attributes) found or made here.</summary>
        private void AppendBound(BlockTableRecord owner, Entity entity, string prefix, Dictionary<long, ObjectId> blocks)
        {
            var copy = Plain((Entity)entity.Clone(), entity, prefix);
            if (entity is BlockReference reference && copy is BlockReference referenceCopy)
            {
                referenceCopy.BlockTableRecord = BindBlock(reference.BlockTableRecord.Target as BlockTableRecord, prefix, blocks);
                owner.AppendEntity(referenceCopy);
                foreach (var attribute in reference.AttributeIds.Select(a => a.Target).OfType<AttributeReference>().Where(a => !a.IsErased))
                    referenceCopy.AttributeCollection.AppendAttribute((AttributeReference)Plain((Entity)attribute.Clone(), attribute, prefix));
                return;
            }
            owner.AppendEntity(copy);
        }

        /// <summary>Drops the copy's links into the xref drawing; its layer is found or made here by name.</summary>
        private Entity Plain(Entity copy, Entity source, string prefix)
        {
            foreach (var key in copy.Props.Keys.ToList())
                if (copy.Props[key] is ObjectId || copy.Props[key] is List<ObjectId>) copy.Props.Remove(key);
            copy.Props["Layer"] = BindLayer(source.LayerId.Target as LayerTableRecord, prefix);
            return copy;
        }

        private string BindLayer(LayerTableRecord? layer, string prefix)
        {
            var name = layer?.Name ?? "0";
            if (name != "0") name = prefix + name;
            var table = (LayerTable)LayerTableId.Target!;
            if (!table.Has(name))
            {
                var copy = layer == null ? new LayerTableRecord() : (LayerTableRecord)layer.Clone();
                foreach (var key in copy.Props.Keys.ToList()) if (copy.Props[key] is ObjectId) copy.Props.Remove(key);
                copy.Name = name; table.Add(copy);
            }
            return name;
        }

        private ObjectId BindBlock(BlockTableRecord? block, string prefix, Dictionary<long, ObjectId> blocks)
        {
            if (block == null) return ObjectId.Null;
            if (blocks.TryGetValue(block.HandleValue, out var done)) return done;
            var table = (BlockTable)BlockTableId.Target!;
            var name = block.IsAnonymous ? block.Name : prefix + block.Name;
            if (table.Has(name)) return blocks[block.HandleValue] = table[name];
            var record = new BlockTableRecord { Name = name, Origin = block.Origin };
            table.Add(record);
            blocks[block.HandleValue] = record.ObjectId;
            foreach (var id in block) if (id.Target is Entity entity) AppendBound(record, entity, prefix, blocks);
            return record.ObjectId;
        }
        /// <summary>
        /// This stub always returns an empty graph and ignores includeGhosts, whereas AutoCAD's
        /// graph has the host drawing and its xrefs as nodes.
        /// </summary>
        public XrefGraph GetHostDwgXrefGraph(bool includeGhosts) => new XrefGraph();
        /// <summary>
        /// Disposing only raises DatabaseToBeDestroyed here, since no native database lies behind
        /// this object.
        /// </summary>
        protected override void Dispose(bool disposing) { DatabaseToBeDestroyed?.Invoke(this, EventArgs.Empty); }
        internal void RaiseXrefSubCommandEnd() => XrefSubCommandEnd?.Invoke(this, new XrefSubCommandEventArgs());

        /// <summary>The drawing properties (DWGPROPS), kept in the database's saved variables.</summary>
        public DatabaseSummaryInfo SummaryInfo
        {
            get => DatabaseSummaryInfo.From(Props);
            set => value.To(Props);
        }

        /// <summary>The visual styles dictionary (ACAD_VISUALSTYLE), made with the host's default styles when first asked for.</summary>
        public ObjectId VisualStyleDictionaryId
        {
            get
            {
                var nod = (DBDictionary)NamedObjectsDictionaryId.Target!;
                if (nod.Contains("ACAD_VISUALSTYLE")) return nod.GetAt("ACAD_VISUALSTYLE");
                var styles = new DBDictionary(); nod.SetAt("ACAD_VISUALSTYLE", styles);
                foreach (var name in DBVisualStyle.DefaultNames) styles.SetAt(name, new DBVisualStyle { Description = name });
                return styles.ObjectId;
            }
        }
    }

    public class DBVisualStyle : DBObject
    {
        internal static readonly string[] DefaultNames = { "2dWireframe", "Conceptual", "Hidden", "Realistic", "Shaded", "Shaded with edges", "Shades of Gray", "Sketchy", "Wireframe", "X-Ray" };
        public string Description { get => Get(""); set => Set(value); }
    }

    public sealed class ObjectIdGraph { }
    public class XrefGraphNode
    {
        public string Name { get; set; } = "";
        public ObjectId BlockTableRecordId { get; set; }
        public XrefStatus XrefStatus { get; set; }
        public Database? Database { get; set; }
        /// <summary>
        /// Fixed at false in this stub; AutoCAD reports whether the xref is nested inside another
        /// xref.
        /// </summary>
        public bool IsNested => false;
    }
    public class XrefGraph
    {
        private readonly List<XrefGraphNode> _nodes = new List<XrefGraphNode>();
        public int NumNodes => _nodes.Count;
        public XrefGraphNode GetXrefNode(int index) => _nodes[index];
        /// <summary>
        /// Always null here, unlike AutoCAD, where the host drawing is the root node of the graph.
        /// </summary>
        public XrefGraphNode? HostDrawing => null;
    }

    public class TransactionManager
    {
        private readonly Database _db;
        private readonly List<Transaction> _stack = new List<Transaction>();
        internal TransactionManager(Database db) { _db = db; }
        internal Database Database => _db;
        public Transaction? TopTransaction => _stack.Count == 0 ? null : _stack[_stack.Count - 1];
        public int NumberOfActiveTransactions => _stack.Count;
        public Transaction StartTransaction() { var t = new Transaction(this); _stack.Add(t); return t; }
        public OpenCloseTransaction StartOpenCloseTransaction() { var t = new OpenCloseTransaction(this); _stack.Add(t); return t; }
        internal void End(Transaction t) => _stack.Remove(t);
        public DBObject GetObject(ObjectId id, OpenMode mode) => id.GetObject(mode);
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased) => id.GetObject(mode, openErased);
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayer) => id.GetObject(mode, openErased, forceOpenOnLockedLayer);
        public void AddNewlyCreatedDBObject(DBObject obj, bool add) => TopTransaction?.AddNewlyCreatedDBObject(obj, add);
        /// <summary>
        /// These graphics calls do nothing in this stub, whereas AutoCAD uses them to update the
        /// display.
        /// </summary>
        public void QueueForGraphicsFlush() { }
        public void FlushGraphics() { }
        public void EnableGraphicsFlush(bool doEnable) { }
    }

    public class Transaction : RXObject
    {
        private readonly TransactionManager _manager;
        private readonly Dictionary<DBObject, Dictionary<string, object?>> _snapshots = new Dictionary<DBObject, Dictionary<string, object?>>();
        private readonly List<DBObject> _created = new List<DBObject>();
        private bool _ended;
        internal Transaction(TransactionManager manager) { _manager = manager; }
        public TransactionManager TransactionManager => _manager;

        internal void Snapshot(DBObject obj)
        {
            if (_ended || _snapshots.ContainsKey(obj) || _created.Contains(obj)) return;
            _snapshots[obj] = obj.Props.ToDictionary(kv => kv.Key, kv => Storage.CopyValue(kv.Value));
        }
        internal void Created(DBObject obj) { if (!_ended && !_created.Contains(obj)) _created.Add(obj); }

        public virtual DBObject GetObject(ObjectId id, OpenMode mode) => id.GetObject(mode);
        public virtual DBObject GetObject(ObjectId id, OpenMode mode, bool openErased) => id.GetObject(mode, openErased);
        public virtual DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayer) => id.GetObject(mode, openErased, forceOpenOnLockedLayer);
        public virtual void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
            if (!add) { obj.Db?.Remove(obj); return; }
            Created(obj);
        }
        public virtual void Commit()
        {
            if (_ended) throw new InvalidOperationException("The transaction has already ended.");
            _ended = true; _manager.End(this);
            var outer = _manager.TopTransaction;
            if (outer != null) { foreach (var c in _created) outer.Created(c); foreach (var kv in _snapshots) if (!outer._snapshots.ContainsKey(kv.Key) && !outer._created.Contains(kv.Key)) outer._snapshots[kv.Key] = kv.Value; }
        }
        public virtual void Abort()
        {
            if (_ended) return;
            _ended = true; _manager.End(this);
            foreach (var kv in _snapshots) { kv.Key.Props.Clear(); foreach (var p in kv.Value) kv.Key.Props[p.Key] = p.Value; }
            for (int i = _created.Count - 1; i >= 0; i--) _created[i].Db?.Remove(_created[i]);
        }
        protected override void Dispose(bool disposing) { if (!_ended) Abort(); }
        public DBObject[] GetAllObjects() => _snapshots.Keys.Concat(_created).ToArray();
    }

    public class OpenCloseTransaction : Transaction
    {
        internal OpenCloseTransaction(TransactionManager manager) : base(manager) { }
    }
}
