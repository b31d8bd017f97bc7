/*
 * Adds settings for the logs directory, the scan-report wait delay and retry limit, and an app
 * URL.
 */
using Config.Net;

namespace Peldera.ScaResolver
{
    public interface IScaResolverConfiguration : IMultiSourceConfiguration
    {
        [Option(DefaultValue = "logs")]
        string LogsDirectory { get; }

        [Option(DefaultValue = 5)]
        int ScanReportWaitForFinishDelayInSeconds { get; }

        [Option(DefaultValue = int.MaxValue)]
        int ScanReportMaxRetires { get; }

        /// <summary>
        /// Only this setting has a setter, so it can be assigned after binding.
        /// </summary>
        string ScaAppUrl { get; set; }
    }
}
