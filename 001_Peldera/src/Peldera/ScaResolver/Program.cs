/*
 * Entry point of the command-line tool: it builds the merged configuration, sets up logging, runs
 * one scan through ScanExecutor and turns each outcome into a process exit code from ErrorCodes.
 * Parsing failures end with ParsingError before any logger exists; later failures are logged
 * through the static logger that InitLogger sets, so InitLogger must run before anything that uses
 * _logger. After a successful scan the tool logs warnings and prints a console summary, then exits
 * with ExceededVulnerabilitySeverityThreshold if the threshold check fails; otherwise Main simply
 * returns.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Autofac;
using CommandLine;
using Peldera.Infra;
using Peldera.Logging;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Autofac.Extensions;
using Peldera.Logging.Logger;
using Peldera.ScaAppClient;
using Peldera.SourceResolver;
using Peldera.SourceResolver.UserManagement;
using Serilog.Events;
using OperationCanceledException = System.OperationCanceledException;

// ReSharper disable AssignNullToNotNullAttribute

namespace Peldera.ScaResolver
{
    public static class Program
    {
        /// <summary>
        /// Null until InitLogger runs, which is why the catch in Main calls it null-conditionally.
        /// </summary>
        private static IExtendedLogger _logger;

        public static void Main(string[] args)
        {
            ScaResolverConfiguration opts;
            try
            {
                opts = CliConfigurationProvider.GenerateExecutionOptions(args);
            }
            catch (OperationCanceledException)
            {
                // A cancellation while generating options is reported as a parsing failure, with
                // no message printed.
                Environment.Exit((int)ErrorCodes.ParsingError);
                // Environment.Exit does not return, but this return keeps opts definitely assigned
                // for the code below.
                return;
            }
            catch (ArgumentException e) // Thrown in case of cli parsing errors
            {
                // The message is either the whole help text or a notice naming the setting that is
                // not configured, so it is printed as is.
                Console.WriteLine(e.Message);
                Environment.Exit((int)ErrorCodes.ParsingError);
                return;
            }

            try
            {
                InitLogger(opts);

                LogToolInfo(args, opts);

                // Exceptions that escape RunLogic, such as failures while building credentials or
                // the container, end here as InternalError.
                RunLogic(opts).Await();
            }
            catch (Exception e)
            {
                Console.WriteLine($"An unexpected error occured: {e.Message}");

                _logger?.Debug(e.StackTrace);

                Environment.Exit((int)ErrorCodes.InternalError);
            }
        }

        private static async Task RunLogic(ScaResolverConfiguration opts)
        {
            // Credentials and the container are created outside the try below, so their failures
            // skip its specific exit codes.
            var credentials = CreateAccessControlCredentials(opts);
            var container = CreateContainer(opts);

            _logger.Info($"Starting scan from:{opts.ScanPath}");

            try
            {
                // The container supplies the scan executor with the registered client and source
                // resolver.
                var scanExecutor = container.Resolve<ScanExecutor>();

                // A configured Python version becomes a single "*" entry in the path-to-version
                // mapping; without one the mapping is empty. Local resolution and partial results
                // are always requested.
                var result = await scanExecutor.ScanProjectAsync(projectName: opts.ProjectName,
                    scanPath: opts.ScanPath, scanArguments: new ScanArguments
                    {
                        ShouldResolveDependenciesLocally = true,
                        ExcludePatterns = new ScanFilePattern(opts.ExcludePatterns),
                        ShouldResolvePartialResults = true,
                        ProjectRelativePathsToPythonVersionsMapping =
                            opts.PythonVersion.HasValue ? new Dictionary<string, PythonVersion>() { { "*", opts.PythonVersion.Value } } : new Dictionary<string, PythonVersion>()
                    }, accessControlCredentials: credentials, scaAppUrl: opts.ScaAppUrl,
                    saveEvidencePath: opts.SaveEvidencePath, disableCloudAnalysis: opts.DisableEvidenceCloudAnalysis);

                _logger.Info($"Scan Id: {result.ScanId}");

                // Environment.Exit ends the process at once, so after a non-successful status no
                // warnings, summary or threshold check are produced.
                if (result.ScanStatusCode != ScanStatusCode.Successful)
                {
                    _logger.Info($"Scan was not successful with status: {result.ScanStatusCode}");
                    Environment.Exit((int)ErrorCodes.InternalError);
                }

                PrintRiskReportWarnings(result.RiskReportWarnings);
                PrintScanSummary(result, opts);

                // The check runs after the summary is printed, so the report is shown even when
                // the exit code signals an exceeded threshold.
                if (ScanRiskCalculator.IsThresholdExceeded(result.RiskReportSummary, opts.SeverityThreshold))
                {
                    _logger.Warning($"Threshold exceeded! Scan indicates your project has vulnerabilities with severity {opts.SeverityThreshold}, exceeding your predefined threshold." +
                                    $"Review report for more detailed information");
                    Environment.Exit((int)ErrorCodes.ExceededVulnerabilitySeverityThreshold);
                }
            }
            catch (UnexpectedAuthenticationResponseException e)
            {
                _logger.Error($"Error while trying to authenticate: {e.StackTrace}");
                _logger.Debug(e.StackTrace);
                // Both authentication exception types map to the same AuthenticationFailure exit
                // code.
                Environment.Exit((int)ErrorCodes.AuthenticationFailure);
            }
            catch (AuthenticationFailedException e)
            {
                _logger.Error($"Error while trying to authenticate: {e.Message}");
                _logger.Debug(e.StackTrace);
                Environment.Exit((int)ErrorCodes.AuthenticationFailure);
            }
            catch (ScanExecutionException e)
            {
                _logger.Error(e.Message, e);
                // The exception's own code becomes the exit code, for example
                // InsufficientPermissions when evidence cannot be written.
                Environment.Exit((int)e.ErrorCode);
            }
            catch (Exception e)
            {
                _logger.Error($"Scan failed: {e.Message}");
                _logger.Debug(e.StackTrace);
                Environment.Exit((int)ErrorCodes.InternalError);
            }
        }

        private static void PrintRiskReportWarnings(IReadOnlyCollection<RiskReportWarningDto> riskReportWarnings)
        {
            // A null or empty collection prints nothing; otherwise each warning logs its code and
            // affected files as structured parameters.
            if (riskReportWarnings.IsNullOrEmpty()) return;

            foreach (var warning in riskReportWarnings)
            {
                _logger.Warning($"Scan warning: {warning.WarningCode}",
                    parameters: new { code = warning.WarningCode, files = warning.AffectedFiles });
            }
        }

        private static void PrintScanSummary(ScaAppResult result, ScaResolverConfiguration opts)
        {
            var riskReportSummary = result.RiskReportSummary;

            Console.WriteLine();
            Console.WriteLine();

            // An offline scan returns no summary, so this block is skipped and only the notes
            // below may print.
            if (riskReportSummary != null)
            {
                Console.WriteLine("################### Scan Summary ###################");
                Console.WriteLine(
                    $" Dependencies Found :\t\t\t{riskReportSummary.TotalPackages} (from which {riskReportSummary.DirectPackages} are direct)");
                Console.WriteLine();
                Console.WriteLine($"High severity vulnerabilities:\t\t{riskReportSummary.HighVulnerabilityCount}");
                Console.WriteLine($"Medium severity vulnerabilities:\t{riskReportSummary.MediumVulnerabilityCount}");
                Console.WriteLine($"Low severity vulnerabilities:\t\t{riskReportSummary.LowVulnerabilityCount}");
                Console.WriteLine("###########################################################");
            }

            if (opts.DisableEvidenceCloudAnalysis)
            {
                Console.WriteLine(
                    "Resolved packages were not analyzed in the cloud, omit the '-l/--disable-cloud-analysis' flag to perform the analysis.");
            }

            if (!opts.SaveEvidencePath.IsNullOrWhitespace())
            {
                Console.WriteLine($"Resolved packages information was saved in the {opts.SaveEvidencePath} file.");
            }

            if (!result.RiskReportUrl.IsNullOrWhitespace())
            {
                Console.WriteLine($"Full report available at: {result.RiskReportUrl}");
            }
        }

        private static AccessControlCredentials CreateAccessControlCredentials(ScaResolverConfiguration opts)
        {
            return new AccessControlCredentials(username: opts.Username, password: opts.Password, account: opts.Account);
        }

        /// <summary>
        /// Context provider, permissions manager and source resolver are single instances for the
        /// container's lifetime; registrations without SingleInstance, such as the client and
        /// ScanExecutor, give a new instance per resolution.
        /// </summary>
        private static ILifetimeScope CreateContainer(IScaAppClientConfiguration scaAppClientConfiguration)
        {
            var builder = new ContainerBuilder();

            builder.RegisterModule(new ScaAppClientRegistrar(scaAppClientConfiguration));
            builder.RegisterModule<SourceResolverRegistrar>();

            builder.RegisterType<DefaultContextProvider>().As<ISourceResolverContextProvider>().SingleInstance();
            builder.RegisterType<DefaultPermissionsManager>().As<IPermissionsManager>().SingleInstance();
            builder.RegisterType<Peldera.SourceResolver.SourceResolver>().As<ISourceResolver>().SingleInstance();

            builder.RegisterType<Peldera.ScaAppClient.ScaAppClient>().As<IScaAppClient>();
            builder.RegisterExtendedLoggerModule();

            builder.RegisterType<ScanExecutor>();

            return builder.Build();
        }

        private static void InitLogger(ScaResolverConfiguration opts)
        {
            // The level is passed by name, e.g. "Debug", and Quiet only switches off the stdout
            // setting.
            LogManager.Initialize(
                new ExtendedLoggerFactory(
                    new CustomLoggerConfiguration
                    {
                        Pretty = true,
                        LogFileLocation = opts.LogsDirectory,
                        EnableStdout = !opts.Quiet,
                        LogEventLevel = opts.LogLevel.ToString()
                    }));

            _logger = LogManager.GetCurrentClassLogger();
        }

        private static void LogToolInfo(string[] args, ScaResolverConfiguration options)
        {
            const LogEventLevel usefulLogEventLevel = LogEventLevel.Debug;

            // Only Verbose and Debug are not above Debug, so at any other level nothing is logged
            // here.
            if (options.LogLevel > usefulLogEventLevel)
            {
                return;
            }

            // The password option's names are read from its attribute, so the redaction follows
            // any change to its short or long name.
            var passwordOptionAttribute = (OptionAttribute)Attribute.GetCustomAttribute(
                typeof(CommandLineFlags)
                    .GetProperty("Password"),
                typeof(OptionAttribute));

            // Folds into a StringBuilder plus a flag meaning the previous argument was a bare
            // password option, whose next argument is the secret. For example ["-p", "s3cret",
            // "-s", "dir"] becomes "[-p ************* -s dir ]", and "--password=s3cret" becomes
            // "[--password=************* ]".
            var argsString =
                args
                    .Aggregate(
                        seed: (sb: new StringBuilder("["), redactedPreviously: false),
                        func: (aggr, arg) =>
                        {
                            var (sb, redactedPreviously) = aggr;
                            if (redactedPreviously)
                            {
                                return (sb.Append("************* "), false);
                            }

                            // Leading dashes are stripped and the match ignores case, so "-p",
                            // "--password" and "-P" all count as the password option.
                            var option = arg.Trim().TrimStart('-');
                            var separatorIndex = option.IndexOf('=');
                            var optionName = separatorIndex < 0 ? option : option.Substring(0, separatorIndex);
                            var isPasswordOption = optionName.EqualsIgnoreCase(passwordOptionAttribute.ShortName)
                                                   || optionName.EqualsIgnoreCase(passwordOptionAttribute.LongName);

                            // The inline form keeps the text up to and including '=' and masks the
                            // rest, so the following argument is not masked.
                            if (isPasswordOption && separatorIndex >= 0)
                            {
                                return (sb.Append(arg.Substring(0, arg.IndexOf('=') + 1)).Append("************* "), false);
                            }

                            return (sb.Append(arg).Append(' '), isPasswordOption);
                        })
                    .sb.Append(']')
                    .ToString();

            _logger.Debug(
                $"Tool version: {CliConfigurationProvider.GetScaResolverVersion()}, " +
                $"command-line arguments: {argsString}, " +
                $"working directory: {Directory.GetCurrentDirectory()}, " +
                $"location: {(Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).Location}");
        }
    }
}
