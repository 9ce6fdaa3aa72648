/*
 * Places the catalog part named by a preview request into the active Plant 3D drawing as a custom
 * inline piping fitting, but only after checking that it still matches what the preview showed.
 * PlaceAsync checks the drawing and project, then runs inside the command context and checks them
 * again along with the license and the drawing's registration. It then calls Place and turns any
 * captured exception into an InvalidOperationException after the await. Place prompts for a point
 * and an angle, confirms the block DWG and catalog are unchanged, and copies the symbol in through
 * CopySymbol. It compares Plant's ports with the displayed ones, then orients the asset and adds
 * it through PipingObjectAdder in one transaction.
 */
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ProcessPower.PlantInstance;
using Autodesk.ProcessPower.PartsRepository;
using Autodesk.ProcessPower.PnP3dObjects;
using Autodesk.ProcessPower.ProjectManager;
using Guid = System.Guid;
using Port = Autodesk.ProcessPower.PnP3dObjects.Port;
using Plant3DToolkit.Licensing;
using SpecEditorNativeBridge;
using SpecEditorPreview.Protocol;

namespace Plant3DSpecEditorPreview;

internal static class PreviewPartPlacement
{
    /// <summary>
    /// The checks run twice, before scheduling and again inside the command context, because the
    /// active drawing or project can change while the work waits to run; the lambda does all its
    /// work synchronously and returns a completed task.
    /// </summary>
    internal static async Task<string> PlaceAsync(
        NativePreviewRequest request,
        NativePreviewResult displayed,
        CancellationToken token)
    {
        var documents = Application.DocumentManager;
        var document = documents.MdiActiveDocument
            ?? throw new InvalidOperationException("Open a Plant 3D model drawing first.");
        var project = PlantApplication.CurrentProject
            ?? throw new InvalidOperationException("Open a Plant project first.");
        // Placement prompts the user for input, so it is refused while the editor is busy with
        // another command.
        if (!document.Editor.IsQuiescent)
        {
            throw new InvalidOperationException(
                "Finish the active Plant command before placing the test part.");
        }
        string message = "";
        Exception? failure = null;
        await documents.ExecuteInCommandContextAsync(_ =>
        {
            try
            {
                token.ThrowIfCancellationRequested();
                // Comparing references catches a switch of drawing or project between the first
                // checks and the command context actually running.
                if (!ReferenceEquals(document, documents.MdiActiveDocument)
                    || !ReferenceEquals(project, PlantApplication.CurrentProject))
                {
                    throw new InvalidOperationException(
                        "The active project or drawing changed. Select Test in Plant 3D again.");
                }
                if (!FeatureLicenseGuard.EnsureLicensed(HostedNativeRenderer.WriteMessage))
                {
                    throw new InvalidOperationException(
                        "A valid toolkit license is required for placement.");
                }
                var piping = project.ProjectParts["Piping"];
                // Rejects read-only drawings, drawings not in model space, projects with no Piping
                // part, and drawings without a positive piping drawing id.
                if (document.IsReadOnly
                    || document.Database.CurrentSpaceId
                        != SymbolUtilityServices.GetBlockModelSpaceId(document.Database)
                    || piping is null
                    || piping.DataLinksManager.GetDrawingId(document.Database) <= 0)
                {
                    throw new InvalidOperationException(
                        "Open a writable model-space drawing registered in the current piping project.");
                }
                message = Place(document, request, displayed, token);
            }
            catch (Exception error)
            {
                // The exception is stored instead of thrown; after the await it is rethrown with
                // the same message and the original as the inner exception.
                failure = error;
            }
            return Task.CompletedTask;
        }, null);
        if (failure is not null)
        {
            throw new InvalidOperationException(failure.Message, failure);
        }
        return message;
    }

