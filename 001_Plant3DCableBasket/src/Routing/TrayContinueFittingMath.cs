using System;
using System.IO;
using System.Linq;
using Plant3DCableBasket.Display;

namespace Plant3DCableBasket.Routing;

/// <summary>Fitting-first pickfit contracts. Variants explicitly name their ports;
/// express selection enforces the forward/adjacent contract on those actual faces.</summary>
/// <summary>Validates a replacement fitting against an unambiguous open straight before a
/// chainable continuation begins. Placement subtracts tee half-takeout (start replacement
/// needs the entire end) and rejects insufficient or unsafe room before mutating anything.</summary>

internal static class TrayContinueFittingMath
{
    internal sealed record Placement(DirectTrayRoute Completed, TrayJunctionPort Outlet);

    static void RequireOpen(DirectTrayRoute root,TrayOpenEnd end)
    {
        // Positions are matched within 0.001 mm so a stale selection from an earlier edit is
        // rejected.
        if(!TrayOpenEndMath.OpenEnds(root).Any(p=>p.RunIndex==end.RunIndex && p.JunctionIndex==end.JunctionIndex &&
            p.BendIndex==end.BendIndex && p.Name==end.Name && (p.Position-end.Position).Length<.001))
            throw new ArgumentException("The selected end is no longer open. Select an available end again.");
    }
    static DirectTrayNetwork Trim(DirectTrayRoute root,TrayOpenEnd end,double takeout)
    {
        // A zero takeout returns the network untouched, which also permits placement at fitting
        // ends that have no run.
        DirectTrayNetwork network=TrayNetworkMath.GetNetwork(root);if(takeout==0)return network;
        if(end.RunIndex<0) throw new ArgumentException("Midpoint/corner placement needs an open straight end with enough length. Choose inlet placement at a fitting port.");
        // Saved first/final vertices are actual route endpoints, but a straight segment may
        // exist after the first or before the final saved junction. Take out the component
        // frame that owns the open end, and preserve every existing branch takeout exactly.
        var run=network.Runs[end.RunIndex]; bool atStart=end.Name=="start";
        var vertices=run.Vertices.ToList();
        // Collinear markers at the chosen end are collapsed so the first or last straight spans
        // the whole aligned leg.
        while(vertices.Count>2)
        {
            int endIndex=atStart?0:vertices.Count-1;
            int inward=atStart?1:vertices.Count-2;
            int farther=atStart?2:vertices.Count-3;
            var direction=(vertices[inward]-vertices[endIndex]).Unit();
            var following=(vertices[farther]-vertices[inward]).Unit();
            // Committed variant legs intentionally contain same-direction markers. Removing
            // only one marker in that case would subtract the same takeout twice after the
            // endpoint was separately trimmed, silently shortening the next length.
            if(direction.Dot(following)<0.99999999) break;
            vertices.RemoveAt(inward);
        }
        run=run with{Vertices=vertices.ToArray()};
        var plan=DirectTrayMath.Plan(run);
        var frame=atStart?plan.Straights[0]:plan.Straights[^1];
        // At least 0.001 mm of straight must remain after the takeout; a 500 mm straight with a
        // 250 mm half-length leaves 250.
        if(frame.Length-takeout<.001)
            throw new ArgumentException($"The existing straight has {frame.Length:0.###} mm but the fitting needs {takeout:0.###} mm takeout plus a positive remaining straight. Choose a smaller compatible fitting or inlet placement.");
        // The endpoint is moved back along the outward direction by the takeout, so it shortens
        // the run.
        var trimmed=run.Vertices.ToArray();int trimmedEnd=atStart?0:trimmed.Length-1;trimmed[trimmedEnd]-=end.Direction*takeout;
        var trimmedRun=run with{Vertices=trimmed};DirectTrayMath.Plan(trimmedRun);
        var runs=network.Runs.ToArray();runs[end.RunIndex]=trimmedRun;
        // Each branch on this run is relocated by its world point, because trimming can change
        // segment indices and distances.
        var beforeBranches=DirectTrayMath.Plan(network.Runs[end.RunIndex]);var afterBranches=DirectTrayMath.Plan(trimmedRun);
        var branches=(network.Branches??Array.Empty<TraySideBranch>()).Select(branch=>
        {
            if(branch.MainRun!=end.RunIndex) return branch;
            var f=beforeBranches.Straights[branch.MainSegment];var p=f.Start+f.X*branch.Distance;
            for(int segment=0;segment<afterBranches.Straights.Count;segment++)
            {
                var candidate=afterBranches.Straights[segment];double along=(p-candidate.Start).Dot(candidate.X);
                // A branch is kept only on a parallel segment that contains its point within 0.001
                // mm; otherwise the opening would be lost and placement fails.
                if(candidate.X.Dot(f.X)>.9999999 && along>=0 && along<=candidate.Length &&
                    (p-candidate.Start-candidate.X*along).Length<.001) return branch with{MainSegment=segment,Distance=along};
            }
            throw new InvalidDataException("The fitting takeout would remove an existing Branch opening. Choose inlet placement or another location.");
        }).ToArray();
        // A null branch list stays null instead of becoming empty.
        return network with{Runs=runs,Branches=network.Branches==null?null:branches};
    }
    /// <summary>Adds a catalogue tee/cross at one open end. Nothing mutates until target,
    /// exact definition, selected side and every cross port's bounded forward/motion/side
    /// relation have been validated.</summary>
    internal static Placement PlaceJunction(DirectTrayRoute root,TrayOpenEnd end,
        TrayJunctionDefinition definition,int side,bool centreAtEnd)
    {
        RequireOpen(root,end);definition.Validate();
        if(side!=-1 && side!=1) throw new ArgumentException("Select the tee branch side.");
        if(!TrayNetworkMath.SameSection(end.Template.Profile,definition.InletProfile) ||
            end.Template.Spec==null || !end.Template.Spec.Straight.Matches(definition.InletSpec.Straight))
            throw new ArgumentException("The fitting inlet must match the exact section and spec part at the selected end.");
        bool trim=definition.Kind is TrayJunctionKind.Tee or TrayJunctionKind.Cross;
        // Only tees and crosses are trimmed, and only when centred on the end; otherwise the
        // junction is pushed outward by its half-length.
        var network=Trim(root,end,trim && centreAtEnd?definition.MainHalfLength:0);
        var outward=end.Direction.Unit();var measuredSide=end.Opening.Unit();var width=measuredSide.Cross(outward).Unit();
        var position=trim?end.Position+outward*(centreAtEnd?0:definition.MainHalfLength):end.Position;
        // Side flips the forward and width axes together, so the branch port lands on the chosen
        // side.
        int frameSide=trim?side:1;
        var junction=new TrayJunction(definition,position,outward*frameSide,width*frameSide,measuredSide);
        var result=root with{Network=network with{Junctions=network.Junctions.Append(junction).ToArray()}};
        TrayNetworkMath.Validate(result);
        // The continuation port is S2 for side 1 and S1 for side -1.
        return new(result,junction.Ports.Single(p=>p.Name==(frameSide==1?"S2":"S1")));
    }
    /// <summary>Adds an exact, highest-compatible bound bend on the open selected end before
    /// launching the existing next-section pickfit. The supplied direction is validated as a
    /// forward port with either its exact horizontal or correct measured up/down side.</summary>
    internal static Placement PlaceBend(DirectTrayRoute root,TrayOpenEnd end,
        DirectTrayBendPart bend,TrayDisplayVector nextDirection,bool cornerAtEnd=true)
    {
        RequireOpen(root,end);
        var spec=end.Template.Spec ?? throw new ArgumentException("Bind this end to a project spec before choosing a bend.");
        if(!spec.Bends.Any(b=>b.Matches(bend)))
            throw new ArgumentException("Choose an exact bend belonging to this end's spec section.");
        var outward=end.Direction.Unit();var nextDirectionUnit=nextDirection.Unit();var measuredSide=end.Opening.Unit();
        // The dot product is clamped so rounding cannot put acos outside its domain for straight
        // or reversed directions.
        double turn=Math.Acos(Math.Clamp(outward.Dot(nextDirectionUnit),-1,1));
        // The turn must match the catalogue angle within 1e-7 rad.
        if(Math.Abs(turn-bend.AngleDegrees*Math.PI/180)>1e-7)
            throw new ArgumentException("The selected bend direction must match its exact spec angle.");
        var turnAxis=outward.Cross(nextDirectionUnit).Unit();var upward=turnAxis.Cross(outward).Unit();
        // The bend counts as vertical when the measured opening lies on the turn plane's up axis;
        // a downward opening sets Direction 1.
        bool vertical=Math.Abs(measuredSide.Dot(upward))>.999999;
        int direction=vertical && measuredSide.Dot(upward)<0?1:0;
        if(vertical!=bend.Vertical || bend.Direction!=direction)
            throw new ArgumentException("The selected direction does not match this bend's horizontal/vertical and up/down contract.");
        // The tangent takeout is R·tan(θ/2) plus the collar: R 300, 90° and collar 50 give 350 mm.
        double tangent=bend.Radius*Math.Tan(turn/2)+bend.Collar;
        var network=Trim(root,end,cornerAtEnd?tangent:0);
        var corner=end.Position-outward*(cornerAtEnd?tangent:0);
        // The outlet is the corner plus an inlet collar, the arc chord components and an outlet
        // collar along the new direction.
        var outlet=corner+outward*bend.Collar+outward*(bend.Radius*Math.Sin(turn))+upward*(bend.Radius*(1-Math.Cos(turn)))+nextDirectionUnit*bend.Collar;
        var shape=TrayFittingMath.Create(corner,-outward,outlet,nextDirectionUnit,measuredSide,bend.Collar,bend.AngleDegrees);
        var tray=new TrayNetworkBend(end.Template.Profile,spec,bend,shape);tray.Validate();
        var result=root with{Network=network with{Bends=(network.Bends??Array.Empty<TrayNetworkBend>()).Append(tray).ToArray()}};
        TrayNetworkMath.Validate(result);
        return new(result,tray.Ports.Single(p=>p.Name=="S2"));
    }
}
