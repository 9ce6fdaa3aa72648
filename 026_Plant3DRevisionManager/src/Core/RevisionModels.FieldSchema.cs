/*
 * Plain data classes for a drawing's revision history, which the repository serializes to JSON as
 * one graph. A document holds a field schema, the revision records with their per-field text
 * values, and block snapshots whose rows are keyed by integer and map field names to text.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;

namespace Plant3DRevisionManager.Core
{
    public enum RevisionValueKind
    {
        /// <summary>
        /// Text is the only member, and every schema item defaults to it.
        /// </summary>
        Text
    }

    public sealed class RevisionFieldSchemaItem
    {
        public string Key { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public RevisionValueKind Kind { get; set; } = RevisionValueKind.Text;
        public bool IsRequired { get; set; }
    }

    public sealed class RevisionFieldSchemaDefinition
    {
        public int Version { get; set; } = 1;
        public List<RevisionFieldSchemaItem> Fields { get; set; } = new();
    }

    public sealed class RevisionRecord
    {
        /// <summary>
        /// Id defaults to a new GUID written as 32 hex digits with no hyphens (format "N"), and a
        /// value read from JSON replaces it.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public int Sequence { get; set; }
        public string Number { get; set; } = string.Empty;
        public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
        public string? CreatedBy { get; set; }
        public string Source { get; set; } = "AutoCAD";
        /// <summary>
        /// The case-insensitive comparer applies to dictionaries made by this initializer, so "Rev"
        /// and "REV" name the same entry.
        /// </summary>
        public Dictionary<string, string> Values { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }

    public sealed class RevisionBlockSnapshot
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string RevisionId { get; set; } = string.Empty;
        public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
        public string? SourceFingerprint { get; set; }
        /// <summary>
        /// The integer row keys are written as JSON property names in string form and parsed back
        /// to int on read.
        /// </summary>
        public Dictionary<int, Dictionary<string, string>> Rows { get; set; } = new();
    }

    public sealed class RevisionDocumentData
    {
        public int Version { get; set; } = PluginConstants.RevisionDataVersion;
        /// <summary>
        /// The repository recomputes this from Revisions on every read and write, so a stored value
        /// never survives a round trip unchanged.
        /// </summary>
        public int NextSequence { get; set; } = 1;
        public string TableStyleName { get; set; } = PluginConstants.DefaultTableStyleName;
        /// <summary>
        /// Each new document starts with the default schema from RevisionTitleProfiles.
        /// </summary>
        public RevisionFieldSchemaDefinition Schema { get; set; } = RevisionTitleProfiles.GetDefaultSchema();
        public List<RevisionRecord> Revisions { get; set; } = new();
        public List<RevisionBlockSnapshot> Snapshots { get; set; } = new();
    }
}
