using System.Collections.Generic;

namespace Plant3DQuickEdit.Plant;

/// <summary>
/// Captures one property's full state for QuickEdit display: current value,
/// acquisition status, override capability, read-only/list metadata.
/// </summary>
public sealed class PropertyState
{
    /// <summary>
    /// Name is set only at construction, because the owning dictionary is keyed by it.
    /// </summary>
    public string Name { get; init; } = "";
    public string Value { get; set; } = "";

    /// <summary>True if Plant populated this property from a linked owner via DataLinks ACQUISITION.</summary>
    public bool IsAcquired { get; set; }

    /// <summary>True if user has manually overridden an acquired value (locally edited).</summary>
    public bool IsOverridden { get; set; }

    /// <summary>True if PnP supports overriding this acquired property on the linked object.</summary>
    public bool CanOverrideAcquisition { get; set; }

    /// <summary>If IsAcquired, name of the source (owner) class.</summary>
    public string? AcquiredFromClass { get; init; }

    /// <summary>Reason the property should not be edited (null = editable).</summary>
    public ReadOnlyReason? ReadOnly { get; init; }

    /// <summary>If non-null, property has a list of allowed values.</summary>
    public IReadOnlyList<string>? ValueList { get; init; }

    /// <summary>
    /// An empty list counts as no list, so the property is shown as plain text.
    /// </summary>
    public bool IsList => ValueList is { Count: > 0 };
    /// <summary>
    /// Any non-null ReadOnly reason makes the property read-only, whatever IsAcquired or
    /// IsOverridden say.
    /// </summary>
    public bool IsEditable => ReadOnly == null;
}
