/*
 * Rebuilds the attribute references on every layout-level reference to a named block so they match
 * that block's current non-constant attribute definitions, and carries old text over by tag. The
 * three-argument SyncReferences resolves the definition by block-table name, falls back to the
 * first matching reference, and passes it to the four-argument overload. That overload reads the
 * definitions once, walks model and paper space layouts (skipping external references), and hands
 * each matching reference to SyncReference. All work happens in the caller's transaction, which
 * the caller must commit for the new attributes to persist.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System.Collections.Generic;

namespace Plant3DUtilities.Core;

internal static class BlockAttributeSync
{
    /// <summary>
    /// Returns the number of attribute references created across all references, not the number of
    /// references; for example, 3 references and 2 definitions give 6. It returns 0 when neither
    /// lookup finds a definition.
    /// </summary>
    public static int SyncReferences(
        Database db,
        Transaction tr,
        string blockName)
    {
        ObjectId definitionId = FindBlockDefinition(db, tr, blockName);
        if (definitionId.IsNull)
        {
            definitionId = FindBlockDefinitionFromReferences(
                db,
                tr,
                blockName);
        }

        return definitionId.IsNull
            ? 0
            : SyncReferences(db, tr, blockName, definitionId);
    }

    public static int SyncReferences(
        Database db,
        Transaction tr,
        string blockName,
        ObjectId blockDefinitionId)
    {
        // A null definition id returns 0 before the database is touched.
        if (blockDefinitionId.IsNull)
        {
            return 0;
        }

        // The definitions are read once and reused for every reference. Their order follows the
        // definition's entity order, which becomes the order of the recreated attributes.
        List<AttributeDefinition> definitions =
            ReadAttributeDefinitions(tr, blockDefinitionId);
        int synchronized = 0;

        BlockTable blockTable =
            (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        foreach (ObjectId layoutId in blockTable)
        {
            BlockTableRecord? layout =
                tr.GetObject(layoutId, OpenMode.ForRead)
                    as BlockTableRecord;
            if (layout is null)
            {
                continue;
            }

            // Only layout records are walked, so references nested inside other block definitions
            // are not synced.
            if (!layout.IsLayout || layout.IsFromExternalReference)
            {
                continue;
            }

            foreach (ObjectId objectId in layout)
            {
                if (objectId.IsNull || objectId.IsErased)
                {
                    continue;
                }

                BlockReference? blockReference =
                    tr.GetObject(objectId, OpenMode.ForRead)
                        as BlockReference;
                if (blockReference is null ||
                    !MatchesBlockName(blockReference, tr, blockName))
                {
                    continue;
                }

                synchronized += SyncReference(
                    tr,
                    blockReference,
                    definitions);
            }
        }

        return synchronized;
    }

    /// <summary>
    /// Erased entities are skipped, which matters right after RedefineBlock has erased the old
    /// contents in the same transaction. Constant definitions and blank tags are left out, so
    /// constant values get no attribute reference.
    /// </summary>
    private static List<AttributeDefinition> ReadAttributeDefinitions(
        Transaction tr,
        ObjectId blockDefinitionId)
    {
        BlockTableRecord blockDefinition =
            (BlockTableRecord)tr.GetObject(
                blockDefinitionId,
                OpenMode.ForRead);

        List<AttributeDefinition> definitions = new();
        foreach (ObjectId objectId in blockDefinition)
        {
            if (objectId.IsNull || objectId.IsErased)
            {
                continue;
            }

            AttributeDefinition? definition =
                tr.GetObject(objectId, OpenMode.ForRead)
                    as AttributeDefinition;
            if (definition is not null &&
                !definition.Constant &&
                !string.IsNullOrWhiteSpace(definition.Tag))
            {
                definitions.Add(definition);
            }
        }

        return definitions;
    }

    /// <summary>
    /// Works in three passes: it saves existing text by tag, erases every attribute, then creates
    /// one attribute per definition. Example: old TITLE="A" and OLD="x" with new definitions TITLE
    /// and REV give TITLE="A", REV with its default text, and no OLD; the method returns 2.
    /// </summary>
    private static int SyncReference(
        Transaction tr,
        BlockReference blockReference,
        IReadOnlyList<AttributeDefinition> definitions)
    {
        // Tags compare case-insensitively, so "Title" and "TITLE" share one value, and the first
        // occurrence wins because of the ContainsKey check.
        Dictionary<string, string> values = new(StringComparer.OrdinalIgnoreCase);
        foreach (ObjectId attributeId in blockReference.AttributeCollection)
        {
            if (attributeId.IsNull || attributeId.IsErased)
            {
                continue;
            }

            AttributeReference? attribute =
                tr.GetObject(attributeId, OpenMode.ForRead)
                    as AttributeReference;
            if (attribute is null)
            {
                continue;
            }

            string tag = attribute.Tag ?? "";
            if (!string.IsNullOrWhiteSpace(tag) &&
                !values.ContainsKey(tag))
            {
                values[tag] = attribute.TextString ?? "";
            }
        }

        // The reference arrives opened ForRead, so it must be upgraded before its attribute
        // collection can be changed.
        blockReference.UpgradeOpen();
        foreach (ObjectId attributeId in blockReference.AttributeCollection)
        {
            if (attributeId.IsNull || attributeId.IsErased)
            {
                continue;
            }

            AttributeReference? attribute =
                tr.GetObject(attributeId, OpenMode.ForWrite)
                    as AttributeReference;
            if (attribute is not null)
            {
                attribute.Erase();
            }
        }

        int count = 0;
        Database db = blockReference.Database;
        Matrix3d transform = blockReference.BlockTransform;
        foreach (AttributeDefinition definition in definitions)
        {
            AttributeReference attribute = new();
            // Copies the definition's properties and places the attribute through the reference's
            // transform: insertion point, scale and rotation.
            attribute.SetAttributeFromBlock(definition, transform);
            if (values.TryGetValue(definition.Tag ?? "", out string? value))
            {
                attribute.TextString = value;
            }

            // The attribute is appended to the reference before it is registered with the
            // transaction, so it commits or aborts together with the other changes.
            blockReference.AttributeCollection.AppendAttribute(attribute);
            tr.AddNewlyCreatedDBObject(attribute, true);
            RefreshAttributeDisplay(attribute, db);
            count++;
        }

        blockReference.RecordGraphicsModified(true);
        return count;
    }

    /// <summary>
    /// Multiline attributes rebuild their MText content. AdjustAlignment then recomputes justified
    /// placement against the database before a redraw is flagged.
    /// </summary>
    private static void RefreshAttributeDisplay(
        AttributeReference attribute,
        Database db)
    {
        if (attribute.IsMTextAttribute)
        {
            attribute.UpdateMTextAttribute();
        }

        attribute.AdjustAlignment(db);
        attribute.RecordGraphicsModified(true);
    }

    private static ObjectId FindBlockDefinition(
        Database db,
        Transaction tr,
        string blockName)
    {
        // A blank name returns Null, so the reference fallback runs with a blank name, matches
        // nothing, and the result is 0.
        if (string.IsNullOrWhiteSpace(blockName))
        {
            return ObjectId.Null;
        }

        BlockTable blockTable =
            (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        return blockTable.Has(blockName)
            ? blockTable[blockName]
            : ObjectId.Null;
    }

    /// <summary>
    /// Returns the definition of the first matching layout reference, preferring its dynamic master
    /// over an anonymous copy.
    /// </summary>
    private static ObjectId FindBlockDefinitionFromReferences(
        Database db,
        Transaction tr,
        string blockName)
    {
        BlockTable blockTable =
            (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        foreach (ObjectId layoutId in blockTable)
        {
            BlockTableRecord? layout =
                tr.GetObject(layoutId, OpenMode.ForRead)
                    as BlockTableRecord;
            if (layout is null ||
                !layout.IsLayout ||
                layout.IsFromExternalReference)
            {
                continue;
            }

            foreach (ObjectId objectId in layout)
            {
                if (objectId.IsNull || objectId.IsErased)
                {
                    continue;
                }

                BlockReference? blockReference =
                    tr.GetObject(objectId, OpenMode.ForRead)
                        as BlockReference;
                if (blockReference is null ||
                    !MatchesBlockName(blockReference, tr, blockName))
                {
                    continue;
                }

                return blockReference.DynamicBlockTableRecord.IsNull
                    ? blockReference.BlockTableRecord
                    : blockReference.DynamicBlockTableRecord;
            }
        }

        return ObjectId.Null;
    }

    private static bool MatchesBlockName(
        BlockReference blockReference,
        Transaction tr,
        string blockName)
    {
        // Matching ignores case and accepts either the reference's own block name or its dynamic
        // master's name, so an anonymous copy of a dynamic block matches the master's name.
        if (string.IsNullOrWhiteSpace(blockName))
        {
            return false;
        }

        string name = ResolveBlockName(blockReference, tr, false);
        string effectiveName = ResolveBlockName(blockReference, tr, true);
        return string.Equals(
                name,
                blockName,
                StringComparison.OrdinalIgnoreCase) ||
            string.Equals(
                effectiveName,
                blockName,
                StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Resolves the name by trying the chosen block record first. If that throws or yields no
    /// record, it falls back to the reference's Name, and then to an empty string.
    /// </summary>
    private static string ResolveBlockName(
        BlockReference blockReference,
        Transaction tr,
        bool preferEffectiveName)
    {
        ObjectId btrId = preferEffectiveName &&
                         !blockReference.DynamicBlockTableRecord.IsNull
            ? blockReference.DynamicBlockTableRecord
            : blockReference.BlockTableRecord;

        try
        {
            if (tr.GetObject(btrId, OpenMode.ForRead)
                    is BlockTableRecord record)
            {
                return record.Name ?? "";
            }
        }
        catch
        {
        }

        try
        {
            return blockReference.Name ?? "";
        }
        catch
        {
            return "";
        }
    }
}
