/*
 * Provides small helpers and data holders for a project scan. It resolves a drawing's file path
 * against the project folder and identifies the current Plant project by its normalised folder
 * path. Plain classes carry scan progress, per-class summaries and the combined snapshot. None of
 * these types calls another here; they hold or compute values for callers.
 */
using AssigntagExtended.Plant;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.PlantInstance;
using Autodesk.ProcessPower.ProjectManager;
using Ap = Autodesk.ProcessPower;
using System;
using System.Collections.Generic;
using System.IO;
using Plant3DToolkit.Matching;
using Plant3DToolkit.Matching.Plant;

namespace Plant3DToolkit.Matching.Plant
{
    internal static class MatchingDrawingPath
    {
        /// <summary>
        /// Prefers the relative path: a rooted one is returned as given, and a relative one is
        /// joined to the project folder. Otherwise the absolute path is used, joined to the folder
        /// if it is not rooted. Example: ("C:\a.dwg", "Dwg\b.dwg", "D:\Proj") gives
        /// "D:\Proj\Dwg\b.dwg". If neither branch returns, relativePath itself comes back, which
        /// may be null, blank or still relative.
        /// </summary>
        public static string? Resolve(string? absolutePath, string? relativePath, string? projectFolder)
        {
            if (!string.IsNullOrWhiteSpace(relativePath))
            {
                if (Path.IsPathRooted(relativePath))
                    return relativePath;

                if (!string.IsNullOrWhiteSpace(projectFolder))
                    return Path.Combine(projectFolder, relativePath);
            }

            if (!string.IsNullOrWhiteSpace(absolutePath))
            {
                if (!Path.IsPathRooted(absolutePath) && !string.IsNullOrWhiteSpace(projectFolder))
                    return Path.Combine(projectFolder, absolutePath);

                return absolutePath;
            }

            return relativePath;
        }
    }

    public static class MatchingProject
    {
        /// <summary>
        /// Returns the full folder path with a trailing separator removed, or an empty string when
        /// no project is open or reading it throws. This is the form IsCurrent compares against.
        /// </summary>
        public static string CurrentProjectPath()
        {
            try
            {
                var projectFolder = PlantApplication.CurrentProject?.ProjectFolderPath;
                return string.IsNullOrWhiteSpace(projectFolder)
                    ? ""
                    : Path.GetFullPath(projectFolder).TrimEnd(Path.DirectorySeparatorChar);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Identities must use the same normalised form; the comparison ignores case, and a blank
        /// identity never matches, even when no project is open.
        /// </summary>
        public static bool IsCurrent(string? identity)
        {
            return !string.IsNullOrWhiteSpace(identity) &&
                   string.Equals(identity, CurrentProjectPath(), StringComparison.OrdinalIgnoreCase);
        }
    }

    public sealed class MatchingScanProgress
    {
        public string Scope { get; set; } = "";
        public string ClassName { get; set; } = "";
        public int Completed { get; set; }
        public int Total { get; set; }
        /// <summary>
        /// Example: Scope "A", ClassName "Pump", Completed 3 and Total 10 give "A / Pump (3/10)".
        /// </summary>
        public string Message => $"{Scope} / {ClassName} ({Completed}/{Total})";
    }

    public sealed class MatchingClassSummary
    {
        public string Scope { get; set; } = "";
        public string ClassName { get; set; } = "";
        public string FamilyName { get; set; } = "";
        public int ObjectCount { get; set; }
        public int TaggedCount { get; set; }
        public List<string> AncestorClasses { get; set; } = new();
        public List<string> Properties { get; set; } = new();
        public string TagProperty { get; set; } = "";
        public string TagFormat { get; set; } = "";
        /// <summary>
        /// Keys here are matched without regard to case.
        /// </summary>
        public Dictionary<string, string> MappedProperties { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public string MappedClass { get; set; } = "";
        public List<string> MappedPipingClasses { get; set; } = new();
        public List<MatchObject> Examples { get; set; } = new();
    }

    public sealed class MatchingProjectSnapshot
    {
        public MatchingSnapshot Data { get; set; } = new();
        public List<MatchingClassSummary> Classes { get; set; } = new();
        /// <summary>
        /// Defaults to local time at the moment the snapshot object is created, unless a caller
        /// sets it.
        /// </summary>
        public DateTimeOffset ScannedAt { get; set; } = DateTimeOffset.Now;
        public bool Cancelled { get; set; }
        public List<string> Notes { get; set; } = new();
        /// <summary>
        /// Both dictionaries use case-insensitive keys.
        /// </summary>
        public Dictionary<string, List<string>> DrawingPaths { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, List<int>> RelatedRowIds { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }
}
