/*
 * Turns a routed tray into a flat list of bill-of-material components, and gives each one an
 * instance key built from the caller's prefix. A route that carries a network is validated first.
 * Each of its runs is then expanded by calling Components again, and its junctions, network bends
 * and side-branch attachments are appended after them. A route without a network is planned by
 * DirectTrayMath instead, which yields one straight per planned frame and one entry per planned
 * bend. Both paths share Description to choose the product text over the part text.
 */
using System;
using System.Collections.Generic;
using Plant3DCableBasket.Display;
using Plant3DCableBasket.Routing;

namespace Plant3DCableBasket.Bom
{
    internal static class DirectTrayBom
    {
        /// <summary>
        /// Uses the product description when it is non-blank. Otherwise it falls back to the part's
        /// own description, and to an empty string when the part is null.
        /// </summary>
        private static string Description(DirectTrayPart part)
        {
            var description = part?.Product?.Description;
            return string.IsNullOrWhiteSpace(description) ? part?.Description ?? "" : description;
        }

        internal static IReadOnlyList<TrayBomComponent> Components(string instance, DirectTrayRoute route)
        {
            var network = route.Network;
            if (network != null)
            {
                TrayNetworkMath.Validate(network);
                var components = new List<TrayBomComponent>();
                // Each run goes through a recursive call with the suffix ":R" plus its index, so
                // run 2 of instance "X" produces keys that start with "X:R2".
                for (int i = 0; i < network.Runs.Count; i++)
                    components.AddRange(Components(instance + ":R" + i, network.Runs[i]));
                for (int i = 0; i < network.Junctions.Count; i++)
                {
                    var junction = network.Junctions[i].Definition;
                    var part = junction.Part;
                    // A junction that overlaps straight stock is listed as its stock straights
                    // rather than as a fitting. It therefore adds straight length and no fitting
                    // count, with keys ":J<i>:S<n>".
                    if (junction.StraightOverlap)
                    {
                        int member = 0;
                        foreach (var stock in junction.StockStraights())
                            components.AddRange(Components(instance + ":J" + i + ":S" +
                                member++, stock));
                        continue;
                    }
                    // Tee and Cross map directly, and every other kind, including Reducer, is
                    // reported as a Transition.
                    var kind = junction.Kind == TrayJunctionKind.Tee ? TrayBomKind.Tee :
                        junction.Kind == TrayJunctionKind.Cross ? TrayBomKind.Cross :
                        TrayBomKind.Transition;
                    // The length field holds a reducer's own length, or twice the main half-length
                    // for other kinds; a half-length of 150 gives 300. Branch reach is zeroed for
                    // reducers.
                    components.Add(new TrayBomComponent(
                        instance + ":J" + i, kind, junction.InletProfile,
                        0, 0, 0, Description(part), part.Material, part.Article, part.Spec,
                        part.PartGuid, junction.OutletProfile, junction.BranchProfile,
                        junction.Kind == TrayJunctionKind.Reducer
                            ? junction.Length : 2 * junction.MainHalfLength,
                        junction.Kind == TrayJunctionKind.Reducer ? 0 : junction.BranchReach,
                        part.Product?.Identity ?? "", part.Product?.Version ?? "",
                        part.Product?.Manufacturer ?? "",
                        part.Product?.Catalog?.Ean ?? "", null));
                }
                // Bends and attachments use their own counters, separate from the junction index,
                // so ":E" and ":A" keys each start at 0.
                int e = 0;
                foreach (var item in network.Bends ?? Array.Empty<TrayNetworkBend>())
                {
                    var part = item.Bend.Part;
                    components.Add(new TrayBomComponent(
                        instance + ":E" + e++,
                        item.Bend.Vertical ? TrayBomKind.VerticalBend : TrayBomKind.HorizontalBend,
                        item.Profile, 0,
                        item.Bend.AngleDegrees, item.Bend.Radius,
                        Description(part), part.Material, part.Article, part.Spec,
                        part.PartGuid, null, null, 0, 0,
                        part.Product?.Identity ?? "", part.Product?.Version ?? "",
                        part.Product?.Manufacturer ?? "",
                        part.Product?.Catalog?.Ean ?? "", null));
                }
                int h = 0;
                foreach (var branch in network.Branches ?? Array.Empty<TraySideBranch>())
                {
                    var part = branch.Attachment;
                    // A side branch with no attachment part produces no component and does not
                    // advance the ":A" counter.
                    if (part == null) continue;
                    // The profile comes from the branch's run. The product's "A" and "B"
                    // parameters fill the two dimension fields that junctions use for length and
                    // reach.
                    components.Add(new TrayBomComponent(
                        instance + ":A" + h++, TrayBomKind.Tee, network.Runs[branch.BranchRun].Profile,
                        0, 0, 0, Description(part), part.Material, part.Article, part.Spec,
                        part.PartGuid, null, null,
                        part.Product.Parameters["A"], part.Product.Parameters["B"],
                        part.Product.Identity, part.Product.Version,
                        part.Product.Manufacturer,
                        part.Product.Catalog?.Ean ?? "", null));
                }
                return components;
            }
            // Without a network, the route is planned directly.
            var plan = DirectTrayMath.Plan(route);
            int s = 0;
            var result = new List<TrayBomComponent>();
            var pipe = route.Spec?.Straight;
            // Each straight takes its frame's length. Material and article fall back to the
            // route's values when the spec has no straight part, and only straights carry the
            // catalog stock length.
            foreach (var frame in plan.Straights)
                result.Add(new TrayBomComponent(
                    instance + ":S" + s++, TrayBomKind.Straight, route.Profile,
                    frame.Length, 0, 0,
                    Description(pipe), pipe?.Material ?? route.Material,
                    pipe?.Article ?? route.Article, pipe?.Spec ?? "", pipe?.PartGuid ?? "",
                    null, null, 0, 0, pipe?.Product?.Identity ?? "",
                    pipe?.Product?.Version ?? "", pipe?.Product?.Manufacturer ?? "",
                    pipe?.Product?.Catalog?.Ean ?? "", pipe?.Product?.Catalog?.StockLengthMm));
            // plan.Bends and plan.BendParts are read at the same index. Bends reuse counter s from
            // the straights, so after three straights the first bend is ":B3".
            for (int i = 0; i < plan.Bends.Count; i++)
            {
                var fitting = plan.Bends[i];
                var article = plan.BendParts[i];
                // A non-zero OpeningZ marks a horizontal bend. The angle is converted from radians
                // to degrees, so π/2 becomes 90.
                result.Add(new TrayBomComponent(
                    instance + ":B" + s++,
                    fitting.OpeningZ != 0 ? TrayBomKind.HorizontalBend : TrayBomKind.VerticalBend,
                    route.Profile, 0, fitting.Angle * 180 / Math.PI, fitting.Radius,
                    Description(article), article?.Material ?? route.Material,
                    article?.Article ?? route.BendArticle, article?.Spec ?? "",
                    article?.PartGuid ?? "",
                    null, null, 0, 0, article?.Product?.Identity ?? "",
                    article?.Product?.Version ?? "", article?.Product?.Manufacturer ?? "",
                    article?.Product?.Catalog?.Ean ?? "", null));
            }
            return result;
        }
    }
}
