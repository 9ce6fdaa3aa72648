/*
 * Keeps a per-project on/off flag for inheriting the connected spec, defaulting to on. Refresh
 * reloads the flag only when the current project folder changes, preferring a value set earlier in
 * this session over the stored file. Set records a change in the session dictionary and, when a
 * project folder is known, in a per-user JSON file inside that folder. Changed fires on every
 * folder switch and every real change of the value.
 */
using Autodesk.ProcessPower.P3dUI;
using Autodesk.ProcessPower.PlantInstance;
using System.Text.Json;
using System.Security.Cryptography;

namespace Plant3DSpecSearch.Core;

/// <summary>Stores the local Run and Quick Access inheritance toggle for the current project.</summary>
internal static class ConnectedSpecPreference
{
    public static bool Current { get; private set; } = true;
    public static event Action? Changed;

    private static readonly Dictionary<string, bool> SessionValues = new(StringComparer.OrdinalIgnoreCase);
    private static string projectFolder = "";

    public static void Refresh()
    {
        string folder;
        // Any failure reading the project is treated as having no project, and the value is then
        // kept under the empty folder key.
        try { folder = PlantApplication.CurrentProject?.ProjectFolderPath ?? ""; }
        catch { folder = ""; }
        if (string.Equals(folder, projectFolder, StringComparison.OrdinalIgnoreCase)) return;
        projectFolder = folder;
        // Session values win over the file, so a toggle whose save failed still holds while the
        // application runs.
        Current = SessionValues.TryGetValue(folder, out bool enabled)
            ? enabled
            : Read(folder);
        Changed?.Invoke();
    }

    public static void Set(bool enabled)
    {
        Refresh();
        if (enabled == Current) return;
        Current = enabled;
        SessionValues[projectFolder] = enabled;
        // With no project, the choice lives only in the session dictionary.
        if (projectFolder.Length != 0) Save(projectFolder, enabled);
        Changed?.Invoke();
    }

    private static string FilePath(string folder)
    {
        using SHA256 sha = SHA256.Create();
        byte[] input = System.Text.Encoding.UTF8.GetBytes(Environment.UserDomainName + "\\" + Environment.UserName);
        string hash = BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "").ToLowerInvariant();
        return Path.Combine(folder, "Related Files", "GarmeVia", "SpecInsertion." + hash + ".user.json");
    }

    private static bool Read(string folder)
    {
        if (folder.Length == 0) return true;
        try
        {
            string path = FilePath(folder);
            if (!File.Exists(path)) return true;
            using JsonDocument document = JsonDocument.Parse(File.ReadAllText(path));
            // Only an explicit JSON false disables inheritance. A missing property, any other
            // value, or a read or parse error all yield true.
            return !document.RootElement.TryGetProperty("InheritConnectedSpec", out JsonElement value) || value.ValueKind != JsonValueKind.False;
        }
        catch (Exception) { return true; }
    }

    private static void Save(string folder, bool enabled)
    {
        string? temporaryPath = null;
        try
        {
            string path = FilePath(folder);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Writing to a unique temporary file first and then replacing or moving it means a
            // reader never sees a half-written settings file.
            temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(new { InheritConnectedSpec = enabled }));
            if (File.Exists(path)) File.Replace(temporaryPath, path, null);
            else File.Move(temporaryPath, path);
        }
        catch (Exception) { }
        finally
        {
            // After a successful replace or move the temporary file no longer exists, so this only
            // removes a leftover from a failure.
            try { if (temporaryPath != null) File.Delete(temporaryPath); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
