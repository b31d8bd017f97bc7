using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using CommandLine;
using CommandLine.Text;
using Config.Net;
using Peldera.Infra;
using Peldera.SourceResolver;
using Serilog.Events;

namespace Peldera.ScaResolver
{
    /// <summary>
    /// Builds the run configuration from command-line flags layered over an INI file; the merged
    /// result is what the rest of the tool reads.
    /// </summary>
    public static class CliConfigurationProvider
    {
        private const string ConfigurationFile = "Configuration.ini";

        /// <summary>
        /// Create the execution options from the program args and from a configuration file
        /// </summary>
        /// <param name="args">Command line arguments</param>
        /// <param name="configuration">Optional configuration (if given, will not read configuration from file)</param>
        /// <returns></returns>
        public static ScaResolverConfiguration GenerateExecutionOptions(string[] args, IScaResolverConfiguration configuration = null)
        {
            try
            {
                var parser = GetParsedArgs(args);

                // Runs only when parsing failed; help and version requests also arrive here as
                // parse errors.
                parser.WithNotParsed(errors =>
                {
                    HandleHelpAndVersionOutput(errors, parser);
                });

                // An injected configuration replaces the file entirely, so no INI file is read in
                // that case.
                var config = configuration ?? LoadConfiguration(GetConfigLocationFromArgs(parser));

                return MergeConfigurations(parser, config);
            }
            catch (TargetInvocationException e)
            {
                // Unwraps exceptions raised through reflection so callers see the original
                // ArgumentException or OperationCanceledException rather than the wrapper.
                throw e.InnerException;
            }
        }

        /// <summary>
        /// Load the configuration from the file's location
        /// </summary>
        /// <param name="path">pAth to the configuration file</param>
        /// <returns>the configuration object</returns>
        private static IScaResolverConfiguration LoadConfiguration(string path)
        {
            // A missing file is tolerated; every value then comes from flags or the interface
            // defaults, and required ones fail later in ThrowIfNull.
            return new ConfigurationBuilder<IScaResolverConfiguration>()
                .UseIniFile(path, throwIfNotFound: false)
                .Build();
        }
        
        private static string GetConfigLocationFromArgs(ParserResult<CommandLineFlags> parserResult)
        {
            // Stays empty when parsing failed, so the INI lookup gets an empty path.
            var location = string.Empty;

            parserResult.WithParsed(parsed =>
            {
                // Without --config-path, Configuration.ini is looked up next to the running
                // executable, not in the working directory.
                location = parsed.ConfigFileLocation ?? 
                           Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule?.FileName) ?? string.Empty, ConfigurationFile);
            });

