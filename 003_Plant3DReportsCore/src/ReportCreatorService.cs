/*
 * Runs the Plant 3D Report Creator executable to turn one report template into one Excel file, and
 * records that file as a run in report history. Catalog collects templates from the project's
 * ReportFiles folder and from folders named by ReportCreator.xml files under the matching
 * release's common application data. BuildAsync moves Build onto the thread pool. Build copies the
 * template into a new run directory, rewrites the copy with PrepareConfiguration, starts the
 * executable with BuildArguments and polls it for cancellation. It requires exactly one report and
 * hands the run to ReportHistory.Complete. A finally block removes the directory of a run that did
 * not complete, unless the process could not be stopped.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;

namespace Plant3DReports.Core;

/// <summary>
/// ToString returns the bare file name without its extension, so a list control shows "Lines" for a
/// template stored as Lines.rcfx.
/// </summary>
public sealed class ReportTemplate { public string FilePath { get; set; } = ""; public string Name => Path.GetFileNameWithoutExtension(FilePath); public override string ToString() => Name; }

public static class ReportCreatorService
{
    /// <summary>
    /// The executable must sit in a PLNT3D subfolder beside the running AutoCAD executable. When it
    /// is absent, this throws FileNotFoundException carrying the expected path instead of returning
    /// null.
    /// </summary>
    public static string FindExecutable(string acadExecutable)
    {
        var path = Path.Combine(Path.GetDirectoryName(acadExecutable)!, "PLNT3D", "PnPReportCreator.exe");
        return File.Exists(path) ? path : throw new FileNotFoundException("Report Creator was not found beside the running AutoCAD installation.", path);
    }

    public static List<ReportTemplate> Catalog(string projectFolder, string creatorExe)
    {
        var folders = new List<string> { Path.Combine(projectFolder, "ReportFiles") };
        // The executable lives in <install>\PLNT3D, so two GetDirectoryName calls reach the
        // installation folder. The last space-separated word of that folder's name selects the
        // application data folder, so a folder named "A B" gives "B".
        var yearText = new DirectoryInfo(Path.GetDirectoryName(Path.GetDirectoryName(creatorExe)!)!).Name.Split(' ');
        var year = yearText.Last();
        var appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Autodesk", "Autodesk AutoCAD Plant 3D " + year);
        if (Directory.Exists(appData))
            foreach (var cfg in Directory.GetFiles(appData, "ReportCreator.xml", SearchOption.AllDirectories))
            {
                folders.Add(Path.Combine(Path.GetDirectoryName(cfg)!, "ReportFiles"));
                var x = ReadConfiguration(cfg);
                var custom = x.Root?.Element("ReportFilesCustomPath")?.Value ?? "";
                if (!string.IsNullOrWhiteSpace(custom)) folders.Add(Environment.ExpandEnvironmentVariables(custom));
                var rel = x.Root?.Element("ReportFilesProjectRelativePath")?.Value ?? "";
                if (!string.IsNullOrWhiteSpace(rel) && !Path.IsPathRooted(rel)) folders.Add(Path.Combine(projectFolder, rel));
            }
        // Folders that do not exist are dropped. The second Distinct removes any file path that is
        // returned twice, and the templates are then sorted by name, ignoring case.
        return folders.Where(Directory.Exists)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .SelectMany(f => Directory.GetFiles(f, "*.rcfx").Concat(Directory.GetFiles(f, "*.rcf")))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(p => new ReportTemplate { FilePath = p })
            .OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>Parse report-folder metadata without resolving external XML entities.</summary>
    public static XDocument ReadConfiguration(string path)
    {
        // Because DtdProcessing is Prohibit, a file that contains a DOCTYPE fails with
        // XmlException instead of being parsed.
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
        using var reader = XmlReader.Create(path, settings);
        return XDocument.Load(reader);
    }

    /// <summary>Writes a copy of the configuration that produces one Excel report at the given output path.</summary>
    public static void PrepareConfiguration(string source, string destination, string outputStem)
    {
        var document = ReadConfiguration(source);
        var root = document.Root;
        // Set is only called after the root check below. SetElementValue replaces the value of an
        // existing child element, or adds the element when it is missing; a null root also fails
        // that check.
        void Set(string name, string value) => root.SetElementValue(name, value);
        if (root?.Name.LocalName != "ReportConfiguration") throw new InvalidDataException("Unsupported Report Creator configuration.");
        Set("OutputType", "OneReportPerProject");
        Set("TargetType", "Xls");
        // The stem is the run directory plus "report", with no extension. Build later searches
        // that directory for report.xls or report.xlsx.
        Set("ExportFilePath", outputStem);
        Set("ExportFileOverwrite", "false");
        Set("ShowPrintOptions", "false");
        Set("AllInOne", "true");
        document.Save(destination);
    }

    public static Task<ReportRun> BuildAsync(ReportHistory history, string creatorExe,
        string projectFolder, ReportTemplate template, IEnumerable<string>? selectedDrawings = null,
        CancellationToken cancellationToken = default, IProgress<string>? progress = null)
        => Task.Run(() => Build(history, creatorExe, projectFolder, template, selectedDrawings, cancellationToken, progress),
            cancellationToken);

    private static ReportRun Build(ReportHistory history, string creatorExe, string projectFolder,
        ReportTemplate template, IEnumerable<string>? selectedDrawings, CancellationToken cancellationToken, IProgress<string>? progress)
    {
        cancellationToken.ThrowIfCancellationRequested();
        progress?.Report("Preparing report…");
        var projectXml = Path.Combine(projectFolder, "Project.xml");
        if (!File.Exists(projectXml)) throw new FileNotFoundException("Open a Plant 3D project before building a report.", projectXml);
        var drawings = ReportHistory.NormalizeDrawings(selectedDrawings);
        foreach (var drawing in drawings)
            if (!File.Exists(drawing)) throw new FileNotFoundException("A selected project drawing is unavailable locally.", drawing);
        // The comma and quote checks run here, before any run directory exists, so a bad drawing
        // path fails without leaving anything in history. The returned string is discarded.
        _ = BuildArguments(projectXml, "config", drawings);
        // The template is read once, so the copied source and the signature hash come from the
        // same bytes even if the file changes during the run.
        var sourceBytes = File.ReadAllBytes(template.FilePath);
        var directory = history.CreateRunDirectory();
        // While this is true, the finally block asks history to discard the directory. That call
        // returns early once run.json exists, so a completed run is kept.
        var retainDirectory = true;
        try
        {
            var source = Path.Combine(directory, "source.rcfx");
            File.WriteAllBytes(source, sourceBytes);
            var copiedConfig = Path.Combine(directory, "build.rcfx");
            PrepareConfiguration(source, copiedConfig, Path.Combine(directory, "report"));
            // The signature ties the run to the template content and full path, the executable's
            // file version and the drawing scope. ReportHistory.Previous uses it to find a
            // comparable earlier run.
            var signature = ReportHistory.Signature(sourceBytes, template.FilePath,
                FileVersionInfo.GetVersionInfo(creatorExe).FileVersion ?? "", drawings);
            cancellationToken.ThrowIfCancellationRequested();
            var startInfo = new ProcessStartInfo { FileName = creatorExe,
                Arguments = BuildArguments(projectXml, copiedConfig, drawings),
                WorkingDirectory = directory, UseShellExecute = false, CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden };
            using (var process = Process.Start(startInfo) ?? throw new InvalidOperationException("Report Creator could not be started."))
            {
                progress?.Report("Waiting for Report Creator…");
                try
                {
                    while (!process.WaitForExit(200)) cancellationToken.ThrowIfCancellationRequested();
                    cancellationToken.ThrowIfCancellationRequested();
                }
                catch (OperationCanceledException)
                {
                    var stopped = false;
                    // An InvalidOperationException from HasExited or Kill means no process is left
                    // to stop, so it counts as stopped. A Win32Exception leaves stopped false, and
                    // so does a kill that is not followed by exit within 5 seconds.
                    try
                    {
                        if (!process.HasExited)
                        {
                            process.Kill();
                            stopped = process.WaitForExit(5000);
                        }
                        else
                        {
                            stopped = true;
                        }
                    }
                    catch (InvalidOperationException)
                    {
                        stopped = true;
                    }
                    catch (System.ComponentModel.Win32Exception)
                    {
                    }

                    // A process that could not be stopped may still be writing, so its directory
                    // is left alone and a different exception replaces the cancellation. Otherwise
                    // the original OperationCanceledException is rethrown.
                    if (!stopped)
                    {
                        retainDirectory = false;
                        throw new InvalidOperationException(
                            "Report Creator could not be stopped. Its incomplete output was left outside report history.");
                    }

                    throw;
                }
                if (process.ExitCode != 0) throw new InvalidOperationException($"Report Creator failed (exit {process.ExitCode}). This run was not added to history.");
                progress?.Report("Checking report file…");
                // The extension test is lower-cased, so report.XLSX counts. Zero matches, or both
                // an .xls and an .xlsx file, fail the run.
                var reports = Directory.GetFiles(directory, "report.*")
                    .Where(p => new[] { ".xls", ".xlsx" }.Contains(Path.GetExtension(p).ToLowerInvariant())).ToArray();
                if (reports.Length != 1) throw new InvalidDataException("Report Creator did not produce one Excel report. Check the template in Report Creator.");
                var run = new ReportRun { DirectoryPath = directory, ReportFile = reports[0], ReportName = template.Name,
                    TemplatePath = template.FilePath, Signature = signature, Drawings = drawings,
                    Created = DateTimeOffset.UtcNow };
                cancellationToken.ThrowIfCancellationRequested();
                progress?.Report("Saving report history…");
                history.Complete(run);
                return run;
            }
        }
        finally
        {
            if (retainDirectory) history.DiscardIncompleteRun(directory);
        }
    }

    /// <summary>
    /// For drawings a and b the result is /PROJECT "&lt;xml&gt;" /CONFIG "&lt;config&gt;" /DWG
    /// "&lt;a&gt;,&lt;b&gt;" /HIDDEN /QUIET. With no drawings the /DWG switch is omitted, and the
    /// whole project is reported.
    /// </summary>
    public static string BuildArguments(string projectXml, string config,
        IEnumerable<string>? selectedDrawings = null)
    {
        var drawings = ReportHistory.NormalizeDrawings(selectedDrawings);
        // /DWG values are separated by commas, so a path containing a comma
        // cannot be passed without changing the drawing list.
        if (drawings.Any(p => p.Contains(',')))
            throw new ArgumentException("Report Creator cannot select drawing paths containing a comma. Rename the drawing or use a whole-project report.");
        return "/PROJECT " + Quote(projectXml) + " /CONFIG " + Quote(config)
            + (drawings.Length == 0 ? "" : " /DWG " + Quote(string.Join(",", drawings)))
            + " /HIDDEN /QUIET";
    }

    /// <summary>
    /// A path that ends in a backslash is rejected because, under standard Windows argument
    /// parsing, a backslash before the closing quote escapes that quote. An embedded quote is
    /// rejected because it would split the argument.
    /// </summary>
    private static string Quote(string path)
    {
        if (path.Contains('"') || path.EndsWith("\\", StringComparison.Ordinal)) throw new ArgumentException("Invalid report path.");
        return "\"" + path + "\"";
    }
}
