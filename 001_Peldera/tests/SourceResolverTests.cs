/*
 * Scans temporary project folders with a real SourceResolver built through Autofac and checks the
 * manifests it reports. The cases cover exclude patterns, how requirements.txt lines become
 * packages, and the Python version chosen per folder. They also cover a malformed manifest, which
 * is either recorded on its own entry or thrown, depending on ShouldResolvePartialResults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autofac;
using Peldera.Logging.Autofac.Extensions;
using Peldera.SourceResolver;
using Xunit;

namespace Peldera.ScaResolver.Tests
{
    public class SourceResolverTests
    {
        private static readonly ISourceResolver Resolver = CreateResolver();

        private static ISourceResolver CreateResolver()
        {
            var builder = new ContainerBuilder();
            builder.RegisterModule<SourceResolverRegistrar>();
            // Fully qualified because the namespace Peldera.SourceResolver has the same name as
            // the class.
            builder.RegisterType<Peldera.SourceResolver.SourceResolver>().As<ISourceResolver>();
            builder.RegisterExtendedLoggerModule();
            return builder.Build().Resolve<ISourceResolver>();
        }

        /// <summary>
        /// With "sub" mapped to V2 and "*" to V3, the test expects sub/requirements.txt to get V2
        /// and the root manifest to get V3.
        /// </summary>
        private static ScanArguments Arguments(string excludes, bool partial = true, bool resolve = true) => new()
        {
            ShouldResolveDependenciesLocally = resolve,
            ExcludePatterns = new ScanFilePattern(excludes),
            ShouldResolvePartialResults = partial,
            ProjectRelativePathsToPythonVersionsMapping =
                new Dictionary<string, PythonVersion> { { "sub", PythonVersion.V2 }, { "*", PythonVersion.V3 } }
        };

        [Fact]
        public async Task ResolvesEveryManifestButTheExcludedOnes()
        {
            var project = TestSupport.Folder(
                ("requirements.txt",
                    "# tools\n\nDjango==1.11.0\n-r other.txt\n--index-url https://example.org/simple\n" +
                    "requests[security] >= 2.0 ; python_version > \"3\"\nflask==2.0.1  # pinned\n"),
                ("sub/requirements.txt", "numpy==1.0\n"),
                ("vendor/lib/requirements.txt", "left==1\n"));

            var result = await Resolver.ScanProjectAsync(project, Arguments("vendor/*"));

            var manifests = result.DependencyResolutionResults;
            Assert.Equal(new[] { "requirements.txt", "sub/requirements.txt" }, manifests.Select(m => m.PackageManagerFile));
            // Comment, blank, -r and --index-url lines give no package. requests loses its extra
            // and marker and gets no version, because >= 2.0 is not a pin. flask's trailing
            // comment is dropped.
            Assert.Equal(new[] { "Django 1.11.0", "requests ", "flask 2.0.1" }, manifests[0].Packages.Select(p => $"{p.Name} {p.Version}"));
            Assert.Equal(PythonVersion.V3, manifests[0].PythonVersion);
            Assert.Equal(PythonVersion.V2, manifests[1].PythonVersion);

            // A pattern also matches the file name alone; unresolved manifests are only listed.
            Assert.Empty((await Resolver.ScanProjectAsync(project, Arguments("requ*.txt"))).DependencyResolutionResults);
            Assert.All((await Resolver.ScanProjectAsync(project, Arguments("", resolve: false))).DependencyResolutionResults,
                manifest => Assert.Null(manifest.Packages));
        }

        [Fact]
        public async Task BadManifestIsReportedOrFailsTheScan()
        {
            var project = TestSupport.Folder(("requirements.txt", "django==1.11.0\n"), ("sub/requirements.txt", "numpy==1.0\n==1.0\n"));

            var partial = (await Resolver.ScanProjectAsync(project, Arguments(""))).DependencyResolutionResults;

            Assert.Single(partial[0].Packages);
            Assert.Null(partial[1].Packages);
            Assert.Contains("Line 2", partial[1].Error);
            // Without partial results, the same bad line makes the whole scan throw a
            // FormatException instead.
            await Assert.ThrowsAsync<FormatException>(() => Resolver.ScanProjectAsync(project, Arguments("", partial: false)));
        }
    }
}
