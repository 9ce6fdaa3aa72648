/*
 * Changes the section height of a whole tray network in one pass. Height rebuilds every run,
 * junction and bend through the two supplied callbacks, rejecting any replacement that alters more
 * than the height or moves a port. It then gives the root the first run's section and reflows the
 * Branch relations over the edited parts. The whole route is validated before it is returned.
 */
using System;
using System.IO;
using System.Linq;
using Plant3DCableBasket.Display;

namespace Plant3DCableBasket.Routing;

/// <summary>
/// Whole-assembly physical property edits. Section height changes every cross-section,
/// exact fitting body and positive dimension that owns it in one reflow transaction while
/// retaining exact ports, branch directions/takeouts and bend radius/collar/branch length.
/// </summary>
internal static class TrayAssemblyEditMath
{
    internal static DirectTrayRoute Height(DirectTrayRoute root,double height,
        Func<TrayProfile,DirectTraySpec,( TrayProfile Profile,DirectTraySpec Spec)> section,
        Func<TrayJunctionDefinition,TrayJunctionDefinition> fitting)
    {
        DirectTrayNetwork network=TrayNetworkMath.GetNetwork(root); TrayNetworkMath.Validate(network);
        DirectTrayRoute[] runs=network.Runs.Select(run=>
        {
            if(run.Spec==null) throw new InvalidDataException("Bind every run to an exact spec before changing assembly height.");
            var edited=section(run.Profile,run.Spec);
            // The edited section must carry exactly the target height, while width, gauge, every
            // family flag and the spec name stay unchanged; any other difference rejects the whole
            // edit.
            if(edited.Profile.HeightMm!=height || edited.Profile.WidthMm!=run.Profile.WidthMm ||
                edited.Profile.ThicknessMm!=run.Profile.ThicknessMm || edited.Profile.Open!=run.Profile.Open ||
                edited.Profile.Closed!=run.Profile.Closed || edited.Profile.Basket!=run.Profile.Basket ||
                edited.Profile.Ladder!=run.Profile.Ladder || edited.Spec.Name!=run.Spec.Name)
                throw new InvalidDataException("Assembly height edits must preserve each run's width and physical family.");
            DirectTrayRoute changed=run with{Profile=edited.Profile,Spec=edited.Spec};
            // The plan result is discarded; each changed run is put through DirectTrayMath.Plan
            // before any junction or bend is processed.
            DirectTrayMath.Plan(changed);return changed;
        }).ToArray();
        TrayJunction[] junctions=network.Junctions.Select(j=>
        {
            TrayJunctionDefinition edited=fitting(j.Definition);var original=j.Definition;
            // Takeouts, offset, radius and collar are compared exactly, so port positions stay
            // where the existing runs end.
            if(edited.Kind!=original.Kind || edited.MainHalfLength!=original.MainHalfLength ||
                edited.BranchReach!=original.BranchReach || edited.Length!=original.Length ||
                edited.Offset!=original.Offset || edited.Radius!=original.Radius || edited.Collar!=original.Collar)
                throw new InvalidDataException("The replacement fitting must preserve physical takeouts and port positions.");
            return j with{Definition=edited};
        }).ToArray();
        TrayNetworkBend[] bends=(network.Bends??Array.Empty<TrayNetworkBend>()).Select(bend=>
        {
            var edited=section(bend.Profile,bend.Spec);
            // The new spec must hold exactly one bend with the same orientation, direction, angle,
            // radius, collar and material; finding none or several rejects the edit.
            DirectTrayBendPart[] matching=edited.Spec.Bends.Where(b=>b.Vertical==bend.Bend.Vertical &&
                b.Direction==bend.Bend.Direction && b.AngleDegrees==bend.Bend.AngleDegrees &&
                b.Radius==bend.Bend.Radius && b.Collar==bend.Bend.Collar &&
                b.Part.Material==bend.Bend.Part.Material).ToArray();
            if(matching.Length!=1)
                throw new InvalidDataException("The new height needs one exact bend with unchanged radius, collar and port positions.");
            var result=bend with{Profile=edited.Profile,Spec=edited.Spec,Bend=matching[0]};result.Validate();return result;
        }).ToArray();
        // The root's own section follows run 0, and ReflowBranches then rebuilds the Branch
        // relations over the edited runs, junctions and bends.
        DirectTrayRoute newRoot=root with{Profile=runs[0].Profile,Spec=runs[0].Spec};
        newRoot=newRoot with{Network=TrayNetworkMath.ReflowBranches(network with{Runs=runs,Junctions=junctions,Bends=bends})};
        TrayNetworkMath.Validate(newRoot);return newRoot;
    }
}
