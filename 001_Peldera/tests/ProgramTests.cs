/*
 * Runs the built ScaResolver executable as a child process and checks its exit code and combined
 * output. The cases are help and version text, parse errors printed with the help, a password
 * masked in console and file logs, and offline scans (-l) that save the resolved packages as
 * evidence.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Peldera.ScaResolver.Tests
{
    /// <summary>
    /// The built program as a child process, since it ends with Environment.Exit.
    /// </summary>
    public class ProgramTests
    {
        /// <summary>
        /// Created once for the class. Relative --save-evidence-path values in the runs resolve
        /// against this folder, so the evidence is read back from it.
        /// </summary>
        private static readonly string Work = TestSupport.Folder();

        private static (int ExitCode, string Output) Run(params string[] args) => TestSupport.Run("ScaResolver", Work, args);

        [Fact]
        public void HelpAndVersionEndWithZero()
        {
            foreach (var flag in new[] { "-h", "--help" })
            {
                var help = Run(flag);
                Assert.Equal(0, help.ExitCode);
                Assert.StartsWith("DormeVia Resolver tool.", help.Output);
                Assert.Contains("--scan-path", help.Output);
            }

            var version = Run("--version");
            Assert.Equal(0, version.ExitCode);
            Assert.StartsWith("DormeVia Resolver 1.0.0", version.Output);
        }

        [Fact]
        public void ParseErrorsArePrintedWithTheHelp()
        {
            // A single unknown flag reports all three errors: the unknown option and both required
            // options that are missing.
            var (exitCode, output) = Run("--bogus");

            Assert.Equal((int)ErrorCodes.ParsingError, exitCode);
            Assert.Contains("Option 'bogus' is unknown.", output);
            Assert.Contains("Required option 's, scan-path' is missing.", output);
            Assert.Contains("Required option 'p, password' is missing.", output);
            Assert.Contains("DormeVia Resolver tool.", output);
        }

        [Fact]
        public void LogsGoToStdoutAndFileWithThePasswordMasked()
        {
            // A fresh folder, named in the INI's LogsDirectory line, so the one file found there
            // later comes from these two runs.
            var logs = Path.Combine(TestSupport.Folder(), "logs");
            var ini = TestSupport.Ini("http://127.0.0.1:1", $"LogsDirectory={logs}");
            var project = TestSupport.Folder(("requirements.txt", "django==1.11.0\n"));

            var shown = Run("-c", ini, "-s", project, "-l", "--log-level", "Debug", "-p", "secret-one");
            // The second run uses the --password=value form and -q. Its arguments must still be
            // masked in the log file, even though its console shows no info lines.
            var quiet = Run("-c", ini, "-s", project, "-l", "--log-level", "Debug", "-q", "--password=secret-two");

            Assert.Equal(0, shown.ExitCode);
            Assert.Contains("[DBG] Tool version: 1.0.0, command-line arguments: [-c", shown.Output);
            Assert.Contains(" -p ************* ", shown.Output);
            Assert.Contains("[INF] Starting scan from:", shown.Output);
            Assert.DoesNotContain("[INF]", quiet.Output);
            var log = File.ReadAllText(Directory.GetFiles(logs).Single());
            // This masked form comes from the quiet run, so -q does not stop writing to the log
            // file.
            Assert.Contains(" --password=************* ", log);
            Assert.DoesNotContain("secret-", shown.Output + log);
        }

        [Fact]
        public void OfflineScanSavesTheEvidence()
        {
            // Nothing listens on port 1, so a run that contacted the server would fail.
            var ini = TestSupport.Ini("http://127.0.0.1:1");
            var project = TestSupport.Folder(("requirements.txt", "django==1.11.0\n"), ("sub/requirements.txt", "numpy==1.0\n"));

            // Here a value ending in a slash is taken as a folder, and the file gets a generated
            // evidence-*.json name; a value ending in .json is the file itself.
            var toFolder = Run("-c", ini, "-s", project, "-p", "pw", "-l", "--save-evidence-path", "out/");
            var toFile = Run("-c", ini, "-s", project, "-p", "pw", "-l", "--save-evidence-path", "evidence.json");

            Assert.Equal(0, toFolder.ExitCode);
            Assert.Contains("Resolved packages were not analyzed in the cloud", toFolder.Output);
            Assert.Contains("Resolved packages information was saved in the out/evidence-", toFolder.Output);
            var evidence = File.ReadAllText(Directory.GetFiles(Path.Combine(Work, "out"), "evidence-*.json").Single());
            // The JSON is written without indentation and with PascalCase names. The subfolder
            // manifest keeps its project-relative path with a forward slash.
            Assert.Contains("\"PackageManagerFile\":\"sub/requirements.txt\",\"Packages\":[{\"Name\":\"numpy\",\"Version\":\"1.0\"}]", evidence);
            Assert.Equal(0, toFile.ExitCode);
            // Both runs must write the same text, so the evidence holds nothing that differs
            // between runs.
            Assert.Equal(evidence, File.ReadAllText(Path.Combine(Work, "evidence.json")));
        }
    }
}
