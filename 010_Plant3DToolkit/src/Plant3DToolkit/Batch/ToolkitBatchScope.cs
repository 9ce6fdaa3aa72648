using System;
using System.Runtime.CompilerServices;

namespace Plant3DToolkit.Batch;

/// <summary>
/// Process-wide batch scope depth, kept in the AppDomain data so every assembly in the process
/// sees the same value. Begin raises the depth; disposing the returned scope lowers it again.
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
                // A missing or non-int slot counts as inactive; any failure reading the AppDomain
                // data also reads as inactive rather than throwing.
                return AppDomain.CurrentDomain.GetData(Key) is int value && value > 0;
            }
            catch (Exception)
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
        // Locks on a type object shared across the process, so every assembly that uses this key
        // serialises its read-modify-write.
        lock (typeof(AppDomain))
        {
            var current = AppDomain.CurrentDomain.GetData(Key) as int? ?? 0;
            // Clamped at zero, so an extra Dispose cannot push the depth below zero and make a
            // later Begin ineffective.
            AppDomain.CurrentDomain.SetData(Key, Math.Max(0, current + delta));
        }
    }

    private sealed class Scope : IDisposable
    {
        private bool _disposed;

        public void Dispose()
        {
            // Repeated Dispose calls lower the depth only once per Begin.
            if (_disposed) { return; }
            _disposed = true;
            Adjust(-1);
        }
    }
}
