/*
 * Places a junction definition in space using an origin and three axes, and derives the junction's
 * connection ports from the definition's kind. A cross yields four ports, a tee yields three, and
 * any other kind yields two, with the outlet shifted by Length and Offset. Point maps local
 * coordinates into the placement frame, so the ports follow the junction's rotation and
 * translation.
 */
using Plant3DCableBasket.Display;

namespace Plant3DCableBasket.Routing;

internal sealed record TrayJunctionPort(
    string Name,
    TrayDisplayVector Position,
    TrayDisplayVector Direction,
    TrayDisplayVector Opening,
    TrayProfile Profile,
    DirectTraySpec Spec);

internal sealed record TrayJunction(
    TrayJunctionDefinition Definition,
    TrayDisplayVector Origin,
    TrayDisplayVector X,
    TrayDisplayVector Y,
    TrayDisplayVector Z)
{
    /// <summary>
    /// Local (a,b,c) maps to Origin + a·X + b·Y + c·Z; e.g. local (2,0,0) with Origin (10,0,0) and
    /// X (0,1,0) gives (10,2,0).
    /// </summary>
    internal TrayDisplayVector Point(TrayDisplayVector local) => Origin + X*local.X + Y*local.Y + Z*local.Z;

    /// <summary>
    /// A new array is built on each access. Each port's direction points outward along its local
    /// axis, and every opening uses Z. Cross port S4 mirrors S3 across the main axis.
    /// </summary>
    internal IReadOnlyList<TrayJunctionPort> Ports => Definition.Kind switch
    {
        TrayJunctionKind.Cross => new[]
        {
            new TrayJunctionPort("S1", Point(new TrayDisplayVector(-Definition.MainHalfLength, 0, 0)), -X, Z, Definition.InletProfile, Definition.InletSpec),
            new TrayJunctionPort("S2", Point(new TrayDisplayVector(Definition.MainHalfLength, 0, 0)), X, Z, Definition.OutletProfile, Definition.OutletSpec),
            new TrayJunctionPort("S3", Point(new TrayDisplayVector(0, Definition.BranchReach, 0)), Y, Z, Definition.BranchProfile, Definition.BranchSpec),
            new TrayJunctionPort("S4", Point(new TrayDisplayVector(0, -Definition.BranchReach, 0)), -Y, Z, Definition.BranchProfile, Definition.BranchSpec)
        },
        TrayJunctionKind.Tee => new[]
        {
            new TrayJunctionPort("S1", Point(new TrayDisplayVector(-Definition.MainHalfLength, 0, 0)), -X, Z, Definition.InletProfile, Definition.InletSpec),
            new TrayJunctionPort("S2", Point(new TrayDisplayVector(Definition.MainHalfLength, 0, 0)), X, Z, Definition.OutletProfile, Definition.OutletSpec),
            new TrayJunctionPort("S3", Point(new TrayDisplayVector(0, Definition.BranchReach, 0)), Y, Z, Definition.BranchProfile, Definition.BranchSpec)
        },
        _ => new[]
        {
            new TrayJunctionPort("S1", Origin, -X, Z, Definition.InletProfile, Definition.InletSpec),
            new TrayJunctionPort("S2", Point(new TrayDisplayVector(Definition.Length, Definition.Offset, 0)), X, Z, Definition.OutletProfile, Definition.OutletSpec)
        }
    };

    internal void Validate()
    {
        Definition.Validate();
        // Once X and Y are unit length and perpendicular within 1e-8, requiring X×Y = Z makes Z
        // unit and perpendicular to both, and rules out a left-handed, mirrored frame.
        if (!Origin.IsFinite || !X.IsFinite || !Y.IsFinite || !Z.IsFinite ||
            Math.Abs(X.Length - 1) > 1e-8 || Math.Abs(Y.Length - 1) > 1e-8 || Math.Abs(Z.Length - 1) > 1e-8 ||
            Math.Abs(X.Dot(Y)) > 1e-8 || (X.Cross(Y) - Z).Length > 1e-8)
        {
            throw new InvalidDataException("A junction requires a proper orthonormal placement, not scaling or mirroring.");
        }
    }
}

/// <summary>
/// Bends and Branches are null when omitted, not empty lists.
/// </summary>
internal sealed record DirectTrayNetwork(
    IReadOnlyList<DirectTrayRoute> Runs,
    IReadOnlyList<TrayJunction> Junctions,
    IReadOnlyList<TrayNetworkBend> Bends = null!,
    IReadOnlyList<TraySideBranch> Branches = null!);

/// <summary>An ordered tray teed off the side of an in-run segment, rather than at a run end.</summary>
internal sealed record TraySideBranch(
    int MainRun,
    int MainSegment,
    double Distance,
    int Side,
    int BranchRun,
    DirectTrayPart Attachment = null!);
