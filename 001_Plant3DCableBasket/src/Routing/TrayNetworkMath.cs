using Plant3DCableBasket.Display;

namespace Plant3DCableBasket.Routing;

/// <summary>
/// The editing math of connected tray networks. A route without a network is a network of one
/// run; every edit returns a new root whose network holds the runs, the tee/cross/reducer
/// junctions, the catalogue bends and the side branches, and every result is validated before it
/// is returned. Distances are physical millimetres along a planned straight of a run.
/// </summary>
internal static class TrayNetworkMath
{
    private const double Tolerance = .001;

    /// <summary>The route's network, or a network holding the plain route as its only run.</summary>
    internal static DirectTrayNetwork GetNetwork(DirectTrayRoute route) =>
        route.Network is { } network
            ? network with { Bends = network.Bends ?? Array.Empty<TrayNetworkBend>(), Branches = network.Branches ?? Array.Empty<TraySideBranch>() }
            : new DirectTrayNetwork(new[] { route }, Array.Empty<TrayJunction>(), Array.Empty<TrayNetworkBend>(), Array.Empty<TraySideBranch>());

    /// <summary>The plain runs of the network (the route itself when it has none).</summary>
    internal static IReadOnlyList<DirectTrayRoute> Leaves(DirectTrayRoute route) => GetNetwork(route).Runs;

    /// <summary>Two profiles describe the same physical section whatever their identifiers.</summary>
    internal static bool SameSection(TrayProfile a, TrayProfile b) => a with { ProfileId = b.ProfileId } == b;

    internal static void Validate(DirectTrayRoute route)
    {
        if (route.Network is null) { DirectTrayMath.Plan(route); return; }
        Validate(route.Network);
    }

    /// <summary>
    /// Every run plans on its own; junctions and bends keep their exact placement; a branch sits
    /// on an existing straight of its main run, inside it, with its run starting at the branch
    /// port; and where a run end meets a fitting port the section and spec match.
    /// </summary>
    internal static void Validate(DirectTrayNetwork network)
    {
        if (network.Runs is null || network.Runs.Count == 0 || network.Junctions is null)
            throw new InvalidDataException("A connected cable tray needs at least one run.");
        var plans = network.Runs.Select(run =>
        {
            if (run.Network is not null) throw new InvalidDataException("A network run cannot hold a nested network.");
            return DirectTrayMath.Plan(run);
        }).ToArray();
        foreach (var junction in network.Junctions) junction.Validate();
        var bends = network.Bends ?? Array.Empty<TrayNetworkBend>();
        foreach (var bend in bends) bend.Validate();
        var branches = network.Branches ?? Array.Empty<TraySideBranch>();
        for (int i = 0; i < branches.Count; i++)
        {
            var branch = branches[i];
            if (branch.MainRun < 0 || branch.MainRun >= network.Runs.Count || branch.BranchRun < 0 || branch.BranchRun >= network.Runs.Count
                || branch.MainRun == branch.BranchRun || branch.Side is not (-1 or 1)
                || branch.MainSegment < 0 || branch.MainSegment >= plans[branch.MainRun].Straights.Count)
                throw new InvalidDataException("A Branch refers to a missing run or straight.");
            if (branches.Take(i).Any(b => b.BranchRun == branch.BranchRun))
                throw new InvalidDataException("A branch run can attach to one main straight only.");
            var frame = plans[branch.MainRun].Straights[branch.MainSegment];
            double half = BranchMouthWidth(network, branch) / 2;
            if (!double.IsFinite(branch.Distance) || branch.Distance - half < -Tolerance || branch.Distance + half > frame.Length + Tolerance)
                throw new InvalidDataException("A Branch opening must lie within its main straight.");
            var main = network.Runs[branch.MainRun]; var leaf = network.Runs[branch.BranchRun];
            if (leaf.Profile.HeightMm > main.Profile.HeightMm + 1e-9)
                throw new InvalidDataException("A Branch must be no taller than its main tray.");
            var port = BranchPort(network, branch);
            var first = plans[branch.BranchRun].Straights[0];
            if ((leaf.Vertices[0] - port.Position).Length > Tolerance || first.X.Dot(port.Direction) < .999999)
                throw new InvalidDataException("A Branch run must start at its main tray's side, leaving at right angles.");
        }
        // A run end that meets a fitting port must continue its exact section and spec.
        var ports = network.Junctions.SelectMany(j => j.Ports).Concat(bends.SelectMany(b => b.Ports)).ToArray();
        for (int r = 0; r < network.Runs.Count; r++)
        {
            var run = network.Runs[r]; var plan = plans[r];
            foreach (var (point, outward) in new[] { (run.Vertices[0], -plan.Straights[0].X), (run.Vertices[^1], plan.Straights[^1].X) })
                foreach (var port in ports.Where(p => (p.Position - point).Length <= Tolerance))
                    if (port.Direction.Dot(outward) < -.999999 && (!SameSection(port.Profile, run.Profile)
                        || run.Spec is not null && port.Spec is not null && !run.Spec.Straight.Matches(port.Spec.Straight)))
                        throw new InvalidDataException("A tray run connected to a fitting port must keep that port's exact section and spec.");
        }
    }

