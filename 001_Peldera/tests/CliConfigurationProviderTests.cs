/*
 * Checks how CliConfigurationProvider.GenerateExecutionOptions merges command-line flags with an
 * ini file read through Config.Net: each test writes its ini lines to a new temporary file, builds
 * IScaResolverConfiguration from it and asserts on the result, where flags beat the ini and the
 * ini beats defaults.
 */
using System;
using System.IO;
using System.Linq;
using Config.Net;
using Serilog.Events;
using Xunit;

namespace Peldera.ScaResolver.Tests
{
    public class CliConfigurationProviderTests
    {
        /// <summary>
        /// Ini settings every test needs, so only the case under test varies; one test drops the
        /// Account line.
        /// </summary>
        private static readonly string[] Required =
        {
            "[ScaResolver]", "; read by the Config.Net stand-in", "Account=ini-account", "Username=ini-user",
            "ProjectName=ini-project", "ServerUrl=http://127.0.0.1:1/api", "AuthenticationServerUrl=http://127.0.0.1:1/identity"
        };

        private static ScaResolverConfiguration Generate(string[] iniLines, params string[] args)
        {
            var path = Path.GetTempFileName();
            File.WriteAllLines(path, iniLines);
            var configuration = new ConfigurationBuilder<IScaResolverConfiguration>().UseIniFile(path, throwIfNotFound: false).Build();
            return CliConfigurationProvider.GenerateExecutionOptions(args, configuration);
        }

        [Fact]
        public void FlagWinsOverIniWhichWinsOverDefaults()
        {
            // Account comes from -a, Username and LogLevel from the ini, SeverityThreshold,
            // LogsDirectory and ScanReportMaxRetires from defaults; -t is split on commas and the
            // relative scan path is made absolute.
            var options = Generate(Required.Append("LogLevel=Warning").Append("ExcludePatterns=vendor/*").ToArray(),
                "-s", "proj", "-p", "pw", "-a", "flag-account", "-t", "a,b");

            Assert.Equal("flag-account", options.Account);
            Assert.Equal("ini-user", options.Username);
            Assert.Equal(LogEventLevel.Warning, options.LogLevel);
            Assert.Equal("vendor/*", options.ExcludePatterns);
            Assert.Equal(SeverityThreshold.None, options.SeverityThreshold);
            Assert.Equal("logs", options.LogsDirectory);
            Assert.Equal(int.MaxValue, options.ScanReportMaxRetires);
            Assert.Equal(new[] { "a", "b" }, options.ProjectTeams);
            Assert.Equal(Path.GetFullPath("proj"), options.ScanPath);
        }

        [Fact]
        public void RequiredSettingGivenNowhereIsReported()
        {
            var error = Assert.Throws<ArgumentException>(() =>
                Generate(Required.Where(line => !line.StartsWith("Account")).ToArray(), "-s", "proj", "-p", "pw"));

            Assert.Equal("\"Account\" is not configured (-h for help)", error.Message);
        }

        [Fact]
        public void UnderscoresAreReplacedOnlyInOptionNames()
        {
            // Underscores in option names must be accepted, while those inside the values,
            // /tmp/my_proj and a_b, must stay as written.
            var options = Generate(Required, "--scan_path=/tmp/my_proj", "--password=a_b");

            Assert.Equal("/tmp/my_proj", options.ScanPath);
            Assert.Equal("a_b", options.Password);
        }

        [Fact]
        public void EnumFlagsAtTheirZeroValueWinOverTheIni()
        {
            var options = Generate(Required.Concat(new[] { "SeverityThreshold=High", "LogLevel=Warning" }).ToArray(),
                "-s", "proj", "-p", "pw", "--severity-threshold", "Low", "--log-level", "Verbose");

            Assert.Equal(SeverityThreshold.Low, options.SeverityThreshold);
            Assert.Equal(LogEventLevel.Verbose, options.LogLevel);
        }
    }
}
