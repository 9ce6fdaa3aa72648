/*
 * Defines the serialized configuration model: field definitions for revision data, title-block
 * profiles that map attribute tags per row slot, and the project config holding both with a
 * numbering scheme. Enums are written as names through JsonStringEnumConverter. Each class offers
 * a Clone that copies its nested lists and dictionaries, so editing a copy leaves the source
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
namespace Plant3DRevisionManager.Core;

public enum RevisionFieldType { RevisionCode, Date, Text, Boolean }
public enum RevisionNumberingScheme { Numeric, Alphabetic }
public enum NewestRevisionPlacement { Top, Bottom }

public sealed class RevisionFieldDefinition
{
    /// <summary>
    /// Each new definition gets a fresh random id; the default fields overwrite it with the fixed
    /// ids that other code matches on.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Label { get; set; } = "Field";
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public RevisionFieldType Type { get; set; } = RevisionFieldType.Text;
    public bool Required { get; set; }
    public int MaxLength { get; set; } = 80;
    public string DisplayFormat { get; set; } = "";
    public string TrueText { get; set; } = "X";
    public string FalseText { get; set; } = "";
    [JsonIgnore]
    public bool IsSystem => string.Equals(Id, "revision-code", StringComparison.OrdinalIgnoreCase);

    public RevisionFieldDefinition Clone() => new()
    {
        Id = Id, Label = Label, Type = Type, Required = Required, MaxLength = MaxLength,
        DisplayFormat = DisplayFormat, TrueText = TrueText, FalseText = FalseText
    };
}

public sealed class RevisionRowMapping
{
    public int Slot { get; set; }
    /// <summary>
    /// Maps field id to attribute tag, with keys compared case-insensitively.
    /// </summary>
    public Dictionary<string, string> AttributeTags { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public RevisionRowMapping Clone() => new()
    {
        Slot = Slot,
        AttributeTags = AttributeTags.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase)
    };
    /// <summary>
    /// Returns an empty string when the field has no tag, because the default pair's Value is null.
    /// </summary>
    public string TagFor(string fieldId) => AttributeTags.FirstOrDefault(pair => string.Equals(pair.Key, fieldId, StringComparison.OrdinalIgnoreCase)).Value ?? "";
}

public sealed class TitleBlockProfile
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string EffectiveBlockName { get; set; } = "";
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public NewestRevisionPlacement NewestRevisionPlacement { get; set; }
    [JsonIgnore]
    public int SlotCount => Rows.Select(row => row.Slot).Distinct().Count();
    public List<RevisionRowMapping> Rows { get; set; } = new();
    public TitleBlockProfile Clone() => new()
    {
        Id = Id, EffectiveBlockName = EffectiveBlockName, NewestRevisionPlacement = NewestRevisionPlacement,
        Rows = Rows.Select(row => row.Clone()).ToList()
    };
}

public sealed class RevisionProjectConfig
{
    public const int CurrentVersion = 2;
    public int Version { get; set; } = CurrentVersion;
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public RevisionNumberingScheme NumberingScheme { get; set; }
    public List<RevisionFieldDefinition> Fields { get; set; } = CreateDefaultFields();
    public List<TitleBlockProfile> Profiles { get; set; } = new();

    public RevisionProjectConfig Clone() => new()
    {
        Version = Version, NumberingScheme = NumberingScheme,
        Fields = Fields.Select(field => field.Clone()).ToList(),
        Profiles = Profiles.Select(profile => profile.Clone()).ToList()
    };

    /// <summary>
    /// Lists the three built-in fields whose ids the pattern detector and the record accessors look
    /// for; the date displays as day.month.year.
    /// </summary>
    public static List<RevisionFieldDefinition> CreateDefaultFields() => new()
    {
        new() { Id = "revision-code", Label = "Revision", Type = RevisionFieldType.RevisionCode, Required = true, MaxLength = 8 },
        new() { Id = "date", Label = "Date", Type = RevisionFieldType.Date, Required = true, MaxLength = 20, DisplayFormat = "dd.MM.yyyy" },
        new() { Id = "description", Label = "Description", Type = RevisionFieldType.Text, Required = true, MaxLength = 160 }
    };
}
