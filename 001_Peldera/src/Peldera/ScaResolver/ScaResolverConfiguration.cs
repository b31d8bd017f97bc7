/*
 * Holds the final settings that MergeConfigurations fills from flags and the configuration file;
 * because it also implements IScaAppClientConfiguration, Program passes this same object to
 * CreateContainer for the client registrar.
 */
using System.Collections.Generic;
using Peldera.ScaAppClient;
using Peldera.SourceResolver;
using Serilog.Events;

namespace Peldera.ScaResolver
{
    public class ScaResolverConfiguration : IScaResolverConfiguration, IMultiSourceConfiguration, IScaAppClientConfiguration
    {
        public string ScanPath { get; set; }
        public string ProjectName { get; set; }
        public string Account { get; set; }
        public string Username { get; set; }
        public string ExcludePatterns { get; set; }
        public string LogsDirectory { get; set; }
        public LogEventLevel LogLevel { get; set; }
        public bool Quiet { get; set; }
        public SeverityThreshold SeverityThreshold { get; set; }
        public int ScanReportWaitForFinishDelayInSeconds { get; set; }
        public int ScanReportMaxRetires { get; set; }
        public string ServerUrl { get; set; }
        public string SaveEvidencePath { get; set; }
        public bool DisableEvidenceCloudAnalysis { get; set; }
        /// <summary>
        /// Never null after merging, since absent teams become an empty list.
        /// </summary>
        public IReadOnlyCollection<string> ProjectTeams { get; set; }
        public string AuthenticationServerUrl { get; set; }
        /// <summary>
        /// Taken only from the command line, never from the file.
        /// </summary>
        public string Password { get; set; }
        public string ScaAppUrl { get; set; }
        public PythonVersion? PythonVersion { get; set; }
    }
}
