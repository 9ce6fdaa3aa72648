/*
 * Stores and checks cable-tray fitting data in Xrecords under an object's extension dictionary,
 * using three keys. A source Xrecord holds the schema header, a soft pointer to its companion and
 * the JSON-serialized state. A companion Xrecord holds the header, a soft pointer back to the
 * source and a pair token. A definition Xrecord holds the header and a signature string. Writers
 * create the dictionary and Xrecord when needed; readers pass through Read, Header, Text and Id,
 * which throw InvalidDataException on any mismatch.
 */
using Autodesk.AutoCAD.DatabaseServices;
using System;
using System.IO;
using System.Text.Json;

namespace Plant3DCableBasket.Display
{
    internal static class TrayFittingMetadata
    {
        internal const string SourceKey = "GARMEVIA_TRAY_FITTING_SOURCE_V1";
        internal const string CompanionKey = "GARMEVIA_TRAY_FITTING_COMPANION_V1";
        internal const string DefinitionKey = "GARMEVIA_TRAY_FITTING_DEFINITION_V1";
        /// <summary>
        /// Every Xrecord starts with this value, and Header rejects records whose first value
        /// differs, so changing it makes data saved under the old value unreadable.
        /// </summary>
        private const string Schema = "GarmeVia.CableTray.Fitting/1";

        internal static bool HasSourceMetadata(DBObject owner, Transaction tr)
        {
            return Has(owner, tr, SourceKey);
        }

        internal static bool HasCompanionMetadata(DBObject owner, Transaction tr)
        {
            return Has(owner, tr, CompanionKey);
        }

        /// <summary>
        /// Returns false both when the source key is absent and when strict reading throws
        /// InvalidDataException, leaving record null; other exception types still propagate.
        /// </summary>
        internal static bool TryReadSource(
            DBObject source, Transaction tr, out TrayFittingRecord record)
        {
            record = null;
            if (!HasSourceMetadata(source, tr)) return false;
            try
            {
                record = ReadSourceStrict(source, tr);
                return true;
            }
            catch (InvalidDataException)
            {
                return false;
            }
        }

        internal static TrayFittingRecord ReadSourceStrict(
            DBObject source, Transaction tr)
        {
            TypedValue[] values = Read(source, tr, SourceKey);
            // Requires exactly three values: schema, companion pointer, JSON state.
            Header(values, 3);
            ObjectId companion = Id(values[1]);
            TrayFittingState state;
            try
            {
                // A JSON literal null deserializes to null and is turned into a JsonException, so
                // it is reported like any other corrupt payload.
                state = JsonSerializer.Deserialize<TrayFittingState>(Text(values[2]))
                    ?? throw new JsonException();
            }
            catch (Exception ex) when (ex is JsonException || ex is NotSupportedException)
            {
                throw new InvalidDataException("Corrupt saved fitting state.", ex);
            }
            Validate(state);
            // A null companion is accepted; a non-null one must belong to the same database as the
            // source.
            if (!companion.IsNull && companion.Database != source.Database)
                throw new InvalidDataException("Fitting companion belongs to another drawing.");
            return new TrayFittingRecord(companion, state);
        }

        internal static (ObjectId Source, string Token) ReadCompanionStrict(
            DBObject companion, Transaction tr)
        {
            TypedValue[] values = Read(companion, tr, CompanionKey);
            Header(values, 3);
            ObjectId source = Id(values[1]);
            string token = Text(values[2]);
            // The token must be a 32-hex-digit GUID with no hyphens ("N" format), the same rule
            // Validate applies to the state's PairToken.
            if (!Guid.TryParseExact(token, "N", out _) ||
                (!source.IsNull && source.Database != companion.Database))
                throw new InvalidDataException("Invalid saved fitting source reference.");
            return (source, token);
        }

        internal static void WriteSource(
            DBObject source, Transaction tr, TrayFittingRecord record)
        {
            // Validation runs before anything is written, so this method does not persist state
            // that ReadSourceStrict would reject.
            Validate(record.State);
            Write(source, tr, SourceKey, new TypedValue[]
            {
                T(Schema), P(record.CompanionId),
                T(JsonSerializer.Serialize(record.State))
            });
        }

