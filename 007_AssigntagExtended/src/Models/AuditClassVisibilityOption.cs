namespace AssigntagExtended.Models;

/// <summary>
/// One source category or class offered in the audit filter dialog; ClassName is the key stored
/// in the config ("category:..." for source categories), DisplayName the text shown.
/// </summary>
public sealed class AuditClassVisibilityOption
{
    public string ClassName { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public bool IsVisible { get; set; } = true;
}
