/*
 * Builds names and paths for model image files. The output folder is a fixed subtree under the
 * project root, and names are suggested from the drawing or the line number. NormalizeStem turns
 * input into a Windows-valid stem, and SuggestName adds a numbered suffix until the name is free.
 * TryPublish writes through a temporary file and moves it into place without replacing an existing
 * file or folder of that name.
 */
using System;
using System.IO;
using System.Linq;

namespace Plant3DQuickIso.ModelImages;

internal static class ModelImageFiles
{
    private const int MaxStemLength = 120;
    private const string Extension = ".png";

    /// <summary>
    /// Model Images live only in this fixed Project Files subtree; never use
    /// a designer- or drawing-selected directory for the save path.
    /// </summary>
    internal static string GetOutputDirectory(string relatedFilesRoot) =>
        Path.Combine(relatedFilesRoot, "GarmeVia", "Pictures");

    internal static string SuggestCaptureName(string directory, string drawingPath, string lineNumber, bool isolate)
    {
        if (!isolate || lineNumber is null)
            return SuggestName(directory, lineNumber ?? Path.GetFileNameWithoutExtension(drawingPath));

        string drawingName = Path.GetFileName(drawingPath);
        // Only .dwg is stripped here; the .png appended below is removed again by NormalizeStem.
        if (drawingName.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase))
            drawingName = drawingName.Substring(0, drawingName.Length - 4);
        return SuggestName(directory, $"{drawingName}-{lineNumber}{Extension}");
    }

    internal static string NormalizeStem(string input)
    {
        string stem = input.Trim();
        if (stem.EndsWith(Extension, StringComparison.OrdinalIgnoreCase))
            stem = stem.Substring(0, stem.Length - Extension.Length);
        char[] invalid = Path.GetInvalidFileNameChars();
        // Invalid file name characters become '_', and then leading and trailing spaces and dots
        // are removed.
        stem = new string(stem.Select(c => Array.IndexOf(invalid, c) < 0 ? c : '_').ToArray())
            .Trim(' ', '.');
        stem = TruncateStem(stem, MaxStemLength);
        if (stem.Length == 0)
            return "Model";

        // Only the part before the first dot is tested, so con.v1 counts as CON; a reserved stem
        // gets a leading '_', e.g. COM1 becomes _COM1.
        string deviceName = stem.Split('.')[0].TrimEnd().ToUpperInvariant();
        bool reserved = deviceName is "CON" or "PRN" or "AUX" or "NUL" or "CONIN$" or "CONOUT$" ||
                        (deviceName.Length == 4 &&
                         (deviceName.StartsWith("COM", StringComparison.Ordinal) ||
                          deviceName.StartsWith("LPT", StringComparison.Ordinal)) &&
                         "0123456789¹²³".Contains(deviceName[3]));
        if (reserved)
        {
            stem = TruncateStem("_" + stem, MaxStemLength);
        }
        return stem;
    }

    internal static string SuggestName(string directory, string input)
    {
        string stem = NormalizeStem(input);
        string name = stem + Extension;
        // Example: if Area1.png is taken, Area1 (2).png is tried, then (3) and so on; the stem is
        // shortened so stem plus suffix stays within 120 characters.
        for (int index = 2; IsTaken(Path.Combine(directory, name)); index++)
        {
            string suffix = $" ({index})";
            name = TruncateStem(stem, MaxStemLength - suffix.Length) + suffix + Extension;
        }
        return name;
    }

    /// <summary>
    /// Publishes a file without replacing or deleting existing user data. The
    /// encoder is responsible for flushing; partial writes never appear at the
    /// destination and an already-present target is reported as a conflict.
    /// </summary>
    internal static bool TryPublish(
        string directory,
        string fileName,
        Action<Stream> encode,
        out string path)
    {
        Directory.CreateDirectory(directory);
        // The name is normalized here too, so a caller may pass a raw stem or one ending in .png.
        path = Path.Combine(directory, NormalizeStem(fileName) + Extension);
        if (IsTaken(path))
            return false;

        string temporary = Path.Combine(directory,
            $".{Guid.NewGuid():N}.tmp");
        try
        {
            // CreateNew on a GUID name gives a fresh temporary file in the target folder, so the
            // move below stays within one directory.
            using (var stream = new FileStream(
                temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                encode(stream);
            }

            try
            {
                // File.Move fails rather than overwrite; when the target now exists this returns
                // false, and any other IO error propagates.
                File.Move(temporary, path);
                return true;
            }
            catch (IOException) when (IsTaken(path))
            {
                return false;
            }
        }
        finally
        {
            // Also runs after a successful move; File.Delete does not throw when the file is no
            // longer there.
            File.Delete(temporary);
        }
    }

    private static string TruncateStem(string stem, int maxLength)
    {
        if (stem.Length <= maxLength)
            return stem;

        // A high surrogate at the cut is dropped so a surrogate pair is not split; trailing spaces
        // and dots are then trimmed, so the result can be shorter than maxLength.
        int end = char.IsHighSurrogate(stem[maxLength - 1]) ? maxLength - 1 : maxLength;
        return stem.Substring(0, end).TrimEnd(' ', '.');
    }

    /// <summary>
    /// A folder with the same name also counts as taken.
    /// </summary>
    private static bool IsTaken(string path) =>
        File.Exists(path) || Directory.Exists(path);
}
