using System;
using System.Collections;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;

namespace Plant3DDrawingList.Core;

public static partial class DrawingListScanner
{
    /// <summary>
    /// Attribute values of every reference to the named title block, in model space and on every
    /// paper-space layout, in block-table order. Each entry maps tag to text, tags compared without
    /// case. A blank block name finds nothing.
    /// </summary>
    private static IReadOnlyList<Dictionary<string, string>> ReadTitleBlocks(Database database, Transaction transaction, string blockName)
    {
        var blocks = new List<Dictionary<string, string>>();
        if (string.IsNullOrWhiteSpace(blockName)) return blocks;
        var blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
        foreach (ObjectId recordId in blockTable)
        {
            if (transaction.GetObject(recordId, OpenMode.ForRead) is not BlockTableRecord owner || !owner.IsLayout) continue;
            foreach (ObjectId objectId in owner)
            {
                if (objectId.IsNull || objectId.IsErased
                    || transaction.GetObject(objectId, OpenMode.ForRead) is not BlockReference block
                    || !string.Equals(EffectiveName(block, transaction), blockName.Trim(), StringComparison.OrdinalIgnoreCase))
                    continue;
                var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (ObjectId attributeId in block.AttributeCollection)
                {
                    if (attributeId.IsNull || attributeId.IsErased
                        || transaction.GetObject(attributeId, OpenMode.ForRead) is not AttributeReference attribute
                        || string.IsNullOrWhiteSpace(attribute.Tag))
                        continue;
                    values[attribute.Tag] = attribute.TextString ?? "";
                }
                blocks.Add(values);
            }
        }
        return blocks;
    }

    /// <summary>
    /// A drawing property (DWGPROPS): Title, Subject, Author, Keywords, Comments, LastSavedBy,
    /// RevisionNumber or HyperlinkBase by name, else the custom property of that name; names are
    /// compared without case and an unknown name gives "".
    /// </summary>
    private static string ReadDrawingProperty(Database database, string key)
    {
        DatabaseSummaryInfo info = database.SummaryInfo;
        string name = (key ?? "").Trim();
        foreach (var (property, value) in new[]
        {
            ("Title", info.Title), ("Subject", info.Subject), ("Author", info.Author), ("Keywords", info.Keywords),
            ("Comments", info.Comments), ("LastSavedBy", info.LastSavedBy), ("RevisionNumber", info.RevisionNumber), ("HyperlinkBase", info.HyperlinkBase)
        })
        {
            if (string.Equals(property, name, StringComparison.OrdinalIgnoreCase)) return value ?? "";
        }
        foreach (DictionaryEntry entry in info.CustomPropertyTable)
        {
            if (string.Equals(entry.Key as string, name, StringComparison.OrdinalIgnoreCase)) return entry.Value?.ToString() ?? "";
        }
        return "";
    }
}
