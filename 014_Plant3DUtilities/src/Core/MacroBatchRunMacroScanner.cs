/*
 * Collects runnable command macros from two places: CUIX customization files loaded in the running
 * AutoCAD session, and Action Recorder .actm files in the recorder folder. Customization file
 * paths come from the COM menu groups and from the MENUNAME variable. Each path is resolved
 * against the ACADPREFIX support folders and kept only if it is an existing .cuix file. Both file
 * types are opened as zip archives, and their XML entries are parsed into MacroBatchMacro records.
 * A failure in one file is swallowed so the others still load, and LoadMacros then filters,
 * de-duplicates and sorts the merged list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using Autodesk.AutoCAD.ApplicationServices;

namespace Plant3DUtilities.Core;

public static class MacroBatchRunMacroScanner
{
    public static IReadOnlyList<MacroBatchMacro> LoadMacros()
    {
        var customizationFiles = GetLoadedCustomizationFiles();
        var found = new List<MacroBatchMacro>();

        foreach (var file in customizationFiles)
        {
            try
            {
                // ReadCuixMacros is an iterator, so the archive is opened and parsed only while
                // AddRange enumerates it; that is why the call sits inside this try.
                found.AddRange(ReadCuixMacros(file));
            }
            catch
            {
                // Keep scanning other loaded customization files.
            }
        }

        foreach (var file in GetActionMacroFiles())
        {
            try
            {
                found.AddRange(ReadActmMacros(file));
            }
            catch
            {
                // Keep scanning other Action Recorder files.
            }
        }

        // Drops entries with a blank Name or Macro, then collapses records whose Source, Name and
        // Macro match case-insensitively, keeping the first. Id and SourcePath are not part of the
        // key, so the same macro from two files with the same group name appears once. The result
        // is sorted by Name, then by Source.
        return found
            .Where(m => !string.IsNullOrWhiteSpace(m.Name) && !string.IsNullOrWhiteSpace(m.Macro))
            .GroupBy(m => $"{m.Source}|{m.Name}|{m.Macro}", StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(m => m.Source, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    static IEnumerable<string> GetLoadedCustomizationFiles()
    {
        // The case-insensitive set lets a path reported by several properties, or again by
        // MENUNAME, be stored once.
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        try
        {
            // Late-bound COM access; if any step throws, the remaining menu groups are skipped and
            // only MENUNAME below contributes.
            dynamic acad = Autodesk.AutoCAD.ApplicationServices.Application.AcadApplication;
            foreach (var item in acad.MenuGroups)
            {
                // Values that do not resolve to an existing .cuix file are discarded by
                // AddCandidate, so it is harmless to try every property.
                AddCandidate(paths, TryGetString(item, "MenuFileName"));
                AddCandidate(paths, TryGetString(item, "FileName"));
                AddCandidate(paths, TryGetString(item, "Name"));
            }
        }
        catch
        {
            // Fall back to MENUNAME below.
        }

        try
        {
            var menuName = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("MENUNAME")?.ToString();
            AddCandidate(paths, menuName);
        }
        catch
        {
        }

        return paths;
    }

    /// <summary>
    /// Tries reflection first; if that throws, only MenuFileName and FileName get a second attempt
    /// through dynamic binding, and any other property yields "". A null property value also
    /// becomes "".
    /// </summary>
    static string TryGetString(object source, string propertyName)
    {
        try
        {
            var type = source.GetType();
            return type.InvokeMember(propertyName, System.Reflection.BindingFlags.GetProperty, null, source, null)?.ToString() ?? "";
        }
        catch
        {
            try
            {
                return propertyName switch
                {
                    "MenuFileName" => ((dynamic)source).MenuFileName?.ToString() ?? "",
                    "FileName" => ((dynamic)source).FileName?.ToString() ?? "",
                    _ => ""
                };
            }
            catch
            {
                return "";
            }
        }
    }

    static void AddCandidate(HashSet<string> paths, string rawPath)
    {
        if (string.IsNullOrWhiteSpace(rawPath))
            return;

        // Example: "acad" has no extension, so the list starts with "acad" and "acad.cuix"; for
        // each support folder "<folder>\acad" and "<folder>\acad.cuix" are added below.
        var cleaned = Environment.ExpandEnvironmentVariables(rawPath.Trim());
        var candidates = new List<string> { cleaned };
        if (Path.GetExtension(cleaned).Length == 0)
            candidates.Add(cleaned + ".cuix");

        foreach (var support in SupportPaths())
        {
            try
            {
                // GetFileName strips any directory, so even a full path is also looked up by bare
                // file name in every support folder.
                var fileName = Path.GetFileName(cleaned);
                if (string.IsNullOrWhiteSpace(fileName))
                    fileName = cleaned;
                candidates.Add(Path.Combine(support, fileName));
                if (Path.GetExtension(fileName).Length == 0)
                    candidates.Add(Path.Combine(support, fileName + ".cuix"));
            }
            catch
            {
                // Ignore malformed support path fragments.
            }
        }

        foreach (var candidate in candidates)
        {
            try
            {
                // GetFullPath resolves relative candidates against the process's current
                // directory. Only existing files whose extension is .cuix are kept, so an
                // extensionless "acad" is never added even if it exists.
                var full = Path.GetFullPath(candidate);
                if (File.Exists(full) && string.Equals(Path.GetExtension(full), ".cuix", StringComparison.OrdinalIgnoreCase))
                    paths.Add(full);
            }
            catch
            {
                // Ignore invalid candidate paths.
            }
        }
    }

    /// <summary>
    /// ACADPREFIX holds semicolon-separated folders; blank parts and folders that do not exist are
    /// dropped. ToList runs the existence checks inside the try.
    /// </summary>
    static IEnumerable<string> SupportPaths()
    {
        try
        {
            var acadPrefix = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("ACADPREFIX")?.ToString() ?? "";
            return acadPrefix
                .Split(';', StringSplitOptions.RemoveEmptyEntries)
                .Select(part => part.Trim())
                .Where(Directory.Exists)
                .ToList();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    static IEnumerable<MacroBatchMacro> ReadCuixMacros(string path)
    {
        using var archive = ZipFile.OpenRead(path);
        // Macros are read only from the MenuGroup.cui entry; an archive without it yields nothing.
        var menuCui = archive.GetEntry("MenuGroup.cui");
        if (menuCui == null)
            yield break;

        using var stream = menuCui.Open();
        var document = XDocument.Load(stream);
        // Source fallback order is the root's DisplayName attribute, then its Name attribute, then
        // the file name without extension.
        var fallbackSource = document.Root?.Attribute("DisplayName")?.Value
            ?? document.Root?.Attribute("Name")?.Value
            ?? Path.GetFileNameWithoutExtension(path);
        // Elements are matched by local name, so any XML namespace is ignored, and groups are
        // found at any depth.
        var macroGroups = document.Descendants().Where(e => e.Name.LocalName == "MacroGroup");

        foreach (var group in macroGroups)
        {
            var groupName = group.Attribute("Name")?.Value ?? fallbackSource;
            foreach (var macro in group.Elements().Where(e => e.Name.LocalName == "MenuMacro"))
            {
                // Only the first Macro child of each MenuMacro is used, and it needs a non-blank
                // Name and Command.
                var macroElement = macro.Elements().FirstOrDefault(e => e.Name.LocalName == "Macro");
                if (macroElement == null)
                    continue;

                var name = ChildText(macroElement, "Name");
                var command = ChildText(macroElement, "Command");
                if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(command))
                    continue;

                // The Id uses the untrimmed name; a missing UID leaves an empty middle part, as in
                // "C:\x.cuix||Line".
                var uid = macro.Attribute("UID")?.Value ?? "";
                yield return new MacroBatchMacro
                {
                    Id = $"{path}|{uid}|{name}",
                    Name = name.Trim(),
                    Source = string.IsNullOrWhiteSpace(groupName) ? fallbackSource : groupName.Trim(),
                    SourcePath = path,
                    Macro = command.Trim(),
                    CliCommand = ChildText(macroElement, "CLICommand").Trim(),
                    Help = ChildText(macroElement, "HelpString").Trim()
                };
            }
        }
    }

    /// <summary>
    /// Returns "" when the child is absent, so callers can call Trim without a null check.
    /// </summary>
    static string ChildText(XElement parent, string childName)
        => parent.Elements().FirstOrDefault(e => e.Name.LocalName == childName)?.Value ?? "";

    /// <summary>
    /// Only .actm files directly in the folder are scanned; a missing folder gives an empty list.
    /// </summary>
    static IEnumerable<string> GetActionMacroFiles()
    {
        var folder = GetActionRecorderFolder();
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            return Array.Empty<string>();

        try
        {
            return Directory.EnumerateFiles(folder, "*.actm", SearchOption.TopDirectoryOnly).ToList();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    static string GetActionRecorderFolder()
    {
        try
        {
            // A non-blank ACTPATH is returned without checking that it exists; GetActionMacroFiles
            // then returns an empty list if it does not.
            var actPath = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("ACTPATH")?.ToString();
            if (!string.IsNullOrWhiteSpace(actPath))
                return actPath;
        }
        catch
        {
            // Older/newer AutoCAD releases may not expose this directly; derive it below.
        }

        try
        {
            var candidates = new List<string>();
            var acadPrefix = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("ACADPREFIX")?.ToString();
            if (!string.IsNullOrWhiteSpace(acadPrefix))
            {
                foreach (var support in acadPrefix.Split(';', StringSplitOptions.RemoveEmptyEntries).Select(part => part.Trim()).Where(Directory.Exists))
                {
                    // Example: support folder "C:\Data\Support" gives candidate
                    // "C:\Data\ActionRecorder".
                    var supportRoot = Path.GetDirectoryName(support);
                    if (!string.IsNullOrWhiteSpace(supportRoot) && Directory.Exists(supportRoot))
                        candidates.Add(Path.Combine(supportRoot, "ActionRecorder"));
                }
            }

            try
            {
                var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                if (!string.IsNullOrWhiteSpace(roaming))
                {
                    // Builds "<roaming app data>\Autodesk\AutoCAD <ACADVER>\ActionRecorder" as the
                    // last candidate.
                    var acadVer = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("ACADVER")?.ToString() ?? "";
                    if (!string.IsNullOrWhiteSpace(acadVer))
                        candidates.Add(Path.Combine(roaming, "Autodesk", "AutoCAD " + acadVer, "ActionRecorder"));
                }
            }
            catch
            {
                // Optional fallback only.
            }

            // Returns the first existing candidate, so support-derived folders win over the
            // roaming one; returns null when none exists.
            return candidates.Distinct(StringComparer.OrdinalIgnoreCase).FirstOrDefault(Directory.Exists);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Every .xml entry is parsed. Its macros are collected into a list before yielding, so the
    /// entry stream is closed before control returns to the caller.
    /// </summary>
    static IEnumerable<MacroBatchMacro> ReadActmMacros(string path)
    {
        var fileNameBase = Path.GetFileNameWithoutExtension(path);
        using var archive = ZipFile.OpenRead(path);
        foreach (var entry in archive.Entries)
        {
            if (!string.Equals(Path.GetExtension(entry.Name), ".xml", StringComparison.OrdinalIgnoreCase))
                continue;

            List<MacroBatchMacro> macros;
            using (var stream = entry.Open())
            {
                var document = XDocument.Load(stream, LoadOptions.None);
                macros = ExtractActmCommands(document, path, fileNameBase);
            }

            foreach (var macro in macros)
                yield return macro;
        }
    }

    /// <summary>
    /// Gathers every Command, CommandLine or CommandText element anywhere in the document, matching
    /// names case-insensitively, and joins them into one macro per XML entry. Example: "LINE" and
    /// "CIRCLE" become "LINE CIRCLE".
    /// </summary>
    static List<MacroBatchMacro> ExtractActmCommands(XDocument document, string path, string fallbackName)
    {
        var found = new List<MacroBatchMacro>();
        var root = document.Root;
        if (root == null)
            return found;

        var commands = new List<string>();
        foreach (var node in document.Descendants().Where(e =>
            string.Equals(e.Name.LocalName, "Command", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(e.Name.LocalName, "CommandLine", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(e.Name.LocalName, "CommandText", StringComparison.OrdinalIgnoreCase)))
        {
            var value = node.Value?.Trim() ?? "";
            if (!string.IsNullOrWhiteSpace(value))
                commands.Add(value);
        }

        // Name comes from a Name child of the root, else the root's Name attribute, else the file
        // name.
        var name = ChildText(root, "Name");
        if (string.IsNullOrWhiteSpace(name))
            name = root.Attribute("Name")?.Value ?? fallbackName;

        // An entry with no command text produces no macro, even if it has a name.
        if (commands.Count == 0)
            return found;

        var combined = string.Join(" ", commands);
        found.Add(new MacroBatchMacro
        {
            Id = path + "|" + fallbackName,
            Name = name.Trim(),
            Source = "Action Recorder",
            SourcePath = path,
            Macro = combined,
            CliCommand = "",
            Help = ChildText(root, "Description").Trim()
        });
        return found;
    }
}
