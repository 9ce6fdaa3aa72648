/*
 * Builds the storage context for the drawing's Plant project, and throws when no Plant project is
 * open.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.ProcessPower.PlantInstance;
using Plant3DDataBridge.Config;

namespace Plant3DReports.Core;

/// <summary>Creates the report storage context for the project of a drawing.</summary>
public static class PlantReportStorage
{
    public static ReportStorageContext ForDocument(Document doc)
    {
        if (PlantApplication.CurrentProject is null) throw new InvalidOperationException("Open a Plant project to configure Reports.");
        var identity = ConfigManager.GetProjectIdentity(doc);
        // The key reads like "Name [Id]". A null shared folder, returned when no shared resolution
        // is configured, leaves the context without shared settings, and its shared storage mode
        // throws.
        return new ReportStorageContext(ConfigManager.GetProjectFolder(doc), identity.ProjectName + " [" + identity.ShortId + "]",
            ConfigManager.GetConfiguredSharedProjectResolution(doc)?.ProjectFolderPath);
    }
}
