/*
 * Declares read-only settings that Config.Net binds to this interface. Option attributes give
 * defaults for exclusion patterns, log level and severity threshold, while the remaining settings
 * have none.
 */
using Config.Net;
using Serilog.Events;
using Peldera.SourceResolver;

namespace Peldera.ScaResolver
{
    public interface IMultiSourceConfiguration
    {
        string ProjectName { get; }

        [Option(DefaultValue = "")]
        string ExcludePatterns { get; }

        [Option(DefaultValue = LogEventLevel.Information)]
        LogEventLevel LogLevel { get; }

        /// <summary>
        /// None is the last SeverityThreshold member, so by default ScanRiskCalculator reports no
        /// threshold as exceeded.
        /// </summary>
        [Option(DefaultValue = SeverityThreshold.None)]
        SeverityThreshold SeverityThreshold { get; }

        string Account { get; }

        string Username { get; }

        string AuthenticationServerUrl { get; }

        string ServerUrl { get; }

        string SaveEvidencePath { get; }

        bool DisableEvidenceCloudAnalysis { get; }

        PythonVersion? PythonVersion { get; }
    }
}
