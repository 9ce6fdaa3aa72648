// Stand-in for the CAD host's API: Autodesk.AutoCAD.Runtime (commands, extension applications, RX classes, errors).
using System;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Runtime
{
    [Flags]
    public enum CommandFlags
    {
        Modal = 0, Transparent = 1, UsePickSet = 2, Redraw = 4, NoPerspective = 8, NoMultiple = 16, NoTileMode = 32,
        NoPaperSpace = 64, NoOem = 256, Undefined = 512, InProgress = 1024, Defun = 2048, NoNewStack = 65536,
        NoInternalLock = 131072, DocReadLock = 524288, DocExclusiveLock = 1048576, Session = 2097152,
        Interruptible = 4194304, NoHistory = 8388608, NoUndoMarker = 16777216, NoBlockEditor = 33554432,
        NoActionRecording = 67108864, ActionMacro = 134217728, NoInferConstraint = 1073741824,
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) : this(null, globalName, null, CommandFlags.Modal, null, null, null) { }
        public CommandMethodAttribute(string globalName, CommandFlags flags) : this(null, globalName, null, flags, null, null, null) { }
        public CommandMethodAttribute(string groupName, string globalName, CommandFlags flags) : this(groupName, globalName, null, flags, null, null, null) { }
        public CommandMethodAttribute(string? groupName, string globalName, string? localizedNameId, CommandFlags flags) : this(groupName, globalName, localizedNameId, flags, null, null, null) { }
        public CommandMethodAttribute(string? groupName, string globalName, string? localizedNameId, CommandFlags flags, string? helpTopic) : this(groupName, globalName, localizedNameId, flags, null, null, helpTopic) { }
        public CommandMethodAttribute(string? groupName, string globalName, string? localizedNameId, CommandFlags flags, Type? contextMenuExtensionType, string? helpFileName, string? helpTopic)
        { GroupName = groupName; GlobalName = globalName; LocalizedNameId = localizedNameId; Flags = flags; ContextMenuExtensionType = contextMenuExtensionType; HelpFileName = helpFileName; HelpTopic = helpTopic; }
        public string? GroupName { get; }
        public string GlobalName { get; }
        public string? LocalizedNameId { get; }
        public CommandFlags Flags { get; }
        public Type? ContextMenuExtensionType { get; }
        public string? HelpFileName { get; }
        public string? HelpTopic { get; }
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class LispFunctionAttribute : Attribute
    {
        public LispFunctionAttribute(string globalName) { GlobalName = globalName; }
        public LispFunctionAttribute(string globalName, string localizedNameId) { GlobalName = globalName; LocalizedNameId = localizedNameId; }
        public string GlobalName { get; }
        public string? LocalizedNameId { get; }
    }

    public interface IExtensionApplication { void Initialize(); void Terminate(); }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExtensionApplicationAttribute : Attribute
    {
        public ExtensionApplicationAttribute(Type? type) { Type = type; }
        public Type? Type { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class CommandClassAttribute : Attribute
    {
        public CommandClassAttribute(Type type) { Type = type; }
        public Type Type { get; }
    }

    public enum ErrorStatus
    {
        OK = 0, NotImplementedYet = 4, InvalidInput = 6, InvalidKey = 12, KeyNotFound = 16, NullObjectId = 17, WasErased = 52, NotOpenForWrite = 54,
        InvalidOpenState = 56, DuplicateKey = 61, DuplicateRecordName = 63, WasOpenForWrite = 76, WasOpenForRead = 77, NotApplicable = 82,
        InvalidIndex = 24, BadDwgFile = 123, FileNotFound = 155, FilerError = 116, NullHandle = 15, UnknownHandle = 18, NotInDatabase = 21,
        LockViolation = 282, InvalidExtents = 28, NoDatabase = 25, WrongDatabase = 27, NotThatKindOfClass = 5, WrongObjectType = 34,
        UserBreak = 100, Other = 9999,
    }

    public class Exception : System.Exception
    {
        public Exception() : this(ErrorStatus.Other) { }
        public Exception(ErrorStatus status) : base(status.ToString()) { ErrorStatus = status; }
        public Exception(ErrorStatus status, string message) : base(message) { ErrorStatus = status; }
        public ErrorStatus ErrorStatus { get; }
    }

    public abstract class DisposableWrapper : IDisposable
    {
        /// <summary>
        /// Every wrapper here gets the same non-zero value, which is backed by no native object; in
        /// the host it points at the wrapped native object.
        /// </summary>
        public IntPtr UnmanagedObject { get; protected set; } = new IntPtr(1);
        public bool IsDisposed { get; private set; }
        public bool AutoDelete { get; set; } = true;
        /// <summary>
        /// Dispose(true) has an empty body here, so disposing only sets IsDisposed and no native
        /// object is released, unlike the host, where a wrapper with AutoDelete set deletes its
        /// native object.
        /// </summary>
        public void Dispose() { if (IsDisposed) return; IsDisposed = true; Dispose(true); GC.SuppressFinalize(this); }
        protected virtual void Dispose(bool disposing) { }
    }

    public class RXObject : DisposableWrapper
    {
        public static RXClass GetClass(Type type) => RXClass.GetClass(type);
        public virtual RXClass GetRXClass() => RXClass.GetClass(GetType());
    }

    public sealed class RXClass
    {
        private static readonly Dictionary<Type, RXClass> Classes = new Dictionary<Type, RXClass>();
        private RXClass(Type type) { Type = type; }
        public Type Type { get; }
        /// <summary>
        /// Derived from the .NET type name and namespace through this table, and any other type
        /// gives its bare .NET name; the host reports the native class's registered name.
        /// </summary>
        public string Name => Type.Name switch
        {
            "DBText" => "AcDbText", "DBPoint" => "AcDbPoint", "Polyline3d" => "AcDb3dPolyline", "Polyline2d" => "AcDb2dPolyline", "Solid3d" => "AcDb3dSolid",
            "DBDictionary" => "AcDbDictionary", "DBObject" => "AcDbObject", "Entity" => "AcDbEntity", "PolylineVertex3d" => "AcDb3dPolylineVertex",
            "Document" => "AcApDocument", "Database" => "AcDbDatabase", var n when Type.Namespace?.EndsWith("DatabaseServices") == true => "AcDb" + n,
            // The host names its plant objects AcPpDb3d... (3D piping) and AcPpDb... (P&ID).
            var n when Type.Namespace == "Autodesk.ProcessPower.PnP3dObjects" => "AcPpDb3d" + n,
            var n when Type.Namespace == "Autodesk.ProcessPower.PnIDObjects" => "AcPpDb" + n, var n => n,
        };
        /// <summary>
        /// The .NET type name in upper case, except for the names listed; the host gives each
        /// class's registered DXF name.
        /// </summary>
        public string DxfName => Type.Name.ToUpperInvariant() switch
        {
            "BLOCKREFERENCE" => "INSERT", "DBTEXT" => "TEXT", "DBPOINT" => "POINT", "POLYLINE" => "LWPOLYLINE", "POLYLINE3D" => "POLYLINE",
            "DBDICTIONARY" => "DICTIONARY", "SOLID3D" => "3DSOLID", "ATTRIBUTEREFERENCE" => "ATTRIB", "ATTRIBUTEDEFINITION" => "ATTDEF",
            "BLOCKTABLERECORD" => "BLOCK_RECORD", "LAYERTABLERECORD" => "LAYER", "SUBDMESH" => "MESH", "MLEADER" => "MULTILEADER",
            var n => n,
        };
        /// <summary>
        /// The same for every class here; in the host it names the application that registered the
        /// class.
        /// </summary>
        public string AppName => "ObjectDBX Classes";
        public RXClass? MyParent => Type.BaseType == null || Type.BaseType == typeof(object) ? null : GetClass(Type.BaseType);
        public bool IsDerivedFrom(RXClass other) => other.Type.IsAssignableFrom(Type);
        public static RXClass GetClass(Type type) { lock (Classes) { if (!Classes.TryGetValue(type, out var c)) Classes[type] = c = new RXClass(type); return c; } }
        public override string ToString() => Name;
        /// <summary>
        /// A counter for UnmanagedObject below: each class takes the next value once per session, a
        /// number rather than the native class address the host gives.
        /// </summary>
        private static long _lastPointer;
        /// <summary>The class's native pointer: one value per class for the session.</summary>
        public IntPtr UnmanagedObject { get; } = new IntPtr(System.Threading.Interlocked.Increment(ref _lastPointer));
    }
}