        internal static void WriteCompanion(
            DBObject companion, Transaction tr, ObjectId source, string token)
        {
            Write(companion, tr, CompanionKey, new TypedValue[]
            {
                T(Schema), P(source), T(token)
            });
        }

        internal static void WriteDefinition(
            DBObject owner, Transaction tr, string signature)
        {
            Write(owner, tr, DefinitionKey, new TypedValue[] { T(Schema), T(signature) });
        }

        internal static void RequireDefinition(
            DBObject owner, Transaction tr, string signature)
        {
            TypedValue[] values = Read(owner, tr, DefinitionKey);
            Header(values, 2);
            if (Text(values[1]) != signature)
                throw new InvalidDataException("Saved fitting definition identity differs.");
        }

        internal static void RemoveSource(
            DBObject owner, Transaction tr)
        {
            if (!HasSourceMetadata(owner, tr)) return;
            // The owner is made writable before its dictionary is opened for write, and the key is
            // removed from the dictionary before the Xrecord itself is erased.
            if (!owner.IsWriteEnabled) owner.UpgradeOpen();
            DBDictionary dictionary = (DBDictionary)tr.GetObject(
                owner.ExtensionDictionary, OpenMode.ForWrite);
            DBObject xrecord = tr.GetObject(dictionary.GetAt(SourceKey), OpenMode.ForWrite);
            dictionary.Remove(SourceKey);
            xrecord.Erase();
        }

        /// <summary>
        /// Problems from Profile.Validate or Rectangles, raised as ArgumentException or
        /// InvalidDataException, are rewrapped so callers only need to catch InvalidDataException.
        /// </summary>
        private static void Validate(TrayFittingState state)
        {
            if (state.Profile == null || state.Shape == null)
                throw new InvalidDataException("Missing saved fitting profile/shape.");
            try
            {
                state.Profile.Validate();
                TrayFittingMath.Rectangles(state.Profile, state.Shape);
            }
            catch (Exception ex) when (ex is ArgumentException || ex is InvalidDataException)
            {
                throw new InvalidDataException("Invalid saved fitting geometry.", ex);
            }
            TrayFittingShape shape = state.Shape;
            // Requires nonblank names, one of two script names, distinct ports, unit vectors
            // within 1e-7, a right-handed orthonormal frame where X cross Y equals Normal, a
            // radius in (0, 1e6], a collar in [0, 10000], and an angle of 45 or 90 degrees. The
            // opening offsets must satisfy |Y|+|Z| == 1 exactly, so (0, -1) passes while (0.6,
            // 0.6) fails. Their direction in the shape's frame must also match Opening within
            // 1e-6.
            if (!Guid.TryParseExact(state.PairToken, "N", out _) ||
                string.IsNullOrWhiteSpace(state.Spec) ||
                string.IsNullOrWhiteSpace(state.PartGuid) ||
                state.Script is not ("RK_SIMPLE_CABLETRAY_ELBOW" or "RK_SIMPLE_CABLETRAY_VERTICAL") ||
                string.IsNullOrWhiteSpace(state.FirstPort) || string.IsNullOrWhiteSpace(state.LastPort) ||
                state.FirstPort == state.LastPort || !state.Opening.IsFinite ||
                Math.Abs(state.Opening.Length - 1) > 1e-7 || !shape.Origin.IsFinite ||
                !shape.X.IsFinite || !shape.Y.IsFinite || !shape.Normal.IsFinite ||
                Math.Abs(shape.X.Length - 1) > 1e-7 || Math.Abs(shape.Y.Length - 1) > 1e-7 ||
                Math.Abs(shape.Normal.Length - 1) > 1e-7 || (shape.X.Cross(shape.Y) - shape.Normal).Length > 1e-7 ||
                Math.Abs(shape.X.Dot(shape.Y)) > 1e-7 || !double.IsFinite(shape.Radius) ||
                shape.Radius <= 0 || shape.Radius > 1e6 || !double.IsFinite(shape.Collar) ||
                shape.Collar < 0 || shape.Collar > 10000 ||
                (Math.Abs(shape.Angle - Math.PI / 4) > 1e-7 &&
                 Math.Abs(shape.Angle - Math.PI / 2) > 1e-7) ||
                shape.OpeningY < -1 || shape.OpeningY > 1 ||
                shape.OpeningZ < -1 || shape.OpeningZ > 1 ||
                Math.Abs(shape.OpeningY) + Math.Abs(shape.OpeningZ) != 1 ||
                (shape.Direction(new TrayDisplayVector(0,
                    shape.OpeningY, shape.OpeningZ)) - state.Opening).Length > 1e-6)
                throw new InvalidDataException("Saved fitting placement or ownership is invalid.");
        }

