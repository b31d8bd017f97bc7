/*
 * Turns a requirements file into Package entries, keeping a version only when it is pinned
 * exactly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace Peldera.SourceResolver
{
    /// <summary>
    /// Reads pip's requirements.txt: one requirement a line, "name[extras] op version ; marker".
    /// </summary>
    public class RequirementsFileReader
    {
        public const string ManifestFileName = "requirements.txt";

        /// <summary>
        /// Example: "requests&gt;=2.0" gives spec "&gt;=2.0"; "flask[async]==2.0 ;
        /// python_version&gt;'3'" gives spec "==2.0 " with the marker dropped.
        /// </summary>
        private static readonly Regex Requirement = new(
            @"^(?<name>[A-Za-z0-9][A-Za-z0-9._-]*)\s*(\[[^\]]*\])?\s*(?<spec>((===|==|~=|!=|<=|>=|<|>)\s*[^\s,;]+\s*,?\s*)*)(;.*)?$");

        /// <summary>
        /// Only a lone == clause pins: "==1.11.0" gives 1.11.0, while "===1.0", "&gt;=2.0" and
        /// "==1.0,!=1.1" leave the version null.
        /// </summary>
        private static readonly Regex Pinned = new(@"^==\s*(?<version>[^\s,=]+)\s*$");

        /// <summary>
        /// Blank lines, # comments and pip options (-r, -e, --index-url, …) are skipped.
        /// </summary>
        /// <exception cref="FormatException">A line is no requirement.</exception>
        public IReadOnlyList<Package> Read(string path)
        {
            var packages = new List<Package>();
            var lines = File.ReadAllLines(path);
            for (var i = 0; i < lines.Length; i++)
            {
                // A # opens a comment only at line start or after whitespace: "django==1.11.0  #
                // web" becomes "django==1.11.0".
                var line = Regex.Replace(lines[i], @"(^|\s)#.*$", string.Empty).Trim();
                if (line.Length == 0 || line.StartsWith('-')) continue;

                var match = Requirement.Match(line);
                if (!match.Success)
                {
                    // Numbers lines from 1; a line such as "==1.0" has no name and ends here.
                    throw new FormatException($"Line {i + 1} of {path} is not a requirement: {line}");
                }

                var pinned = Pinned.Match(match.Groups["spec"].Value);
                packages.Add(new Package
                {
                    Name = match.Groups["name"].Value,
                    Version = pinned.Success ? pinned.Groups["version"].Value : null
                });
            }

            return packages;
        }
    }
}
