using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Plant3DCableBasket.Display;
using Plant3DCableBasket.Routing;

namespace Plant3DCableBasket.Commands;

/// <summary>The interactive routing loop and the straight-length edit.</summary>
public static partial class DirectTrayCommands
{
    /// <summary>
    /// Routes a tray point by point from the seed points (reference points in drawing
    /// coordinates; with none the start point is asked for). Each accepted point adds a straight;
    /// Undo drops the last one; Finish or Enter ends the route. While the spec has fittings, Bend
    /// turns the current end through one of its catalogue bends, Tee/Cross/Reducer place the
    /// chosen fitting at the end, and routing goes on from the fitting's outlet. firstDirection
    /// locks the first straight (an outlet or a branch leaving the main tray). With continueRoot
    /// the drawn route is joined to that assembly at the open end it starts from; with branchHost
    /// the route is returned alone for the side branch to connect. initialFitting "Bend" starts
    /// with a bend at the seed end. Returns null when cancelled.
    /// </summary>
    internal static DirectTrayRoute? PickRoutingRoute(Document doc, IReadOnlyList<Point3d> seedPoints, DirectTrayRoute template, int roll,
        TrayDisplayVector? firstDirection, DirectTrayRoute? branchHost, DirectTrayRoute? continueRoot, string? initialFitting)
    {
        var points = seedPoints.ToList();
        if (points.Count == 0)
        {
            var start = doc.Editor.GetPoint("\nStart point of the cable tray: ");
            if (start.Status != PromptStatus.OK) return null;
            points.Add(start.Value);
        }
        var state = new RoutingState(template, points, roll, firstDirection, continueRoot!);
        int seedCount = points.Count;
        bool routingFittings = branchHost is null && template.Spec is { StraightOnly: false };
        string? pending = initialFitting;
        while (true)
        {
            string? keyword = pending; pending = null;
            bool finish = false;
            if (keyword is null)
            {
                var context = state.Completed is not null ? TrayNetworkGeometry.Build(state.Completed)
                    : branchHost is not null ? TrayNetworkGeometry.Build(branchHost) : null;
                using var jig = new TrayRouteDrawJig(state.Template, state.Points.Select(D).ToArray(), state.Roll,
                    state.Points.Count == 1 ? state.Direction : null, context, routingFittings, state.Completed is not null && state.Completed != continueRoot,
                    CurrentViewMatrix(doc));
                var result = doc.Editor.Drag(jig);
                keyword = jig.Keyword;
                finish = jig.FinishRequested;
                if (keyword is null && !finish)
                {
                    if (result.Status != PromptStatus.OK) return null;
                    if (!jig.Valid) { doc.Editor.WriteMessage("\n" + (jig.Error ?? "That point is not a valid tray corner.")); continue; }
                    state.Points.Add(P(jig.Candidate));
                    continue;
                }
            }
            if (keyword == "Undo")
            {
                if (state.Points.Count > seedCount) state.Points.RemoveAt(state.Points.Count - 1);
                else doc.Editor.WriteMessage("\nNothing to undo.");
                continue;
            }
            if (finish || keyword == "Finish")
            {
                var active = state.Points.Count >= 2 ? Active(state) : null;
                if (active is null) return state.Completed == continueRoot ? null : state.Completed;
                return state.Completed is null ? active : TrayRoutingJunctionMath.Append(state.Completed, active);
            }
            try
            {
                var next = keyword switch
                {
                    "Bend" => RouteBend(doc, state),
                    "Tee" => RouteJunction(doc, state, TrayJunctionKind.Tee),
                    "Cross" => RouteJunction(doc, state, TrayJunctionKind.Cross),
                    "Reducer" => RouteJunction(doc, state, TrayJunctionKind.Reducer),
                    _ => null,
                };
                if (next is null) continue;
                state = next; seedCount = state.Points.Count;
            }
            catch (System.Exception ex) when (ex is System.ArgumentException or System.IO.InvalidDataException or System.InvalidOperationException)
            {
                doc.Editor.WriteMessage("\n" + ex.Message);
            }
        }
    }

    /// <summary>The straight route drawn so far in this stage, on its centreline.</summary>
    private static DirectTrayRoute Active(RoutingState state) =>
        TrayInsertionMath.ToCenterline(state.Template, state.Points.Select(D).ToArray(), state.Roll);

    /// <summary>
    /// The assembly routed so far including the current stage, and its open end where the current
    /// stage ends (the seed end when the stage has no straight yet).
    /// </summary>
    private static (DirectTrayRoute Root, TrayOpenEnd End) CurrentEnd(RoutingState state)
    {
        DirectTrayRoute root;
        TrayDisplayVector position;
        if (state.Points.Count >= 2)
        {
            var active = Active(state);
            root = state.Completed is null ? active : TrayRoutingJunctionMath.Append(state.Completed, active);
            position = active.Vertices[^1];
        }
        else
        {
            root = state.Completed ?? throw new System.ArgumentException("Pick at least one straight before placing a fitting.");
            position = TrayInsertionMath.PointToCenterline(state.Template.Profile, D(state.Points[0]), state.Direction ?? state.Template.InitialOpening,
                state.Template.InitialOpening, state.Template.InsertionPoint);
        }
        var end = TrayOpenEndMath.OpenEnds(root).Where(e => e.Template.Spec is not null)
            .OrderBy(e => (e.Position - position).Length).FirstOrDefault(e => (e.Position - position).Length < .01)
            ?? throw new System.ArgumentException("The route end is not open for a fitting.");
        return (root, end);
    }

