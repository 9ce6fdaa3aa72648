using System.Text.Json;
using System.Text.Json.Serialization;
using Plant3DDrawingRegister.Core;

namespace Plant3DDrawingRegister.Config;

/// <summary>
/// Naming rules for one drawing kind: ordered segments plus counter settings.
/// </summary>
public sealed class DrawingTypeConfig
{
    public bool Enabled { get; set; }

    public string Pattern { get; set; } = "";

    public List<DrawingNameSegment> Segments { get; set; } = new();

    /// <summary>
    /// Defaults give numbers 0001, 0002 and so on: width 4, start 1, step 1.
    /// </summary>
    public int CounterWidth { get; set; } = 4;
    public int CounterStart { get; set; } = 1;
    public int CounterStep { get; set; } = 1;
    public DrawingNumberScope Scope { get; set; }

    public string? TemplatePath { get; set; }

    /// <summary>
    /// Segments and their choices are cloned as new objects so editing the copy leaves the original
    /// unchanged.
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
    /// Default name is prefix, "-" and counter, e.g. "PID-0001" with the default counter width; the
    /// config starts disabled.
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
    /// Each new segment gets a fresh 32-character hex id; Clone keeps the id so a copy still refers
    /// to the same segment.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public DrawingNameSegmentType Type { get; set; }
    public string Value { get; set; } = "";
    public string Label { get; set; } = "";
    public bool Required { get; set; } = true;
    public string ValidationRegex { get; set; } = "";
    /// <summary>
    /// Default cap of 40 characters per segment value.
    /// </summary>
    public int MaxLength { get; set; } = 40;
    public List<DrawingNameChoice> Choices { get; set; } = new();
    public ProjectLookupSource LookupSource { get; set; }
    public string DateFormat { get; set; } = "yyyyMMdd";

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
