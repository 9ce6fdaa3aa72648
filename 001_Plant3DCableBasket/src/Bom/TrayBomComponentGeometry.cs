/*
 * Rebuilds preview faces for a single bill-of-materials component, located by a colon-separated
 * path such as "R0:S2", "J1:S0:S1", "E3", "A0" or "B4". Each token is one letter followed by a
 * non-negative index. Build splits the path, and Resolve walks one token at a time through network
 * runs, junctions, bends and side attachments, recursing into sub-routes. When the route has no
 * network, the last token picks a straight or bend from the route's plan. Bad tokens, unknown
 * paths and out-of-range indices all throw InvalidDataException.
 */
using Plant3DCableBasket.Display;
using Plant3DCableBasket.Routing;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Plant3DCableBasket.Bom;

internal static class TrayBomComponentGeometry
{
    internal static IReadOnlyList<TrayPreviewFace> Build(DirectTrayRoute route, string path)
    {
        string[] tokens = path.Split(':');
        return Resolve(route, tokens, 0, route.GraphicsMode);
    }

    /// <summary>
    /// Index is parsed before token[0] is read, so an empty or one-letter token throws before the
    /// indexer is reached.
    /// </summary>
    private static IReadOnlyList<TrayPreviewFace> Resolve(DirectTrayRoute route, string[] tokens, int offset,
        TrayGraphicsMode mode)
    {
        if (offset >= tokens.Length) throw new InvalidDataException("Missing BOM component path.");
        string token = tokens[offset];
        int index = Index(token);
        bool last = offset == tokens.Length - 1;
        if (route.Network is { } network)
        {
            switch (token[0])
            {
                case 'R':
                {
                    DirectTrayRoute run = At(network.Runs, index);
                    // The run's own segment geometry is chosen only when exactly one "S" token
                    // follows; any other tail recurses into the run.
                    if (offset + 1 == tokens.Length - 1 && tokens[offset + 1].StartsWith("S", StringComparison.Ordinal))
                    {
                        int segment = Index(tokens[offset + 1]);
                        // Bounds-checks the segment first, so a stale index gets the "no longer
                        // exists" error.
                        At(DirectTrayMath.Plan(run).Straights, segment);
                        // Ladder and sheet runs touched by any branch, as main or branch run, use
                        // their own branch geometry. Basket runs go on and cut openings for each
                        // branch.
                        if (run.Profile.Ladder != null && (network.Branches ?? Array.Empty<TraySideBranch>()).Any(b => b.MainRun == index || b.BranchRun == index))
                        {
                            return LadderTrayBranchGeometry.Build(route, index, segment);
                        }
                        if (SheetTrayBranchGeometry.IsSheet(run.Profile) &&
                            (network.Branches ?? Array.Empty<TraySideBranch>()).Any(b =>
                                b.MainRun == index || b.BranchRun == index))
                        {
                            return SheetTrayBranchGeometry.Build(route, index, segment);
                        }
                        DirectTrayPlan plan = DirectTrayMath.Plan(run).Straight(segment);
                        // Only branches leaving this run at this exact segment make openings in
                        // it.
                        WireBasketGeometry.Opening[] branches = (network.Branches ?? Array.Empty<TraySideBranch>())
                            .Where(b => b.MainRun == index && b.MainSegment == segment)
                            .Select(b =>
                            {
                                DirectTrayRoute child = network.Runs[b.BranchRun];
                                // Lightweight mode cuts openings to the child's bare width.
                                // Detailed mode widens each opening by the larger wire diameter of
                                // the two baskets.
                                double clearance = mode == TrayGraphicsMode.Lightweight
                                    ? 0
                                    : Math.Max(run.Profile.Basket!.WireDiameterMm,
                                        child.Profile.Basket!.WireDiameterMm);
                                // Last argument: -H/2 + min(H, childH) for run height H. Example:
                                // H 60 and child 40 gives -30 + 40 = 10; a taller child 100 gives
                                // -30 + 60 = 30.
                                return new WireBasketGeometry.Opening(plan.Straights[0], b.Distance,
                                    child.Profile.WidthMm + clearance, b.Side,
                                    -run.Profile.HeightMm / 2 + Math.Min(run.Profile.HeightMm, child.Profile.HeightMm));
                            }).ToArray();
                        if (mode != TrayGraphicsMode.Lightweight)
                        {
                            // An uncut straight uses the ordinary detailed mesh; the opening-aware
                            // builder runs only when there is at least one opening.
                            return branches.Length == 0
                                ? TrayRoutePreviewMesh.Build(run.Profile, plan, TrayGraphicsMode.Detailed)
                                : WireBasketGeometry.Build(run.Profile, plan, branches);
                        }
                        return TrayLightweightGeometry.Build(run.Profile, plan, branches);
                    }
                    return Resolve(run, tokens, offset + 1, mode);
                }
                case 'J':
                {
                    TrayJunction junction = At(network.Junctions, index);
                    if (junction.Definition.StraightOverlap)
                    {
                        // Overlapping junctions hold stock straights and need an "S" token to pick
                        // one; otherwise control falls to the unknown-path error.
                        if (offset + 1 >= tokens.Length || !tokens[offset + 1].StartsWith("S", StringComparison.Ordinal))
                            break;
                        DirectTrayRoute straight = At(junction.Definition.StockStraights(), Index(tokens[offset + 1]));
                        // The remaining tokens are resolved against the stock straight and every
                        // face corner is mapped through junction.Point. With no token after the
                        // "S" token, the recursive call throws "Missing BOM component path".
                        return Resolve(straight, tokens, offset + 2, mode)
                            .Select(f => new TrayPreviewFace(junction.Point(f.A), junction.Point(f.B),
                                junction.Point(f.C), junction.Point(f.D))).ToArray();
                    }
                    // A plain junction is a single piece and must end the path.
                    if (!last) break;
                    return mode == TrayGraphicsMode.Lightweight
                        ? TrayLightweightGeometry.Junction(junction)
                        : TrayJunctionGeometry.Build(junction);
                }
                case 'E':
                    if (!last) break;
                    TrayNetworkBend bend = At(network.Bends ?? Array.Empty<TrayNetworkBend>(), index);
                    // Builds a one-piece plan with no frames or straights, holding just the bend's
                    // shape and part.
                    return TrayRoutePreviewMesh.Build(bend.Profile,
                        new DirectTrayPlan(Array.Empty<TrayDisplayFrame>(), new[] { bend.Shape }, new[] { bend.Bend.Part }),
                        mode);
                case 'A':
                    if (!last) break;
                    // The attachment index counts only branches that have an attachment, not
                    // positions in the full branch list.
                    TraySideBranch attachment = At((network.Branches ?? Array.Empty<TraySideBranch>())
                        .Where(b => b.Attachment != null).ToArray(), index);
                    return SheetTraySideAttachmentGeometry.Build(route, attachment);
            }
            throw new InvalidDataException("Unknown BOM component path: " + string.Join(":", tokens));
        }
        if (last)
        {
            // Without a network, the path must be a single "S" or "B" token; any other token or a
            // longer path throws.
            DirectTrayPlan plan = DirectTrayMath.Plan(route);
            if (token[0] == 'S')
                return TrayRoutePreviewMesh.Build(route.Profile, plan.Straight(index), mode);
            if (token[0] == 'B')
            {
                // Bend tokens number after all straights. Example: with 3 straights, "B4" selects
                // bend 1.
                int bendIndex = index - plan.Straights.Count;
                return TrayRoutePreviewMesh.Build(route.Profile, new DirectTrayPlan(Array.Empty<TrayDisplayFrame>(),
                    new[] { At(plan.Bends, bendIndex) }, new[] { At(plan.BendParts, bendIndex) }), mode);
            }
        }
        throw new InvalidDataException("Unknown BOM component path: " + string.Join(":", tokens));
    }

    private static int Index(string token)
    {
        if (token.Length < 2 || !int.TryParse(token.AsSpan(1), NumberStyles.None, CultureInfo.InvariantCulture, out int index))
            throw new InvalidDataException("Invalid BOM component path.");
        return index;
    }

    /// <summary>
    /// Bounds check shared by all lookups, so a saved path that no longer fits its route throws one
    /// clear error rather than an index exception.
    /// </summary>
    private static T At<T>(IReadOnlyList<T> items, int index)
    {
        if (index < 0 || index >= items.Count) throw new InvalidDataException("BOM component no longer exists in its saved route.");
        return items[index];
    }
}
