using System;
using System.IO;

namespace Plant3DInteractiveExport.ThreeD;

/// <summary>
/// Writes an export to a temporary file beside the destination and moves it into place only when
/// the whole write succeeded, so a cancelled or failed export leaves the destination unchanged.
/// </summary>
public static class AtomicExportFile
{
    public static void Write(string path, Action<Stream> write, Action? finalizing = null)
    {
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("A destination file is required.", nameof(path));
        if (write == null) throw new ArgumentNullException(nameof(write));
        string destination = Path.GetFullPath(path);
        string temporary = Path.Combine(Path.GetDirectoryName(destination)!,
            "." + Path.GetFileName(destination) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                write(stream);
                stream.Flush(true);
            }
            finalizing?.Invoke();
            if (File.Exists(destination)) File.Replace(temporary, destination, null);
            else File.Move(temporary, destination);
        }
        finally
        {
            try { if (File.Exists(temporary)) File.Delete(temporary); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
