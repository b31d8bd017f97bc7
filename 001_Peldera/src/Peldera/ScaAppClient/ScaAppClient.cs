/*
 * Drives a scan on the ScaApp server through one HttpClient. AuthenticateAsync puts the bearer
 * token in that client's default headers, so it must run before any other call. Project and scan
 * ids arrive as JSON read through ReadAsync, which throws on any non-success status;
 * AnalyzeRiskAsync posts the resolved manifests, then polls the scan until the server names a
 * final status or the retry limit is reached, and the report calls read the finished report by its
 * id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver;

namespace Peldera.ScaAppClient
{
    /// <summary>
    /// The ScaApp API over HTTP with JSON; every call after AuthenticateAsync carries its bearer token.
    /// </summary>
    public class ScaAppClient : IScaAppClient
    {
        private readonly HttpClient _httpClient;
        private readonly IScaAppClientConfiguration _configuration;
        private readonly IExtendedLogger _logger;

        public ScaAppClient(HttpClient httpClient, IScaAppClientConfiguration configuration, IExtendedLogger logger)
        {
            _httpClient = httpClient;
            _configuration = configuration;
            _logger = logger;
        }

        public async Task AuthenticateAsync(AccessControlCredentials credentials)
        {
            using var response = await _httpClient.PostAsync(
                $"{_configuration.AuthenticationServerUrl.TrimEnd('/')}/token",
                Json(new { credentials.Account, credentials.Username, credentials.Password }));

            // Refusal is checked before the body is read, so wrong credentials give
            // AuthenticationFailedException whatever the server sends back.
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                throw new AuthenticationFailedException(
                    $"The server refused the credentials of user {credentials.Username} in account {credentials.Account} ({(int)response.StatusCode})");
            }

            var body = await response.Content.ReadAsStringAsync();
            string token = null;
            // A body that is not JSON, or JSON that is not an object, leaves token null instead of
            // throwing, so it ends in the exception below with the body quoted.
            try
            {
                token = (JToken.Parse(body) as JObject)?["access_token"]?.ToString();
            }
            catch (JsonException)
            {
            }

            // IsNullOrWhitespace is an extension method, so calling it on a null token returns
            // true.
            if (!response.IsSuccessStatusCode || token.IsNullOrWhitespace())
            {
                throw new UnexpectedAuthenticationResponseException(
                    $"No token in the authentication server's answer ({(int)response.StatusCode}): {body}");
            }

            // Every later request through this HttpClient carries the token; a second call
            // replaces it.
            _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        public async Task<Guid> GetOrCreateProjectAsync(string projectName)
        {
            using var found = await _httpClient.GetAsync(Api($"projects?name={Uri.EscapeDataString(projectName)}"));
            // Only 404 means the project is missing; any other failure status throws in ReadAsync
            // rather than reaching the create.
            if (found.StatusCode != HttpStatusCode.NotFound)
            {
                return (await ReadAsync<Identified>(found)).Id;
            }

            using var created = await _httpClient.PostAsync(Api("projects"),
                Json(new { Name = projectName, AssignedTeams = _configuration.ProjectTeams }));
            return (await ReadAsync<Identified>(created)).Id;
        }

        public async Task<Guid> CreateScanAsync(Guid projectId, ScanOrigin origin)
        {
            using var response = await _httpClient.PostAsync(Api("scans"),
                Json(new { ProjectId = projectId, Origin = origin.ToString() }));
            return (await ReadAsync<Identified>(response)).Id;
        }

        public async Task UploadManifestFilesAsync(IReadOnlyCollection<FileStream> manifestFiles, string scanPath, Guid scanId)
        {
            try
            {
                foreach (var file in manifestFiles)
                {
                    // Example: scanPath /p and file /p/sub/requirements.txt give
                    // sub/requirements.txt, the same '/' form SourceResolver uses for
                    // PackageManagerFile.
                    var relativePath = Path.GetRelativePath(scanPath, file.Name).Replace('\\', '/');
                    using var response = await _httpClient.PutAsync(
                        Api($"scans/{scanId}/manifests?path={Uri.EscapeDataString(relativePath)}"), new StreamContent(file));
                    response.EnsureSuccessStatusCode();
                }
            }
            finally
            {
                // Runs whether or not an upload threw, disposing every stream, including those
                // after a failed PUT that were never sent.
                foreach (var file in manifestFiles) file.Dispose();
            }
        }

        public async Task<ScaAppResult> AnalyzeRiskAsync(SourceResolverResult sourceResolverResult, Guid scanId)
        {
            using (var sent = await _httpClient.PostAsync(Api($"scans/{scanId}/resolution"), Json(sourceResolverResult)))
            {
                sent.EnsureSuccessStatusCode();
            }

            // Example: with ScanReportMaxRetires 3 and a 10 second delay, polls come at about 0,
            // 10 and 20 seconds and a third non-final answer returns TimedOut without waiting
            // again. The status is checked before the limit, so at least one poll is made, even
            // with a limit of 0.
            for (var attempt = 1; ; attempt++)
            {
                using var response = await _httpClient.GetAsync(Api($"scans/{scanId}"));
                var state = await ReadAsync<ScanState>(response);
                _logger.Debug($"Scan {scanId} is {state.Status} (poll {attempt})");

                // Enum.TryParse is case-sensitive here, so "Running" or any unknown name keeps
                // polling; an exact ScanStatusCode name ends it.
                if (Enum.TryParse<ScanStatusCode>(state.Status, out var statusCode))
                {
                    return new ScaAppResult { ScanId = scanId, ScanStatusCode = statusCode, RiskReportId = state.RiskReportId };
                }

                if (attempt >= _configuration.ScanReportMaxRetires)
                {
                    return new ScaAppResult { ScanId = scanId, ScanStatusCode = ScanStatusCode.TimedOut };
                }

                await Task.Delay(TimeSpan.FromSeconds(_configuration.ScanReportWaitForFinishDelayInSeconds));
            }
        }

        public async Task<RiskReportSummaryDto> GetRiskReportSummaryAsync(Guid riskReportId)
        {
            using var response = await _httpClient.GetAsync(Api($"risk-reports/{riskReportId}/summary"));
            return await ReadAsync<RiskReportSummaryDto>(response);
        }

        public async Task<IReadOnlyCollection<RiskReportWarningDto>> GetRiskReportWarningsAsync(Guid riskReportId)
        {
            using var response = await _httpClient.GetAsync(Api($"risk-reports/{riskReportId}/warnings"));
            return await ReadAsync<List<RiskReportWarningDto>>(response);
        }

        /// <summary>
        /// Trims a trailing '/' so ServerUrl with or without one gives a single slash before the
        /// route.
        /// </summary>
        private string Api(string route) => $"{_configuration.ServerUrl.TrimEnd('/')}/{route}";

        private static StringContent Json(object value) =>
            new(JsonConvert.SerializeObject(value), Encoding.UTF8, "application/json");

        /// <summary>
        /// EnsureSuccessStatusCode throws HttpRequestException on a non-2xx answer, before the body
        /// is read.
        /// </summary>
        private static async Task<T> ReadAsync<T>(HttpResponseMessage response)
        {
            response.EnsureSuccessStatusCode();
            return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync());
        }

        private class Identified
        {
            public Guid Id { get; set; }
        }

        private class ScanState
        {
            /// <summary>
            /// "Running" until the analysis ends, then a ScanStatusCode name.
            /// </summary>
            public string Status { get; set; }

            public Guid RiskReportId { get; set; }
        }
    }
}
