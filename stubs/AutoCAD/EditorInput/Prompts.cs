// Stand-in for the CAD host's API: Autodesk.AutoCAD.EditorInput prompt options, results, keywords, selection sets and filters.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus { Other = -5003, Modeless = 5027, None = 5000, Error = -5001, Keyword = -5005, Cancel = -5002, OK = 5100 }

    [Flags]
    public enum UserInputControls
    {
        Accept3dCoordinates = 128, AcceptMouseUpAsPoint = 256, AcceptOtherInputString = 2048, AnyBlankTerminatesInput = 512,
        DoNotEchoCancelForCtrlC = 4, DoNotUpdateLastPoint = 8, GovernedByOrthoMode = 1, GovernedByUCSDetect = 4096,
        InitialBlankTerminatesInput = 1024, NoDwgLimitsChecking = 16, NoNegativeResponseAccepted = 64, NoZDirectionOrtho = 8192,
        NoZeroResponseAccepted = 32, NullResponseAccepted = 2, UseBasePointElevation = 16384, Accept = 0,
    }
    public enum CursorType { NotSpecified = 0, NoSpecialCursor = -1, Crosshair = 1, RectangularCursor = 2, RubberBand = 3, NotRotated = 4, TargetBox = 5, RotatedCrosshair = 6, CrosshairNoRotate = 7, Invisible = 8, EntitySelect = 9, Parallelogram = 10, EntitySelectNoPersp = 11, PkfirstOrGrips = 12, CrosshairDashed = 13, NotSet = 14 }

    public sealed class Keyword
    {
        internal Keyword(string global, string local, string display) { GlobalName = global; LocalName = local; DisplayName = display; }
        public string GlobalName { get; }
        public string LocalName { get; }
        public string DisplayName { get; }
        public bool Visible { get; set; } = true;
        public bool Enabled { get; set; } = true;
        public bool IsReadOnly => false;
    }

    public sealed class KeywordCollection : IEnumerable<Keyword>, IEnumerable
    {
        private readonly List<Keyword> _items = new List<Keyword>();
        public void Add(string globalName) => Add(globalName, globalName, globalName, true, true);
        public void Add(string globalName, string localName) => Add(globalName, localName, localName, true, true);
        public void Add(string globalName, string localName, string displayName) => Add(globalName, localName, displayName, true, true);
        public void Add(string globalName, string localName, string displayName, bool visible, bool enabled) => _items.Add(new Keyword(globalName, localName, displayName) { Visible = visible, Enabled = enabled });
        public void Clear() => _items.Clear();
        public int Count => _items.Count;
        public Keyword this[int index] => _items[index];
        public string Default { get; set; } = "";
        public string GetDisplayString(bool showNoDefault) => _items.Count == 0 ? "" : "[" + string.Join("/", _items.Where(k => k.Visible).Select(k => k.DisplayName)) + "]";
        public IEnumerator<Keyword> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        internal Keyword? Match(string input)
        {
            var text = input.Trim().TrimStart('_');
            var enabled = _items.Where(k => k.Enabled).ToList();
            var exact = enabled.FirstOrDefault(k => string.Equals(k.GlobalName, text, StringComparison.OrdinalIgnoreCase) || string.Equals(k.LocalName, text, StringComparison.OrdinalIgnoreCase) || string.Equals(k.DisplayName, text, StringComparison.OrdinalIgnoreCase));
            if (exact != null || text.Length == 0) return exact;
            var prefix = enabled.Where(k => k.LocalName.StartsWith(text, StringComparison.OrdinalIgnoreCase) || k.GlobalName.StartsWith(text, StringComparison.OrdinalIgnoreCase)).ToList();
            return prefix.Count == 1 ? prefix[0] : null;
        }
    }

    public abstract class PromptOptions
    {
        protected PromptOptions(string message) { Message = message; }
        public string Message { get; set; }
        public KeywordCollection Keywords { get; } = new KeywordCollection();
        public bool AppendKeywordsToMessage { get; set; } = true;
        public bool IsReadOnly => false;
        public void SetMessageAndKeywords(string messageAndKeywords, string globalKeywords)
        {
            Message = messageAndKeywords; Keywords.Clear();
            foreach (var k in globalKeywords.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)) Keywords.Add(k);
        }
        internal virtual string DefaultText => Keywords.Default.Length > 0 ? Keywords.Default : "";
        internal string FullMessage()
        {
            var msg = Message ?? "";
            if (AppendKeywordsToMessage && Keywords.Count > 0 && !msg.Contains("[")) { var t = msg.TrimEnd(); var colon = t.EndsWith(":"); if (colon) t = t.Substring(0, t.Length - 1); msg = t + " " + Keywords.GetDisplayString(false) + (colon ? ": " : " "); }
            return msg;
        }
    }

    public abstract class PromptEditorOptions : PromptOptions { protected PromptEditorOptions(string message) : base(message) { } }

    public class PromptKeywordOptions : PromptOptions
    {
        public PromptKeywordOptions(string message) : base(message) { }
        public PromptKeywordOptions(string messageAndKeywords, string globalKeywords) : base(messageAndKeywords) { SetMessageAndKeywords(messageAndKeywords, globalKeywords); }
        public bool AllowNone { get; set; }
        public bool AllowArbitraryInput { get; set; }
    }

    public class PromptStringOptions : PromptOptions
    {
        public PromptStringOptions(string message) : base(message) { }
        public bool AllowSpaces { get; set; } = true;
        public string DefaultValue { get; set; } = "";
        public bool UseDefaultValue { get; set; }
    }

    public abstract class PromptCornerOptionsBase : PromptOptions
    {
        protected PromptCornerOptionsBase(string message) : base(message) { }
        public bool AllowNone { get; set; }
        public bool AllowArbitraryInput { get; set; }
        public bool UseBasePoint { get; set; }
        public Point3d BasePoint { get; set; }
        public bool UseDashedLine { get; set; }
        public bool LimitsChecked { get; set; }
    }
    public class PromptPointOptions : PromptCornerOptionsBase
    {
        public PromptPointOptions(string message) : base(message) { }
        public PromptPointOptions(string messageAndKeywords, string globalKeywords) : base(messageAndKeywords) { SetMessageAndKeywords(messageAndKeywords, globalKeywords); }
    }
    public class PromptCornerOptions : PromptCornerOptionsBase
    {
        public PromptCornerOptions(string message, Point3d basePoint) : base(message) { BasePoint = basePoint; UseBasePoint = true; }
    }

    public abstract class PromptNumericalOptions : PromptOptions
    {
        protected PromptNumericalOptions(string message) : base(message) { }
        public bool AllowNone { get; set; }
        public bool AllowZero { get; set; } = true;
        public bool AllowNegative { get; set; } = true;
        public bool AllowArbitraryInput { get; set; }
        public bool UseDefaultValue { get; set; }
    }
    public class PromptIntegerOptions : PromptNumericalOptions
    {
        public PromptIntegerOptions(string message) : base(message) { }
        public PromptIntegerOptions(string messageAndKeywords, string globalKeywords, int lowerLimit, int upperLimit) : base(messageAndKeywords) { SetMessageAndKeywords(messageAndKeywords, globalKeywords); LowerLimit = lowerLimit; UpperLimit = upperLimit; }
        public int DefaultValue { get; set; }
        public int LowerLimit { get; set; } = int.MinValue;
        public int UpperLimit { get; set; } = int.MaxValue;
    }
    public class PromptDoubleOptions : PromptNumericalOptions
    {
        public PromptDoubleOptions(string message) : base(message) { }
        public double DefaultValue { get; set; }
    }
    public class PromptDistanceOptions : PromptDoubleOptions
    {
        public PromptDistanceOptions(string message) : base(message) { }
        public bool UseBasePoint { get; set; }
        public Point3d BasePoint { get; set; }
        public bool UseDashedLine { get; set; }
        public bool Only2d { get; set; }
    }
    public class PromptAngleOptions : PromptOptions
    {
        public PromptAngleOptions(string message) : base(message) { }
        public bool AllowNone { get; set; }
        public bool AllowZero { get; set; } = true;
        public bool AllowArbitraryInput { get; set; }
        public bool UseBasePoint { get; set; }
        public Point3d BasePoint { get; set; }
        public bool UseDashedLine { get; set; }
        public double DefaultValue { get; set; }
        public bool UseDefaultValue { get; set; }
    }

    public class PromptEntityOptions : PromptOptions
    {
        private readonly List<(Type type, bool exact)> _allowed = new List<(Type, bool)>();
        public PromptEntityOptions(string message) : base(message) { }
        public PromptEntityOptions(string messageAndKeywords, string globalKeywords) : base(messageAndKeywords) { SetMessageAndKeywords(messageAndKeywords, globalKeywords); }
        public bool AllowNone { get; set; }
        public bool AllowObjectOnLockedLayer { get; set; }
        public string RejectMessage { get; private set; } = "";
        public void SetRejectMessage(string message) => RejectMessage = message;
        public void AddAllowedClass(Type type, bool exactMatch) => _allowed.Add((type, exactMatch));
        public void RemoveAllowedClass(Type type) => _allowed.RemoveAll(a => a.type == type);
        internal bool Allows(Type t) => _allowed.Count == 0 || _allowed.Any(a => a.exact ? a.type == t : a.type.IsAssignableFrom(t));
    }
    public class PromptNestedEntityOptions : PromptEntityOptions { public PromptNestedEntityOptions(string message) : base(message) { } }

    public class SelectionTextInputEventArgs : EventArgs
    {
        public SelectionTextInputEventArgs(string input) { Input = input; }
        public string Input { get; }
        public void AddObjects(ObjectId[] ids) => Added.AddRange(ids);
        internal List<ObjectId> Added { get; } = new List<ObjectId>();
    }
    public delegate void SelectionTextInputEventHandler(object sender, SelectionTextInputEventArgs e);

    public class PromptSelectionOptions
    {
        public string MessageForAdding { get; set; } = "Select objects: ";
        public string MessageForRemoval { get; set; } = "Remove objects: ";
        public bool SingleOnly { get; set; }
        public bool SinglePickInSpace { get; set; }
        public bool SelectEverythingInAperture { get; set; }
        public bool AllowDuplicates { get; set; }
        public bool AllowSubSelections { get; set; }
        public bool RejectObjectsFromNonCurrentSpace { get; set; }
        public bool RejectObjectsOnLockedLayers { get; set; }
        public bool RejectPaperspaceViewport { get; set; }
        public bool ForceSubSelections { get; set; }
        public KeywordCollection Keywords { get; } = new KeywordCollection();
        /// <summary>
        /// keywordsDisplay is ignored in this stub; the host uses it as the shown text for the
        /// keywords.
        /// </summary>
        public void SetKeywords(string keywordsDisplay, string globalKeywords) { Keywords.Clear(); foreach (var k in globalKeywords.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)) Keywords.Add(k); }
        public event SelectionTextInputEventHandler? KeywordInput;
        public event SelectionTextInputEventHandler? UnknownInput;
        internal bool RaiseKeyword(string input, List<ObjectId> into)
        {
            var kw = Keywords.Match(input); if (kw == null || KeywordInput == null) return false;
            var e = new SelectionTextInputEventArgs(kw.GlobalName); KeywordInput(this, e); into.AddRange(e.Added); return true;
        }
    }

    public class PromptResult
    {
        internal PromptResult(PromptStatus status, string stringResult) { Status = status; StringResult = stringResult; }
        public PromptStatus Status { get; }
        public string StringResult { get; }
        public override string ToString() => "(" + Status + "," + StringResult + ")";
    }
    public class PromptPointResult : PromptResult
    {
        internal PromptPointResult(PromptStatus status, string s, Point3d value) : base(status, s) { Value = value; }
        public Point3d Value { get; }
    }
    public class PromptEntityResult : PromptResult
    {
        internal PromptEntityResult(PromptStatus status, string s, ObjectId id, Point3d picked) : base(status, s) { ObjectId = id; PickedPoint = picked; }
        public ObjectId ObjectId { get; }
        public Point3d PickedPoint { get; }
    }
    public class PromptNestedEntityResult : PromptEntityResult
    {
        internal PromptNestedEntityResult(PromptStatus status, string s, ObjectId id, Point3d picked) : base(status, s, id, picked) { }
        /// <summary>
        /// Always identity here, and GetContainers is always empty; the host gives the transform
        /// from the picked entity's block into world coordinates and the chain of containing block
        /// references.
        /// </summary>
        public Matrix3d Transform => Matrix3d.Identity;
        public ObjectId[] GetContainers() => Array.Empty<ObjectId>();
    }
    public class PromptIntegerResult : PromptResult
    {
        internal PromptIntegerResult(PromptStatus status, string s, int value) : base(status, s) { Value = value; }
        public int Value { get; }
    }
    public class PromptDoubleResult : PromptResult
    {
        internal PromptDoubleResult(PromptStatus status, string s, double value) : base(status, s) { Value = value; }
        public double Value { get; }
    }
    public class PromptSelectionResult : PromptResult
    {
        internal PromptSelectionResult(PromptStatus status, SelectionSet? value) : base(status, "") { Value = value!; }
        public SelectionSet Value { get; }
    }

    public enum SelectionMethod { NonGraphical = 0, PickPoint = 1, Window = 2, Crossing = 3, Fence = 4, Unavailable = 5, SubEntity = 6 }
    public class SelectedObject
    {
        public SelectedObject(ObjectId id, SelectionMethod method, IntPtr gsMarker) { ObjectId = id; SelectionMethod = method; GraphicsSystemMarker = gsMarker; }
        public ObjectId ObjectId { get; }
        public SelectionMethod SelectionMethod { get; }
        public IntPtr GraphicsSystemMarker { get; }
    }

    public abstract class SelectionSet : IEnumerable<SelectedObject>, IEnumerable, IDisposable
    {
        public abstract int Count { get; }
        public abstract ObjectId[] GetObjectIds();
        public abstract SelectedObject this[int index] { get; }
        public static SelectionSet FromObjectIds(ObjectId[] ids) => new ObjectIdSelectionSet(ids);
        public IEnumerator<SelectedObject> GetEnumerator() { for (int i = 0; i < Count; i++) yield return this[i]; }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        /// <summary>
        /// Empty in this stub; the host's Dispose releases the underlying native selection set.
        /// </summary>
        public void Dispose() { }
    }
    internal sealed class ObjectIdSelectionSet : SelectionSet
    {
        private readonly ObjectId[] _ids;
        internal ObjectIdSelectionSet(IEnumerable<ObjectId> ids) { _ids = ids.Distinct().ToArray(); }
        public override int Count => _ids.Length;
        public override ObjectId[] GetObjectIds() => (ObjectId[])_ids.Clone();
        public override SelectedObject this[int index] => new SelectedObject(_ids[index], SelectionMethod.NonGraphical, IntPtr.Zero);
    }

    public class SelectionFilter
    {
        private readonly TypedValue[] _values;
        public SelectionFilter(TypedValue[] value) { _values = value ?? Array.Empty<TypedValue>(); }
        public TypedValue[] GetFilter() => (TypedValue[])_values.Clone();
        internal bool Accepts(Entity e)
        {
            foreach (var tv in _values)
            {
                var pattern = tv.Value?.ToString() ?? "";
                // Group codes not listed below, including the -4 logical operators, pass every
                // entity in this stub; the host filters on them too.
                switch (tv.TypeCode)
                {
                    case (short)DxfCode.Start: if (!Wild(pattern, e.GetRXClass().DxfName) && !Wild(pattern, e.GetType().Name)) return false; break;
                    case (short)DxfCode.LayerName: if (!Wild(pattern, e.Layer)) return false; break;
                    case (short)DxfCode.BlockName: if (e is BlockReference br && !Wild(pattern, br.Name)) return false; break;
                    case (short)DxfCode.Color: if (Convert.ToInt32(tv.Value) != e.ColorIndex) return false; break;
                    case (short)DxfCode.ExtendedDataRegAppName: if (e.GetXDataForApplication(pattern) == null) return false; break;
                }
            }
            return true;
        }
        /// <summary>
        /// Only * and ? wildcards and comma-separated alternatives are matched here; the host also
        /// understands #, @, ~, brackets and its other wildcard characters.
        /// </summary>
        private static bool Wild(string pattern, string value)
        {
            foreach (var p in pattern.Split(','))
            {
                var rx = "^" + System.Text.RegularExpressions.Regex.Escape(p.Trim()).Replace("\\*", ".*").Replace("\\?", ".") + "$";
                if (System.Text.RegularExpressions.Regex.IsMatch(value, rx, System.Text.RegularExpressions.RegexOptions.IgnoreCase)) return true;
            }
            return false;
        }
    }
}
