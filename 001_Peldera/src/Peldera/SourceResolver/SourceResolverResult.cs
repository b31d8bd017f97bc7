using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Peldera.SourceResolver
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum PythonVersion
    {
        V2,
        V3
    }

    public class ScanArguments
    {
        /// <summary>
        /// When unset, the manifests are only listed, without their packages.
        /// </summary>
        public bool ShouldResolveDependenciesLocally { get; set; }

        public ScanFilePattern ExcludePatterns { get; set; }

        /// <summary>
        /// When set, a manifest that cannot be resolved becomes an entry with its error instead of
        /// failing the scan.
        /// </summary>
        public bool ShouldResolvePartialResults { get; set; }

        /// <summary>
        /// Project-relative directory ("" for the root) to version; "*" applies to all others.
        /// </summary>
        public IDictionary<string, PythonVersion> ProjectRelativePathsToPythonVersionsMapping { get; set; }
    }

    public class SourceResolverResult
    {
        public List<DependencyResolutionResult> DependencyResolutionResults { get; set; } = new();
    }

    public class DependencyResolutionResult
    {
        /// <summary>
        /// The manifest's path relative to the scan path.
        /// </summary>
        public string PackageManagerFile { get; set; }

        public IReadOnlyList<Package> Packages { get; set; }

        public PythonVersion? PythonVersion { get; set; }

        public string Error { get; set; }
    }

    public class Package
    {
        public string Name { get; set; }

        /// <summary>
        /// Set only where the requirement pins it with ==.
        /// </summary>
        public string Version { get; set; }
    }
}
