using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace Peldera.ScaResolver.Tests
{
    internal static class TestSupport
    {
        /// <summary>
        /// A new folder holding the given files (path relative to the folder, content).
        /// </summary>
        public static string Folder(params (string Path, string Content)[] files)
        {
            var folder = Directory.CreateTempSubdirectory("scaresolver-").FullName;
            foreach (var (path, content) in files)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, path))!);
                File.WriteAllText(Path.Combine(folder, path), content);
            }

            return folder;
        }

        /// <summary>
        /// An INI with every setting a run needs but the password, pointing at the given server.
        /// </summary>
        public static string Ini(string serverUrl, params string[] moreLines) =>
            Path.Combine(Folder(("Configuration.ini", string.Join("\n",
                new[]
                {
                    "[ScaResolver]", "Account=acme", "Username=scanner", "ProjectName=demo",
                    $"ServerUrl={serverUrl}/api", $"AuthenticationServerUrl={serverUrl}/identity", $"ScaAppUrl={serverUrl}"
                }) + "\n" + string.Join("\n", moreLines))), "Configuration.ini");

        /// <summary>
        /// Starts a program built beside the tests and waits for it to end.
        /// </summary>
        public static (int ExitCode, string Output) Run(string program, string workingDirectory, params string[] args)
        {
            var startInfo = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, program))
            {
                RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = workingDirectory
            };
            foreach (var arg in args) startInfo.ArgumentList.Add(arg);

            using var process = Process.Start(startInfo)!;
            var error = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output + error.Result);
        }
    }

    /// <summary>
    /// The ScaApp stand-in, started on a free loopback port for the tests of one class.
    /// </summary>
    public sealed class ScaAppServerFixture : IDisposable
    {
        private readonly Process _process;

        public ScaAppServerFixture()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
            listener.Stop();

            _process = Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "ScaAppServer"), $"--urls {Url}")
            {
                RedirectStandardOutput = true
            })!;
            while (_process.StandardOutput.ReadLine() is { } line && !line.Contains("Now listening on"))
            {
            }
        }

        public string Url { get; }

        public void Dispose()
        {
            _process.Kill();
            _process.Dispose();
        }
    }
}
