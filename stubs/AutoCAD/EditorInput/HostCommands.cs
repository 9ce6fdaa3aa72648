// Stand-in for the host's API: the host's own commands that an add-in runs through Editor.Command/CommandAsync.
// Each call is still recorded in Editor.ExecutedCommands; the commands below also do their work:
// -EXPORTTOAUTOCAD <format> <path> writes the drawing as it stands to path in the stand-in's drawing
// format (the open drawing, its file name and its xrefs are left as they are); ATTSYNC _Select <reference> _Yes
// brings every reference of that reference's block in line with the block's attribute definitions.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.IO;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.EditorInput
{
    internal static class HostCommands
    {
        internal static void Run(Editor editor, object[] parameter)
        {
            if (parameter == null || parameter.Length == 0) return;
            var name = Convert.ToString(parameter[0], CultureInfo.InvariantCulture)?.Trim().TrimStart('_', '.').ToUpperInvariant() ?? "";
            if (name == "-EXPORTTOAUTOCAD") ExportToAutoCad(editor, parameter);
            else if (name == "ATTSYNC") AttSync(editor, parameter);
        }

        /// <summary>
        /// Values are kept by tag; attributes whose definition is gone are erased, and missing ones
        /// are added with the definition's default text.
        /// </summary>
        private static void AttSync(Editor editor, object[] parameter)
        {
            var picked = parameter.OfType<ObjectId>().FirstOrDefault();
            if (!(picked.Target is BlockReference pickedReference)) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "ATTSYNC: select a block reference.");
            var database = editor.Database;
            using var transaction = database.TransactionManager.StartTransaction();
            var block = (BlockTableRecord)transaction.GetObject(pickedReference.BlockTableRecord, OpenMode.ForRead);
            var definitions = block.Cast<ObjectId>().Select(id => transaction.GetObject(id, OpenMode.ForRead)).OfType<AttributeDefinition>().Where(d => !d.Constant).ToList();
            foreach (ObjectId referenceId in block.GetBlockReferenceIds(true, false))
            {
                var reference = (BlockReference)transaction.GetObject(referenceId, OpenMode.ForWrite);
                var present = new Dictionary<string, AttributeReference>(StringComparer.OrdinalIgnoreCase);
                foreach (ObjectId id in reference.AttributeCollection)
                {
                    var attribute = (AttributeReference)transaction.GetObject(id, OpenMode.ForWrite);
                    if (definitions.Any(d => string.Equals(d.Tag, attribute.Tag, StringComparison.OrdinalIgnoreCase)) && !present.ContainsKey(attribute.Tag)) present[attribute.Tag] = attribute;
                    else attribute.Erase();
                }
                foreach (var definition in definitions.Where(d => !present.ContainsKey(d.Tag)))
                {
                    var attribute = new AttributeReference();
                    attribute.SetAttributeFromBlock(definition, reference.BlockTransform);
                    reference.AttributeCollection.AppendAttribute(attribute);
                    transaction.AddNewlyCreatedDBObject(attribute, true);
                }
            }
            transaction.Commit();
        }

        private static void ExportToAutoCad(Editor editor, object[] parameter)
        {
            // The prompts: the format keyword (2007, 2010, 2013, 2018), then the file name.
            if (parameter.Length < 3) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "-EXPORTTOAUTOCAD needs a format and a file name.");
            var format = Convert.ToString(parameter[1], CultureInfo.InvariantCulture) ?? "";
            if (format != "2007" && format != "2010" && format != "2013" && format != "2018")
                throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "Unknown export format: " + format);
            var path = Convert.ToString(parameter[2], CultureInfo.InvariantCulture) ?? "";
            var full = Path.GetFullPath(path);
            var folder = Path.GetDirectoryName(full);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            File.WriteAllText(full, Storage.Write(editor.Database));
        }
    }
}
