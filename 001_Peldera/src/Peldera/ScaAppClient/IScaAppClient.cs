/*
 * Contract for the ScaApp server, in the order a scan uses it: authenticate, get or create the
 * project, create a scan, upload manifests, send the resolution and wait for a final status, then
 * read the risk report's summary and warnings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Peldera.SourceResolver;

namespace Peldera.ScaAppClient
{
    public interface IScaAppClient
    {
        Task AuthenticateAsync(AccessControlCredentials credentials);

        Task<Guid> GetOrCreateProjectAsync(string projectName);

        Task<Guid> CreateScanAsync(Guid projectId, ScanOrigin origin);

        /// <summary>
        /// Uploads each file under its path relative to scanPath, then disposes the streams.
        /// </summary>
        Task UploadManifestFilesAsync(IReadOnlyCollection<FileStream> manifestFiles, string scanPath, Guid scanId);

        Task<ScaAppResult> AnalyzeRiskAsync(SourceResolverResult sourceResolverResult, Guid scanId);

        Task<RiskReportSummaryDto> GetRiskReportSummaryAsync(Guid riskReportId);

        Task<IReadOnlyCollection<RiskReportWarningDto>> GetRiskReportWarningsAsync(Guid riskReportId);
    }
}
