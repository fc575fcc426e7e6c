/*
 * Matches request paths against a slash-separated pattern, using one case-insensitive wildcard
 * pattern per segment. The constructor splits the pattern once into segment patterns and flags.
 * IsMatch splits each path the same way and compares them segment by segment, requiring the same
 * segment count unless a trailing "**" allows more.
 */
using System;
using System.Linq;

namespace Oblatix.CyveTor.Server.RequestThrottling
{
    public class PathWildcardPattern
    {
        private readonly bool _allowAdditionalSegments;
        private readonly StringWildcardPattern[] _segmentPatterns;

        public bool IsAll { get; }

        public PathWildcardPattern(string pathPattern)
        {
            if (pathPattern == null)
            {
                throw new ArgumentNullException(nameof(pathPattern));
            }

            // The bare "**" skips parsing, so no segment patterns are built; IsMatch returns
            // before it would touch them.
            if (pathPattern == "**")
            {
                IsAll = true;
                return;
            }

            if (!pathPattern.StartsWith("/"))
            {
                throw new ArgumentException("Pattern must start with '/'.");
            }

            string pathPatternToUse = pathPattern.TrimEnd('/');

            if (pathPatternToUse.EndsWith("**"))
            {
                _allowAdditionalSegments = true;
                pathPatternToUse = pathPatternToUse.Substring(0, pathPatternToUse.Length - 1);
            }

            _segmentPatterns = pathPatternToUse.TrimEnd('/').Split('/').Select(s => new StringWildcardPattern(s, StringComparison.OrdinalIgnoreCase)).ToArray();
            IsAll = _segmentPatterns.Length == 1 && _segmentPatterns.First().IsAll;
        }

        public bool IsMatch(string? path)
        {
            if (IsAll)
            {
                return true;
            }

            if (path == null)
            {
                return false;
            }

            // Both pattern and path keep the empty segment before the leading '/', so that segment
            // lines up at index 0 on both sides.
            var pathSegments = path.TrimEnd('/').Split('/');
            if (pathSegments.Length < _segmentPatterns.Length || pathSegments.Length > _segmentPatterns.Length && !_allowAdditionalSegments)
            {
                return false;
            }

            // Check if all pattern segments match.
            int minLength = Math.Min(pathSegments.Length, _segmentPatterns.Length);

            for (int i = 0; i < minLength; i++)
            {
                if (!_segmentPatterns[i].IsMatch(pathSegments[i]))
                {
                    return false;
                }
            }

            // Path matches the pattern.
            return true;
        }
    }
}
