/*
 * Turns a selection of AutoCAD and Plant 3D drawing objects into an ExportScene of world-space
 * triangle meshes, with optional Plant properties, color-rule buckets, insulation shells and a
 * clip box. Collect checks its inputs, builds the legend, opens the Piping data links, then locks
 * the document and uses one open-close transaction to pass each distinct id to
 * Collector.ReadOwner. ReadOwner filters out hidden, decorative and out-of-box objects and
 * recurses into Xrefs. Other objects go to CollectGeometry, which branches on entity type, and
 * every branch ends in AddMesh, which moves vertices to world space and triangulates. Collector
 * keeps a current xref prefix, source database, ByBlock color and transparency, active symbol set
 * and transaction; each recursion saves this context and restores it in a finally block. Failures
 * are written to scene.Issues, except cancellation and ExportLimitException, which stop the whole
 * export.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using DataLinks = Autodesk.ProcessPower.DataLinks;
using PlantInstance = Autodesk.ProcessPower.PlantInstance;
using PnP3dObjects = Autodesk.ProcessPower.PnP3dObjects;
namespace Plant3DInteractiveExport.ThreeD
{
    public static partial class SceneCollector
    {
        /// <summary>
        /// Returns a filled scene for the given ids. The progress callback receives a message and
        /// either a percentage or null. The large-model callback fires at most once, with the
        /// triangle count. A null colorRules or clip turns that feature off.
        /// </summary>
        public static ExportScene Collect(Document document,
            IEnumerable<ObjectId> ids, bool includeProperties,
            Action<string, double?> progress = null,
            Action<long> largeModelWarning = null,
            Plant3DColorRules.ColorRuleExportSnapshot colorRules = null,
            ExportClipVolume clip = null)
        {
            if (document == null) throw new ArgumentNullException(nameof(document));
            if (ids == null) throw new ArgumentNullException(nameof(ids));
            // Title is the drawing file name without folder or extension, and Units is the enum
            // name of the drawing's INSUNITS value.
            var scene = new ExportScene { Title = Path.GetFileNameWithoutExtension(document.Name), Units = document.Database.Insunits.ToString() };
            // Validation runs before the document is locked or any object is opened.
            clip?.Validate();
            if (colorRules != null)
            {
                // One legend item is made per snapshot bucket, in bucket order. ReadOwner later
                // finds items with First by Key, so each key that Resolve returns needs an item
                // here, and the error path looks for an item keyed "uncolored".
                scene.ColorRules = new ExportColorLegend
                {
                    Name = colorRules.Name,
                    PropertyName = colorRules.PropertyName,
                    PropertySource = colorRules.PropertySource,
                    Items = colorRules.Buckets.Select(bucket => new ExportColorLegendItem
                    {
                        Key = bucket.Key,
                        Label = bucket.Label,
                        Color = ExportColorConverter.RuleRgb(bucket.Color),
                        Opacity = bucket.Opacity
                    }).ToList()
                };
                // Notes from the color-rule snapshot come first in the issue list, ahead of any
                // per-object messages.
                scene.Issues.AddRange(colorRules.Notes);
            }
            // The message depends on clip.Exact, which ReadOwner also uses to choose between
            // whole-object retention and trimming.
            if (clip != null) scene.Issues.Add(clip.Exact ? "Clipper export: geometry is trimmed to the world-coordinate box. Cut surfaces are open; no caps are added." : "Clipper export: whole non-block objects intersecting the box are retained. Blocks and Xrefs are trimmed, matching Clipper with exact clipping off.");
            // links stays null when properties are off, when the project or its Piping part is
            // missing, or when the lookup throws. ReadProperties then writes per-object notes
            // instead of querying.
            DataLinks.DataLinksManager links = null;
            if (includeProperties)
            {
                try { links = PlantInstance.PlantApplication.CurrentProject?.ProjectParts?["Piping"]?.DataLinksManager; }
                catch (Exception ex) { scene.Issues.Add("Plant metadata connection unavailable: " + ex.Message); }
            }
            // The lock is held and the transaction kept open for the whole traversal; every
            // GetObject in Collector goes through this transaction, except while CollectConnector
            // swaps in another one.
            using (document.LockDocument())
            using (OpenCloseTransaction tr = document.Database.TransactionManager.StartOpenCloseTransaction())
            {
                var collector = new Collector(scene, document.Database, tr, links, includeProperties, progress, largeModelWarning, colorRules, clip);
                var seen = new HashSet<ObjectId>();
                // Duplicate ids are removed first, so source.Length is the real denominator for
                // the progress percentage.
                ObjectId[] source = ids.Distinct().ToArray();
                int count = 0;
                foreach (ObjectId id in source)
                {
                    if (!seen.Add(id)) continue;
                    // With no clip box, the export fails before the first id past
                    // ExportScene.MaxObjects is read. With a clip box this source count is not
                    // capped; the object and mesh caps inside ReadOwner still apply.
                    if (++count > ExportScene.MaxObjects && clip == null) throw new InvalidDataException("The selection exceeds 50,000 source objects. Export a smaller selection.");
                    // The percentage is taken before the object is read. For 200 ids, the first
                    // reports 0% and the last reports 99.5%.
                    progress?.Invoke(string.Format("Reading drawing objects {0:N0} / {1:N0}…", count, source.Length), 100.0 * (count - 1) / source.Length);
                    // Top-level objects start with an identity transform, no inherited layer, an
                    // empty handle prefix, no Xref name and depth 0.
                    collector.ReadOwner(id, Matrix3d.Identity, ObjectId.Null, "", "", 0);
                }
                // Summary lines for ignored and hidden entities are added once, after every
                // selected object has been read.
                collector.AddSummary();
            }
            return scene;
        }

        /// <summary>
        /// Marks global caps such as object, mesh, piece and array-size limits. Each per-object
        /// catch rethrows this type, so reaching a cap ends the export instead of being recorded as
        /// one skipped object.
        /// </summary>
        private sealed class ExportLimitException : Exception
        {
            public ExportLimitException(string message) : base(message) { }
        }

        private sealed partial class Collector
        {
            /// <summary>
            /// Receives every exported object and issue; its object count is also checked against
            /// the caps.
            /// </summary>
            private readonly ExportScene scene;
            /// <summary>
            /// Not readonly: CollectConnector points it at a transaction on the connector's
            /// temporary body database and restores it afterwards.
            /// </summary>
            private Transaction transaction;
            /// <summary>
            /// Null when properties are off or no Piping data links could be opened.
            /// </summary>
            private readonly DataLinks.DataLinksManager links;
            private readonly bool includeProperties;
            private readonly Action<string, double?> progress;
            private readonly Action<long> largeModelWarning;
            private readonly Plant3DColorRules.ColorRuleExportSnapshot colorRules;
            /// <summary>
            /// Null when no clip box applies; OutsideClip and ReadOwner both test this first.
            /// </summary>
            private readonly ExportClipVolume clip;
            /// <summary>
            /// When true, pipes and Plant fittings also produce insulation shells, and OutsideClip
            /// stops pre-rejecting Plant parts and inserts.
            /// </summary>
            private readonly bool displayInsulation;
            /// <summary>
            /// Mode 0 looks up a dedicated insulation layer, mode 1 uses the object's own layer,
            /// and any other value omits insulation with a note.
            /// </summary>
            private readonly int insulationLayerMode;
            /// <summary>
            /// Passed to PlantInsulationDisplay.ResolveOpacity together with the insulation layer,
            /// host layer and part transparency.
            /// </summary>
            private readonly int insulationTransparency;
            /// <summary>
            /// Zero means the part's own color. Values 1 to 255 are an ACI index. Any other value
            /// keeps the insulation layer's color.
            /// </summary>
            private readonly int insulationColor;
            /// <summary>
            /// Insulation shells per owner object, filled by AppendInsulationGeometry while the
            /// owner's geometry is collected. ReadOwner reads them and removes the entry in its
            /// finally block so nothing carries over to the next owner.
            /// </summary>
            private readonly Dictionary<ExportObject, List<ExportObject>> insulationMeshes;
            /// <summary>
            /// Block and Xref records on the current recursion path. Adding one that is already
            /// present means a cycle, and that owner is skipped.
            /// </summary>
            private readonly HashSet<ObjectId> activeSymbols = new HashSet<ObjectId>();
            /// <summary>
            /// Case-insensitive map from layer name to layer id. It is used to resolve qualified
            /// Xref child layers and insulation layer names.
            /// </summary>
            private readonly Dictionary<string, ObjectId> hostLayers = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Pipe-joined path of the Xref nesting currently being read, such as "A|B"; it is
            /// empty at host level.
            /// </summary>
            private string xrefLayerPrefix = "";
            /// <summary>
            /// The loaded Xref database whose contents are being read, or null at host level. Color
            /// rules use it to map a handle back to its source object.
            /// </summary>
            private Database sourceDatabase;
            /// <summary>
            /// Resolved color of the nearest enclosing insert; ResolveColor returns a copy of it
            /// for ByBlock children.
            /// </summary>
            private double[] referenceColor;
            /// <summary>
            /// Transparency of the nearest enclosing insert, used for ByBlock children; null
            /// outside any insert.
            /// </summary>
            private Transparency? referenceTransparency;
            /// <summary>
            /// Triangles already committed to scene.Objects. ReportGeometry adds the current item's
            /// triangles to this for progress and the large-model check.
            /// </summary>
            private long acceptedTriangles;
            /// <summary>
            /// Counts every CollectGeometry call in the export, nested pieces included, and is
            /// checked against 500,000.
            /// </summary>
            private int visitedPieces;
            private int ignoredDecorations;
            private int hiddenObjects;
            /// <summary>
            /// These three flags each let a fixed explanatory notice be added to the issues once
            /// per export.
            /// </summary>
            private bool blockNotice;
            private bool warnedLargeModel;
            private bool xrefNotice;

            /// <summary>
            /// Reads one owner: either recurses into an Xref, making each child its own owner, or
            /// builds one ExportObject from the entity's geometry and insulation. It then clips the
            /// object, applies color rules and adds it to the scene. Any failure other than
            /// cancellation or an export cap skips only this owner, with a note naming its label.
            /// </summary>
            internal void ReadOwner(ObjectId id, Matrix3d transform,
                ObjectId inheritedLayer, string prefix, string xrefName, int depth)
            {
                // Kept as the label in the skip message when the id itself is null, invalid or
                // erased.
                string label = "unavailable object";
                ExportObject created = null;
                try
                {
                    if (id.IsNull || !id.IsValid || id.IsErased) throw new InvalidOperationException("Object is unavailable.");
                    // Xref children get the chain of insert handles as a prefix. For example,
                    // prefix "1A2/" and handle "3F" give "1A2/3F", which keeps instances of the
                    // same Xref apart.
                    label = prefix + id.Handle.ToString();
                    var entity = transaction.GetObject(id, OpenMode.ForRead) as Entity;
                    // Objects that are not entities, such as dictionaries, are passed over without
                    // a note.
                    if (entity == null) return;
                    progress?.Invoke(string.Format(
                        "Collecting geometry: {0:N0} objects, {1:N0} triangles…",
                        scene.Objects.Count, acceptedTriangles), null);
                    // Visibility is checked before decoration and clip tests, so hidden
                    // annotations count as hidden, not ignored.
                    if (!Visible(entity, inheritedLayer)) { hiddenObjects++; return; }
                    if (IsDecoration(entity)) { ignoredDecorations++; return; }
                    // Only the cheap extents test happens here. Exact trimming and retention are
                    // decided later by ExportClipVolume.Apply.
                    if (OutsideClip(entity, transform)) return;
                    if (entity is BlockReference reference
                        && transaction.GetObject(reference.BlockTableRecord, OpenMode.ForRead) is BlockTableRecord record
                        && (record.IsFromExternalReference || record.IsFromOverlayReference))
                    {
                        // Depth counts Xref and symbol nesting. An Xref found deeper than 12
                        // levels skips the owner that contains it.
                        if (depth > 12) throw new InvalidOperationException("Xref nesting exceeds 12 levels.");
                        if (reference is MInsertBlock) throw new InvalidOperationException("Multiple-insert Xref arrays are unsupported; expand the array before export.");
                        // Overlay Xrefs are read only when inserted directly in the host drawing;
                        // an overlay inside another Xref returns without output or note.
                        if (depth > 0 && record.IsFromOverlayReference) return;
                        EnsureReadableXref(record);
                        EnsureUnclipped(reference);
                        // A record already on the recursion path means the Xref contains itself;
                        // the exception skips this branch with a note.
                        if (!activeSymbols.Add(record.ObjectId)) throw new InvalidOperationException("Cyclic Xref was skipped.");
                        // The display path joins Xref names with "/". For example, "Site" holding
                        // "Pump" gives "Site/Pump", which is used in exported object names.
                        string oldPrefix = xrefLayerPrefix, target = string.IsNullOrEmpty(xrefName) ? record.Name : xrefName + "/" + record.Name;
                        // Every context field changed below is saved here and restored in finally,
                        // so sibling objects after this Xref see the outer context.
                        double[] oldColor = referenceColor; Transparency? oldTransparency = referenceTransparency; var oldDatabase = sourceDatabase;
                        try
                        {
                            if (!xrefNotice)
                            {
                                scene.Issues.Add("Loaded Xrefs are read from their host block definitions with instance transforms and host layer visibility. Xref components have instance-qualified identities. Host Plant data links are not used for Xref properties; source Plant row properties are unavailable.");
                                xrefNotice = true;
                            }
                            // The insert's own color and transparency become the ByBlock values
                            // for its children.
                            referenceColor = ResolveColor(reference, inheritedLayer);
                            referenceTransparency = ResolveTransparency(reference, inheritedLayer);
                            // The insert's effective layer is passed down so that children on
                            // layer "0" take it.
                            var instanceLayer = EffectiveLayer(reference, inheritedLayer);
                            // This must be set before the children are read, so that
                            // EffectiveLayer qualifies their layer names under this Xref.
                            xrefLayerPrefix = QualifyXref(record.Name);
                            sourceDatabase = record.GetXrefDatabase(false);
                            // Each child becomes its own owner under the composed transform: child
                            // coordinates first pass through the insert's BlockTransform, then the
                            // outer transform.
                            foreach (ObjectId child in record)
                                ReadOwner(child, transform * reference.BlockTransform, instanceLayer, label + "/", target, depth + 1);
                        }
                        finally { activeSymbols.Remove(record.ObjectId); xrefLayerPrefix = oldPrefix; referenceColor = oldColor; referenceTransparency = oldTransparency; sourceDatabase = oldDatabase; }
                        return;
                    }
                    // Checked before each new object is built, so Xref components also count
                    // toward the scene cap.
                    if (scene.Objects.Count >= ExportScene.MaxObjects)
                        throw new ExportLimitException("The export exceeds 50,000 objects including Xref components. Export a smaller selection.");
                    var layer = EffectiveLayer(entity, inheritedLayer);
                    // The name puts the Xref path, if any, before the type name and label, as in
                    // "Site/Pump / Solid3d [1A2/3F]".
                    var exported = new ExportObject
                    {
                        Handle = label,
                        Name = (string.IsNullOrEmpty(xrefName) ? "" : xrefName + " / ") + entity.GetType().Name + " [" + label + "]",
                        Layer = layer.IsNull ? entity.Layer : ((LayerTableRecord)transaction.GetObject(layer, OpenMode.ForRead)).Name,
                        Color = ResolveColor(entity, inheritedLayer)
                    };
                    // Recorded so that finally removes this owner's insulation entry, even if a
                    // later step throws.
                    created = exported;
                    // Plant properties are read only for host-drawing objects; Xref components
                    // never query the host data links.
                    if (string.IsNullOrEmpty(xrefName)) ReadProperties(entity, exported);
                    CollectGeometry(entity, transform, exported, depth, inheritedLayer);
                    // Shells are any insulation meshes that CollectGeometry attached to this
                    // owner.
                    if (!insulationMeshes.TryGetValue(exported, out var shells)) shells = new List<ExportObject>();
                    // An owner with no triangles of its own but with insulation is exported as its
                    // first insulation shell. That shell takes the owner's handle and drops its
                    // OwnerHandle, so it stands alone.
                    if (exported.Triangles.Count == 0)
                    {
                        if (shells.Count == 0) throw new InvalidOperationException("No supported visible 3D geometry.");
                        var promoted = shells[0]; shells.RemoveAt(0); promoted.Handle = exported.Handle; promoted.OwnerHandle = null; exported = promoted;
                    }
                    if (clip != null)
                    {
                        // Non-block host objects follow the user's exact setting. Blocks and Xref
                        // components always get an exact copy of the box, so they are trimmed even
                        // when whole-object retention was chosen.
                        var ownerClip = clip.Exact || (!(entity is BlockReference) && string.IsNullOrEmpty(xrefName)) ? clip : new ExportClipVolume { Min = clip.Min, Max = clip.Max, Exact = true };
                        // Apply reports whether anything survives. Shells that fail are dropped on
                        // their own, independent of the owner.
                        bool ownerKept = ownerClip.Apply(exported, progress);
                        shells.RemoveAll(insulation => !ownerClip.Apply(insulation, progress));
                        if (!ownerKept)
                        {
                            // If the owner is clipped away and no shells remain, the object is
                            // left out without a note.
                            if (shells.Count == 0) return;
                            var promoted = shells[0]; shells.RemoveAt(0); promoted.Handle = exported.Handle; promoted.OwnerHandle = null; exported = promoted;
                        }
                    }
                    if (colorRules != null)
                    {
                        // Rules resolve against source object ids. For Xref components, the handle
                        // is looked up in the Xref database, because the host id would not match
                        // there.
                        var sourceId = entity.ObjectId;
                        try
                        {
                            if (sourceDatabase != null) sourceId = sourceDatabase.GetObjectId(false, entity.Handle, 0);
                            var appearance = colorRules.Resolve(sourceId);
                            // First throws when Resolve returns a key that has no legend item. The
                            // catch below then records the object as uncolored.
                            var bucket = scene.ColorRules.Items.First(item => item.Key == appearance.Key);
                            // The bucket color is copied, so objects do not share one array with
                            // the legend.
                            exported.RuleColor = bucket.Color == null ? null : bucket.Color.ToArray();
                            exported.RuleOpacity = appearance.Opacity;
                            exported.RuleBucket = appearance.Key;
                            // Bucket counts track how many exported owners fell into each bucket;
                            // shells do not add to them.
                            bucket.Count++;
                        }
                        catch (Exception ex)
                        {
                            // On any rule failure the object keeps its CAD color, and it is
                            // counted under the "uncolored" legend item.
                            scene.Issues.Add("Object " + label + ": Color Rules unavailable; original CAD color retained. " + ex.Message);
                            exported.RuleBucket = "uncolored";
                            scene.ColorRules.Items.First(item => item.Key == "uncolored").Count++;
                        }
                    }
                    // The owner and all its shells must fit under the cap together. A cap failure
                    // here ends the export.
                    if (scene.Objects.Count + 1 + shells.Count > ExportScene.MaxObjects) throw new ExportLimitException("The export exceeds 50,000 meshes including insulation. Export a smaller selection.");
                    // Triangles holds three indices per triangle, so 36 indices count as 12
                    // triangles.
                    acceptedTriangles += exported.Triangles.Count / 3;
                    scene.Objects.Add(exported);
                    // Shells copy the owner's rule color, opacity and bucket, so color rules treat
                    // insulation like its owner.
                    foreach (var insulation in shells) { insulation.RuleColor = exported.RuleColor == null ? null : exported.RuleColor.ToArray(); insulation.RuleOpacity = exported.RuleOpacity; insulation.RuleBucket = exported.RuleBucket; acceptedTriangles += insulation.Triangles.Count / 3; scene.Objects.Add(insulation); }
                }
                catch (OperationCanceledException) { throw; }
                catch (ExportLimitException) { throw; }
                catch (Exception ex) { scene.Issues.Add("Object " + label + " skipped in full: " + ex.Message); }
                finally { if (created != null) insulationMeshes.Remove(created); }
            }

            /// <summary>
            /// Returns true only when the entity's extents box, moved by transform, lies completely
            /// on one side of the clip box on some axis. For example, an extents max X of 5 against
            /// a clip min X of 10 is outside. An intersecting box is kept for the exact test later.
            /// </summary>
            private bool OutsideClip(Entity entity, Matrix3d transform)
            {
                // With insulation displayed, Plant parts and inserts are never pre-rejected, so
                // the decision falls to ownerClip.Apply on the object and its shells.
                if (clip == null || (displayInsulation && (entity is PnP3dObjects.Part || entity is BlockReference))) return false;
                try
                {
                    var box = entity.GeometricExtents;
                    box.TransformBy(transform);
                    return box.MaxPoint.X < clip.Min[0] || box.MinPoint.X > clip.Max[0]
                        || box.MaxPoint.Y < clip.Min[1] || box.MinPoint.Y > clip.Max[1]
                        || box.MaxPoint.Z < clip.Min[2] || box.MinPoint.Z > clip.Max[2];
                }
                catch { return false; }
            }

            /// <summary>
            /// Copies Plant data-link properties into the item and puts any tag or line number in
            /// front of its name. Notes are written only for Plant objects, so ordinary CAD
            /// entities without properties stay silent.
            /// </summary>
            private void ReadProperties(Entity entity, ExportObject item)
            {
                if (!includeProperties) return;
                // An object counts as Plant when its runtime type lives in the
                // Autodesk.ProcessPower namespace.
                bool plantObject = entity.GetType().Namespace?.StartsWith("Autodesk.ProcessPower", StringComparison.Ordinal) == true;
                if (links == null) { if (plantObject) scene.Issues.Add("Object " + item.Handle + ": Plant properties unavailable (no active Piping data link)."); return; }
                try
                {
                    var properties = links.GetAllProperties(entity.ObjectId, true);
                    if (properties == null || properties.Count == 0) { if (plantObject) scene.Issues.Add("Object " + item.Handle + ": no Plant properties were returned."); return; }
                    // Empty keys are skipped and null values become "". A repeated key overwrites
                    // the earlier value.
                    foreach (var property in properties) if (!string.IsNullOrEmpty(property.Key)) item.Properties[property.Key] = property.Value ?? "";
                    // Up to three label values are taken in Tag, LineNumberTag, LineNumber order,
                    // blanks dropped and duplicates merged. Tag "P-101" with LineNumber "L-7"
                    // turns "Pipe [1A]" into "P-101 / L-7 — Pipe [1A]".
                    var labels = new[] { "Tag", "LineNumberTag", "LineNumber" }.Where(item.Properties.ContainsKey).Select(key => item.Properties[key]).Where(value => !string.IsNullOrWhiteSpace(value)).Distinct().ToArray();
                    if (labels.Length > 0) item.Name = string.Join(" / ", labels) + " — " + item.Name;
                }
                catch (Exception ex) { if (plantObject) scene.Issues.Add("Object " + item.Handle + ": Plant properties unavailable: " + ex.Message); }
            }

            /// <summary>
            /// Returns the layer id that governs visibility and color. It may be inherited, taken
            /// from the host layer table for Xref contents, or be the entity's own layer id.
            /// </summary>
            private ObjectId EffectiveLayer(Entity entity, ObjectId inheritedLayer)
            {
                // Entities on layer "0" inside an insert take the insert's layer.
                if (!inheritedLayer.IsNull && entity.Layer == "0") return inheritedLayer;
                // Nested xrefs may spell child layers in path form
                // ("X1|parent|child") or use a short local name. Merge the
                // accumulated prefix in both cases, so carry the concrete
                // host Name/ObjectId instead of the source layer ObjectId.
                var local = entity.Layer.Substring(entity.Layer.LastIndexOf('|') + 1);
                // With prefix "X1|X2" and an entity on "X2|Pipe" or "Pipe", this looks up
                // "X1|X2|Pipe" in the host table.
                if (xrefLayerPrefix.Length != 0 && hostLayers.TryGetValue(xrefLayerPrefix + "|" + local, out var layer)) return layer;
                // Falls back to the entity's full pipe-qualified name when the prefixed form is
                // not a host layer.
                if (xrefLayerPrefix.Length != 0 && entity.Layer.Contains("|") && hostLayers.TryGetValue(entity.Layer, out layer)) return layer;
                // At host level, or when neither lookup matches, the entity's own layer id is
                // used.
                return entity.LayerId;
            }

            /// <summary>
            /// Extends the current Xref prefix with a child Xref name, merging any overlap where
            /// the name already repeats the prefix's tail. With prefix "A|B", the name "B|C" gives
            /// "A|B|C" and the name "C" gives "A|B|C"; with no prefix the name is returned as it
            /// is.
            /// </summary>
            private string QualifyXref(string name)
            {
                if (xrefLayerPrefix.Length == 0) return name;
                if (name.Contains("|"))
                {
                    var parent = xrefLayerPrefix.Split('|');
                    var child = name.Split('|');
                    // The longest overlap is tried first, so the deepest shared segment run is
                    // merged, comparing names without regard to case.
                    for (int shared = Math.Min(parent.Length, child.Length); shared > 0; shared--)
                        if (parent.Skip(parent.Length - shared).SequenceEqual(child.Take(shared), StringComparer.OrdinalIgnoreCase))
                            return string.Join("|", parent.Take(parent.Length - shared).Concat(child));
                }
                return xrefLayerPrefix + "|" + name;
            }

            /// <summary>
            /// Applies the entity's own visibility flag, then its effective layer's frozen and off
            /// state.
            /// </summary>
            private bool Visible(Entity entity, ObjectId inheritedLayer)
            {
                if (!entity.Visible) return false;
                var layerId = EffectiveLayer(entity, inheritedLayer);
                // A null layer id, or one that is not a layer record, is treated as visible.
                if (layerId.IsNull) return true;
                var layer = transaction.GetObject(layerId, OpenMode.ForRead) as LayerTableRecord;
                // Inserts can be physically on an off layer while containing
                // visible child layers; per-entity XREF-host layers already
                // arrive through host-layer resolution.
                return layer == null || (!layer.IsFrozen && (!layer.IsOff || entity is BlockReference));
            }

            /// <summary>
            /// Returns RGB for the entity. ByBlock takes the enclosing insert's color when there is
            /// one; ByLayer, or ByBlock outside an insert, takes the effective layer's color.
            /// </summary>
            private double[] ResolveColor(Entity entity, ObjectId inheritedLayer)
            {
                var color = entity.Color;
                if (color.ColorMethod == ColorMethod.ByBlock && referenceColor != null)
                    return referenceColor.ToArray();
                if (color.ColorMethod == ColorMethod.ByLayer || color.ColorMethod == ColorMethod.ByBlock)
                {
                    var layerId = EffectiveLayer(entity, inheritedLayer);
                    if (!layerId.IsNull && transaction.GetObject(layerId, OpenMode.ForRead) is LayerTableRecord layer) color = layer.Color;
                }
                // If the color is still ByLayer or ByBlock, for example because no layer record
                // resolved, the fixed fallback triple is used.
                return color.ColorMethod == ColorMethod.ByLayer || color.ColorMethod == ColorMethod.ByBlock
                    ? new[] { .65, .72, .8 } : ExportColorConverter.CadRgb(color);
            }

            /// <summary>
            /// Explicit alpha wins. ByBlock uses the enclosing insert's value, and otherwise the
            /// layer's alpha is used if it has one.
            /// </summary>
            private Transparency ResolveTransparency(Entity entity, ObjectId inheritedLayer)
            {
                var transparency = entity.Transparency;
                if (transparency.IsByAlpha) return transparency;
                if (transparency.IsByBlock && referenceTransparency.HasValue) return referenceTransparency.Value;
                var layerId = EffectiveLayer(entity, inheritedLayer);
                if (!layerId.IsNull && transaction.GetObject(layerId, OpenMode.ForRead) is LayerTableRecord layer && layer.Transparency.IsByAlpha) return layer.Transparency;
                // Without any explicit alpha the result is alpha 255, which is fully opaque.
                return new Transparency(255);
            }

            /// <summary>
            /// Adds all triangles for one entity or nested piece to item, choosing a path by type.
            /// Inserts, Plant symbols and exploded pieces recurse back here with depth + 1 and the
            /// current effective layer, so their contents are combined into the same owner.
            /// </summary>
            private void CollectGeometry(Entity entity, Matrix3d transform,
                ExportObject item, int depth, ObjectId inheritedLayer)
            {
                progress?.Invoke(string.Format(
                    "Collecting geometry: {0:N0} objects, {1:N0} triangles…",
                    scene.Objects.Count, acceptedTriangles + item.Triangles.Count / 3), null);
                // The same 12-level limit as for Xrefs, applied here to block, symbol and explode
                // nesting.
                if (depth > 12) throw new InvalidOperationException("Geometry nesting exceeds 12 levels.");
                // Counts every visited piece across the whole export, so one huge or deeply
                // exploded selection stops the export instead of running without end.
                if (++visitedPieces > 500000) throw new ExportLimitException("Geometry traversal exceeds 500,000 pieces. Export a smaller selection.");
                // Nested pieces can be hidden or decorative even when their owner passed these
                // checks in ReadOwner, so the checks are repeated here.
                if (!Visible(entity, inheritedLayer)) { hiddenObjects++; return; }
                if (IsDecoration(entity)) { ignoredDecorations++; return; }
                var layer = EffectiveLayer(entity, inheritedLayer);

                if (entity is PnP3dObjects.Pipe pipe)
                {
                    var direction = pipe.EndPoint - pipe.StartPoint;
                    double radius = pipe.OuterDiameter / 2;
                    // NaN, infinite, zero or negative radius or length rejects the pipe before any
                    // vertices are added.
                    if (!Finite(radius) || radius <= 0 || !Finite(direction.Length) || direction.Length <= 0) throw new InvalidOperationException("Pipe dimensions are invalid.");
                    AddPipeEnvelope(pipe.StartPoint, pipe.EndPoint, radius, transform, item);
                    if (displayInsulation)
                    {
                        try { CollectPipeInsulation(pipe, transform, item, radius, layer); }
                        catch (OperationCanceledException) { throw; }
                        catch (ExportLimitException) { throw; }
                        catch (Exception ex) { scene.Issues.Add("Object " + item.Handle + ": insulation unavailable; bare pipe retained. " + ex.Message); }
                    }
                    // Every exported pipe gets this note, because only the solid outer cylinder is
                    // built.
                    scene.Issues.Add("Object " + item.Handle + ": pipe exported as its exterior cylinder envelope; bore is omitted.");
                    return;
                }
                if (entity is Solid3d || entity is Autodesk.AutoCAD.DatabaseServices.Surface) { Facet(entity, transform, item); return; }
                // The subdivided vertex and face arrays are used as they are; the vertex
                // collection is disposed after conversion.
                if (entity is SubDMesh subdMesh) { using (var vertices = subdMesh.SubDividedVertices) AddMesh(vertices, subdMesh.SubDividedFaceArray, transform, item); return; }
                if (entity is Face face)
                {
                    using (var vertices = new Point3dCollection())
                    {
                        var faces = new Int32Collection();
                        for (short i = 0; i < 4; i++) vertices.Add(face.GetVertexAt(i));
                        // A Face whose third and fourth corners coincide within the default
                        // tolerance is exported as one triangle of corners 0, 1 and 2.
                        bool triangle = vertices[2].IsEqualTo(vertices[3]);
                        faces.Add(triangle ? 3 : 4);
                        for (int i = 0; i < (triangle ? 3 : 4); i++) faces.Add(i);
                        AddMesh(vertices, faces, transform, item);
                    }
                    return;
                }
                if (entity is PnP3dObjects.Equipment equipment)
                {
                    // The equipment symbol is placed by the equipment's ECS inside the outer
                    // transform.
                    CollectSymbol(equipment.SymbolId, transform * equipment.Ecs, item, depth, layer);
                    // Equipment packages are built from NozzleSubParts which are not
                    // BlockReferences. Their stored block geometry and ECS must be read explicitly.
                    foreach (PnP3dObjects.NozzleSubPart subpart in equipment.AllSubParts)
                        CollectSymbol(subpart.SymbolId, transform * equipment.Ecs * subpart.Ecs, item, depth, layer);
                    // Nozzles compose their own ECS after the equipment's, so a nozzle moves with
                    // its equipment.
                    return;
                }
                if (entity is PnP3dObjects.Connector connector)
                {
                    // Connector bodies come first. Fitting insulation is added afterwards so that
                    // ReadOwner can promote it if the body produced nothing.
                    CollectConnector(connector, transform, item, depth, layer);
                    CollectFittingInsulation(connector, transform, item, layer);
                    return;
                }
                if (entity is PnP3dObjects.Support support)
                {
                    CollectSymbol(support.SymbolId, transform * support.Ecs, item, depth, layer);
                    return;
                }
                if (entity is PnP3dObjects.InlineAsset inlineAsset)
                {
                    CollectSymbol(inlineAsset.SymbolId, transform * inlineAsset.Ecs, item, depth, layer);
                    CollectFittingInsulation(inlineAsset, transform, item, layer);
                    return;
                }
                if (entity is BlockReference reference)
                {
                    // Block inserts, unlike Xrefs, add their contents to the current owner and
                    // carry the insert's ByBlock color and transparency down, restoring the outer
                    // values after.
                    if (reference is MInsertBlock) throw new InvalidOperationException("Multiple-insert block arrays are unsupported; expand the array before export.");
                    EnsureUnclipped(reference);
                    var oldColor = referenceColor;
                    var oldTransparency = referenceTransparency;
                    try
                    {
                        referenceColor = ResolveColor(reference, inheritedLayer);
                        referenceTransparency = ResolveTransparency(reference, inheritedLayer);
                        CollectSymbol(reference.BlockTableRecord, transform * reference.BlockTransform, item, depth, layer);
                    }
                    finally { referenceColor = oldColor; referenceTransparency = oldTransparency; }
                    return;
                }

                // Fallback for every other entity type: each exploded piece is collected one level
                // deeper under the same transform and layer.
                using (var exploded = new DBObjectCollection())
                {
                    try
                    {
                        entity.Explode(exploded);
                        if (exploded.Count == 0) throw new InvalidOperationException("No tessellatable geometry for " + entity.GetType().Name + ".");
                        bool meaningful = false;
                        foreach (DBObject child in exploded)
                        {
                            if (!(child is Entity childEntity)) throw new InvalidOperationException("Unsupported exploded geometry.");
                            if (!IsDecoration(childEntity)) meaningful = true;
                            CollectGeometry(childEntity, transform, item, depth + 1, layer);
                        }
                        // If every exploded piece is an annotation or curve, the owner is
                        // rejected, even though those pieces were counted as ignored.
                        if (!meaningful) throw new InvalidOperationException("Unsupported " + entity.GetType().Name + " produced only annotations or wire geometry; the owner cannot be exported completely.");
                    }
                    finally
                    {
                        // Exploded objects are temporary and never added to a database, so each
                        // one is disposed here; a failing dispose only adds a note.
                        foreach (DBObject child in exploded)
                        {
                            try { child.Dispose(); }
                            catch (Exception ex) { scene.Issues.Add("Object " + item.Handle + ": transient cleanup failed: " + ex.Message); }
                        }
                    }
                }
            }

            /// <summary>
            /// Records each connector subpart's category and size properties, then exports the
            /// geometry from the connector's native body explosion. It throws when no solid
            /// triangles came out, unless an insulation shell may still supply the geometry.
            /// </summary>
            private void CollectConnector(PnP3dObjects.Connector connector, Matrix3d transform,
                ExportObject item, int depth, ObjectId inheritedLayer)
            {
                var categories = new List<string>();
                var fastenerShapesWithoutSymbols = new HashSet<string>(StringComparer.Ordinal);
                int subpartIndex = 0;
                try
                {
                    foreach (PnP3dObjects.SubPart subpart in connector.AllSubParts)
                    {
                        subpartIndex++;
                        string type = subpart.GetType().Name;
                        try
                        {
                            // A subpart with no size type is listed by its runtime type name,
                            // otherwise as "Type (RuntimeType)".
                            string category = subpart.PartSizeProperties?.Type ?? "";
                            categories.Add(string.IsNullOrWhiteSpace(category) ? type : category + " (" + type + ")");
                            if (subpart is PnP3dObjects.BlockSubPart block)
                            {
                                if (block.SymbolId.IsNull || !block.SymbolId.IsValid || block.SymbolId.IsErased)
                                    scene.Issues.Add("Object " + item.Handle + ": connector " + type + " has no readable source symbol; native exploded geometry is required.");
                            }
                            else fastenerShapesWithoutSymbols.Add(type);
                        }
                        catch (Exception ex)
                        {
                            categories.Add(type);
                            scene.Issues.Add("Object " + item.Handle + ": connector subpart " + type + " could not be inspected: " + ex.Message);
                        }
                        // Non-block fastener and weld shapes may have no separately
                        // addressable source geometry. Preserve the properties that
                        // generated them and export only the assembly geometry supplied
                        // by PnP3dObjects' native Explode() output.
                        if (includeProperties) ReadConnectorSizeProperties(subpart, subpartIndex, item);
                    }
                }
                catch (Exception ex) { throw new InvalidOperationException("Connector subparts could not be read: " + ex.Message, ex); }
                // All subpart categories are stored in one comma-separated property.
                if (includeProperties && categories.Count > 0) item.Properties["GarmeVia.ConnectorSubparts"] = string.Join(", ", categories);
                if (fastenerShapesWithoutSymbols.Count > 0)
                    scene.Issues.Add("Object " + item.Handle + ": connector subparts "
                        + string.Join(", ", fastenerShapesWithoutSymbols.OrderBy(name => name))
                        + " have no separately exposed block symbol. Only geometry supplied by the "
                        + "native connector explosion is exported; replacement fastener or weld shapes "
                        + "are not generated.");

                // Capture every native visible solid, including butt-weld reinforcement and fastener shapes which do not expose BlockSubParts. IDs are transient and never cross transactions.
                using (PlantFittingInsulationGeometry.Result bodyResult = PlantFittingInsulationGeometry.BodyOnly(connector, () => ReportGeometry(item)))
                {
                    // The triangle count before collection shows whether the body explosion added
                    // anything.
                    int before = item.Triangles.Count;
                    // The body entities belong to bodyResult.Database, so reads during their
                    // collection must go through a transaction on that database. The outer
                    // transaction is put back in finally.
                    var outerTransaction = transaction;
                    using (var bodyTransaction = bodyResult.Database.TransactionManager.StartOpenCloseTransaction())
                    {
                        transaction = bodyTransaction;
                        try { foreach (Entity body in bodyResult.Body) CollectGeometry(body, transform, item, depth + 1, inheritedLayer); }
                        finally { transaction = outerTransaction; }
                    }
                    // When insulation is displayed and the connector has a positive insulation
                    // diameter, an empty body is allowed, because CollectFittingInsulation runs
                    // next and ReadOwner can promote its shell.
                    if (item.Triangles.Count == before && (!displayInsulation || connector.InsulationDiameter <= 0))
                        throw new InvalidOperationException("Connector has no supported visible solid geometry in its native explosion" + (categories.Count == 0 ? "." : " (subparts: " + string.Join(", ", categories) + ").") );
                }
            }

            /// <summary>
            /// Copies one subpart's size properties into item under keys like "Connector.2.Size".
            /// The index is 1-based in subpart order.
            /// </summary>
            private void ReadConnectorSizeProperties(PnP3dObjects.SubPart subpart, int index, ExportObject item)
            {
                string prefix = "Connector." + index.ToString(CultureInfo.InvariantCulture) + ".";
                try
                {
                    var size = subpart.PartSizeProperties;
                    var names = size?.PropNames;
                    if (size == null || names == null) return;
                    foreach (string name in names)
                    {
                        // Keys already present are kept, so the first value for a key wins.
                        if (string.IsNullOrEmpty(name) || item.Properties.ContainsKey(prefix + name)) continue;
                        try
                        {
                            var value = size.PropValue(name);
                            if (value == null) continue;
                            // Formattable values use the invariant culture, so 2.5 is stored as
                            // "2.5" whatever the machine's locale.
                            string text = value is IFormattable formattable
                                ? formattable.ToString(null, CultureInfo.InvariantCulture)
                                : value.ToString();
                            if (!string.IsNullOrWhiteSpace(text)) item.Properties.Add(prefix + name, text);
                        }
                        catch (Exception ex)
                        {
                            // A failing property adds a note and the loop moves to the next name;
                            // a failure reading the size object itself falls to the outer catch.
                            scene.Issues.Add("Object " + item.Handle + ": connector subpart " + index.ToString() + " property " + name + " could not be read: " + ex.Message);
                        }
                    }
                }
                catch (Exception ex)
                {
                    scene.Issues.Add("Object " + item.Handle + ": connector subpart " + index.ToString() + " size properties unavailable: " + ex.Message);
                }
            }

            /// <summary>
            /// Adds every entity in a block definition to item, placed by placement. Xref
            /// definitions reached this way extend the layer prefix for the duration of the call.
            /// </summary>
            private void CollectSymbol(ObjectId symbolId,
                Matrix3d placement, ExportObject item, int depth, ObjectId inheritedLayer)
            {
                if (!blockNotice)
                {
                    scene.Issues.Add("Block and Plant symbol contents are aggregated per owner, using the owner's layer, color and properties; nested layers and per-face materials are not exported separately. Visibility honors source hidden flags, frozen inserts, explicit child layers and inherited layer 0; an off insert can retain visible children on other layers.");
                    blockNotice = true;
                }
                if (symbolId.IsNull || !symbolId.IsValid || symbolId.IsErased) throw new InvalidOperationException("A component or subpart has no readable symbol geometry.");
                var block = transaction.GetObject(symbolId, OpenMode.ForRead) as BlockTableRecord;
                if (block == null) throw new InvalidOperationException("Symbol is not a block definition.");
                bool isXref = block.IsFromExternalReference || block.IsFromOverlayReference;
                // Overlay Xrefs reached inside another Xref are skipped silently, matching
                // ReadOwner.
                if (isXref && block.IsFromOverlayReference && xrefLayerPrefix.Length != 0) return;
                if (isXref) EnsureReadableXref(block);
                // Removed again in finally, so the same block may appear many times side by side
                // but never inside itself.
                if (!activeSymbols.Add(symbolId)) throw new InvalidOperationException("Cyclic block or Xref was skipped.");
                string oldPrefix = xrefLayerPrefix;
                try
                {
                    if (isXref) xrefLayerPrefix = QualifyXref(block.Name);
                    foreach (ObjectId childId in block)
                    {
                        // Non-entity records in the block are passed over.
                        if (!(transaction.GetObject(childId, OpenMode.ForRead) is Entity child)) continue;
                        CollectGeometry(child, placement, item, depth + 1, inheritedLayer);
                    }
                }
                finally { activeSymbols.Remove(symbolId); xrefLayerPrefix = oldPrefix; }
            }

            /// <summary>
            /// Loaded and resolved is required; anything else throws, and the owner is skipped with
            /// the status in the note.
            /// </summary>
            private static void EnsureReadableXref(BlockTableRecord record)
            {
                if (record.IsUnloaded || record.XrefStatus != XrefStatus.Resolved)
                    throw new InvalidOperationException("Xref '" + record.Name + "' is unloaded or unresolved (" + record.XrefStatus + "). Load it before exporting.");
            }

            /// <summary>
            /// Looks for a spatial filter stored under ACAD_FILTER/SPATIAL in the insert's
            /// extension dictionary. An enabled filter throws; a missing dictionary or entry counts
            /// as unclipped.
            /// </summary>
            private void EnsureUnclipped(BlockReference reference)
            {
                if (reference.ExtensionDictionary.IsNull) return;
                var xdict = (DBDictionary)transaction.GetObject(reference.ExtensionDictionary, OpenMode.ForRead);
                if (!xdict.Contains("ACAD_FILTER")) return;
                var filterDictionary = transaction.GetObject(xdict.GetAt("ACAD_FILTER"), OpenMode.ForRead) as DBDictionary;
                if (filterDictionary == null || !filterDictionary.Contains("SPATIAL")) return;
                var spatial = transaction.GetObject(filterDictionary.GetAt("SPATIAL"), OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.Filters.SpatialFilter;
                if (spatial != null && spatial.Definition.Enabled)
                    throw new InvalidOperationException("An active XCLIP boundary is unsupported. The clipped block/Xref was omitted; export an unclipped reference or its source selection.");
            }

            /// <summary>
            /// Tessellates a solid, surface or insulation shell through SubDMesh.GetObjectMesh. The
            /// surface deviation is scaled by the entity's extents size.
            /// </summary>
            private void Facet(Entity entity, Matrix3d transform, ExportObject item)
            {
                var extents = entity.GeometricExtents;
                var size = extents.MaxPoint - extents.MinPoint;
                var data = new MeshFaceterData
                {
                    FaceterMeshType = 2,
                    FaceterDevSurface = TessellationQuality.SurfaceDeviation(size.X, size.Y, size.Z),
                    FaceterDevNormal = TessellationQuality.NormalDeviationDegrees,
                    FaceterMaxGrid = TessellationQuality.MaximumGrid,
                    FaceterGridRatio = 0.0,
                    FaceterMaxEdgeLength = 0.0,
                    FaceterMinUGrid = 0,
                    FaceterMinVGrid = 0
                };
                var meshData = SubDMesh.GetObjectMesh(entity, data);
                // The vertex collection is disposed after use, and the color and material arrays
                // are disposed only if they are disposable.
                try { using (var vertices = meshData.VertexArray) AddMesh(vertices, meshData.FaceArray, transform, item); }
                finally { DisposeIfNeeded(meshData.ColorArray); DisposeIfNeeded(meshData.MaterialIdArray); }
            }

            /// <summary>
            /// Builds a closed cylinder between start and end. Vertices 0 to sides-1 form the start
            /// ring, sides to 2*sides-1 the end ring, then the two centers follow. With 16 segments
            /// that gives 34 vertices and 64 triangles.
            /// </summary>
            private void AddPipeEnvelope(Point3d start, Point3d end, double radius,
                Matrix3d transform, ExportObject item)
            {
                int sides = TessellationQuality.PipeRadialSegments;
                var axis = (end - start).GetNormal();
                // u and v form a unit basis perpendicular to the axis, so each ring point lies
                // exactly radius from its center.
                var u = axis.GetPerpendicularVector().GetNormal();
                var v = axis.CrossProduct(u).GetNormal();
                using (var vertices = new Point3dCollection())
                {
                    var faces = new Int32Collection();
                    void Triangle(int a, int b, int c) { faces.Add(3); faces.Add(a); faces.Add(b); faces.Add(c); }
                    for (int station = 0; station < 2; station++)
                        for (int i = 0; i < sides; i++)
                        {
                            double angle = 2 * Math.PI * i / sides;
                            var offset = (u * Math.Cos(angle) + v * Math.Sin(angle)) * radius;
                            vertices.Add((station == 0 ? start : end) + offset);
                        }
                    vertices.Add(start);
                    vertices.Add(end);
                    for (int i = 0; i < sides; i++)
                    {
                        int j = (i + 1) % sides;
                        // Each segment adds two side triangles joining the rings, plus one cap
                        // triangle at each end fanned from its center.
                        Triangle(i, j, sides + j); Triangle(i, sides + j, sides + i);
                        Triangle(2 * sides, j, i); Triangle(2 * sides + 1, sides + i, sides + j);
                    }
                    AddMesh(vertices, faces, transform, item);
                }
            }

            /// <summary>
            /// Builds an insulation tube around a pipe when the insulation radius exceeds the pipe
            /// radius. It has outer and inner walls and annular end caps, and is added as a shell
            /// of owner.
            /// </summary>
            private void CollectPipeInsulation(PnP3dObjects.Pipe pipe,
                Matrix3d transform, ExportObject owner, double pipeRadius, ObjectId effectiveLayer)
            {
                double outer;
                try { outer = pipe.InsulationDiameter / 2; }
                catch (Exception ex) { scene.Issues.Add("Object " + owner.Handle + ": pipe insulation diameter could not be read; bare pipe retained. " + ex.Message); return; }
                if (!Finite(outer)) { scene.Issues.Add("Object " + owner.Handle + ": non-finite insulation diameter ignored; bare pipe retained."); return; }
                // No shell is built when insulation is not thicker than the pipe, for example
                // outer 50 against radius 50.
                if (outer <= pipeRadius) return;
                if (!TryResolveInsulationAppearance(pipe, owner, effectiveLayer, out double opacity, out double[] insulationColor)) return;
                var shell = new ExportObject(); int sides = TessellationQuality.PipeRadialSegments;
                // A negative determinant means the transform mirrors geometry, so Triangle swaps
                // two indices to keep the faces pointing the same way.
                bool mirrored = transform.GetDeterminant() < 0;
                var axis = (pipe.EndPoint - pipe.StartPoint).GetNormal();
                var u = axis.GetPerpendicularVector().GetNormal(); var v = axis.CrossProduct(u).GetNormal();
                using (var vertices = new Point3dCollection())
                {
                    var faces = new Int32Collection();
                    void Triangle(int a, int b, int c) { faces.Add(3); faces.Add(a); faces.Add(mirrored ? c : b); faces.Add(mirrored ? b : c); }
                    // Rings 0 and 1 are the outer radius at start and end, and rings 2 and 3 the
                    // pipe radius at start and end.
                    for (int ring = 0; ring < 4; ring++) for (int i = 0; i < sides; i++)
                    {
                        double angle = 2 * Math.PI * i / sides; var offset = (u * Math.Cos(angle) + v * Math.Sin(angle)) * (ring < 2 ? outer : pipeRadius);
                        vertices.Add((ring % 2 == 0 ? pipe.StartPoint : pipe.EndPoint) + offset);
                    }
                    for (int i = 0; i < sides; i++)
                    {
                        // Each segment adds two outer wall triangles, two inner wall triangles
                        // wound the other way, and two triangles for each annular end cap.
                        int j = (i + 1) % sides; Triangle(i, j, sides + j); Triangle(i, sides + j, sides + i);
                        Triangle(2 * sides + i, 3 * sides + j, 2 * sides + j); Triangle(2 * sides + i, 3 * sides + i, 3 * sides + j);
                        Triangle(i, 2 * sides + j, j); Triangle(i, 2 * sides + i, 2 * sides + j);
                        Triangle(sides + i, sides + j, 3 * sides + j); Triangle(sides + i, 3 * sides + j, 3 * sides + i);
                    }
                    AddMesh(vertices, faces, transform, shell);
                }
                AppendInsulationGeometry(owner, shell, opacity, insulationColor);
            }

            /// <summary>
            /// Decides whether insulation may be shown and returns its opacity and RGB. It returns
            /// false with a note when the layer cannot be found, and false silently when that layer
            /// is off or frozen.
            /// </summary>
            private bool TryResolveInsulationAppearance(PnP3dObjects.Part part,
                ExportObject owner, ObjectId effectiveLayer, out double opacity, out double[] color)
            {
                opacity = .30; color = Array.Empty<double>();
                var hostLayer = effectiveLayer.IsNull ? null : transaction.GetObject(effectiveLayer, OpenMode.ForRead) as LayerTableRecord;
                LayerTableRecord layer = hostLayer;
                if (insulationLayerMode == 0)
                {
                    // In mode 0 the insulation layer is the host layer name plus "_Insulation", or
                    // "PnP3dInsulationLayer" when there is no host layer.
                    string target = hostLayer == null ? "PnP3dInsulationLayer" : hostLayer.Name + "_Insulation";
                    if (!hostLayers.TryGetValue(target, out var layerId)) { scene.Issues.Add("Object " + owner.Handle + ": insulation layer '" + target + "' is unavailable; insulation omitted because its visibility cannot be verified."); return false; }
                    layer = transaction.GetObject(layerId, OpenMode.ForRead) as LayerTableRecord;
                }
                else if (insulationLayerMode != 1) { scene.Issues.Add("Object " + owner.Handle + ": insulation layer mode is unavailable; insulation omitted because its visibility cannot be verified."); return false; }

                if (layer == null) { scene.Issues.Add("Object " + owner.Handle + ": insulation layer is unavailable; insulation omitted because its visibility cannot be verified."); return false; }
                if (layer.IsOff || layer.IsFrozen) return false;
                opacity = PlantInsulationDisplay.ResolveOpacity(insulationTransparency, layer, hostLayer, ResolveTransparency(part, effectiveLayer));
                color = insulationColor == 0 ? ResolveColor(part, effectiveLayer) : ExportColorConverter.CadRgb(layer.Color);
                // An ACI index from 1 to 255 overrides the layer color chosen just above.
                if (insulationColor > 0 && insulationColor < 256)
                    using (var picked = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, (short)insulationColor)) color = ExportColorConverter.CadRgb(picked);
                return true;
            }

            /// <summary>
            /// Merges geometry into the owner's shell with the same opacity and color, or starts a
            /// new one. So one owner gets one shell per distinct appearance, named "H/insulation",
            /// then "H/insulation/1", and so on.
            /// </summary>
            private void AppendInsulationGeometry(ExportObject owner, ExportObject geometry, double opacity, double[] color)
            {
                if (geometry.Triangles.Count == 0) return;
                if (!insulationMeshes.TryGetValue(owner, out var shells)) insulationMeshes.Add(owner, shells = new List<ExportObject>());
                // Appearance must match exactly, by opacity value and by each color component.
                var shell = shells.FirstOrDefault(candidate => candidate.Opacity == opacity && color.AsSpan().SequenceEqual(candidate.Color));
                bool created = shell == null;
                // A new shell copies the owner's name, layer and properties into its own
                // case-insensitive dictionary, and keeps OwnerHandle so it stays linked.
                if (shell == null) shell = new ExportObject { Handle = owner.Handle + "/insulation" + (shells.Count == 0 ? "" : "/" + shells.Count.ToString(CultureInfo.InvariantCulture)), OwnerHandle = owner.Handle, IsInsulation = true, Opacity = opacity, Name = owner.Name, Layer = owner.Layer, Color = color, Properties = new Dictionary<string, string>(owner.Properties, StringComparer.OrdinalIgnoreCase) };
                // Incoming indices are shifted by the shell's current vertex count. If the shell
                // already has 30 coordinates, that is 10 vertices, so index 0 becomes 10.
                int offset = shell.Positions.Count / 3;
                shell.Positions.AddRange(geometry.Positions);
                shell.Triangles.AddRange(geometry.Triangles.Select(index => index + offset));
                if (created) shells.Add(shell);
            }

            /// <summary>
            /// Adds a native insulation shell for an inline asset or connector with a positive
            /// insulation diameter. Any failure other than cancellation or a cap keeps the
            /// component geometry and adds a note.
            /// </summary>
            private void CollectFittingInsulation(PnP3dObjects.Part part,
                Matrix3d transform, ExportObject owner, ObjectId effectiveLayer)
            {
                if (!displayInsulation) return;
                try
                {
                    // Only inline assets and connectors have an insulation diameter here; other
                    // parts get 0 and return.
                    double insulationDiameter = part is PnP3dObjects.InlineAsset asset ? asset.InsulationDiameter : part is PnP3dObjects.Connector connector ? connector.InsulationDiameter : 0;
                    if (!Finite(insulationDiameter) || insulationDiameter <= 0) return;
                    if (!TryResolveInsulationAppearance(part, owner, effectiveLayer, out double opacity, out double[] rgb)) return;
                    using (var captured = PlantFittingInsulationGeometry.Capture(part, () => ReportGeometry(owner)))
                    {
                        if (captured.Shells.Count == 0) { scene.Issues.Add("Object " + owner.Handle + ": native fitting insulation produced no supported solids despite a positive insulation diameter; component geometry retained."); return; }
                        var shell = new ExportObject();
                        foreach (Entity shellEntity in captured.Shells)
                        {
                            if (shellEntity is SubDMesh mesh) using (var vertices = mesh.SubDividedVertices) AddMesh(vertices, mesh.SubDividedFaceArray, transform, shell);
                            else Facet(shellEntity, transform, shell);
                        }
                        // Under a mirroring transform, each captured triangle has its second and
                        // third indices swapped to keep its facing.
                        if (transform.GetDeterminant() < 0)
                            for (int i = 0; i < shell.Triangles.Count; i += 3) { int swap = shell.Triangles[i + 1]; shell.Triangles[i + 1] = shell.Triangles[i + 2]; shell.Triangles[i + 2] = swap; }
                        AppendInsulationGeometry(owner, shell, opacity, rgb);
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (ExportLimitException) { throw; }
                catch (Exception ex) { scene.Issues.Add("Object " + owner.Handle + ": component insulation availability could not be checked; component geometry retained. " + ex.Message); }
            }

            /// <summary>
            /// Appends vertices in world coordinates and triangles to item. The face list holds a
            /// vertex count and then that many indices, repeated; 3 becomes a triangle and 4 is
            /// split by AddQuad. For example, [3,0,1,2, 4,1,2,3,0] gives one triangle and one quad.
            /// </summary>
            private void AddMesh(Point3dCollection vertices, Int32Collection faces,
                Matrix3d transform, ExportObject item)
            {
                // The sum uses long arithmetic so that the check against int.MaxValue cannot
                // overflow itself.
                if ((long)item.Positions.Count + (long)vertices.Count * 3 > int.MaxValue)
                    throw new ExportLimitException("A single mesh exceeds the supported array size. Split this component before exporting.");
                // Indices in faces are local to vertices, so they are shifted by the number of
                // vertices already in item.
                int offset = item.Positions.Count / 3;
                int pointCount = 0;
                foreach (Point3d inputVertex in vertices)
                {
                    // Report progress periodically while transforming large meshes.
                    if (++pointCount % 4096 == 0) ReportGeometry(item);
                    var world = inputVertex.TransformBy(transform);
                    // A NaN or infinite coordinate after transformation rejects the mesh.
                    if (!Finite(world.X) || !Finite(world.Y) || !Finite(world.Z)) throw new InvalidOperationException("Mesh has non-finite coordinates.");
                    item.Positions.Add(world.X); item.Positions.Add(world.Y); item.Positions.Add(world.Z);
                }
                for (int indexPointer = 0; indexPointer < faces.Count;)
                {
                    if (indexPointer % 4096 == 0) ReportGeometry(item);
                    int count = faces[indexPointer++];
                    // A count outside 3 to 4, or one that runs past the end of the list, rejects
                    // the whole mesh; larger polygons are never fanned.
                    if (count < 3 || count > 4 || indexPointer + count > faces.Count)
                        throw new InvalidOperationException("Mesh contains an invalid face or a polygon with more than four vertices; no unsafe fan triangulation is used.");
                    var indexes = new int[count];
                    for (int i = 0; i < count; i++)
                    {
                        indexes[i] = faces[indexPointer++];
                        // Each index must point into this call's vertices, before the offset is
                        // applied.
                        if (indexes[i] < 0 || indexes[i] >= vertices.Count) throw new InvalidOperationException("Mesh contains an invalid vertex index.");
                    }
                    if (count == 3) AddTriangle(item, indexes[0] + offset, indexes[1] + offset, indexes[2] + offset);
                    else AddQuad(item, vertices, indexes, offset);
                }
                // A final report makes the large-model check see this mesh's triangles even when
                // it had fewer than 4096 vertices.
                ReportGeometry(item);
            }

            /// <summary>
            /// Splits a possibly non-convex planar quad into two triangles that keep the original
            /// winding. It throws when the quad is degenerate, self-crossing or cannot be split.
            /// </summary>
            private void AddQuad(ExportObject item, Point3dCollection vertices, int[] quad, int offset)
            {
                var points = quad.Select(i => vertices[i]).ToArray();
                var summedNormal = new Vector3d();
                // Summing fan cross products from vertex 0 gives a normal whose largest component
                // picks the axis to drop for the 2D projection.
                for (int i = 0; i < 4; i++) { var a = points[i] - points[0]; var b = points[(i + 1) % 4] - points[0]; summedNormal += a.CrossProduct(b); }
                int drop = Math.Abs(summedNormal.X) > Math.Abs(summedNormal.Y) ? 0 : 1;
                if (Math.Abs(summedNormal.Z) > Math.Abs(drop == 0 ? summedNormal.X : summedNormal.Y)) drop = 2;
                var loop = points.Select(p => p - points[0]).Select(p => drop == 0 ? new Point2d(p.Y, p.Z) : drop == 1 ? new Point2d(p.X, p.Z) : new Point2d(p.X, p.Y)).ToArray();
                // Opposite edges 0-1 with 2-3, and 1-2 with 3-0, must not cross properly in the
                // projection.
                if (SegmentsCross(loop[0], loop[1], loop[2], loop[3]) || SegmentsCross(loop[1], loop[2], loop[3], loop[0])) throw new InvalidOperationException("Self-intersecting quad.");
                double area = 0;
                // This is the shoelace sum, twice the signed area; its sign gives the loop's
                // orientation for the convexity tests.
                for (int i = 0; i < 4; i++) area += loop[i].X * loop[(i + 1) % 4].Y - loop[(i + 1) % 4].X * loop[i].Y;
                if (Math.Abs(area) < 1e-20) throw new InvalidOperationException("Degenerate or self-intersecting quad.");
                double areaSign = Math.Sign(area);
                for (int i = 0; i < 4; i++)
                {
                    // For each vertex i, the split is along the diagonal from the previous vertex
                    // a to the next vertex b, giving triangles (a,i,b) and (a,b,c). With i = 0
                    // that is (3,0,1) and (3,1,2).
                    int a = (i + 3) % 4, b = (i + 1) % 4, c = (i + 2) % 4;
                    var pa = loop[a]; var pb = loop[i]; var pc = loop[b]; var pd = loop[c];
                    bool convex = Cross(pa, pb, pc) * areaSign > 0;
                    bool containsOpposite = Cross(pa, pb, pd) * areaSign >= 0 && Cross(pb, pc, pd) * areaSign >= 0 && Cross(pc, pa, pd) * areaSign >= 0;
                    // The diagonal is used only if corner i turns with the loop, vertex c lies
                    // outside triangle (a,i,b), and triangle (a,b,c) has the loop's orientation;
                    // otherwise the next vertex is tried.
                    if (!convex || containsOpposite || Cross(pc, pd, pa) * areaSign <= 0) continue;
                    AddTriangle(item, quad[a] + offset, quad[i] + offset, quad[b] + offset);
                    AddTriangle(item, quad[a] + offset, quad[b] + offset, quad[c] + offset);
                    return;
                }
                throw new InvalidOperationException("Quad cannot be triangulated safely.");
            }

            private void AddTriangle(ExportObject item, int a, int b, int c)
            { item.Triangles.Add(a); item.Triangles.Add(b); item.Triangles.Add(c); }

            /// <summary>
            /// Reports progress including the current item's uncommitted triangles. It fires the
            /// large-model callback and note once, the first time the total passes
            /// ExportScene.LargeModelWarningTriangles.
            /// </summary>
            private void ReportGeometry(ExportObject item)
            {
                long triangles = acceptedTriangles + item.Triangles.Count / 3;
                progress?.Invoke(string.Format(
                    "Collecting geometry: {0:N0} objects, {1:N0} triangles…",
                    scene.Objects.Count, triangles), null);
                if (!warnedLargeModel && triangles > ExportScene.LargeModelWarningTriangles)
                {
                    warnedLargeModel = true;
                    largeModelWarning?.Invoke(triangles);
                    scene.Issues.Add("Large model: more than one million triangles. Export and opening the delivery can take longer and require substantial memory.");
                }
            }

            /// <summary>
            /// Totals are written only when nonzero, as two count-prefixed lines.
            /// </summary>
            internal void AddSummary()
            {
                if (ignoredDecorations > 0) scene.Issues.Add(ignoredDecorations + " non-volumetric annotations, curves or points ignored.");
                if (hiddenObjects > 0) scene.Issues.Add(hiddenObjects + " invisible entities or entities on off/frozen layers ignored.");
            }

            /// <summary>
            /// The z component of (b - a) × (c - a): positive when a, b, c turn counterclockwise,
            /// and zero when they are collinear.
            /// </summary>
            private static double Cross(Point2d a, Point2d b, Point2d c)
            { return (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X); }

            /// <summary>
            /// True only for a proper crossing; touching endpoints or collinear segments give a
            /// zero sign and return false.
            /// </summary>
            private static bool SegmentsCross(Point2d a, Point2d b, Point2d c, Point2d d)
            { return Math.Sign(Cross(a, b, c)) * Math.Sign(Cross(a, b, d)) < 0 && Math.Sign(Cross(c, d, a)) * Math.Sign(Cross(c, d, b)) < 0; }

            private static void DisposeIfNeeded(object collection)
            {
                if (collection is IDisposable disposable) disposable.Dispose();
            }

            private static bool Finite(double value)
            { return !double.IsNaN(value) && !double.IsInfinity(value); }

            /// <summary>
            /// Zero-thickness lines, circles, arcs, polylines and text carry no volume, and neither
            /// do 3D polylines, splines, ellipses, MText, points, dimensions, leaders and hatches.
            /// These are counted and skipped. Entities with thickness fall through to the explode
            /// path instead.
            /// </summary>
            private static bool IsDecoration(Entity entity)
            {
                return (entity is Line line && line.Thickness == 0)
                    || (entity is Circle circle && circle.Thickness == 0)
                    || (entity is Arc arc && arc.Thickness == 0)
                    || (entity is Polyline polyline && polyline.Thickness == 0)
                    || (entity is Polyline2d polyline2d && polyline2d.Thickness == 0)
                    || entity is Polyline3d
                    || entity is Spline
                    || entity is Ellipse
                    || (entity is DBText text && text.Thickness == 0)
                    || entity is MText
                    || entity is DBPoint
                    || entity is Dimension
                    || entity is Leader
                    || entity is MLeader
                    || entity is Hatch;
            }
        }
    }
}
