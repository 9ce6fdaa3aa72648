// Stand-in for the CAD host's API: the stand-in's own plain text drawing format (one object per block of lines, typed property values).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// Saves a database as text: a header line, the next handle, the database properties, then each
    /// object in handle order under its type's full name, with one line per property. Each value is
    /// written as a tag, a colon and a body, such as "b:1" for true, and a type it doesn't know
    /// falls back to plain text. Backslashes, line breaks and semicolons are escaped, and list
    /// items are joined by semicolons. Read creates objects by reflection from the type name and
    /// registers them. It decodes property values only after every object is loaded, so an "id:"
    /// handle finds its object in the database.
    /// </summary>
    internal static class Storage
    {
        private const string Magic = "AUTOCAD-STAND-IN-DRAWING 1";
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        internal static object? CopyValue(object? v) => v switch
        {
            List<Point3d> l => new List<Point3d>(l),
            List<ObjectId> l => new List<ObjectId>(l),
            List<double> l => new List<double>(l),
            List<int> l => new List<int>(l),
            List<TypedValue> l => new List<TypedValue>(l),
            SortedDictionary<string, ObjectId> d => new SortedDictionary<string, ObjectId>(d, StringComparer.OrdinalIgnoreCase),
            _ => v,
        };

        internal static string Write(Database db)
        {
            var sb = new StringBuilder(); sb.Append(Magic).Append('\n');
            sb.Append("next ").Append(db.NextHandle.ToString(Inv)).Append('\n');
            foreach (var kv in db.Props) sb.Append("db ").Append(kv.Key).Append('=').Append(Esc(Encode(kv.Value))).Append('\n');
            foreach (var o in db.AllObjects.OrderBy(o => o.HandleValue))
            {
                sb.Append("object ").Append(o.HandleValue.ToString("X", Inv)).Append(' ').Append(o.GetType().FullName).Append('\n');
                foreach (var kv in o.Props) sb.Append(' ').Append(kv.Key).Append('=').Append(Esc(Encode(kv.Value))).Append('\n');
            }
            sb.Append("end\n");
            return sb.ToString();
        }

        internal static void Read(Database db, string text)
        {
            var lines = text.Replace("\r\n", "\n").Split('\n');
            if (lines.Length == 0 || lines[0] != Magic) throw new FormatException("missing header");
            DBObject? current = null;
            var pending = new List<(Dictionary<string, object?> target, string key, string value)>();
            foreach (var line in lines.Skip(1))
            {
                if (line.Length == 0 || line == "end") continue;
                if (line.StartsWith("next ")) { db.NextHandle = long.Parse(line.Substring(5), Inv); continue; }
                if (line.StartsWith("db ")) { var (k, v) = Split(line.Substring(3)); pending.Add((db.Props, k, v)); continue; }
                if (line.StartsWith("object "))
                {
                    var parts = line.Split(' ');
                    var type = typeof(Storage).Assembly.GetType(parts[2]) ?? throw new FormatException("unknown type " + parts[2]);
                    current = (DBObject)Activator.CreateInstance(type, true)!;
                    current.HandleValue = long.Parse(parts[1], NumberStyles.HexNumber, Inv);
                    db.AddLoaded(current); continue;
                }
                if (line.StartsWith(" ") && current != null) { var (k, v) = Split(line.Substring(1)); pending.Add((current.Props, k, v)); }
            }
            foreach (var (target, key, value) in pending) target[key] = Decode(db, Unesc(value));
        }

        private static (string, string) Split(string s) { var i = s.IndexOf('='); return (s.Substring(0, i), s.Substring(i + 1)); }
        private static string Esc(string s) => s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace(";", "\\s");
        private static string Unesc(string s)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '\\' || i + 1 >= s.Length) { sb.Append(s[i]); continue; }
                var c = s[++i]; sb.Append(c == 'n' ? '\n' : c == 'r' ? '\r' : c == 's' ? ';' : c);
            }
            return sb.ToString();
        }
        private static IEnumerable<string> SplitList(string s)
        {
            if (s.Length == 0) yield break;
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '\\' && i + 1 < s.Length) { sb.Append(s[i]).Append(s[++i]); continue; }
                if (s[i] == ';') { yield return Unesc(sb.ToString()); sb.Clear(); continue; }
                sb.Append(s[i]);
            }
            yield return Unesc(sb.ToString());
        }
        private static string D(double d) => d.ToString("R", Inv);
        private static double P(string s) => double.Parse(s, Inv);
        private static double[] Nums(string s) => s.Split(',').Select(P).ToArray();
        private static string List<T>(string tag, IEnumerable<T> items) => tag + ":" + string.Join(";", items.Select(i => Esc(Encode(i))));

        private static string Encode(object? v) => v switch
        {
            null => "null:",
            string s => "s:" + s,
            bool b => "b:" + (b ? "1" : "0"),
            int i => "i:" + i.ToString(Inv),
            short i => "h:" + i.ToString(Inv),
            long l => "l:" + l.ToString(Inv),
            double d => "d:" + D(d),
            byte b => "y:" + b.ToString(Inv),
            Point3d p => "p3:" + D(p.X) + "," + D(p.Y) + "," + D(p.Z),
            Vector3d p => "v3:" + D(p.X) + "," + D(p.Y) + "," + D(p.Z),
            Point2d p => "p2:" + D(p.X) + "," + D(p.Y),
            Vector2d p => "v2:" + D(p.X) + "," + D(p.Y),
            Scale3d p => "sc:" + D(p.X) + "," + D(p.Y) + "," + D(p.Z),
            Extents2d e => "e2:" + D(e.MinPoint.X) + "," + D(e.MinPoint.Y) + "," + D(e.MaxPoint.X) + "," + D(e.MaxPoint.Y),
            Matrix3d m => "m:" + string.Join(",", m.ToArray().Select(D)),
            ObjectId id => "id:" + (id.IsNull ? "0" : id.Handle.ToString()),
            Handle h => "hd:" + h.ToString(),
            Colors.Color c => "c:" + c.Encode(),
            Colors.Transparency t => "t:" + (int)t.TransparencyMethod + "," + t.Alpha,
            Enum e => "en:" + e.GetType().FullName + "," + Convert.ToInt64(e, Inv).ToString(Inv),
            TypedValue tv => "tv:" + tv.TypeCode.ToString(Inv) + "," + Encode(tv.Value),
            List<Point3d> l => List("lp3", l),
            List<ObjectId> l => List("lid", l),
            List<double> l => List("ld", l),
            List<int> l => List("li", l),
            List<TypedValue> l => List("ltv", l),
            SortedDictionary<string, ObjectId> d => "map:" + string.Join(";", d.Select(kv => Esc(Esc(kv.Key) + ";" + Esc(Encode(kv.Value))))),
            _ => "s:" + v,
        };

        private static object? Decode(Database db, string s)
        {
            var i = s.IndexOf(':'); var tag = s.Substring(0, i); var body = s.Substring(i + 1);
            switch (tag)
            {
                case "null": return null;
                case "s": return body;
                case "b": return body == "1";
                case "i": return int.Parse(body, Inv);
                case "h": return short.Parse(body, Inv);
                case "l": return long.Parse(body, Inv);
                case "d": return P(body);
                case "y": return byte.Parse(body, Inv);
                case "p3": { var n = Nums(body); return new Point3d(n[0], n[1], n[2]); }
                case "v3": { var n = Nums(body); return new Vector3d(n[0], n[1], n[2]); }
                case "p2": { var n = Nums(body); return new Point2d(n[0], n[1]); }
                case "v2": { var n = Nums(body); return new Vector2d(n[0], n[1]); }
                case "sc": { var n = Nums(body); return new Scale3d(n[0], n[1], n[2]); }
                case "e2": { var n = Nums(body); return new Extents2d(n[0], n[1], n[2], n[3]); }
                case "m": return new Matrix3d(Nums(body));
                case "id": { var h = long.Parse(body, NumberStyles.HexNumber, Inv); return h == 0 ? ObjectId.Null : new ObjectId(db, h); }
                case "hd": return new Handle(long.Parse(body, NumberStyles.HexNumber, Inv));
                case "c": return Colors.Color.Decode(body);
                case "t": { var p = body.Split(','); var m = (Colors.TransparencyMethod)int.Parse(p[0], Inv); return m == Colors.TransparencyMethod.ByAlpha ? new Colors.Transparency(byte.Parse(p[1], Inv)) : new Colors.Transparency(m); }
                case "en": { var c = body.LastIndexOf(','); var t = typeof(Storage).Assembly.GetType(body.Substring(0, c))!; return Enum.ToObject(t, long.Parse(body.Substring(c + 1), Inv)); }
                case "tv": { var c = body.IndexOf(','); return new TypedValue(short.Parse(body.Substring(0, c), Inv), Decode(db, body.Substring(c + 1))); }
                case "lp3": return SplitList(body).Select(x => (Point3d)Decode(db, x)!).ToList();
                case "lid": return SplitList(body).Select(x => (ObjectId)Decode(db, x)!).ToList();
                case "ld": return SplitList(body).Select(x => (double)Decode(db, x)!).ToList();
                case "li": return SplitList(body).Select(x => (int)Decode(db, x)!).ToList();
                case "ltv": return SplitList(body).Select(x => (TypedValue)Decode(db, x)!).ToList();
                case "map":
                    {
                        var d = new SortedDictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);
                        foreach (var entry in SplitList(body)) { var kv = SplitList(entry).ToList(); d[kv[0]] = (ObjectId)Decode(db, kv[1])!; }
                        return d;
                    }
                default: throw new FormatException("unknown value tag " + tag);
            }
        }
    }
}
