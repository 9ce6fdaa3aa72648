/*
 * Holds the naming settings for new drawings. Each drawing kind gets a DrawingTypeConfig made of
 * ordered name segments plus counter width, start and step, and DrawingRegisterConfig keeps one
 * such entry per kind. All four classes offer Clone, which copies nested segment and choice lists
 * element by element, so an edited copy shares no list with its source.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Plant3DDrawingRegister.Core;

namespace Plant3DDrawingRegister.Config;

public sealed class DrawingTypeConfig
{
    public bool Enabled { get; set; }

    public string Pattern { get; set; } = "";

    public List<DrawingNameSegment> Segments { get; set; } = new();

    /// <summary>
    /// A new config counts from 1 in steps of 1 with a width of 4.
    /// </summary>
    public int CounterWidth { get; set; } = 4;
    public int CounterStart { get; set; } = 1;
    public int CounterStep { get; set; } = 1;
    public DrawingNumberScope Scope { get; set; }

    public string? TemplatePath { get; set; }

    /// <summary>
    /// Segments are copied one by one through DrawingNameSegment.Clone, so editing a segment of the
    /// copy leaves the original untouched; the string and enum members need no deeper copy.
    /// </summary>
    public DrawingTypeConfig Clone() => new()
    {
        Enabled = Enabled,
        Pattern = Pattern,
        Segments = Segments.Select(segment => segment.Clone()).ToList(),
        CounterWidth = CounterWidth,
        CounterStart = CounterStart,
        CounterStep = CounterStep,
        Scope = Scope,
        TemplatePath = TemplatePath
    };

    /// <summary>
    /// Builds the starting layout for a kind: a fixed prefix, a '-' separator and a counter
    /// segment. For example, PnId yields the segments PID, - and the counter, and any kind not
    /// listed falls back to the DWG prefix. Enabled stays false and Pattern stays empty.
    /// </summary>
    public static DrawingTypeConfig CreateDefault(DrawingKind kind)
    {
        string prefix = kind switch
        {
            DrawingKind.PnId => "PID",
            DrawingKind.Ortho => "ORTHO",
            DrawingKind.Plant3D => "3D",
            _ => "DWG"
        };

        return new DrawingTypeConfig
        {
            Segments =
            [
                new DrawingNameSegment { Type = DrawingNameSegmentType.Fixed, Value = prefix },
                new DrawingNameSegment { Type = DrawingNameSegmentType.Separator, Value = "-" },
                new DrawingNameSegment { Type = DrawingNameSegmentType.Counter, Label = "Drawing number" }
            ]
        };
    }
}

public sealed class DrawingNameChoice
{
    public string DisplayName { get; set; } = "";
    public string Value { get; set; } = "";

    public DrawingNameChoice Clone() => new()
    {
        DisplayName = DisplayName,
        Value = Value
    };
}

public sealed class DrawingNameSegment
{
    /// <summary>
    /// Each new segment gets a fresh 32-hex-digit id ("N" format, no hyphens); Clone keeps that id,
    /// so a copied segment can be matched to its source by Id.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public DrawingNameSegmentType Type { get; set; }
    public string Value { get; set; } = "";
    public string Label { get; set; } = "";
    public bool Required { get; set; } = true;
    public string ValidationRegex { get; set; } = "";
    public int MaxLength { get; set; } = 40;
    public List<DrawingNameChoice> Choices { get; set; } = new();
    public ProjectLookupSource LookupSource { get; set; }
    public string DateFormat { get; set; } = "yyyyMMdd";

    /// <summary>
    /// Choices are cloned one by one, so the copy's list can be edited independently.
    /// </summary>
    public DrawingNameSegment Clone() => new()
    {
        Id = Id,
        Type = Type,
        Value = Value,
        Label = Label,
        Required = Required,
        ValidationRegex = ValidationRegex,
        MaxLength = MaxLength,
        Choices = Choices.Select(choice => choice.Clone()).ToList(),
        LookupSource = LookupSource,
        DateFormat = DateFormat
    };
}

/// <summary>
/// Create Drawing settings for every drawing kind, as saved locally or exported to the shared
/// admin folder.
/// </summary>
public sealed class DrawingRegisterConfig
{
    public DrawingTypeConfig PnId { get; set; } = DrawingTypeConfig.CreateDefault(DrawingKind.PnId);
    public DrawingTypeConfig Ortho { get; set; } = DrawingTypeConfig.CreateDefault(DrawingKind.Ortho);
    public DrawingTypeConfig Plant3D { get; set; } = DrawingTypeConfig.CreateDefault(DrawingKind.Plant3D);

    /// <summary>
    /// The live settings of one kind; a kind missing from a loaded file gets its default, so the
    /// result is never null and edits to it stay in this configuration.
    /// </summary>
    public DrawingTypeConfig For(DrawingKind kind) => kind switch
    {
        DrawingKind.PnId => PnId ??= DrawingTypeConfig.CreateDefault(kind),
        DrawingKind.Ortho => Ortho ??= DrawingTypeConfig.CreateDefault(kind),
        DrawingKind.Plant3D => Plant3D ??= DrawingTypeConfig.CreateDefault(kind),
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null)
    };

    /// <summary>
    /// Goes through For rather than the properties, so a kind that a loaded file left null is first
    /// given its default on this object, and the copy never holds null.
    /// </summary>
    public DrawingRegisterConfig Clone() => new()
    {
        PnId = For(DrawingKind.PnId).Clone(),
        Ortho = For(DrawingKind.Ortho).Clone(),
        Plant3D = For(DrawingKind.Plant3D).Clone()
    };
}
