/*
 * Declares the command-line options that the CommandLine parser fills; CliConfigurationProvider
 * then merges each value with the configuration file, and a flag wins unless it is null or still
 * equals the default passed to Or. ScanPath and Password are Required, so leaving either out fails
 * parsing, and the help text is raised as an ArgumentException.
 */
using System.Collections.Generic;
using CommandLine;
using Peldera.ScaAppClient;
using Peldera.SourceResolver;
using Serilog.Events;

namespace Peldera.ScaResolver
{
    public sealed class CommandLineFlags : IMultiSourceConfiguration
    {
        /// <summary>
        /// Only this flag supplies the scan path; the merge passes it through Path.GetFullPath, so
        /// a relative value resolves against the current working directory.
        /// </summary>
        [Option(shortName: 's', longName: "scan-path", HelpText = "Target directory to scan", Required = true)]
        public string ScanPath { get; set; }

        [Option(shortName: 'n', longName: "project-name", 
            HelpText = "Name of the project to use (if the project doesn't exist, it will be created)")]
        public string ProjectName { get; set; }

        [Option(shortName: 'e', longName: "excludes", 
            HelpText = "File pattern to exclude from scan (comma separated)")]
        public string ExcludePatterns { get; set; }

        [Option(longName: "server-url", HelpText = "URL of the ScaApp API endpoint")]
        public string ServerUrl { get; set; }

        [Option(longName: "authentication-server-url", HelpText = "URL of the authentication server endpoint")]
        public string AuthenticationServerUrl { get; set; }

        /// <summary>
        /// Defaults to Information, which Or treats as unset and replaces with the file value.
        /// </summary>
        [Option(longName: "log-level", HelpText = "Logging level", Default = LogEventLevel.Information)]
        public LogEventLevel LogLevel { get; set; }

        [Option(shortName: 'q', longName: "quiet", HelpText = "If set, logs will not be written to stdout")]
        public bool IsQuiet { get; set; }

        [Option(longName: "severity-threshold",
            HelpText = "The vulnerability severity level from which to return an error exit code", Default = SeverityThreshold.None)]
        public SeverityThreshold SeverityThreshold { get; set; }

        [Option(shortName: 'a', longName: "account", HelpText = "Authentication server account", Required = false)]
        public string Account { get; set; }

        [Option(shortName: 'u', longName: "username", HelpText = "Authentication server username", Required = false)]
        public string Username { get; set; }

        /// <summary>
        /// The merge copies the password from this flag alone and never reads it from the file.
        /// </summary>
        [Option(shortName: 'p', longName: "password", HelpText = "Authentication server password", Required = true)]
        public string Password { get; set; }

        /// <summary>
        /// Split on commas, so "-t a,b" yields two teams; when absent it is null and the merge
        /// substitutes an empty list.
        /// </summary>
        [Option(shortName: 't', longName: "project-teams", HelpText = "Comma separated teams to be assigned to the project", Required = false, Separator = ',')]
        public ICollection<string> ProjectTeams { get; set; }

        /// <summary>
        /// When omitted, Configuration.ini beside the running executable is loaded, and a missing
        /// file is not an error.
        /// </summary>
        [Option(shortName: 'c', longName: "config-path", HelpText = "Configuration file location")]
        public string ConfigFileLocation { get; set; }

        [Option(longName: "save-evidence-path", HelpText = "Path to the file to save evidence results", Required = false)]
        public string SaveEvidencePath { get; set; }
        /// <summary>
        /// False is the default and counts as unset, so the file can still disable cloud analysis,
        /// while this flag can only disable it and never re-enable it.
        /// </summary>
        [Option(shortName: 'l', longName: "disable-cloud-analysis", HelpText = "Disables the evidence analysis in cloud", Required = false)]
        public bool DisableEvidenceCloudAnalysis { get; set; }

        /// <summary>
        /// Nullable, so leaving it out yields null and the file value is used instead.
        /// </summary>
        [Option(longName: "python-version", HelpText = "Python version used to scan (V2 or V3)", Required = false)]
        public PythonVersion? PythonVersion { get; set; }
    }
}
