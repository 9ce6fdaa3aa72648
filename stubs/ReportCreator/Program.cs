// Stand-in for the host's report creator program (PLNT3D\PnPReportCreator.exe), which cannot be had
// here. It takes the command line that 003's ReportCreatorService.BuildArguments writes:
//   /PROJECT "Project.xml" /CONFIG "build.rcfx" [/DWG "a.dwg,b.dwg"] /HIDDEN /QUIET
// reads the report configuration (ExportFilePath, TargetType, ExportFileOverwrite), reads the
// project's drawings through the host stand-in (all of them, or those given with /DWG) and writes
// one Excel workbook, <ExportFilePath>.xlsx, with a row per drawing. Exit code 0 on success.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Autodesk.ProcessPower.ProjectManager;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace ReportCreator
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var valued = new[] { "/PROJECT", "/CONFIG", "/DWG" };
            for (int i = 0; i < args.Length; i++)
                options[args[i].TrimStart('/')] = valued.Contains(args[i], StringComparer.OrdinalIgnoreCase) && i + 1 < args.Length ? args[++i] : "";
            if (!options.TryGetValue("PROJECT", out var projectXml) || !options.TryGetValue("CONFIG", out var config))
            {
                Console.Error.WriteLine("Usage: PnPReportCreator /PROJECT Project.xml /CONFIG report.rcfx [/DWG a.dwg,b.dwg] [/HIDDEN] [/QUIET]");
                return 1;
            }
            try
            {
                var root = XDocument.Load(config).Root;
                if (root?.Name.LocalName != "ReportConfiguration") throw new InvalidDataException("Not a report configuration: " + config);
                var stem = (string?)root.Element("ExportFilePath");
                if (string.IsNullOrWhiteSpace(stem)) throw new InvalidDataException("The configuration names no ExportFilePath.");
                // Only Excel output is written; another TargetType fails with exit code 2 here,
                // while the report creator also exports other formats.
                if (!string.Equals((string?)root.Element("TargetType") ?? "Xls", "Xls", StringComparison.OrdinalIgnoreCase))
                    throw new NotSupportedException("This report creator writes Excel (TargetType Xls) only.");
                var output = Path.GetFullPath(stem + ".xlsx");
                if (File.Exists(output) && !string.Equals((string?)root.Element("ExportFileOverwrite"), "true", StringComparison.OrdinalIgnoreCase))
                    throw new IOException("The report file exists and overwrite is off: " + output);

                var selected = options.TryGetValue("DWG", out var dwg) && dwg.Length > 0
                    ? new HashSet<string>(dwg.Split(',').Select(Path.GetFullPath), StringComparer.OrdinalIgnoreCase) : null;
                var project = PlantProject.Load(projectXml);
                var rows = new List<string[]> { new[] { "Drawing", "Project Part", "Relative Path", "Project" } };
                foreach (Project part in project.ProjectParts)
                    foreach (var drawing in part.GetPnPDrawingFiles())
                        if (selected == null || selected.Contains(drawing.ResolvedFilePath))
                            rows.Add(new[] { Path.GetFileNameWithoutExtension(drawing.Name), part.ProjectName, drawing.RelativeFileName, project.ProjectName });
                Write(output, rows);
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                return 2;
            }
        }

        private static void Write(string path, List<string[]> rows)
        {
            using var document = SpreadsheetDocument.Create(path, SpreadsheetDocumentType.Workbook);
            var workbook = document.AddWorkbookPart();
            workbook.Workbook = new Workbook();
            var sheetPart = workbook.AddNewPart<WorksheetPart>();
            var data = new SheetData();
            foreach (var values in rows)
                data.AppendChild(new Row(values.Select(v => new Cell { DataType = CellValues.InlineString, InlineString = new InlineString(new Text(v ?? "")) })));
            sheetPart.Worksheet = new Worksheet(data);
            workbook.Workbook.AppendChild(new Sheets(new Sheet { Id = workbook.GetIdOfPart(sheetPart), SheetId = 1, Name = "Report" }));
            workbook.Workbook.Save();
        }
    }
}
