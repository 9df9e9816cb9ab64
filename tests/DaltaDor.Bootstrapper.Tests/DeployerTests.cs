/*
 * Drives Deployer through its MSI, EXE, zip and PowerShell paths. MSI packages are text files that
 * the WindowsInstaller stub records under the Uninstall registry key, EXE installers are shell
 * scripts that log their arguments and exit with a chosen code, and zip archives are built to
 * point outside their target. The tests check the arguments handed on, install and removal
 * effects, exit-code and timeout handling, and refusals. Each test works in its own temp folder,
 * which Dispose deletes after running any registry cleanup the MSI test sets.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;
using DaltaDor.Bootstrapper.Models;
using DaltaDor.Bootstrapper.Services;
using DaltaDor.Bootstrapper.ViewModels;
using Microsoft.Win32;
using Xunit;
using Architecture = DaltaDor.Models.Enumerations.Architecture;

namespace DaltaDor.Bootstrapper.Tests
{
    /// <summary>
    /// Each deployment format through Deployer, as AppLogic calls it.
    /// </summary>
    public class DeployerTests : IDisposable
    {
        private readonly string temp = TestHelpers.NewTempDir();
        private readonly Deployer deployer = new Deployer();
        /// <summary>
        /// Does nothing until the MSI test replaces it with the removal of its registry keys.
        /// </summary>
        private Action cleanup = () => { };

        [Fact]
        public async Task MsiGetsTheOptionsPropertiesAndIsUninstalledByProductCode()
        {
            var logs = TestHelpers.CaptureLogs();
            string msi = Path.Combine(this.temp, "agent.msi");
            // The braced upper-case form is the same as the key name the installer stub writes, so
            // the cleanup deletes exactly that key.
            string productCode = "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}";
            File.WriteAllText(msi, "ProductCode=" + productCode + "\nProductName=IT Remote Deployment Agent\nProductVersion=2.1.0\n");
            var cid = Guid.NewGuid();
            // The logged command line ends with the properties inside single quotes, so each check
            // matches the tail up to the closing quote.
            string properties = "with MSI properties 'REBOOT=ReallySuppress MSIRMSHUTDOWN=2";
            this.cleanup = () =>
            {
                // Both hives are cleared because the stub registers per user only when ALLUSERS=0;
                // false makes a missing key no error.
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + productCode, false);
                Registry.LocalMachine.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + productCode, false);
            };

            // For 'ag' the company and group ids go on as CID and GID, and true as the second
            // option argument adds ALLUSERS=0. By contrast, 'qs' with false gets neither, and
            // 'vcr' with true gets only ALLUSERS=0.
            await this.deployer.DeployInstallerAsync(msi, new BsOptions(new BsArguments { CompanyId = cid, GroupsIds = "g1" }, true), "ag", CancellationToken.None);
            Assert.Contains(logs.Logs, l => l.EndsWith(properties + " ALLUSERS=0 CID=" + cid + " GID=g1'"));
            // The version is read back from the Uninstall record written from the package's
            // ProductVersion.
            Assert.Equal("2.1.0", AlreadyInstalled.InstalledVersion("ag", Architecture.X64, "none.lnk"));

            await this.deployer.DeployInstallerAsync(msi, new BsOptions(new BsArguments { CompanyId = cid }, false), "qs", CancellationToken.None);
            Assert.Contains(logs.Logs, l => l.EndsWith(properties + "'"));
            await this.deployer.DeployInstallerAsync(msi, new BsOptions(new BsArguments { CompanyId = cid }, true), "vcr", CancellationToken.None);
            Assert.Contains(logs.Logs, l => l.EndsWith(properties + " ALLUSERS=0'"));

            // With Uninstall set, the same call removes the product by its code, so no version is
            // found afterwards.
            await this.deployer.DeployInstallerAsync(msi, new BsOptions(new BsArguments { Uninstall = true }, false), "ag", CancellationToken.None);
            Assert.Null(AlreadyInstalled.InstalledVersion("ag", Architecture.X64, "none.lnk"));

            await this.deployer.DeployInstallerAsync(msi, new BsOptions(new BsArguments(), false), "ag", CancellationToken.None);
            var uninstall = new BsOptions(new BsArguments { Uninstall = true }, false);
            // MsiLauncher removes a product directly by its code and reports success as 0.
            Assert.Equal(0, await MsiLauncher.StartAndWaitAsync("ag", productCode, uninstall, TimeSpan.FromSeconds(10)));
            Assert.Null(AlreadyInstalled.InstalledVersion("ag", Architecture.X64, "none.lnk"));
        }

        [Fact]
        public async Task ExeIsUninstalledThenInstalledWithTheHandedOnSwitches()
        {
            string calls = Path.Combine(this.temp, "calls.txt");
            string code = Path.Combine(this.temp, "code.txt");
            string exe = Path.Combine(this.temp, "setup.exe");
            // The script appends its arguments to calls.txt on each run and exits with the number
            // in code.txt, so the test can change the exit code between runs.
            File.WriteAllText(exe, "#!/bin/sh\necho \"$@\" >> '" + calls + "'\nexit $(cat '" + code + "')\n");
            // Needed so the script can be started as a program.
            TestHelpers.Run("chmod", "+x \"" + exe + "\"");
            File.WriteAllText(code, "0");
            var cid = Guid.NewGuid();
            var options = new BsOptions(new BsArguments { CompanyId = cid, AccessId = 200000, Open = true }, false);

            await this.deployer.DeployInstallerAsync(exe, options, "qs", CancellationToken.None);

            // The first call uninstalls with the same switches before the install call, and
            // /autostart is handed on as well.
            string switches = "CID=" + cid + " accessid=200000 /open /autostart";
            Assert.Equal(new[] { "/uninstall " + switches, switches }, File.ReadAllLines(calls));
            var handedOn = new BsOptions(switches.Split(' ').ReadCommandLine(), false);
            Assert.Equal(cid, handedOn.CompanyId);
            Assert.Equal(200000, handedOn.AccessId);
            Assert.True(handedOn.OpenAfterInstall && handedOn.AutoStart && !handedOn.IsAnUninstall);

            File.WriteAllText(calls, string.Empty);
            await this.deployer.DeployInstallerAsync(exe, options, "vcr", CancellationToken.None);
            // For 'vcr' no CID is handed on; the second recorded line is the install call.
            Assert.Equal("accessid=200000 /open /autostart", File.ReadAllLines(calls)[1]);

            File.WriteAllText(code, "3");
            // A non-zero exit code from the script, here 3, fails the deployment with that code in
            // the message.
            var failed = await Assert.ThrowsAsync<InvalidOperationException>(() => this.deployer.DeployInstallerAsync(exe, options, "qs", CancellationToken.None));
            Assert.Contains("#3", failed.Message);
            // -1 (restart pending) is tolerated; no process can end with it here.
            await this.deployer.ExecuteWithTimeoutAsync(Task.FromResult(-1), CancellationToken.None, TimeSpan.FromSeconds(10));
            await Assert.ThrowsAsync<InvalidOperationException>(() => this.deployer.ExecuteWithTimeoutAsync(Task.FromResult(-2), CancellationToken.None, TimeSpan.FromSeconds(10)));
            // A task that never completes runs into the 50 ms timeout.
            await Assert.ThrowsAsync<TimeoutException>(() => this.deployer.ExecuteWithTimeoutAsync(new TaskCompletionSource<int>().Task, CancellationToken.None, TimeSpan.FromMilliseconds(50)));
        }

        [Fact]
        public async Task ZipEntryResolvingOutsideTheTargetIsRefused()
        {
            string zip = Path.Combine(this.temp, "evil.zip");
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                // This entry is named so that it resolves one folder above the extraction target.
                archive.CreateEntry("../escaped.txt");
            }
            var app = new InstallingApp { UserProfileInstallDir = Path.Combine(this.temp, "app") };

            await Assert.ThrowsAsync<IOException>(() => this.deployer.DeployZipAsync("vcr", app, false, zip, "1.0", CancellationToken.None));
            Assert.False(File.Exists(Path.Combine(this.temp, "escaped.txt")));
            // An app with no UserProfileInstallDir has no target and is refused with
            // InvalidOperationException.
            await Assert.ThrowsAsync<InvalidOperationException>(() => this.deployer.DeployZipAsync("vcr", new InstallingApp(), false, zip, "1.0", CancellationToken.None));
        }

        [Fact]
        public async Task Ps1IsRefusedForAProductOtherThanNet()
        {
            string ps1 = Path.Combine(this.temp, "install.ps1");
            File.WriteAllText(ps1, "exit 0");

            // For 'qs', a script deployment is refused outright.
            await Assert.ThrowsAsync<NotImplementedException>(() => this.deployer.DeployPowershellAsync("qs", ps1));
        }

        public void Dispose()
        {
            // Registry cleanup runs first, then the temp folder is deleted with everything the
            // tests wrote there.
            this.cleanup();
            Directory.Delete(this.temp, true);
        }
    }
}
