/*
 * Pass or fail outcome of a drawing file check: Ok has a null message, Error carries text.
 */
using System.Diagnostics.CodeAnalysis;

namespace Plant3DDataManager.Core;

internal sealed record DrawingFileResult(
    bool Success,
    [property: AllowNull]
    string Message)
{
    public static DrawingFileResult Ok() => new(true, null);

    public static DrawingFileResult Error(string message) => new(false, message);
}