    /// <summary>
    /// Called by PlaceAsync from the command context; its order is resolve, prompt, recheck, verify
    /// sources, check class, then write everything in one transaction, so nothing reaches the
    /// database until every check has passed.
    /// </summary>
    internal static string Place(
        Document document,
        NativePreviewRequest request,
        NativePreviewResult displayed,
        CancellationToken token)
    {
        var resolved = CatalogPartResolver.Resolve(request);
        using var prototype = resolved.Part;
        // A ValveBody prototype is placed under the Valve class; Pipe, PipeBend and ValveActuator
        // are refused, as is any preview that showed no ports.
        string fittingType = prototype.Type == "ValveBody" ? "Valve" : prototype.Type;
        if (displayed.Ports.Length == 0
            || fittingType is "Pipe" or "PipeBend" or "ValveActuator")
        {
            throw new InvalidOperationException(
                "Select a piping fitting with native connection ports.");
        }
        PlacementPorts.Validate(displayed.Ports, resolved.SavedPortProperties.Keys);

        var project = PlantApplication.CurrentProject!;
        var editor = document.Editor;
        // Cancelling either prompt returns a message instead of throwing, so PlaceAsync reports it
        // as a normal result.
        var point = editor.GetPoint("\nInsertion point for the custom test part: ");
        if (point.Status != PromptStatus.OK)
        {
            return "Placement cancelled.";
        }
        // AllowNone lets Enter return PromptStatus.None, which is accepted here and treated as a
        // rotation of 0 when the orientation is set.
        var rotation = editor.GetAngle(new PromptAngleOptions("\nRotation angle: ")
        {
            BasePoint = point.Value,
            UseBasePoint = true,
            AllowNone = true,
            UseDefaultValue = true,
            DefaultValue = 0,
        });
        if (rotation.Status != PromptStatus.OK && rotation.Status != PromptStatus.None)
        {
            return "Placement cancelled.";
        }
        // The prompts hand control to the user, so cancellation and the active drawing and project
        // are checked again afterwards.
        token.ThrowIfCancellationRequested();
        if (!ReferenceEquals(document, Application.DocumentManager.MdiActiveDocument)
            || !ReferenceEquals(project, PlantApplication.CurrentProject))
        {
            throw new InvalidOperationException("The active project or drawing changed during placement.");
        }

        // FileShare.Read lets others read the block DWG but not write it while it is open, and the
        // handle stays open until Place returns, across the re-export and the symbol copy.
        var block = resolved.BlockDrawing;
        using FileStream? drawingLock = block is null
            ? null
            : File.Open(block.Path, FileMode.Open, FileAccess.Read, FileShare.Read);
        var currentBlock = resolved.BlockDrawing;
        if (currentBlock is not null)
        {
            // The block is exported again and compared with what the preview displayed; a preview
            // that did not come from a block drawing also fails here.
            var current = NativePartExporter.ExportBlock(
                prototype, request.RequestId, currentBlock, resolved.SavedPortProperties);
            if (!displayed.FromBlockDrawing || !SameBlock(current, displayed))
            {
                throw new InvalidOperationException(
                    "The family DWG has changed. Reload the block before testing it.");
            }
        }
        CatalogPartResolver.VerifyFingerprint(request.CatalogPath, resolved.Fingerprint);
        var database = document.Database;
        var projectUnit = (Units)Autodesk.ProcessPower.AcPp3dObjectsUtils.ProjectUnits.CurrentLinearUnit;
        // Example: in an inch project mmPerUnit is 25.4, so a preview port at 254 mm maps to 10
        // drawing units; any unit other than inch or millimetre is refused.
        var mmPerUnit = projectUnit switch
        {
            Units.Inch => 25.4,
            Units.Millimeter => 1.0,
            _ => throw new InvalidOperationException("Unsupported Plant project length unit."),
        };
        var pipingManager = project.ProjectParts["Piping"].DataLinksManager;
        // The fitting class must exist in the project's piping schema, derive from
        // PipeRunComponent and not derive from Fasteners.
        if (!pipingManager.HasTable(fittingType)
            || !pipingManager.GetPnPDatabase().Tables[fittingType]
                .IsKindOf("PipeRunComponent")
            || pipingManager.GetPnPDatabase().Tables[fittingType].IsKindOf("Fasteners"))
        {
            throw new InvalidOperationException(
                $"The {fittingType} class cannot be placed as an inline fitting in this project.");
        }
        // The symbol copy, the asset and the data-link add all share this transaction; if anything
        // throws before Commit, disposing the transaction aborts every change.
        using var transaction = database.TransactionManager.StartTransaction();
        var symbolId = CopySymbol(
            database, prototype, resolved.BlockDrawing, projectUnit, mmPerUnit);
        // The asset first sits at the origin with its X axis along world X and Z up, so its ports
        // can be compared with the preview in the symbol's own frame.
        using var part = new PipeInlineAsset { SymbolId = symbolId, Position = Point3d.Origin };
        part.SetOrientation(Vector3d.XAxis, Vector3d.ZAxis);
        var ports = part.GetPorts(PortType.Inline).Cast<Port>().ToArray();
        // Counts must match, and each displayed port needs a port with the same name within 0.001
        // mm and a direction whose dot product exceeds 0.999999, which is roughly 0.08 degrees.
        if (ports.Length != displayed.Ports.Length
            || !displayed.Ports.All(expected => ports.Any(actual =>
                actual.Name == expected.Name
                && actual.Position.DistanceTo(new Point3d(
                    expected.Position[0] / mmPerUnit,
                    expected.Position[1] / mmPerUnit,
                    expected.Position[2] / mmPerUnit)) * mmPerUnit < 0.001
                && actual.Direction.GetNormal().DotProduct(
                    new Vector3d(
                        expected.Direction[0],
                        expected.Direction[1],
                        expected.Direction[2]).GetNormal()) > 0.999999)))
        {
            throw new InvalidOperationException(
                "Plant's connection ports in the target drawing differ from the preview. Placement cancelled.");
        }
        // The final X axis is the UCS X axis rotated by the angle about the UCS Z axis; GetPoint
        // returns UCS coordinates, so the point is transformed to world before use.
        var coordinateSystem = editor.CurrentUserCoordinateSystem.CoordinateSystem3d;
        part.SetOrientation(
            coordinateSystem.Xaxis.RotateBy(
                rotation.Status == PromptStatus.OK ? rotation.Value : 0,
                coordinateSystem.Zaxis),
            coordinateSystem.Zaxis);
        part.Position = point.Value.TransformBy(editor.CurrentUserCoordinateSystem);
        // The resolved prototype is reused as the part record: it is retyped to the placed class,
        // given an empty spec, a new GUID and part id -1, and its ComponentDesignation is set to
        // Custom, with the property added if it does not exist.
        var pipingPart = (NonSpecPart)prototype;
        pipingPart.Type = fittingType;
        pipingPart.Spec = "";
        pipingPart.PartGuid = Guid.NewGuid().ToString();
        pipingPart.PartId = -1;
        if (pipingPart.PropNames.Contains("ComponentDesignation"))
        {
            pipingPart.SetPropValue("ComponentDesignation", "Custom");
        }
        else
        {
            pipingPart.AddPropValue("ComponentDesignation", "Custom");
        }
        // The part data is added through the 3D data-links manager before the entity is registered
        // with the transaction and committed.
        using var adder = new PipingObjectAdder(
            Autodesk.ProcessPower.PnP3dDataLinks.DataLinksManager3d.Get3dManager(pipingManager), database);
        adder.Add(pipingPart, part);
        transaction.AddNewlyCreatedDBObject(part, true);
        transaction.Commit();
        return $"Custom {fittingType} placed in {Path.GetFileName(document.Name)}.";
    }