    /// <summary>
    /// The port where a branch run starts: on the main straight's side face at the branch
    /// distance, bottoms aligned, past the side attachment's reach (B) when there is one.
    /// </summary>
    internal static TrayJunctionPort BranchPort(DirectTrayNetwork network, TraySideBranch branch)
    {
        var main = network.Runs[branch.MainRun]; var leaf = network.Runs[branch.BranchRun];
        var frame = DirectTrayMath.Plan(main).Straights[branch.MainSegment];
        double reach = branch.Attachment?.Product?.Parameters.TryGetValue("B", out double b) == true ? b : 0;
        var position = frame.Start + frame.X * branch.Distance + frame.Y * (branch.Side * (main.Profile.WidthMm / 2 + reach))
            + frame.Z * ((leaf.Profile.HeightMm - main.Profile.HeightMm) / 2);
        return new TrayJunctionPort("B" + branch.BranchRun, position, frame.Y * branch.Side, frame.Z, leaf.Profile, leaf.Spec!);
    }

    /// <summary>The width cut into the main tray's side: the attachment's mouth (A), else the branch width.</summary>
    internal static double BranchMouthWidth(DirectTrayNetwork network, TraySideBranch branch) =>
        branch.Attachment?.Product?.Parameters.TryGetValue("A", out double mouth) == true
            ? mouth : network.Runs[branch.BranchRun].Profile.WidthMm;

    /// <summary>
    /// The one side-tee (ASNRE) product of the main sheet series whose port carries the branch
    /// stock's exact width, height and gauge; null when there is none or several.
    /// </summary>
    internal static DirectTrayPart? SideAttachment(DirectTraySpec mainSpec, TrayProfile branchProfile, DirectTraySpec branchSpec)
    {
        if (!mainSpec.SheetBranch || !branchSpec.SheetBranch || mainSpec.LibraryProducts is null) return null;
        var stock = mainSpec.Straight.Product;
        var matches = mainSpec.LibraryProducts.Where(p => p.ModelId == TrayKinds.ModelIdSheetTray && p.Role == TrayKinds.RoleSideTee
            && p.LibraryId == stock.LibraryId && p.Manufacturer == stock.Manufacturer && p.SeriesId == stock.SeriesId
            && p.Parameters.TryGetValue("W", out double w) && w == branchProfile.WidthMm
            && p.Parameters.TryGetValue("H", out double h) && h == branchProfile.HeightMm
            && p.Parameters.TryGetValue("T", out double t) && t == branchProfile.ThicknessMm).ToArray();
        if (matches.Length != 1) return null;
        var product = matches[0];
        return new DirectTrayPart(mainSpec.Name, "", 0, "RK_SIMPLE_CABLETRAY_TEE",
            string.IsNullOrWhiteSpace(product.Description) ? product.SizeId : product.Description,
            product.Material, product.ArticleNumber, null, product);
    }

