/*
 * Holds the revision data stored with a drawing: the revision records, the next sequence number to
 * assign, an optional numbering scheme, and snapshots of the values last seen per title-block row.
 * Records keep the revision code in its own property and every other field in a dictionary.
 * GetValue and SetValue route the "revision-code" id to that property, so callers can treat all
 * fields alike.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
namespace Plant3DRevisionManager.Core;

public sealed class RevisionRecord
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public int Sequence { get; set; }
    public string RevisionCode { get; set; } = "";
    public Dictionary<string, string> Values { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    public DateTime ModifiedUtc { get; set; } = DateTime.UtcNow;
    public RevisionRecord Clone() => new()
    {
        Id = Id, Sequence = Sequence, RevisionCode = RevisionCode,
        Values = Values.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase),
        CreatedUtc = CreatedUtc, ModifiedUtc = ModifiedUtc
    };
    public string GetValue(string fieldId)
        => string.Equals(fieldId, "revision-code", StringComparison.OrdinalIgnoreCase)
            ? RevisionCode
            : Values.FirstOrDefault(pair => string.Equals(pair.Key, fieldId, StringComparison.OrdinalIgnoreCase)).Value ?? "";

    public void SetValue(string fieldId, string value)
    {
        if (string.Equals(fieldId, "revision-code", StringComparison.OrdinalIgnoreCase))
        {
            RevisionCode = value ?? "";
            return;
        }
        // Finds an existing key case-insensitively, so a value stored under "Date" is overwritten
        // rather than duplicated. This holds even if a dictionary with a case-sensitive comparer
        // was assigned through the public setter.
        string existingKey = Values.Keys.FirstOrDefault(key => string.Equals(key, fieldId, StringComparison.OrdinalIgnoreCase)) ?? fieldId;
        Values[existingKey] = value ?? "";
    }
}

public sealed class RevisionBlockSnapshot
{
    public string Key { get; set; } = "";
    public string LayoutName { get; set; } = "";
    public string BlockHandle { get; set; } = "";
    public string ProfileId { get; set; } = "";
    /// <summary>
    /// Keyed by slot number; each inner dictionary maps field id to the value for that row.
    /// </summary>
    public Dictionary<int, Dictionary<string, string>> Rows { get; set; } = new();
}

public sealed class RevisionDocumentData
{
    public const int CurrentVersion = 1;
    public int Version { get; set; } = CurrentVersion;
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public RevisionNumberingScheme? NumberingScheme { get; set; }
    public int NextSequence { get; set; } = 1;
    public List<RevisionRecord> Revisions { get; set; } = new();
    public List<RevisionBlockSnapshot> Snapshots { get; set; } = new();
    public RevisionDocumentData Clone() => new()
    {
        Version = Version, NumberingScheme = NumberingScheme, NextSequence = NextSequence,
        Revisions = Revisions.Select(revision => revision.Clone()).ToList(),
        Snapshots = Snapshots.Select(snapshot => new RevisionBlockSnapshot
        {
            Key = snapshot.Key, LayoutName = snapshot.LayoutName, BlockHandle = snapshot.BlockHandle, ProfileId = snapshot.ProfileId,
            Rows = snapshot.Rows.ToDictionary(pair => pair.Key, pair => pair.Value.ToDictionary(value => value.Key, value => value.Value, StringComparer.OrdinalIgnoreCase))
        }).ToList()
    };
}
