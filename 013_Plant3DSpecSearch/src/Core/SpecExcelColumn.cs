/*
 * One spreadsheet column: header, value read per row index, width and whether it is hidden.
 */
namespace Plant3DSpecSearch.Core;

internal sealed record SpecExcelColumn(
    string Header,
    Func<int, string> ValueGetter,
    double Width,
    bool Hidden = false);
