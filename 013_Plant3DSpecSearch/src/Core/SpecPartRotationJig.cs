/*
 * Spins an asset about its own Z axis through its position, following an angle prompt. The
 * starting angle is the asset's X axis measured from world X about the asset's Z, and it also
 * serves as the prompt default. Each accepted angle applies only its difference from the last
 * angle, directly inside Sampler, so Update does no work. Cancel and Error end the jig, and any
 * other response that is not OK leaves the pose unchanged.
 */
using System;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ProcessPower.PnP3dObjects;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace Plant3DSpecSearch.Core;

internal sealed class SpecPartRotationJig : EntityJig
{
    private readonly JigPromptAngleOptions _options;
    private readonly Autodesk.AutoCAD.Geometry.Point3d _position;
    private readonly Autodesk.AutoCAD.Geometry.Vector3d _axis;
    private double _currentAngle;
    private Autodesk.AutoCAD.Geometry.Matrix3d _transform = Autodesk.AutoCAD.Geometry.Matrix3d.Identity;

    public SpecPartRotationJig(PipeInlineAsset asset) : base(asset)
    {
        _position = asset.Position;
        _axis = asset.ZAxis;
        // For an asset whose X axis equals world Y and whose Z axis is world Z, the start angle is
        // π/2.
        _currentAngle = Autodesk.AutoCAD.Geometry.Vector3d.XAxis.GetAngleTo(asset.XAxis, asset.ZAxis);
        _options = new JigPromptAngleOptions("\nSelect rotation angle")
        {
            UserInputControls = UserInputControls.NullResponseAccepted,
            BasePoint = asset.Position,
            UseBasePoint = true,
            DefaultValue = _currentAngle,
            Cursor = CursorType.RubberBand
        };
    }

    protected override SamplerStatus Sampler(JigPrompts prompts)
    {
        var result = prompts.AcquireAngle(_options);
        switch (result.Status)
        {
            // Cancel and Error end the jig. Other responses that are not OK, such as a null
            // response, which the prompt accepts, leave the entity as it is.
            case PromptStatus.Cancel or PromptStatus.Error:
                return SamplerStatus.Cancel;
            case not PromptStatus.OK:
                return SamplerStatus.NoChange;
            default:
                // Angles within tolerance of the current one do not re-transform the entity.
                if (Math.Abs(result.Value - _currentAngle) < Tolerance.Global.EqualVector)
                    return SamplerStatus.NoChange;

                // Only the change from the last angle is applied, because the entity already
                // carries the earlier rotations.
                _transform = Matrix3d.Rotation(result.Value - _currentAngle, _axis, _position);
                _currentAngle = result.Value;
                // The transform is applied here rather than in Update, so Update must not
                // transform again; OK is returned so the jig redraws the updated entity.
                Entity.TransformBy(_transform);
                return SamplerStatus.OK;
        }
    }

    protected override bool Update() => true;
}
