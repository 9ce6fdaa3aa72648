/*
 * Places an inline asset by dragging it. Its primary port snaps onto an open port of matching
 * nominal diameter, or into a straight pipe when the fitting is a straight run. The constructor
 * picks a run port pair and a branch port. StartPointMonitor hooks the editor's point monitor,
 * which recomputes TargetId, TargetPort and TargetKind on every cursor move and raises
 * _forceUpdate when any of them changes. Sampler reports OK for a new point, a forced update or
 * the Baseport keyword. Update then either attaches the primary port to the target through
 * RoutingHelper or just moves the asset to the cursor. CyclePort changes the primary port, and
 * StopPointMonitor removes the handler that StartPointMonitor added.
 */
using System;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.ProcessPower.PnP3dPipeRouting;
using Autodesk.ProcessPower.PnP3dObjects;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace Plant3DSpecSearch.Core;

internal sealed class SpecPartPlacementJig : EntityJig
{
    private readonly JigPromptPointOptions _options;
    private Point3d _currentPosition;
    /// <summary>
    /// Guards against hooking or unhooking the point monitor twice.
    /// </summary>
    private bool _monitorStarted;
    /// <summary>
    /// Set by CyclePort and by target changes, so that Sampler returns OK and the entity redraws
    /// even when the cursor point has not moved.
    /// </summary>
    private bool _forceUpdate;

    public ObjectId TargetId { get; private set; } = ObjectId.Null;

    public SpecPartPlacementJig(PipeInlineAsset asset, SpecPart specPart) : base(asset)
    {
        SpecPart = specPart;
        _currentPosition = asset.Position;
        _options = new JigPromptPointOptions("\nSelect insertion point")
        {
            UserInputControls = UserInputControls.Accept3dCoordinates
                               | UserInputControls.NoNegativeResponseAccepted
                               | UserInputControls.NoZeroResponseAccepted
        };
        // When Baseport is typed, Sampler returns OK instead of a point; acting on the keyword is
        // left to the code that drives the jig.
        _options.Keywords.Add("Baseport");
        _options.AppendKeywordsToMessage = true;

        var ports = asset.GetPorts(PortType.End);
        (PrimaryPortIndex, SecondaryPortIndex) = FindRunPortPair(ports);
        // The branch is the lowest index that is neither run port, and it exists only when there
        // are three or more end ports. Otherwise it is -1.
        BranchPortIndex = ports.Count >= 3
            ? Enumerable.Range(0, ports.Count).First(i => i != PrimaryPortIndex && i != SecondaryPortIndex)
            : -1;
    }

    public PipeInlineAsset Asset => (PipeInlineAsset)Entity;

    public SpecPart SpecPart { get; }

    public PortCollection Ports => Asset.GetPorts(PortType.End);

    public int PrimaryPortIndex { get; private set; }

    public int SecondaryPortIndex { get; private set; }

    public int BranchPortIndex { get; private set; }

    public bool HasBranchPort => BranchPortIndex >= 0;

    /// <summary>
    /// The rotation pivots about the asset position while the asset is free. Once it is snapped, it
    /// pivots about the primary port, which sits on the target.
    /// </summary>
    public Point3d RotationOrigin => TargetKind == PlacementTargetKind.None
        ? Asset.Position
        : Ports[PrimaryPortIndex].Position;

    public void CyclePort()
    {
        // Steps through the ports in a cycle. With 3 ports, a primary of 2 wraps to 0.
        PrimaryPortIndex = (PrimaryPortIndex + 1) % Ports.Count;
        var ports = Ports;
        var direction = ports[PrimaryPortIndex].Direction;
        // The new secondary is the other port whose direction is most opposite to the primary,
        // that is, the one with the lowest dot product. A port with a zero direction scores 1.0
        // and so sorts last. With a single port no candidate remains, and the secondary becomes
        // -1.
        SecondaryPortIndex = Enumerable.Range(0, ports.Count)
            .Where(i => i != PrimaryPortIndex)
            .OrderBy(i =>
            {
                if (direction.IsZeroLength())
                    return 1.0;

                var otherDirection = ports[i].Direction;
                if (otherDirection.IsZeroLength())
                    return 1.0;

                return direction.GetNormal().DotProduct(ports[i].Direction.GetNormal());
            })
            .DefaultIfEmpty(-1)
            .First();
        BranchPortIndex = ports.Count >= 3
            ? Enumerable.Range(0, ports.Count).First(i => i != PrimaryPortIndex && i != SecondaryPortIndex)
            : -1;
        // Forces a redraw so that the new connection port takes effect without moving the cursor.
        _forceUpdate = true;
        AcApp.DocumentManager.MdiActiveDocument.Editor.WriteMessage($"\nConnection port: {Ports[PrimaryPortIndex].Name}");
    }

