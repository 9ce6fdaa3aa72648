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
using Autodesk.ProcessPower.AcPp3dObjectsUtils;
using Autodesk.ProcessPower.PartsRepository;
using Autodesk.ProcessPower.PlantInstance;
using Autodesk.ProcessPower.PnP3dDataLinks;
using Autodesk.ProcessPower.PnP3dObjects;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Part = Autodesk.ProcessPower.PartsRepository.Part;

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
            Place(repository.Parts.FirstOrDefault(p => string.Equals(p.PartFamilyID, partFamilyId, StringComparison.OrdinalIgnoreCase)
                    && p.NominalDiameter.Equals(nominal) && repository.Database.Tables.Contains(p.PartType) && repository.Database.Tables[p.PartType].IsKindOf(partType))
                ?? throw new InvalidOperationException("No part of that family and size."));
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
            Add(document.Database, ProjectSpecFiles.SizeOf(part, repository.Name), new Pipe(start.Value, end.Value));
        }

        private static void Place(Part part)
        {
            var document = Application.DocumentManager.MdiActiveDocument;
            var point = document.Editor.GetPoint(new PromptPointOptions("\nSpecify insertion point: "));
            if (point.Status != PromptStatus.OK) return;
            var size = ProjectSpecFiles.SizeOf(part, part.Repository.Name);
            var asset = new PipeInlineAsset { SymbolId = ContentManager.GetContentManager().GetSymbol(size, document.Database, ProjectUnits.CurrentLinearUnit), Position = point.Value };
            Add(document.Database, size, asset);
        }

        private static void Add(Database database, PartSizeProperties size, Entity entity)
        {
            using var transaction = database.TransactionManager.StartTransaction();
            using var adder = new PipingObjectAdder(DataLinksManager3d.Get3dManager(PlantApplication.CurrentProject!.ProjectParts["Piping"]!.DataLinksManager), database);
            adder.Add(size, entity);
            transaction.AddNewlyCreatedDBObject(entity, true);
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
