/*
 * Stores a drawing's revision data as JSON text in one Xrecord, reached through two nested
 * dictionaries under the named objects dictionary. Read opens each level for read only and returns
 * a new default document whenever a level or the record is missing. Write serializes the data,
 * splits the text into pieces, creates any missing dictionary or record, and replaces the record's
 * data. Both work inside the caller's transaction, so new objects and changes persist only if that
 * transaction commits. The stored entries are a marker followed by the JSON pieces in order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Plant3DRevisionManager.Core;

namespace Plant3DRevisionManager.Dwg
{
    /// <summary>
    /// Keeps the revision history in one Xrecord at GARMEVIA/REVISION_MANAGER/HISTORY_V1 under the
    /// named objects dictionary.
    /// </summary>
    public static class RevisionRepository
    {
        private const string RootDictionaryName = "GARMEVIA";
        private const string FeatureDictionaryName = "REVISION_MANAGER";
        private const string HistoryRecordName = "HISTORY_V1";
        /// <summary>
        /// Written as the first text entry; Read throws for any record whose first text value
        /// differs.
        /// </summary>
        private const string Marker = "GARMEVIA_REVISION_JSON_V1";
        /// <summary>
        /// Maximum characters per stored piece; for example, a 450-character JSON string becomes
        /// pieces of 200, 200 and 50.
        /// </summary>
        private const int ChunkLength = 200;
        /// <summary>
        /// Shared by Read and Write: property names match regardless of case, and enums are written
        /// by name, so Kind appears as "Text".
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = CreateJsonOptions();

        public static RevisionDocumentData Read(Database database, Transaction transaction)
        {
            DBDictionary namedObjects = (DBDictionary)transaction.GetObject(database.NamedObjectsDictionaryId, OpenMode.ForRead);
            if (!namedObjects.Contains(RootDictionaryName))
            {
                return new RevisionDocumentData();
            }

            DBDictionary root = transaction.GetObject(namedObjects.GetAt(RootDictionaryName), OpenMode.ForRead) as DBDictionary;
            if (root == null || !root.Contains(FeatureDictionaryName))
            {
                return new RevisionDocumentData();
            }

            DBDictionary feature = transaction.GetObject(root.GetAt(FeatureDictionaryName), OpenMode.ForRead) as DBDictionary;
            if (feature == null || !feature.Contains(HistoryRecordName))
            {
                return new RevisionDocumentData();
            }

            Xrecord history = transaction.GetObject(feature.GetAt(HistoryRecordName), OpenMode.ForRead) as Xrecord;
            if (history == null)
            {
                return new RevisionDocumentData();
            }

            using (ResultBuffer buffer = history.Data)
            {
                if (buffer == null)
                {
                    return new RevisionDocumentData();
                }

                // Only string values are kept, in their stored order; any non-text entry is
                // dropped before the marker check.
                List<string> values = buffer.AsArray()
                    .Select(value => value.Value as string)
                    .Where(value => value != null)
                    .ToList()!;
                // Unlike a missing dictionary or record, a record that exists but lacks the marker
                // throws instead of falling back to defaults.
                if (values.Count == 0 || !string.Equals(values[0], Marker, StringComparison.Ordinal))
                {
                    throw new InvalidDataException("The drawing contains an unrecognized GarmeVia revision record.");
                }

                // Joining every piece after the marker rebuilds the exact JSON that Write split.
                // Deserialize yields null when the JSON is the literal null.
                RevisionDocumentData? data = JsonSerializer.Deserialize<RevisionDocumentData>(string.Concat(values.Skip(1)), JsonOptions);
                if (data == null)
                {
                    throw new InvalidDataException("The GarmeVia revision record is empty or invalid.");
                }

                // Equal or older versions are accepted and stamped with the current version below;
                // only newer ones are rejected.
                if (data.Version > RevisionDocumentData.CurrentVersion)
                {
                    throw new InvalidDataException($"Revision data version {data.Version} is newer than this GarmeVia version supports.");
                }

                // A JSON null for these lists or dictionaries would leave them null, so each is
                // replaced with an empty one so that callers can iterate without checks.
                data.Revisions ??= new List<RevisionRecord>();
                data.Snapshots ??= new List<RevisionBlockSnapshot>();
                foreach (RevisionRecord revision in data.Revisions)
                {
                    revision.Values ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                }

                foreach (RevisionBlockSnapshot snapshot in data.Snapshots)
                {
                    snapshot.Rows ??= new Dictionary<int, Dictionary<string, string>>();
                }

                // The stored NextSequence is ignored and derived again from the revisions through
                // RevisionNumbering.
                data.NextSequence = RevisionNumbering.GetNextSequence(data.Revisions);
                data.Version = RevisionDocumentData.CurrentVersion;
                return data;
            }
        }

        public static void Write(Database database, Transaction transaction, RevisionDocumentData data)
        {
            // These assignments change the caller's own object, not a copy.
            data.Version = RevisionDocumentData.CurrentVersion;
            data.NextSequence = RevisionNumbering.GetNextSequence(data.Revisions);
            string json = JsonSerializer.Serialize(data, JsonOptions);
            List<TypedValue> values = new() { new TypedValue((int)DxfCode.Text, Marker) };
            for (int offset = 0; offset < json.Length; )
            {
                int count = Math.Min(ChunkLength, json.Length - offset);
                // When a piece would end on the first half of a surrogate pair and more text
                // follows, it is shortened by one so the pair stays together. For example, with
                // 500 characters and a high surrogate at index 199, the first piece covers 0–198
                // and the next starts at 199. Because count stays at least 1, offset always
                // advances.
                if (count > 1 && offset + count < json.Length && char.IsHighSurrogate(json[offset + count - 1]))
                {
                    count--;
                }

                values.Add(new TypedValue((int)DxfCode.Text, json.Substring(offset, count)));
                offset += count;
            }

            DBDictionary feature = GetOrCreateFeatureDictionary(database, transaction);
            Xrecord history;
            if (feature.Contains(HistoryRecordName))
            {
                // An existing record is opened for write, and its whole data is replaced below.
                history = (Xrecord)transaction.GetObject(feature.GetAt(HistoryRecordName), OpenMode.ForWrite);
            }
            else
            {
                // The dictionary comes back write-enabled when it was just created and read-only
                // when it already existed, so it is upgraded only in the second case.
                if (!feature.IsWriteEnabled)
                {
                    feature.UpgradeOpen();
                }
                history = new Xrecord();
                // The dictionary takes ownership first, and then the transaction registers the new
                // object.
                feature.SetAt(HistoryRecordName, history);
                transaction.AddNewlyCreatedDBObject(history, true);
            }
            using (ResultBuffer buffer = new(values.ToArray()))
            {
                history.Data = buffer;
            }
        }

        /// <summary>
        /// Creates any missing GARMEVIA or REVISION_MANAGER dictionary, opening each parent for
        /// write only at that point.
        /// </summary>
        private static DBDictionary GetOrCreateFeatureDictionary(Database database, Transaction transaction)
        {
            DBDictionary namedObjects = (DBDictionary)transaction.GetObject(database.NamedObjectsDictionaryId, OpenMode.ForRead);
            DBDictionary root;
            if (namedObjects.Contains(RootDictionaryName))
            {
                root = (DBDictionary)transaction.GetObject(namedObjects.GetAt(RootDictionaryName), OpenMode.ForRead);
            }
            else
            {
                // Always opened for read above, so the upgrade is needed before adding the root.
                namedObjects.UpgradeOpen();
                root = new DBDictionary();
                namedObjects.SetAt(RootDictionaryName, root);
                transaction.AddNewlyCreatedDBObject(root, true);
            }

            // A root created just above is already write-enabled, while an existing root is only
            // open for read.
            if (root.Contains(FeatureDictionaryName))
            {
                return (DBDictionary)transaction.GetObject(root.GetAt(FeatureDictionaryName), OpenMode.ForRead);
            }

            if (!root.IsWriteEnabled)
            {
                root.UpgradeOpen();
            }
            DBDictionary feature = new();
            root.SetAt(FeatureDictionaryName, feature);
            transaction.AddNewlyCreatedDBObject(feature, true);
            return feature;
        }

        private static JsonSerializerOptions CreateJsonOptions()
        {
            return new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
                Converters = { new JsonStringEnumConverter() }
            };
        }
    }
}
