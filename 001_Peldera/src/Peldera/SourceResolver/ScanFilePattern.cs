using System;
using System.IO;
using System.IO.Enumeration;
using System.Linq;

namespace Peldera.SourceResolver
{
    /// <summary>
    /// Comma-separated file patterns, * and ? as wildcards; an empty string excludes nothing.
    /// </summary>
    public class ScanFilePattern
    {
        private readonly string[] _patterns;

        public ScanFilePattern(string patterns)
        {
            _patterns = (patterns ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }

        /// <summary>
        /// True when the project-relative path (with '/') or the file name matches a pattern.
        /// </summary>
        public bool Matches(string relativePath) =>
            _patterns.Any(pattern => FileSystemName.MatchesSimpleExpression(pattern, relativePath)
                                     || FileSystemName.MatchesSimpleExpression(pattern, Path.GetFileName(relativePath)));
    }
}