    /// <summary>Inserts a tee or cross centred at the picked point of a straight; the run is split at its main ports.</summary>
    internal static DirectTrayRoute InsertTee(DirectTrayRoute root, int run, int segment, double distance, TrayJunctionDefinition definition, int side)
    {
        definition.Validate();
        if (definition.Kind is not (TrayJunctionKind.Tee or TrayJunctionKind.Cross)) throw new ArgumentException("Choose a tee or cross.");
        if (side is not (-1 or 1)) throw new ArgumentException("Select a left or right branch side.");
        var (network, frame, target) = Target(root, run, segment, definition);
        double half = definition.MainHalfLength;
        if (distance - half < Tolerance || distance + half > frame.Length - Tolerance)
            throw new ArgumentException($"The {definition.Kind.ToString().ToLowerInvariant()} needs {2 * half:0.###} mm of straight around the picked point.");
        var centre = frame.Start + frame.X * distance;
        var junction = new TrayJunction(definition, centre, frame.X * side, frame.Y * side, frame.Z);
        junction.Validate();
        var inlet = centre - frame.X * half; var outlet = centre + frame.X * half;
        var result = Split(root, network, run, segment, frame, inlet, outlet, target, junction);
        Validate(result);
        return result;
    }

    /// <summary>Inserts a reducer whose inlet sits at the picked point; the downstream run takes the outlet section.</summary>
    internal static DirectTrayRoute InsertReducer(DirectTrayRoute root, int run, int segment, double distance, TrayJunctionDefinition definition)
    {
        definition.Validate();
        if (definition.Kind != TrayJunctionKind.Reducer) throw new ArgumentException("Choose a reducer.");
        var (network, frame, target) = Target(root, run, segment, definition);
        if (distance < Tolerance || distance + definition.Length > frame.Length - Tolerance)
            throw new ArgumentException($"The reducer needs {definition.Length:0.###} mm of straight after the picked point.");
        var inlet = frame.Start + frame.X * distance;
        var junction = new TrayJunction(definition, inlet, frame.X, frame.Y, frame.Z);
        junction.Validate();
        var outlet = junction.Ports.Single(p => p.Name == "S2").Position;
        var downstream = target with
        {
            Profile = definition.OutletProfile,
            Spec = definition.OutletSpec,
            BendRadius = definition.OutletSpec.Bends.FirstOrDefault()?.Radius ?? target.BendRadius,
            Material = definition.OutletSpec.Straight.Material,
            Article = definition.OutletSpec.Straight.Article,
        };
        var result = Split(root, network, run, segment, frame, inlet, outlet, downstream, junction);
        Validate(result);
        return result;
    }

    private static (DirectTrayNetwork Network, TrayDisplayFrame Frame, DirectTrayRoute Run) Target(DirectTrayRoute root, int run, int segment, TrayJunctionDefinition definition)
    {
        var network = GetNetwork(root);
        if (run < 0 || run >= network.Runs.Count) throw new ArgumentException("Pick a straight of this tray.");
        var target = network.Runs[run];
        var straights = DirectTrayMath.Plan(target).Straights;
        if (segment < 0 || segment >= straights.Count) throw new ArgumentException("Pick a straight of this tray.");
        if (target.Spec is null || !SameSection(target.Profile, definition.InletProfile) || !target.Spec.Straight.Matches(definition.InletSpec.Straight))
            throw new ArgumentException("The fitting inlet must match the picked straight's exact section and spec part.");
        return (network, straights[segment], target);
    }

