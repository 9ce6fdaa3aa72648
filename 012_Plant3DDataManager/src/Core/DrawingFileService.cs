/*
 * Checks that a drawing path is non-blank, exists and can be read through to its end. Every
 * outcome, including any exception, comes back as a DrawingFileResult rather than being thrown.
 */
using System;
using System.IO;

namespace Plant3DDataManager.Core;

internal static class DrawingFileService
{
    private const int BufferSize = 1024 * 1024;

    public static DrawingFileResult EnsureDownloaded(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return DrawingFileResult.Error("Drawing path is empty.");
        }

        if (!File.Exists(path))
        {
            return DrawingFileResult.Error($"Drawing not found: {path}");
        }

        try
        {
            // Sharing ReadWrite and Delete lets the file open even while other processes hold it
            // for writing or deleting, which would otherwise raise a sharing violation.
            using var stream = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete,
                BufferSize,
                FileOptions.SequentialScan);

            var buffer = new byte[BufferSize];
            // The bytes are discarded. Success only means every byte could be read, one 1 MiB
            // block at a time, until Read returns 0.
            while (stream.Read(buffer, 0, buffer.Length) > 0)
            {
            }

            return DrawingFileResult.Ok();
        }
        catch (Exception ex)
        {
            return DrawingFileResult.Error($"Could not open/download drawing: {ex.Message}");
        }
    }
}
