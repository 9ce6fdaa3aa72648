/*
 * Converts a row of column values to and from a JSON string, so the row can be stored in a local
 * cache and read back with its .NET types intact. Encode wraps each value in a Cell that pairs a
 * type tag with invariant-culture text. Decode reads the tag to choose the matching parser, so the
 * tags written by EncodeValue and those accepted by DecodeValue must stay in step. Column names
 * are compared without regard to case in both directions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace Plant3DDataBridge.DataAccess
{
    /// <summary>Preserves ordinary scalar values and scalar JSON through the local snapshot.</summary>
    internal static class ODataCacheValueCodec
    {
        internal sealed class Cell
        {
            /// <summary>
            /// A Cell keeps the default tag "null" when EncodeValue returns it for null or DBNull.
            /// Decoding turns both back into null, so DBNull itself is not restored.
            /// </summary>
            public string Type { get; set; } = "null";
            public string Value { get; set; }
        }

        public static string Encode(IReadOnlyDictionary<string, object> row)
        {
            var cells = new Dictionary<string, Cell>(StringComparer.OrdinalIgnoreCase);
            // Add throws ArgumentException if the row holds two keys that differ only in case,
            // because the target dictionary ignores case.
            foreach (var pair in row) cells.Add(pair.Key, EncodeValue(pair.Value));
            return JsonSerializer.Serialize(cells);
        }

        public static Dictionary<string, object> Decode(string payload)
        {
            // Deserialize returns null for a payload that is the JSON literal null, and that case
            // is reported as invalid data rather than becoming an empty row.
            var cells = JsonSerializer.Deserialize<Dictionary<string, Cell>>(payload)
                        ?? throw new InvalidDataException("The local OData cache contains an invalid row.");
            var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in cells) row.Add(pair.Key, DecodeValue(pair.Value));
            return row;
        }

        private static Cell EncodeValue(object value)
        {
            if (value == null || value == DBNull.Value) return new Cell();
            switch (value)
            {
                case string s: return new Cell { Type = "string", Value = s };
                // Booleans are stored as "1" or "0", and DecodeValue treats any text other than
                // "1" as false.
                case bool b: return new Cell { Type = "bool", Value = b ? "1" : "0" };
                case decimal d: return new Cell { Type = "decimal", Value = d.ToString(CultureInfo.InvariantCulture) };
                // The "R" format writes enough digits to round-trip, so for example 0.1 is written
                // as "0.1" and parses back to the identical double.
                case double d: return new Cell { Type = "double", Value = d.ToString("R", CultureInfo.InvariantCulture) };
                case float f: return new Cell { Type = "single", Value = f.ToString("R", CultureInfo.InvariantCulture) };
                case DateTimeOffset v: return new Cell { Type = "offset", Value = v.ToString("O", CultureInfo.InvariantCulture) };
                // The "O" format keeps the Kind, so a UTC value is written with a trailing "Z",
                // and RoundtripKind restores it as Utc when decoded.
                case DateTime v: return new Cell { Type = "datetime", Value = v.ToString("O", CultureInfo.InvariantCulture) };
                case Guid v: return new Cell { Type = "guid", Value = v.ToString("D") };
                case TimeSpan v: return new Cell { Type = "timespan", Value = v.ToString("c", CultureInfo.InvariantCulture) };
                case byte[] bytes: return new Cell { Type = "bytes", Value = Convert.ToBase64String(bytes) };
                case byte _: case sbyte _: case short _: case ushort _: case int _: case uint _: case long _: case ulong _:
                    // The tag is the runtime type name, for example "Int32" for an int, which
                    // DecodeValue maps back through its case-sensitive switch labels.
                    return new Cell { Type = value.GetType().Name, Value = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "" };
                // The element's raw text is stored unchanged, so objects and arrays pass through
                // as well as scalars.
                case JsonElement element: return new Cell { Type = "json", Value = element.GetRawText() };
                default: throw new NotSupportedException("OData cache cannot preserve value type '" + value.GetType().FullName + "'.");
            }
        }

        private static object DecodeValue(Cell cell)
        {
            // A missing Value becomes empty text, so a "string" cell without a value decodes to ""
            // rather than null.
            var text = cell.Value ?? "";
            var culture = CultureInfo.InvariantCulture;
            switch (cell.Type)
            {
                case "null": return null;
                case "string": return text;
                case "bool": return text == "1";
                case "decimal": return decimal.Parse(text, NumberStyles.Number, culture);
                case "double": return double.Parse(text, culture);
                case "single": return float.Parse(text, culture);
                case "offset": return DateTimeOffset.ParseExact(text, "O", culture);
                case "datetime": return DateTime.ParseExact(text, "O", culture, DateTimeStyles.RoundtripKind);
                case "guid": return Guid.Parse(text);
                case "timespan": return TimeSpan.ParseExact(text, "c", culture);
                case "bytes": return Convert.FromBase64String(text);
                case "Byte": return byte.Parse(text, culture);
                case "SByte": return sbyte.Parse(text, culture);
                case "Int16": return short.Parse(text, culture);
                case "UInt16": return ushort.Parse(text, culture);
                case "Int32": return int.Parse(text, culture);
                case "UInt32": return uint.Parse(text, culture);
                case "Int64": return long.Parse(text, culture);
                case "UInt64": return ulong.Parse(text, culture);
                case "json": return CloneJson(text);
                default: throw new InvalidDataException("The local OData cache contains an unsupported value type.");
            }
        }

        private static JsonElement CloneJson(string value)
        {
            // The document is disposed when this method returns, so the root is cloned to give an
            // element that outlives it.
            using var doc = JsonDocument.Parse(value);
            return doc.RootElement.Clone();
        }
    }
}
