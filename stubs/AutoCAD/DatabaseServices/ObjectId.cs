// Stand-in for the CAD host's API: ObjectId, Handle, OpenMode, collections and small value types of Autodesk.AutoCAD.DatabaseServices.
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode { ForRead = 0, ForWrite = 1, ForNotify = 2 }
    public enum DwgVersion { AC1021 = 27, AC1024 = 29, AC1027 = 31, AC1032 = 33, Current = 33, Newest = 33, MC0To0 = 0 }
    public enum FileOpenMode { OpenForReadAndReadShare = 1, OpenForReadAndWriteNoShare = 2, OpenForReadAndAllShare = 3, OpenTryForReadShare = 4 }
    public enum DuplicateRecordCloning { NotApplicable = 0, Ignore = 1, Replace = 2, XrefMangleName = 3, MangleName = 4, UnmangleName = 5 }
    public enum UnitsValue { Undefined = 0, Inches = 1, Feet = 2, Miles = 3, Millimeters = 4, Centimeters = 5, Meters = 6, Kilometers = 7 }
    public enum MeasurementValue { English = 0, Metric = 1 }
    public enum LineWeight { ByLineWeightDefault = -3, ByBlock = -2, ByLayer = -1, LineWeight000 = 0, LineWeight005 = 5, LineWeight009 = 9, LineWeight013 = 13, LineWeight015 = 15, LineWeight018 = 18, LineWeight020 = 20, LineWeight025 = 25, LineWeight030 = 30, LineWeight035 = 35, LineWeight040 = 40, LineWeight050 = 50, LineWeight053 = 53, LineWeight060 = 60, LineWeight070 = 70, LineWeight080 = 80, LineWeight090 = 90, LineWeight100 = 100, LineWeight106 = 106, LineWeight120 = 120, LineWeight140 = 140, LineWeight158 = 158, LineWeight200 = 200, LineWeight211 = 211 }
    public enum XrefStatus { NotAnXref = 0, Resolved = 1, Unloaded = 2, Unreferenced = 3, FileNotFound = 4, Unresolved = 5 }

    public struct Handle : IEquatable<Handle>, IComparable<Handle>
    {
        public Handle(long value) { Value = value; }
        public long Value { get; }
        public bool IsNull => Value == 0;
        public bool Equals(Handle other) => Value == other.Value;
        public int CompareTo(Handle other) => Value.CompareTo(other.Value);
        public override bool Equals(object? obj) => obj is Handle h && Equals(h);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString("X", CultureInfo.InvariantCulture);
        public static bool operator ==(Handle a, Handle b) => a.Value == b.Value;
        public static bool operator !=(Handle a, Handle b) => a.Value != b.Value;
        public static bool TryParse(string? text, out Handle handle)
        {
            handle = default; text = text?.Trim();
            if (string.IsNullOrEmpty(text) || !long.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v) || v <= 0) return false;
            handle = new Handle(v); return true;
        }
    }

    public struct ObjectId : IEquatable<ObjectId>, IComparable<ObjectId>
    {
        private readonly Database? _db;
        private readonly long _handle;
        internal ObjectId(Database db, long handle) { _db = db; _handle = handle; }
        public static ObjectId Null => default;
        public bool IsNull => _db == null || _handle == 0;
        public Database Database => _db!;
        public Handle Handle => new Handle(_handle);
        public long OldIdPtr => _handle;
        internal DBObject? Target => _db?.Find(_handle);
        public bool IsValid => Target != null;
        public bool IsErased => Target?.IsErased ?? false;
        /// <summary>
        /// Same as IsErased in this stub; in AutoCAD it is also true when an owner further up the
        /// ownership chain is erased.
        /// </summary>
        public bool IsEffectivelyErased => IsErased;
        public bool IsResident => Target != null;
        public bool IsWellBehaved => Target != null;
        public RXClass ObjectClass => RXClass.GetClass(Target?.GetType() ?? typeof(DBObject));
        public DBObject GetObject(OpenMode mode) => GetObject(mode, false, false);
        public DBObject GetObject(OpenMode mode, bool openErased) => GetObject(mode, openErased, false);
        /// <summary>
        /// Opens the object directly with no transaction needed, whereas AutoCAD's GetObject throws
        /// when no top transaction is active; the checks run in order: null id, unknown handle,
        /// then erased unless openErased is set.
        /// </summary>
        public DBObject GetObject(OpenMode mode, bool openErased, bool forceOpenOnLockedLayer)
        {
            if (IsNull) throw new Runtime.Exception(ErrorStatus.NullObjectId);
            var o = Target ?? throw new Runtime.Exception(ErrorStatus.UnknownHandle);
            if (o.IsErased && !openErased) throw new Runtime.Exception(ErrorStatus.WasErased);
            o.Open(mode); return o;
        }
        public DBObject Open(OpenMode mode) => GetObject(mode);
        public DBObject Open(OpenMode mode, bool openErased) => GetObject(mode, openErased);
        public bool Equals(ObjectId other) => (IsNull && other.IsNull) || (ReferenceEquals(_db, other._db) && _handle == other._handle);
        public int CompareTo(ObjectId other) => _handle.CompareTo(other._handle);
        public override bool Equals(object? obj) => obj is ObjectId id && Equals(id);
        public override int GetHashCode() => IsNull ? 0 : _handle.GetHashCode();
        /// <summary>
        /// Prints the handle value in decimal, while AutoCAD prints the object's internal id.
        /// </summary>
        public override string ToString() => "(" + _handle.ToString(CultureInfo.InvariantCulture) + ")";
        public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);
        public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
        public static bool operator <(ObjectId a, ObjectId b) => a._handle < b._handle;
        public static bool operator >(ObjectId a, ObjectId b) => a._handle > b._handle;
    }

    public class ObjectIdCollection : System.Collections.ObjectModel.Collection<ObjectId>, IDisposable
    {
        public ObjectIdCollection() { }
        public ObjectIdCollection(ObjectId[] ids) { foreach (var id in ids) Add(id); }
        public ObjectIdCollection(IEnumerable<ObjectId> ids) { foreach (var id in ids) Add(id); }
        public ObjectId[] ToArray() { var a = new ObjectId[Count]; CopyTo(a, 0); return a; }
        /// <summary>
        /// Does nothing in this stub, whereas AutoCAD's collection frees native memory on Dispose.
        /// </summary>
        public void Dispose() { }
    }

    public class DBObjectCollection : System.Collections.ObjectModel.Collection<DBObject>, IDisposable
    {
        public DBObject[] ToArray() { var a = new DBObject[Count]; CopyTo(a, 0); return a; }
        public void Dispose() { }
    }

    public sealed class IdPair
    {
        public IdPair(ObjectId key, ObjectId value, bool isCloned) { Key = key; Value = value; IsCloned = isCloned; }
        public ObjectId Key { get; }
        public ObjectId Value { get; }
        public bool IsCloned { get; }
        /// <summary>
        /// Always true in this stub; AutoCAD gives false for pairs whose objects were cloned only
        /// as dependents of the requested ones.
        /// </summary>
        public bool IsPrimary => true;
    }

    public sealed class IdMapping : IEnumerable<IdPair>, IDisposable
    {
        private readonly Dictionary<ObjectId, IdPair> _pairs = new Dictionary<ObjectId, IdPair>();
        public IdPair this[ObjectId key] => _pairs[key];
        public bool Contains(ObjectId key) => _pairs.ContainsKey(key);
        public void Add(IdPair pair) => _pairs[pair.Key] = pair;
        public IEnumerator<IdPair> GetEnumerator() => _pairs.Values.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { }
    }

    public class ObjectEventArgs : EventArgs
    {
        public ObjectEventArgs(DBObject dbObject) { DBObject = dbObject; }
        public DBObject DBObject { get; }
    }
    public class ObjectErasedEventArgs : ObjectEventArgs
    {
        public ObjectErasedEventArgs(DBObject dbObject, bool erased) : base(dbObject) { Erased = erased; }
        public bool Erased { get; }
    }
    public delegate void ObjectEventHandler(object sender, ObjectEventArgs e);
    public delegate void ObjectErasedEventHandler(object sender, ObjectErasedEventArgs e);
}
