using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.PlottingServices;
using Autodesk.ProcessPower.PlantInstance;

namespace Plant3DInteractiveExport.Core;

/// <summary>
/// A temporary Publish sheet list (.dsd) of every plot-ready layout of the project's P&amp;ID
/// drawings, in project order, published to one multi-sheet PDF in the project folder. Dispose
/// deletes the sheet list.
/// </summary>
public sealed class ProjectPublishSheetList : IDisposable
{
    private ProjectPublishSheetList(string path, string destination, int sheetCount)
    {
        Path = path;
        DestinationPath = destination;
        SheetCount = sheetCount;
    }

    /// <summary>The sheet list file.</summary>
    public string Path { get; }

    /// <summary>The PDF the sheet list publishes to.</summary>
    public string DestinationPath { get; }

    public int SheetCount { get; }

    /// <summary>
    /// Command-line input that starts Publish on this sheet list; FILEDIA must be 0 so that
    /// Publish asks for the sheet list on the command line.
    /// </summary>
    public string OpenCommand => "_.PUBLISH\n\"" + Path + "\"\n";

    public static ProjectPublishSheetList Create()
    {
        var project = PlantApplication.CurrentProject
            ?? throw new InvalidOperationException("No Plant project is open.");
        var plan = ProjectDrawingCollector.Collect();
        var entries = new DsdEntryCollection();
        // Sheet titles name the drawing and layout; a repeated title gets a number, because the
        // published PDF's bookmarks are matched back to sheets by title.
        var titles = new HashSet<string>(StringComparer.Ordinal);
        foreach (var drawing in plan.Drawings.Where(d => d.Error.Length == 0))
        {
            foreach (var layout in drawing.Layouts.Where(l => l.IsReadyForPlot))
            {
                string title = drawing.Drawing.DisplayName + "-" + layout.Name;
                for (int copy = 2; !titles.Add(title); copy++)
                    title = drawing.Drawing.DisplayName + "-" + layout.Name + " (" + copy + ")";
                entries.Add(new DsdEntry
                {
                    DwgName = drawing.Drawing.FilePath,
                    Layout = layout.Name,
                    Title = title,
                    Nps = "",
                    OriginalSheetPath = drawing.Drawing.FilePath
                });
            }
        }
        if (entries.Count == 0)
            throw new InvalidOperationException("The project has no accessible P&ID layout that is ready to plot.");

        string destination = System.IO.Path.Combine(project.ProjectFolderPath, project.ProjectName + "-PID.pdf");
        string path = System.IO.Path.Combine(System.IO.Path.GetTempPath(),
            "GarmeVia-PID-" + Guid.NewGuid().ToString("N") + ".dsd");
        using (var data = new DsdData())
        {
            data.SetDsdEntryCollection(entries);
            data.SheetType = SheetType.MultiPdf;
            data.DestinationName = destination;
            data.ProjectPath = project.ProjectFolderPath;
            data.SheetSetName = project.ProjectName;
            data.PromptForDwfName = false;
            data.NoOfCopies = 1;
            data.WriteDsd(path);
        }
        return new ProjectPublishSheetList(path, destination, entries.Count);
    }

    public void Dispose()
    {
        try { if (File.Exists(Path)) File.Delete(Path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
