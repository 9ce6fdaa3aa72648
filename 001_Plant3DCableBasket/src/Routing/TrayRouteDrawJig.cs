/*
 * Runs the interactive AutoCAD drag that previews the next leg of a tray route while the user
 * picks points. The constructor copies the picked points and builds the mesh for the legs already
 * accepted. On each cursor move, Sampler snaps the point, rebuilds the centerline, plan and mesh
 * with the candidate appended, and passes the faces to the shared graphics object. WorldDraw then
 * paints those faces, plus a red line when the candidate failed. After the drag ends, the caller
 * reads Candidate, Valid, FinishRequested, Keyword and Error, and must dispose the jig to release
 * the graphics.
 */
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.GraphicsInterface;
using Plant3DCableBasket.Display;

namespace Plant3DCableBasket.Routing;

internal sealed class TrayRouteDrawJig : DrawJig, IDisposable
{
    private readonly DirectTrayRoute template;
    private readonly TrayDisplayVector[] accepted;
    private readonly int roll;
    private readonly bool routingFittings;
    private readonly bool allowFinishWithoutSegment;
    private readonly TrayDisplayVector? firstDirection;
    private readonly Autodesk.AutoCAD.Geometry.Matrix3d toView;
    private readonly IReadOnlyList<TrayPreviewFace> contextFaces;
    private readonly IReadOnlyList<TrayPreviewFace> acceptedFaces;
    private readonly TrayPreviewGraphics graphics = new();
    private Autodesk.AutoCAD.Geometry.Point3d? lastCursor;
    private bool invalid;

    internal TrayDisplayVector Candidate { get; private set; }
    internal bool Valid { get; private set; }
    internal bool FinishRequested { get; private set; }
    internal string? Keyword { get; private set; }
    internal string? Error { get; private set; }

    internal TrayRouteDrawJig(
        DirectTrayRoute template, IReadOnlyList<TrayDisplayVector> accepted, int roll,
        TrayDisplayVector? firstDirection = null, IReadOnlyList<TrayPreviewFace>? contextFaces = null,
        bool routingFittings = false, bool allowFinishWithoutSegment = false,
        Autodesk.AutoCAD.Geometry.Matrix3d? toView = null)
    {
        // The base point, the initial Candidate and the red error line all use the last accepted
        // point, so an empty list cannot work.
        if (accepted.Count == 0) throw new ArgumentException("Pick a start point before starting the tray preview.");
        this.template = template;
        this.accepted = accepted.ToArray();
        this.roll = roll;
        this.firstDirection = firstDirection;
        this.toView = toView ?? Autodesk.AutoCAD.Geometry.Matrix3d.Identity;
        this.routingFittings = routingFittings;
        this.allowFinishWithoutSegment = allowFinishWithoutSegment;
        this.contextFaces = contextFaces ?? Array.Empty<TrayPreviewFace>();
        Candidate = accepted[^1];
        // With fewer than two points there is no leg to mesh. This mesh is kept so a failed
        // candidate can fall back to it.
        acceptedFaces = accepted.Count < 2
            ? Array.Empty<TrayPreviewFace>()
            : TrayRoutePreviewMesh.Build(template.Profile,
                DirectTrayMath.Plan(TrayInsertionMath.ToCenterline(template, accepted, roll)), template.GraphicsMode);
        // This can throw InvalidDataException here when the context and accepted faces together
        // exceed the face budget.
        SetFaces(acceptedFaces);
    }

