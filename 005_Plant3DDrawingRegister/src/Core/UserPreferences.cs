/*
 * Keeps the guid of the folder last chosen for each drawing kind, stored as indented JSON at a
 * path that DrawingRegisterConfigStore derives from the document. Load never throws: a missing
 * file, an unreadable file or a null result yields empty preferences. Save creates the directory
 * first and lets write errors reach the caller.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Autodesk.AutoCAD.ApplicationServices;
using Plant3DDrawingRegister.Config;

namespace Plant3DDrawingRegister.Core;

internal sealed class UserPreferences
{
    public string LastPidFolderGuid { get; set; } = "";
    public string LastOrthoFolderGuid { get; set; } = "";
    public string LastPlant3DFolderGuid { get; set; } = "";

    public string LastFolderGuid(DrawingKind kind) => kind switch
    {
        DrawingKind.PnId => LastPidFolderGuid, DrawingKind.Ortho => LastOrthoFolderGuid,
        DrawingKind.Plant3D => LastPlant3DFolderGuid, _ => ""
    };

    /// <summary>
    /// The switch assigns the matching property as a side effect, and an unknown kind stores
    /// nothing.
    /// </summary>
    public void SetLastFolderGuid(DrawingKind kind, string guid) => _ = kind switch
    {
        DrawingKind.PnId => LastPidFolderGuid = guid,
        DrawingKind.Ortho => LastOrthoFolderGuid = guid,
        DrawingKind.Plant3D => LastPlant3DFolderGuid = guid, _ => guid
    };

    public static UserPreferences Load(Document document)
    {
        try
        {
            string path = DrawingRegisterConfigStore.GetUserPreferencesPath(document);
            return File.Exists(path)
                ? JsonSerializer.Deserialize<UserPreferences>(File.ReadAllText(path)) ?? new UserPreferences() : new();
        }
        catch { return new(); }
    }

    public void Save(Document document)
    {
        string path = DrawingRegisterConfigStore.GetUserPreferencesPath(document);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
}
