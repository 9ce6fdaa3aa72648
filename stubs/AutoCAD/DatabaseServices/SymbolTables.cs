// Stand-in for the CAD host's API: symbol tables (blocks, layers, linetypes, regapps, text styles, views), layouts, groups, SymbolUtilityServices.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// Symbol tables keep their record ids in a list stored in Props and look records up by name
    /// without regard to case, skipping erased ones. Add needs a database and a unique non-empty
    /// name, though viewport records are exempt. It then snapshots the table into the current
    /// transaction, if there is one, and adds the record. AppendEntity links an entity that has no
    /// layer id to the layer it names; an entity that names no layer gets the database defaults.
    /// LayoutManager works on HostApplicationServices.WorkingDatabase and creates each new layout
    /// with the next free "*Paper_Space" number.
    /// </summary>
    public abstract class SymbolTable : DBObject, IEnumerable<ObjectId>
    {
        internal List<ObjectId> Records
        {
            get { if (!(Props.TryGetValue(nameof(Records), out var v) && v is List<ObjectId> l)) Props[nameof(Records)] = l = new List<ObjectId>(); return l; }
        }
        private IEnumerable<SymbolTableRecord> Live => Records.Select(id => id.Target).OfType<SymbolTableRecord>().Where(r => !r.IsErased);
        public bool Has(string name) => Live.Any(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
        public bool Has(ObjectId id) => Records.Contains(id) && !id.IsErased;
        public ObjectId this[string name] => Live.FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase))?.ObjectId
            ?? throw new Runtime.Exception(ErrorStatus.KeyNotFound, "Key not found: " + name);
        public ObjectId Add(SymbolTableRecord record)
        {
            if (Db == null) throw new Runtime.Exception(ErrorStatus.NoDatabase);
            if (string.IsNullOrEmpty(record.Name) && !(record is ViewportTableRecord)) throw new Runtime.Exception(ErrorStatus.InvalidInput, "A record needs a name.");
            if (!(record is ViewportTableRecord) && Has(record.Name)) throw new Runtime.Exception(ErrorStatus.DuplicateRecordName, "Duplicate record name: " + record.Name);
            Db.CurrentTransaction?.Snapshot(this);
            Db.Add(record, ObjectId); Records.Add(record.ObjectId); Db.NotifyModified(this);
            return record.ObjectId;
        }
        internal ObjectId FirstId => Records.FirstOrDefault();
        /// <summary>
        /// Returns the same table, and its enumeration still skips erased ids; in AutoCAD,
        /// IncludingErased also yields erased records.
        /// </summary>
        public SymbolTable IncludingErased => this;
        public IEnumerator<ObjectId> GetEnumerator() => Records.Where(id => !id.IsErased).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class SymbolTableRecord : DBObject
    {
        public string Name { get => Get(""); set => Set(value); }
        public bool IsDependent => Name.Contains("|");
        /// <summary>
        /// Always true here, even for a dependent name, unlike AutoCAD.
        /// </summary>
        public bool IsResolved => true;
    }

    public sealed class BlockTable : SymbolTable { }
    public sealed class LayerTable : SymbolTable { }
    public sealed class LinetypeTable : SymbolTable { }
    public sealed class RegAppTable : SymbolTable { }
    public sealed class TextStyleTable : SymbolTable { }
    public sealed class ViewTable : SymbolTable { }
    public sealed class ViewportTable : SymbolTable { }
    public sealed class RegAppTableRecord : SymbolTableRecord { }
    public sealed class LinetypeTableRecord : SymbolTableRecord
    {
        public string AsciiDescription { get => Get(""); set => Set(value); }
        public string Comments { get => Get(""); set => Set(value); }
    }
    public sealed class TextStyleTableRecord : SymbolTableRecord
    {
        public double TextSize { get => Get(0.0); set => Set(value); }
        public string FileName { get => Get("txt"); set => Set(value); }
    }

    public sealed class LayerTableRecord : SymbolTableRecord
    {
        public Colors.Color Color { get => Get(Colors.Color.FromColorIndex(Colors.ColorMethod.ByAci, 7)); set => Set(value); }
        public ObjectId LinetypeObjectId { get => Get(ObjectId.Null); set => Set(value); }
        public LineWeight LineWeight { get => Get(LineWeight.ByLineWeightDefault); set => Set(value); }
        public Colors.Transparency Transparency { get => Get(default(Colors.Transparency)); set => Set(value); }
        public bool IsFrozen { get => Get(false); set => Set(value); }
        public bool IsOff { get => Get(false); set => Set(value); }
        public bool IsLocked { get => Get(false); set => Set(value); }
        public bool IsHidden { get => Get(false); set => Set(value); }
        public bool IsPlottable { get => Get(true); set => Set(value); }
        /// <summary>
        /// Always true whether or not anything uses the layer; AutoCAD reports real usage.
        /// </summary>
        public bool IsUsed => true;
        public string Description { get => Get(""); set => Set(value); }
    }

    public class AbstractViewTableRecord : SymbolTableRecord
    {
        public Point2d CenterPoint { get => Get(Point2d.Origin); set => Set(value); }
        public double Height { get => Get(1.0); set => Set(value); }
        public double Width { get => Get(1.0); set => Set(value); }
        public Point3d Target { get => Get(Point3d.Origin); set => Set(value); }
        public Vector3d ViewDirection { get => Get(Vector3d.ZAxis); set => Set(value); }
        public double ViewTwist { get => Get(0.0); set => Set(value); }
        public double LensLength { get => Get(50.0); set => Set(value); }
        public bool PerspectiveEnabled { get => Get(false); set => Set(value); }
        public double FrontClipDistance { get => Get(0.0); set => Set(value); }
        public double BackClipDistance { get => Get(0.0); set => Set(value); }
        public bool FrontClipEnabled { get => Get(false); set => Set(value); }
        public bool BackClipEnabled { get => Get(false); set => Set(value); }
        public ObjectId VisualStyleId { get => Get(ObjectId.Null); set => Set(value); }
    }
    public sealed class ViewTableRecord : AbstractViewTableRecord
    {
        public bool IsPaperspaceView { get => Get(false); set => Set(value); }
    }
    public sealed class ViewportTableRecord : AbstractViewTableRecord
    {
        public Point2d LowerLeftCorner { get => Get(Point2d.Origin); set => Set(value); }
        public Point2d UpperRightCorner { get => Get(new Point2d(1, 1)); set => Set(value); }
        /// <summary>The named UCS current in the viewport, or Null when its UCS is unnamed.</summary>
        public ObjectId UcsName { get => Get(ObjectId.Null); private set => Set(value); }
        public bool UcsFollowMode { get => Get(false); set => Set(value); }
        public Point3d UcsOrigin { get => Get(Point3d.Origin); private set => Set(value); }
        public Vector3d UcsXAxis { get => Get(Vector3d.XAxis); private set => Set(value); }
        public Vector3d UcsYAxis { get => Get(Vector3d.YAxis); private set => Set(value); }
        public void SetUcs(ObjectId ucsId) => UcsName = ucsId;
        public void SetUcs(Point3d origin, Vector3d xAxis, Vector3d yAxis)
        {
            UcsName = ObjectId.Null;
            UcsOrigin = origin; UcsXAxis = xAxis; UcsYAxis = yAxis;
        }
    }

    public sealed class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>
    {
        public const string ModelSpace = "*Model_Space";
        public const string PaperSpace = "*Paper_Space";
        internal List<ObjectId> Entities
        {
            get { if (!(Props.TryGetValue(nameof(Entities), out var v) && v is List<ObjectId> l)) Props[nameof(Entities)] = l = new List<ObjectId>(); return l; }
        }
        public Point3d Origin { get => Get(Point3d.Origin); set => Set(value); }
        public string Comments { get => Get(""); set => Set(value); }
        public string PathName { get => Get(""); set => Set(value); }
        public bool IsFromExternalReference { get => Get(false); set => Set(value); }
        public bool IsFromOverlayReference { get => Get(false); set => Set(value); }
        public bool IsUnloaded { get => Get(false); set => Set(value); }
        // Resolved until Database.ResolveXrefs has looked for the file (it then records Resolved or FileNotFound).
        public XrefStatus XrefStatus => IsFromExternalReference ? (IsUnloaded ? XrefStatus.Unloaded
            : Props.TryGetValue("XrefFileStatus", out var found) && found is string status ? (XrefStatus)Enum.Parse(typeof(XrefStatus), status) : XrefStatus.Resolved) : XrefStatus.NotAnXref;
        public bool IsLayout => Name.StartsWith("*Model_Space", StringComparison.OrdinalIgnoreCase) || Name.StartsWith("*Paper_Space", StringComparison.OrdinalIgnoreCase);
        public bool IsAnonymous => Name.StartsWith("*", StringComparison.Ordinal) && !IsLayout;
        public bool IsDynamicBlock { get => Get(false); set => Set(value); }
        public bool Explodable { get => Get(true); set => Set(value); }
        public UnitsValue Units { get => Get(UnitsValue.Undefined); set => Set(value); }
        public ObjectId LayoutId { get => Get(ObjectId.Null); set => Set(value); }
        public bool HasAttributeDefinitions => this.Any(id => id.Target is AttributeDefinition);
        public ObjectId AppendEntity(Entity entity)
        {
            if (Db == null) throw new Runtime.Exception(ErrorStatus.NoDatabase);
            Db.CurrentTransaction?.Snapshot(this);
            Db.Add(entity, ObjectId); Entities.Add(entity.ObjectId);
            if (entity.LayerId.IsNull)
            {
                if (entity.Props.TryGetValue("Layer", out var ln) && ln is string name && Db.LayerTableId.Target is LayerTable lt && lt.Has(name)) entity.Props["LayerId"] = lt[name];
                else if (!entity.Props.ContainsKey("Layer")) entity.SetDatabaseDefaults(Db);
            }
            Db.NotifyModified(this);
            return entity.ObjectId;
        }
        /// <summary>
        /// Both arguments are ignored: it scans every block reference in the database. In AutoCAD,
        /// directOnly set to false also yields nested references.
        /// </summary>
        public ObjectIdCollection GetBlockReferenceIds(bool directOnly, bool forceValidity)
            => new ObjectIdCollection(Db == null ? Array.Empty<ObjectId>() : Db.AllObjects.OfType<BlockReference>().Where(b => !b.IsErased && b.BlockTableRecord == ObjectId && !(b is MInsertBlock && false)).Select(b => b.ObjectId).ToArray());
        /// <summary>
        /// Always empty here; AutoCAD returns the ids of the anonymous blocks.
        /// </summary>
        public ObjectIdCollection GetAnonymousBlockIds() => new ObjectIdCollection();
        /// <summary>
        /// Does nothing here.
        /// </summary>
        public void UpdateAnonymousBlocks() { }
        /// <summary>
        /// Always null here, even for a resolved xref.
        /// </summary>
        public Database? GetXrefDatabase(bool includeUnresolved) => null;
        public IEnumerator<ObjectId> GetEnumerator() => Entities.Where(id => !id.IsErased).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        /// <summary>
        /// Returns the record itself, and its enumeration still skips erased entities, unlike
        /// AutoCAD.
        /// </summary>
        public BlockTableRecord IncludingErased => this;
        public override void Erase(bool erasing)
        {
            base.Erase(erasing);
            foreach (var id in Entities) if (id.Target is DBObject o && o.IsErased != erasing) o.Erase(erasing);
        }
    }

    public sealed class MInsertBlock : BlockReference { }

    public class PlotSettings : DBObject
    {
        public PlotSettings() { }
        public PlotSettings(bool modelType) { ModelType = modelType; }
        public bool ModelType { get => Get(false); set => Set(value); }
        public string PlotSettingsName { get => Get(""); set => Set(value); }
        public string PlotConfigurationName { get => Get("None"); set => Set(value); }
        public string CanonicalMediaName { get => Get(""); set => Set(value); }
        public string CurrentStyleSheet { get => Get(""); set => Set(value); }
        public Point2d PlotOrigin { get => Get(Point2d.Origin); set => Set(value); }
        public Extents2d PlotWindowArea { get => Get(new Extents2d(0, 0, 0, 0)); set => Set(value); }
        public Point2d PlotPaperSize { get => Get(new Point2d(297, 210)); set => Set(value); }
        public void CopyFrom(PlotSettings other) { foreach (var kv in other.Props) Props[kv.Key] = Storage.CopyValue(kv.Value); }
        public PlotPaperUnit PlotPaperUnits { get => Get(PlotPaperUnit.Millimeters); set => Set(value); }
        public PlotType PlotType { get => Get(PlotType.Layout); set => Set(value); }
        public PlotRotation PlotRotation { get => Get(PlotRotation.Degrees000); set => Set(value); }
        /// <summary>Unprintable margins of the paper: MinPoint is left/bottom, MaxPoint right/top.</summary>
        public Extents2d PlotPaperMargins { get => Get(new Extents2d(0, 0, 0, 0)); set => Set(value); }
        public CustomScale CustomPrintScale { get => new CustomScale(Get(1.0, "PrintScaleNumerator"), Get(1.0, "PrintScaleDenominator")); set { Props["PrintScaleNumerator"] = value.Numerator; Props["PrintScaleDenominator"] = value.Denominator; } }
    }

    public sealed class Layout : PlotSettings
    {
        public string LayoutName { get => Get(""); set => Set(value); }
        public int TabOrder { get => Get(0); set => Set(value); }
        public bool TabSelected { get => Get(false); set => Set(value); }
        public ObjectId BlockTableRecordId { get => Get(ObjectId.Null); set => Set(value); }
        public ObjectIdCollection GetViewports() => new ObjectIdCollection(BlockTableRecordId.Target is BlockTableRecord b ? b.Where(id => id.Target is Viewport).ToArray() : Array.Empty<ObjectId>());
        public Extents3d Extents { get => new Extents3d(Get(Point3d.Origin, "ExtentsMin"), Get(new Point3d(PlotPaperSize.X, PlotPaperSize.Y, 0), "ExtentsMax")); set { Props["ExtentsMin"] = value.MinPoint; Props["ExtentsMax"] = value.MaxPoint; } }
        public Extents2d Limits { get => Get(new Extents2d(0, 0, PlotPaperSize.X, PlotPaperSize.Y)); set => Set(value); }
    }

    public class LayoutEventArgs : EventArgs
    {
        public LayoutEventArgs(string name, ObjectId id) { Name = name; Id = id; }
        public string Name { get; }
        public ObjectId Id { get; }
    }
    public delegate void LayoutEventHandler(object sender, LayoutEventArgs e);

    public sealed class LayoutManager
    {
        public static LayoutManager Current { get; } = new LayoutManager();
        private static Database? Db => HostApplicationServices.WorkingDatabase;
        private string? _current;
        public string CurrentLayout
        {
            // Until it is set, the name is guessed from TileMode as "Layout1" or "Model", not read
            // from the drawing as AutoCAD does.
            get => _current ?? (Db != null && !Db.TileMode ? "Layout1" : "Model");
            set { var old = CurrentLayout; _current = value; if (Db != null) Db.TileMode = string.Equals(value, "Model", StringComparison.OrdinalIgnoreCase); if (old != value) LayoutSwitched?.Invoke(this, new LayoutEventArgs(value, GetLayoutId(value))); }
        }
        public int LayoutCount => Db?.LayoutDictionaryId.Target is DBDictionary d ? d.Count : 0;
        public ObjectId GetLayoutId(string name) => Db?.LayoutDictionaryId.Target is DBDictionary d && d.Contains(name) ? d.GetAt(name) : ObjectId.Null;
        public bool LayoutExists(string name) => !GetLayoutId(name).IsNull;
        public ObjectId CreateLayout(string name)
        {
            var db = Db ?? throw new Runtime.Exception(ErrorStatus.NoDatabase);
            var bt = (BlockTable)db.BlockTableId.Target!; var n = 1; while (bt.Has(BlockTableRecord.PaperSpace + n)) n++;
            var btr = new BlockTableRecord { Name = BlockTableRecord.PaperSpace + n }; bt.Add(btr);
            var layout = new Layout { LayoutName = name, TabOrder = LayoutCount, BlockTableRecordId = btr.ObjectId };
            ((DBDictionary)db.LayoutDictionaryId.Target!).SetAt(name, layout); btr.LayoutId = layout.ObjectId;
            return layout.ObjectId;
        }
        public void DeleteLayout(string name) { if (GetLayoutId(name).Target is Layout l) { l.Erase(); ((DBDictionary)Db!.LayoutDictionaryId.Target!).Remove(name); } }
        public void RenameLayout(string oldName, string newName) { if (GetLayoutId(oldName).Target is Layout l) { l.LayoutName = newName; ((DBDictionary)Db!.LayoutDictionaryId.Target!).SetName(oldName, newName); } }
        /// <summary>
        /// Only LayoutSwitched is raised; CreateLayout and DeleteLayout never raise LayoutCreated
        /// or LayoutRemoved, although AutoCAD raises both.
        /// </summary>
        public event LayoutEventHandler? LayoutSwitched;
        public event LayoutEventHandler? LayoutCreated;
        public event LayoutEventHandler? LayoutRemoved;
    }

    public sealed class Group : DBObject, IEnumerable<ObjectId>
    {
        internal List<ObjectId> Members
        {
            get { if (!(Props.TryGetValue(nameof(Members), out var v) && v is List<ObjectId> l)) Props[nameof(Members)] = l = new List<ObjectId>(); return l; }
        }
        public Group() { }
        public Group(string description, bool selectable) { Description = description; Selectable = selectable; }
        public string Name => OwnerId.Target is DBDictionary d ? d.NameAt(ObjectId) : "";
        public string Description { get => Get(""); set => Set(value); }
        public bool Selectable { get => Get(true); set => Set(value); }
        public int NumEntities => Members.Count;
        public void Append(ObjectId id) { Members.Add(id); Db?.NotifyModified(this); }
        public void Append(ObjectIdCollection ids) { foreach (var id in ids) Members.Add(id); }
        public void Remove(ObjectId id) => Members.Remove(id);
        public bool Has(Entity entity) => Members.Contains(entity.ObjectId);
        public ObjectId[] GetAllEntityIds() => Members.Where(id => !id.IsErased).ToArray();
        public IEnumerator<ObjectId> GetEnumerator() => GetAllEntityIds().AsEnumerable().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class SymbolUtilityServices
    {
        public const string BlockModelSpaceName = "*Model_Space";
        public const string BlockPaperSpaceName = "*Paper_Space";
        public const string LayerZeroName = "0";
        public const string LinetypeByLayerName = "ByLayer";
        public const string LinetypeByBlockName = "ByBlock";
        public const string LinetypeContinuousName = "Continuous";
        public static ObjectId GetBlockModelSpaceId(Database db) => ((BlockTable)db.BlockTableId.Target!)[BlockModelSpaceName];
        public static ObjectId GetBlockPaperSpaceId(Database db) => ((BlockTable)db.BlockTableId.Target!)[BlockPaperSpaceName];
        public static ObjectId GetLayerZeroId(Database db) => ((LayerTable)db.LayerTableId.Target!)[LayerZeroName];
        public static ObjectId GetLinetypeContinuousId(Database db) => ((LinetypeTable)db.LinetypeTableId.Target!)[LinetypeContinuousName];
        public static bool IsBlockModelSpaceName(string name) => string.Equals(name, BlockModelSpaceName, StringComparison.OrdinalIgnoreCase);
        public static bool IsBlockPaperSpaceName(string name) => name != null && name.StartsWith(BlockPaperSpaceName, StringComparison.OrdinalIgnoreCase);
        public static bool IsLayerZeroName(string name) => name == "0";
        public static void ValidateSymbolName(string name, bool allowVerticalBar)
        {
            if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny("<>/\\\":;?*=`".ToCharArray()) >= 0 || (!allowVerticalBar && name.Contains("|")))
                throw new Runtime.Exception(ErrorStatus.InvalidInput, "Invalid symbol name: " + name);
        }
        public static string RepairSymbolName(string name, bool allowVerticalBar)
        {
            var chars = name.ToCharArray(); for (int i = 0; i < chars.Length; i++) if ("<>/\\\":;?*=`".IndexOf(chars[i]) >= 0 || (!allowVerticalBar && chars[i] == '|')) chars[i] = '_';
            return new string(chars);
        }
    }

    public static class HostApplicationServices
    {
        private static Database? _working;
        public static Database WorkingDatabase { get => _working!; set => _working = value; }
        public static HostApplicationServicesInstance Current { get; } = new HostApplicationServicesInstance();
    }
    public sealed class HostApplicationServicesInstance
    {
        /// <summary>
        /// Only tests the path as given; AutoCAD also searches the support paths.
        /// </summary>
        public string FindFile(string fileName, Database? db, FindFileHint hint) => System.IO.File.Exists(fileName) ? System.IO.Path.GetFullPath(fileName) : throw new Runtime.Exception(ErrorStatus.FileNotFound, fileName);
        public string UserRegistryProductRootKey => @"Software\Autodesk\AutoCAD\Stand-in";
        public string MachineRegistryProductRootKey => @"Software\Autodesk\AutoCAD\Stand-in";
        public string Product => "AutoCAD Plant 3D (stand-in)";
        public int ReleaseMajorVersion => 25;
        public int ReleaseMinorVersion => 0;
        public string CompanyName => "Stand-in";
        public string GetEnvironmentVariable(string name) => Environment.GetEnvironmentVariable(name) ?? "";
    }
    public enum FindFileHint { Default = 0, FontFile = 1, CompiledShapeFile = 2, TrueTypeFontFile = 3, EmbeddedImageFile = 4, XRefDrawing = 5, PatternFile = 6, ArxApplication = 7 }
}
