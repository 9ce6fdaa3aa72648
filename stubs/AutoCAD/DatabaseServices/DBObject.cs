// Stand-in for the CAD host's API: DBObject, XData (ResultBuffer/TypedValue), DBDictionary, Xrecord.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum DxfCode
    {
        Invalid = -9999, XDictionary = -6, PReactors = -5, Operator = -4, XDataStart = -3, FirstEntityId = -2, HeaderId = -2, End = -1,
        Start = 0, Text = 1, XRefPath = 1, ShapeName = 2, BlockName = 2, AttributeTag = 2, SymbolTableName = 2, Description = 3,
        TextFontFile = 3, AttributePrompt = 3, LinetypeName = 6, TextStyleName = 7, LayerName = 8, XCoordinate = 10, YCoordinate = 20, ZCoordinate = 30,
        Real = 40, TxtSize = 40, Angle = 50, Color = 62, Int16 = 70, Int32 = 90, Subclass = 100, ControlString = 102, Handle = 5,
        SoftPointerId = 330, HardPointerId = 340, SoftOwnershipId = 350, HardOwnershipId = 360, Int64 = 160, Bool = 290, Int8 = 280,
        ExtendedDataAsciiString = 1000, ExtendedDataRegAppName = 1001, ExtendedDataControlString = 1002, ExtendedDataLayerName = 1003,
        ExtendedDataBinaryChunk = 1004, ExtendedDataHandle = 1005, ExtendedDataXCoordinate = 1010, ExtendedDataWorldXCoordinate = 1011,
        ExtendedDataReal = 1040, ExtendedDataDist = 1041, ExtendedDataScale = 1042, ExtendedDataInteger16 = 1070, ExtendedDataInteger32 = 1071,
    }

    public struct TypedValue : IEquatable<TypedValue>
    {
        public TypedValue(int typeCode, object? value) { TypeCode = (short)typeCode; Value = value; }
        public TypedValue(int typeCode) : this(typeCode, null) { }
        public short TypeCode { get; }
        public object? Value { get; }
        public bool Equals(TypedValue o) => TypeCode == o.TypeCode && Equals(Value, o.Value);
        public override bool Equals(object? obj) => obj is TypedValue t && Equals(t);
        public override int GetHashCode() => TypeCode ^ (Value?.GetHashCode() ?? 0);
        public override string ToString() => "(" + TypeCode + "," + Value + ")";
        public static bool operator ==(TypedValue a, TypedValue b) => a.Equals(b);
        public static bool operator !=(TypedValue a, TypedValue b) => !a.Equals(b);
    }

    public sealed class ResultBuffer : IEnumerable<TypedValue>, IDisposable
    {
        private readonly List<TypedValue> _values = new List<TypedValue>();
        public ResultBuffer() { }
        public ResultBuffer(params TypedValue[] values) { _values.AddRange(values); }
        public void Add(TypedValue value) => _values.Add(value);
        public void Add(object value) => _values.Add((TypedValue)value);
        public TypedValue[] AsArray() => _values.ToArray();
        public IEnumerator<TypedValue> GetEnumerator() => _values.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        /// <summary>
        /// Dispose does nothing in this stub, whereas AutoCAD's ResultBuffer releases its native
        /// buffer.
        /// </summary>
        public void Dispose() { }
        internal ResultBuffer CloneBuffer() => new ResultBuffer(_values.ToArray());
    }

    public abstract class DBObject : GraphicsInterface.Drawable
    {
        internal readonly Dictionary<string, object?> Props = new Dictionary<string, object?>();
        internal Database? Db;
        internal long HandleValue;
        private bool _writeEnabled;

        protected T Get<T>(T fallback = default!, [CallerMemberName] string name = "") => Props.TryGetValue(name, out var v) && v is T t ? t : fallback;
        /// <summary>
        /// Setting a property never checks IsWriteEnabled here, unlike AutoCAD, which throws
        /// eNotOpenForWrite when an object opened for read is changed.
        /// </summary>
        protected void Set<T>(T value, [CallerMemberName] string name = "") { Props[name] = value; Db?.NotifyModified(this); }

        public Database Database => Db!;
        public ObjectId ObjectId => Db == null || HandleValue == 0 ? ObjectId.Null : new ObjectId(Db, HandleValue);
        public Handle Handle => new Handle(HandleValue);
        public override ObjectId Id => ObjectId;
        public ObjectId OwnerId { get => Get(ObjectId.Null); set => Set(value); }
        public bool IsErased { get => Get(false); internal set => Props[nameof(IsErased)] = value; }
        public bool IsNewObject => HandleValue == 0;
        public override bool IsPersistent => Db != null && HandleValue != 0;
        public bool IsWriteEnabled => _writeEnabled || Db == null;
        /// <summary>
        /// These flags are fixed values in this stub; AutoCAD reports the object's actual read,
        /// notify, modified, undo and proxy state.
        /// </summary>
        public bool IsReadEnabled => true;
        public bool IsNotifyEnabled => false;
        public bool IsModified => true;
        public bool IsUndoing => false;
        public bool IsTransactionResident => Db != null;
        public bool IsAProxy => false;

        internal void Open(OpenMode mode) { if (mode == OpenMode.ForWrite) { Db?.CurrentTransaction?.Snapshot(this); _writeEnabled = true; } }
        public void UpgradeOpen() => Open(OpenMode.ForWrite);
        public void DowngradeOpen() => _writeEnabled = false;
        public void UpgradeFromNotify() { }
        public void DowngradeToNotify(bool wasWritable) { }
        /// <summary>
        /// Close and Cancel are empty here, whereas AutoCAD closes the object or throws away its
        /// changes.
        /// </summary>
        public void Close() { }
        public void Cancel() { }

        public void Erase() => Erase(true);
        /// <summary>
        /// Erasing works here whether or not the object is open for write; AutoCAD throws
        /// eNotOpenForWrite for an object opened only for read.
        /// </summary>
        public virtual void Erase(bool erasing)
        {
            if (IsErased == erasing) return;
            Db?.CurrentTransaction?.Snapshot(this);
            IsErased = erasing;
            Db?.NotifyErased(this, erasing);
        }

        public ObjectId ExtensionDictionary { get => Get(ObjectId.Null); internal set => Props[nameof(ExtensionDictionary)] = value; }
        public void CreateExtensionDictionary()
        {
            if (!ExtensionDictionary.IsNull || Db == null) return;
            var dict = new DBDictionary();
            Db.Add(dict, ObjectId);
            Db.CurrentTransaction?.Created(dict);
            ExtensionDictionary = dict.ObjectId;
        }
        public void ReleaseExtensionDictionary()
        {
            if (ExtensionDictionary.Target is DBDictionary d && d.Count == 0) { d.Erase(); ExtensionDictionary = ObjectId.Null; }
        }

        public ResultBuffer? XData
        {
            get { var all = Get<List<TypedValue>?>(null); return all == null || all.Count == 0 ? null : new ResultBuffer(all.ToArray()); }
            set
            {
                if (value == null) return;
                var incoming = value.AsArray();
                var current = Get<List<TypedValue>?>(null) ?? new List<TypedValue>();
                var result = new List<TypedValue>();
                // Application names are not checked against the RegAppTable in this stub, unlike
                // AutoCAD, which rejects XData for an application that is not registered.
                var apps = new HashSet<string>(incoming.Where(t => t.TypeCode == (short)DxfCode.ExtendedDataRegAppName).Select(t => t.Value as string ?? ""), StringComparer.OrdinalIgnoreCase);
                foreach (var group in SplitByApp(current)) if (!apps.Contains(group.Key)) result.AddRange(group.Value);
                foreach (var group in SplitByApp(incoming.ToList())) if (group.Value.Count > 1) result.AddRange(group.Value);
                Set(result, nameof(XData));
            }
        }
        private static List<KeyValuePair<string, List<TypedValue>>> SplitByApp(List<TypedValue> values)
        {
            var groups = new List<KeyValuePair<string, List<TypedValue>>>();
            foreach (var v in values)
            {
                if (v.TypeCode == (short)DxfCode.ExtendedDataRegAppName) groups.Add(new KeyValuePair<string, List<TypedValue>>(v.Value as string ?? "", new List<TypedValue> { v }));
                else if (groups.Count > 0) groups[groups.Count - 1].Value.Add(v);
            }
            return groups;
        }
        public ResultBuffer? GetXDataForApplication(string applicationName)
        {
            var all = Get<List<TypedValue>?>(null, nameof(XData)); if (all == null) return null;
            var group = SplitByApp(all).FirstOrDefault(g => string.Equals(g.Key, applicationName, StringComparison.OrdinalIgnoreCase));
            return group.Value == null ? null : new ResultBuffer(group.Value.ToArray());
        }

        public virtual DBObject Clone()
        {
            var copy = (DBObject)Activator.CreateInstance(GetType(), true)!;
            foreach (var kv in Props) copy.Props[kv.Key] = Storage.CopyValue(kv.Value);
            copy.Props.Remove(nameof(ExtensionDictionary)); copy.Props.Remove(nameof(OwnerId));
            return copy;
        }
        /// <summary>
        /// SwapIdWith does nothing in this stub, whereas AutoCAD swaps the ids of the two objects.
        /// </summary>
        public void SwapIdWith(ObjectId otherId, bool swapXdata, bool swapExtDict) { }
        /// <summary>Moves the world points of the XData (1011) and turns its world displacements (1012) and directions (1013).</summary>
        public void XDataTransformBy(Geometry.Matrix3d transform)
        {
            var all = Get<List<TypedValue>?>(null, nameof(XData)); if (all == null) return;
            Set(all.Select(t => t.Value is Geometry.Point3d p && t.TypeCode == 1011 ? new TypedValue(1011, p.TransformBy(transform))
                : t.Value is Geometry.Vector3d v && t.TypeCode == 1012 ? new TypedValue(1012, v.TransformBy(transform))
                : t.Value is Geometry.Vector3d d && t.TypeCode == 1013 ? new TypedValue(1013, d.TransformBy(transform).GetNormal()) : t).ToList(), nameof(XData));
        }
        public void RecordGraphicsModified(bool setModified) { }
        public event ObjectEventHandler? Modified;
        public event ObjectErasedEventHandler? Erased;
        internal void RaiseModified() => Modified?.Invoke(this, new ObjectEventArgs(this));
        internal void RaiseErased(bool erased) => Erased?.Invoke(this, new ObjectErasedEventArgs(this, erased));
        public override string ToString() => GetType().Name + "(" + Handle + ")";
    }

    public struct DBDictionaryEntry
    {
        public DBDictionaryEntry(string key, ObjectId value) { Key = key; Value = value; }
        public string Key { get; }
        public ObjectId Value { get; }
        public ObjectId m_value => Value;
    }

    public class DBDictionary : DBObject, IEnumerable<DBDictionaryEntry>
    {
        internal SortedDictionary<string, ObjectId> Entries
        {
            get { if (!(Props.TryGetValue(nameof(Entries), out var v) && v is SortedDictionary<string, ObjectId> d)) Props[nameof(Entries)] = d = new SortedDictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase); return d; }
        }
        public int Count => Entries.Count(e => !e.Value.IsErased);
        public bool TreatElementsAsHard { get => Get(false); set => Set(value); }
        public bool Contains(string key) => Entries.TryGetValue(key, out var id) && !id.IsErased;
        public bool Contains(ObjectId id) => Entries.Values.Contains(id) && !id.IsErased;
        public ObjectId GetAt(string key) => Contains(key) ? Entries[key] : throw new Runtime.Exception(ErrorStatus.KeyNotFound, "Key not found: " + key);
        public ObjectId SetAt(string key, DBObject value)
        {
            if (Db == null) throw new Runtime.Exception(ErrorStatus.NoDatabase);
            Db.CurrentTransaction?.Snapshot(this);
            if (value.Db == null) Db.Add(value, ObjectId); else value.OwnerId = ObjectId;
            if (Entries.TryGetValue(key, out var old) && old != value.ObjectId && old.Target is DBObject o) o.Erase();
            Entries[key] = value.ObjectId; Db.NotifyModified(this);
            return value.ObjectId;
        }
        public void Remove(string key) { Db?.CurrentTransaction?.Snapshot(this); if (!Entries.Remove(key)) throw new Runtime.Exception(ErrorStatus.KeyNotFound); }
        public void Remove(ObjectId id) { Db?.CurrentTransaction?.Snapshot(this); foreach (var k in Entries.Where(e => e.Value == id).Select(e => e.Key).ToList()) Entries.Remove(k); }
        public string NameAt(ObjectId id) => Entries.FirstOrDefault(e => e.Value == id).Key;
        public void SetName(string oldName, string newName) { var id = GetAt(oldName); Entries.Remove(oldName); Entries[newName] = id; }
        public IEnumerator<DBDictionaryEntry> GetEnumerator() => Entries.Where(e => !e.Value.IsErased).Select(e => new DBDictionaryEntry(e.Key, e.Value)).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public override void Erase(bool erasing)
        {
            base.Erase(erasing);
            if (erasing) foreach (var id in Entries.Values) if (id.Target is DBObject o && o.OwnerId == ObjectId) o.Erase();
        }
    }

    public class Xrecord : DBObject
    {
        public ResultBuffer? Data
        {
            get { var v = Get<List<TypedValue>?>(null); return v == null ? null : new ResultBuffer(v.ToArray()); }
            set => Set(value == null ? null : value.AsArray().ToList());
        }
        public bool XlateReferences { get => Get(true); set => Set(value); }
    }
}