            return location;
        }

        private static ParserResult<CommandLineFlags> GetParsedArgs(string[] args)
        {
            // Rewrites "-h" to "--help" and underscores in option names (before any '=') to
            // dashes, so "--scan_path" parses as "--scan-path"; values are left untouched.
            var realArgs = args
                .Select(arg =>
                    arg == "-h"                   ? "--help" :
                    arg.StartsWith("-") ? arg.Split('=')[0].Replace("_", "-") + arg.Substring(arg.Split('=')[0].Length) :
                                          arg);

            return new Parser(settings =>
                {
                    settings.AutoHelp = true;
                    // Version output is produced by HandleHelpAndVersionOutput itself, so the
                    // parser's own version handling stays off.
                    settings.AutoVersion = false;
                })
                .ParseArguments<CommandLineFlags>(realArgs);
        }

        private static ScaResolverConfiguration MergeConfigurations(
            ParserResult<CommandLineFlags> parserResult,
            IScaResolverConfiguration configuration)
        {
            var scaResolverConfiguration = new ScaResolverConfiguration();

            // Does nothing when parsing failed, leaving an empty configuration; by then
            // HandleHelpAndVersionOutput has already exited or thrown.
            parserResult.WithParsed(flags =>
            {
                // Configurations have a chain of precedence:
                // Command-line flags -> Configuration File -> Predefined default configuration

                scaResolverConfiguration.Account = 
                    flags.Account.Or(configuration.Account)
                    .ThrowIfNull(nameof(scaResolverConfiguration.Account));

                // The password is required on the command line and is never read from the file.
                scaResolverConfiguration.Password = flags.Password;

                scaResolverConfiguration.Username = 
                    flags.Username.Or(configuration.Username)
                    .ThrowIfNull(nameof(scaResolverConfiguration.Username));

                // The flag's default (None) counts as "not set", so only an explicit None on the
                // command line is overridden by the file value.
                scaResolverConfiguration.SeverityThreshold = 
                    flags.SeverityThreshold.Or(
                        configuration.SeverityThreshold, SeverityThreshold.None);

                // Quiet comes only from the flag; a false flag is not replaced by the file.
                scaResolverConfiguration.Quiet = flags.IsQuiet;

                scaResolverConfiguration.LogLevel =
                    flags.LogLevel.Or(configuration.LogLevel, LogEventLevel.Information);

                scaResolverConfiguration.AuthenticationServerUrl =
                    flags.AuthenticationServerUrl.Or(configuration.AuthenticationServerUrl)
                    .ThrowIfNull(nameof(scaResolverConfiguration.AuthenticationServerUrl));

                scaResolverConfiguration.ServerUrl =
                    flags.ServerUrl.Or(configuration.ServerUrl)
                    .ThrowIfNull(nameof(scaResolverConfiguration.ServerUrl));

                scaResolverConfiguration.ExcludePatterns = 
                    flags.ExcludePatterns.Or(configuration.ExcludePatterns);

                scaResolverConfiguration.ProjectName = 
                    flags.ProjectName.Or(configuration.ProjectName)
                    .ThrowIfNull(nameof(scaResolverConfiguration.ProjectName));

                // ScanPath is required by the parser, so it is always present here; relative paths
                // resolve against the working directory.
                scaResolverConfiguration.ScanPath = Path.GetFullPath(flags.ScanPath);

                scaResolverConfiguration.ScanReportMaxRetires = configuration.ScanReportMaxRetires;
                
                // Absent teams become an empty list, never null.
                scaResolverConfiguration.ProjectTeams = flags.ProjectTeams.EmptyIfNull().ToList();

                scaResolverConfiguration.ScanReportWaitForFinishDelayInSeconds =
                    configuration.ScanReportWaitForFinishDelayInSeconds;

                scaResolverConfiguration.LogsDirectory = 
                    configuration.LogsDirectory
                    .ThrowIfNull(nameof(scaResolverConfiguration.LogsDirectory));

                scaResolverConfiguration.ScaAppUrl = configuration.ScaAppUrl;

                // Only a whitespace-free file name is kept as is; a directory or trailing
                // separator gets a timestamped file added.
                scaResolverConfiguration.SaveEvidencePath = AdjustEvidencePath(
                    flags.SaveEvidencePath.Or(configuration.SaveEvidencePath));

                // A false flag falls back to the file value, so the flag can only switch analysis
                // off, never back on.
                scaResolverConfiguration.DisableEvidenceCloudAnalysis = flags.DisableEvidenceCloudAnalysis.Or(
                    configuration.DisableEvidenceCloudAnalysis, defaultValue: false);

                scaResolverConfiguration.PythonVersion = flags.PythonVersion.Or(configuration.PythonVersion);
            });

            return scaResolverConfiguration;
        }

        /// <summary>
        /// Write the help text or version output if errors only consist of AbsenceOfValueError and only one of help/version/exception is flagged
        /// </summary>
        /// <param name="errors">errors</param>
        /// <param name="parserResult">the parser results</param>
        private static void HandleHelpAndVersionOutput(IEnumerable<Error> errors, ParserResult<CommandLineFlags> parserResult)
        {
            var errorList = errors.ToList();
            var scaResolverVersion = GetScaResolverVersion();

            string errorText;

            // Version output takes priority over help if both are present.
            if (errorList.IsVersion())
            {
                errorText = "DormeVia Resolver " + scaResolverVersion + Environment.NewLine;
            }
            else
            {
                errorText = HelpText.AutoBuild(parserResult, ht =>
                {
                    ht.Copyright = string.Empty;
                    ht.Heading = "DormeVia Resolver tool." + Environment.NewLine +
                                 "Version: " + scaResolverVersion + Environment.NewLine +
                                 "Looking for configuration file 'Configuration.ini'";

                    ht.AdditionalNewLineAfterOption  = false;

                    // The default handler adds the parsing error messages to the help text.
                    return HelpText.DefaultParsingErrorsHandler(parserResult, ht);
                }, e => e);
            }

            // Any real parse error becomes an ArgumentException carrying the whole help text,
            // which Main prints and maps to ParsingError.
            if (!errorList.IsHelp() && !errorList.IsVersion())
            {
                throw new ArgumentException(errorText);
            }

            Console.Write(errorText);
            // Help and version both end the process here with exit code 0.
            Environment.Exit(0);
        }

        internal static string GetScaResolverVersion()
        {
            return FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion;
        }

        /// <summary>
        /// If path is directory, create file under it
        /// </summary>
        /// <param name="path">local file path or directory</param>
        /// <returns>local file path</returns>
        private static string AdjustEvidencePath(string path)
        {
            if (path.IsNullOrWhitespace())
            {
                return path;
            }
            
            // E.g. "out/" or an existing "out" directory becomes
            // "out/evidence-20240131-142501123.json"; "out/result.json" is kept.
            if (Path.GetFileName(path).IsNullOrWhitespace() || Directory.Exists(path))
            {
                var filename = $"evidence-{DateTime.Now:yyyyMMdd-HHmmssfff}.json";
                return Path.Combine(path, filename);
            }

            return path;
        }

        /// <summary>
        /// Returns a value or a replacement otherwise
        /// </summary>
        /// <param name="value">value</param>
        /// <param name="replacement">replcaement</param>
        /// <param name="defaultValue">defaultValue</param>
        /// <typeparam name="T">T</typeparam>
        /// <returns>value if not default, otherwise replacement</returns>
        private static T Or<T>(this T value, T replacement, T defaultValue = default)
            => value == null ? replacement : value.Equals(defaultValue) ? replacement : value;

        /// <summary>
        /// Throw ArgumentException if argument is null
        /// </summary>
        /// <param name="argument">argument</param>
        /// <param name="argumentName">argumentName</param>
        /// <returns>the argument if it is not null</returns>
        /// <exception cref="ArgumentException">Thrown if argument is null</exception>
        private static string ThrowIfNull(this string argument, string argumentName) =>
            argument ?? throw new ArgumentException($"\"{argumentName}\" is not configured (-h for help)");
    }
}
