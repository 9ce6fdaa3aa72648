/*
 * Maps each DrawingKind to two strings, a project-part key and a label for the user. The two
 * methods treat unknown values differently.
 */
using System;

namespace Plant3DDrawingRegister.Core;

public static class DrawingKindExtensions
{
    /// <summary>
    /// Plant3D maps to "Piping", not to its own name, and any value other than the three listed
    /// throws.
    /// </summary>
    public static string ProjectPartKey(this DrawingKind kind)
    {
        return kind switch
        {
            DrawingKind.PnId => "PnId",
            DrawingKind.Ortho => "Ortho",
            DrawingKind.Plant3D => "Piping",
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null)
        };
    }

    /// <summary>
    /// Unlisted values fall back to the enum's own name instead of throwing.
    /// </summary>
    public static string DisplayName(this DrawingKind kind)
    {
        return kind switch
        {
            DrawingKind.PnId => "P&ID",
            DrawingKind.Ortho => "Ortho",
            DrawingKind.Plant3D => "3D",
            _ => kind.ToString()
        };
    }
}
