/*
 * Defines the stored shape of saved section views and decides, for each drawing, whether those
 * views can also live in a shared project location. ClipPresetContext.Create checks that the
 * drawing sits inside the active project folder and resolves the configured shared location. It
 * then returns a ClipPresetStore: either one with shared settings and a guard callback, or one
 * that falls back to local-only storage. Each outcome also sets SharedStatus, a static message
 * describing the most recent Create call.
 */
using Plant3DClipper.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Serialization;

namespace Plant3DClipper.Storage;

/// <summary>Visible view geometry, captured from one viewport.</summary>
public sealed class ClipViewCamera
{
    public double TargetX { get; set; }
    public double TargetY { get; set; }
    public double TargetZ { get; set; }
    public double DirectionX { get; set; }
    public double DirectionY { get; set; }
    public double DirectionZ { get; set; }
    public double CenterX { get; set; }
    public double CenterY { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public double Twist { get; set; }
    public bool Perspective { get; set; }
    /// <summary>
    /// Defaults to 50, so a camera built without a lens value still passes Validate, which requires
    /// LensLength above zero.
    /// </summary>
    public double LensLength { get; set; } = 50;
    /// <summary>
    /// MemberwiseClone is enough because every member is a double or a bool, so the copy shares
    /// nothing with the original.
    /// </summary>
    public ClipViewCamera Clone() => (ClipViewCamera)MemberwiseClone();
    public bool Validate()
    {
        // Every numeric member is gathered here so a single pass can reject NaN or infinity in any
        // of them.
        double[] values=[TargetX,TargetY,TargetZ,DirectionX,DirectionY,DirectionZ,CenterX,CenterY,Width,Height,Twist,LensLength];
        // This is the squared length of the view direction, and the 1e-24 limit equals a length of
        // 1e-12: (1e-13,0,0) gives 1e-26 and fails, while (0,0,1) gives 1 and passes.
        double direction=DirectionX*DirectionX+DirectionY*DirectionY+DirectionZ*DirectionZ;
        // The direction gets its own infinity check because finite components can still overflow
        // when squared: DirectionX=1e200 gives infinity.
        return Array.TrueForAll(values,v=>!double.IsNaN(v)&&!double.IsInfinity(v)) && Width>0 && Height>0 && LensLength>0
            && !double.IsInfinity(direction) && direction>1e-24;
    }
}

/// <summary>One saved section view and its exact drawing coordinates.</summary>
public sealed class ClipPreset
{
    /// <summary>
    /// Shared is excluded from JSON, so after loading it is false unless something sets it
    /// afterwards.
    /// </summary>
    [JsonIgnore]
    public bool Shared {get;set;}
    public bool ProjectScope {get;set;}
    public int Units {get;set;}
    public ClipViewCamera? Camera {get;set;}
    /// <summary>
    /// A fresh id is generated for each new instance, formatted with "N" as 32 hex digits without
    /// hyphens.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string DrawingIdentity { get; set; } = "";
    public ClipBox Box { get; set; } = new();

    /// <summary>
    /// Copies every property including Id, so the clone still refers to the same saved view. The
    /// box and camera are cloned rather than shared, and a null camera stays null.
    /// </summary>
    public ClipPreset Clone() => new()
    {
        Id = Id, Name=Name, ProjectScope=ProjectScope, Shared=Shared, DrawingIdentity = DrawingIdentity, Units = Units,
        Box = Box.Clone(), Camera=Camera?.Clone()
    };