    /// <summary>The next stage starts at a fitting's outlet, locked to its direction.</summary>
    private static RoutingState FromOutlet(RoutingState state, DirectTrayRoute completed, TrayJunctionPort outlet)
    {
        var template = state.Template with
        {
            Vertices = System.Array.Empty<TrayDisplayVector>(), Network = null, Profile = outlet.Profile, Spec = outlet.Spec,
            BendRadius = outlet.Spec.Bends.FirstOrDefault()?.Radius ?? state.Template.BendRadius, InitialOpening = outlet.Opening,
        };
        var start = TrayInsertionMath.PointToReference(outlet.Profile, outlet.Position, outlet.Direction, outlet.Opening, template.InsertionPoint);
        return new RoutingState(template, new List<Point3d> { P(start) }, 0, outlet.Direction, completed);
    }

    private static RoutingState? RouteJunction(Document doc, RoutingState state, TrayJunctionKind kind)
    {
        if (state.Points.Count < 2) throw new System.ArgumentException($"Pick at least one straight before placing a {kind.ToString().ToLowerInvariant()}.");
        var active = Active(state);
        var window = RoutingFittingWindow(doc, active, kind);
        if (Application.ShowModalWindow(window) != true) return null;
        var placement = TrayRoutingJunctionMath.Place(state.Completed, active, window.SelectedDefinition, window.Side, true);
        return FromOutlet(state, placement.Completed, placement.Outlet);
    }

    /// <summary>
    /// Turns the current end up, down, left or right (relative to its opening) through the
    /// largest catalogue bend of the spec that fits that turn; the bend starts at the end.
    /// </summary>
    private static RoutingState? RouteBend(Document doc, RoutingState state)
    {
        var (root, end) = CurrentEnd(state);
        var spec = end.Template.Spec ?? throw new System.ArgumentException("Bind this end to a product series before choosing a bend.");
        var options = new PromptKeywordOptions("\nBend direction") { AppendKeywordsToMessage = true, AllowNone = false };
        foreach (var k in new[] { "Up", "Down", "Left", "Right" }) options.Keywords.Add(k);
        var answer = doc.Editor.GetKeywords(options);
        if (answer.Status != PromptStatus.OK) return null;
        var outward = end.Direction.Unit(); var up = end.Opening.Unit(); var left = up.Cross(outward).Unit();
        var side = answer.StringResult switch { "Up" => up, "Down" => -up, "Left" => left, _ => -left };
        foreach (double degrees in new[] { 90.0, 45.0 })
        {
            double angle = degrees * System.Math.PI / 180;
            var next = (outward * System.Math.Cos(angle) + side * System.Math.Sin(angle)).Unit();
            if (spec.TrySelectBend(outward, next, end.Opening, angle) is not { } bend) continue;
            var placement = TrayContinueFittingMath.PlaceBend(root, end, bend, next, false);
            return FromOutlet(state, placement.Completed, placement.Outlet);
        }
        throw new System.ArgumentException($"The series has no {answer.StringResult.ToLowerInvariant()} bend for this section.");
    }

    /// <summary>
    /// Changes the length of one straight: the picked straight is dragged or typed (absolute, or
    /// +/- a change) and everything after it moves along; in an assembly only a straight with an
    /// open end may change, so no fitting comes loose.
    /// </summary>
    internal static DirectTrayRoute? ResizeStraight(Document doc, DirectTrayRoute route, Point3d? pickedPoint)
    {
        var pick = PickStraight(doc, route, "\nPick the straight to resize: ", pickedPoint);
        if (pick is null) return null;
        var run = TrayNetworkMath.Leaves(route)[pick.Run];
        System.Func<double, DirectTrayRoute> resize = route.Network is null
            ? length => TrayRouteEditMath.SetStraightLength(route, pick.Segment, length)
            : length => ResizeRun(route, pick.Run, pick.Segment, length);
        double original = DirectTrayMath.Plan(run).Straights[pick.Segment].Length;
        var units = TrayDrawingUnits.Active;
        using var jig = new TrayLengthDrawJig(run, pick.Segment, pick.Grab, pick.ToView, resize);
        while (true)
        {
            var result = doc.Editor.Drag(jig);
            string? input = jig.Input;
            if (jig.ManualInputRequested)
            {
                var typed = doc.Editor.GetString(new PromptStringOptions($"\nStraight length in {units.Symbol}, or +/- change <{units.ToDrawing(original):G}>: ") { AllowSpaces = false });
                if (typed.Status != PromptStatus.OK) return null;
                input = typed.StringResult;
            }
            try
            {
                if (input is not null)
                    return resize(units.ToPhysical(TrayRouteEditMath.ParseLengthInput(input, units.ToDrawing(original), units.Symbol)));
                if (result.Status != PromptStatus.OK) return null;
                if (jig.Valid) return jig.Result;
                doc.Editor.WriteMessage("\n" + (jig.Error ?? "That length is invalid.") + " Drag again, or Esc to cancel.");
            }
            catch (System.Exception ex) when (ex is System.ArgumentException or System.IO.InvalidDataException)
            {
                doc.Editor.WriteMessage("\n" + ex.Message);
            }
        }
    }

    private static DirectTrayRoute ResizeRun(DirectTrayRoute root, int run, int segment, double length)
    {
        var network = TrayNetworkMath.GetNetwork(root);
        var runs = network.Runs.ToArray();
        runs[run] = TrayRouteEditMath.SetStraightLength(runs[run], segment, length);
        var result = root with { Network = TrayNetworkMath.ReflowBranches(network with { Runs = runs }) };
        TrayNetworkMath.Validate(result);
        if (TrayOpenEndMath.OpenEnds(result).Count > TrayOpenEndMath.OpenEnds(root).Count)
            throw new System.ArgumentException("This straight connects fittings at both ends; move the fitting instead.");
        return result;
    }
}