    /// <summary>
    /// True only for a straight run. The two run ports must face opposite ways, with a dot product
    /// below -0.99999999, and the secondary port must lie on the line of the primary's direction,
    /// with a cross product length below 1e-8.
    /// </summary>
    private bool CanBreakPipe(PortCollection ports)
    {
        if (SecondaryPortIndex < 0 || PrimaryPortIndex == SecondaryPortIndex)
            return false;

        var primary = ports[PrimaryPortIndex];
        var secondary = ports[SecondaryPortIndex];
        var fromPrimaryToSecondary = secondary.Position - primary.Position;
        if (fromPrimaryToSecondary.IsZeroLength() || primary.Direction.IsZeroLength() || secondary.Direction.IsZeroLength())
            return false;

        if (primary.Direction.GetNormal().DotProduct(secondary.Direction.GetNormal()) >= -0.99999999)
            return false;

        return primary.Direction.GetNormal().CrossProduct(fromPrimaryToSecondary.GetNormal()).Length < 1e-8;
    }

    /// <summary>
    /// Compares the spec part's nominal diameter at the named component port with the target part's
    /// nominal diameter at the named target port.
    /// </summary>
    private bool MatchesDiameter(Part target, Port targetPort, int componentPortIndex)
        => SpecPart.Port(Ports[componentPortIndex].Name).NominalDiameter.Equals(target.PartSizeProperties.Port(targetPort.Name).NominalDiameter);

    /// <summary>
    /// Falls back in this order: the snapped target port's direction, then the primary port's
    /// direction, then the asset's Z axis.
    /// </summary>
    public Vector3d RotationAxis
    {
        get
        {
            if (TargetPort != null && !TargetPort.Direction.IsZeroLength())
                return TargetPort.Direction.GetNormal();

            if (PrimaryPortIndex >= 0)
            {
                var primaryDirection = Ports[PrimaryPortIndex].Direction;
                if (!primaryDirection.IsZeroLength())
                    return primaryDirection.GetNormal();
            }

            return Asset.ZAxis;
        }
    }

    public Port? TargetPort { get; private set; }

    public PlacementTargetKind TargetKind { get; private set; }

    protected override SamplerStatus Sampler(JigPrompts prompts)
    {
        var result = prompts.AcquirePoint(_options);
        switch (result.Status)
        {
            case PromptStatus.Keyword:
                return SamplerStatus.OK;
            case not PromptStatus.OK:
                return SamplerStatus.Cancel;
            default:
                // A repeated point reports NoChange unless a forced update is pending.
                if (!_forceUpdate && _currentPosition.IsEqualTo(result.Value))
                    return SamplerStatus.NoChange;

                _forceUpdate = false;
                _currentPosition = result.Value;
                return SamplerStatus.OK;
        }
    }

    protected override bool Update()
    {
        // Snapped case: RoutingHelper builds a matrix that brings the primary port onto the target
        // port, and it is applied to the asset's current pose.
        if (TargetKind != PlacementTargetKind.None && TargetPort != null && PrimaryPortIndex >= 0)
        {
            var sourcePort = Ports[PrimaryPortIndex];
            var transform = RoutingHelper.CalculateAttachMatrix(
                sourcePort,
                RoutingHelper.CalculateNormal(sourcePort),
                TargetPort,
                RoutingHelper.CalculateNormal(TargetPort));
            Asset.TransformBy(transform);
            return true;
        }

        // Free case: the asset is simply moved to the last sampled point.
        Asset.Position = _currentPosition;
        return true;
    }

    public void StartPointMonitor()
    {
        if (_monitorStarted)
            return;

        // Clears any stale target before the first monitor event arrives.
        TargetId = ObjectId.Null;
        TargetPort = null;
        TargetKind = PlacementTargetKind.None;
        AcApp.DocumentManager.MdiActiveDocument.Editor.PointMonitor += OnPointMonitor;
        _monitorStarted = true;
    }

    public void StopPointMonitor()
    {
        if (!_monitorStarted)
            return;

        var document = AcApp.DocumentManager.MdiActiveDocument;
        if (document != null)
            document.Editor.PointMonitor -= OnPointMonitor;
        _monitorStarted = false;
    }

    private void OnPointMonitor(object? sender, PointMonitorEventArgs args)
    {
        // These snapshots of the target let the handler detect whether the snap result changed.
        var previousTargetId = TargetId;
        var previousTargetKind = TargetKind;
        var previousPortName = TargetPort?.Name;
        var previousPortPosition = TargetPort?.Position;

        UpdateSnapTarget(args);

        // The result is OR-ed in, so a force already set by CyclePort is not cleared by a monitor
        // event that changes nothing.
        _forceUpdate |= previousTargetId != TargetId
                       || previousTargetKind != TargetKind
                       || previousPortName != TargetPort?.Name
                       || previousPortPosition != TargetPort?.Position;
    }

