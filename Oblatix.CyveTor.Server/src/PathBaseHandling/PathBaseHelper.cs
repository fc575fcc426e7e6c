/*
 * Splits a request path after its Nth slash-delimited segment into a path base and the remaining
 * path.
 */
using System;
using Oblatix.CyveTor.Shared.Helpers;

namespace Oblatix.CyveTor.Server.PathBaseHandling;

public static class PathBaseHelper
{
    public static (string pathBase, string path) SplitIntoPathBaseAndPath(string value, int pathBaseSegmentCount)
    {
        if (pathBaseSegmentCount < 0)
        {
            throw new ArgumentException($"Invalid path base segment count: {pathBaseSegmentCount}", nameof(pathBaseSegmentCount));
        }

        if (pathBaseSegmentCount == 0)
        {
            return ("", value);
        }

        // Null, empty or root input goes entirely to the path base.
        if (string.IsNullOrEmpty(value) || value == "/")
        {
            return (value, "");
        }

        // Example with count 2 on "/a/b/c": the search starts past the leading slash and finds '/'
        // at 2, then at 4, so the path becomes "/c".
        var index = 1;
        var searchStartIndex = 1;

        for (var i = 0; i < pathBaseSegmentCount; i++)
        {
            var indexOf = value.IndexOf('/', searchStartIndex);

            if (indexOf < 0)
            {
                // Too few segments: "/a" with count 2 returns ("/a", "").
                return (value, "");
            }

            index = indexOf;
            searchStartIndex = indexOf + 1;
        }

        return (value.Left(index), value.Substring(index));
    }
}
