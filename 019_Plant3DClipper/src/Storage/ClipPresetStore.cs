/*
 * Persists saved clip views as JSON in a personal file and, optionally, in a shared project file.
 * Files are keyed by hashed drawing and project paths. Every change runs as lock, read, modify,
 * then write, and the write goes to a temporary file that then replaces the target, keeping a
 * backup. Reads reject files whose schema version, project identity or view list fail validation.
 * Personal views apply either to the whole project or to one drawing, and views from other
 * drawings are hidden and protected from change.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace Plant3DClipper.Storage;
public sealed class ClipPresetStore
{
    private static readonly JsonSerializerOptions Options=new JsonSerializerOptions{WriteIndented=true};
    /// <summary>
    /// Expected ProjectIdentity of the shared file; set only when shared storage is configured.
    /// </summary>
    private readonly string _sharedIdentity;
    /// <summary>
    /// Optional callback run before taking the shared lock.
    /// </summary>
    private readonly Action _prepareSharedWrite;
    public string FilePath{get;}
    public string LegacyFilePath{get;}
    public string SharedFilePath{get;}
    public bool SupportsShared=>SharedFilePath!=null;
    public string? SharedLoadError{get;private set;}
    public string DrawingIdentity{get;}
    public string ProjectIdentity{get;}
    public bool SupportsProjectScope{get;}
    /// <summary>
    /// The drawing path must be rooted. Without a project folder, views live beside the drawing in
    /// a file named by the drawing identity, and the project identity equals the drawing identity.
    /// With one, views live under the project folder, with the older per-user location kept as
    /// LegacyFilePath.
    /// </summary>
    public ClipPresetStore(string drawingPath,string projectFolder,string userName,
        string? sharedProjectFolder=null,string? sharedProjectIdentity=null,Action? prepareSharedWrite=null)
    {
        if(string.IsNullOrWhiteSpace(drawingPath)||!Path.IsPathRooted(drawingPath))
            throw new InvalidOperationException("Save the drawing before saving Clipper views.");
        DrawingIdentity=Identity(drawingPath);
        SupportsProjectScope=!string.IsNullOrWhiteSpace(projectFolder);
        ProjectIdentity=SupportsProjectScope?Identity(projectFolder):DrawingIdentity;
        string safe=SafeName(userName);
        LegacyFilePath=!SupportsProjectScope
            ?Path.Combine(Path.GetDirectoryName(Path.GetFullPath(drawingPath))!,
                ".GarmeVia","Clipper",safe,DrawingIdentity+".user.json")
            :Path.Combine(Path.GetFullPath(projectFolder),"Related Files","GarmeVia","Clipper","Users",safe,
                "ClipperPresets.user.json");
        FilePath=SupportsProjectScope
            ?Path.Combine(Path.GetFullPath(projectFolder),"Related Files","Custom plugins","Users",
                PersonalUserName(userName),"Clipper","ClipperPresets.user.json")
            :LegacyFilePath;
        // Supplying either shared argument turns shared storage on, and then both must be valid
        // together with project scope.
        if(!string.IsNullOrWhiteSpace(sharedProjectFolder)||!string.IsNullOrWhiteSpace(sharedProjectIdentity))
        {
            if(!SupportsProjectScope||string.IsNullOrWhiteSpace(sharedProjectFolder)||
                !Path.IsPathRooted(sharedProjectFolder)||string.IsNullOrWhiteSpace(sharedProjectIdentity))
                throw new InvalidOperationException(
                    "Shared Clipper views require a verified project folder and stable project identity.");
            SharedFilePath=Path.Combine(Path.GetFullPath(sharedProjectFolder),
                "Clipper","ClipperPresets.shared.json");
            _sharedIdentity=sharedProjectIdentity;
            _prepareSharedWrite=prepareSharedWrite;
        }
    }
    /// <summary>
    /// Personal views from other drawings are filtered out. Errors reading the personal file
    /// propagate, while shared-file errors are caught and recorded in SharedLoadError, so personal
    /// views still load.
    /// </summary>
    public IReadOnlyList<ClipPreset> Load() {
        var presets=Read(false).Presets
            .Where(p=>p.ProjectScope||p.DrawingIdentity==DrawingIdentity).ToList();
        SharedLoadError=null;
        if(SupportsShared)try
        {
            presets.AddRange(Read(true).Presets);
        }catch(Exception ex)when(ex is IOException or InvalidDataException
            or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
            SharedLoadError="Shared Clipper views could not be loaded: "+ex.Message;
        }
        return presets;
    }
    /// <summary>
    /// Validates before locking. Shared views are forced to project scope. An existing view with
    /// the same Id keeps its original drawing identity and cannot change scope. Names are trimmed
    /// and must be unique, ignoring case, within the same scope, and for drawing views also within
    /// this drawing.
    /// </summary>
    public void Save(ClipPreset preset)
    {
        if(string.IsNullOrWhiteSpace(preset.Name)||preset.Name.Trim().Length>120)
            throw new InvalidDataException("Enter a view name of 1–120 characters.");
        if(preset.Box==null||!preset.Box.Validate())
            throw new InvalidDataException("The saved box is invalid.");
        if(preset.Camera!=null&&!preset.Camera.Validate())
            throw new InvalidDataException("The saved camera is invalid.");
        if(preset.Shared)preset.ProjectScope=true;
        if(preset.ProjectScope&&!SupportsProjectScope)
            throw new InvalidOperationException("Project views require an open Plant project.");
        if(string.IsNullOrWhiteSpace(preset.Id))
            throw new InvalidDataException("A view identity is required.");
        using(LockForWrite(preset.Shared))
        {
            var data=Read(preset.Shared);
            var current=data.Presets.FirstOrDefault(p=>p.Id==preset.Id);
            if(current!=null&&!current.ProjectScope&&current.DrawingIdentity!=DrawingIdentity)
                throw new InvalidOperationException(
                    "This view belongs to another drawing and cannot be updated here.");
            if(current!=null&&current.ProjectScope!=preset.ProjectScope)
                throw new InvalidOperationException(
                    "A saved view cannot change scope. Save a new view in the desired scope.");
            preset.Name=preset.Name.Trim();
            preset.DrawingIdentity=current?.DrawingIdentity??DrawingIdentity;
            if(data.Presets.Any(p=>p.Id!=preset.Id&&p.ProjectScope==preset.ProjectScope&&
                (p.ProjectScope||p.DrawingIdentity==DrawingIdentity)&&
                string.Equals(p.Name,preset.Name,StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException(
                    "A view with that name already exists. Choose a different name or select it and use Update.");
            // Removing by Id and then adding a clone replaces the stored copy, so later edits to
            // the caller's object are not saved.
            data.Presets.RemoveAll(p=>p.Id==preset.Id);
            data.Presets.Add(preset.Clone());
            Write(data,preset.Shared);
        }
    }
    public void Delete(string id,bool shared=false)
    {
        using(LockForWrite(shared))
        {
            var d=Read(shared);
            // Matches only views visible to this drawing; the file is rewritten even when nothing
            // matched.
            d.Presets.RemoveAll(p=>p.Id==id&&(p.ProjectScope||p.DrawingIdentity==DrawingIdentity));
            Write(d,shared);
        }
    }
    public ClipPreset UpdateColor(string id,int colorIndex,bool shared=false)
    {
        // Only indexes 1 to 6 are accepted here, though ClipBox itself allows up to 255.
        if(colorIndex<1||colorIndex>6)throw new InvalidDataException(
            "Choose a supported Clipper color: red, yellow, green, cyan, blue or magenta.");
        if(string.IsNullOrWhiteSpace(id))throw new InvalidDataException("A saved view identity is required.");
        using(LockForWrite(shared))
        {
            var data=Read(shared);var preset=Accessible(data,id);
            preset.Box.ColorIndex=colorIndex;
            Write(data,shared);return preset.Clone();
        }
    }
    /// <summary>
    /// Replaces the box of an existing view while keeping its colour. When updateCamera is set, the
    /// camera is replaced and may become null. Drawing units must match those stored in the view.
    /// </summary>
    public ClipPreset UpdateActiveView(string id,Plant3DClipper.Models.ClipBox box,int units,
        ClipViewCamera? camera,bool updateCamera,bool shared=false)
    {
        if(box==null||!box.Validate())throw new InvalidDataException("The active box is invalid.");
        if(updateCamera&&camera!=null&&!camera.Validate())throw new InvalidDataException("The active camera is invalid.");
        using(LockForWrite(shared))
        {
            var data=Read(shared);var preset=Accessible(data,id);
            if(units!=preset.Units)throw new InvalidOperationException(
                "The drawing units differ from this view. Convert the box explicitly before updating it.");
            // Keep the view's saved colour.
            var updated=box.Clone();updated.ColorIndex=preset.Box.ColorIndex;
            preset.Box=updated;
            if(updateCamera)preset.Camera=camera?.Clone();
            Write(data,shared);return preset.Clone();
        }
    }
    /// <summary>
    /// Throws for a missing Id or for a drawing-only view saved from another drawing.
    /// </summary>
    private ClipPreset Accessible(ClipPresetFile data,string id)
    {
        var preset=data.Presets.FirstOrDefault(p=>p.Id==id)
            ?? throw new InvalidOperationException(
                "This saved view no longer exists. Refresh the view list and choose another view.");
        if(!preset.ProjectScope&&preset.DrawingIdentity!=DrawingIdentity)
            throw new InvalidOperationException(
                "This view belongs to another drawing and cannot be updated here.");
        return preset;
    }
    private string PathFor(bool shared)=>shared
        ?SharedFilePath??throw new InvalidOperationException("Shared Clipper storage is not configured for this project.")
        :FilePath;
    /// <summary>
    /// A missing personal file falls back to LegacyFilePath, so views saved at the older location
    /// are still read. The next write then goes to FilePath, which leaves the legacy file
    /// untouched. A missing file at the final location yields an empty set carrying the expected
    /// identity.
    /// </summary>
    private ClipPresetFile Read(bool shared)
    {
        string path=PathFor(shared),identity=shared?_sharedIdentity:ProjectIdentity;
        string json;
        try {json=File.ReadAllText(path);}
        catch(Exception ex)when(ex is FileNotFoundException or DirectoryNotFoundException)
        {
            if(shared||path==LegacyFilePath)
                return new ClipPresetFile{ProjectIdentity=identity};
            try {json=File.ReadAllText(LegacyFilePath);}
            catch(Exception ex2)when(ex2 is FileNotFoundException or DirectoryNotFoundException)
            {
                return new ClipPresetFile{ProjectIdentity=identity};
            }
        }
        var data=JsonSerializer.Deserialize<ClipPresetFile>(json,Options)
            ?? throw new InvalidDataException("The Clipper preset file is empty.");
        // A file copied from another project or drawing fails the identity check and is not
        // overwritten.
        if(data.SchemaVersion!=1||data.ProjectIdentity!=identity||data.Presets==null)
            throw new InvalidDataException(
                "The Clipper preset file has an incompatible version or project identity. It has been left unchanged.");
        // Rejects null views, blank Ids or names, invalid boxes or cameras, and duplicate Ids.
        if(data.Presets.Any(p=>p==null||string.IsNullOrWhiteSpace(p.Id)||string.IsNullOrWhiteSpace(p.Name)||
            p.Box==null||!p.Box.Validate()||p.Camera!=null&&!p.Camera.Validate())||
            data.Presets.Select(p=>p.Id).Distinct().Count()!=data.Presets.Count)
            throw new InvalidDataException(
                "The Clipper preset file contains invalid views. It has been left unchanged.");
        if(shared&&data.Presets.Any(p=>!p.ProjectScope))
            throw new InvalidDataException(
                "Shared Clipper storage contains drawing-only views. It has been left unchanged.");
        // Shared is set from the file that was read instead of from stored JSON.
        foreach(var p in data.Presets)p.Shared=shared;
        return data;
    }
    private void Write(ClipPresetFile data,bool shared)
    {
        string path=PathFor(shared);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A unique temporary name beside the target keeps the replace on one volume and lets
        // concurrent writers avoid colliding.
        string temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";
        try
        {
            using(var s=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None))
            {
                var bytes=Encoding.UTF8.GetBytes(JsonSerializer.Serialize(data,Options));
                // Flush(true) forces bytes to disk before the temporary file replaces the real
                // one.
                s.Write(bytes,0,bytes.Length);s.Flush(true);
            }
            // File.Replace swaps the file in and keeps the previous contents as .bak. The first
            // write uses a move instead.
            if(File.Exists(path))File.Replace(temp,path,path+".bak");else File.Move(temp,path);
        }
        finally{if(File.Exists(temp))File.Delete(temp);}
    }
    /// <summary>
    /// Holds an exclusive handle on a .lock file beside the data file. A second session fails to
    /// open it and gets the retry message, and disposing the returned stream releases the lock.
    /// </summary>
    private FileStream LockForWrite(bool shared)
    {
        string path=PathFor(shared);
        if(shared)_prepareSharedWrite?.Invoke();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        try
        {
            return new FileStream(path+".lock",FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
        }
        catch(IOException ex)
        {
            throw new IOException(
                "Another session is updating your Clipper views. Repeat this action after it finishes.",ex);
        }
    }
    /// <summary>
    /// Uppercases the full path and trims trailing separators, so case and a trailing slash do not
    /// change the identity. The result is the first 32 hex characters of its SHA-256 hash.
    /// </summary>
    private static string Identity(string path){using var sha=SHA256.Create();return Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFullPath(path).TrimEnd('\\','/').ToUpperInvariant()))).Substring(0,32);}
    /// <summary>
    /// Strips invalid characters and dots, caps the result at 40 characters and appends a
    /// 12-character hash of the uppercased original, so names that clean to the same text still get
    /// separate folders.
    /// </summary>
    private static string SafeName(string value)
    {
        var invalid=Path.GetInvalidFileNameChars();
        string cleaned=new string(value.Where(c=>!invalid.Contains(c)&&c!='.').ToArray()).Trim();
        if(cleaned.Length>40)cleaned=cleaned.Substring(0,40);
        using var sha=SHA256.Create();
        string suffix=Convert.ToHexString(
            sha.ComputeHash(Encoding.UTF8.GetBytes(value.ToUpperInvariant()))).Substring(0,12);
        return "User-"+cleaned+"-"+suffix;
    }

    private static string PersonalUserName(string value)
    {
        string name=(value.Split(new[]{'\\','/'},StringSplitOptions.RemoveEmptyEntries).LastOrDefault())??"";
        char[] invalid=Path.GetInvalidFileNameChars();
        string cleaned=new string(
            name.Select(c=>invalid.Contains(c)?'_':c).ToArray()).TrimEnd('.',' ');
        if(cleaned.Length>80)cleaned=cleaned.Substring(0,80).TrimEnd('.');
        return cleaned.Length>0?cleaned:SafeName(value);
    }
}
