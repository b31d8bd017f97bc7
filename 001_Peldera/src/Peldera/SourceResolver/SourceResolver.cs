/*
 * Lists every requirements.txt under the scan path as one DependencyResolutionResult each, in
 * sorted path order, and, when asked, reads each one's packages with RequirementsFileReader. The
 * synchronous file work runs on the thread pool through Task.Run.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.SourceResolver
{
    /// <summary>
    /// Finds the Python manifests (requirements.txt) under a scan path and reads their packages.
    /// </summary>
    public class SourceResolver : ISourceResolver
    {
        private readonly RequirementsFileReader _reader;
        private readonly IExtendedLogger _logger;

        public SourceResolver(RequirementsFileReader reader, IExtendedLogger logger)
        {
            _reader = reader;
            _logger = logger;
        }

        public Task<SourceResolverResult> ScanProjectAsync(string scanPath, ScanArguments scanArguments) =>
            Task.Run(() => Resolve(scanPath, scanArguments));

        private SourceResolverResult Resolve(string scanPath, ScanArguments scanArguments)
        {
            var result = new SourceResolverResult();
            var manifests = Directory
                .EnumerateFiles(scanPath, RequirementsFileReader.ManifestFileName, SearchOption.AllDirectories)
                .Select(file => Path.GetRelativePath(scanPath, file).Replace('\\', '/'))
                .Where(relativePath => scanArguments.ExcludePatterns?.Matches(relativePath) != true)
                .OrderBy(relativePath => relativePath);

            foreach (var relativePath in manifests)
            {
                var entry = new DependencyResolutionResult
                {
                    PackageManagerFile = relativePath,
                    PythonVersion = GetPythonVersion(Path.GetDirectoryName(relativePath), scanArguments)
                };
                // Added before reading, so the manifest is listed even when packages are skipped
                // or reading fails, leaving Packages null.
                result.DependencyResolutionResults.Add(entry);
                if (!scanArguments.ShouldResolveDependenciesLocally) continue;

                try
                {
                    entry.Packages = _reader.Read(Path.Combine(scanPath, relativePath));
                }
                catch (Exception e) when (scanArguments.ShouldResolvePartialResults)
                {
                    _logger.Warning($"Could not resolve {relativePath}: {e.Message}");
                    entry.Error = e.Message;
                }
            }

            return result;
        }

        private static PythonVersion? GetPythonVersion(string relativeDirectory, ScanArguments scanArguments)
        {
            var mapping = scanArguments.ProjectRelativePathsToPythonVersionsMapping;
            if (mapping == null) return null;
            // "sub/requirements.txt" looks up "sub", then "*", else null; a parent folder's entry
            // does not cover deeper ones.
            if (mapping.TryGetValue(relativeDirectory ?? string.Empty, out var version)) return version;
            return mapping.TryGetValue("*", out version) ? version : null;
        }
    }
}
