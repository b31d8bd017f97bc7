/*
 * Runs one scan: it may authenticate, resolves dependencies locally and, unless cloud analysis is
 * disabled, registers a project and scan with the server, uploads the manifest files, requests
 * risk analysis and gathers the report summary, warnings and link. Local resolution starts as a
 * task before the server calls so the two overlap, and its result is awaited only when needed.
 * Evidence is written to disk in both paths. With cloud analysis disabled no server call is made
 * and a bare Successful result is returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Peldera.Infra;
using Peldera.Logging;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Logger;
using Peldera.ScaAppClient;
using Peldera.SourceResolver;
using Newtonsoft.Json;

namespace Peldera.ScaResolver
{
    public sealed class ScanExecutor
    {
        private readonly IScaAppClient _scaAppClient;
        private readonly ISourceResolver _sourceResolver;

        public ScanExecutor(IScaAppClient scaAppClient, ISourceResolver sourceResolver)
        {
            _scaAppClient = scaAppClient;
            _sourceResolver = sourceResolver;
        }

        public async Task<ScaAppResult> ScanProjectAsync(string projectName, string scanPath,
            ScanArguments scanArguments, AccessControlCredentials accessControlCredentials,
            string scaAppUrl, string saveEvidencePath, bool disableCloudAnalysis)
        {
            // Invalid arguments throw here, before authentication or resolution begins.
            Ensure.NotNullOrWhitespace(nameof(projectName), projectName);
            Ensure.NotNull(nameof(scanArguments), scanArguments);
            Ensure.NotNullOrWhitespace(nameof(scaAppUrl), scaAppUrl);

            // Null credentials skip authentication rather than failing here.
            if (accessControlCredentials != null && !disableCloudAnalysis)
            {
                await _scaAppClient.AuthenticateAsync(accessControlCredentials);
            }

            var sourceResolverResultTask = _sourceResolver.ScanProjectAsync(scanPath, scanArguments);

            if (disableCloudAnalysis)
            {
                SaveEvidenceResults(await sourceResolverResultTask, saveEvidencePath);
                return new ScaAppResult {ScanStatusCode = ScanStatusCode.Successful};
            }

            var projectId = await _scaAppClient.GetOrCreateProjectAsync(projectName);
            var scanId = await _scaAppClient.CreateScanAsync(projectId, ScanOrigin.Cli);
            
            var sourceResolverResult = await sourceResolverResultTask;
            SaveEvidenceResults(sourceResolverResult, saveEvidencePath);

            await _scaAppClient.UploadManifestFilesAsync(
                manifestFiles: GetManifestFiles(sourceResolverResult, scanPath),
                scanPath: scanPath,
                scanId: scanId);

            var result = await _scaAppClient.AnalyzeRiskAsync(sourceResolverResult, scanId);
            // On a non-successful status the summary, warnings and report link stay unset, and
            // Program exits before reading them.
            if (result.ScanStatusCode != ScanStatusCode.Successful) return result;

            result.RiskReportSummary = await _scaAppClient.GetRiskReportSummaryAsync(result.RiskReportId);
            result.RiskReportWarnings = await _scaAppClient.GetRiskReportWarningsAsync(result.RiskReportId);
            
            result.RiskReportUrl = BuildRiskReportLink(
                scaAppUrl: scaAppUrl,
                projectId: projectId.ToString(),
                riskReportId: result.RiskReportId.ToString());
            
            return result;
        }

        /// <summary>
        /// The trailing slash is trimmed, so both "base/" and "base" give
        /// "base/#/projects/7/reports/9/packages/all" for project 7 and report 9.
        /// </summary>
        private static string BuildRiskReportLink(string scaAppUrl, string projectId, string riskReportId) =>
            $"{scaAppUrl.TrimEnd('/')}/#/projects/{projectId}/reports/{riskReportId}/packages/all";

        /// <summary>
        /// ToList opens every stream at once, so a missing manifest throws FileNotFoundException
        /// before any upload starts; the relative "a/package.json" under scan path "/src" becomes
        /// "/src/a/package.json".
        /// </summary>
        private static IReadOnlyCollection<FileStream> GetManifestFiles(SourceResolverResult sourceResolverResult, string scanPath)
        {
            return sourceResolverResult.DependencyResolutionResults
                .Select(resolutionResult =>
                {
                    var fullPath = Path.Combine(scanPath, resolutionResult.PackageManagerFile);
                    Logger.Debug($"Manifest file relative path: {resolutionResult.PackageManagerFile}, scan path: {scanPath}, full path: {fullPath}");
                    return new FileStream(fullPath, FileMode.Open, FileAccess.Read);
                })
                .ToList();
        }

        private static void SaveEvidenceResults(SourceResolverResult sourceResolverResult, string saveEvidencePath)
        {
            if (saveEvidencePath.IsNullOrWhitespace())
            {
                return;
            }

            try
            {
                // GetDirectoryName returns an empty string for a bare file name, meaning the
                // current directory, which needs no creation.
                var directoryOfEvidenceFilePath = Path.GetDirectoryName(saveEvidencePath);
                if (!string.IsNullOrEmpty(directoryOfEvidenceFilePath) && !Directory.Exists(directoryOfEvidenceFilePath))
                {
                    Directory.CreateDirectory(directoryOfEvidenceFilePath);
                }

                using var file = File.CreateText(saveEvidencePath);
                new JsonSerializer().Serialize(file, sourceResolverResult);
            }
            catch (UnauthorizedAccessException e)
            {
                // Only permission errors are mapped to InsufficientPermissions; other IO errors
                // propagate and end in Program's generic handler.
                throw new ScanExecutionException($"Cannot save evidence report, not enough permissions for the path: {saveEvidencePath}", ErrorCodes.InsufficientPermissions, e);
            }
        }

        private static readonly IExtendedLogger Logger = LogManager.GetCurrentClassLogger();
    }
}