    /// <summary>
    /// Cuts run <paramref name="run"/> at its straight <paramref name="segment"/>: the upstream part
    /// ends at <paramref name="upstreamEnd"/> (kept at its index), the downstream part starts at
    /// <paramref name="downstreamStart"/> (appended as a new run, shifted sideways with an
    /// eccentric outlet), branches follow their world points.
    /// </summary>
    private static DirectTrayRoute Split(DirectTrayRoute root, DirectTrayNetwork network, int run, int segment, TrayDisplayFrame frame,
        TrayDisplayVector upstreamEnd, TrayDisplayVector downstreamStart, DirectTrayRoute downstreamTemplate, TrayJunction junction)
    {
        var target = network.Runs[run];
        var shift = downstreamStart - (frame.Start + frame.X * (downstreamStart - frame.Start).Dot(frame.X));
        var upstream = target with { Vertices = target.Vertices.Take(segment + 1).Append(upstreamEnd).ToArray() };
        var downstream = downstreamTemplate with
        {
            Vertices = new[] { downstreamStart }.Concat(target.Vertices.Skip(segment + 1).Select(v => v + shift)).ToArray(),
            InitialOpening = frame.Z,
            Network = null,
        };
        var runs = network.Runs.ToList();
        runs[run] = upstream; runs.Add(downstream);
        int downstreamIndex = runs.Count - 1;
        var before = DirectTrayMath.Plan(target);
        var branches = network.Branches!.Select(branch =>
        {
            if (branch.MainRun != run) return branch;
            var f = before.Straights[branch.MainSegment]; var point = f.Start + f.X * branch.Distance;
            foreach (var (index, candidate) in new[] { (run, upstream), (downstreamIndex, downstream) })
            {
                var straights = DirectTrayMath.Plan(candidate).Straights;
                for (int s = 0; s < straights.Count; s++)
                {
                    var c = straights[s]; double along = (point + (index == run ? default : shift) - c.Start).Dot(c.X);
                    if (c.X.Dot(f.X) > .9999999 && along >= 0 && along <= c.Length && (point + (index == run ? default : shift) - c.Start - c.X * along).Length < Tolerance)
                        return branch with { MainRun = index, MainSegment = s, Distance = along };
                }
            }
            throw new InvalidDataException("The fitting would cut through an existing Branch opening. Choose another location.");
        }).ToArray();
        return root with { Network = network with { Runs = runs, Junctions = network.Junctions.Append(junction).ToArray(), Branches = branches } };
    }

    /// <summary>Connects a drawn stock run perpendicular to the side of a main straight.</summary>
    internal static DirectTrayRoute InsertSideBranch(DirectTrayRoute root, int mainRun, int segment, double distance, int side, DirectTrayRoute branch)
    {
        var network = GetNetwork(root);
        if (mainRun < 0 || mainRun >= network.Runs.Count) throw new ArgumentException("Pick a straight of this tray.");
        var main = network.Runs[mainRun];
        if (main.Spec?.SupportsSideBranch != true || branch.Spec is null)
            throw new InvalidOperationException("Branch requires an explicit open sheet-tray, cable ladder or stock basket product.");
        if (side is not (-1 or 1)) throw new ArgumentException("Select a left or right branch side.");
        var leaf = branch with { Network = null, GraphicsMode = root.GraphicsMode };
        var relation = new TraySideBranch(mainRun, segment, distance, side, network.Runs.Count,
            main.Spec.SheetBranch ? SideAttachment(main.Spec, leaf.Profile, leaf.Spec!) : null!);
        var added = network with { Runs = network.Runs.Append(leaf).ToArray(), Branches = network.Branches!.Append(relation).ToArray() };
        // The drawn run starts on the side face; it is cut back to the port where its stock begins.
        var port = BranchPort(added, relation);
        var vertices = leaf.Vertices.ToArray();
        if ((vertices[1] - vertices[0]).Unit().Dot(port.Direction) < .999999)
            throw new ArgumentException("Draw the branch leaving the main tray at right angles.");
        vertices[0] = port.Position;
        var runs = added.Runs.ToArray(); runs[^1] = leaf with { Vertices = vertices, InitialOpening = port.Opening };
        var result = root with { Network = added with { Runs = runs } };
        Validate(result);
        return result;
    }

