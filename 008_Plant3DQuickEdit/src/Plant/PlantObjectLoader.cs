using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.PlantInstance;
using Autodesk.ProcessPower.ProjectManager;

namespace Plant3DQuickEdit.Plant;

/// <summary>
/// Resolves picked AutoCAD ObjectIds into PlantObjectData instances
/// (class name, DataLinks manager, project and property dictionary)
/// that the property form binds to.
/// </summary>
public static class PlantObjectLoader
{
    /// <summary>
    /// Resolves multiple picked ObjectIds in one pass against the
    /// active project contexts.
    /// </summary>
    public static List<PlantObjectData> Load(IEnumerable<ObjectId> ids)
    {
        // Resolve the active projects once for the whole batch,
        // not on every iteration of the outer foreach.
        var contexts = ObjectPropertyResolver.GetActiveProjectContexts();
        var results = new List<PlantObjectData>();
        // With no active project context, nothing can resolve, and the id sequence is never
        // enumerated.
        if (contexts.Count == 0)
            return results;

        // One metadata cache is shared by every id in the batch, so schema lookups are reused
        // across objects.
        var cache = new ObjectPropertyResolver.PropertyMetadataCache();

        foreach (var id in ids)
        {
            var resolved = ObjectPropertyResolver.ResolveOne(id, contexts, cache);
            // Ids that do not resolve to a Plant-classed object are dropped silently, so the
            // result may be shorter than the input.
            if (resolved is null) continue;

            var item = new PlantObjectData(
                resolved.ObjectId,
                resolved.SourceRowId,
                resolved.RowId,
                resolved.ClassName,
                resolved.Context.Scope,
                resolved.Context.Dlm,
                resolved.Context.Project,
                resolved.Properties);

            foreach (var relRes in resolved.RelatedObjects)
            {
                // Related targets take the project of the primary's context but keep their own
                // DataLinks manager and scope.
                item.RelatedTargets.Add(new RelatedPlantObjectData(
                    relRes.OwnerObjectId,
                    relRes.SourceRowId,
                    relRes.RowId,
                    relRes.ClassName,
                    relRes.Scope,
                    relRes.Header,
                    relRes.Dlm,
                    resolved.Context.Project,
                    relRes.Properties));
            }
            results.Add(item);
        }

        return results;
    }

}
