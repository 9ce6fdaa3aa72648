/*
 * Keeps a per-user, per-project preference for showing part thumbnails in a JSON file. The
 * constructor derives the path from a lowercase SHA-256 hex hash of the domain and user name and
 * loads any saved value; Save writes the value back. With a blank project folder there is no path,
 * the flag starts false and Save does nothing.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Plant3DSpecSearch.Core;

internal sealed class QuickAccessViewSettings
{
    private readonly string? _path;

    public bool ShowPartThumbnails { get; set; }

    public QuickAccessViewSettings(string projectFolder)
    {
        if (string.IsNullOrWhiteSpace(projectFolder))
            return;

        using var sha = SHA256.Create();
        byte[] identity = Encoding.UTF8.GetBytes(Environment.UserDomainName + "\\" + Environment.UserName);
        string user = BitConverter.ToString(sha.ComputeHash(identity)).Replace("-", "").ToLowerInvariant();
        _path = Path.Combine(projectFolder, "Related Files", "GarmeVia", $"QuickAccessView.{user}.user.json");
        try
        {
            if (File.Exists(_path))
                ShowPartThumbnails = JsonSerializer.Deserialize<ViewPreferences>(File.ReadAllText(_path))?.ShowPartThumbnails ?? false;
        }
        catch
        {
            // Settings are convenience state; corrupt values fall back to the safe default.
        }
    }

    public void Save()
    {
        if (_path == null)
            return;
        // Writing to a uniquely named temp file and then copying it over the target means a failed
        // write leaves the previous file intact; the temp file is removed in finally either way.
        string tempPath = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(tempPath, JsonSerializer.Serialize(new ViewPreferences { ShowPartThumbnails = ShowPartThumbnails }));
            File.Copy(tempPath, _path, true);
        }
        catch
        {
            // Losing a view preference is not fatal.
        }
        finally
        {
            try { if (File.Exists(tempPath)) File.Delete(tempPath); }
            catch { }
        }
    }

    private sealed class ViewPreferences
    {
        public bool ShowPartThumbnails { get; set; }
    }
}
