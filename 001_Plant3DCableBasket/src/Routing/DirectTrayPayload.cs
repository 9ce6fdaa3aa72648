/*
 * Converts a tray route to and from a versioned record of plain arrays, strings and nested
 * sections. It also decides whether a route is drawn as one mesh and predicts how many drawing
 * entities the route yields. ToRoute checks the version, vector lengths, required strings and enum
 * values before rebuilding anything.
 */
using System.Text.Json;
using Plant3DCableBasket.Display;

namespace Plant3DCableBasket.Routing;

internal sealed record DirectTrayPayload(int Version, double[][] Vertices,
    string ProfileId, double Width, double Height, double Thickness,
    bool Open, double Radius, double[] Opening, string Material, string Article,
    string Fingerprint, string BendArticle = "", DirectTraySpec? Spec = null,
    WireBasketSection? Basket = null, DirectTrayNetwork? Network = null,
    TrayInsertionPoint InsertionPoint = TrayInsertionPoint.Middle,
    bool Closed = false, CableLadderSection? Ladder = null,
    TrayCornerJoint CornerJoint = TrayCornerJoint.Overlap,
    TrayGraphicsMode GraphicsMode = TrayGraphicsMode.Detailed)
{
    /// <summary>
    /// Not a positional parameter, so FromRoute leaves it at 4 unless an initializer sets it.
    /// </summary>
    public int DrawingUnits { get; init; } = 4;

    /// <summary>
    /// Any one of lightweight graphics, a basket or ladder section, a network or a qualifying sheet
    /// tray selects mesh output.
    /// </summary>
    internal static bool UsesMesh(DirectTrayRoute route) =>
        route.GraphicsMode == TrayGraphicsMode.Lightweight ||
        route.Profile.Basket is not null || route.Profile.Ladder is not null ||
        route.Network is not null || ReviewedSheet(route);
    private static bool ReviewedSheet(DirectTrayRoute route)
    {
        // A missing spec makes the product null, so the check yields false.
        var product = route.Spec?.Straight.Product;
        // Short-circuiting means the route is planned only when the library id does not match.
        return product?.ModelId == "SheetTray" &&
            (product.LibraryId == "syranex-systems" ||
             DirectTrayMath.Plan(route).StraightCuts is not null);
    }
    internal static DirectTrayPayload FromRoute(DirectTrayRoute route, string fingerprint) =>
        new(1, route.Vertices.Select(v => new[] { v.X, v.Y, v.Z }).ToArray(),
            route.Profile.ProfileId, route.Profile.WidthMm, route.Profile.HeightMm,
            route.Profile.ThicknessMm, route.Profile.Open, route.BendRadius,
            new[] { route.InitialOpening.X, route.InitialOpening.Y, route.InitialOpening.Z },
            route.Material, route.Article,
            fingerprint, route.BendArticle, route.Spec, route.Profile.Basket,
            route.Network, route.InsertionPoint, route.Profile.Closed, route.Profile.Ladder,
            route.CornerJoint, route.GraphicsMode);

    internal DirectTrayRoute ToRoute()
    {
        // ProfileId is not checked here; any version other than 1 is rejected.
        if (Version != 1 || Vertices is null ||
            Vertices.Any(v => v is null || v.Length != 3) ||
            Opening is null || Opening.Length != 3 || Material is null ||
            Article is null || BendArticle is null ||
            !Enum.IsDefined(InsertionPoint) || !Enum.IsDefined(CornerJoint) ||
            !Enum.IsDefined(GraphicsMode))
            throw new InvalidDataException("Tray metadata version or coordinates are invalid.");
        return new(Vertices.Select(v => new TrayDisplayVector(v[0], v[1], v[2])).ToArray(),
            new TrayProfile(ProfileId, Width, Height, Thickness, Open, Basket, Closed,
                Ladder ?? (Spec?.Straight.Product is { ModelId: "CableLadder" } product
                    ? CableLadderSection.FromParameters(product.Parameters)
                    : null)),
            Radius, new TrayDisplayVector(Opening[0], Opening[1], Opening[2]), Material,
            Article, BendArticle, Spec, Network, InsertionPoint, CornerJoint,
            GraphicsMode);
    }

    internal int ExpectedEntityCount(DirectTrayRoute route)
    {
        // A network route is validated and counted as one entity without planning.
        if (Network is not null) { TrayNetworkMath.Validate(route); return 1; }
        var plan = DirectTrayMath.Plan(route);
        if (GraphicsMode == TrayGraphicsMode.Lightweight ||
            Basket is not null || route.Profile.Ladder is not null || ReviewedSheet(route)) return 1;
        // Bends with a collar count three pieces, others one; closed outranks open. Example: 2
        // straights and 1 collared bend on an open profile give (2 + 3) * 3 = 15.
        return (plan.Straights.Count + plan.Bends.Sum(b => b.Collar > 1e-7 ? 3 : 1)) *
            (Closed ? 4 : Open ? 3 : 1);
    }
}
