using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Plant3DColorRules.Models
{
    /// <summary>Shared JSON options for color-set files.</summary>
    internal static class ColorSetJson
    {
        public static readonly JsonSerializerOptions Options = CreateOptions();

        private static JsonSerializerOptions CreateOptions()
        {
            var options = new JsonSerializerOptions
            {
                WriteIndented = true
            };
            // Enums are written as names, such as "PipelineGroup", so the files stay readable and
            // survive changes to enum ordering.
            options.Converters.Add(new JsonStringEnumConverter());
            return options;
        }
    }

    /// <summary>Where a value is read from – a design row on the catalogue side or the owning Pipeline group.</summary>
    public enum ColorPropertySource
    {
        Component,
        PipelineGroup
    }

    /// <summary>A persisted color set: a property and its value-to-color mapping.</summary>
    public sealed class ColorSet
    {
        public const int CurrentSchemaVersion = 1;

        public int SchemaVersion { get; set; } = CurrentSchemaVersion;

        public string Name { get; set; } = "";

        public string PropertyName { get; set; } = "";

        /// <summary>Where the property value is read from. Piping is Component; Pipeline is PipelineGroup.</summary>
        public ColorPropertySource PropertySource { get; set; }

        public List<ValueColor> Values { get; set; } = new List<ValueColor>();

        /// <summary>Colour applied when the owning object's property value is empty or blank.</summary>
        public RuleColor EmptyValueColor { get; set; }

        /// <summary>Colour for objects whose value is not listed above.</summary>
        public RuleColor OtherValuesColor { get; set; }

        public ColorOthersOptions ColorOthers { get; set; } = new ColorOthersOptions();

        public bool IncludeInPlot { get; set; }

        public DateTimeOffset? SavedAt { get; set; }

        /// <summary>Resolves the effective colour of one raw property value.</summary>
        public RuleColor Resolve(string rawValue)
        {
            // Both sides are trimmed and compared case-insensitively, so " PVC" matches "pvc". The
            // first matching entry wins when values are duplicated.
            string value = (rawValue ?? "").Trim();
            foreach (var entry in Values)
            {
                // Entries with no colour are skipped, so a later entry with the same value can
                // still match.
                if (entry?.Color == null)
                {
                    continue;
                }

                if (string.Equals((entry.Value ?? "").Trim(), value, StringComparison.OrdinalIgnoreCase))
                {
                    return entry.Color;
                }
            }

            // This returns null when the matching fallback colour is unset, and callers must
            // handle that case. Null input and blank input both count as empty.
            return value.Length == 0 ? EmptyValueColor : OtherValuesColor;
        }

        public ColorSet Clone()
        {
            // The deep copy round-trips through JSON, so only serialised members carry over; Label
            // is ignored because it is derived.
            return JsonSerializer.Deserialize<ColorSet>(
                       JsonSerializer.Serialize(this, ColorSetJson.Options), ColorSetJson.Options) ??
                   new ColorSet();
        }

        public override string ToString() => Name;
    }

    public sealed class ValueColor
    {
        public string Value { get; set; } = "";

        public RuleColor Color { get; set; } = RuleColor.FromAci(7);
    }

    /// <summary>Color-others behaviour options for persisted project color sets.</summary>
    public sealed class ColorOthersOptions
    {
        public bool Enabled { get; set; }

        public RuleColor Color { get; set; } = RuleColor.FromAci(8);

        /// <summary>0–100 percent.</summary>
        public int TransparencyPercent { get; set; } = 70;
    }

    /// <summary>Serialisable color: an AutoCAD Color Index or an explicit RGB triple.</summary>
    public sealed class RuleColor
    {
        public RuleColorKind Kind { get; set; }

        public short Aci { get; set; } = 7;

        public byte R { get; set; }

        public byte G { get; set; }

        public byte B { get; set; }

        public static RuleColor FromAci(short aci) => new RuleColor { Kind = RuleColorKind.Aci, Aci = aci };

        public static RuleColor FromRgb(byte r, byte g, byte b) =>
            new RuleColor { Kind = RuleColorKind.Rgb, R = r, G = g, B = b };

        public RuleColor Clone() => new RuleColor { Kind = Kind, Aci = Aci, R = R, G = G, B = B };

        /// <summary>
        /// Label is derived from the other properties, so it is kept out of the JSON.
        /// </summary>
        [JsonIgnore]
        public string Label =>
            Kind != RuleColorKind.Aci ? $"RGB {R},{G},{B}" : $"ACI {Aci}";

        public override string ToString() => Label;
    }

    /// <summary>How a <see cref="RuleColor"/> is expressed in AutoCAD.</summary>
    public enum RuleColorKind
    {
        Aci,
        Rgb
    }
}
