using System.Collections.Generic;

namespace Plant3DToolkit.UI;

/// <summary>
/// What a grid search looks at: the keys of the visible columns, their display names and a
/// signature that names this set of columns (rows cache their search text per signature).
/// </summary>
internal sealed record GridSearchScope(
    ISet<string> VisibleColumnKeys,
    IReadOnlyDictionary<string, string> FieldDisplayNames,
    string Signature);
