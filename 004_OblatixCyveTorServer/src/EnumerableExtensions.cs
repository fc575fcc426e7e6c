/*
 * Adds a list test that also lets the compiler treat the list as non-null when it returns false.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Oblatix.CyveTor.Server;

public static class EnumerableExtensions
{
    public static bool IsNullOrEmpty<T>([NotNullWhen(false)] this IList<T>? collection)
    {
        return collection == null || collection.Count == 0;
    }
}
