/*
 * Writes a Python custom script and optional PNG pictures into the Plant 3D CustomScripts folder.
 * Deploy validates the name, source and pictures before touching disk, resolves the folder and
 * backs up any existing file whose content differs. It then writes each file through a temporary
 * copy and returns a DeployResult instead of throwing for the errors it catches. The folder comes
 * from a settings override, or else the first existing folder from the PLANTCONTENTFOLDER system
 * variable, the machine registry or a default path derived from the host version.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace Plant3DScriptStudio.Core;

/// <summary>
/// Unchanged is true only when the script and every supplied picture already matched what was on
/// disk.
/// </summary>
internal sealed record DeployResult(bool Ok, string Message, string? Path = null, string? BackupPath = null, bool Unchanged = false);

internal static class CustomScriptDeployer
{
    /// <summary>
    /// A leading letter or underscore plus up to 63 more characters, so 64 at most; for example
    /// CPVElbow passes, while 1Elbow and CPV-Elbow fail.
    /// </summary>
    private static readonly Regex ScriptNameRegex = new(
        @"^[A-Za-z_][A-Za-z0-9_]{0,63}$",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Compared with string Length, so the limit is 1,048,576 UTF-16 characters rather than encoded
    /// bytes.
    /// </summary>
    private const int MaxSourceLength = 1048576;
    private static readonly UTF8Encoding Utf8NoBom = new(false);

    public static bool IsValidScriptName(string? name) =>
        name is not null && ScriptNameRegex.IsMatch(name);

    public static DeployResult Deploy(
        string scriptName, string source, ScriptStudioSettings settings,
        Dictionary<string, string>? thumbnails = null)
    {
        if (!IsValidScriptName(scriptName))
            return new DeployResult(false,
                $"Invalid script name '{scriptName}'. Use letters, digits and '_' (max 64), " +
                $"starting with a letter or '_'.");

        if (scriptName.StartsWith("CPV_", StringComparison.Ordinal))
            return new DeployResult(false, "CPV_ names have been reported to crash Plant 3D. Use CPV followed directly by the name; update file, function and catalog references together.");

        if (string.IsNullOrWhiteSpace(source))
            return new DeployResult(false, "The script source is empty; nothing was deployed.");
        if (source.Length > MaxSourceLength)
            return new DeployResult(false, "The script source is larger than 1 MB; nothing was deployed.");

        // Plant 3D requires the script FILE name to match the function name in
        // the file.
        if (!Regex.IsMatch(source, @"^\s*def\s+" + Regex.Escape(scriptName) + @"\s*\(", RegexOptions.Multiline))
            return new DeployResult(false,
                $"The script does not define a function named '{scriptName}'. Plant 3D requires " +
                $"the function name to match the file name.");

        // Validate the optional images before creating/backing up the script.
        var thumbnailBytes = new Dictionary<string, byte[]>();
        try
        {
            if (thumbnails is not null)
            {
                // Requires exactly two entries, keyed 32 and 200; each key later serves as both
                // the expected pixel size and the file name suffix.
                if (thumbnails.Count != 2 || !thumbnails.ContainsKey("32") || !thumbnails.ContainsKey("200"))
                    throw new ArgumentException("Both 32 and 200 pixel component pictures are required.");
                foreach (var thumbnail in thumbnails)
                {
                    // The limit applies to the Base64 text: 1,400,000 characters decode to at most
                    // 1,050,000 bytes, about 1 MB.
                    if (thumbnail.Value is null || thumbnail.Value.Length > 1_400_000)
                        throw new ArgumentException("Component picture is larger than 1 MB.");
                    byte[] bytes = Convert.FromBase64String(thumbnail.Value);
                    using var stream = new MemoryStream(bytes);
                    // Loading with data validation rejects bytes that are not a decodable image,
                    // and any exception in this block becomes the failure result below.
                    using var image = Image.FromStream(stream, false, true);
                    int expected = int.Parse(thumbnail.Key);
                    // Checks the decoded format rather than a file extension; for example, the 200
                    // entry must be a 200 × 200 PNG and is stored as the script name plus
                    // _200.png.
                    if (image.RawFormat.Guid != ImageFormat.Png.Guid || image.Width != expected || image.Height != expected)
                        throw new ArgumentException($"Expected a {expected} × {expected} PNG component picture.");
                    thumbnailBytes.Add(scriptName + "_" + thumbnail.Key + ".png", bytes);
                }
            }
        }
        catch (Exception ex)
        {
            return new DeployResult(false, "Invalid component picture; nothing was deployed: " + ex.Message);
        }

        var target = ResolveCustomScriptsFolder(settings, out var info);
        if (target is null)
            return new DeployResult(false, info);

        var path = Path.Combine(target, scriptName + ".py");
        try
        {
            Directory.CreateDirectory(target);

            string? backup = null;
            var unchanged = false;
            if (File.Exists(path))
            {
                // Both sides are compared after converting CRLF to LF and trimming trailing
                // whitespace, so those differences alone cause neither a backup nor a rewrite.
                if (string.Equals(Normalize(File.ReadAllText(path)),
                                  Normalize(source),
                                  StringComparison.Ordinal))
                    unchanged = true;
                if (!unchanged)
                {
                    Directory.CreateDirectory(ScriptStudioSettingsStore.BackupFolder);
                    // Backup names carry a local timestamp down to milliseconds, so repeated
                    // deploys of one script keep separate copies.
                    backup = Path.Combine(
                        ScriptStudioSettingsStore.BackupFolder,
                        $"{scriptName}.{DateTime.Now:yyyyMMdd-HHmmss-fff}.py");
                    File.Copy(path, backup, overwrite: true);
                }
            }

            if (!unchanged)
                WriteFile(path, Utf8NoBom.GetBytes(source));

            foreach (var thumbnail in thumbnailBytes)
            {
                string thumbnailPath = Path.Combine(target, thumbnail.Key);
                if (File.Exists(thumbnailPath))
                {
                    // Identical pictures are skipped with no backup or write, and any written
                    // picture clears unchanged so the message reports a deployment.
                    if (File.ReadAllBytes(thumbnailPath).AsSpan().SequenceEqual(thumbnail.Value)) continue;
                    Directory.CreateDirectory(ScriptStudioSettingsStore.BackupFolder);
                    File.Copy(thumbnailPath, Path.Combine(ScriptStudioSettingsStore.BackupFolder, Path.GetFileNameWithoutExtension(thumbnail.Key) + $".{DateTime.Now:yyyyMMdd-HHmmss-fff}.png"), true);
                }
                WriteFile(thumbnailPath, thumbnail.Value);
                unchanged = false;
            }

            // Without a backup, the message says Already up to date or Deployed and lists the
            // pictures if any were supplied; with a backup, it names the backup file instead.
            var message = backup is null
                ? (unchanged ? "Already up to date:" : "Deployed") +
                  $" {scriptName}.py" + (thumbnailBytes.Count > 0 ? $", {scriptName}_32.png and {scriptName}_200.png" : "") + $" in {target}."
                : $"Deployed {scriptName}.py to {target} " +
                  $"(previous version backed up to {backup}).";
            if (backup is not null && thumbnailBytes.Count > 0)
                message += " Component pictures deployed too.";
            return new DeployResult(true, message, path, backup, unchanged);
        }
        catch (UnauthorizedAccessException)
        {
            return new DeployResult(false,
                $"No write access to {target}. Check the folder permissions or set " +
                $"CustomScriptsFolder in {ScriptStudioSettingsStore.SettingsPath}.");
        }
        catch (Exception ex)
        {
            return new DeployResult(false, $"Deploy failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Writes to a .rktmp sibling first, then swaps it in with File.Replace or moves it into place,
    /// so a failed write leaves the existing file intact; the finally removes any leftover
    /// temporary file.
    /// </summary>
    private static void WriteFile(string target, byte[] bytes)
    {
        string temp = target + ".rktmp";
        try
        {
            File.WriteAllBytes(temp, bytes);
            if (File.Exists(target)) File.Replace(temp, target, null);
            else File.Move(temp, target);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    public static string? GetDeployedPath(string scriptName, ScriptStudioSettings settings)
    {
        var folder = ResolveCustomScriptsFolder(settings, out _);
        return folder is null ? null : Path.Combine(folder, scriptName + ".py");
    }

    /// <summary>
    /// Resolves <c>&lt;content&gt;\CPak Common\CustomScripts</c> from the
    /// <c>PLANTCONTENTFOLDER</c> system variable, falling back to the Plant 3D
    /// machine registry key.
    /// </summary>
    public static string? ResolveCustomScriptsFolder(ScriptStudioSettings settings, out string info)
    {
        // A configured folder wins without an existence check (Deploy creates it); environment
        // variables such as %APPDATA% are expanded and the path made absolute.
        if (!string.IsNullOrWhiteSpace(settings.CustomScriptsFolder))
        {
            info = "settings override";
            return Path.GetFullPath(
                Environment.ExpandEnvironmentVariables(settings.CustomScriptsFolder));
        }

        // Each source returns null on any exception or a missing folder, so the next one is tried
        // in this order.
        var content = TryGetContentFolderFromSystemVariable()
                   ?? TryGetContentFolderFromRegistry()
                   ?? TryGetDefaultContentFolder();

        if (string.IsNullOrWhiteSpace(content))
        {
            info = "Could not resolve the Plant 3D content folder. Set " +
                   $"CustomScriptsFolder in {ScriptStudioSettingsStore.SettingsPath}.";
            return null;
        }

        info = "PLANTCONTENTFOLDER";
        return Path.Combine(content, "CPak Common", "CustomScripts");
    }

    private static string? TryGetContentFolderFromSystemVariable()
    {
        try
        {
            var value = Application.GetSystemVariable("PLANTCONTENTFOLDER") as string;
            return !string.IsNullOrWhiteSpace(value) && Directory.Exists(value) ? value : null;
        }
        catch
        {
            return null;
        }
    }

    private static string? TryGetContentFolderFromRegistry()
    {
        try
        {
            var root = HostApplicationServices.Current.MachineRegistryProductRootKey;
            // Reads the default value of the PLANTCONTENTFOLDER key under the product's machine
            // root in HKEY_LOCAL_MACHINE.
            using var key = Microsoft.Win32.Registry.LocalMachine
                .OpenSubKey(root + @"\Variables\PLANTCONTENTFOLDER");
            var value = key?.GetValue("") as string;
            return !string.IsNullOrWhiteSpace(value) && Directory.Exists(value) ? value : null;
        }
        catch
        {
            return null;
        }
    }

    private static string? TryGetDefaultContentFolder()
    {
        // Host 24.3 is Plant 3D 2024, 25.0/25.1 are 2025/2026 and 26.0 is 2027.
        var year = PlantReleaseYear();
        if (year is null) return null;
        var folder = $@"C:\AutoCAD Plant 3D {year} Content";
        return Directory.Exists(folder) ? folder : null;
    }

    internal static int? PlantReleaseYear()
    {
        try
        {
            var version = Application.Version;
            // The explicit arms come first, so 26.0 uses its own arm. Other hosts at major 26 or
            // above use the formula: 26.1 gives 2027+0+1 = 2028. Unlisted 24.x and 25.x versions,
            // and anything older, give null.
            return version.Major switch
            {
                24 when version.Minor == 3 => 2024,
                25 when version.Minor == 0 => 2025,
                25 when version.Minor == 1 => 2026,
                26 when version.Minor == 0 => 2027,
                >= 26 => 2027 + (version.Major - 26) + version.Minor,
                _ => null,
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Only trailing whitespace is trimmed here, unlike the verify check in BrowserComponentImport,
    /// so leading differences still count as a change.
    /// </summary>
    private static string Normalize(string text) => text.Replace("\r\n", "\n").TrimEnd();
}
