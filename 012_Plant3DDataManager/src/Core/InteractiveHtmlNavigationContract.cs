using System;
using System.IO;
using System.Linq;

namespace Plant3DDataManager.Core
{
    /// <summary>
    /// The rules shared by the interactive HTML settings and the navigation: which paths count as
    /// an exported HTML file, how a tag is cleaned, and the viewer address that carries the tag.
    /// </summary>
    internal static class InteractiveHtmlNavigationContract
    {
        /// <summary>
        /// Accepts a local or UNC path (quotes and surrounding spaces removed, environment
        /// variables expanded) ending in .html or .htm, and returns it made absolute.
        /// </summary>
        public static bool TryNormalizeHtmlPath(string value, out string normalized, out string error)
        {
            normalized = "";
            error = "";
            var text = Environment.ExpandEnvironmentVariables((value ?? "").Trim().Trim('"').Trim());
            if (text.Length == 0)
            {
                error = "No interactive HTML file is configured.";
                return false;
            }

            if (Uri.TryCreate(text, UriKind.Absolute, out var uri) && !uri.IsFile)
            {
                error = "The interactive HTML address must be a file path, not a web address: " + text;
                return false;
            }

            try
            {
                text = uri?.IsFile == true ? uri.LocalPath : text;
                if (!Path.IsPathRooted(text))
                {
                    error = "The interactive HTML path must be a full path: " + text;
                    return false;
                }

                var extension = Path.GetExtension(text);
                if (!extension.Equals(".html", StringComparison.OrdinalIgnoreCase)
                    && !extension.Equals(".htm", StringComparison.OrdinalIgnoreCase))
                {
                    error = "The interactive HTML file must end in .html or .htm: " + text;
                    return false;
                }

                normalized = Path.GetFullPath(text);
                return true;
            }
            catch (Exception ex)
            {
                error = "The interactive HTML path is not valid: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// The file address of the HTML with the tag in its fragment, e.g. file:///C:/x/pid.html#tag=P-101.
        /// </summary>
        public static Uri BuildViewerUri(string htmlPath, string tag)
        {
            var builder = new UriBuilder(new Uri(Path.GetFullPath(htmlPath)))
            {
                Fragment = "tag=" + Uri.EscapeDataString(SanitizeTag(tag))
            };
            return builder.Uri;
        }

        /// <summary>
        /// Trims the tag and drops control characters, so a value read from the database cannot
        /// break the address.
        /// </summary>
        public static string SanitizeTag(string value) =>
            new string((value ?? "").Where(ch => !char.IsControl(ch)).ToArray()).Trim();

        /// <summary>
        /// The key of a project in the legacy per-user file: its full folder path without a
        /// trailing separator, in upper case.
        /// </summary>
        public static string ProjectKey(string projectFolder)
        {
            var folder = (projectFolder ?? "").Trim();
            if (folder.Length == 0) return "";
            try { folder = Path.GetFullPath(folder); } catch { }
            return folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).ToUpperInvariant();
        }
    }
}