    /// <summary>Removes a side branch and its run; the main tray stays continuous.</summary>
    internal static DirectTrayRoute DeleteSideBranch(DirectTrayRoute root, int index)
    {
        var network = GetNetwork(root);
        if (index < 0 || index >= network.Branches!.Count) throw new ArgumentException("Select an existing Branch.");
        int removed = network.Branches[index].BranchRun;
        if (network.Branches.Any(b => b.MainRun == removed))
            throw new InvalidOperationException("Delete the branches on this Branch first.");
        int Map(int r) => r > removed ? r - 1 : r;
        var branches = network.Branches.Where((_, i) => i != index).Select(b => b with { MainRun = Map(b.MainRun), BranchRun = Map(b.BranchRun) }).ToArray();
        var runs = network.Runs.Where((_, i) => i != removed).ToArray();
        var result = root with { Network = network with { Runs = runs, Branches = branches } };
        Validate(result);
        return result;
    }

    /// <summary>Moves a side branch to a new distance and side; its run keeps its shape, mirrored when the side changes.</summary>
    internal static DirectTrayRoute MoveSideBranch(DirectTrayRoute root, int index, double distance, int side)
    {
        var network = GetNetwork(root);
        if (index < 0 || index >= network.Branches!.Count) throw new ArgumentException("Select an existing Branch.");
        if (side is not (-1 or 1)) throw new ArgumentException("Select a left or right branch side.");
        var branch = network.Branches[index];
        var main = network.Runs[branch.MainRun]; var leaf = network.Runs[branch.BranchRun];
        var frame = DirectTrayMath.Plan(main).Straights[branch.MainSegment];
        var vertices = leaf.Vertices.ToArray(); var opening = leaf.InitialOpening;
        if (side != branch.Side)
        {
            // Mirror through the vertical plane of the main straight.
            for (int i = 0; i < vertices.Length; i++) vertices[i] -= frame.Y * (2 * (vertices[i] - frame.Start).Dot(frame.Y));
            opening -= frame.Y * (2 * opening.Dot(frame.Y));
        }
        var moved = branch with
        {
            Distance = distance,
            Side = side,
            Attachment = main.Spec?.SheetBranch == true && leaf.Spec is not null ? SideAttachment(main.Spec, leaf.Profile, leaf.Spec)! : null!,
        };
        var branches = network.Branches.ToArray(); branches[index] = moved;
        var runs = network.Runs.ToArray(); runs[branch.BranchRun] = leaf with { Vertices = vertices, InitialOpening = opening };
        var placed = network with { Runs = runs, Branches = branches };
        var delta = BranchPort(placed, moved).Position - vertices[0];
        runs[branch.BranchRun] = runs[branch.BranchRun] with { Vertices = vertices.Select(v => v + delta).ToArray() };
        var result = root with { Network = placed with { Runs = runs } };
        Validate(result);
        return result;
    }

    /// <summary>Slides a side connection (every branch at its station, so a crossing moves whole) along the main straight.</summary>
    internal static DirectTrayRoute SlideSideConnection(DirectTrayRoute root, int index, double offset)
    {
        var network = GetNetwork(root);
        if (index < 0 || index >= network.Branches!.Count) throw new ArgumentException("Select an existing Branch.");
        var station = network.Branches[index];
        var frame = DirectTrayMath.Plan(network.Runs[station.MainRun]).Straights[station.MainSegment];
        var runs = network.Runs.ToArray();
        var branches = network.Branches.Select(b =>
        {
            if (b.MainRun != station.MainRun || b.MainSegment != station.MainSegment || Math.Abs(b.Distance - station.Distance) > Tolerance) return b;
            runs[b.BranchRun] = runs[b.BranchRun] with { Vertices = runs[b.BranchRun].Vertices.Select(v => v + frame.X * offset).ToArray() };
            return b with { Distance = b.Distance + offset };
        }).ToArray();
        var result = root with { Network = network with { Runs = runs, Branches = branches } };
        Validate(result);
        return result;
    }

