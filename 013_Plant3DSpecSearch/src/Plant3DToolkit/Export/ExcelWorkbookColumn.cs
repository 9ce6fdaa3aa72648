using System;

namespace Plant3DToolkit.Export;

/// <summary>
/// Column of an Excel worksheet: its header, the getter that reads a row's value,
/// its width and whether it is hidden.
/// </summary>
internal sealed record ExcelWorkbookColumn(
    string Header,
    Func<int, object> ValueGetter,
    double Width,
    bool Hidden = false);
