/*
 * End-to-end tests of the program ScaResolver against a server from ScaAppServerFixture, which
 * xUnit creates once and shares across the class. Each test writes a project folder with
 * TestSupport.Folder, runs the program with the fixture's ini and that folder, and checks exit
 * code and output. Each test that runs the program uses its own project name (-n), so projects one
 * test creates do not affect another.
 */
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Peldera.Logging;
using Peldera.ScaAppClient;
using Xunit;

namespace Peldera.ScaResolver.Tests
{
    /// <summary>
    /// The built program against the ScaApp stand-in, both as child processes.
    /// </summary>
    public class CloudScanTests : IClassFixture<ScaAppServerFixture>
    {
        /// <summary>
        /// The password the server accepts for the test user; the failure tests pass another.
        /// </summary>
        private const string Password = "scanner-password";
        private readonly ScaAppServerFixture _server;
        private readonly string _ini;

        public CloudScanTests(ScaAppServerFixture server)
        {
            _server = server;
            _ini = TestSupport.Ini(server.Url);
        }

        private (int ExitCode, string Output) Scan(string project, params string[] args) =>
            TestSupport.Run("ScaResolver", TestSupport.Folder(), new[] { "-c", _ini, "-s", project }.Concat(args).ToArray());

        [Fact]
        public void FullScanPrintsTheSummaryAndReusesTheProject()
        {
            // Two manifests with three requirements in all; requests>=2.0 has no pinned version
            // yet is still counted.
            var project = TestSupport.Folder(("requirements.txt", "django==1.11.0\nrequests>=2.0\n"), ("sub/requirements.txt", "urllib3==1.24.1\n"));
            // Captures the project id from the report link so the two runs can be compared.
            var link = new Regex($@"Full report available at: {_server.Url}/#/projects/(?<project>[0-9a-f-]+)/reports/[0-9a-f-]+/packages/all");

            var first = Scan(project, "-n", "full", "-p", Password);
            var second = Scan(project, "-n", "full", "-p", Password);

            Assert.Equal(0, first.ExitCode);
            Assert.Matches("Scan Id: [0-9a-f-]{36}", first.Output);
            Assert.Contains(" Dependencies Found :\t\t\t3 (from which 3 are direct)", first.Output);
            Assert.Contains("High severity vulnerabilities:\t\t1", first.Output);
            Assert.Contains("Medium severity vulnerabilities:\t2", first.Output);
            Assert.Contains("Low severity vulnerabilities:\t\t0", first.Output);
            // The same id in both links shows the second run found the project by name instead of
            // creating one.
            Assert.Equal(link.Match(first.Output).Groups["project"].Value, link.Match(second.Output).Groups["project"].Value);
            Assert.Equal(0, second.ExitCode);
        }

        [Fact]
        public void SeverityThresholdAtOrBelowAFindingFailsTheRun()
        {
            var project = TestSupport.Folder(("requirements.txt", "urllib3==1.24.1\n"));

            // The expectations put this manifest's findings at Medium: a Medium threshold fails
            // the run, High lets it pass.
            var atFinding = Scan(project, "-n", "threshold", "-p", Password, "--severity-threshold", "Medium");
            var aboveFinding = Scan(project, "-n", "threshold", "-p", Password, "--severity-threshold", "High");

            Assert.Equal((int)ErrorCodes.ExceededVulnerabilitySeverityThreshold, atFinding.ExitCode);
            Assert.Contains("Threshold exceeded!", atFinding.Output);
            Assert.Equal(0, aboveFinding.ExitCode);
        }

        [Fact]
        public async Task ProjectIsCreatedWithTheTeams()
        {
            var project = TestSupport.Folder(("requirements.txt", "flask==0.12\n"));

            Assert.Equal(0, Scan(project, "-n", "teams", "-p", Password, "-t", "a,b").ExitCode);

            using var client = new HttpClient();
            // Logs in at the token endpoint the program uses, to read the project as the server
            // stored it.
            var token = await (await client.PostAsJsonAsync($"{_server.Url}/identity/token",
                new { account = "acme", username = "scanner", password = Password })).Content.ReadFromJsonAsync<TokenAnswer>();
            client.DefaultRequestHeaders.Authorization = new("Bearer", token!.access_token);
            // The teams given with -t must reach the server as the project's assignedTeams.
            Assert.Contains("\"assignedTeams\":[\"a\",\"b\"]", await client.GetStringAsync($"{_server.Url}/api/projects?name=teams"));
        }

        [Fact]
        public void BadManifestIsWarnedAndTheRestSummarized()
        {
            // Line two of sub/requirements.txt has no package name, so that manifest fails to
            // parse; the run still succeeds and counts only django.
            var project = TestSupport.Folder(("requirements.txt", "django==1.11.0\n"), ("sub/requirements.txt", "numpy==1.0\n==1.0\n"));

            var (exitCode, output) = Scan(project, "-n", "warnings", "-p", Password);

            Assert.Equal(0, exitCode);
            Assert.Contains("Scan warning: ManifestResolutionFailed code=ManifestResolutionFailed files=[\"sub/requirements.txt\"]", output);
            Assert.Contains(" Dependencies Found :\t\t\t1 (from which 1 are direct)", output);
        }

        [Fact]
        public void FailuresEndWithTheirCodes()
        {
            var project = TestSupport.Folder(("requirements.txt", "django==1.11.0\n"));

            var refused = Scan(project, "-n", "failures", "-p", "wrong");
            // An empty folder has no manifests; the expectations have the server end such a scan
            // as Failed, which the program reports as InternalError.
            var noManifest = Scan(TestSupport.Folder(), "-n", "failures", "-p", Password);

            Assert.Equal((int)ErrorCodes.AuthenticationFailure, refused.ExitCode);
            Assert.Contains("Error while trying to authenticate: The server refused the credentials", refused.Output);
            Assert.Equal((int)ErrorCodes.InternalError, noManifest.ExitCode);
            Assert.Contains("Scan was not successful with status: Failed", noManifest.Output);
        }

        [Fact]
        public async Task ClientTellsARefusalFromAnAnswerWithoutToken()
        {
            var configuration = new ScaResolverConfiguration { AuthenticationServerUrl = $"{_server.Url}/identity" };
            // ScaResolverConfiguration serves as the client's configuration; only
            // AuthenticationServerUrl is set since only AuthenticateAsync is called.
            var client = new ScaAppClient.ScaAppClient(new HttpClient(), configuration, LogManager.GetCurrentClassLogger());

            await Assert.ThrowsAsync<AuthenticationFailedException>(() =>
                client.AuthenticateAsync(new AccessControlCredentials("scanner", "wrong", "acme")));
            // AuthenticateAsync reads this URL on each call, so the second attempt goes to a path
            // with no token endpoint, whose answer is neither a refusal nor a token.
            configuration.AuthenticationServerUrl = $"{_server.Url}/nowhere";
            await Assert.ThrowsAsync<UnexpectedAuthenticationResponseException>(() =>
                client.AuthenticateAsync(new AccessControlCredentials("scanner", Password, "acme")));
        }

        /// <summary>
        /// Property name matches the token endpoint's access_token field.
        /// </summary>
        private record TokenAnswer(string access_token);
    }
}
