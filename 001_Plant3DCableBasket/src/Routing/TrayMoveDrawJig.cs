/*
 * Lets the user pick one of several tray handles and then drag it along its axis while a preview
 * of the resulting route is drawn. Before StartMove, each sample reselects the handle nearest the
 * cursor on screen, and WorldDraw draws a cross marker for every handle. After StartMove, the
 * cursor offset from the grab point is projected onto the handle's on-screen axis and converted to
 * a physical distance. That distance goes to the handle's Move delegate, and the candidate route's
 * mesh replaces the preview. Select or a pre-move sample must set the selection before StartMove
 * is called, and Dispose releases the preview graphics.
 */
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;

namespace Plant3DCableBasket.Routing;

/// <summary>
/// Move maps a signed physical distance along Axis to a new route; an ArgumentException or
/// InvalidDataException it throws marks that drag position as invalid rather than ending the jig.
/// </summary>
internal sealed record TrayMoveHandle
    (string Label, Plant3DCableBasket.Display.TrayDisplayVector Position,
        Plant3DCableBasket.Display.TrayDisplayVector Axis, Func<double, DirectTrayRoute> Move);

internal sealed class TrayMoveDrawJig : DrawJig, IDisposable
{
    private readonly IReadOnlyList<TrayMoveHandle> handles;
    /// <summary>
    /// toView maps world points into view coordinates where X and Y lie in the screen plane;
    /// fromView maps them back for drawing.
    /// </summary>
    private readonly Matrix3d toView, fromView;
    private readonly double markerSize;
    private readonly IReadOnlyList<TrayPreviewFace> originalFaces;
    private Point3d grab;
    /// <summary>
    /// Last processed sample, cleared by StartMove so the first drag sample is never skipped.
    /// </summary>
    private Point3d? previous;
    private int selected;
    private bool moving;
    internal bool HasSelection { get; private set; }
    internal bool Valid { get; private set; }
    internal string? Error { get; private set; }
    /// <summary>
    /// Starts as the root route and afterwards holds the last candidate that built successfully; an
    /// invalid sample leaves it unchanged but clears Valid.
    /// </summary>
    internal DirectTrayRoute Result { get; private set; }
    private readonly TrayPreviewGraphics graphics = new();

    internal TrayMoveDrawJig(DirectTrayRoute root, IReadOnlyList<TrayMoveHandle> handles,
        Matrix3d toView, double markerSize)
    {
        Result = root;
        this.handles = handles;
        this.toView = toView;
        this.markerSize = markerSize;
        fromView = toView.Inverse();
        originalFaces = TrayNetworkGeometry.Build(root);
    }

    internal void Select(Point3d point)
    {
        var cursor = point.TransformBy(toView);
        // Nearest handle by squared distance in the view plane only, so depth is ignored; with no
        // handles, MinBy over the empty range throws.
        selected = Enumerable.Range(0, handles.Count).MinBy(i =>
        {
            var p = P(handles[i].Position).TransformBy(toView);
            return Math.Pow(p.X - cursor.X, 2) + Math.Pow(p.Y - cursor.Y, 2);
        });
        grab = point; HasSelection = true;
    }

    internal void StartMove()
    {
        var axis = V(handles[selected].Axis).TransformBy(toView);
        // An axis seen end-on has almost no on-screen length, so no cursor drag could move along
        // it.
        if (axis.X * axis.X + axis.Y * axis.Y < 1e-8)
        {
            throw new InvalidOperationException(
                "Change the view so the main tray axis is visible, then move again.");
        }
        // The preview starts from the unmodified route until the first valid drag sample.
        moving = true; previous = null; graphics.SetFaces(originalFaces);
    }

    protected override SamplerStatus Sampler(JigPrompts prompts)
    {
        var options = new JigPromptPointOptions(moving
            ? $"\nDrag {handles[selected].Label} along the main tray; click to place, Esc to cancel: "
            : "\nClick the Branch / Tee / Cross handle to move: ")
        {
            UserInputControls = UserInputControls.Accept3dCoordinates,
            BasePoint = grab, UseBasePoint = moving, Cursor = CursorType.NotSet
        };
        var result = prompts.AcquirePoint(options);
        if (result.Status != PromptStatus.OK) return SamplerStatus.Cancel;
        // Samples within 1e-7 of the last one are skipped so the route and mesh are not rebuilt
        // for no movement.
        if (previous is Point3d prior && prior.DistanceTo(result.Value) < 1e-7) return SamplerStatus.NoChange;
        previous = result.Value;
        if (!moving) { Select(result.Value); return SamplerStatus.OK; }
        try
        {
            var c = result.Value.TransformBy(toView);
            var g = grab.TransformBy(toView);
            var axis = V(handles[selected].Axis).TransformBy(toView);
            var scale = TrayDrawingUnits.Active;
            // The drag offset from grab in screen X and Y is reduced by ProjectDragDelta against
            // the axis's screen direction, then the active drawing units turn it into the physical
            // distance.
            var physical = scale.ToPhysical(
                TrayRouteEditMath.ProjectDragDelta(c.X - g.X, c.Y - g.Y, axis.X, axis.Y));
            var candidate = handles[selected].Move(physical);
            graphics.SetFaces(TrayNetworkGeometry.Build(candidate));
            Result = candidate; Valid = true; Error = null;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidDataException)
        {
            // The preview falls back to the original faces, and Error keeps the message for the
            // caller.
            Valid = false; Error = ex.Message; graphics.SetFaces(originalFaces);
        }
        return SamplerStatus.OK;
    }

    protected override bool WorldDraw(WorldDraw draw)
    {
        // While dragging, only the route preview is drawn, green (colour 3) when valid and red
        // (colour 1) otherwise.
        if (moving) { graphics.Draw(draw, Valid ? (short)3 : (short)1); return true; }
        for (var i = 0; i < handles.Count; i++)
        {
            var view = P(handles[i].Position).TransformBy(toView);
            // The selected marker is drawn half again as large and in green, and the others in
            // yellow. Arms are built in view coordinates so the crosses stay aligned to the
            // screen.
            var size = markerSize * (HasSelection && i == selected ? 1.5 : 1);
            draw.SubEntityTraits.Color = (short)(HasSelection && i == selected ? 3 : 2);
            draw.Geometry.WorldLine(new Point3d(view.X - size, view.Y, view.Z).TransformBy(fromView),
                new Point3d(view.X + size, view.Y, view.Z).TransformBy(fromView));
            draw.Geometry.WorldLine(new Point3d(view.X, view.Y - size, view.Z).TransformBy(fromView),
                new Point3d(view.X, view.Y + size, view.Z).TransformBy(fromView));
        }
        return true;
    }

    public void Dispose() => graphics.Dispose();

    /// <summary>
    /// Positions pass through the drawing-unit conversion, while V copies axis components unscaled.
    /// </summary>
    private static Point3d P(Plant3DCableBasket.Display.TrayDisplayVector p) =>
        TrayDrawingUnits.ToDrawing(p);

    private static Vector3d V(Plant3DCableBasket.Display.TrayDisplayVector p) =>
        new(p.X, p.Y, p.Z);
}
