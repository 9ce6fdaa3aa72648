/*
 * Maps a selected drawing object to the database row whose tag should be edited. Resolve finds the
 * object's own row, class and table, then looks for an owning row. It tries a line group first,
 * via piping ids, relationship tables or related rows, then a parent named by the class prefix of
 * the table's tag format. If neither is found, the object's own row is used. Class checks compare
 * names and inheritance chains case-insensitively, and lookup failures become -1 or null, so a
 * failed query falls through to the next strategy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.PnP3dTagUtil;
using Autodesk.ProcessPower.ProjectManager;
using AssigntagExtended.Plant;

namespace AssigntagExtended.Core;

internal static class TagTargetResolver
{
    /// <summary>
    /// Returns null when the object has no row, class or table, or when the final table does not
    /// look taggable. Otherwise the target carries both the direct row and the chosen owner row.
    /// </summary>
    public static TagTarget? Resolve(
        ObjectId objectId,
        Project project,
        DataLinksManager dlm,
        string partKey)
    {
        // Some signal/instrument lines expose the same AutoCAD ObjectId that
        // actually belongs to the line segment row, while Assigntag's tag table
        // for SignalLineGroup is keyed by the related group row. Resolve the
        // direct row first, then derive the owning group row, falling back to
        // the direct row when no owner is found.
        int rowId;
        string className;
        PnPTable? table;
        try
        {
            // A negative row id means the object is not linked to a project database row.
            rowId = dlm.FindAcPpRowId(objectId);
            if (rowId < 0) return null;

            className = dlm.GetObjectClassname(rowId);
            if (string.IsNullOrWhiteSpace(className)) return null;

            table = dlm.GetPnPDatabase()?.Tables[className];
            if (table == null) return null;
        }
        catch
        {
            return null;
        }

        // Order matters: the line-group lookup runs before the tag-format prefix lookup, and the
        // direct row becomes the target only when both return -1.
        int groupRowId = FindLineGroupRow(dlm, objectId, rowId, className, partKey);
        if (groupRowId < 0)
            groupRowId = FindPrefixedTagOwner(project, dlm, rowId, className, table);
        if (groupRowId < 0)
            groupRowId = rowId;

        string targetClassName = className;
        PnPTable? targetTable = table;
        // If the owner's class or table cannot be read, the whole target reverts to the direct
        // row, so an owner id is never paired with the direct row's table.
        if (groupRowId != rowId)
        {
            try
            {
                targetClassName = dlm.GetObjectClassname(groupRowId);
                targetTable = dlm.GetPnPDatabase()?.Tables[targetClassName];
            }
            catch
            {
                groupRowId = rowId;
                targetClassName = className;
                targetTable = table;
            }
        }

        // A null owner table is not reverted to the direct row; it makes Resolve return null.
        if (targetTable == null) return null;
        if (!LooksTaggable(project, dlm, targetTable, targetClassName)) return null;

        return new TagTarget(
            objectId, rowId, className, groupRowId, targetClassName,
            partKey, project, dlm, targetTable);
    }

    /// <summary>
    /// Returns -1 unless the class or its chain is a line segment. For the Piping part, the tag
    /// utility's line-group id is tried first and kept only if its row is a P3dLineGroup. After
    /// that come the relationship tables chosen by chain, then any related PipeLineGroup, then any
    /// related SignalLineGroup.
    /// </summary>
    private static int FindLineGroupRow(DataLinksManager dlm, ObjectId objectId,
        int rowId, string className, string partKey)
    {
        IReadOnlyList<string> chain = PlantClassProvider.GetClassChain(className);
        if (!IsLineSegmentClass(className, chain)) return -1;

        if (string.Equals(partKey, "Piping", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                // Exceptions here are ignored so that the relationship lookups below still run.
                int viaObjId = PnP3dTagFormat.lineGroupIdFromObjId(objectId);
                if (IsRowOfClass(dlm, viaObjId, "P3dLineGroup")) return viaObjId;
            }
            catch
            {
            }
        }

        if (chain.Contains("SignalLines", StringComparer.OrdinalIgnoreCase))
        {
            int signalGroupRowId = FindRelatedRowByRelationshipTable(
                dlm, rowId, "SignalLineGroupRelationship", "SignalLine", "SignalLineGroup");
            if (signalGroupRowId >= 0) return signalGroupRowId;
        }

        if (chain.Contains("PipeLines", StringComparer.OrdinalIgnoreCase) ||
            chain.Contains("Line", StringComparer.OrdinalIgnoreCase) ||
            chain.Contains("Lines", StringComparer.OrdinalIgnoreCase))
        {
            int pipeGroupRowId = FindRelatedRowByRelationshipTable(
                dlm, rowId, "PipeLineGroupRelationship", "PipeLine", "PipeLineGroup");
            if (pipeGroupRowId >= 0) return pipeGroupRowId;
        }

        int pipeRowId = FindRelatedRowOfClass(dlm, rowId, "PipeLineGroup");
        if (pipeRowId >= 0) return pipeRowId;

        return FindRelatedRowOfClass(dlm, rowId, "SignalLineGroup");
    }

    /// <summary>
    /// A direct name match or any ancestor in the chain counts, so a class whose chain contains
    /// Pipes matches even though its own name is not listed.
    /// </summary>
    private static bool IsLineSegmentClass(string className, IReadOnlyList<string> chain)
    {
        string[] lineSegmentClasses =
        {
            "Line", "Lines",
            "PipeLine", "PipeLines", "PipeLineSegment", "PipeLineSegments",
            "SignalLine", "SignalLines",
            "Primary", "Secondary",
            "Pipe", "Pipes", "PipeSegment", "PipeSegments",
            "P3dLineSegment", "P3dLineSegments"
        };

        if (Array.Exists(lineSegmentClasses,
                c => string.Equals(c, className, StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        return chain.Any(c => Array.Exists(lineSegmentClasses,
            known => string.Equals(known, c, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Uses the common class prefix of the table's tag-format tokens as the owner class. A
    /// line-group prefix is applied only to line-segment objects, so other rows of that table keep
    /// their own row. Related rows are tried first, then the matching relationship table for
    /// PipeLineGroup or SignalLineGroup.
    /// </summary>
    private static int FindPrefixedTagOwner(Project project, DataLinksManager dlm,
        int rowId, string className, PnPTable table)
    {
        try
        {
            IReadOnlyList<TagFormatReader.Token> tokens =
                TagFormatReader.GetFormatTokens(project, table);
            string prefix = TagFormatReader.GetCommonClassPrefix(tokens);
            if (string.IsNullOrWhiteSpace(prefix)) return -1;

            IReadOnlyList<string> chain = PlantClassProvider.GetClassChain(className);
            if (IsLineGroupClass(prefix) && !IsLineSegmentClass(className, chain))
                return -1;

            int directParent = FindRelatedRowOfClass(dlm, rowId, prefix);
            if (directParent >= 0) return directParent;

            if (string.Equals(prefix, "PipeLineGroup", StringComparison.OrdinalIgnoreCase))
            {
                return FindRelatedRowByRelationshipTable(
                    dlm, rowId, "PipeLineGroupRelationship", "PipeLine", "PipeLineGroup");
            }

            if (string.Equals(prefix, "SignalLineGroup", StringComparison.OrdinalIgnoreCase))
            {
                return FindRelatedRowByRelationshipTable(
                    dlm, rowId, "SignalLineGroupRelationship", "SignalLine", "SignalLineGroup");
            }
        }
        catch
        {
        }
        return -1;
    }

    private static bool IsLineGroupClass(string className)
    {
        string[] lineGroupClasses =
        {
            "PipeLineGroup", "PipeLineGroups",
            "SignalLineGroup", "SignalLineGroups",
            "P3dLineGroup", "P3dLineGroups",
            "LineGroup", "LineGroups"
        };

        if (Array.Exists(lineGroupClasses,
                c => string.Equals(c, className, StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        return PlantClassProvider.GetClassChain(className).Any(c =>
            Array.Exists(lineGroupClasses, known =>
                string.Equals(known, c, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Returns the first related row, other than the row itself, whose class or class chain
    /// matches; the order follows GetRelatedRowIds.
    /// </summary>
    private static int FindRelatedRowOfClass(DataLinksManager dlm, int rowId,
        string targetClassName)
    {
        try
        {
            var related = dlm.GetRelatedRowIds(rowId);
            if (related == null) return -1;
            foreach (int relatedId in related)
            {
                if (relatedId == rowId) continue;
                if (IsRowOfClass(dlm, relatedId, targetClassName))
                    return relatedId;
            }
        }
        catch
        {
        }
        return -1;
    }

    /// <summary>
    /// First selects rows with this row in the source role and returns the target column. If that
    /// yields nothing or throws, it selects with this row in the target role and returns the source
    /// column. For example, SignalLine=42 finding a row with SignalLineGroup 57 returns 57.
    /// Missing, negative or self-referencing ids are skipped.
    /// </summary>
    private static int FindRelatedRowByRelationshipTable(
        DataLinksManager dlm,
        int rowId,
        string relationshipType,
        string sourceRole,
        string targetRole)
    {
        try
        {
            PnPTable? relationshipTable = dlm.GetPnPDatabase()?.Tables[relationshipType];
            if (relationshipTable == null) return -1;

            PnPRow[]? rows = null;
            try
            {
                // The filter is built from the role column name and the integer row id.
                rows = relationshipTable.Select($"{sourceRole}={rowId}");
            }
            catch
            {
                // fall through to the reverse direction below
            }

            if (rows == null || rows.Length == 0)
            {
                try
                {
                    rows = relationshipTable.Select($"{targetRole}={rowId}");
                }
                catch
                {
                    return -1;
                }

                if (rows == null || rows.Length == 0) return -1;

                foreach (PnPRow relationshipRow in rows)
                {
                    int relatedId = ReadInt(relationshipRow, sourceRole);
                    if (relatedId >= 0 && relatedId != rowId) return relatedId;
                }

                return -1;
            }

            foreach (PnPRow relationshipRow in rows)
            {
                int relatedId = ReadInt(relationshipRow, targetRole);
                if (relatedId >= 0 && relatedId != rowId) return relatedId;
            }
        }
        catch
        {
        }

        return -1;
    }

    /// <summary>
    /// A negative id is rejected without querying the database.
    /// </summary>
    private static bool IsRowOfClass(DataLinksManager dlm, int rowId, string targetClassName)
    {
        if (rowId < 0) return false;
        try
        {
            string className = dlm.GetObjectClassname(rowId);
            if (string.IsNullOrWhiteSpace(className)) return false;
            if (string.Equals(className, targetClassName, StringComparison.OrdinalIgnoreCase))
                return true;

            IReadOnlyList<string> chain = PlantClassProvider.GetClassChain(className);
            return chain.Contains(targetClassName, StringComparer.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Accepts an int, a long within int range, or any value whose text parses as an int. Null,
    /// DBNull, an out-of-range long or unparsable text gives -1.
    /// </summary>
    private static int ReadInt(PnPRow row, string columnName)
    {
        try
        {
            object? value = row[columnName];
            if (value == null || value is DBNull) return -1;
            if (value is int i) return i;
            if (value is long l && l >= int.MinValue && l <= int.MaxValue) return (int)l;
            return int.TryParse(value.ToString(), out int parsed) ? parsed : -1;
        }
        catch
        {
            return -1;
        }
    }

    /// <summary>
    /// A table counts as taggable if it has a Tag column or a tag format with a placeholder token.
    /// If neither holds or reading the format throws, it is taggable when any class in the chain
    /// has a table with a Tag column.
    /// </summary>
    private static bool LooksTaggable(Project project, DataLinksManager dlm,
        PnPTable table, string className)
    {
        try
        {
            if (HasColumn(table, "Tag")) return true;

            IReadOnlyList<TagFormatReader.Token> tokens =
                TagFormatReader.GetFormatTokens(project, table);
            foreach (TagFormatReader.Token token in tokens)
            {
                if (token.IsPlaceholder)
                    return true;
            }
        }
        catch
        {
            // fall back to the class chain check below
        }

        try
        {
            return PlantClassProvider.GetClassChain(className).Any(c =>
            {
                PnPTable? candidate = dlm.GetPnPDatabase()?.Tables[c];
                return candidate != null && HasColumn(candidate, "Tag");
            });
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Column names compare case-insensitively, and errors while reading the columns count as no
    /// match.
    /// </summary>
    private static bool HasColumn(PnPTable table, string columnName)
    {
        try
        {
            foreach (PnPColumn column in table.AllColumns)
            {
                if (string.Equals(column.Name, columnName, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
        }
        catch
        {
            // fall through
        }
        return false;
    }
}
