/*
 * Describes one tee, cross or reducer between tray sections by its part, its port profiles and
 * specs and its millimetre dimensions, and checks that these values agree. Validate works in one
 * of two modes chosen by StraightOverlap. In the overlap mode, a branch is built from intersecting
 * stock straights of one product family, or a size change happens at a single point. Otherwise,
 * the part must be a scripted fitting whose script name, port families and dimensions match rules
 * for ladder, wire basket or sheet tray. StockStraights turns an overlap-mode branch into two
 * straight routes. Run Validate first, because StockStraights relies on it to ensure that the
 * branch profile and spec exist.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Plant3DCableBasket.Display;

namespace Plant3DCableBasket.Routing
{
    /// <summary>Parameterised connection families: tees, crosses and reducers.</summary>
    internal sealed record TrayJunctionDefinition
    {
        /// <summary>
        /// Positional constructor; the parameter order is the same as in Deconstruct, so positional
        /// patterns line up with construction.
        /// </summary>
        public TrayJunctionDefinition(TrayJunctionKind Kind, DirectTrayPart Part, TrayProfile InletProfile,
            TrayProfile OutletProfile, TrayProfile? BranchProfile, DirectTraySpec InletSpec, DirectTraySpec OutletSpec,
            DirectTraySpec? BranchSpec, double MainHalfLength, double BranchReach, double Length, double Offset,
            double Radius, double Collar)
        {
            this.Kind = Kind;
            this.Part = Part;
            this.InletProfile = InletProfile;
            this.OutletProfile = OutletProfile;
            this.BranchProfile = BranchProfile;
            this.InletSpec = InletSpec;
            this.OutletSpec = OutletSpec;
            this.BranchSpec = BranchSpec;
            this.MainHalfLength = MainHalfLength;
            this.BranchReach = BranchReach;
            this.Length = Length;
            this.Offset = Offset;
            this.Radius = Radius;
            this.Collar = Collar;
        }

        public TrayJunctionKind Kind { get; init; }
        public DirectTrayPart Part { get; init; }
        public TrayProfile InletProfile { get; init; }
        public TrayProfile OutletProfile { get; init; }
        public TrayProfile? BranchProfile { get; init; }
        public DirectTraySpec InletSpec { get; init; }
        public DirectTraySpec OutletSpec { get; init; }
        public DirectTraySpec? BranchSpec { get; init; }
        public double MainHalfLength { get; init; }
        public double BranchReach { get; init; }
        public double Length { get; init; }
        public double Offset { get; init; }
        public double Radius { get; init; }
        public double Collar { get; init; }

        /// <summary>
        /// Returns all fourteen values in constructor order.
        /// </summary>
        public void Deconstruct(out TrayJunctionKind Kind, out DirectTrayPart Part, out TrayProfile InletProfile,
            out TrayProfile OutletProfile, out TrayProfile? BranchProfile, out DirectTraySpec InletSpec,
            out DirectTraySpec OutletSpec, out DirectTraySpec? BranchSpec, out double MainHalfLength,
            out double BranchReach, out double Length, out double Offset, out double Radius, out double Collar)
        {
            Kind = this.Kind;
            Part = this.Part;
            InletProfile = this.InletProfile;
            OutletProfile = this.OutletProfile;
            BranchProfile = this.BranchProfile;
            InletSpec = this.InletSpec;
            OutletSpec = this.OutletSpec;
            BranchSpec = this.BranchSpec;
            MainHalfLength = this.MainHalfLength;
            BranchReach = this.BranchReach;
            Length = this.Length;
            Offset = this.Offset;
            Radius = this.Radius;
            Collar = this.Collar;
        }

        /// <summary>Returns the stock straight runs that form a branch; none for a direct size change.</summary>
        internal IReadOnlyList<DirectTrayRoute> StockStraights()
        {
            // Builds a two-point route for one port with fixed settings: the value 300, an up
            // vector of +Z, empty text fields, no extra spec, middle insertion, overlapping corner
            // joints and detailed graphics.
            DirectTrayRoute Run(TrayProfile profile, DirectTraySpec spec, TrayDisplayVector a, TrayDisplayVector b) =>
                new([a, b], profile, 300, new TrayDisplayVector(0, 0, 1), "", "", "", spec, null,
                    TrayInsertionPoint.Middle, TrayCornerJoint.Overlap, TrayGraphicsMode.Detailed);
            // Only overlap-mode junctions can be expressed as stock straights.
            if (!StraightOverlap) throw new InvalidDataException("This connection is not made from stock straights.");
            // In overlap mode a reducer is a width change at one point, so it has no straight
            // runs.
            if (Kind == TrayJunctionKind.Reducer) return [];
            // The main run lies along X and is centred on the origin, and the branch runs along
            // +Y. A cross also extends the branch to −Y. Example: inlet 300 and branch 200 give
            // MainHalfLength 110 and BranchReach 160, so the main run spans −110..110 and a tee
            // branch spans 0..160.
            return
            [
                Run(InletProfile, InletSpec,
                    new TrayDisplayVector(-MainHalfLength, 0, 0), new TrayDisplayVector(MainHalfLength, 0, 0)),
                Run(BranchProfile!, BranchSpec!,
                    new TrayDisplayVector(0, Kind == TrayJunctionKind.Cross ? -BranchReach : 0, 0),
                    new TrayDisplayVector(0, BranchReach, 0))
            ];
        }

        /// <summary>
        /// Overlap mode needs the inlet spec to allow it and the junction part to match that spec's
        /// own straight section.
        /// </summary>
        internal bool StraightOverlap => InletSpec.StraightOverlap && Part.Matches(InletSpec.Straight);

        internal void Validate()
        {
            // The null and enum checks come first because every later check dereferences these
            // values.
            if (!Enum.IsDefined(Kind) || Part is null || InletProfile is null || OutletProfile is null
                || InletSpec is null || OutletSpec is null) throw new InvalidDataException("A junction needs exact part and port profile identities.");
            Part.ValidateIdentity(); InletProfile.Validate(); OutletProfile.Validate();
            InletSpec.ValidateProfile(InletProfile); OutletSpec.ValidateProfile(OutletProfile);
            // The part and both main ports must use one spec name, and the part needs its
            // descriptive fields filled.
            if (Part.Spec != InletSpec.Name || Part.Spec != OutletSpec.Name || Part.Description is null || Part.Material is null
                || Part.Article is null)
                throw new InvalidDataException("Junction and connected sections must belong to the same exact spec snapshot.");
            // Every dimension must be finite and within ±1,000,000. All of them except Offset must
            // also be non-negative; Offset may be negative because it is a signed sideways shift.
            if (new[] { MainHalfLength, BranchReach, Length, Offset, Radius, Collar }.Any(v => !double.IsFinite(v) || Math.Abs(v) > 1_000_000)
                || MainHalfLength < 0 || BranchReach < 0 || Length < 0 || Radius < 0 || Collar < 0)
                throw new InvalidDataException("Junction dimensions must be finite millimetre values.");
            if (StraightOverlap)
            {
                // A section is in the same family when its spec also allows overlap, it is a
                // basket with the inlet's height, its straight has the part's material and product
                // identity, and its spec fingerprint equals the inlet spec's.
                bool SameFamily(DirectTraySpec spec, TrayProfile profile) => spec.StraightOverlap
                    && profile.Basket is not null && profile.HeightMm == InletProfile.HeightMm
                    && spec.Straight.Material == Part.Material && spec.Straight.Product.Manufacturer == Part.Product.Manufacturer
                    && spec.Straight.Product.LibraryId == Part.Product.LibraryId
                    && spec.Straight.Product.SeriesId == Part.Product.SeriesId
                    && spec.Straight.Product.Version == Part.Product.Version && spec.Fingerprint == InletSpec.Fingerprint;
                // Overlap junctions have no taper or fitting, so Length, Offset, Radius and Collar
                // must all be zero.
                if (!SameFamily(OutletSpec, OutletProfile) || Length != 0 || Offset != 0 || Radius != 0 || Collar != 0)
                    throw new InvalidDataException("A straight basket connection needs exact same-family stock sections without a taper or fitting.");
                if (Kind == TrayJunctionKind.Reducer)
                {
                    // An overlap size change has no branch and no leg lengths, and its two widths
                    // must differ.
                    if (BranchProfile is not null || BranchSpec is not null || MainHalfLength != 0 || BranchReach != 0
                        || InletProfile.WidthMm == OutletProfile.WidthMm) throw new InvalidDataException("A direct size change needs two distinct stock widths at one point.");
                }
                else
                {
                    if (BranchProfile is null || BranchSpec is null) throw new InvalidDataException("A stock branch needs its exact straight section.");
                    BranchSpec.ValidateProfile(BranchProfile);
                    // The main straights must be the same section, and the branch can be no wider
                    // than the main. Each run must reach 10 mm past half the crossing width.
                    // Example: inlet 300 and branch 200 require MainHalfLength 110 and BranchReach
                    // 160.
                    if (!SameFamily(BranchSpec, BranchProfile) || !InletSpec.Straight.Matches(OutletSpec.Straight)
                        || !TrayNetworkMath.SameSection(InletProfile, OutletProfile) || BranchProfile.WidthMm > InletProfile.WidthMm
                        || MainHalfLength != BranchProfile.WidthMm / 2 + 10 || BranchReach != InletProfile.WidthMm / 2 + 10)
                        throw new InvalidDataException("A stock branch must retain its intersecting straight lengths and exact port sizes.");
                }
                // An overlap junction skips every fitting rule below.
                return;
            }
            // Ladder takes precedence over wire when the script family is chosen; a profile with
            // neither is a simple sheet tray.
            bool wire = InletProfile.Basket is not null, ladder = InletProfile.Ladder is not null;
            // Inlet and outlet may differ only in width; every other physical property must match.
            if (OutletProfile.Basket is not null != wire || InletProfile.HeightMm != OutletProfile.HeightMm
                || InletProfile.ThicknessMm != OutletProfile.ThicknessMm
                || InletProfile.Open != OutletProfile.Open || InletProfile.Closed != OutletProfile.Closed
                || InletProfile.Basket != OutletProfile.Basket || InletProfile.Ladder != OutletProfile.Ladder)
                throw new InvalidDataException("Junction port sections must have compatible physical families.");
            // The expected script is the family prefix plus the role, so a wire-basket tee must be
            // RK_CABLE_BASKET_TEE. GeometryScript is checked first, with Script used when
            // GeometryScript is null.
            var role = Kind == TrayJunctionKind.Tee ? "TEE" : Kind == TrayJunctionKind.Cross ? "CROSS" : "REDUCER";
            var family = ladder ? "RK_SCANKAB_LADDER_" : wire ? "RK_CABLE_BASKET_" : "RK_SIMPLE_CABLETRAY_";
            if ((Part.GeometryScript ?? Part.Script) != family + role) throw new InvalidDataException("Unsupported junction script identity.");
            if (Kind is TrayJunctionKind.Tee or TrayJunctionKind.Cross)
            {
                // A tee or cross needs a side port, positive legs, no taper length or offset, and
                // identical main sections.
                if (BranchProfile is null || BranchSpec is null || MainHalfLength <= 0 || BranchReach <= 0
                    || Length != 0 || Offset != 0 || !TrayNetworkMath.SameSection(InletProfile, OutletProfile))
                    throw new InvalidDataException($"A {Kind.ToString().ToLowerInvariant()} needs equal main profiles and an exact side-port profile.");
                BranchProfile.Validate(); BranchSpec.ValidateProfile(BranchProfile);
                // Only a cross limits the branch width here. For a tee, the family checks below
                // either require equal widths or leave the limit to the sheet-tray rule.
                if (Kind == TrayJunctionKind.Cross && BranchProfile.WidthMm > InletProfile.WidthMm)
                    throw new InvalidDataException("Cross side ports must share a width no greater than the main width.");
                // The side port uses the part's spec and matches the main section in everything
                // except width.
                if (BranchSpec.Name != Part.Spec || BranchProfile.HeightMm != InletProfile.HeightMm
                    || BranchProfile.ThicknessMm != InletProfile.ThicknessMm || BranchProfile.Open != InletProfile.Open
                    || BranchProfile.Closed != InletProfile.Closed
                    || BranchProfile.Basket != InletProfile.Basket || BranchProfile.Ladder != InletProfile.Ladder)
                    throw new InvalidDataException("The fitting's side-port physical family differs from its main section.");
                if (ladder)
                {
                    // A ladder branch has equal widths, a positive radius and no collar. Both legs
                    // equal W/2 + R within 1e-8; for example, W 400 and R 300 give legs of 500.
                    if (InletProfile.WidthMm != BranchProfile.WidthMm || Radius <= 0 || Collar != 0
                        || Math.Abs(MainHalfLength - (InletProfile.WidthMm / 2 + Radius)) > 1.0e-8
                        || Math.Abs(BranchReach - MainHalfLength) > 1.0e-8)
                        throw new InvalidDataException("Ladder branches require equal-width ports and their reviewed reentrant radius and takeouts.");
                    var ladderProduct = Part.Product;
                    // The supplier article's parameters must match the fitting exactly. W, H and T
                    // are the section size, R is the radius, half of A is the main leg and B is
                    // the branch leg. The side width is WS for a cross and WB for a tee.
                    if (!(ladderProduct is not null && ladderProduct.ModelId == "CableLadder" && ladderProduct.Role == Kind.ToString()
                        && ladderProduct.Material == InletSpec.Straight.Material
                        && ladderProduct.Manufacturer == InletSpec.Straight.Product?.Manufacturer
                        && ladderProduct.Parameters["W"] == InletProfile.WidthMm
                        && ladderProduct.Parameters["H"] == InletProfile.HeightMm
                        && ladderProduct.Parameters["T"] == InletProfile.ThicknessMm
                        && CableLadderSection.FromParameters(ladderProduct.Parameters) == InletProfile.Ladder
                        && ladderProduct.Parameters["R"] == Radius
                        && ladderProduct.Parameters["A"] / 2 == MainHalfLength && ladderProduct.Parameters["B"] == BranchReach
                        && ladderProduct.Parameters[Kind == TrayJunctionKind.Cross ? "WS" : "WB"] == BranchProfile.WidthMm))
                        throw new InvalidDataException("The ladder junction differs from its reviewed supplier article and port dimensions.");
                }
                else if (wire)
                {
                    // The radius must exceed the wire diameter, and each leg must extend strictly
                    // past half the crossing width plus the radius and one wire diameter. Example:
                    // branch width 200, radius 50 and wire 5 need MainHalfLength above 155.
                    var wireDiameter = InletProfile.Basket!.WireDiameterMm;
                    if (Collar != 0 || Radius <= wireDiameter || MainHalfLength <= BranchProfile.WidthMm / 2 + Radius + wireDiameter
                        || BranchReach <= InletProfile.WidthMm / 2 + Radius + wireDiameter)
                        throw new InvalidDataException("The wire branch fitting needs its exact reentrant radius and sufficient straight legs.");
                }
                else
                {
                    var sheetProduct = Part.Product;
                    // A supplier sheet article is recognised by its model id together with either
                    // the library id or a FIT_H parameter. Any other sheet tray falls to the
                    // generic rule: a positive collar, zero radius, a branch no wider than the
                    // main, and legs reaching at least half the crossing width plus one collar.
                    if (sheetProduct is not null && sheetProduct.ModelId == "SheetTray"
                        && (sheetProduct.LibraryId == "scankab-systems" || sheetProduct.Parameters.ContainsKey("FIT_H")))
                    {
                        // Supplier sheet fittings need equal widths, and each leg must be exactly
                        // W/2 + R + C. Example: W 300, R 100 and C 50 give 300.
                        if (Radius <= 0 || Collar <= 0 || BranchProfile.WidthMm != InletProfile.WidthMm
                            || MainHalfLength != BranchProfile.WidthMm / 2 + Radius + Collar
                            || BranchReach != InletProfile.WidthMm / 2 + Radius + Collar)
                            throw new InvalidDataException("The sheet junction differs from its exact supplier article, reviewed radius, collars or takeouts.");
                        // The article's role, material and manufacturer must match, and MODE must
                        // be 1. The remaining parameters must equal the fitting's dimensions, in
                        // the same way as for ladder articles.
                        if (!(sheetProduct.Role == Kind.ToString() && sheetProduct.Material == InletSpec.Straight.Material
                            && sheetProduct.Manufacturer == InletSpec.Straight.Product?.Manufacturer
                            && sheetProduct.Parameters["W"] == InletProfile.WidthMm
                            && sheetProduct.Parameters["H"] == InletProfile.HeightMm
                            && sheetProduct.Parameters["T"] == InletProfile.ThicknessMm && sheetProduct.Parameters["MODE"] == 1
                            && sheetProduct.Parameters["R"] == Radius && sheetProduct.Parameters["C"] == Collar
                            && sheetProduct.Parameters["A"] / 2 == MainHalfLength && sheetProduct.Parameters["B"] == BranchReach
                            && sheetProduct.Parameters[Kind == TrayJunctionKind.Cross ? "WS" : "WB"] == BranchProfile.WidthMm))
                            throw new InvalidDataException("The sheet junction differs from its exact supplier article, reviewed radius, collars or takeouts.");
                    }
                    else if (Collar <= 0 || Radius != 0 || BranchProfile.WidthMm > InletProfile.WidthMm
                        || MainHalfLength < (BranchProfile.WidthMm + 2 * Collar) / 2
                        || BranchReach < InletProfile.WidthMm / 2 + Collar)
                        throw new InvalidDataException("The tray branch fitting needs sufficient main and side legs beyond its port collars.");
                }
            }
            else
            {
                // A reducer fitting has no branch or legs, its widths differ, and its length is
                // longer than its two collars together.
                if (BranchProfile is not null || BranchSpec is not null || Length <= 0
                    || MainHalfLength != 0 || BranchReach != 0 || InletProfile.WidthMm == OutletProfile.WidthMm
                    || Length <= 2 * Collar) throw new InvalidDataException("A reducer needs different inlet/outlet widths and a positive usable transition length.");
            }
            if (Kind == TrayJunctionKind.Reducer)
            {
                var widthDelta = InletProfile.WidthMm - OutletProfile.WidthMm;
                // The offset must be 0 (centred) or ±half the width difference (edge-aligned),
                // within 1e-8. Example: inlet 400 and outlet 200 allow offsets of 0, 100 and −100.
                if (Math.Min(Math.Abs(Offset), Math.Min(Math.Abs(Offset - widthDelta / 2), Math.Abs(Offset + widthDelta / 2))) > 1.0e-8 || Radius != 0)
                    throw new InvalidDataException("A reducer must use its exact centred or edge-aligned outlet offset.");
                // This is the larger sideways shift of the two walls. Example: with a width
                // difference of 200, offset 0 gives 100 and offset 100 gives 200.
                var outletOffset = Math.Max(Math.Abs(Offset - widthDelta / 2), Math.Abs(Offset + widthDelta / 2));
                if (wire)
                {
                    var basket = InletProfile.Basket!;
                    // The tilt is the sideways shift per unit length. It may be at most 2, and the
                    // narrower width minus the tilted wire allowance must exceed twice the corner
                    // radius plus one wire diameter.
                    var wireTilt = outletOffset / Length;
                    if (Collar != 0 || wireTilt > 2
                        || Math.Min(InletProfile.WidthMm, OutletProfile.WidthMm) - basket.WireDiameterMm * wireTilt
                        <= 2 * basket.CornerRadiusMm + basket.WireDiameterMm)
                        throw new InvalidDataException("The wire transition is too steep/narrow or has an invented collar.");
                }
                else
                {
                    // The sloped part lies between the collars, and its length must be at least
                    // the shift, which keeps wall slopes at or below 1 (45°). A 1e-9 tolerance
                    // allows for rounding.
                    var flangeLength = Length - 2 * Collar;
                    if (Collar <= 0 || flangeLength + 1.0e-9 < outletOffset)
                        throw new InvalidDataException("The tray transition must retain its collars and at most 45-degree side walls.");
                    var widening = OutletProfile.WidthMm - InletProfile.WidthMm;
                    // These are the slopes of the two side walls: the offset minus and plus half
                    // the widening, each divided by the sloped length.
                    double topSlope = (Offset - widening / 2) / flangeLength, bottomSlope = (Offset + widening / 2) / flangeLength;
                    // A sloped wall takes up its thickness times √(1 + slope²) across the opening.
                    // Example: inlet 400, outlet 200, offset 0, Length 300, Collar 50 and
                    // thickness 2 give slopes of ±0.5 and an opening of about 4.47, well below
                    // 200.
                    var minimumOpening = InletProfile.ThicknessMm * (Math.Sqrt(1 + topSlope * topSlope)
                                                                     + Math.Sqrt(1 + bottomSlope * bottomSlope));
                    if (Math.Min(InletProfile.WidthMm, OutletProfile.WidthMm) <= minimumOpening)
                        throw new InvalidDataException("The reducer's sloped walls close its physical opening at this thickness.");
                }
            }
        }
    }
}
