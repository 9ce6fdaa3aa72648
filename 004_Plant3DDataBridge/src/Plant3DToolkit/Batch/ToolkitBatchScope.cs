/*
 * Keeps a nesting depth in an AppDomain data slot; Begin raises it, disposing the returned scope
 * lowers it, and IsActive reports whether it is above zero.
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
                // A missing or non-int slot, or any error while reading it, counts as inactive.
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
        // Locking serializes the read-modify-write, and Math.Max keeps the depth at zero or above.
        lock (typeof(AppDomain))
        {
            var current = AppDomain.CurrentDomain.GetData(Key) is int depth ? depth : 0;
            AppDomain.CurrentDomain.SetData(Key, Math.Max(0, current + delta));
        }
    }

    private sealed class Scope : IDisposable
    {
        private bool _disposed;
        public void Dispose()
        {
            if (_disposed)
                return;

            _disposed = true;
            Adjust(-1);
        }
    }
}
