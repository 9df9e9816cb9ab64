/*
 * Runs the built bootstrapper as a Mono process against a StubServer that serves a manifest and
 * sample packages. HOME is set to a fresh temp folder, so the per-user install folder and
 * shortcuts land there. Each test then checks installed files, shortcuts, the Uninstall registry
 * record, how many locate requests reached the server, the exit code, and the lines the run
 * appended to the machine-wide log. The constructor and Dispose both delete the product's
 * Uninstall key, so each test starts and ends with no registration.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Microsoft.Win32;
using Xunit;

namespace DaltaDor.Bootstrapper.Tests
{
    /// <summary>
    /// The built program run as a process under Mono, with its own home folder. Run as root, as CI
    /// is, Mono answers that it runs as an administrator: the app is registered per machine.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// The key is named after the product, not after a product code.
        /// </summary>
        private const string uninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\IT Remote Quicksupport";
        private const string shortcut = "IT Remote Quicksupport.lnk";
        private readonly string home = TestHelpers.NewTempDir();

        public ProgramTests()
        {
            Registry.LocalMachine.DeleteSubKeyTree(uninstallKey, false);
        }

        /// <summary>
        /// The per-user install root the tests expect inside the temporary HOME.
        /// </summary>
        private string ProgramsDir => Path.Combine(this.home, ".local", "share", "Programs", "IT Remote");

        private string InstallDir => Path.Combine(this.ProgramsDir, "Quicksupport");

        private static StubServer QsServer()
        {
            // The manifest lists qs 1.0.0 depending on vcr 14.40. Packages are served under
            // name/version/name paths, with vcr under its full version 14.40.33810.
            return new StubServer(
                "[{ \"Name\": \"qs\", \"Version\": \"1.0.0\", \"Deps\": { \"vcr\": \"14.40\" } }]",
                ("qs/1.0.0/qs", TestHelpers.SamplePackage("qs/1.0.0/qs")),
                ("vcr/14.40.33810/vcr", TestHelpers.SamplePackage("vcr/14.40.33810/vcr")));
        }

        private int RunProgram(string serverUrl, string args = "")
        {
            string programDir = Path.Combine(this.home, "program");
            // Each run gets a fresh copy of the binaries, and the config written next to the exe
            // points SoftwareApiUrl at the given server.
            TestHelpers.CopyDir(TestHelpers.BinDir, programDir);
            File.WriteAllText(Path.Combine(programDir, "DaltaDor.Bootstrapper.exe.config"),
                "<configuration><appSettings><add key=\"SoftwareApiUrl\" value=\"" + serverUrl + "\" /></appSettings></configuration>");
            // HOME moves the user folders into the test folder, and MONO_IOMAP=all lets Mono
            // resolve Windows-style paths regardless of case and backslashes.
            var environment = new Dictionary<string, string> { { "HOME", this.home }, { "MONO_IOMAP", "all" } };
            return TestHelpers.Run("mono", "\"" + Path.Combine(programDir, "DaltaDor.Bootstrapper.exe") + "\" " + args, this.home, environment).ExitCode;
        }

        /// <summary>
        /// The log lives under CommonApplicationData, outside the test's HOME, so it outlives each
        /// test and still holds earlier runs.
        /// </summary>
        private static string ProgramLog => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "IT Remote", "Logs", "Quicksupport-bs.log");

        private static long LogLength => File.Exists(ProgramLog) ? new FileInfo(ProgramLog).Length : 0;

        /// <summary>
        /// Reads only what was appended after the length taken before the run. ReadWrite sharing
        /// lets it open the file while a writer may still hold it.
        /// </summary>
        private static string LoggedSince(long before)
        {
            using (var reader = new StreamReader(new FileStream(ProgramLog, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                reader.BaseStream.Seek(before, SeekOrigin.Begin);
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Counts the locate calls the program made, skipping null request entries.
        /// </summary>
        private static int Located(StubServer server) => server.Requests.Count(r => r != null && r.StartsWith("POST /api/locate"));

        [Fact]
        public void SilentInstallDeploysTheProductAndItsDependencyThenSkipsThem()
        {
            using (var server = QsServer())
            {
                Assert.Equal(0, this.RunProgram(server.Url));

                Assert.True(File.Exists(Path.Combine(this.InstallDir, "itrwqs.exe")));
                Assert.True(File.Exists(Path.Combine(this.InstallDir, "vcruntime140.dll")));
                Assert.True(File.Exists(Path.Combine(this.home, "Desktop", shortcut)));
                Assert.True(File.Exists(Path.Combine(this.home, "Programs", shortcut)));
                using (var key = Registry.LocalMachine.OpenSubKey(uninstallKey))
                {
                    Assert.Equal("1.0.0", key?.GetValue("DisplayVersion"));
                }
                Assert.Equal(2, Located(server));

                Assert.Equal(0, this.RunProgram(server.Url));
                // The second run adds no locate request, since both packages are already installed
                // and skipped.
                Assert.Equal(2, Located(server));
            }
        }

        [Fact]
        public void ProductWithoutDependencyInstallsAndAFailedDependencyFailsTheRun()
        {
            using (var server = new StubServer("[{ \"Name\": \"qs\", \"Version\": \"1.0.0\" }]", ("qs/1.0.0/qs", TestHelpers.SamplePackage("qs/1.0.0/qs"))))
            {
                Assert.Equal(0, this.RunProgram(server.Url));
                Assert.True(File.Exists(Path.Combine(this.InstallDir, "itrwqs.exe")));
            }
            string manifest = "[{ \"Name\": \"qs\", \"Version\": \"1.0.0\", \"Deps\": { \"vcr\": \"14.40\" } }]";
            // A vcr zip that is no zip fails in its deployment.
            using (var server = new StubServer(manifest, ("vcr/14.40/vcr.zip", TestHelpers.SamplePackage("net/8.0.11/dotnet-install.ps1"))))
            {
                Assert.Equal(1, this.RunProgram(server.Url));
            }
            // No vcr is served: its download fails.
            using (var server = new StubServer(manifest))
            {
                long before = LogLength;
                Assert.Equal(1, this.RunProgram(server.Url));
                // The error names the dependency by its display name and the manifest version.
                Assert.Contains("[ERROR] [Visual C++ 2015-2022 Redistributable] Version 14.40 install failed", LoggedSince(before));
            }
        }

        [Fact]
        public void UninstallRemovesThePerUserInstall()
        {
            using (var server = QsServer())
            {
                Assert.Equal(0, this.RunProgram(server.Url));
            }
            // A per-user runtime folder that the uninstall is expected to remove as well.
            Directory.CreateDirectory(Path.Combine(this.ProgramsDir, "UserDotnet", "shared"));

            // Port 1 on loopback is given as the server, and the uninstall still exits with 0.
            Assert.Equal(0, this.RunProgram("http://127.0.0.1:1/api/", "/uninstall"));

            Assert.False(Directory.Exists(this.InstallDir));
            Assert.False(Directory.Exists(Path.Combine(this.ProgramsDir, "UserDotnet")));
            Assert.False(File.Exists(Path.Combine(this.home, "Desktop", shortcut)));
            Assert.Null(Registry.LocalMachine.OpenSubKey(uninstallKey));
        }

        [Fact]
        public void UnreachableServerIsLoggedAndExitsWithOne()
        {
            long before = LogLength;
            // Binding to port 0 picks a free port, which is closed again at once so the program's
            // connection is refused.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int closedPort = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            Assert.Equal(1, this.RunProgram("http://127.0.0.1:" + closedPort + "/api/"));

            string logged = LoggedSince(before);
            // Both the run's error and the HttpRequestException text are logged, and nothing is
            // installed.
            Assert.Contains("[ERROR] Bootstraper process", logged);
            Assert.Contains("HttpRequestException", logged);
            Assert.False(Directory.Exists(this.InstallDir));
        }

        public void Dispose()
        {
            // false makes a missing key no error.
            Registry.LocalMachine.DeleteSubKeyTree(uninstallKey, false);
            Directory.Delete(this.home, true);
        }
    }
}