        private static bool Has(DBObject owner, Transaction tr, string key)
        {
            // A null extension dictionary means the key is absent. Erased owners open their
            // dictionary with the open-erased flag so their metadata can still be checked.
            return !owner.ExtensionDictionary.IsNull &&
                ((DBDictionary)tr.GetObject(owner.ExtensionDictionary, OpenMode.ForRead,
                    owner.IsErased)).Contains(key);
        }

        private static TypedValue[] Read(DBObject owner, Transaction tr, string key)
        {
            // The Has check comes first, so a missing dictionary or key yields
            // InvalidDataException rather than a lookup failure.
            if (!Has(owner, tr, key)) throw new InvalidDataException("Missing saved fitting metadata.");
            DBDictionary dictionary = (DBDictionary)tr.GetObject(
                owner.ExtensionDictionary, OpenMode.ForRead, owner.IsErased);
            Xrecord xrecord = tr.GetObject(dictionary.GetAt(key), OpenMode.ForRead,
                owner.IsErased) as Xrecord;
            if (xrecord == null) throw new InvalidDataException("Unexpected fitting metadata object.");
            using (ResultBuffer values = xrecord.Data)
                return values?.AsArray() ?? throw new InvalidDataException("Empty saved fitting metadata.");
        }

        private static void Write(
            DBObject owner, Transaction tr, string key, TypedValue[] values)
        {
            if (!owner.IsWriteEnabled) owner.UpgradeOpen();
            // The dictionary is first opened for read and is only upgraded when a new entry must
            // be added.
            if (owner.ExtensionDictionary.IsNull) owner.CreateExtensionDictionary();
            DBDictionary dictionary = (DBDictionary)tr.GetObject(
                owner.ExtensionDictionary, OpenMode.ForRead);
            Xrecord record;
            if (dictionary.Contains(key))
                record = tr.GetObject(dictionary.GetAt(key), OpenMode.ForWrite) as Xrecord
                    ?? throw new InvalidDataException("Foreign fitting metadata.");
            else
            {
                dictionary.UpgradeOpen();
                record = new Xrecord { XlateReferences = true };
                dictionary.SetAt(key, record);
                tr.AddNewlyCreatedDBObject(record, true);
            }
            // Reference translation is set on existing records too, so the soft pointers are
            // remapped when objects are deep-cloned.
            record.XlateReferences = true;
            using (ResultBuffer buffer = new ResultBuffer(values)) record.Data = buffer;
        }

        private static void Header(TypedValue[] values, int count)
        {
            // The length check runs first, so an empty array is rejected without indexing
            // values[0].
            if (values.Length != count || Text(values[0]) != Schema)
                throw new InvalidDataException("Unknown saved fitting schema.");
        }

        private static string Text(TypedValue value)
        {
            // Accepts only the Text type code carrying a string; anything else is treated as
            // corrupt.
            return value.TypeCode == (short)DxfCode.Text && value.Value is string text
                ? text : throw new InvalidDataException("Invalid saved fitting text.");
        }

        private static ObjectId Id(TypedValue value)
        {
            // Accepts only the SoftPointerId type code, matching what P writes.
            return value.TypeCode == (short)DxfCode.SoftPointerId && value.Value is ObjectId id
                ? id : throw new InvalidDataException("Invalid translated fitting reference.");
        }

        private static TypedValue T(string value)
        {
            return new TypedValue((int)DxfCode.Text, value);
        }

        private static TypedValue P(ObjectId value)
        {
            return new TypedValue((int)DxfCode.SoftPointerId, value);
        }
    }
}