    /// <summary>
    /// Moves a tee or cross along its main axis: the runs meeting its main ports lengthen or
    /// shorten, the runs leaving its side ports move with it.
    /// </summary>
    internal static DirectTrayRoute MoveJunction(DirectTrayRoute root, int index, double offset)
    {
        var network = GetNetwork(root);
        if (index < 0 || index >= network.Junctions.Count) throw new ArgumentException("Select an existing fitting.");
        var junction = network.Junctions[index];
        var shift = junction.X * offset;
        var ports = junction.Ports;
        var runs = network.Runs.Select(run =>
        {
            var vertices = run.Vertices.ToArray();
            bool AtSide(TrayDisplayVector p) => ports.Any(q => q.Name is "S3" or "S4" && (q.Position - p).Length <= Tolerance);
            bool AtMain(TrayDisplayVector p) => ports.Any(q => q.Name is "S1" or "S2" && (q.Position - p).Length <= Tolerance);
            if (AtSide(vertices[0]) || AtSide(vertices[^1])) return run with { Vertices = vertices.Select(v => v + shift).ToArray() };
            if (AtMain(vertices[0])) vertices[0] += shift;
            if (AtMain(vertices[^1])) vertices[^1] += shift;
            return run with { Vertices = vertices };
        }).ToArray();
        var junctions = network.Junctions.ToArray(); junctions[index] = junction with { Origin = junction.Origin + shift };
        var result = root with { Network = ReflowBranches(network with { Runs = runs, Junctions = junctions }) };
        Validate(result);
        return result;
    }

    /// <summary>Gives one run another stock size of its series; branches on and off it follow.</summary>
    internal static DirectTrayRoute ChangeStockProfile(DirectTrayRoute root, int run, TrayProfile profile, DirectTraySpec spec)
    {
        var network = GetNetwork(root);
        if (run < 0 || run >= network.Runs.Count) throw new ArgumentException("Pick a straight of this tray.");
        spec.ValidateProfile(profile);
        var runs = network.Runs.ToArray();
        runs[run] = runs[run] with { Profile = profile, Spec = spec, Material = spec.Straight.Material, Article = spec.Straight.Article };
        var changed = root with { Network = ReflowBranches(network with { Runs = runs }) };
        Validate(changed);
        return changed;
    }

    /// <summary>
    /// Puts every branch run back on its port (after its main or its own section changed): the run
    /// keeps its shape, its start moves to the port, and the side attachment is chosen again.
    /// </summary>
    internal static DirectTrayNetwork ReflowBranches(DirectTrayNetwork network)
    {
        var branches = (network.Branches ?? Array.Empty<TraySideBranch>()).ToArray();
        if (branches.Length == 0) return network;
        var runs = network.Runs.ToArray();
        for (int i = 0; i < branches.Length; i++)
        {
            var main = runs[branches[i].MainRun]; var leaf = runs[branches[i].BranchRun];
            branches[i] = branches[i] with
            {
                Attachment = main.Spec?.SheetBranch == true && leaf.Spec is not null ? SideAttachment(main.Spec, leaf.Profile, leaf.Spec)! : null!,
            };
            var port = BranchPort(network with { Runs = runs, Branches = branches }, branches[i]);
            var delta = port.Position - leaf.Vertices[0];
            runs[branches[i].BranchRun] = leaf with { Vertices = leaf.Vertices.Select(v => v + delta).ToArray() };
        }
        return network with { Runs = runs, Branches = branches };
    }
}
