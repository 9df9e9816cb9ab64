using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DaltaDor.Bootstrapper.Services;
using DaltaDor.Bootstrapper.ViewModels;
using DaltaDor.Models;
using Xunit;
using Architecture = DaltaDor.Models.Enumerations.Architecture;

namespace DaltaDor.Bootstrapper.Tests
{
    public class RulesTests : IDisposable
    {
        private readonly string temp = TestHelpers.NewTempDir();

        [Fact]
        public void SamVerComparesDottedVersionsPartByPart()
        {
            Assert.True(new SamVer("2.18.0.9", false) > new SamVer("2.9.0.10", false));
            Assert.True(new SamVer("1.0", false) >= new SamVer("1.0.0.0", false));
            Assert.False(new SamVer("1.0", false) < new SamVer("1.0.0", false));
            Assert.True(new SamVer("8.0.0-preview.1", false) < new SamVer("8.0.0", false));
            Assert.True(new SamVer("v14.40.33810.00 built by: x", true) >= new SamVer("14.40.33810", false));
            Assert.Equal("8.0.0-rc", new SamVer("8.0.0-rc", false).ToString(true));
            Assert.Equal("8.0.0", new SamVer("8.0.0-rc", false).ToString());
            Assert.Throws<FormatException>(() => new SamVer("v14", false));
        }

        /// <summary>
        /// Each product code's installed version, read back from what its deployment leaves.
        /// </summary>
        [Fact]
        public async Task AlreadyInstalledFindsWhatEachDeploymentLeaves()
        {
            var deployer = new Deployer();
            var app = new InstallingApp
            {
                ProductName = "Rules Quicksupport",
                ExeFilename = "itrwqs.exe",
                ShortcutFilename = "Rules Quicksupport.lnk",
                UserProfileInstallDir = Path.Combine(this.temp, "app"),
            };
            try
            {
                Assert.Null(AlreadyInstalled.InstalledVersion("qs", Architecture.X64, app.ShortcutFilename));
                await deployer.DeployZipAsync("qs", app, false, this.Zip("qs/1.0.0/qs"), "1.0.0", CancellationToken.None);
                Assert.Equal("1.0.0.0", AlreadyInstalled.InstalledVersion("qs", Architecture.X64, app.ShortcutFilename));
                Assert.Equal("1.0.0.0", AlreadyInstalled.AppInstalledVersion("qs", "none.lnk", "itrwqs.dll", false, app.UserProfileInstallDir));

                Assert.Null(AlreadyInstalled.InstalledVersion("vcr", Architecture.Arm64, app.ShortcutFilename));
                await deployer.DeployZipAsync("vcr", app, false, this.Zip("vcr/14.40.33810/vcr"), "14.40", CancellationToken.None);
                Assert.Equal("14.40.33810.0", AlreadyInstalled.InstalledVersion("vcr", Architecture.Arm64, app.ShortcutFilename));
                await deployer.DeployZipAsync("ucrt", app, false, this.Zip("ucrt/10.0.22621/ucrt"), "10.0", CancellationToken.None);
                Assert.Equal("10.0.22621.0", AlreadyInstalled.InstalledVersion("ucrt", Architecture.X64, app.ShortcutFilename));

                string ps1 = TestHelpers.SamplePackage("net/8.0.11/dotnet-install.ps1");
                await deployer.DeployPowershellAsync("net", ps1);
                Assert.Equal("8.0.11", AlreadyInstalled.InstalledVersion("net", Architecture.X64, app.ShortcutFilename));
            }
            finally
            {
                Cleaning.RemoveUserInstallExceptFolder(app.UserProfileInstallDir, app.ExeFilename, app.ShortcutFilename);
                Cleaning.RemoveUserRegistryEntries(app.ProductName);
                Cleaning.RemoveUserDotnet();
            }
        }

        [Fact]
        public async Task DownloaderReportsProgressAndNeedsALocatedUri()
        {
            string big = Path.Combine(this.temp, "big.zip");
            var content = new byte[300000];
            new Random(1).NextBytes(content);
            File.WriteAllBytes(big, content);
            using (var server = new StubServer("[]", ("x/1.0/big.zip", big)))
            using (var downloader = new Downloader(new Download { ProductCode = "x", Uri = new Uri(server.Url + "files/x/1.0/big.zip") }))
            {
                var progress = new List<byte>();
                downloader.DownloadProgress += progress.Add;
                string target = Path.Combine(this.temp, "downloaded.zip");

                await downloader.DownloadAsync(target, CancellationToken.None);

                Assert.Equal(content, File.ReadAllBytes(target));
                Assert.True(progress.Count > 1);
                Assert.Equal(progress.OrderBy(p => p), progress);
                Assert.Equal(100, progress[progress.Count - 1]);
            }
            using (var downloader = new Downloader(new Download { ProductCode = "x" }))
            {
                await Assert.ThrowsAsync<ArgumentNullException>(() => downloader.DownloadAsync(Path.Combine(this.temp, "none"), CancellationToken.None));
            }
            using (var downloader = new Downloader(null))
            {
                await Assert.ThrowsAsync<ArgumentNullException>(() => downloader.DownloadAsync(Path.Combine(this.temp, "none"), CancellationToken.None));
            }
        }

        private string Zip(string package)
        {
            string zip = Path.Combine(this.temp, Guid.NewGuid() + ".zip");
            ZipFile.CreateFromDirectory(TestHelpers.SamplePackage(package), zip);
            return zip;
        }

        public void Dispose()
        {
            Directory.Delete(this.temp, true);
        }
    }
}
