using System;
using Plant3DReports.Core;
using Plant3DReports.UI;
using AcadApplication = Autodesk.AutoCAD.ApplicationServices.Application;

namespace Plant3DReports;

/// <summary>Entry points of the Reports commands (RKREPORT in the toolkit).</summary>
public static class Commands
{
    /// <summary>Opens the Reports window for the active drawing's project.</summary>
    public static void Show()
    {
        var doc = AcadApplication.DocumentManager.MdiActiveDocument;
        if (doc is null) return;
        ReportWorkspace workspace;
        try { workspace = ReportWorkspace.Open(doc); }
        catch (Exception ex)
        {
            doc.Editor.WriteMessage("\nReports: " + ex.Message + "\n");
            return;
        }
        AcadApplication.ShowModelessWindow(new ReportsWindow(workspace));
    }
}
