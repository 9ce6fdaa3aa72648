/*
 * Lists every P&ID drawing in the current project and reads each DWG into a side database to
 * report its layouts with plot configuration and paper size. Each drawing yields a
 * PidExportDrawing whose Error is empty on success. Failures are recorded per drawing instead of
 * thrown, so one unreadable file does not stop the rest.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Plant3DDrawingList.Config;

namespace Plant3DDrawingList.Core;

public static class ProjectPidExportInventory
{
    public static IReadOnlyList<PidExportDrawing> Collect()
    {
        var catalog = ProjectDrawingCatalog.Load(DrawingListKind.PnId, selectAll: true);
        return catalog.SelectedDrawings().Select(Inspect).ToList();
    }

    public static PidExportDrawing Inspect(DrawingListInput drawing)
    {
        var path = drawing.FilePath;
        // The stored relative path replaces FilePath only when, combined with the open project's
        // folder, it stays under that root and the file exists. Any failure here keeps the
        // original path.
        if (!string.IsNullOrWhiteSpace(drawing.RelativePath))
        {
            try
            {
                string root = Autodesk.ProcessPower.PlantInstance.PlantApplication.CurrentProject?.ProjectFolderPath ?? "";
                if (!string.IsNullOrWhiteSpace(root) && !Path.IsPathRooted(drawing.RelativePath))
                {
                    string candidate = Path.GetFullPath(Path.Combine(root, drawing.RelativePath));
                    string rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
                    if (candidate.StartsWith(rootFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) && File.Exists(candidate))
                    {
                        path = candidate;
                        drawing = drawing with { FilePath = candidate };
                    }
                }
            }
            catch { }
        }
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return new(drawing, Array.Empty<PidExportLayout>(), "No accessible local DWG file. The project drawing may be in Vault or offline.");
        try
        {
            // Opens the file without a document or default drawing content. CloseInput(true) reads
            // everything in so the file is released before the layouts are walked.
            using var db = new Database(false, true);
            db.ReadDwgFile(path, FileOpenMode.OpenForReadAndAllShare, true, "");
            db.CloseInput(true);
            using var transaction = db.TransactionManager.StartOpenCloseTransaction();
            var layouts = new List<PidExportLayout>();
            // The layout dictionary holds the Model layout as well as paper layouts; IsModel tells
            // them apart.
            foreach (DBDictionaryEntry entry in (DBDictionary)transaction.GetObject(db.LayoutDictionaryId, OpenMode.ForRead))
            {
                 var layout = transaction.GetObject(entry.Value, OpenMode.ForRead) as Layout;
                if (layout == null) continue;
                layouts.Add(new PidExportLayout(layout.LayoutName, layout.TabOrder, layout.ModelType, layout.PlotConfigurationName ?? "", layout.PlotPaperSize.X, layout.PlotPaperSize.Y));
            }
            // Sorts by tab order, and by name ignoring case when two tab orders tie.
            layouts.Sort((a, b) => { var order = a.TabOrder.CompareTo(b.TabOrder); return order == 0 ? StringComparer.OrdinalIgnoreCase.Compare(a.Name, b.Name) : order; });
            transaction.Commit();
            return new(drawing, layouts, layouts.Count == 0 ? "The DWG contains no layouts." : "");
        }
        catch (Exception ex)
        {
            return new(drawing, Array.Empty<PidExportLayout>(), $"Could not inspect DWG: {ex.Message}");
        }
    }
}

public sealed record PidExportDrawing(DrawingListInput Drawing, IReadOnlyList<PidExportLayout> Layouts, string Error);
public sealed record PidExportLayout(string Name, int TabOrder, bool IsModel, string PlotConfigurationName, double PaperWidth, double PaperHeight)
{
    /// <summary>
    /// A paper layout with positive width and height is ready, while one with a 0 × 0 paper size
    /// needs setup. The Model layout is neither ready nor in need of setup.
    /// </summary>
    public bool IsReadyForPlot => !IsModel && PaperWidth > 0 && PaperHeight > 0;
    public bool NeedsPlotSetup => !IsModel && !IsReadyForPlot;
}