    protected override SamplerStatus Sampler(JigPrompts prompts)
    {
        var options = new JigPromptPointOptions("\nNext corner or endpoint")
        {
            BasePoint = P(accepted[^1]),
            UseBasePoint = true,
            Cursor = CursorType.NoSpecialCursor,
            AppendKeywordsToMessage = true,
            UserInputControls = UserInputControls.Accept3dCoordinates | UserInputControls.GovernedByOrthoMode
                | (accepted.Length >= 2 || allowFinishWithoutSegment ? UserInputControls.NullResponseAccepted : 0)
        };
        options.Keywords.Add("Undo");
        if (routingFittings)
        {
            options.Keywords.Add("Bend");
            // Tee and Cross are offered only when Spec is null or its StraightOverlap is not true.
            if (template.Spec?.StraightOverlap != true) { options.Keywords.Add("Tee"); options.Keywords.Add("Cross"); }
            options.Keywords.Add("Reducer");
        }
        if (accepted.Length >= 2 || allowFinishWithoutSegment)
        {
            options.Keywords.Add("Finish");
            options.Keywords.Default = "Finish";
        }
        PromptPointResult result = prompts.AcquirePoint(options);
        // A keyword or Enter ends the drag through Cancel. The caller then inspects Keyword or
        // FinishRequested to decide what to do next.
        if (result.Status == PromptStatus.Keyword) { Keyword = result.StringResult; return SamplerStatus.Cancel; }
        if (result.Status == PromptStatus.None) { FinishRequested = accepted.Length >= 2 || allowFinishWithoutSegment; return SamplerStatus.Cancel; }
        if (result.Status != PromptStatus.OK) return SamplerStatus.Cancel;
        // Movement under 1e-7 drawing units is ignored, so the mesh is not rebuilt for jitter.
        if (lastCursor.HasValue && lastCursor.Value.DistanceTo(result.Value) < 1e-7) return SamplerStatus.NoChange;
        lastCursor = result.Value;
        // The state is set to failed before the try, so any caught exception leaves Valid false
        // and the red line showing.
        Valid = false;
        invalid = true;
        try
        {
            Candidate = TrayRouteInputMath.Constrain(template, accepted, D(result.Value), roll);
            // On the first leg with a requested direction, the candidate is locked onto that axis
            // instead of the snapped point.
            if (accepted.Length == 1 && firstDirection is TrayDisplayVector requested)
            {
                TrayDisplayVector axis = requested.Unit();
                Autodesk.AutoCAD.Geometry.Point3d start = P(accepted[0]).TransformBy(toView);
                Autodesk.AutoCAD.Geometry.Point3d end = result.Value.TransformBy(toView);
                Autodesk.AutoCAD.Geometry.Vector3d outward = new(axis.X, axis.Y, axis.Z);
                Autodesk.AutoCAD.Geometry.Vector3d viewAxis = outward.TransformBy(toView);
                TrayDisplayVector pointerTravel = D(result.Value) - accepted[0];
                double projected = pointerTravel.Dot(axis);
                TrayDisplayVector lateralError = pointerTravel - axis * projected;
                // When the cursor is off the axis, the 3D projection is replaced by screen travel.
                // Both points and the axis are taken into view space, and the 2D drag is projected
                // onto the axis's 2D image.
                if (lateralError.Length > 1e-7)
                {
                    // An axis almost parallel to the viewing direction has no usable on-screen
                    // direction to drag along.
                    if (viewAxis.X * viewAxis.X + viewAxis.Y * viewAxis.Y < 1e-8)
                    {
                        throw new ArgumentException(
                            "This outlet points into the view. Enter an exact 3D endpoint or change the view before continuing.");
                    }
                    TrayUnitScale scale = TrayDrawingUnits.Active;
                    // The scalar counts multiples of the view-space axis image and is converted to
                    // physical length with the active unit scale.
                    projected = scale.ToPhysical(TrayRouteEditMath.ProjectDragDelta(
                        end.X - start.X, end.Y - start.Y, viewAxis.X, viewAxis.Y));
                }
                // The length is clamped at zero, so dragging backwards leaves the candidate on the
                // start point rather than behind it.
                Candidate = accepted[0] + axis * Math.Max(0, projected);
            }
            IReadOnlyList<TrayDisplayVector> points = accepted.Append(Candidate).ToArray();
            DirectTrayRoute preview = TrayInsertionMath.ToCenterline(template, points, roll);
            DirectTrayPlan plan = DirectTrayMath.Plan(preview);
            SetFaces(TrayRoutePreviewMesh.Build(preview.Profile, plan, preview.GraphicsMode));
            Valid = true;
            invalid = false;
            Error = null;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidDataException)
        {
            // Only these two exception types are shown as messages. The preview reverts to the
            // accepted legs, and any other exception propagates.
            Error = ex.Message;
            SetFaces(acceptedFaces);
        }
        // OK is returned even on failure, so WorldDraw runs and shows the red line.
        return SamplerStatus.OK;
    }

    protected override bool WorldDraw(WorldDraw draw)
    {
        // The mesh uses color index 7 when drawn alone and 3 when context faces are present.
        graphics.Draw(draw, contextFaces.Count == 0 ? (short)7 : (short)3);
        if (invalid)
        {
            // Color index 1 marks the rejected leg from the last accepted point to the candidate.
            draw.SubEntityTraits.Color = 1;
            draw.Geometry.WorldLine(P(accepted[^1]), P(Candidate));
        }
        return true;
    }

    public void Dispose() => graphics.Dispose();

    private void SetFaces(IReadOnlyList<TrayPreviewFace> faces)
    {
        // The budget counts context faces plus the new faces. In Sampler, the resulting
        // InvalidDataException is caught like any other rejected candidate.
        if (faces.Count + contextFaces.Count > 150000)
            throw new InvalidDataException("The proposed connected route exceeds the interactive mesh budget.");
        // Context faces come first. Without context, the list is passed on without copying.
        graphics.SetFaces(contextFaces.Count == 0
            ? faces
            : contextFaces.Concat(faces).ToArray());
    }

    /// <summary>
    /// P and D convert between physical display vectors and drawing points using the drawing units.
    /// </summary>
    private static Autodesk.AutoCAD.Geometry.Point3d P(TrayDisplayVector p) => TrayDrawingUnits.ToDrawing(p);
    private static TrayDisplayVector D(Autodesk.AutoCAD.Geometry.Point3d p) => TrayDrawingUnits.ToPhysical(p);
}
