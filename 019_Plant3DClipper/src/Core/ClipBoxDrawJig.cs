/*
 * Drives an interactive two-phase clip box preview while the user drags the cursor. In the first
 * phase, each sample becomes the opposite footprint corner at the first corner's elevation. A
 * caller then switches phases with BeginHeight. In the second phase, cursor motion on screen is
 * converted into a signed world-Z height. WorldDraw redraws the preview after each accepted
 * sample. Result turns the first corner, opposite corner and height into a validated ClipBox, and
 * SetHeight lets a typed height replace the dragged one.
 */
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Geometry;
using Plant3DClipper.Models;
using System.Linq;

namespace Plant3DClipper.Core;

/// <summary>
/// Dynamically draws a two-phase clipping box. The first phase follows the
/// default World XY cursor. The second phase projects the cursor onto the
/// current screen-vertical axis and displays the box in the selected colour.
/// </summary>
internal sealed class ClipBoxDrawJig:DrawJig
{
    /// <summary>
    /// Fixed first footprint corner; its Z is the base elevation of the box.
    /// </summary>
    private readonly Point3d _first;
    private readonly ClipBox _appearance;
    /// <summary>
    /// Maps world coordinates into view coordinates, so screen-space X/Y of any point can be
    /// compared with the projected height axis.
    /// </summary>
    private readonly Matrix3d _worldToView;
    /// <summary>
    /// World Z expressed in view coordinates; its X/Y part is how one unit of world height appears
    /// on screen.
    /// </summary>
    private readonly Vector3d _heightAxis;
    /// <summary>
    /// Starts equal to _first, so the footprint is empty and HasFootprint is false until a corner
    /// sample arrives.
    /// </summary>
    private Point3d _opposite;
    private double _height;
    private bool _drawingHeight;

    internal ClipBoxDrawJig(Point3d first,ClipBox appearance,Matrix3d worldToView)
    {
        _first=_opposite=first;
        // Keeps a private copy of the appearance, so later changes to the caller's box do not
        // alter the preview colour or Result.
        _appearance=appearance.Clone();
        _worldToView=worldToView;
        _heightAxis=Vector3d.ZAxis.TransformBy(worldToView);
    }

