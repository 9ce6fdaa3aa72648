using Plant3DCableBasket.Display;

namespace Plant3DCableBasket.Routing;

/// <summary>A tray path converted to the current drawing at the native API boundary.</summary>
internal sealed record DirectTrayRoute(
    IReadOnlyList<TrayDisplayVector> Vertices,
    TrayProfile Profile,
    double BendRadius,
    TrayDisplayVector InitialOpening,
    string Material,
    string Article,
    string BendArticle = "",
    DirectTraySpec? Spec = null,
    // Tray network top-level associations: which overall system this builds into, and the
    // insertion/corner-joint settings. Optional — callers that leave them unset get the defaults.
    DirectTrayNetwork? Network = null,
    TrayInsertionPoint InsertionPoint = TrayInsertionPoint.Middle,
    TrayCornerJoint CornerJoint = TrayCornerJoint.Overlap,
    TrayGraphicsMode GraphicsMode = TrayGraphicsMode.Detailed);

/// <summary>Orthogonalized straight frames with contiguous join geometry. One tray-network plan can emit many of these
/// — see <see cref="Straight"/>.</summary>
internal sealed record DirectTrayPlan(
    IReadOnlyList<TrayDisplayFrame> Straights,
    IReadOnlyList<TrayFittingShape> Bends,
    IReadOnlyList<DirectTrayPart> BendParts,
    // Parallel to Straights (one normal per visible endpoint — Straights.Count + 1 when supplied): each is the surface
    // normal of this plan's bend adjacent to that endpoint.
    IReadOnlyList<TrayDisplayVector>? MiterNormals = null,
    // One structural cut per straight frame, parallel to Straights.
    IReadOnlyList<TrayStraightCuts>? StraightCuts = null)
{
    /// <summary>A plan holding only the straight at <paramref name="index"/>, with its endpoint normals and cut.</summary>
    internal DirectTrayPlan Straight(int index)
    {
        // An out-of-range index is rejected here, before the normals at index and index + 1 are
        // read, so a bad index can't slip through or pick the wrong normals.
        if (index < 0 || index >= Straights.Count)
            throw new InvalidDataException("Invalid straight component index.");

        // The single-straight plan has no bends, and it keeps only this straight's two endpoint
        // normals (index and index + 1) and its one cut; e.g. straight 2 takes normals 2 and 3.
        return new DirectTrayPlan(
            [Straights[index]],
            [],
            [],
            MiterNormals is null ? null : [MiterNormals[index], MiterNormals[index + 1]],
            StraightCuts is null ? null : [StraightCuts[index]]);
    }
}

/// <summary>
/// The cut face normals at the start and end of one straight frame, given in display units.
/// </summary>
internal sealed record TrayStraightCuts(
    TrayDisplayVector StartNormal,
    TrayDisplayVector EndNormal);
