/*
 * Keeps a nesting depth for batch document work in AppDomain data under a fixed key, so any code
 * in the domain that reads that key sees it. Begin raises the depth and returns a handle whose
 * Dispose lowers it, and IsActive reports whether the depth is above zero.
 */
namespace Plant3DToolkit.Batch;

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
        // The depth goes from 0 to 1 here, to 2 for a nested Begin, and back down as each handle
        // is disposed.
        Adjust(1);
        return new Scope();
    }

    private static void Adjust(int delta)
    {
        // The read-then-write is done under one lock so concurrent Begin and Dispose calls don't
        // lose counts.
        lock (typeof(AppDomain))
        {
            var current = AppDomain.CurrentDomain.GetData(Key) is int depth ? depth : 0;
            // Clamping at zero means an extra decrement leaves the depth at 0 instead of making it
            // negative.
            AppDomain.CurrentDomain.SetData(Key, Math.Max(0, current + delta));
        }
    }

    private sealed class Scope : IDisposable
    {
        private bool _disposed;

        public void Dispose()
        {
            // A second Dispose is ignored, so each handle lowers the depth only once.
            if (_disposed) return;
            _disposed = true;
            Adjust(-1);
        }
    }
}
