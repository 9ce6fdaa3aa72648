/*
 * Returns the same HashSet typed as IReadOnlySet; nothing is copied.
 */
namespace System.Collections.Generic;

internal static class ReadOnlySetExtensions
{
    public static IReadOnlySet<T> AsReadOnlySet<T>(this HashSet<T> set)
        => set;
}
