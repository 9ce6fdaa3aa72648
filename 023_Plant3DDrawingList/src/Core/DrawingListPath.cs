/*
 * Turns a target path into one relative to a base directory. It resolves both to full paths,
 * strips their roots, and compares the remaining segments without regard to case. If the roots
 * differ, it returns the full target path.
 */
using System;
using System.IO;

namespace Plant3DDrawingList.Core
{
    internal static class DrawingListPath
    {
        internal static string GetRelativePath(string relativeTo, string path)
        {
            string fullRelative = Path.GetFullPath(relativeTo);
            string fullPath = Path.GetFullPath(path);
            string relativeRoot = Path.GetPathRoot(fullRelative);
            string pathRoot = Path.GetPathRoot(fullPath);
            // Paths on different roots, such as C:\ and D:\, have no relative form.
            if (!string.Equals(relativeRoot, pathRoot, StringComparison.OrdinalIgnoreCase))
            {
                return fullPath;
            }

            char[] separators = new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
            string[] relativeParts = fullRelative.Substring(relativeRoot.Length)
                .Split(separators, StringSplitOptions.RemoveEmptyEntries);
            string[] pathParts = fullPath.Substring(pathRoot.Length)
                .Split(separators, StringSplitOptions.RemoveEmptyEntries);

            // Counts the leading segments that both paths share.
            int common = 0;
            while (common < relativeParts.Length
                && common < pathParts.Length
                && string.Equals(relativeParts[common], pathParts[common], StringComparison.OrdinalIgnoreCase))
            {
                common++;
            }

            var parts = new System.Collections.Generic.List<string>();
            // Each base segment past the shared prefix adds a "..". For example, base C:\a\b and
            // target C:\a\c\d share one segment, which gives ..\c\d.
            for (int i = common; i < relativeParts.Length; i++)
            {
                parts.Add("..");
            }

            for (int i = common; i < pathParts.Length; i++)
            {
                parts.Add(pathParts[i]);
            }

            // Identical paths give ".".
            if (parts.Count == 0)
            {
                return ".";
            }

            string relativePath = string.Join(Path.DirectorySeparatorChar.ToString(), parts);
            char lastChar = fullPath[fullPath.Length - 1];
            // A trailing separator on the target is carried over, but only when the target goes
            // beyond the shared prefix.
            if (pathParts.Length > common
                && (lastChar == Path.DirectorySeparatorChar || lastChar == Path.AltDirectorySeparatorChar))
            {
                relativePath += Path.DirectorySeparatorChar;
            }

            return relativePath;
        }
    }
}
