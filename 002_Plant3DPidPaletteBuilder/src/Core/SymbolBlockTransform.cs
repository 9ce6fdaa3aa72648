/*
 * Maps child-block coordinates to world space by applying childToParent first, then parentToWorld.
 */
using Autodesk.AutoCAD.Geometry;

namespace Plant3DPidPaletteBuilder.Core;

internal static class SymbolBlockTransform
{
    internal static Matrix3d ChildToWorld(Matrix3d parentToWorld,Matrix3d childToParent) =>
        parentToWorld*childToParent;
}
