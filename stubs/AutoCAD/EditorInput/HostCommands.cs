// Stand-in for the host's API: the host's own commands that an add-in runs through Editor.Command/CommandAsync.
// Each call is still recorded in Editor.ExecutedCommands; the commands below also do their work:
// -EXPORTTOAUTOCAD <format> <path> writes the drawing as it stands to path in the stand-in's drawing
// format (the open drawing, its file name and its xrefs are left as they are).
using System;
using System.Globalization;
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
