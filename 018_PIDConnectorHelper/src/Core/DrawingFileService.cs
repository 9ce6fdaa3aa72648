using System.IO;
using System.Threading.Tasks;

namespace PIDConnectorHelper.Core;

/// <summary>
/// Ensures a drawing that lives in ACC is actually downloaded locally before the
/// caller tries to open it. Reading the whole file is the simplest way
/// to trigger the on-demand sync client without needing to bind to the ACC SDK.
/// </summary>
public static class DrawingFileService
{
    /// <summary>
    /// 1 MiB, used for both the stream buffer and the read chunk.
    /// </summary>
    private const int BufferSize = 1024 * 1024;

    public static Task<DrawingFileResult> EnsureDownloadedAsync(string path)
    {
        // Runs on a thread-pool thread, since reading a large cloud file can block for a long
        // time.
        return Task.Run(() => EnsureDownloaded(path));
    }

    public static DrawingFileResult EnsureDownloaded(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return DrawingFileResult.Error("Drawing path is empty.");

        if (!File.Exists(path))
            return DrawingFileResult.Error($"Drawing not found:\n{path}");

        try
        {
            using var stream = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete,
                BufferSize,
                FileOptions.SequentialScan);

            var buffer = new byte[BufferSize];
            // The bytes are discarded; reading to the end is what forces the whole file to be
            // fetched.
            while (stream.Read(buffer, 0, buffer.Length) > 0)
            {
            }

            return DrawingFileResult.Ok();
        }
        catch (System.Exception ex)
        {
            // Any I/O or sync failure is returned as a message rather than thrown, so callers only
            // need to check Success.
            return DrawingFileResult.Error($"Could not download/open drawing from ACC:\n{path}\n\n{ex.Message}");
        }
    }
}

/// <summary>
/// ErrorMessage is null exactly when Success is true.
/// </summary>
public record DrawingFileResult(bool Success, string? ErrorMessage)
{
    public static DrawingFileResult Ok() => new(true, null);

    public static DrawingFileResult Error(string message) => new(false, message);
}
