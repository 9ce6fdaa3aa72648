using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using DataLinks = Autodesk.ProcessPower.DataLinks;

namespace Plant3DInteractiveExport.ThreeD
{
    public static partial class SceneCollector
    {
        private sealed partial class Collector
        {
            /// <summary>
            /// Reads the insulation display settings once per export and indexes the host's
            /// layers by name, so Xref children can be matched to their host path layers.
            /// </summary>
            internal Collector(ExportScene scene, Database database, Transaction transaction,
                DataLinks.DataLinksManager links, bool includeProperties,
                Action<string, double?> progress, Action<long> largeModelWarning,
                Plant3DColorRules.ColorRuleExportSnapshot colorRules, ExportClipVolume clip)
            {
                this.scene = scene;
                this.transaction = transaction;
                this.links = links;
                this.includeProperties = includeProperties;
                this.progress = progress;
                this.largeModelWarning = largeModelWarning;
                this.colorRules = colorRules;
                this.clip = clip;
                insulationMeshes = new Dictionary<ExportObject, List<ExportObject>>();
                displayInsulation = PlantInsulationDisplay.Read(scene.Issues);
                // An unreadable layer mode is neither 0 nor 1, so insulation is then omitted
                // with an issue; unreadable transparency and colour keep 0.3 and the layer colour.
                insulationLayerMode = PlantInsulationDisplay.ReadInteger("PLANTINSULATIONLAYER", -1);
                insulationTransparency = PlantInsulationDisplay.ReadInteger("PLANTINSULATIONTRANSPARENCY", int.MinValue);
                insulationColor = PlantInsulationDisplay.ReadInteger("PLANTINSULATIONCOLOR", 256);
                var layers = (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead);
                foreach (ObjectId layerId in layers)
                    if (transaction.GetObject(layerId, OpenMode.ForRead) is LayerTableRecord layer && !hostLayers.ContainsKey(layer.Name))
                        hostLayers.Add(layer.Name, layerId);
            }
        }
    }
}
