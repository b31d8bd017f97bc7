using System.Collections.Generic;

namespace Peldera.ScaAppClient
{
    public interface IScaAppClientConfiguration
    {
        string ServerUrl { get; }

        string AuthenticationServerUrl { get; }

        int ScanReportWaitForFinishDelayInSeconds { get; }

        int ScanReportMaxRetires { get; }

        /// <summary>
        /// The teams a newly created project is assigned to.
        /// </summary>
        IReadOnlyCollection<string> ProjectTeams { get; }
    }
}
