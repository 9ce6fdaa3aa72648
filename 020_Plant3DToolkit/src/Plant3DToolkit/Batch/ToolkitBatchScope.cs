/*
 * Keeps a nesting depth counter as AppDomain data under a fixed key, so every caller in the
 * process sees the same count. Begin raises the depth by one and returns a scope whose first
 * Dispose lowers it again. IsActive is true while any scope is open, and false if the value is
 * missing, is not an int, or cannot be read.
 */
using System;
using System.Threading;

namespace Plant3DToolkit.Batch
{
    /// <summary>
    /// Thread-safe, in-process batch state for helper commands, stored in the AppDomain.
    /// </summary>
    internal static class ToolkitBatchScope
    {
        private const string Key = "GarmeVia.BatchDocumentScope.Depth";
        public static bool IsActive
        {
            get
            {
                try
                {
                    return AppDomain.CurrentDomain.GetData(Key) is int depth && depth > 0;
                }
                catch
                {
                    return false;
                }
            }
        }
        public static IDisposable Begin()
        {
            Adjust(1);
            return new Scope();
        }
        private static void Adjust(int delta)
        {
            lock (typeof(AppDomain))
            {
                var current = AppDomain.CurrentDomain.GetData(Key) is int depth ? depth : 0;
                // Clamps at zero so an unmatched decrement cannot leave a negative depth: 0 + (-1)
                // is stored as 0, and the next Begin brings it back to 1.
                AppDomain.CurrentDomain.SetData(Key, Math.Max(0, current + delta));
            }
        }
        private sealed class Scope : IDisposable
        {
            private bool _disposed;
            public void Dispose()
            {
                // Guards against a double Dispose, which would otherwise close a different
                // caller's scope by decrementing twice.
                if (_disposed)
                {
                    return;
                }
                _disposed = true;
                Adjust(-1);
            }
        }
    }
}
