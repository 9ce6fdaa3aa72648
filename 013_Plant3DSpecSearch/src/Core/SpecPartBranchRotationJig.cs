/*
 * Turns an inline asset about a fixed axis through a fixed origin so that its branch port points
 * toward the cursor. The constructor normalizes the axis and finds the starting branch direction,
 * flattened into the plane perpendicular to that axis. Each Sampler call flattens the cursor
 * offset into the same plane and turns it into a signed angle from the last direction, storing a
 * rotation matrix. Update applies that matrix once and then resets it, so the entity is turned
 * step by step from its current pose rather than rebuilt from its first pose.
 */
using System;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ProcessPower.PnP3dObjects;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace Plant3DSpecSearch.Core;

internal sealed class SpecPartBranchRotationJig : EntityJig
{
    /// <summary>
    /// Rubber-band point prompt drawn from _origin; zero and negative responses are refused.
    /// </summary>
    private readonly JigPromptPointOptions _options;
    private readonly int _branchPortIndex;
    private readonly Vector3d _axis;
    private readonly Point3d _origin;
    /// <summary>
    /// Direction the branch faces now, kept unit length and in the rotation plane, and advanced
    /// after each accepted sample.
    /// </summary>
    private Vector3d _currentDirection;
    /// <summary>
    /// Rotation that is still to be applied; it holds identity whenever nothing is pending.
    /// </summary>
    private Matrix3d _pendingTransform = Matrix3d.Identity;

    public SpecPartBranchRotationJig(PipeInlineAsset asset, int branchPortIndex, Vector3d axis, Point3d origin)
        : base(asset)
    {
        _branchPortIndex = branchPortIndex;
        // A zero-length axis falls back to world Z, so the plane projection and the rotation
        // always have a valid normal.
        _axis = axis.IsZeroLength() ? Vector3d.ZAxis : axis.GetNormal();
        _origin = origin;
        _currentDirection = GetBranchDirection(asset);
        _options = new JigPromptPointOptions("\nSpecify fitting direction")
        {
            UserInputControls = UserInputControls.Accept3dCoordinates
                               | UserInputControls.NoNegativeResponseAccepted
                               | UserInputControls.NoZeroResponseAccepted,
            BasePoint = _origin,
            UseBasePoint = true,
            Cursor = CursorType.RubberBand
        };
    }

    protected override SamplerStatus Sampler(JigPrompts prompts)
    {
        var result = prompts.AcquirePoint(_options);
        if (result.Status != PromptStatus.OK)
            return SamplerStatus.Cancel;

        // Drops the component along the axis. With axis Z and an offset of (3,4,5), the target is
        // (3,4,0).
        var targetDirection = ProjectToRotationPlane(result.Value - _origin);
        // A cursor on the axis line through the origin gives no direction, so the pose is left as
        // it is.
        if (targetDirection.IsZeroLength())
            return SamplerStatus.NoChange;
        targetDirection = targetDirection.GetNormal();

        // The angle is measured about _axis, so it keeps its turning sense. From X to Y about Z it
        // is π/2, and the matrix below turns the entity by that amount.
        var rotation = _currentDirection.GetAngleTo(targetDirection, _axis);
        if (Math.Abs(rotation) < Tolerance.Global.EqualVector)
            return SamplerStatus.NoChange;

        _pendingTransform = Matrix3d.Rotation(rotation, _axis, _origin);
        _currentDirection = targetDirection;
        return SamplerStatus.OK;
    }

    protected override bool Update()
    {
        Entity.TransformBy(_pendingTransform);
        // Resetting to identity stops a later Update with no new sample from applying the same
        // rotation a second time.
        _pendingTransform = Matrix3d.Identity;
        return true;
    }

    /// <summary>
    /// Looks first at the chosen branch port, by its direction and then by its offset from the
    /// origin. It then tries every end port in the same way, and finally the asset's Z axis, then X
    /// axis, then world Y, so the result is always a usable unit vector.
    /// </summary>
    private Vector3d GetBranchDirection(PipeInlineAsset asset)
    {
        var ports = asset.GetPorts(PortType.End);
        if (_branchPortIndex >= 0 && _branchPortIndex < ports.Count)
        {
            var branchDirection = ProjectToRotationPlane(ports[_branchPortIndex].Direction);
            if (!branchDirection.IsZeroLength())
                return branchDirection.GetNormal();

            branchDirection = ProjectToRotationPlane(ports[_branchPortIndex].Position - _origin);
            if (!branchDirection.IsZeroLength())
                return branchDirection.GetNormal();
        }

        foreach (Port port in ports)
        {
            var direction = ProjectToRotationPlane(port.Direction);
            if (!direction.IsZeroLength())
                return direction.GetNormal();

            direction = ProjectToRotationPlane(port.Position - _origin);
            if (!direction.IsZeroLength())
                return direction.GetNormal();
        }

        var fallback = ProjectToRotationPlane(asset.ZAxis);
        if (fallback.IsZeroLength())
            fallback = ProjectToRotationPlane(asset.XAxis);
        return fallback.IsZeroLength() ? Vector3d.YAxis : fallback.GetNormal();
    }

    /// <summary>
    /// Subtracts the projection onto the unit axis. With axis Z, (1,2,3) becomes (1,2,0).
    /// </summary>
    private Vector3d ProjectToRotationPlane(Vector3d direction)
        => direction - _axis.MultiplyBy(direction.DotProduct(_axis));
}