    private void UpdateSnapTarget(PointMonitorEventArgs args)
    {
        // The target is cleared first, so every early return leaves the jig unsnapped.
        TargetId = ObjectId.Null;
        TargetPort = null;
        TargetKind = PlacementTargetKind.None;

        // A snap needs a primary port, a computed point and object snap turned on.
        if (PrimaryPortIndex < 0 || !args.Context.PointComputed || args.Context.ObjectSnapMask == 0)
            return;

        var paths = args.Context.GetKeyPointEntities();
        if (paths == null || paths.Length == 0)
            return;

        var snappedPoint = args.Context.ObjectSnappedPoint;
        var db = AcApp.DocumentManager.MdiActiveDocument.Database;
        var connectionManager = new ConnectionManager();

        foreach (var path in paths)
        {
            var ids = path.GetObjectIds();
            if (ids.Length == 0)
                continue;

            // Only the first id of each key-point path is checked.
            var id = ids[0];
            if (!IsPlantConnectionTarget(id))
                continue;

            try
            {
                using var tr = db.TransactionManager.StartOpenCloseTransaction();

                if (tr.GetObject(id, OpenMode.ForRead) is not Part part)
                    continue;
                // Parts outside the current space are ignored.
                if (part.OwnerId != db.CurrentSpaceId)
                    continue;

                var ports = part.GetPorts(PortType.End);

                foreach (Port port in ports)
                {
                    // A port counts only when it coincides with the object-snapped point.
                    if (!port.Position.IsEqualTo(snappedPoint))
                        continue;

                    var pair = new Pair { ObjectId = id, Port = port };
                    // The first free port with a matching diameter wins. Any other coincident port
                    // adds a tooltip explaining why it was refused.
                    if (!connectionManager.IsConnected(pair) && MatchesDiameter(part, port, PrimaryPortIndex))
                    {
                        TargetId = id;
                        TargetPort = port;
                        TargetKind = PlacementTargetKind.OpenPort;
                        return;
                    }

                    args.AppendToolTipText("Port unavailable or different nominal diameter. Use Baseport to select another fitting port.");
                }

                // A pipe body is a target only when the fitting is a straight run and both run
                // ports match the pipe's diameter, read at the pipe's first port.
                if (part is Pipe pipe && CanBreakPipe(Ports) && ports.Count > 0 && MatchesDiameter(part, ports[0], PrimaryPortIndex) && MatchesDiameter(part, ports[0], SecondaryPortIndex))
                {
                    var axis = pipe.EndPoint - pipe.StartPoint;
                    // Projects the snap onto the pipe axis. For a pipe from (0,0,0) to (10,0,0)
                    // and a snap at (4,0,0), the projection is 4 and the on-axis point is (4,0,0).
                    // That point is strictly inside, so the target becomes a synthetic port at the
                    // snap, pointing along the pipe.
                    var projection = axis.IsZeroLength() ? 0 : (snappedPoint - pipe.StartPoint).DotProduct(axis.GetNormal());
                    var onAxisPoint = axis.IsZeroLength() ? pipe.StartPoint : pipe.StartPoint + axis.GetNormal().MultiplyBy(projection);
                    if (!axis.IsZeroLength()
                        && onAxisPoint.IsEqualTo(snappedPoint)
                        && projection > Tolerance.Global.EqualPoint
                        && projection < axis.Length - Tolerance.Global.EqualPoint)
                    {
                        TargetId = id;
                        TargetPort = new Port { Position = snappedPoint, Direction = axis };
                        TargetKind = PlacementTargetKind.PipeInterior;
                        return;
                    }
                }

                // Reached only when neither a port nor the pipe interior qualified.
                if (part is Pipe)
                    args.AppendToolTipText("No inline connection here. Use an open matching port or a straight run with matching diameters.");
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Pipes, inline assets and equipment are the only classes tested as connection targets.
    /// </summary>
    private static bool IsPlantConnectionTarget(ObjectId id)
    {
        var cls = id.ObjectClass;
        return cls.IsDerivedFrom(RXObject.GetClass(typeof(Pipe)))
            || cls.IsDerivedFrom(RXObject.GetClass(typeof(PipeInlineAsset)))
            || cls.IsDerivedFrom(RXObject.GetClass(typeof(Equipment)));
    }

    /// <summary>
    /// For three or more ports, scores every pair as the negated dot product of their directions ×
    /// 1,000,000 plus their distance. Opposite-facing ports therefore dominate, and distance breaks
    /// ties. An opposite pair 0.5 apart scores 1,000,000.5, while a perpendicular pair 10 apart
    /// scores 10. Fewer ports give fixed pairs, with -1 for a missing port.
    /// </summary>
    private static (int primary, int secondary) FindRunPortPair(PortCollection ports)
    {
        if (ports.Count == 0)
            return (-1, -1);
        if (ports.Count == 1)
            return (0, -1);
        if (ports.Count == 2)
            return (0, 1);

        var bestPrimary = 0;
        var bestSecondary = 1;
        var bestScore = double.NegativeInfinity;

        for (var i = 0; i < ports.Count - 1; i++)
        {
            for (var j = i + 1; j < ports.Count; j++)
            {
                var first = ports[i].Direction;
                var second = ports[j].Direction;
                var directionDot = 0.0;
                if (!first.IsZeroLength() && !second.IsZeroLength())
                    directionDot = -first.GetNormal().DotProduct(second.GetNormal());

                var distance = ports[i].Position.DistanceTo(ports[j].Position);
                var score = directionDot * 1_000_000.0 + distance;
                if (score > bestScore)
                {
                    bestScore = score;
                    bestPrimary = i;
                    bestSecondary = j;
                }
            }
        }

        return (bestPrimary, bestSecondary);
    }
}
