using System.Runtime.CompilerServices;

namespace System;

/// <summary>
/// net48 lacks ArgumentNullException.ThrowIfNull and ObjectDisposedException.ThrowIf, and Polyfill
/// does not supply them.
/// </summary>
internal static class ThrowHelperCompatibility
{
    extension(ArgumentNullException)
    {
        public static void ThrowIfNull(object? argument, [CallerArgumentExpression(nameof(argument))] string? paramName = null)
        {
            if (argument is null) throw new ArgumentNullException(paramName);
        }
    }

    extension(ObjectDisposedException)
    {
        public static void ThrowIf(bool condition, object instance)
        {
            if (condition) throw new ObjectDisposedException(instance?.GetType().FullName);
        }
    }
}
