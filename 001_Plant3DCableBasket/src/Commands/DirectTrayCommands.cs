/*
 * Implements the cable tray commands that create, edit and extend tray routes stored as block
 * references in the active drawing. Each public entry point goes through Run, which checks the
 * licence and the viewport before running a lambda against the active document. Editing reads the
 * stored route and moves it into world coordinates with the block transform. One helper then
 * prompts for and builds a changed route, and SaveRoute writes it back through the inverse
 * transform. Spec choices are rechecked with RequireFresh before anything is written, so a spec
 * sheet or project changed mid-command makes the command throw. Per-document defaults keep the
 * last spec, insertion point and graphics mode between Route and Edit calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Plant3DCableBasket.Configuration;
using Plant3DCableBasket.Display;
using Plant3DCableBasket.Resolution;
using Plant3DCableBasket.Routing;
using Plant3DCableBasket.Supports;
using Plant3DCableBasket.UI;

namespace Plant3DCableBasket.Commands;

/// <summary>Routing and editing actions for connected cable tray assemblies.</summary>
public static partial class DirectTrayCommands
{
    /// <summary>
    /// Keyed by Document, so each open drawing keeps its own defaults. An entry does not keep its
    /// document alive, and the entry goes away once that document is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<Document,DrawingDefaults> Defaults=new();

    /// <summary>
    /// Holds the last choices made in the spec window for one drawing. GetOrCreateValue returns a
    /// blank instance until Remember fills it, so the first Route call gets empty strings and the
    /// enum defaults.
    /// </summary>
    private sealed class DrawingDefaults
    {
        internal TrayInsertionPoint InsertionPoint;
        internal TrayGraphicsMode GraphicsMode;
        /// <summary>
        /// Spec name of the last chosen straight. SpecWindow matches it against the library to
        /// preselect a series; an empty value matches nothing and falls through as the series name.
        /// </summary>
        internal string Spec="";
        internal string StraightGuid="";
    }

    /// <summary>
    /// Bundles a routing session: the template route, the picked points, the roll, an optional
    /// forced first direction and the completed route.
    /// </summary>
    private sealed record RoutingState(DirectTrayRoute Template,List<Point3d> Points,int Roll,TrayDisplayVector? Direction,DirectTrayRoute Completed);

    /// <summary>
    /// Result of PickStraight. Run and Segment index the leaf runs and their planned straights.
    /// Distance is measured along that straight in the route's physical units. Grab is the raw pick
    /// and ToView the world-to-view matrix used to find it.
    /// </summary>
    private sealed record StraightPick(int Run,int Segment,double Distance,Point3d Grab,Matrix3d ToView);

    /// <summary>
    /// Shared wrapper for every command. It returns quietly when there is no active document or the
    /// licence check fails. Any exception thrown by the action is shown on the command line with a
    /// "CableTray:" prefix instead of propagating to AutoCAD.
    /// </summary>
    static void Run(System.Action<Document> action)
    {
        var doc=Application.DocumentManager.MdiActiveDocument;
        // The licence guard writes its own messages to the editor through this callback.
        if(doc is null||!Plant3DToolkit.Licensing.FeatureLicenseGuard.EnsureLicensed(m=>doc.Editor.WriteMessage("\n"+m)))return;
        try
        {
            // Called for its effect on the drawing units; the result is discarded. The D and P
            // conversions later in the command depend on TrayDrawingUnits.
            TrayDrawingUnits.For(doc.Database);
            int viewport=System.Convert.ToInt32(
                Application.GetSystemVariable("CVPORT"));
            // CVPORT is 1 while the paper space viewport is current. Drawing there would place
            // tray geometry in the layout instead of the model.
            if(viewport==1)throw new System.InvalidOperationException("Switch to model space or activate a model viewport before drawing or editing cable trays.");
            // Ends any running persistent tray command on this document before the new action
            // starts prompting.
            PersistentTrayCommands.Stop(doc);
            action(doc);
        }
        catch(System.Exception ex){doc.Editor.WriteMessage("\nCableTray: "+ex.Message);}
    }

    /// <summary>
    /// Creates a new route. It shows the spec window preloaded with the drawing's defaults, lets
    /// the user draw the path interactively, then stores the route in a new block placed at the
    /// route's first reference point.
    /// </summary>
    public static void Route()=>Run(doc=>
    {
        var defaults = Defaults.GetOrCreateValue(doc);
        var folder=RequireProject(doc);
        var window=SpecWindow(folder,defaults.Spec,defaults.StraightGuid,false,defaults.InsertionPoint,defaults.GraphicsMode);
        if(Application.ShowModalWindow(window)!=true)return;
        // The window can also hand off to support placement or be closed with Remove. Neither of
        // these creates a route here.
        if(window.Action=="Supports"){SupportCommands.Place();return;}
        if(window.Action=="Remove")return;
        var chosen=window.SelectedChoice;
        // The current UCS Z axis becomes the initial opening direction of the tray, so a flat UCS
        // gives a tray opening upward.
        var opening=doc.Editor.CurrentUserCoordinateSystem.CoordinateSystem3d.Zaxis;
        // The seed is built in Detailed mode and then overridden with the window's choice, because
        // NewRoute's graphics parameter is not used for this call.
        var seedRoute=NewRoute(chosen,D(opening),window.InsertionPoint,TrayGraphicsMode.Detailed)
            with{GraphicsMode=window.GraphicsMode};
        var route=PickRoutingRoute(doc,System.Array.Empty<Point3d>(),seedRoute,
            window.Roll,null,null,null,null);
        if(route is null)return;
        // Rechecked after the interactive drawing, because the user can change the project or spec
        // files while the jig is running.
        RequireFresh(doc,folder,chosen);
        using var tx=doc.Database.TransactionManager.StartTransaction();
        // The first vertex is converted back to the reference point, using the direction of the
        // first segment and the opening. This point becomes the block's insertion point.
        var origin=P(TrayInsertionMath.PointToReference(route.Profile,route.Vertices[0],route.Vertices[1]-route.Vertices[0],route.InitialOpening,route.InsertionPoint));
        // The route is shifted by minus the origin, so its geometry is stored relative to the
        // block insertion point. For example, an origin at (1000,500,0) stores the first reference
        // point at (0,0,0).
        var id=DirectTrayStore.Create(tx,doc.Database,TransformRoute(route,Matrix3d.Displacement(-origin.GetAsVector())),origin);
        // Remember runs only after the commit succeeds, so a failed creation leaves the previous
        // defaults in place. The new block is preselected for a following Edit call.
        tx.Commit();Remember(doc,window);doc.Editor.SetImpliedSelection(new[]{id});doc.Editor.Regen();
        doc.Editor.WriteMessage($"\nCable tray created from product series '{chosen.Spec.Straight.Product?.SeriesId}'. Use the Cable Tray ribbon to edit settings, Extend or Continue; save normally with QSAVE.");
    });

    /// <summary>
    /// Entry point for all editing. quickAction picks one operation directly from the ribbon; when
    /// it is null the user chooses interactively. Selection prefers an implied selection of exactly
    /// one object and otherwise prompts for a block reference.
    /// </summary>
    public static void Edit(string? quickAction=null)=>Run(doc=>
    {
        var options=new PromptEntityOptions(quickAction=="Length"
            ?"\nSelect the straight tray to extend: "
            :quickAction=="Move"
                ?"\nClick the support / Branch / Tee / Cross to move: "
                :"\nSelect a cable tray route: ");
        options.SetRejectMessage("\nSelect a cable tray or support block.");
        options.AddAllowedClass(typeof(BlockReference),false);
        var implied=doc.Editor.SelectImplied();
        ObjectId id;
        // Captured only from an interactive pick for Length and Move, where it tells the helper
        // which straight or handle was clicked. An implied selection leaves it null, so the helper
        // prompts instead.
        Point3d? pickedPoint=null;
        if(implied.Status==PromptStatus.OK&&implied.Value.Count==1)
            id=implied.Value.GetObjectIds()[0];
        else
        {
            var entity=doc.Editor.GetEntity(options);
            if(entity.Status!=PromptStatus.OK)return;
            id=entity.ObjectId;
            if(quickAction is "Length" or "Move")pickedPoint=entity.PickedPoint;
        }
        // For Move, a support block is handled by SupportCommands before any tray route is read. A
        // block that is not a support falls through to the tray handle move below.
        if(quickAction=="Move")
        {
            SupportPlacement? support=null;
            // Open-close transaction used only for reading. It is disposed before any prompting
            // starts.
            using(var tx=doc.Database.TransactionManager.StartOpenCloseTransaction())
            {
                if(tx.GetObject(id,OpenMode.ForRead) is BlockReference block&&SupportStore.TryRead(block,tx,out var placement))
                    support=placement;
            }
            if(support!=null)
            {
                SupportCommands.Move(doc,id,support,pickedPoint,CurrentViewMatrix(doc));
                return;
            }
        }
        DirectTrayRoute route;
        Matrix3d transform;
        using(var tx=doc.Database.TransactionManager.StartOpenCloseTransaction())
        {
            var block=tx.GetObject(id,OpenMode.ForRead) as BlockReference
                ??throw new System.InvalidOperationException("Select one cable tray route block.");
            // A block with no stored route data is treated as a native tray. The user is offered
            // Refresh, Rotate or Restore, each of which works on the implied selection set just
            // before the prompt.
            if(!DirectTrayStore.TryRead(block,tx,out var stored))
            {
                doc.Editor.SetImpliedSelection(new[]{id});
                var choice=doc.Editor.GetKeywords(new PromptKeywordOptions(
                    "\nExisting native tray [Refresh/Rotate/Restore/Cancel] <Cancel>: ",
                    "Refresh Rotate Restore Cancel"){AllowNone=true});
                if(choice.Status!=PromptStatus.OK)return;
                tx.Dispose();
                switch(choice.StringResult)
                {
                    case "Refresh":PersistentTrayCommands.AttachSelected();break;
                    case "Rotate":PersistentTrayCommands.RotateOpening();break;
                    case "Restore":PersistentTrayCommands.RestoreSelected();break;
                }
                return;
            }
            route=stored;
            // BlockTransform maps the stored block-space route into world space. Its inverse maps
            // an edited world route back before saving.
            transform=block.BlockTransform;
        }
        // Quick actions other than Size work on the world-space route. A helper returns null when
        // the user cancels, and nothing is then saved. Corner and Redraw are accepted only for a
        // single route without a network; every other unknown combination throws.
        if(quickAction!=null&&quickAction!="Size")
        {
            var placed=TransformRoute(route,transform);
            DirectTrayRoute? changed=quickAction switch
            {
                "Length"=>ResizeStraight(doc,placed,pickedPoint),
                "Move"=>MoveConnection(doc,placed,pickedPoint),
                "Branch"=>InsertStockBranch(doc,placed),
                "EditBranch"=>EditStockBranch(doc,placed,false),
                "DeleteBranch"=>EditStockBranch(doc,placed,true),
                "Profile"=>ChangeStockProfile(doc,placed),
                "Joints"=>ChangeCornerJoints(doc,placed),
                "Graphics"=>ChangeGraphics(doc,placed),
                "Tee"=>InsertJunction(doc,placed,TrayJunctionKind.Tee),
                "Cross"=>InsertJunction(doc,placed,TrayJunctionKind.Cross),
                "Reducer"=>InsertJunction(doc,placed,TrayJunctionKind.Reducer),
                "Continue"=>DrawOpenBranch(doc,placed,null),
                "Bend"=>DrawOpenBranch(doc,placed,"Bend"),
                "Corner" when route.Network is null=>MoveReferenceCorner(doc,placed),
                "Redraw" when route.Network is null=>PickRoutingRoute(doc,System.Array.Empty<Point3d>(),
                    placed with{Vertices=System.Array.Empty<TrayDisplayVector>()},0,null,null,null,null),
                _=>throw new System.InvalidOperationException("This operation is unavailable for a connected assembly. Use Length, Size or Continue.")
            };
            if(changed!=null)SaveRoute(doc,id,TransformRoute(changed,transform.Inverse()));
            return;
        }
        // Connected assemblies, including a Size quick action on one, go to the keyword menu in
        // EditNetwork instead of the spec window.
        if(route.Network!=null)
        {
            EditNetwork(doc,id,route,transform,quickAction);
            return;
        }
        var folder=RequireProject(doc);
        // A single route reopens the spec window in edit mode, preselected with its own spec name,
        // straight identity, insertion point and graphics mode.
        var window=SpecWindow(folder,route.Spec?.Name??"",route.Spec?.Straight.Identity??"",true,route.InsertionPoint,route.GraphicsMode);
        if(Application.ShowModalWindow(window)!=true)return;
        if(window.Action=="Remove")
        {
            // Remove erases the selected route block.
            using var removal=doc.Database.TransactionManager.StartTransaction();
            removal.GetObject(id,OpenMode.ForWrite).Erase();
            removal.Commit();
            return;
        }
        var chosen=window.SelectedChoice;
        var world=TransformRoute(route,transform);
        // Works on reference-corner points in drawing coordinates, so Corner moves the points the
        // user sees. ToCenterline converts them back later.
        var reference=TrayInsertionMath.ToReference(world).Select(P).ToList();
        // The new seed keeps the existing opening and corner joint while taking the product,
        // insertion point and graphics mode chosen in the window.
        var seed=NewRoute(chosen,world.InitialOpening,window.InsertionPoint,TrayGraphicsMode.Detailed)
            with{CornerJoint=world.CornerJoint,GraphicsMode=window.GraphicsMode};
        if(window.Action=="Corner")
        {
            var pick=doc.Editor.GetPoint("\nPick near the route endpoint or reference corner to move: ");
            if(pick.Status!=PromptStatus.OK)return;
            // Chooses the reference corner nearest the pick by 3D distance. For example, with
            // corners at (0,0,0) and (5000,0,0), a pick at (4800,200,0) selects the second one.
            int index=Enumerable.Range(0,reference.Count).MinBy(i=>reference[i].DistanceTo(pick.Value));
            var moved=doc.Editor.GetPoint(new PromptPointOptions("\nNew reference corner position: ")
                {UseBasePoint=true,BasePoint=reference[index]});
            if(moved.Status!=PromptStatus.OK)return;
            reference[index]=moved.Value;
        }
        else if(window.Action is "Continue" or "Redraw")
        {
            // Continue extends from an open end of the stored world route. Redraw discards the
            // path and draws again with the new seed and roll.
            var redrawn=window.Action=="Continue"
                ?DrawOpenBranch(doc,world,null)
                :PickRoutingRoute(doc,System.Array.Empty<Point3d>(),seed,window.Roll,null,null,null,null);
            if(redrawn is null)return;
            RequireFresh(doc,folder,chosen);
            SaveRoute(doc,id,TransformRoute(redrawn,transform.Inverse()));
            Remember(doc,window);
            return;
        }
        // Rebuilds the centreline from the (possibly moved) reference corners using the new
        // product and roll. A spec change without a geometry change also takes this path.
        var edited=TrayInsertionMath.ToCenterline(seed,reference.Select(D).ToArray(),window.Roll);
        if(window.Action=="Length")
        {
            var resized=ResizeStraight(doc,edited,null);
            if(resized is null)return;
            edited=resized;
        }
        else if(window.Action is "Tee" or "Reducer")
        {
            var inserted=InsertJunction(doc,edited,window.Action=="Tee"?TrayJunctionKind.Tee:TrayJunctionKind.Reducer);
            if(inserted is null)return;
            edited=inserted;
        }
        RequireFresh(doc,folder,chosen);
        SaveRoute(doc,id,TransformRoute(edited,transform.Inverse()));
        Remember(doc,window);
    });

    /// <summary>
    /// Saves the window's final choices as this drawing's defaults. Route and Edit call it only
    /// after a successful save.
    /// </summary>
    private static void Remember(Document doc,DirectTrayWindow window)
    {
        var defaults=Defaults.GetOrCreateValue(doc);
        defaults.Spec=window.SelectedChoice.Spec.Name;
        defaults.StraightGuid=window.SelectedChoice.Spec.Straight.Identity;
        defaults.InsertionPoint=window.InsertionPoint;
        defaults.GraphicsMode=window.GraphicsMode;
    }

    /// <summary>
    /// Creates an empty route template for a spec choice. The bend radius is taken from the spec's
    /// first bend, or 300 when the spec has none. Stock-corner specs start with mitred corners and
    /// all others with overlapped corners.
    /// </summary>
    private static DirectTrayRoute NewRoute(DirectTraySpecChoice choice,TrayDisplayVector opening,
        TrayInsertionPoint insertionPoint=TrayInsertionPoint.Middle,TrayGraphicsMode graphicsMode=TrayGraphicsMode.Detailed)=>
        new DirectTrayRoute(System.Array.Empty<TrayDisplayVector>(),choice.Profile,
            choice.Spec.Bends.FirstOrDefault()?.Radius??300d,opening,"","","",choice.Spec,null,insertionPoint,
            choice.Spec.AllowsStockCorners?TrayCornerJoint.Miter:TrayCornerJoint.Overlap,graphicsMode);

    /// <summary>
    /// Makes sure a Plant project context exists for the document and returns its folder.
    /// RequireFresh compares this folder with the one captured at the start of a command.
    /// </summary>
    private static string RequireProject(Document doc)
    {
        Plant3DCableBasket.Native.ProjectContext.Require(doc,true);
        return Plant3DCableBasket.Native.ProjectContext.ProjectFolder;
    }

    /// <summary>
    /// Builds the product selection window from the tray folder library. Choices are grouped by
    /// product series id, using ordinal comparison, and the series list is sorted
    /// case-insensitively for display. Library read messages go to the active editor.
    /// </summary>
    private static DirectTrayWindow SpecWindow(string folder,string previousSpec,string previousGuid,bool edit,
        TrayInsertionPoint insertionPoint=TrayInsertionPoint.Middle,TrayGraphicsMode graphicsMode=TrayGraphicsMode.Detailed)
    {
        string libraryRoot=TrayFolderLibrary.Root;
        TrayFolderLibrary.EnsureLibraryDirectory(libraryRoot);
        var choices=TrayFolderLibrary.Read(libraryRoot,message=>
            Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage("\nCableTray library: "+message));
        var groups=choices.GroupBy(c=>c.Spec.Straight.Product.SeriesId)
            .ToDictionary(g=>g.Key,g=>(IReadOnlyList<DirectTraySpecChoice>)g.ToArray(),System.StringComparer.Ordinal);
        var series=groups.Keys.OrderBy(n=>n,System.StringComparer.CurrentCultureIgnoreCase).ToArray();
        // Maps the remembered spec name to its series. When no library entry has that name, the
        // remembered string itself is passed on as the series name.
        string selectedSeries=choices.FirstOrDefault(c=>c.Spec.Name==previousSpec)?.Spec.Straight.Product?.SeriesId??previousSpec;
        return new DirectTrayWindow(series,name=>groups[name],selectedSeries,previousGuid,edit,insertionPoint,null,
            OpenLibrary,false,graphicsMode,()=>
            {
                TrayFolderLibrary.InstallSuppliedModels(libraryRoot);
                return TrayFolderLibrary.Read(libraryRoot,message=>
                    Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage("\nCableTray library: "+message));
            });
    }

    public static void ConfigureSpec()
    {
        ManageLibrary();
    }

    /// <summary>
    /// Throws when the context behind a choice no longer matches the disk. The project folder is
    /// compared case-insensitively. Library products are checked only against their profile. Native
    /// project specs must have the same fingerprint of their .pspc and .pspx sheets as when they
    /// were chosen.
    /// </summary>
    private static void RequireFresh(Document doc,string folder,DirectTraySpecChoice choice)
    {
        if(!System.StringComparer.OrdinalIgnoreCase.Equals(RequireProject(doc),folder))
            throw new System.InvalidOperationException("The active Plant project changed. Start the CableTray action again.");
        if(choice.Spec.Straight.Product!=null)
        {
            choice.Spec.ValidateProfile(choice.Profile);
            return;
        }
        string sheets=System.IO.Path.Combine(folder,"Spec Sheets");
        if(ConfigurationResolver.FingerprintFiles(new[]{
               System.IO.Path.Combine(sheets,choice.Spec.Name+".pspc"),
               System.IO.Path.Combine(sheets,choice.Spec.Name+".pspx")})!=choice.Spec.Fingerprint)
            throw new System.InvalidOperationException("The selected spec changed while editing. Start again and review its current parts.");
    }

    /// <summary>
    /// Builds the fitting picker for one junction kind. Library products use the junctions from the
    /// saved snapshot. Native specs are read again from the project sheets and must still resolve
    /// to the same straight part, profile and fingerprint, otherwise the method throws.
    /// </summary>
    private static TrayJunctionWindow RoutingFittingWindow(Document doc,DirectTrayRoute active,TrayJunctionKind kind)
    {
        var spec=active.Spec??throw new System.InvalidOperationException("Choose a product series before routing fittings.");
        if(spec.Straight.Product!=null)
        {
            var library=TrayLibraryCatalog.Junctions(new DirectTraySpecChoice(active.Profile,spec,"saved product"),null)
                .Where(d=>d.Kind==kind).ToArray();
            if(library.Length==0)
                throw new System.InvalidOperationException($"The saved series has no compatible {kind}. Add an explicit fitting and its straight port sizes in Product library.");
            return new TrayJunctionWindow(library,kind,true);
        }
        string sheets=System.IO.Path.Combine(RequireProject(doc),"Spec Sheets");
        var inventory=NativeSpecInventory.Read(spec.Name,System.IO.Path.Combine(sheets,spec.Name+".pspc"),
            System.IO.Path.Combine(sheets,spec.Name+".pspx"),null,["Coupling","Elbow","Tee","Reducer"],true);
        var configuration=new DirectSpecConfigurationStore(RequireProject(doc)).Load(spec.Name);
        var current=DirectTraySpecCatalog.Resolve(inventory,configuration)
            .SingleOrDefault(c=>c.Spec.Straight.PartGuid==spec.Straight.PartGuid);
        if(current==null||current.Profile!=active.Profile||current.Spec.Fingerprint!=spec.Fingerprint)
            throw new System.InvalidOperationException("The active section or spec changed. Restart routing with the current spec.");
        var definitions=TrayJunctionCatalog.Resolve(inventory,current,configuration).Where(d=>d.Kind==kind).ToArray();
        if(definitions.Length==0)
            throw new System.InvalidOperationException($"This spec has no unambiguous compatible {kind} with an exact outlet/branch size.");
        return new TrayJunctionWindow(definitions,kind,true);
    }

    /// <summary>
    /// Interactive point loop used for routing. It returns at least two points, or null when the
    /// user cancels or input ends abnormally. Each pass runs a drag jig from the points accepted so
    /// far. Undo, Finish and Enter are handled as keywords, and invalid candidates are rejected
    /// with the jig's error message.
    /// </summary>
    private static List<Point3d>? PickPath(Document doc,IEnumerable<Point3d> seed,DirectTrayRoute template,int roll,
        TrayDisplayVector? firstDirection=null,DirectTrayRoute? context=null)
    {
        var points=seed.ToList();
        // Only built when continuing an existing assembly; the geometry of that context is passed
        // to every jig.
        var faces=context is null?null:TrayNetworkGeometry.Build(context);
        doc.Editor.WriteMessage(firstDirection.HasValue
            ?"\nThe branch follows the cursor. The first segment follows the tee port; later segments snap to the tray planes. Enter finishes; Undo removes the last point; Esc cancels the insertion."
            :"\nCable tray follows the cursor. The first segment sets the bearing; later segments snap to straight/45°/90° directions. Enter finishes; Undo removes the last point; Esc cancels all changes.");
        while(true)
        {
            // With no seed point the first click just sets the start. Branch drawing passes its
            // port point as the seed, so this prompt is skipped there.
            if(points.Count==0)
            {
                var start=doc.Editor.GetPoint("\nStart point: ");
                if(start.Status!=PromptStatus.OK)return null;
                points.Add(start.Value);
                continue;
            }
            using var jig=new TrayRouteDrawJig(template,points.Select(D).ToArray(),roll,firstDirection,faces,false,false,
                firstDirection.HasValue&&points.Count==1?(Matrix3d?)CurrentViewMatrix(doc):null);
            var result=doc.Editor.Drag(jig);
            string? keyword=jig.Keyword??(result.Status==PromptStatus.Keyword?result.StringResult:null);
            if(keyword=="Undo")
            {
                // With a forced first direction the seed point is the fitting port, so Undo must
                // not remove it. The loop keeps at least that point.
                if(points.Count==1&&firstDirection.HasValue)
                {
                    doc.Editor.WriteMessage("\nThe tee port stays fixed. Pick the first branch endpoint or press Esc to cancel.");
                    continue;
                }
                points.RemoveAt(points.Count-1);
                continue;
            }
            // Enter or Finish with fewer than two points does not end the loop. The user is
            // prompted again instead of getting a one-point route.
            if(keyword=="Finish"||jig.FinishRequested||result.Status==PromptStatus.None)
            {
                if(points.Count>=2)return points;
                continue;
            }
            if(result.Status!=PromptStatus.OK)
            {
                if(result.Status!=PromptStatus.Cancel)
                    doc.Editor.WriteMessage($"\nCableTray point input ended with status {result.Status}. No route was saved.");
                return null;
            }
            if(!jig.Valid)
            {
                doc.Editor.WriteMessage("\n"+(jig.Error??"Pick a distinct endpoint.")+" The last accepted route is retained; choose another point or Undo.");
                continue;
            }
            // Only a candidate the jig marked valid is appended, converted from physical units
            // into drawing coordinates.
            points.Add(P(jig.Candidate));
        }
    }

    /// <summary>
    /// D and P convert points between drawing coordinates and the physical tray units through
    /// TrayDrawingUnits. The vector overloads copy components without scaling, which suits
    /// direction vectors.
    /// </summary>
    private static TrayDisplayVector D(Point3d p)=>TrayDrawingUnits.ToPhysical(p);

    private static TrayDisplayVector D(Vector3d p)=>new TrayDisplayVector(p.X,p.Y,p.Z);

    private static Point3d P(TrayDisplayVector p)=>TrayDrawingUnits.ToDrawing(p);

    private static Vector3d V(TrayDisplayVector p)=>new Vector3d(p.X,p.Y,p.Z);

    /// <summary>
    /// Switches the graphics mode of the route and of every network run. Enter keeps the current
    /// mode, because it is set as the default keyword.
    /// </summary>
    private static DirectTrayRoute? ChangeGraphics(Document doc,DirectTrayRoute route)
    {
        var options=new PromptKeywordOptions("\nRoute graphics [Detailed/Lightweight]","Detailed Lightweight"){AllowNone=true};
        options.Keywords.Default=route.GraphicsMode.ToString();
        var result=doc.Editor.GetKeywords(options);
        if(result.Status!=PromptStatus.OK)return null;
        var mode=result.StringResult=="Lightweight"?TrayGraphicsMode.Lightweight:TrayGraphicsMode.Detailed;
        var changed=route with
        {
            GraphicsMode=mode,
            Network=route.Network is null?null:route.Network with
            {
                Runs=route.Network.Runs.Select(r=>r with{GraphicsMode=mode}).ToArray()
            }
        };
        // Geometry is built from the changed route before it is returned; the built result is not
        // kept.
        TrayNetworkGeometry.Build(changed);
        return changed;
    }

    public static void EnsureProductFolders()
    {
        TrayFolderLibrary.EnsureLibraryDirectory();
    }

    /// <summary>
    /// Opens the library management window after making sure the library folder exists. Going
    /// through Run applies the same licence and viewport checks as the drawing commands.
    /// </summary>
    public static void ManageLibrary()=>Run(doc=>
    {
        string root=TrayFolderLibrary.Root;
        TrayFolderLibrary.EnsureLibraryDirectory(root);
        Application.ShowModalWindow(new TrayLibraryWindow(root));
    });

    /// <summary>
    /// Lets the user drag a side branch, crossing, tee or cross along its main straight. One handle
    /// is created per position. Each handle's callback builds the moved route through
    /// TrayNetworkMath, and the loop repeats until the jig reports a valid result or the drag is
    /// cancelled.
    /// </summary>
    private static DirectTrayRoute? MoveConnection(Document doc,DirectTrayRoute root,Point3d? selectedPoint=null)
    {
        var network=TrayNetworkMath.GetNetwork(root);
        var handles=new List<TrayMoveHandle>();
        for(int b=0;b<(network.Branches?.Count??0);b++)
        {
            int index=b;
            var branch=network.Branches![b];
            // The handle slides along this main straight's X axis, so offsets are measured along
            // the run.
            var straight=DirectTrayMath.Plan(network.Runs[branch.MainRun]).Straights[branch.MainSegment];
            bool SameStation(TraySideBranch other)=>other.MainRun==branch.MainRun&&other.MainSegment==branch.MainSegment&&
                System.Math.Abs(other.Distance-branch.Distance)<=0.001;
            // Branches at the same run, segment and distance (within 0.001) share one handle. Only
            // the first of them adds it.
            if(network.Branches.Take(b).Any(SameStation))continue;
            // When an opposite-side branch sits at the same position, the pair is shown as a
            // crossing. Its handle is then placed on the main straight's centreline rather than at
            // one branch port.
            bool crossing=network.Branches.Any(other=>other.Side!=branch.Side&&SameStation(other));
            handles.Add(new TrayMoveHandle(crossing?$"Crossing {b+1}":$"Branch {b+1}",
                crossing?straight.Start+straight.X*branch.Distance:TrayNetworkMath.BranchPort(network,branch).Position,
                straight.X,offset=>TrayNetworkMath.SlideSideConnection(root,index,offset)));
        }
        for(int j=0;j<network.Junctions.Count;j++)
        {
            int index=j;
            var junction=network.Junctions[j];
            // Only tees and crosses get move handles; reducers stay fixed.
            if(junction.Definition.Kind is TrayJunctionKind.Tee or TrayJunctionKind.Cross)
                handles.Add(new TrayMoveHandle($"{junction.Definition.Kind} {j+1}",junction.Origin,junction.X,
                    offset=>TrayNetworkMath.MoveJunction(root,index,offset)));
        }
        if(handles.Count==0)throw new System.InvalidOperationException("This assembly has no Branch, Tee or Cross to move.");
        using var view=doc.Editor.GetCurrentView();
        using var jig=new TrayMoveDrawJig(root,handles,CurrentViewMatrix(doc),
            System.Math.Max(TrayDrawingUnits.Active.ToDrawing(10d),view.Height/50d));
        // A point already picked during selection chooses the handle directly. Otherwise a first
        // drag is used just to select one.
        if(selectedPoint.HasValue)jig.Select(selectedPoint.Value);
        else if(doc.Editor.Drag(jig).Status!=PromptStatus.OK||!jig.HasSelection)return null;
        jig.StartMove();
        while(true)
        {
            if(doc.Editor.Drag(jig).Status!=PromptStatus.OK)return null;
            if(jig.Valid)return jig.Result;
            doc.Editor.WriteMessage("\n"+(jig.Error??"The move is invalid.")+" Drag again, or Esc to cancel.");
        }
    }

    /// <summary>
    /// Applies a matrix to every geometric part of a route and leaves the other fields unchanged.
    /// Points pass through drawing coordinates and are transformed with translation. Directions are
    /// transformed as vectors, so they turn without moving. Network runs are transformed
    /// recursively, together with the junction frames and bend shapes.
    /// </summary>
    private static DirectTrayRoute TransformRoute(DirectTrayRoute route,Matrix3d matrix)
    {
        TrayDisplayVector MovePoint(TrayDisplayVector p)=>D(P(p).TransformBy(matrix));
        TrayDisplayVector TurnVector(TrayDisplayVector p)=>D(V(p).TransformBy(matrix));
        return route with
        {
            Vertices=route.Vertices.Select(MovePoint).ToArray(),
            InitialOpening=TurnVector(route.InitialOpening),
            Network=route.Network is null?null:route.Network with
            {
                Runs=route.Network.Runs.Select(r=>TransformRoute(r,matrix)).ToArray(),
                Junctions=route.Network.Junctions.Select(j=>j with
                    {Origin=MovePoint(j.Origin),X=TurnVector(j.X),Y=TurnVector(j.Y),Z=TurnVector(j.Z)}).ToArray(),
                Bends=route.Network.Bends?.Select(b=>b with
                {
                    Shape=b.Shape with
                    {
                        Origin=MovePoint(b.Shape.Origin),X=TurnVector(b.Shape.X),
                        Y=TurnVector(b.Shape.Y),Normal=TurnVector(b.Shape.Normal)
                    }
                }).ToArray()
            }
        };
    }

    /// <summary>
    /// Validates the edited block-space route, rechecks every spec it uses, and then replaces the
    /// block's stored route in one transaction. Single routes are checked by planning them and
    /// networks through Validate, so invalid geometry throws before anything is written.
    /// </summary>
    private static void SaveRoute(Document doc,ObjectId id,DirectTrayRoute route)
    {
        if(route.Network is null)DirectTrayMath.Plan(route);
        else TrayNetworkMath.Validate(route);
        string folder=RequireProject(doc);
        // Collects the spec choices from every leaf run, junction port and bend. Entries with the
        // same spec name and fingerprint are checked only once.
        var choices=TrayNetworkMath.Leaves(route).Where(r=>r.Spec!=null)
            .Select(r=>new DirectTraySpecChoice(r.Profile,r.Spec,"saved route"))
            .Concat(TrayNetworkMath.GetNetwork(route).Junctions.SelectMany(j=>j.Ports)
                .Select(p=>new DirectTraySpecChoice(p.Profile,p.Spec,"saved fitting port")))
            .Concat((TrayNetworkMath.GetNetwork(route).Bends??System.Array.Empty<TrayNetworkBend>())
                .Select(b=>new DirectTraySpecChoice(b.Profile,b.Spec,"saved bend")))
            .DistinctBy(c=>(c.Spec.Name,c.Spec.Fingerprint));
        foreach(var choice in choices)RequireFresh(doc,folder,choice);
        using var tx=doc.Database.TransactionManager.StartTransaction();
        var block=(BlockReference)tx.GetObject(id,OpenMode.ForRead);
        DirectTrayStore.Replace(tx,doc.Database,block,route);
        tx.Commit();
        doc.Editor.Regen();
        doc.Editor.WriteMessage("\nConnected cable tray updated. BOM reflects the actual straight lengths and separate fitting quantities.");
    }

    /// <summary>
    /// Keyword menu for connected assemblies. Length is shown as Extend and is also the Enter
    /// default. A quick action skips the prompt. Cancel and any other unmatched keyword give null,
    /// so nothing is saved.
    /// </summary>
    private static void EditNetwork(Document doc,ObjectId id,DirectTrayRoute route,Matrix3d transform,string? quickAction=null)
    {
        RequireProject(doc);
        var options=new PromptKeywordOptions("\nEdit connected cable tray"){AppendKeywordsToMessage=true,AllowNone=true};
        options.Keywords.Add("Length","Extend","Extend");
        foreach(var keyword in new[]{"Move","Branch","EditBranch","DeleteBranch","Profile","Joints","Graphics","Size","Tee","Cross","Reducer","Continue","Cancel"})
            options.Keywords.Add(keyword);
        options.Keywords.Default="Length";
        var result=quickAction==null?doc.Editor.GetKeywords(options):null;
        // Only OK and None (Enter) continue; Esc and other statuses leave the assembly unchanged.
        if(result!=null&&result.Status is not (PromptStatus.None or PromptStatus.OK))return;
        var world=TransformRoute(route,transform);
        DirectTrayRoute? edited=(quickAction??(result!.Status==PromptStatus.None?"Length":result.StringResult)) switch
        {
            "Length"=>ResizeStraight(doc,world,null),
            "Move"=>MoveConnection(doc,world,null),
            "Size"=>ResizeNetworkHeight(doc,world),
            "Tee"=>InsertJunction(doc,world,TrayJunctionKind.Tee),
            "Cross"=>InsertJunction(doc,world,TrayJunctionKind.Cross),
            "Reducer"=>InsertJunction(doc,world,TrayJunctionKind.Reducer),
            "Continue"=>DrawOpenBranch(doc,world,null),
            "Branch"=>InsertStockBranch(doc,world),
            "EditBranch"=>EditStockBranch(doc,world,false),
            "DeleteBranch"=>EditStockBranch(doc,world,true),
            "Profile"=>ChangeStockProfile(doc,world),
            "Joints"=>ChangeCornerJoints(doc,world),
            "Graphics"=>ChangeGraphics(doc,world),
            _=>null
        };
        if(edited!=null)SaveRoute(doc,id,TransformRoute(edited,transform.Inverse()));
    }

    /// <summary>
    /// Changes the height of a whole connected assembly of native spec runs. Library products are
    /// handed to ResizeLibraryHeight. The user chooses a height among straights in the first run's
    /// spec that have the same width, thickness and family flags. Each run and fitting is then
    /// remapped to exactly one part at that height.
    /// </summary>
    private static DirectTrayRoute? ResizeNetworkHeight(Document doc,DirectTrayRoute root)
    {
        string folder=RequireProject(doc);
        var network=TrayNetworkMath.GetNetwork(root);
        var first=network.Runs[0];
        if(first.Spec?.Straight.Product!=null)return ResizeLibraryHeight(doc,root);
        if(network.Runs.Any(r=>r.Spec==null))
            throw new System.InvalidOperationException("Every assembly run must be bound to an exact project spec before changing its height.");
        string sheets=System.IO.Path.Combine(folder,"Spec Sheets");
        var inventory=NativeSpecInventory.Read(first.Spec.Name,System.IO.Path.Combine(sheets,first.Spec.Name+".pspc"),
            System.IO.Path.Combine(sheets,first.Spec.Name+".pspx"),null,["Coupling","Elbow","Tee","Reducer"],true);
        var legacyChoices=DirectTraySpecCatalog.Resolve(inventory,new DirectSpecConfigurationStore(folder).Load(first.Spec.Name))
            .Where(c=>c.Profile.WidthMm==first.Profile.WidthMm&&c.Profile.ThicknessMm==first.Profile.ThicknessMm&&
                c.Profile.Open==first.Profile.Open&&c.Profile.Closed==first.Profile.Closed&&c.Profile.Basket==first.Profile.Basket)
            .ToArray();
        // The window lists only the filtered choices of the first run's spec. The flags passed
        // here differ from the routing window's.
        var window=new DirectTrayWindow(["Existing drawing products"],_=>legacyChoices,"Existing drawing products",
            first.Spec.Straight.PartGuid,false,root.InsertionPoint,null,null,true,TrayGraphicsMode.Detailed,null);
        if(Application.ShowModalWindow(window)!=true)return null;
        var selected=window.SelectedChoice;
        // The pick may change only the height. Any other difference from the first run's spec,
        // width or family makes the method throw before anything is remapped.
        if(selected.Spec.Name!=first.Spec.Name||selected.Profile.WidthMm!=first.Profile.WidthMm||
           selected.Profile.ThicknessMm!=first.Profile.ThicknessMm||selected.Profile.Open!=first.Profile.Open||
           selected.Profile.Closed!=first.Profile.Closed||selected.Profile.Basket!=first.Profile.Basket)
            throw new System.InvalidOperationException("For a connected assembly, select the same spec, main width and physical family with the required height. Branch and reducer widths are preserved.");
        double height=selected.Profile.HeightMm;
        var inventories=new Dictionary<string,SpecInventory>(System.StringComparer.OrdinalIgnoreCase);
        var configurations=new Dictionary<string,DirectSpecConfiguration>(System.StringComparer.OrdinalIgnoreCase);
        var catalogs=new Dictionary<string,IReadOnlyList<DirectTraySpecChoice>>(System.StringComparer.OrdinalIgnoreCase);
        // Reads each distinct spec used by the runs once, so the fitting lookups below can reuse
        // its inventory and configuration.
        foreach(var spec in network.Runs.Select(r=>r.Spec).DistinctBy(s=>s.Name))
        {
            string specSheets=System.IO.Path.Combine(folder,"Spec Sheets");
            var specInventory=NativeSpecInventory.Read(spec.Name,System.IO.Path.Combine(specSheets,spec.Name+".pspc"),
                System.IO.Path.Combine(specSheets,spec.Name+".pspx"),null,["Coupling","Elbow","Tee","Reducer"],true);
            var configuration=new DirectSpecConfigurationStore(folder).Load(spec.Name);
            inventories.Add(spec.Name,specInventory);
            configurations.Add(spec.Name,configuration);
            catalogs.Add(spec.Name,DirectTraySpecCatalog.Resolve(specInventory,configuration));
        }
        // Finds the single straight of a spec at the new height that keeps the profile's width,
        // thickness, family flags and material. Zero or several matches throw, because a guess
        // could change the physical part.
        DirectTraySpecChoice Exact(TrayProfile profile,DirectTraySpec spec)
        {
            var matches=catalogs[spec.Name].Where(c=>c.Profile.HeightMm==height&&c.Profile.WidthMm==profile.WidthMm&&
                c.Profile.ThicknessMm==profile.ThicknessMm&&c.Profile.Open==profile.Open&&c.Profile.Closed==profile.Closed&&
                c.Profile.Basket==profile.Basket&&c.Spec.Straight.Material==spec.Straight.Material).ToArray();
            if(matches.Length!=1)
                throw new System.InvalidOperationException($"Height {height:G} mm needs exactly one compatible {profile.WidthMm:G} mm straight in spec '{spec.Name}'; found {matches.Length}. Review its configuration and exact part identities.");
            return matches[0];
        }
        var resized=TrayAssemblyEditMath.Height(root,height,(profile,spec)=>
        {
            var match=Exact(profile,spec);
            return (match.Profile,match.Spec);
        },old=>
        {
            var inlet=Exact(old.InletProfile,old.InletSpec);
            var outlet=Exact(old.OutletProfile,old.OutletSpec);
            var branch=old.BranchProfile==null?null:Exact(old.BranchProfile,old.BranchSpec);
            var definitions=TrayJunctionCatalog.Resolve(inventories[old.Part.Spec],inlet,configurations[old.Part.Spec])
                .Where(d=>d.Kind==old.Kind&&d.OutletSpec.Straight.PartGuid==outlet.Spec.Straight.PartGuid&&
                    d.BranchSpec?.Straight.PartGuid==branch?.Spec.Straight.PartGuid&&d.Part.Material==old.Part.Material&&
                    d.MainHalfLength==old.MainHalfLength&&d.BranchReach==old.BranchReach&&d.Length==old.Length&&
                    d.Offset==old.Offset&&d.Radius==old.Radius&&d.Collar==old.Collar).ToArray();
            if(definitions.Length!=1)
                throw new System.InvalidOperationException($"Height {height:G} mm needs exactly one {old.Kind} matching the existing widths, port positions and physical takeouts; found {definitions.Length}. The assembly was not changed.");
            return definitions[0];
        });
        doc.Editor.WriteMessage("\nAssembly height changed using exact spec parts. Physical centrelines and fitting port positions stay fixed; section reference datums follow the new height.");
        return resized;
    }

    /// <summary>
    /// Height change for assemblies bound to library product snapshots. It follows the same rules
    /// as the native version but draws every candidate from the first run's saved snapshot, and
    /// matches straights with Matches instead of part GUIDs.
    /// </summary>
    private static DirectTrayRoute? ResizeLibraryHeight(Document doc,DirectTrayRoute root)
    {
        var network=TrayNetworkMath.GetNetwork(root);
        var first=network.Runs[0];
        var spec=first.Spec;
        var catalog=TrayLibraryCatalog.Resolve(spec.LibraryProducts??System.Array.Empty<TrayProductSnapshot>());
        var candidates=catalog.Where(c=>c.Profile.WidthMm==first.Profile.WidthMm&&c.Profile.ThicknessMm==first.Profile.ThicknessMm&&
            c.Profile.Open==first.Profile.Open&&c.Profile.Closed==first.Profile.Closed&&c.Profile.Basket==first.Profile.Basket).ToArray();
        var window=new DirectTrayWindow([spec.Name],_=>candidates,spec.Name,spec.Straight.Identity,false,
            root.InsertionPoint,null,null,true,TrayGraphicsMode.Detailed,null);
        if(Application.ShowModalWindow(window)!=true)return null;
        double height=window.SelectedChoice.Profile.HeightMm;
        DirectTraySpecChoice Exact(TrayProfile profile,DirectTraySpec old)
        {
            var matches=catalog.Where(c=>c.Profile.HeightMm==height&&c.Profile.WidthMm==profile.WidthMm&&
                c.Profile.ThicknessMm==profile.ThicknessMm&&c.Profile.Open==profile.Open&&c.Profile.Closed==profile.Closed&&
                c.Profile.Basket==profile.Basket&&c.Spec.Straight.Material==old.Straight.Material).ToArray();
            if(matches.Length!=1)
                throw new System.IO.InvalidDataException($"Height {height:G} needs exactly one compatible {profile.WidthMm:G} mm straight; found {matches.Length}. No assembly changes were saved.");
            return matches[0];
        }
        return TrayAssemblyEditMath.Height(root,height,(profile,old)=>
        {
            var match=Exact(profile,old);
            return (match.Profile,match.Spec);
        },old=>
        {
            var inlet=Exact(old.InletProfile,old.InletSpec);
            var outlet=Exact(old.OutletProfile,old.OutletSpec);
            var branch=old.BranchProfile==null?null:Exact(old.BranchProfile,old.BranchSpec);
            // A missing branch on the old fitting requires a candidate without a branch. A present
            // branch requires a candidate whose branch straight matches the remapped one.
            var definitions=TrayLibraryCatalog.Junctions(inlet,null)
                .Where(d=>d.Kind==old.Kind&&d.OutletSpec.Straight.Matches(outlet.Spec.Straight)&&
                    (branch==null?d.BranchSpec==null:d.BranchSpec!=null&&d.BranchSpec.Straight.Matches(branch.Spec.Straight))&&
                    d.Part.Material==old.Part.Material&&d.MainHalfLength==old.MainHalfLength&&d.BranchReach==old.BranchReach&&
                    d.Length==old.Length&&d.Offset==old.Offset&&d.Radius==old.Radius&&d.Collar==old.Collar).ToArray();
            if(definitions.Length!=1)
                throw new System.IO.InvalidDataException($"Height {height:G} needs one {old.Kind} preserving all port positions; found {definitions.Length}. No assembly changes were saved.");
            return definitions[0];
        });
    }

    /// <summary>
    /// Finds the straight nearest to a screen pick. Every straight is projected into view
    /// coordinates and compared by 2D distance from the pick to the segment. For a segment from
    /// (0,0) to (10,0) and a pick at (4,3), t is 0.4 and the squared distance is 9. The result's
    /// Distance is 0.4 times the straight's physical length.
    /// </summary>
    private static StraightPick? PickStraight(Document doc,DirectTrayRoute route,string message,Point3d? selectedPoint=null)
    {
        Point3d grab;
        if(selectedPoint.HasValue)grab=selectedPoint.Value;
        else
        {
            var picked=doc.Editor.GetPoint(message);
            if(picked.Status!=PromptStatus.OK)return null;
            grab=picked.Value;
        }
        var toView=CurrentViewMatrix(doc);
        var target=grab.TransformBy(toView);
        var leaves=TrayNetworkMath.Leaves(route);
        StraightPick? best=null;
        double bestDistance=double.PositiveInfinity;
        for(int run=0;run<leaves.Count;run++)
        {
            var straights=DirectTrayMath.Plan(leaves[run]).Straights;
            for(int segment=0;segment<straights.Count;segment++)
            {
                var straight=straights[segment];
                var start=P(straight.Start).TransformBy(toView);
                var end=P(straight.Start+straight.X*straight.Length).TransformBy(toView);
                double dx=end.X-start.X;
                double dy=end.Y-start.Y;
                double lengthSquared=dx*dx+dy*dy;
                // A straight seen almost end-on has no usable screen length and is skipped. When
                // every straight is skipped the method throws.
                if(lengthSquared<1e-08)continue;
                // t is clamped to 0 to 1, so a pick beyond either end measures to that endpoint
                // and gives a distance of zero or the full length.
                double t=System.Math.Clamp(((target.X-start.X)*dx+(target.Y-start.Y)*dy)/lengthSquared,0d,1d);
                double offsetX=target.X-start.X-t*dx;
                double offsetY=target.Y-start.Y-t*dy;
                double distance=offsetX*offsetX+offsetY*offsetY;
                if(distance<bestDistance)
                {
                    bestDistance=distance;
                    best=new StraightPick(run,segment,t*straight.Length,grab,toView);
                }
            }
        }
        return best??throw new System.InvalidOperationException("Change the view so the straight run is visible along its length, then pick it again.");
    }

    /// <summary>
    /// Returns a world-to-view matrix. The view frame is built on the view direction, moved to the
    /// target and turned by the view twist, then inverted. The X and Y of transformed points are
    /// screen-plane coordinates. Perspective views throw because this mapping assumes a parallel
    /// projection.
    /// </summary>
    private static Matrix3d CurrentViewMatrix(Document doc)
    {
        using var view=doc.Editor.GetCurrentView();
        if(view.PerspectiveEnabled)
            throw new System.InvalidOperationException("Use a parallel model view to pick or drag a measured straight run or continue along a fitting outlet.");
        var toWorld=Matrix3d.Displacement(view.Target-Point3d.Origin)*Matrix3d.PlaneToWorld(view.ViewDirection);
        toWorld=Matrix3d.Rotation(-view.ViewTwist,view.ViewDirection,view.Target)*toWorld;
        return toWorld.Inverse();
    }

    private static DirectTrayRoute? InsertJunction(Document doc,DirectTrayRoute root,TrayJunctionKind kind)
    {
        // When every run uses overlapping stock straights, Tee becomes a stock side Branch, and
        // Cross is rejected in favour of two opposite Branch insertions.
        if(kind==TrayJunctionKind.Tee&&TrayNetworkMath.Leaves(root).All(r=>r.Spec?.StraightOverlap??false))
            return InsertStockBranch(doc,root);
        if(kind==TrayJunctionKind.Cross&&TrayNetworkMath.Leaves(root).All(r=>r.Spec?.StraightOverlap??false))
            throw new System.InvalidOperationException("Use Branch twice on opposite sides of the main basket. Set the same distance for an aligned crossing, or different distances for offset branches.");
        var pick=PickStraight(doc,root,kind switch
        {
            TrayJunctionKind.Tee=>"\nPick the tee centre on a straight run: ",
            TrayJunctionKind.Cross=>"\nPick the four-way cross centre on a straight run: ",
            _=>"\nPick the reducer inlet on a straight run: "
        });
        if(pick is null)return null;
        var run=TrayNetworkMath.Leaves(root)[pick.Run];
        if(run.Spec is null)
            throw new System.InvalidOperationException("Choose a product series for this route in Edit before inserting a fitting.");
        string folder=RequireProject(doc);
        var choice=new DirectTraySpecChoice(run.Profile,run.Spec,"saved section");
        TrayJunctionDefinition[] definitions;
        // Library products take their fittings from the snapshot. Native specs are resolved again
        // from the project sheets, and the saved straight must still match exactly.
        if(run.Spec.Straight.Product!=null)
            definitions=TrayLibraryCatalog.Junctions(choice,null).Where(d=>d.Kind==kind).ToArray();
        else
        {
            string sheets=System.IO.Path.Combine(folder,"Spec Sheets");
            var inventory=NativeSpecInventory.Read(run.Spec.Name,System.IO.Path.Combine(sheets,run.Spec.Name+".pspc"),
                System.IO.Path.Combine(sheets,run.Spec.Name+".pspx"),null,["Coupling","Elbow","Tee","Reducer"],true);
            var configuration=new DirectSpecConfigurationStore(folder).Load(run.Spec.Name);
            choice=DirectTraySpecCatalog.Resolve(inventory,configuration)
                .SingleOrDefault(c=>c.Spec.Straight.PartGuid==run.Spec.Straight.PartGuid)
                ??throw new System.InvalidOperationException("The saved native part is unavailable. Review its spec.");
            if(choice.Profile!=run.Profile||choice.Spec.Straight!=run.Spec.Straight)
                throw new System.InvalidOperationException("The saved native part changed. Review and rebind it before insertion.");
            definitions=TrayJunctionCatalog.Resolve(inventory,choice,configuration).Where(d=>d.Kind==kind).ToArray();
        }
        if(definitions.Length==0)
            throw new System.InvalidOperationException("This product snapshot has no verified "+kind.ToString().ToLowerInvariant()+" for the picked section and an exact matching downstream/branch straight size.");
        var window=new TrayJunctionWindow(definitions,kind,false);
        if(Application.ShowModalWindow(window)!=true)return null;
        bool branching=kind is TrayJunctionKind.Tee or TrayJunctionKind.Cross;
        // Tees and crosses split the run and add a side port. A reducer only changes the section
        // downstream of the picked distance.
        var inserted=branching
            ?TrayNetworkMath.InsertTee(root,pick.Run,pick.Segment,pick.Distance,window.SelectedDefinition,window.Side)
            :TrayNetworkMath.InsertReducer(root,pick.Run,pick.Segment,pick.Distance,window.SelectedDefinition);
        if(branching)
        {
            var options=new PromptKeywordOptions("\nDraw the new branch now"){AppendKeywordsToMessage=true,AllowNone=true};
            options.Keywords.Add("Yes");
            options.Keywords.Add("No");
            options.Keywords.Default="Yes";
            var answer=doc.Editor.GetKeywords(options);
            if(answer.Status is not (PromptStatus.None or PromptStatus.OK))return null;
            if(answer.Status==PromptStatus.None||answer.StringResult=="Yes")
            {
                // The code takes the last junction in the network as the one just inserted and
                // draws from its branch port. Cancelling the branch drawing cancels the whole
                // insertion.
                inserted=DrawBranch(doc,inserted,inserted.Network.Junctions.Count-1);
                if(inserted is null)return null;
            }
        }
        // Checked again after all the prompts, so a spec changed during the dialogs stops the
        // insertion.
        RequireFresh(doc,folder,choice);
        return inserted;
    }

    /// <summary>
    /// Adds a side branch to a stock straight. The branch window proposes the branch route. Its
    /// start is converted to a reference point, and the user draws the rest with the first segment
    /// locked to the branch direction and the root passed as context.
    /// </summary>
    private static DirectTrayRoute? InsertStockBranch(Document doc,DirectTrayRoute root)
    {
        var pick=PickStraight(doc,root,"\nPick the Branch centre on the main straight: ");
        if(pick is null)return null;
        if(TrayNetworkMath.Leaves(root)[pick.Run].Spec?.SupportsSideBranch!=true)
            throw new System.InvalidOperationException("Branch requires an explicit open sheet-tray, cable ladder or stock basket product. Use Tee to insert an available manufacturer fitting.");
        var window=new TrayBranchWindow(root,pick.Run,pick.Segment,pick.Distance,null);
        if(Application.ShowModalWindow(window)!=true)return null;
        var branch=window.Branch;
        var first=DirectTrayMath.Plan(branch).Straights[0];
        var template=branch with{Vertices=System.Array.Empty<TrayDisplayVector>(),InsertionPoint=root.InsertionPoint};
        var start=TrayInsertionMath.PointToReference(branch.Profile,branch.Vertices[0],first.X,first.Z,root.InsertionPoint);
        var drawn=PickRoutingRoute(doc,[P(start)],template,0,first.X,root,null,null);
        if(drawn is null)return null;
        return TrayNetworkMath.InsertSideBranch(root,pick.Run,pick.Segment,window.Distance,window.Side,drawn);
    }

    /// <summary>
    /// Lists the side branches with their run, straight, distance, side and article. It then either
    /// deletes the chosen one or opens the branch window on it. Enter picks branch 1, and the
    /// integer prompt limits input to the existing branch numbers.
    /// </summary>
    private static DirectTrayRoute? EditStockBranch(Document doc,DirectTrayRoute root,bool delete)
    {
        var network=TrayNetworkMath.GetNetwork(root);
        var branches=network.Branches??System.Array.Empty<TraySideBranch>();
        if(branches.Count==0)
            throw new System.InvalidOperationException("This assembly has no side Branch connections. Use Branch to add one.");
        for(int i=0;i<branches.Count;i++)
        {
            var branch=branches[i];
            doc.Editor.WriteMessage($"\n  Branch {i+1}: main run {branch.MainRun+1}, straight {branch.MainSegment+1}, distance {TrayDrawingUnits.Active.ToDrawing(branch.Distance):G} {TrayDrawingUnits.Active.Symbol}, {(branch.Side==1?"left":"right")}, item {network.Runs[branch.BranchRun].Spec.Straight.Article}");
        }
        var options=new PromptIntegerOptions("\nBranch number"){DefaultValue=1,AllowNone=true,LowerLimit=1,UpperLimit=branches.Count};
        var number=doc.Editor.GetInteger(options);
        if(number.Status is not (PromptStatus.None or PromptStatus.OK))return null;
        int index=number.Status==PromptStatus.None?0:number.Value-1;
        var selected=branches[index];
        if(delete)return TrayNetworkMath.DeleteSideBranch(root,index);
        var window=new TrayBranchWindow(root,selected.MainRun,selected.MainSegment,selected.Distance,index);
        if(Application.ShowModalWindow(window)!=true)return null;
        return window.Proposed;
    }

    /// <summary>
    /// Changes the profile of one stock run chosen by picking it. The choices come from the run's
    /// saved library snapshot, and the changed network is validated before it is returned.
    /// </summary>
    private static DirectTrayRoute? ChangeStockProfile(Document doc,DirectTrayRoute root)
    {
        var pick=PickStraight(doc,root,"\nPick the stock run to change profile: ");
        if(pick is null)return null;
        var run=TrayNetworkMath.GetNetwork(root).Runs[pick.Run];
        if(run.Spec?.SupportsSideBranch!=true)
            throw new System.InvalidOperationException("Profile applies to explicit open sheet-tray, cable ladder or stock basket runs. Use Size for other fitting-based assemblies.");
        var choices=TrayLibraryCatalog.Resolve(run.Spec.LibraryProducts);
        var window=new DirectTrayWindow([run.Spec.Name],_=>choices,run.Spec.Name,run.Spec.Straight.Identity,true,
            run.InsertionPoint,null,null,false,TrayGraphicsMode.Detailed,null);
        if(Application.ShowModalWindow(window)!=true)return null;
        var changed=TrayNetworkMath.ChangeStockProfile(root,pick.Run,window.SelectedChoice.Profile,window.SelectedChoice.Spec);
        TrayNetworkMath.Validate(changed);
        return changed;
    }

    /// <summary>
    /// Sets mitred or overlapped corners on the root and on every network run whose spec uses
    /// overlapping straights. Other runs keep their joint setting.
    /// </summary>
    private static DirectTrayRoute? ChangeCornerJoints(Document doc,DirectTrayRoute root)
    {
        var options=new PromptKeywordOptions("\nStock basket corner joints"){AppendKeywordsToMessage=true};
        options.Keywords.Add("Miter");
        options.Keywords.Add("Overlap");
        var result=doc.Editor.GetKeywords(options);
        if(result.Status!=PromptStatus.OK)return null;
        var joint=result.StringResult=="Miter"?TrayCornerJoint.Miter:TrayCornerJoint.Overlap;
        DirectTrayRoute Apply(DirectTrayRoute r)=>(r.Spec?.StraightOverlap??false)?r with{CornerJoint=joint}:r;
        var changed=Apply(root);
        var network=root.Network;
        if(network!=null)
            changed=changed with{Network=network with{Runs=network.Runs.Select(Apply).ToArray()}};
        return changed;
    }

    /// <summary>
    /// Draws the branch leaving the port named S3 of the given junction. Single throws unless
    /// exactly one port has that name. The new route copies the port's profile, spec and opening
    /// and starts at the port's reference point.
    /// </summary>
    private static DirectTrayRoute? DrawBranch(Document doc,DirectTrayRoute root,int index)
    {
        var port=root.Network.Junctions[index].Ports.Single(p=>p.Name=="S3");
        var template=new DirectTrayRoute(System.Array.Empty<TrayDisplayVector>(),port.Profile,
            port.Spec.Bends.FirstOrDefault()?.Radius??300d,port.Opening,"","","",port.Spec,null,
            root.InsertionPoint,TrayCornerJoint.Overlap,root.GraphicsMode);
        var start=TrayInsertionMath.PointToReference(port.Profile,port.Position,port.Direction,port.Opening,template.InsertionPoint);
        return PickRoutingRoute(doc,[P(start)],template,0,port.Direction,null,root,null);
    }

    /// <summary>
    /// Continues drawing from an open end that is bound to a product. Ends are listed with their
    /// coordinates and picked in a jig, or chosen by number on request. The spec is rechecked
    /// before and after drawing. The new route is returned with initialFitting passed to
    /// PickRoutingRoute.
    /// </summary>
    private static DirectTrayRoute? DrawOpenBranch(Document doc,DirectTrayRoute root,string? initialFitting=null)
    {
        string folder=RequireProject(doc);
        var ends=TrayOpenEndMath.OpenEnds(root).Where(p=>p.Template.Spec!=null).ToArray();
        if(ends.Length==0)
            throw new System.InvalidOperationException("There are no open product-bound cable tray ends in this assembly.");
        doc.Editor.WriteMessage("\nContinue from an open end (coordinates are physical section centres in drawing coordinates):");
        for(int i=0;i<ends.Length;i++)
        {
            var openEnd=ends[i];
            var position=P(openEnd.Position);
            string label=openEnd.RunIndex>=0
                ?$"run {openEnd.RunIndex+1} {openEnd.Name}"
                :openEnd.BendIndex>=0
                    ?$"bend {openEnd.BendIndex+1} port {openEnd.Name}"
                    :$"fitting {openEnd.JunctionIndex+1} port {openEnd.Name}";
            doc.Editor.WriteMessage(System.FormattableString.Invariant(
                $"\n  {i+1}: {label}, ({position.X:0.######}, {position.Y:0.######}, {position.Z:0.######}) {TrayDrawingUnits.Active.Symbol}, {openEnd.Template.Profile.WidthMm:G} x {openEnd.Template.Profile.HeightMm:G} mm, {openEnd.Template.Spec.Name}"));
        }
        using var view=doc.Editor.GetCurrentView();
        // Port pick size in physical units is the larger of 10 and one thirty-fifth of the view
        // height; the jig receives it in that form.
        var jig=new TrayPortDrawJig(ends,CurrentViewMatrix(doc),
            System.Math.Max(10d,TrayDrawingUnits.Active.ToPhysical(view.Height)/35d));
        var result=doc.Editor.Drag(jig);
        int index;
        if(jig.NumberRequested)
        {
            var options=new PromptIntegerOptions("\nOpen end number"){AllowNone=true,DefaultValue=1,LowerLimit=1,UpperLimit=ends.Length};
            var number=doc.Editor.GetInteger(options);
            if(number.Status is not (PromptStatus.None or PromptStatus.OK))return null;
            // Enter selects open end 1; the integer prompt limits input to the listed ends.
            index=number.Status==PromptStatus.None?0:number.Value-1;
        }
        else
        {
            if(result.Status!=PromptStatus.OK||!jig.HasSelection)return null;
            index=jig.SelectedIndex;
        }
        var chosenEnd=ends[index];
        // The template keeps the end's product and settings. The network is dropped and the
        // opening reset to the end's own, so the new route starts there.
        var template=chosenEnd.Template with{Vertices=System.Array.Empty<TrayDisplayVector>(),Network=null,InitialOpening=chosenEnd.Opening};
        var choice=new DirectTraySpecChoice(template.Profile,template.Spec,"continued end");
        RequireFresh(doc,folder,choice);
        var start=TrayInsertionMath.PointToReference(template.Profile,chosenEnd.Position,chosenEnd.Direction,chosenEnd.Opening,template.InsertionPoint);
        var drawn=PickRoutingRoute(doc,[P(start)],template,0,chosenEnd.Direction,null,root,initialFitting);
        if(drawn is null)return null;
        RequireFresh(doc,folder,choice);
        return drawn;
    }

    /// <summary>
    /// Moves the reference corner nearest to a pick and rebuilds the centreline with roll 0. Used
    /// by the Corner quick action on routes without a network.
    /// </summary>
    private static DirectTrayRoute? MoveReferenceCorner(Document doc,DirectTrayRoute route)
    {
        var reference=TrayInsertionMath.ToReference(route).Select(P).ToList();
        var pick=doc.Editor.GetPoint("\nPick near the route endpoint or reference corner to move: ");
        if(pick.Status!=PromptStatus.OK)return null;
        int index=Enumerable.Range(0,reference.Count).MinBy(i=>reference[i].DistanceTo(pick.Value));
        var moved=doc.Editor.GetPoint(new PromptPointOptions("\nNew reference corner position: ")
            {UseBasePoint=true,BasePoint=reference[index]});
        if(moved.Status!=PromptStatus.OK)return null;
        reference[index]=moved.Value;
        return TrayInsertionMath.ToCenterline(route,reference.Select(D).ToArray(),0);
    }

    /// <summary>
    /// Queues the library command on the active document. The trailing space submits it like Enter
    /// once the current command has finished.
    /// </summary>
    internal static void OpenLibrary()=>
        Application.DocumentManager.MdiActiveDocument?.SendStringToExecute("GARMEVIA_CABLETRAY_LIBRARY ",true,false,false);
}
