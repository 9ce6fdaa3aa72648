/*
 * An interactive AutoCAD jig that lets the user pick one of the given open ends by clicking near
 * it, while every end is drawn as an arrow. Sampler reads the cursor and stores the index of the
 * nearest port, and WorldDraw redraws all arrows with that port enlarged and recoloured. Entering
 * the Number keyword cancels the jig with NumberRequested set. The caller reads SelectedIndex,
 * HasSelection and NumberRequested afterwards.
 */
namespace Plant3DCableBasket.Routing;
internal sealed class TrayPortDrawJig : Autodesk.AutoCAD.EditorInput.DrawJig
{
    private readonly IReadOnlyList<TrayOpenEnd> ports; private readonly Autodesk.AutoCAD.Geometry.Matrix3d toView; private readonly double markerSize;
    internal int SelectedIndex { get; private set; } internal bool HasSelection { get; private set; } internal bool NumberRequested { get; private set; }
    internal TrayPortDrawJig(IReadOnlyList<TrayOpenEnd> ports, Autodesk.AutoCAD.Geometry.Matrix3d toView, double markerSize) { this.ports = ports; this.toView = toView; this.markerSize = markerSize; }
    protected override Autodesk.AutoCAD.EditorInput.SamplerStatus Sampler(Autodesk.AutoCAD.EditorInput.JigPrompts prompts)
    {
        var options = new Autodesk.AutoCAD.EditorInput.JigPromptPointOptions("\nClick an open port (highlighted arrow), or [Number]") { UserInputControls = Autodesk.AutoCAD.EditorInput.UserInputControls.Accept3dCoordinates, AppendKeywordsToMessage = true };
        options.Keywords.Add("Number");
        var point = prompts.AcquirePoint(options);
        if (point.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.Keyword) { NumberRequested = true; return Autodesk.AutoCAD.EditorInput.SamplerStatus.Cancel; }
        if (point.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) return Autodesk.AutoCAD.EditorInput.SamplerStatus.Cancel;
        // Both cursor and ports go through toView, and only X and Y are compared, so depth along
        // the view is ignored and the closest port wins however far away it is. At least one port
        // is needed.
        var cursor = point.Value.TransformBy(toView); int nearest = Enumerable.Range(0, ports.Count).MinBy(i => { var p = P(ports[i].Position).TransformBy(toView); return Math.Pow(p.X - cursor.X, 2) + Math.Pow(p.Y - cursor.Y, 2); });
        // Returning NoChange while the cursor stays nearest the same port avoids a redraw.
        if (HasSelection && nearest == SelectedIndex) return Autodesk.AutoCAD.EditorInput.SamplerStatus.NoChange;
        SelectedIndex = nearest; HasSelection = true; return Autodesk.AutoCAD.EditorInput.SamplerStatus.OK;
    }
    protected override bool WorldDraw(Autodesk.AutoCAD.GraphicsInterface.WorldDraw draw)
    {
        for (int i = 0; i < ports.Count; i++)
        {
            // The selected port is drawn 1.6 times larger in colour index 3, and the others in
            // index 2.
            var port = ports[i]; double size = markerSize * (i == SelectedIndex && HasSelection ? 1.6 : 1);
            // The side vector is perpendicular to both opening and direction. The arrowhead barbs
            // go back 0.3 and out 0.25 of the size, and a cross tick spans 0.3 either side of the
            // port.
            var side = port.Opening.Cross(port.Direction).Unit(); var tip = port.Position + port.Direction * size;
            draw.SubEntityTraits.Color = (short)(i == SelectedIndex && HasSelection ? 3 : 2);
            draw.Geometry.WorldLine(P(port.Position), P(tip)); draw.Geometry.WorldLine(P(tip), P(tip - port.Direction * size * .3 + side * size * .25)); draw.Geometry.WorldLine(P(tip), P(tip - port.Direction * size * .3 - side * size * .25)); draw.Geometry.WorldLine(P(port.Position - side * size * .3), P(port.Position + side * size * .3));
        }
        return true;
    }
    private static Autodesk.AutoCAD.Geometry.Point3d P(Display.TrayDisplayVector p) => TrayDrawingUnits.ToDrawing(p);
}
