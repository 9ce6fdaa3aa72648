/*
 * Each Info or Error call first goes to the in-product diagnostics queue, then is appended as a
 * timestamped line to a daily log file under the roaming application data folder; errors log the
 * exception's full ToString text. File appends are serialised by SyncRoot, and any I/O failure is
 * swallowed so logging never throws to the caller.
 */
#nullable disable
using System;
using System.IO;


namespace GarmeVia
{
    internal static class ToolkitLog
    {
        private static readonly object SyncRoot = new();

        public static void Error(string area, Exception ex)
        {
            Write(area, ex.ToString());
        }

        public static void Info(string area, string message)
        {
            Write(area, message);
        }

        private static void Write(string area, string message)
        {
            ToolkitDiagnostics.Write(area, message);
            try
            {
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GarmeVia", "Logs");
                Directory.CreateDirectory(folder);
                // The name follows the local date, so a new file begins each day.
                string path = Path.Combine(folder, $"toolkit-{DateTime.Now:yyyyMMdd}.log");
                string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{area}] {message}{Environment.NewLine}";
                lock (SyncRoot)
                {
                    File.AppendAllText(path, line);
                }
            }
            catch
            {
            }
        }
    }
}
