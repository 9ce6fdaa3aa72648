// Stand-in for the host's spec placement API (Autodesk.ProcessPower.PnP3dSpecUI): open a project
// spec, tell whether a drawing takes 3D parts, and the native placement of a spec part: a fitting is
// placed at a point the user gives (Specify insertion point), a pipe between two points; both are
// added and linked as PipingObjectAdder does. While a pipe route runs (the PLANTPIPEADD command) a
// part handed to the route is kept in RouteParts for the route's next segment.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ProcessPower.PartsRepository;
using Autodesk.ProcessPower.PlantInstance;
using Autodesk.ProcessPower.PnP3dDataLinks;
using Autodesk.ProcessPower.PnP3dObjects;
using Part = Autodesk.ProcessPower.PartsRepository.Part;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Autodesk.ProcessPower.PnP3dSpecUI
{
    public static class PnP3dSpecCheckUpdateUtilMgd
    {
        public static PartsRepository.PartsRepository? GetSpec(string specName) => ProjectSpecFiles.Repository(specName);

        /// <summary>True for a drawing registered in the current project's Piping part.</summary>
        public static bool DrawingCanAccept3dParts(Database database) =>
            PlantApplication.CurrentProject?.ProjectParts["Piping"]?.DataLinksManager.GetDrawingId(database) > 0;

        public static void InsertInModel(Part part) => Place(part);

        public static void InsertInModel(string spec, string partType, string partFamilyId, string size, object? options)
        {
            var repository = GetSpec(spec) ?? throw new InvalidOperationException("Spec " + spec + " is not in the project.");
            var nominal = NominalDiameter.FromDisplayString(null, size);
            using var reader = repository.SelectPartByFamilyGuidNominalDiameter(partType, partFamilyId, nominal);
            Place(reader.NextPart() ?? throw new InvalidOperationException("No part of that family and size."));
        }

        public static void InsertPipeInModelByGUID(string spec, string partGuid)
        {
            var repository = GetSpec(spec) ?? throw new InvalidOperationException("Spec " + spec + " is not in the project.");
            var part = repository.FindPart(Guid.Parse(partGuid)) ?? throw new InvalidOperationException("No part with that GUID.");
            var document = Application.DocumentManager.MdiActiveDocument;
            var start = document.Editor.GetPoint(new PromptPointOptions("\nSpecify start point: "));
            if (start.Status != PromptStatus.OK) return;
            var end = document.Editor.GetPoint(new PromptPointOptions("\nSpecify end point: ") { BasePoint = start.Value, UseBasePoint = true });
            if (end.Status != PromptStatus.OK) return;
            var specPart = new SpecPart(repository.Name, part.Values);
            var pipe = new Pipe(start.Value, end.Value) { PartSizeProperties = specPart.SizeProperties() };
            Link(document.Database, specPart, pipe);
        }

        private static void Place(Part part)
        {
            var document = Application.DocumentManager.MdiActiveDocument;
            var point = document.Editor.GetPoint(new PromptPointOptions("\nSpecify insertion point: "));
            if (point.Status != PromptStatus.OK) return;
            var specPart = new SpecPart(part.Repository.Name, part.Values);
            var asset = new PipeInlineAsset { SymbolId = ContentManager.GetContentManager().GetSymbol(specPart, document.Database, Units.Inch), Position = point.Value };
            using var transaction = document.Database.TransactionManager.StartTransaction();
            using var adder = new PipingObjectAdder(DataLinksManager3d.Get3dManager(PlantApplication.CurrentProject!.ProjectParts["Piping"]!.DataLinksManager), document.Database);
            adder.Add(specPart, asset);
            transaction.AddNewlyCreatedDBObject(asset, true);
            transaction.Commit();
        }

        private static void Link(Database database, SpecPart specPart, Pipe pipe)
        {
            var dlm = PlantApplication.CurrentProject!.ProjectParts["Piping"]!.DataLinksManager;
            using var transaction = database.TransactionManager.StartTransaction();
            var space = (BlockTableRecord)transaction.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(database), OpenMode.ForWrite);
            space.AppendEntity(pipe);
            transaction.AddNewlyCreatedDBObject(pipe, true);
            var table = dlm.GetPnPDatabase().Tables[specPart.Type];
            var row = table.NewRow();
            foreach (var column in table.AllColumns)
                if (!string.Equals(column.Name, "PnPID", StringComparison.OrdinalIgnoreCase) && specPart.Values.TryGetValue(column.Name, out var value))
                    row[column.Name] = value;
            table.Add(row);
            dlm.Link(pipe.ObjectId, row.RowId);
            transaction.Commit();
        }
    }

    public static class PnP3dInsertPartsWhileRouting
    {
        public const string RoutingCommand = "PLANTPIPEADD";

        /// <summary>The parts handed to the running route, in order.</summary>
        public static List<string> RouteParts { get; } = new List<string>();

        public static bool IsPipeRoutingActive() =>
            string.Equals(Application.DocumentManager.MdiActiveDocument?.CommandInProgress, RoutingCommand, StringComparison.OrdinalIgnoreCase);

        private static bool Hand(string description)
        {
            if (!IsPipeRoutingActive()) return false;
            RouteParts.Add(description);
            return true;
        }

        public static bool InsertPipeWhileRouting(Part part) => Hand(part.PartGuid);
        public static bool InsertFittingWhileRouting(Part part) => Hand(part.PartGuid);
        public static bool InsertPipeWhileRouting(string spec, string partFamilyId, string size, object? options) => Hand(spec + "|Pipe|" + partFamilyId + "|" + size);
        public static bool InsertFittingWhileRouting(string spec, string partType, string partFamilyId, string size, object? options) => Hand(spec + "|" + partType + "|" + partFamilyId + "|" + size);
    }
}