    /// <summary>
    /// Returning Name lets list controls show the preset by its name.
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>File payload. The project folder lives in the path, never inside this object.</summary>
public sealed class ClipPresetFile
{
    public int SchemaVersion { get; set; } = 1;
    public string ProjectIdentity { get; set; } = "";
    public List<ClipPreset> Presets { get; set; } = new();
}

/// <summary>
/// Builds the preset store for a drawing and records a human-readable status about shared
/// availability.
/// </summary>
internal static class ClipPresetContext
{
    public static ClipPresetStore Create(Autodesk.AutoCAD.ApplicationServices.Document document,string projectFolder)
    {
        string identityKey;
        string folder;
        string owner=Environment.UserDomainName+@"\"+Environment.UserName;
        // Unsaved drawings, and drawings outside the project, get a store with no project folder
        // and no shared settings.
        if (!BelongsToProject(document,projectFolder))
        {
            SharedStatus="Shared views require a saved drawing in the active Plant project.";
            return new ClipPresetStore(document.Name,null,owner,null,null,null);
        }
        try
        {
            var shared = Plant3DDataBridge.Config.ConfigManager.GetConfiguredSharedProjectResolution(document);
            // A null resolution means no shared location is configured, so the store keeps the
            // project folder but gets no shared folder or identity.
            if (shared==null)
            {
                SharedStatus="Configure Shared Location in GarmeVia Settings to use shared project views.";
                return new ClipPresetStore(document.Name,projectFolder,owner,null,null,null);
            }
            // The folder is normalized once here so the guard below compares full paths.
            folder=Path.GetFullPath(shared.ProjectFolderPath);
            identityKey=Key(shared.Identity);
            SharedStatus="Shared project views: "+Path.Combine(folder,"Clipper","ClipperPresets.shared.json");
            // The callback passed last re-runs the project check and resolves the shared location
            // again. It throws if the drawing left the project, if no shared location remains, if
            // the identity key differs (ordinal comparison), or if the folder differs (case
            // ignored).
            return new ClipPresetStore(document.Name,projectFolder,owner,folder,identityKey,
                () => {
                    if (!BelongsToProject(document,projectFolder))
                        throw new InvalidOperationException("The active project changed. Reopen the Clipper view list before saving shared views.");
                    var current=Plant3DDataBridge.Config.ConfigManager.GetConfiguredSharedProjectResolution(document);
                    if (current==null || !string.Equals(Key(current.Identity),identityKey,System.StringComparison.Ordinal) ||
                        !string.Equals(Path.GetFullPath(current.ProjectFolderPath),folder,System.StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("Shared Location or project identity changed. Refresh Clipper and repeat the save.");
                });
        }
        catch(Exception ex)
        {
            // Any failure while resolving falls back to a local store and puts the exception
            // message in SharedStatus.
            SharedStatus="Shared views unavailable: "+ex.Message;
            return new ClipPresetStore(document.Name,projectFolder,owner,null,null,null);
        }
    }

    /// <summary>
    /// Joins kind and value with a colon, so two identities match only when both parts match: kind
    /// Guid with value abc gives "Guid:abc".
    /// </summary>
    private static string Key(Plant3DDataBridge.Config.ProjectIdentity identity)=> identity.IdentityKind+":"+identity.IdentityValue;
    private static bool BelongsToProject(Autodesk.AutoCAD.ApplicationServices.Document document,string projectFolder)
    {
        // A drawing whose Name is not a rooted path has no file location to test and is rejected.
        if (string.IsNullOrWhiteSpace(projectFolder)||!Path.IsPathRooted(document.Name)) return false;
        // Trailing separators are trimmed and exactly one is appended, so the prefix test on
        // C:\Proj\ does not accept C:\Proj2\a.dwg.
        string projectRoot=Path.GetFullPath(projectFolder).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar)+Path.DirectorySeparatorChar;
        if (!Path.GetFullPath(document.Name).StartsWith(projectRoot,StringComparison.OrdinalIgnoreCase)) return false;
        try
        {
            // Beyond the prefix test, the folder reported for the document must equal the given
            // folder, and any exception from this lookup counts as not belonging.
            string exact=Plant3DDataBridge.Config.ConfigManager.GetProjectFolder(document);
            return string.Equals(Path.GetFullPath(exact).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar),projectRoot.TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar),StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }
    /// <summary>
    /// Holds the message from the last Create call; its initial text is shown before any call.
    /// </summary>
    public static string SharedStatus { get; private set; } =
        "Configure Shared Location in GarmeVia Settings to use shared project views.";
}
