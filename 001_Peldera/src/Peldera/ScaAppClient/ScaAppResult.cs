/*
 * Data passed to and from ScaAppClient: the credentials AuthenticateAsync sends, the scan origin
 * and status, the result of AnalyzeRiskAsync, the report types read from JSON, and two exceptions
 * that tell a refused login from an answer without a token.
 */
using System;
using System.Collections.Generic;

namespace Peldera.ScaAppClient
{
    public class AccessControlCredentials
    {
        public AccessControlCredentials(string username, string password, string account)
        {
            Username = username;
            Password = password;
            Account = account;
        }

        public string Username { get; }
        public string Password { get; }
        public string Account { get; }
    }

    public enum ScanOrigin
    {
        /// <summary>
        /// CreateScanAsync sends this by name, as "Cli".
        /// </summary>
        Cli
    }

    /// <summary>
    /// AnalyzeRiskAsync maps the server's Status onto these names exactly, so a final status the
    /// server adds needs a member here or polling runs to its limit.
    /// </summary>
    public enum ScanStatusCode
    {
        Successful,
        Failed,
        /// <summary>
        /// The scan was still running after the last allowed poll.
        /// </summary>
        TimedOut
    }

    public class ScaAppResult
    {
        public Guid ScanId { get; set; }
        public ScanStatusCode ScanStatusCode { get; set; }
        public Guid RiskReportId { get; set; }
        /// <summary>
        /// AnalyzeRiskAsync sets only the three members above; these stay null unless filled
        /// afterwards, e.g. from GetRiskReportSummaryAsync and GetRiskReportWarningsAsync.
        /// </summary>
        public RiskReportSummaryDto RiskReportSummary { get; set; }
        public IReadOnlyCollection<RiskReportWarningDto> RiskReportWarnings { get; set; }
        public string RiskReportUrl { get; set; }
    }

    public class RiskReportSummaryDto
    {
        public int TotalPackages { get; set; }
        public int DirectPackages { get; set; }
        public int HighVulnerabilityCount { get; set; }
        public int MediumVulnerabilityCount { get; set; }
        public int LowVulnerabilityCount { get; set; }
    }

    public class RiskReportWarningDto
    {
        public string WarningCode { get; set; }
        public List<string> AffectedFiles { get; set; }
    }

    /// <summary>
    /// The authentication server refused the credentials.
    /// </summary>
    public class AuthenticationFailedException : Exception
    {
        public AuthenticationFailedException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// The authentication server gave an answer without a token that was no refusal.
    /// </summary>
    public class UnexpectedAuthenticationResponseException : Exception
    {
        public UnexpectedAuthenticationResponseException(string message) : base(message)
        {
        }
    }
}
