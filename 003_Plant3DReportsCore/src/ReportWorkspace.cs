using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;

namespace Plant3DReports.Core;

/// <summary>What the Reports window works on: the project's report storage, history and the host's report creator.</summary>
public sealed class ReportWorkspace
{
    public string ProjectFolder { get; }
    public ReportStorageContext Storage { get; }
    /// <summary>Which settings chose the storage folder (personal, shared or default).</summary>
    public string StorageSource { get; }
    public ReportHistory History { get; }
    public string CreatorExe { get; }

    private ReportWorkspace(ReportStorageContext storage, string storageSource, ReportHistory history, string creatorExe)
    {
        ProjectFolder = storage.ProjectFolder;
        Storage = storage;
        StorageSource = storageSource;
        History = history;
        CreatorExe = creatorExe;
    }

    public static ReportWorkspace Open(Document doc)
    {
        var storage = PlantReportStorage.ForDocument(doc);
        var (settings, source) = storage.Load();
        var history = new ReportHistory(storage.ProjectFolder, storage.Resolve(settings));
        // The host's API assembly lies beside the host's executable, in the running installation.
        var creatorExe = ReportCreatorService.FindExecutable(typeof(Autodesk.AutoCAD.ApplicationServices.Core.Application).Assembly.Location);
        return new ReportWorkspace(storage, source, history, creatorExe);
    }

    /// <summary>The templates of the project and installation, then those the user added that still exist.</summary>
    public List<ReportTemplate> Templates()
    {
        var templates = ReportCreatorService.Catalog(ProjectFolder, CreatorExe);
        foreach (var path in History.AddedTemplates())
            if (File.Exists(path) && !templates.Any(t => string.Equals(Path.GetFullPath(t.FilePath), path, StringComparison.OrdinalIgnoreCase)))
                templates.Add(new ReportTemplate { FilePath = path });
        return templates;
    }
}
