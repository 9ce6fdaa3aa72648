/*
 * Checks that a saved cable-tray spec's straight part and bend parts form one consistent product
 * family, and picks the bend fitting for a route corner. Validate checks the identity limits,
 * works out the family from the straight's script, then checks each bend's script, angle, radius
 * and collar, plus the product snapshots for ladder and sheet trays. ValidateProfile runs Validate
 * and the profile's own check, then compares the saved section with the straight's product
 * parameters. TrySelectBend turns corner geometry into a bend kind and direction and filters Bends
 * by them; SelectBend throws where it would return null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using W=Plant3DCableBasket.Display;

namespace Plant3DCableBasket.Routing;

internal sealed record DirectTraySpec(
    string Name,
    string Fingerprint,
    DirectTrayPart Straight,
    IReadOnlyList<DirectTrayBendPart> Bends,
    IReadOnlyList<TrayProductSnapshot>? LibraryProducts = null)
{
    internal bool StraightOverlap=>Straight.Product?.RoutingMode=="StraightOverlap";
    internal bool StraightOnly=>Straight.Product?.RoutingMode=="StraightOnly";
    /// <summary>
    /// Sheet trays allow side branches only when their MODE parameter is exactly 1.
    /// </summary>
    internal bool SheetBranch=>Straight.Product is { ModelId:"SheetTray", Role:"Straight" } p&&p.Parameters.TryGetValue("MODE",out double m)&&m==1;
    internal bool LadderBranch=>Straight.Product is { ModelId:"CableLadder", Role:"Straight" };
    internal bool SupportsSideBranch=>StraightOverlap||SheetBranch||LadderBranch;
    /// <summary>
    /// Stock corners are allowed in exactly the cases where side branches are.
    /// </summary>
    internal bool AllowsStockCorners=>SupportsSideBranch;
    internal void Validate()
    {
        // Size caps bound the saved data; a null straight or bend list fails here before
        // ValidatePart dereferences them.
        if(string.IsNullOrWhiteSpace(Name)||Name.Length>256
            ||string.IsNullOrWhiteSpace(Fingerprint)||Fingerprint.Length>256
            ||Straight==null||Bends==null||Bends.Count>4096)throw new InvalidDataException("The saved CableTray specification identity is incomplete.");
        ValidatePart(Straight);
        if(StraightOverlap&&Bends.Count!=0)throw new InvalidDataException("A stock-only basket series cannot contain bend products.");
        // A non-null GeometryScript overrides Script; every script comparison below uses the same
        // rule.
        bool wire=(Straight.GeometryScript??Straight.Script)=="RK_CABLE_BASKET_STRAIGHT";
        bool ladder=Straight.Product?.ModelId=="CableLadder"
            &&(Straight.GeometryScript??Straight.Script)=="RK_SCANKAB_LADDER_STRAIGHT";
        // A ladder needs both the CableLadder model and the ladder script; any other straight must
        // be a wire basket or simple tray.
        if(!wire&&!ladder&&(Straight.GeometryScript??Straight.Script)!="RK_SIMPLE_CABLETRAY_STRAIGHT")
            throw new InvalidDataException("The spec straight must use a supported cable tray or wire basket script.");
        foreach(DirectTrayBendPart b in Bends){
            if(b==null||b.Part==null)throw new InvalidDataException("A spec bend identity is missing.");
            ValidatePart(b.Part);
            // Bend scripts must come from the same family as the straight, with separate scripts
            // for vertical and horizontal bends.
            string expected=ladder
                ?(b.Vertical?"RK_SCANKAB_LADDER_VERTICAL":"RK_SCANKAB_LADDER_ELBOW")
                :wire
                ?(b.Vertical?"RK_CABLE_BASKET_VERTICAL90":"RK_CABLE_BASKET_ELBOW90")
                :(b.Vertical?"RK_SIMPLE_CABLETRAY_VERTICAL":"RK_SIMPLE_CABLETRAY_ELBOW");
            // Direction is 0 or 1, and horizontal bends must use 0. The angle must be within 1e-7
            // of 45 or 90. The radius must be in (0, 1000000] and the collar in [0, 10000].
            if((b.Part.GeometryScript??b.Part.Script)!=expected||!(b.Direction is 0 or 1)
                ||(!b.Vertical&&b.Direction!=0)||!double.IsFinite(b.AngleDegrees)
                ||(Math.Abs(b.AngleDegrees-45)>1e-7&&Math.Abs(b.AngleDegrees-90)>1e-7)
                ||!double.IsFinite(b.Radius)||b.Radius<=0||b.Radius>1000000||!double.IsFinite(b.Collar)
                ||b.Collar<0||b.Collar>10000)
                throw new InvalidDataException("The specification contains an unsupported bend shape or identity.");
            // This exact check also rejects the 45-degree wire bends that the general check lets
            // through.
            if(wire&&(b.AngleDegrees!=90||b.Collar!=0))throw new InvalidDataException("Wire basket fittings require the spec's 90-degree centreline radius and no invented collar.");
            if(ladder){
                var stock=Straight.Product!;var fitting=b.Part.Product;
                // The radius is the centreline value: the fitting's inner R plus half the height
                // (vertical) or half the width (horizontal). For example, R=300 and W=400 on a
                // horizontal bend give 500.
                if(fitting==null||fitting.ModelId!="CableLadder"||fitting.Role!=(b.Vertical?"VerticalBend":"HorizontalBend")
                    ||fitting.Manufacturer!=stock.Manufacturer||fitting.Material!=stock.Material
                    ||new[]{"W","H","T"}.Any(k=>fitting.Parameters[k]!=stock.Parameters[k])
                    ||W.CableLadderSection.FromParameters(fitting.Parameters)!=W.CableLadderSection.FromParameters(stock.Parameters)
                    ||b.Radius!=fitting.Parameters["R"]+stock.Parameters[b.Vertical?"H":"W"]/2
                    ||b.Collar!=fitting.Parameters["C"]||b.AngleDegrees!=fitting.Parameters["ANGLE"]||b.Vertical&&b.Direction!=fitting.Parameters["DIRECTION"])
                    throw new InvalidDataException("The ladder bend differs from its exact supplier product and connected section snapshot.");
            }
            var stockSheet=Straight.Product;var sheetFitting=b.Part.Product;
            if(stockSheet!=null&&stockSheet.ModelId=="SheetTray"){
                // Sheet trays outside scankab-systems skip the exact match unless the fitting
                // carries FIT_H; continue only skips the rest of this bend.
                if(stockSheet.LibraryId!="scankab-systems"&&!(b.Part.Product?.Parameters.ContainsKey("FIT_H")??false))continue;
                // Each of W, H, T and MODE must exist on both products with equal values. A
                // vertical bend's direction must equal the fitting's DIRECTION.
                if(sheetFitting==null||sheetFitting.ModelId!="SheetTray"||sheetFitting.Role!=(b.Vertical?"VerticalBend":"HorizontalBend")|| b.Direction!=(b.Vertical?sheetFitting.Parameters["DIRECTION"]:0)||sheetFitting.Material!=stockSheet.Material
                    ||sheetFitting.Manufacturer!=stockSheet.Manufacturer||sheetFitting.LibraryId!=stockSheet.LibraryId||sheetFitting.SeriesId!=stockSheet.SeriesId
                    ||sheetFitting.Version!=stockSheet.Version
                    ||new[]{"W","H","T","MODE"}.Any(k=>!(sheetFitting.Parameters.TryGetValue(k,out double a)
                        &&stockSheet.Parameters.TryGetValue(k,out double d)&&a==d))||b.Radius!=SheetBendRadius(sheetFitting,stockSheet,b.Vertical)
                    ||b.Collar!=sheetFitting.Parameters["C"]||b.AngleDegrees!=sheetFitting.Parameters["ANGLE"])
                    throw new InvalidDataException("The sheet bend differs from its exact supplier article, profile or reviewed takeouts.");
            }
        }
    }
    /// <summary>
    /// Gives the centreline radius of a sheet bend. Vertical fittings with FIT_SHAPE 2 or 4 measure
    /// from FIT_H: R=100, FIT_H=80 and H=60 give 150. Other bends add half of H or W to R.
    /// </summary>
    private static double SheetBendRadius(TrayProductSnapshot fitting,TrayProductSnapshot stock,bool vertical)
    {
        double r=fitting.Parameters["R"];
        bool side=vertical&&fitting.Parameters.TryGetValue("FIT_SHAPE",out double shape)&&(shape==2||shape==4);
        return r+(side?fitting.Parameters["FIT_H"]-stock.Parameters["H"]/2:stock.Parameters[vertical?"H":"W"]/2);
    }
    internal void ValidateProfile(W.TrayProfile profile)
    {
        // Both checks run first, so the comparisons below can rely on a consistent spec and
        // profile.
        Validate();profile.Validate();
        bool wire=(Straight.GeometryScript??Straight.Script)=="RK_CABLE_BASKET_STRAIGHT";
        bool ladder=Straight.Product?.ModelId=="CableLadder";
        if(Straight.Product is{ }product)
        {
            // A missing key counts as a mismatch, not an error.
            bool Equal(string key,double value)=>product.Parameters.TryGetValue(key,out double p)&&p==value;
            // Wire baskets keep their thickness in D, other trays in T. MODE encodes closed as 2,
            // open as 1 and anything else as 0; it is skipped for wire and ladder.
            if(product.Role!="Straight"||(product.ModelId=="WireBasket")!=wire
                ||!Equal("W",profile.WidthMm)||!Equal("H",profile.HeightMm)
                ||!Equal(wire?"D":"T",profile.ThicknessMm)
                ||(!wire&&!ladder&&!Equal("MODE",profile.Closed?2:profile.Open?1:0)))
                throw new InvalidDataException("The saved physical section differs from its owned product snapshot.");
            if(profile.Basket is{ } producedBasket)
            {
                // DETAIL is stored as 1 when detail is on and 0 when off.
                if(!Equal("Q",producedBasket.BottomPitchMm)||!Equal("S",producedBasket.SidePitchMm)
                    ||!Equal("P",producedBasket.CrossPitchMm)||!Equal("E",producedBasket.EndClearanceMm)
                    ||!Equal("BR",producedBasket.CornerRadiusMm)||!Equal("DETAIL",producedBasket.Detail?1:0))
                    throw new InvalidDataException("The saved wire section differs from its product snapshot.");
            }
            if(ladder)
            {
                if(profile.Ladder!=W.CableLadderSection.FromParameters(product.Parameters)
                    ||!profile.Open||profile.Closed)
                    throw new InvalidDataException("The saved ladder section differs from its product snapshot.");
            }
        }
        // These family checks also run when the straight has no product snapshot.
        if(wire!=(profile.Basket!=null))
            throw new InvalidDataException("The saved spec family and physical tray section differ. Rebind the route to its exact spec part.");
        if(ladder!=(profile.Ladder!=null))
            throw new InvalidDataException("The saved ladder model and physical section differ.");
        if(!wire)return;var basket=profile.Basket!;
        foreach(DirectTrayBendPart b in Bends)
        {
            // leg is the half-section the bend wraps around. The radius must clear it by a wire
            // diameter, and the cross pitch, shrunk to the inside edge by (R-leg)/R, must stay at
            // least two diameters. For width 300, R=400, pitch 100 and wire 5: 100*250/400=62.5,
            // which is at least 10, so the bend is accepted.
            double leg=(b.Vertical?profile.HeightMm:profile.WidthMm)/2;
            if(b.Radius<=leg+basket.WireDiameterMm
                ||basket.CrossPitchMm*(b.Radius-leg)/b.Radius<2*basket.WireDiameterMm)
                throw new InvalidDataException("The wire basket bend radius or inside cross-wire pitch is incompatible with its section.");
        }
    }
    private void ValidatePart(DirectTrayPart part)
    {
        // Every part must belong to this spec by name and carry text fields of bounded length.
        part.ValidateIdentity();
        if(part.Spec!=Name||part.Script==null||part.Description==null||part.Material==null
            ||part.Article==null||part.Description.Length>4096||part.Material.Length>4096
            ||part.Article.Length>4096)
            throw new InvalidDataException("The specification contains an incomplete exact component identity.");
    }
    /// <summary>
    /// Use this form when a missing bend must stop the drawing; TrySelectBend returns null instead.
    /// </summary>
    internal DirectTrayBendPart SelectBend(W.TrayDisplayVector tangent,W.TrayDisplayVector next,W.TrayDisplayVector opening,double angleRadians)
        =>TrySelectBend(tangent,next,opening,angleRadians)
            ?? throw new InvalidDataException($"Spec '{Name}' has no matching documented bend for this corner.");
    internal DirectTrayBendPart? TrySelectBend(W.TrayDisplayVector tangent,W.TrayDisplayVector next,W.TrayDisplayVector opening,double angleRadians)
    {
        // normal is perpendicular to the turning plane, and localOpening lies in that plane,
        // across the incoming tangent.
        var normal=tangent.Cross(next).Unit();
        var localOpening=normal.Cross(tangent).Unit();
        double vert=opening.Dot(localOpening),horiz=opening.Dot(normal);
        // An opening inside the turning plane makes the bend vertical, and one along its normal
        // makes it horizontal. Any other opening is oblique and rejected.
        bool vertical=Math.Abs(vert)>0.999999;
        if(!vertical&&Math.Abs(horiz)<0.999999)
            throw new InvalidDataException("This spec bend cannot represent an oblique tray opening.");
        // An opening against localOpening gives direction 1, reported as "down". Horizontal bends
        // ignore direction when matching.
        int direction=vertical&&vert<0?1:0;
        double degrees=angleRadians*180/Math.PI;
        // Angles match within 1e-6 degrees of the corner angle converted from radians.
        var matches=Bends.Where(b=>b.Vertical==vertical&&(!vertical||b.Direction==direction)
            &&Math.Abs(b.AngleDegrees-degrees)<1e-6).ToArray();
        // For ladders, several candidates resolve only when exactly one fitting has DEFAULT equal
        // to 1.
        if(matches.Length>1&&Straight.Product?.ModelId=="CableLadder"){
            DirectTrayBendPart[] defaults=matches.Where(b=>b.Part.Product?.Parameters.TryGetValue("DEFAULT",out double d)==true&&d==1).ToArray();
            if(defaults.Length==1)return defaults[0];
        }
        if(matches.Length==0)return null;
        // When there is still more than one match, the error names the product series if there is
        // one, otherwise the spec.
        if(matches.Length!=1)
        {
            var product=Straight.Product;
            if(product is not null)
                throw new InvalidDataException($"Product series '{product.SeriesId}' has {matches.Length} matching {(vertical?direction==0?"up":"down":"horizontal")} {degrees:0}° bends. Choose one explicitly with Bend, or review the fitting rows in Sizes / BOM.");
            throw new InvalidDataException($"Spec '{Name}' has {matches.Length} matching {(vertical?direction==0?"up":"down":"horizontal")} {degrees:0}° bends. Select a unique fitting family in the spec before drawing this corner.");
        }
        return matches[0];
    }
}
