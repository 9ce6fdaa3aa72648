/*
 * Creates, reopens and inspects small drawings for the revision manager tests. Create builds a
 * block definition with one attribute definition per key, inserts one reference that carries
 * attribute references with the given values, and commits it all in one transaction. Attributes,
 * SetAttribute and ReferenceId find that reference through FindReference, which searches only
 * layout block records. TempFile returns a path in a fresh folder, so drawings saved by different
 * tests do not collide.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Program.Tests.RevisionManager;

/// <summary>
/// Makes drawings through the host stand-in: a title-block definition with attributes, and a
/// reference to it on the first paper-space layout (or in model space).
/// </summary>
internal static class RevisionDrawing
{
    public static Database Create(string blockName, IDictionary<string, string> attributes, bool paperSpace = true)
    {
        // Creates a new database with its default tables, not tied to any open document.
        var database = new Database(true, true);
        using var transaction = database.TransactionManager.StartTransaction();
        var blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForWrite);
        var definition = new BlockTableRecord { Name = blockName };
        blockTable.Add(definition);
        transaction.AddNewlyCreatedDBObject(definition, true);
        foreach (var tag in attributes.Keys)
        {
            var attributeDefinition = new AttributeDefinition(Point3d.Origin, "", tag, tag, ObjectId.Null);
            definition.AppendEntity(attributeDefinition);
            transaction.AddNewlyCreatedDBObject(attributeDefinition, true);
        }
        // With paperSpace the reference goes into the first paper-space layout's record; otherwise
        // into model space.
        var space = (BlockTableRecord)transaction.GetObject(blockTable[paperSpace ? BlockTableRecord.PaperSpace : BlockTableRecord.ModelSpace], OpenMode.ForWrite);
        var reference = new BlockReference(new Point3d(10, 10, 0), definition.ObjectId);
        space.AppendEntity(reference);
        transaction.AddNewlyCreatedDBObject(reference, true);
        foreach (var pair in attributes)
        {
            var attribute = new AttributeReference(Point3d.Origin, pair.Value, pair.Key, ObjectId.Null);
            reference.AttributeCollection.AppendAttribute(attribute);
            transaction.AddNewlyCreatedDBObject(attribute, true);
        }
        transaction.Commit();
        return database;
    }

    public static Database Open(string path)
    {
        // An empty database that ReadDwgFile then fills from the file, opened with read access and
        // shared for all.
        var database = new Database(false, true);
        database.ReadDwgFile(path, FileOpenMode.OpenForReadAndAllShare, true, "");
        return database;
    }

    /// <summary>Tag to text of every attribute of the first block reference named blockName.</summary>
    public static Dictionary<string, string> Attributes(Database database, string blockName)
    {
        // A read-only lookup in an open-close transaction, committed once the values are copied.
        using var transaction = database.TransactionManager.StartOpenCloseTransaction();
        var result = FindReference(database, transaction, blockName).AttributeCollection.Cast<ObjectId>()
            .Select(id => (AttributeReference)transaction.GetObject(id, OpenMode.ForRead))
            .ToDictionary(a => a.Tag, a => a.TextString, StringComparer.OrdinalIgnoreCase);
        transaction.Commit();
        return result;
    }

    public static void SetAttribute(Database database, string blockName, string tag, string text)
    {
        using var transaction = database.TransactionManager.StartTransaction();
        foreach (ObjectId id in FindReference(database, transaction, blockName).AttributeCollection)
        {
            var attribute = (AttributeReference)transaction.GetObject(id, OpenMode.ForWrite);
            // Here the tag comparison is case-sensitive, unlike the lookup in Attributes. Every
            // attribute with that tag gets the new text.
            if (attribute.Tag == tag) attribute.TextString = text;
        }
        transaction.Commit();
    }

    public static ObjectId ReferenceId(Database database, string blockName)
    {
        using var transaction = database.TransactionManager.StartOpenCloseTransaction();
        var id = FindReference(database, transaction, blockName).ObjectId;
        transaction.Commit();
        return id;
    }

    /// <summary>
    /// Looks only in layout records, that is model space and the paper-space layouts, and not
    /// inside block definitions. Returns the first reference with that name in block-table order,
    /// and throws if there is none.
    /// </summary>
    private static BlockReference FindReference(Database database, Transaction transaction, string blockName)
    {
        var blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
        foreach (ObjectId recordId in blockTable)
        {
            var record = (BlockTableRecord)transaction.GetObject(recordId, OpenMode.ForRead);
            if (!record.IsLayout) continue;
            foreach (ObjectId id in record)
                if (transaction.GetObject(id, OpenMode.ForRead) is BlockReference reference && reference.Name == blockName) return reference;
        }
        throw new InvalidOperationException("No reference to " + blockName);
    }

    public static string TempFile(string name)
    {
        // Each call makes a new uniquely named folder. Nothing in this class deletes it.
        var folder = Path.Combine(Path.GetTempPath(), "gv-rev-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return Path.Combine(folder, name);
    }
}