    /// <summary>
    /// Requires finite coordinates and finite differences, and requires X and Y to both differ from
    /// the first corner; a corner on the same X or Y line gives no footprint.
    /// </summary>
    internal bool HasFootprint
        =>Finite(_first.X)&&Finite(_first.Y)&&Finite(_first.Z)&&
          Finite(_opposite.X)&&Finite(_opposite.Y)&&
          Finite(_opposite.X-_first.X)&&Finite(_opposite.Y-_first.Y)&&
          (_opposite.X!=_first.X&&_opposite.Y!=_first.Y);
    /// <summary>
    /// False when world Z has no on-screen extent, as in a straight plan view; dragging cannot then
    /// change height, and Sampler ignores samples.
    /// </summary>
    internal bool CanDragHeight
        =>(_heightAxis.X*_heightAxis.X+_heightAxis.Y*_heightAxis.Y)>=1e-8;
    /// <summary>
    /// Set only when the user picks the Height keyword; Sampler then reports Cancel, so the caller
    /// must read this flag to tell a keyword from a real cancel.
    /// </summary>
    internal bool NumericHeightRequested { get; private set; }
    /// <summary>
    /// Null when the height is zero or not finite, or when the box fails ClipBox validation.
    /// </summary>
    internal ClipBox? Result
        =>ClipBox.FromFootprint(_first.X,_first.Y,_first.Z,_opposite.X,_opposite.Y,_height,_appearance);
    internal void BeginHeight() { _drawingHeight=true; }
    internal void SetHeight(double height) { _height=height; }
    /// <summary>
    /// Unvalidated box for drawing. Z is ordered, so a negative height extends below the base, e.g.
    /// base Z 10 and height -3 give Z 7 to 10.
    /// </summary>
    internal ClipBox PreviewBox
    {
        get
        {
            return new ClipBox
            {
                MinX=Math.Min(_first.X,_opposite.X),MaxX=Math.Max(_first.X,_opposite.X),
                MinY=Math.Min(_first.Y,_opposite.Y),MaxY=Math.Max(_first.Y,_opposite.Y),
                MinZ=Math.Min(_first.Z,_first.Z+_height),
                MaxZ=Math.Max(_first.Z,_first.Z+_height),
                ColorIndex=_appearance.ColorIndex
            };
        }
    }
    /// <summary>
    /// Accepts one cursor sample per call and returns NoChange when the sample would not change the
    /// preview, which avoids needless redraws.
    /// </summary>
    protected override SamplerStatus Sampler(JigPrompts prompts)
    {
        var options=new JigPromptPointOptions(
            _drawingHeight?
                "\nDrag box height up/down or choose [Height] to enter a signed height: "
                :"\nSpecify opposite footprint corner (world X/Y): ")
        {
            BasePoint=_drawingHeight?_opposite:_first,UseBasePoint=false,
            Cursor=CursorType.NotSpecified,
            UserInputControls=UserInputControls.AcceptMouseUpAsPoint
                |UserInputControls.NoZeroResponseAccepted
        };
        if(_drawingHeight)options.Keywords.Add("Height");
        // Cleared on every sample, so a flag from an earlier keyword never survives into a later
        // point sample.
        NumericHeightRequested=false;
        var result=prompts.AcquirePoint(options);
        if(_drawingHeight&&result.Status==PromptStatus.Keyword&&
            result.StringResult=="Height")
        {
            NumericHeightRequested=true;
            return SamplerStatus.Cancel;
        }
        if(result.Status!=PromptStatus.OK)return SamplerStatus.Cancel;

        if(!_drawingHeight)
        {
            // Discards the cursor's Z, keeping the footprint flat at the first corner's elevation.
            var next=new Point3d(result.Value.X,result.Value.Y,_first.Z);
            if(next==_opposite)return SamplerStatus.NoChange;
            _opposite=next;
        }
        else
        {
            // Both points go into view space, so the offset measured here is the on-screen cursor
            // movement from the opposite corner.
            var point=result.Value.TransformBy(_worldToView);
            var origin=_opposite.TransformBy(_worldToView);
            double length2=_heightAxis.X*_heightAxis.X+_heightAxis.Y*_heightAxis.Y;
            if(length2<1e-8)return SamplerStatus.NoChange;
            // Projects the screen offset onto the projected Z axis and divides by its squared
            // length. For example, axis (0, 0.5) and cursor offset (0, 1) give (1×0.5)/0.25 = 2,
            // so two world units of height.
            double next=((point.X-origin.X)*_heightAxis.X+
                (point.Y-origin.Y)*_heightAxis.Y)/length2;
            if(next==_height)return SamplerStatus.NoChange;
            _height=next;
        }
        return SamplerStatus.OK;
    }
    protected override bool WorldDraw(WorldDraw draw)
    {
        draw.SubEntityTraits.Color=(short)_appearance.ColorIndex;
        var box=PreviewBox;
        // Skips drawing when any bound or extent is not finite, while still reporting success, so
        // the jig keeps running.
        if(!Finite(box.MinX)||!Finite(box.MaxX)||!Finite(box.MinY)||!Finite(box.MaxY)||
            !Finite(box.MinZ)||!Finite(box.MaxZ)||
            !Finite(box.MaxX-box.MinX)||!Finite(box.MaxY-box.MinY)||!Finite(box.MaxZ-box.MinZ))
            return true;
        var edges=ClipFaceJig.Edges(box);
        // Phase 1 draws the initial rectangle; phase 2 draws the box.
        foreach(var edge in _drawingHeight?edges:edges.Take(4))
            draw.Geometry.WorldLine(edge.Item1,edge.Item2);
        return true;
    }
    /// <summary>
    /// True for ordinary numbers, false for NaN and either infinity.
    /// </summary>
    private static bool Finite(double value)=>!double.IsNaN(value)&&!double.IsInfinity(value);
}
