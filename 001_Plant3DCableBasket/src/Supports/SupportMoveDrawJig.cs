/*
 * Runs an AutoCAD drag that slides a cable-tray support along its move axis. The grab point and
 * the axis are mapped into view coordinates once in the constructor. Each sampled cursor offset is
 * projected against the axis's on-screen direction, converted to physical units and applied to the
 * saved placement. A good candidate replaces the preview faces and Result. A rejected one keeps
 * the last good preview and flags it invalid. Dispose releases the preview graphics.
 */
using System;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Plant3DCableBasket.Routing;
using Plant3DCableBasket.Display;

namespace Plant3DCableBasket.Supports
{
    /// <summary>
    /// View-plane drag along the support's move axis; preview updates only
    /// from valid candidates.
    /// </summary>
    internal sealed class SupportMoveDrawJig:DrawJig,IDisposable
    {
        private readonly SupportPlacement saved;
        private readonly Matrix3d toView;
        private readonly Point3d start;
        private readonly Vector3d axis;
        private Point3d? previous;
        internal SupportPlacement Result{ get; private set; }
        internal string Error{ get; private set; }
        internal bool Valid{ get; private set; }= true;
        private readonly TrayPreviewGraphics graphics=new TrayPreviewGraphics();
        internal SupportMoveDrawJig(
            SupportPlacement saved,Point3d grab,Matrix3d toView)
        {
            // Result starts as the saved placement, so accepting before any valid move yields the
            // original.
            this.saved=saved; Result=saved; this.toView=toView;
            start=grab.TransformBy(toView);
            var a=SupportGeometry.MoveAxis(saved);
            axis=new Vector3d(a.X,a.Y,a.Z).TransformBy(toView);
            // The squared on-screen length of the axis is compared, so an axis shorter than 1e-4
            // in the view plane is refused because it cannot be dragged.
            if(axis.X*axis.X+axis.Y*axis.Y<1e-8)
                throw new InvalidOperationException(
                    "Change the view so the tray length direction is visible, then move again.");
            graphics.SetFaces(SupportGeometry.Build(saved));
        }
        protected override SamplerStatus Sampler(JigPrompts prompts)
        {
            var options=new JigPromptPointOptions(
                "\nDrag support along the tray; click to place, Esc to cancel: ");
            options.UserInputControls=UserInputControls.Accept3dCoordinates;
            options.Cursor=CursorType.NoSpecialCursor;
            var p=prompts.AcquirePoint(options);
            if(p.Status!=PromptStatus.OK) return SamplerStatus.Cancel;
            // Cursor moves under 1e-7 return NoChange, which skips rebuilding the preview
            // geometry.
            if(previous.HasValue&&previous.Value.DistanceTo(p.Value)<1e-7)
                return SamplerStatus.NoChange;
            previous=p.Value;
            try
            {
                var view=p.Value.TransformBy(toView);
                double drag=TrayDrawingUnits.Active.ToPhysical(
                    TrayRouteEditMath.ProjectDragDelta(
                    view.X-start.X,view.Y-start.Y,axis.X,axis.Y));
                var candidate=SupportGeometry.Slide(saved,drag);
                graphics.SetFaces(SupportGeometry.Build(candidate));
                // Result changes only here, so a failed slide leaves the last valid placement in
                // place.
                Result=candidate; Valid=true; Error=null;
            }
            catch(Exception ex) when(ex is ArgumentException||
                ex is System.IO.InvalidDataException)
            { Valid=false; Error=ex.Message; }
            // OK is returned even after a rejected candidate, so the preview redraws in the
            // invalid colour.
            return SamplerStatus.OK;
        }
        protected override bool WorldDraw(Autodesk.AutoCAD.GraphicsInterface.WorldDraw d)
        {
            // Colour index 3 marks a valid candidate and 1 an invalid one.
            graphics.Draw(d,Valid?(short)3:(short)1); return true;
        }
        public void Dispose() => graphics.Dispose();
    }
}
