// Stand-in for the CAD host's PUBLISH command, a program of the host. With FILEDIA 0 it reads the sheet
// list (.dsd) named on the command line; otherwise it takes the active drawing's paper layouts, as the
// Publish dialog lists them, and publishes to the drawing's name with .pdf. It raises the Publish
// notifications and writes one PDF page per sheet it can open (StandInPdfWriter); a sheet whose
// drawing or layout cannot be read is left out, as the host's Publish log would report.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.PlottingServices;
using Autodesk.AutoCAD.StandIn;

namespace Autodesk.AutoCAD.Publishing
{
    public static class PublishCommand
    {
        public static void Run(Document document)
        {
            var publisher = ApplicationServices.Core.Application.Publisher;
            var data = new DsdData();
            if (Convert.ToInt32(ApplicationServices.Core.Application.GetSystemVariable("FILEDIA")) == 0)
            {
                HostIO.Write("\nEnter name of sheet list <Current Drawing>: ");
                var answer = HostIO.NextLine()?.Trim().Trim('"');
                if (string.IsNullOrEmpty(answer)) throw new OperationCanceledException("PUBLISH cancelled.");
                data.ReadDsd(answer!);
            }
            else
            {
                var entries = new DsdEntryCollection();
                foreach (var layout in Layouts(document.Database).Where(l => !l.ModelType).OrderBy(l => l.TabOrder))
                    entries.Add(new DsdEntry { DwgName = document.Name, Layout = layout.LayoutName, Title = Path.GetFileNameWithoutExtension(document.Name) + "-" + layout.LayoutName });
                data.SetDsdEntryCollection(entries);
                data.DestinationName = Path.ChangeExtension(document.Name, ".pdf");
            }
            publisher.RaiseAboutToBeginPublishing(data);
            var sheets = new List<StandInPdfSheet>();
            foreach (var entry in data.GetDsdEntryCollection())
            {
                var sheet = Sheet(entry);
                if (sheet != null) sheets.Add(sheet);
                else HostIO.Write("\nPublish: sheet " + entry.Title + " could not be read and was left out.");
            }
            if (sheets.Count == 0 || string.IsNullOrWhiteSpace(data.DestinationName))
            {
                publisher.RaiseCancelledOrFailedPublishing(data.DestinationName);
                return;
            }
            PlotFactory.Running++;
            try { StandInPdfWriter.Write(data.DestinationName, sheets); }
            finally { PlotFactory.Running--; }
            HostIO.Write("\nPublish job finished: " + data.DestinationName + "\n");
            publisher.RaiseEndPublish(data.DestinationName);
        }

        private static StandInPdfSheet? Sheet(DsdEntry entry)
        {
            var open = ApplicationServices.Core.Application.DocumentManager.FirstOrDefault(d =>
                string.Equals(Path.GetFullPath(d.Name), SafeFullPath(entry.DwgName), StringComparison.OrdinalIgnoreCase));
            Database? side = null;
            try
            {
                var database = open?.Database;
                if (database == null)
                {
                    if (!File.Exists(entry.DwgName)) return null;
                    side = new Database(false, true);
                    side.ReadDwgFile(entry.DwgName, FileOpenMode.OpenForReadAndAllShare, true, "");
                    database = side;
                }
                var layout = Layouts(database).FirstOrDefault(l => string.Equals(l.LayoutName, entry.Layout, StringComparison.OrdinalIgnoreCase));
                if (layout == null) return null;
                // Publishing to PDF plots through the PDF device: the layout's paper if the device offers it.
                var size = PlotSettingsValidator.PdfMedia.TryGetValue(layout.CanonicalMediaName, out var media) ? media : layout.PlotPaperSize;
                return new StandInPdfSheet(entry.Title, size.X, size.Y, layout.PlotPaperUnits == PlotPaperUnit.Inches ? 25.4 : 1.0);
            }
            catch (System.Exception) { return null; }
            finally { side?.Dispose(); }
        }

        private static string SafeFullPath(string path) { try { return Path.GetFullPath(path); } catch (System.Exception) { return path; } }

        private static IEnumerable<Layout> Layouts(Database database)
            => database.LayoutDictionaryId.Target is DBDictionary layouts
                ? layouts.Select(entry => entry.Value.Target).OfType<Layout>().ToList()
                : Enumerable.Empty<Layout>();
    }
}
