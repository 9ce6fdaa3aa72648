using System.Collections.Generic;

namespace Plant3DDataManager.Core
{
    /// <summary>
    /// One worksheet data row: its row index on the sheet plus its cell values.
    /// </summary>
    internal sealed record WorksheetRowValues(int SheetRowIndex, IReadOnlyList<string> Values);
}
