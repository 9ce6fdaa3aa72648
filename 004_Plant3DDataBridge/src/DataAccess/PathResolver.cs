using System.Data.Common;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Plant3DDataBridge.Config;

namespace Plant3DDataBridge.DataAccess;

/// <summary>
/// Turns a source's ConnectionString as written in the settings into the one used: environment
/// variables (%NAME%) are expanded, and a relative file path (alone, or as a connection string's
/// Data Source) is taken relative to the bridge folder, the folder of the project's
/// Plant3DDataBridge.json. URLs and server names pass unchanged.
/// </summary>
public static class PathResolver
{
    private static readonly string[] FileKeys = { "Data Source", "DataSource", "Filename" };

    public static string Resolve(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return value ?? "";
        var expanded = Environment.ExpandEnvironmentVariables(value!.Trim());
        if (Uri.TryCreate(expanded, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            return expanded;
        if (expanded.IndexOf('=') < 0)
            return ResolvePath(expanded, mustExist: false);

        var builder = new DbConnectionStringBuilder();
        try { builder.ConnectionString = expanded; }
        catch (ArgumentException) { return expanded; }
        foreach (var key in FileKeys)
        {
            if (!builder.TryGetValue(key, out var raw) || raw is not string path || path.Length == 0) continue;
            var resolved = ResolvePath(path, mustExist: true);
            // Only a file that exists beside the bridge folder is rewritten; a SQL Server name in
            // Data Source stays as written.
            if (!ReferenceEquals(resolved, path)) builder[key] = resolved;
        }
        return builder.ConnectionString;
    }

    private static string ResolvePath(string path, bool mustExist)
    {
        if (Path.IsPathRooted(path) || path.StartsWith(":memory:", StringComparison.OrdinalIgnoreCase)) return path;
        var folder = BridgeFolder();
        if (folder == null) return path;
        var full = Path.GetFullPath(Path.Combine(folder, path));
        return !mustExist || File.Exists(full) ? full : path;
    }

    private static string? BridgeFolder()
    {
        try
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            return doc == null ? null : Path.GetDirectoryName(ConfigManager.GetEffectiveConfigPath(doc));
        }
        catch (InvalidOperationException)
        {
            // No project open: relative paths stay relative to the working folder.
            return null;
        }
    }
}
