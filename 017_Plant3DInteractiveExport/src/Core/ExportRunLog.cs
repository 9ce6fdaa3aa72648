/*
 * Keeps a timestamped text log for one export run in a new file beside the PDF. Create opens the
 * file exclusively and throws if it cannot. Write appends one "timestamp message" line at a time
 * and forces it to disk. Write and Dispose never throw; they store the failure text in
 * LastWriteError, and writes after Dispose are ignored.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace Plant3DInteractiveExport.Core
{
    /// <summary>Per-run export log written beside the PDF without a byte-order mark, flushed to disk after each line.</summary>
    internal sealed class ExportRunLog : IDisposable
    {
        private readonly FileStream stream;
        private readonly StreamWriter writer;
        private bool disposed;

        private ExportRunLog(string path, FileStream stream)
        {
            Path = path;
            this.stream = stream;
            writer = new StreamWriter(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        }

        public string Path { get; }
        public string LastWriteError { get; private set; }

        /// <summary>
        /// For "C:\out\plant.pdf" the log is "C:\out\plant.&lt;UTC time to 100 ns&gt;.&lt;32 hex
        /// digits&gt;.export.log". CreateNew throws if that name exists; the time and GUID make
        /// such a clash unlikely.
        /// </summary>
        public static ExportRunLog Create(string outputPdfPath)
        {
            string pdf = System.IO.Path.GetFullPath(outputPdfPath);
            string name = System.IO.Path.GetFileNameWithoutExtension(pdf) + "." +
                DateTime.UtcNow.ToString("yyyyMMddTHHmmss.fffffffZ", CultureInfo.InvariantCulture) +
                "." + Guid.NewGuid().ToString("N") + ".export.log";
            string path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(pdf), name);
            var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
            // If the writer cannot be built, the already-open stream is closed before the
            // exception propagates.
            try { return new ExportRunLog(path, stream); }
            catch { stream.Dispose(); throw; }
        }

        public void Write(string message)
        {
            if (disposed) return;
            try
            {
                // The round-trip "O" format gives an ISO 8601 UTC stamp that does not depend on
                // culture.
                writer.WriteLine("{0} {1}",
                    DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture), message);
                writer.Flush();
                // flushToDisk pushes the line past OS buffers, so lines written before a crash
                // remain in the file.
                stream.Flush(flushToDisk: true);
            }
            catch (Exception e) { LastWriteError = e.Message; }
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            // Disposing the writer normally closes the stream as well; the second Dispose covers
            // the case where the writer's flush failed first.
            try { writer.Dispose(); }
            catch (Exception e) { LastWriteError = e.Message; }
            finally
            {
                try { stream.Dispose(); }
                catch (Exception e) { LastWriteError = e.Message; }
            }
        }
    }
}
