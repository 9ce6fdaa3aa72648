namespace Plant3DToolkit.UI;

/// <summary>
/// One term of a grid search: a value, and the field it is limited to ("field:value"); a null
/// field searches every active column.
/// </summary>
internal sealed record GridSearchTerm(string? Field, string Value);