    /// <summary>
    /// Builds the symbol in a separate database and clones it into the target. With no block
    /// drawing, Plant's content manager generates it; otherwise the block named by the part GUID is
    /// read from the DWG and normalised to project units with its origin at zero.
    /// </summary>
    private static ObjectId CopySymbol(
        Database target,
        PartSizeProperties part,
        CatalogBlockDrawing? drawing,
        Units projectUnit,
        double mmPerUnit)
    {
        // A default drawing is only built when the content manager fills the database; ReadDwgFile
        // needs one created empty.
        using var source = new Database(drawing is null, true);
        ObjectId symbolId;
        if (drawing is null)
        {
            // The working database is pointed at the source while the symbol is generated and
            // restored in finally, even if GetSymbol throws.
            var previousDatabase = HostApplicationServices.WorkingDatabase;
            try
            {
                HostApplicationServices.WorkingDatabase = source;
                symbolId = ContentManager.GetContentManager()
                    .GetSymbol(part, source, projectUnit);
            }
            finally
            {
                HostApplicationServices.WorkingDatabase = previousDatabase;
            }
        }
        else
        {
            source.ReadDwgFile(drawing.Path, FileOpenMode.OpenForReadAndReadShare, false, null);
            using (var transaction = source.TransactionManager.StartTransaction())
            {
                var blocks = (BlockTable)transaction.GetObject(
                    source.BlockTableId, OpenMode.ForRead);
                // The block name is the part GUID in "D" format, lowercase hex with hyphens; a
                // PartGuid that does not parse throws.
                var guid = Guid.Parse(part.PartGuid);
                symbolId = blocks[guid.ToString("D")];
                var record = (BlockTableRecord)transaction.GetObject(
                    symbolId, OpenMode.ForWrite);
                // The block's own units win; only Undefined falls back to the drawing's
                // LengthUnit, trimmed and lowercased, which must be "in" or "mm".
                var units = record.Units == UnitsValue.Undefined
                    ? (drawing.LengthUnit?.Trim().ToLowerInvariant() switch
                    {
                        "in" => UnitsValue.Inches,
                        "mm" => UnitsValue.Millimeters,
                        _ => throw new InvalidDataException("Missing block units."),
                    })
                    : record.Units;
                // Applied right to left: first move the block origin to world origin, then scale.
                // Example: a millimetre block in an inch project scales by 1 / 25.4, while an inch
                // block in an inch project scales by 1.
                var transform = Matrix3d.Scaling(
                    UnitsConverter.GetConversionFactor(
                        units, UnitsValue.Millimeters) / mmPerUnit,
                    Point3d.Origin)
                    * Matrix3d.Displacement(Point3d.Origin - record.Origin);
                // A block already in project units with its origin at zero is left untouched.
                if (!transform.IsEqualTo(Matrix3d.Identity))
                {
                    foreach (ObjectId id in record)
                    {
                        if (transaction.GetObject(
                            id, OpenMode.ForWrite) is Entity entity)
                        {
                            entity.TransformBy(transform);
                        }
                    }
                    // XData is transformed along with the entities, and the origin is reset, so
                    // the block's base point matches the moved geometry.
                    record.XDataTransformBy(transform);
                    record.Origin = Point3d.Origin;
                }
                transaction.Commit();
            }
        }
        if (symbolId.IsNull)
        {
            throw new InvalidOperationException("Plant could not create the part's native symbol.");
        }
        using var mapping = new IdMapping();
        using var ids = new ObjectIdCollection { symbolId };
        // MangleName makes the clone take a changed name when a block of the same name already
        // exists in the target; the mapping yields the new id in the target database.
        source.WblockCloneObjects(
            ids, target.BlockTableId, mapping, DuplicateRecordCloning.MangleName, false);
        return mapping[symbolId].Value;
    }

    /// <summary>
    /// The comparison is exact and order-sensitive, with no tolerance: mesh vertices and triangles,
    /// and port names, positions and directions, must match pair by pair.
    /// </summary>
    private static bool SameBlock(NativePreviewResult current, NativePreviewResult displayed)
    {
        return current.Meshes.Length == displayed.Meshes.Length
            && current.Ports.Length == displayed.Ports.Length
            && current.Meshes.Zip(displayed.Meshes).All(pair =>
                pair.First.Positions.SequenceEqual(pair.Second.Positions)
                && pair.First.Triangles.SequenceEqual(pair.Second.Triangles))
            && current.Ports.Zip(displayed.Ports).All(pair =>
                pair.First.Name == pair.Second.Name
                && pair.First.Position.SequenceEqual(pair.Second.Position)
                && pair.First.Direction.SequenceEqual(pair.Second.Direction));
    }
}
