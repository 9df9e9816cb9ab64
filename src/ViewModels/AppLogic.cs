/*
 * Drives a bootstrapper that installs, or uninstalls, a product and its dependencies, then
 * launches it and exits the process. AppLogic reads the OS description from the registry and
 * fetches the main package's dependency list. It then checks, downloads and deploys each
 * dependency and finally the main package, mapping the work onto a progress bar that runs from 10
 * to 90 percent in equal two-phase slices. Deployer turns a downloaded file into an installation
 * according to its extension: msi/exe installers under a timeout, zip extraction into the
 * user-profile install directory, or a PowerShell script. FakeDownloader only emits timed progress
 * ticks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using DaltaDor.Bootstrapper.Extensions;
using DaltaDor.Bootstrapper.Interfaces;
using DaltaDor.Bootstrapper.Models;
using DaltaDor.Bootstrapper.Properties;
using DaltaDor.Bootstrapper.Services;
using DaltaDor.Bootstrapper.Views;
using DaltaDor.Models;
using DaltaDor.Models.Enumerations;
using DaltaDor.SoftwareApi;
using Microsoft.Win32;

using Architecture = DaltaDor.Models.Enumerations.Architecture;

namespace DaltaDor.Bootstrapper.ViewModels
{
    /// <summary>
    /// Coordinates one install or uninstall run against an IMainView. The phase counters, cts and
    /// ucrtIsNeeded are shared across the async steps, so only one InstallSequenceAsync runs at a
    /// time, guarded by isDeploying.
    /// </summary>
    public class AppLogic
    {
        /// <summary>
        /// Starting offset of the progress bar: the phases add up to 80 percent on top of it, and
        /// the launch/cleanup steps set 90 and 100 directly.
        /// </summary>
        private const uint globalProgressMargin = 10;

        private readonly string currentCulture = CultureInfo.CurrentUICulture.Name;
        /// <summary>
        /// Filled only after a user-mode "net" PowerShell deployment, and passed to
        /// Launcher.LaunchShortcut so the launched product sees the new DOTNET_ROOT and Path.
        /// </summary>
        private readonly Dictionary<string, string> updatedEnvVar = new Dictionary<string, string>();

        private const string win10 = "Windows 10";
        private const string win11 = "Windows 11";
        private const string currentVersionRegKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        private readonly InstallingApp installingApp;
        private readonly BsOptions options;
        private readonly IMainView view;


        // MSDN platform identifiers
        private const ushort PROCESSOR_ARCHITECTURE_INTEL = 0;
        private const ushort PROCESSOR_ARCHITECTURE_AMD64 = 9;
        private const ushort PROCESSOR_ARCHITECTURE_IA64 = 6; // Itanium
        private const ushort PROCESSOR_ARCHITECTURE_ARM64 = 12;

        // Ref... <https://msdn.microsoft.com/en-us/library/windows/desktop/ms724340.aspx>
        [StructLayout(LayoutKind.Sequential)]
        private struct SYSTEM_INFO
        {
            public ushort wProcessorArchitecture;
            public ushort wReserved;
            public uint dwPageSize;

            public IntPtr lpMinimumApplicationAddress;
            public IntPtr lpMaximumApplicationAddress;
            public IntPtr dwActiveProcessorMask;

            public uint dwNumberOfProcessors;
            public uint dwProcessorType;
            public uint dwAllocationGranularity;

            public ushort wProcessorLevel;
            public ushort wProcessorRevision;
        }

        [DllImport("kernel32.dll")]
        private static extern void GetNativeSystemInfo(out SYSTEM_INFO lpSystemInfo);
        /// <summary>
        /// GetNativeSystemInfo reports the machine's native architecture even in a 32-bit process
        /// under WOW64. Unrecognised values map to X64, and if the native call throws, the result
        /// comes from Environment.Is64BitOperatingSystem, which can only yield X64 or X86.
        /// </summary>
        private static Architecture DetectArch()
        {
            try
            {
                GetNativeSystemInfo(out var info);
                return info.wProcessorArchitecture switch
                {
                    PROCESSOR_ARCHITECTURE_AMD64 => Architecture.X64,
                    PROCESSOR_ARCHITECTURE_ARM64 => Architecture.Arm64,
                    PROCESSOR_ARCHITECTURE_IA64 => Architecture.Ia64,
                    PROCESSOR_ARCHITECTURE_INTEL => Architecture.X86,
                    _ => Architecture.X64,
                };
            }
            catch
            {
                // Dll call failed
                return Environment.Is64BitOperatingSystem ? Architecture.X64 : Architecture.X86;
            }
        }

        /// <summary>
        /// Computed once, when the type is initialised, and then reused for every installed-version
        /// lookup and download request.
        /// </summary>
        internal static Architecture Architecture { get; } = DetectArch();

        protected Os Os { get; }

        protected int PhasesCount { get; set; }

        /// <summary>
        /// Gets or sets the current phase.
        /// </summary>
        /// <value>The current phase.</value>
        public int CurrentPhase
        {
            get => this.currentPhase;

            set
            {
                // Setting the same value again is ignored. Any real change recomputes TotalPercent
                // through UpdatePercentage, which a direct write to currentPhase does not do.
                if (this.currentPhase == value)
                {
                    return;
                }

                this.currentPhase = value;
                UpdatePercentage();
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the current step of current percents phase
        /// should be displayed as undeterminated or not.
        /// </summary>
        /// <value><c>true</c> to display undeterminated, <c>false</c> otherwise.</value>
        public bool CurrentPhaseIsUndeterminated
        {
            // Stored on the view itself, so this class keeps no copy of the flag.
            get => this.view.IsUndeterminated;

            set => this.view.IsUndeterminated = value;
        }

        public bool AutoStartProcessing => options.AutoStart;

        private int currentPhase = 0;
        private int phaseLength = 0;
        private bool isDeploying;
        private PackageInfos mainPackage;
        private CancellationTokenSource cts;
        private bool ucrtIsNeeded;

        /// <summary>
        /// Builds the Os description from values under the CurrentVersion registry key. Each value
        /// comes back as null when it is absent, and the shown code does not check Edition for null
        /// before it uses it as a Replace pattern.
        /// </summary>
        public AppLogic(IMainView view, InstallingApp installingApp, BsOptions options)
        {
            this.view = view;
            this.installingApp = installingApp;
            this.options = options;
            this.Os = new Os();
            string name = Registry.GetValue(currentVersionRegKey, "ProductName", null) as string;
            this.Os.Edition = Registry.GetValue(currentVersionRegKey, "EditionID", null) as string;
            this.Os.Version = Registry.GetValue(currentVersionRegKey, "DisplayVersion", null) as string;
            string build = Registry.GetValue(currentVersionRegKey, "CurrentBuild", null) as string;
            int? ubr = Registry.GetValue(currentVersionRegKey, "UBR", null) as int?;
            // For CurrentBuild "19045" and UBR 3803 this gives "19045.3803". A missing UBR leaves
            // the build with a trailing dot, such as "19045.".
            this.Os.Build = $"{build}.{ubr}";
            if (!string.IsNullOrWhiteSpace(name))
            {
                // Strips the edition text from the product name. For example, "Windows 10
                // Enterprise" with EditionID "Enterprise" becomes "Windows 10".
                name = name.Replace(this.Os.Edition, string.Empty).TrimEnd();
                // The registry ProductName still begins with "Windows 10" on builds 22000 and
                // above, so those names are relabelled. With CurrentBuild "22631", "Windows 10"
                // becomes "Windows 11".
                if (name.StartsWith(win10) && int.TryParse(build, out int buildNumber) && buildNumber >= 22000)
                {
                    name = name.Replace(win10, win11);
                }
            }
            this.Os.Name = name;
            Log.Information("Operating system : " + this.Os.Name + " " + this.Os.Edition + " " + this.Os.Version + " " + this.Os.Build);
            if (SoftwareClient.ShowNonProductionWarning)
            {
                this.view.ShowNonProductionWarning();
            }
        }

        /// <summary>
        /// Public entry point. It picks the uninstall or the install path from options, and any
        /// exception from either path is logged and shown through view.DisplayError instead of
        /// propagating to the caller.
        /// </summary>
        public async Task StartInstallProcessAsync()
        {
            try
            {
                this.view.ReinitDisplay();
                if (!this.options.IsAnUninstall)
                {
                    await InstallSequenceAsync();
                }
                else
                {
                    Uninstall();
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Bootstraper process");
                this.view.DisplayError(ex);
            }
        }

        static readonly TimeSpan cleanupTimeout = TimeSpan.FromMinutes(2);

        /// <summary>
        /// Maps the known product codes to entries of the localized Languages resource. Any other
        /// code is returned unchanged as its own label.
        /// </summary>
        private string DisplayName(string productCode)
        {
            return productCode switch
            {
                "qs" => Languages.Quicksupport,
                "ag" => Languages.Agent,
                "ucrt" => Languages.Ucrt,
                "vcr" => Languages.Vcr,
                "net" => Languages.Dotnet,
                _ => productCode,
            };
        }

        /// <summary>
        /// Runs the full install: dependencies first, then the main package, then an optional
        /// launch, cleanup, and Environment.Exit(0) when it succeeds. A second call while one run
        /// is active returns at once.
        /// </summary>
        private async Task InstallSequenceAsync()
        {
            if (this.isDeploying)
            {
                return;
            }

            // Reset on every run, because the flag is set while ucrt is checked and read later
            // when vcr is checked.
            this.ucrtIsNeeded = false;
            this.isDeploying = true;
            this.cts = new CancellationTokenSource();
            try
            {
                using (var client = new SoftwareClient())
                {
                    // On recupère la liste des dépendances que l'on doit télécharger pour le produit principal
                    this.mainPackage = await client.ReadPackageInfosAsync(installingApp.ProductCode, installingApp.Platform, this.cts.Token);

                    // On calcule le nombre de phases que l'on doit y passer pour aller jusqu'au complet lancement du produit
                    this.PhasesCount = ((this.mainPackage.Deps.Count + 1) * 2);
                    // Integer division: 3 dependencies give 8 phases of 10 percent each. With 4
                    // dependencies there are 10 phases of 8 percent, so the bar can end below 90
                    // before the fixed 90 is set.
                    this.phaseLength = 80 / this.PhasesCount;
                    this.CurrentPhase = 0;
                    this.view.TotalPercent = globalProgressMargin;

                    await DeployDependenciesAsync(this.cts.Token);

                    #region // Nettoyage de l'ancienne version de QS a cause d'un bug

                    // Pour l'instant, ce bug n'affecte que les installations de qs. C'est pourquoi je teste que le code
                    // produit est bien "qs". Si c'est le cas, on tente de voir si une vieille version de qs n'a pas été
                    // installé de manière machine sans que l'utilisateur s'en rende compte (via une option ou le Run-time deployer).
                    if (this.options.IsRunningElevated && this.installingApp.ProductCode == "qs")
                    {
                        string existingQsVersion = AlreadyInstalled.AppInstalledVersion("qs", "IT Remote Quicksupport.lnk", "itrwqs.dll", true, null);
                        if (!string.IsNullOrWhiteSpace(existingQsVersion))
                        {
                            // Cleanup si une install machine wide est passer
                            if (this.IsAlreadyInstalled("qs", "Quicksupport", existingQsVersion, this.mainPackage.Version))
                            {
                                try
                                {
                                    await Uninstaller.UninstallMsiAsync(new Guid("1BC7CED4-3D02-4115-888D-BD148CF43EF8"), this.cts.Token);
                                }
                                catch (Exception ex)
                                {
                                    Log.Warning(ex, $"While uninstalling machine wide QS install");
                                }
                            }
                        }
                    }

                    #endregion

                    // The main package's Name is passed as its product code, and the installing
                    // app's ProductName is passed as its display label.
                    await VerifyAndDeployAsync(this.mainPackage.Name, this.installingApp.ProductName, this.mainPackage.Version, this.cts.Token);

                    // On démarre l'exécutable que l'on vient d'installer en fonction des options on ne fait rien d'autre
                    if (this.options.OpenAfterInstall)
                    {
                        this.view.UserMessage = $"{DisplayName(this.installingApp.ProductName)} : {Languages.Launching}...";
                        this.view.TotalPercent = 90;
                        await Task.Delay(500);
                        // The second argument is true for every product code except "qs". The same
                        // flag is later passed to LaunchShortcut.
                        string shortcutPath = Shortcuts.GetShortcutFullPath(this.installingApp.ShortcutFilename, installingApp.ProductCode != "qs");
                        if (System.IO.File.Exists(shortcutPath))
                        {
                            List<string> args = new List<string>();
                            // Only AccessId values above 100000 are forwarded, as "-a <id>". "-e"
                            // is added when the bootstrapper is elevating, and with neither the
                            // launcher receives null arguments.
                            if (this.options.AccessId > 100000)
                            {
                                args.AddRange(new[] { "-a", this.options.AccessId.ToString() });
                            }
                            if (this.options.IsElevating)
                            {
                                args.Add("-e");
                            }
                            Log.Information("Launching by shortcut '" + shortcutPath + "'");
                            Launcher.LaunchShortcut(shortcutPath, installingApp.ProductCode != "qs", args.Count > 0 ? string.Join(" ", args) : null, this.updatedEnvVar);
                        }
                    }

                    // On lance le nettoyage des fichiers temporaires et on quitte le programme.
                    this.view.UserMessage = Languages.Cleaning + "...";
                    this.view.TotalPercent = 90;
                    // Tool cleanup is attempted only when elevated and is bounded by
                    // cleanupTimeout. Removing the old desktop shortcut is attempted in every
                    // case, and its errors are only logged.
                    if (options.IsRunningElevated)
                    {
                        await Uninstaller.TryUninstallDeployingToolsAsync(cleanupTimeout, cts.Token);
                    }
                    try
                    {
                        OldVersionsCleaner.RemoveOldDesktopShortcut();
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, $"While cleaning old version shorcut");
                    }
                    await Task.Delay(200);
                    this.view.UserMessage = Languages.InstallCompleted;
                    this.view.TotalPercent = 100;
                    await Task.Delay(500);
                    Environment.Exit(0);
                }
            }
            finally
            {
                // Clears the guard on every exit path, so a run that failed, whose error
                // StartInstallProcessAsync reports, can be started again.
                this.isDeploying = false;
            }
        }

        /// <summary>
        /// Processes dependencies in the order of mainPackage.Deps. The vcr rule in
        /// VerifyAndDeployAsync only sees ucrtIsNeeded if ucrt came earlier in this order.
        /// </summary>
        private async Task DeployDependenciesAsync(CancellationToken ct)
        {
            foreach (var dep in this.mainPackage.Deps)
            {
                string depProductCode = dep.Key;
                var depVersion = dep.Value;
                // Vérification de l'état d'avancement de la dépendance
                await VerifyAndDeployAsync(depProductCode, DisplayName(depProductCode), depVersion, ct);
            }
        }

        /// <summary>
        /// Compares the installed version with neededVersion and deploys only when needed. Any
        /// product that is skipped, and ucrt when elevated, still advances currentPhase by 2 so the
        /// phase count stays aligned with PhasesCount.
        /// </summary>
        private async Task VerifyAndDeployAsync(string productCode, string productName, SamVer neededVersion, CancellationToken ct)
        {
            Log.Information("[" + productName + "] Searching installed version");
            // Passage 1: on vérifie que la version n'est pas déjà installée machine.
            string installedVersionStr = AlreadyInstalled.InstalledVersion(productCode, Architecture, this.installingApp.ShortcutFilename);
            // Deploys when the product is missing or too old, or, as an exception, for vcr in an
            // elevated run after ucrt was flagged as needed, even if vcr itself is up to date.
            if (!IsAlreadyInstalled(productCode, productName, installedVersionStr, neededVersion) ||
                // Dans le cas exceptionnel où il est demandé une installation de vcr, que
                // l'on avait prévu d'installer l'UCRT et que ce dernier était absent, on
                // provoque une nouvelle installation de la vcr pour provoquer la réinstallation de
                // l'UCRT, même si la version de la vcr est supérieur a celle qu'on connaissait
                // jusqu'à présent.
                (productCode == "vcr"
                    && this.ucrtIsNeeded
                    && this.options.IsRunningElevated)
                )
            {
                // Dans le cas particulier où on a besoin d'installer l'ucrt, on passe simplement
                // notre chemin car il sera installé via la vcr.
                if (productCode == "ucrt" && this.options.IsRunningElevated)
                {
                    ucrtIsNeeded = true;
                    // Writes the backing field directly, so TotalPercent is refreshed only at the
                    // next CurrentPhase assignment.
                    currentPhase += 2;
                }
                else
                {
                    await DeployAsync(productCode, productName, neededVersion, ct);
                }

            }
            else
            {
                Log.Information("[" + productName + "] Version " + installedVersionStr + " is already installed");
                currentPhase += 2;
            }
        }

        /// <summary>
        /// In user mode, net, vcr and ucrt are requested with AvoidInstaller set, so the download
        /// locator is asked for a format that needs no elevated installer.
        /// </summary>
        private async Task DeployAsync(string productCode, string productName, SamVer neededVersion, CancellationToken ct)
        {
            // En mode user, on évite l'exe pour effectuer une installation silencieuse sans demande d'élévation à l'utilisateur.
            var avoidInstaller = !this.options.IsRunningElevated
                && (productCode == "net" || productCode == "vcr" || productCode == "ucrt");
            try
            {
                await DownloadAndDeployAsync(productCode, productName, neededVersion, avoidInstaller, ct);
            }
            catch (Exception ex)
            {
                // DownloadAndDeployAsync has usually already counted the download phase, so one
                // phase is taken back, never going below 0, before a retry or rethrow.
                if (CurrentPhase > 0)
                {
                    CurrentPhase--;
                }
                Log.Error(ex, $"[{productName}] Version {neededVersion} install failed");
                // Si le téléchargement du zip a échoué alors, et seulement alors, on le rejoue avec l'exe.
                if (!options.IsRunningElevated && productCode == "qs" && !avoidInstaller)
                {
                    await DownloadAndDeployAsync(productCode, productName, neededVersion, true, ct);
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Advances CurrentPhase once after the download and once more inside DeployFileAsync,
        /// which gives the two phases reserved per package. A null neededVersion leaves
        /// Download.Version null.
        /// </summary>
        private async Task DownloadAndDeployAsync(string productCode, string productName, SamVer neededVersion, bool avoidinstaller, CancellationToken ct)
        {
            Log.Information($"[{productName}] Locating and downloading version >= {neededVersion} using avoidInstaller == {avoidinstaller}");
            CurrentPhaseIsUndeterminated = false;
            Download download = new Download()
            {
                ProductCode = productCode,
                Version = neededVersion?.ToString(true),
                Architecture = Architecture,
                Platform = PlatformType.Desktop,
                Language = this.currentCulture,
                Os = this.Os,
                AvoidInstaller = avoidinstaller
            };
            Log.Information($"Downloading {download}");
            // Uses this.cts.Token rather than the ct parameter for both locating and downloading.
            string tempDownloadPath = await LocateAndDownloadAsync(download, this.cts.Token);
            CurrentPhase++;
            // A missing file raises InvalidOperationException, which DeployAsync catches to decide
            // between a retry and a rethrow.
            if (!System.IO.File.Exists(tempDownloadPath))
            {
                throw new InvalidOperationException($"'{tempDownloadPath}' download failed");
            }
            // Deployment has no measurable progress, so the step bar is switched to indeterminate
            // until the next download resets it.
            CurrentPhaseIsUndeterminated = true;
            await DeployFileAsync(productCode, productName, tempDownloadPath, neededVersion, ct);
        }

        /// <summary>
        /// Removes the user-profile install only for product codes "qs" and "qsbs", reporting 25,
        /// 50 and 75 percent along the way. Any other code goes straight to 100 percent and exits.
        /// </summary>
        private void Uninstall()
        {
            this.view.TotalPercent = 0;
            if (this.installingApp.ProductCode == "qs" || this.installingApp.ProductCode == "qsbs")
            {
                this.view.UserMessage = $"{DisplayName("qs")} : {Languages.Uninstalling}...";
                string installdir = AppPaths.UserQsProgramDir;
                Cleaning.RemoveUserInstallExceptFolder(installdir, this.installingApp.ExeFilename, this.installingApp.ShortcutFilename);
                this.view.TotalPercent = 25;

                this.view.UserMessage = $"{DisplayName("net")} : {Languages.Uninstalling}...";
                Cleaning.RemoveUserDotnet();
                this.view.TotalPercent = 50;

                this.view.UserMessage = $"{Languages.Uninstalling}...";
                Cleaning.RemoveUserRegistryEntries(this.installingApp.ProductName);
                this.view.TotalPercent = 75;

                // The install folder is removed last, after the program files, the user dotnet
                // copy and the registry entries have been cleaned.
                Cleaning.RemoveUserInstallFolder(installdir);
            }
            this.view.TotalPercent = 100;
            // Not awaited: the method returns at once, and a continuation ends the process about
            // 500 ms later.
            Task.Delay(500).ContinueWith(t => Environment.Exit(0));
        }

        /// <summary>
        /// Treats a blank installed version as not installed. A null neededVersion accepts any
        /// installed version. Otherwise the installed version must be at least neededVersion: for
        /// example, installed "2.1.0" against needed 2.0 returns true, and installed "1.9" returns
        /// false.
        /// </summary>
        private bool IsAlreadyInstalled(string productCode, string productName, string installedVersionStr, SamVer neededVersion)
        {
            bool installed = !string.IsNullOrWhiteSpace(installedVersionStr);
            Log.Information("[" + productName + "] Installed version : '" + installedVersionStr + "'");
            if (installed)
            {
                if (neededVersion is null)
                {
                    // pas de préférence de version, on prend la plus récente
                    return true;
                }
                else if (new SamVer(installedVersionStr, true) >= neededVersion)
                {
                    // La version est déja installé, ou une version plus récente l'est.
                    Log.Information("[" + productName + "] No need to download/install " + productCode);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Picks the deployment method from the text after the last dot, lowercased:
        /// "C:\Temp\tmp1A2B.ZIP" gives "zip". Other extensions match no case and fall through to
        /// the completion steps, which set StepPercent to 100 and advance the phase.
        /// </summary>
        private async Task DeployFileAsync(string productCode, string productName, string fileToDeploy, SamVer neededVersion, CancellationToken token)
        {
            this.view.UserMessage = "[" + DisplayName(productCode) + "] " + Languages.Deploying + "...";
            this.view.StepPercent = 1;
            var deployer = new Deployer();
            string fileFormat = fileToDeploy.Substring(fileToDeploy.LastIndexOf('.') + 1).ToLower();
            Log.Information("[" + productName + "] Deploying format '" + fileFormat + "'");
            switch (fileFormat)
            {
                case "msi":
                case "exe":
                    {
                        await deployer.DeployInstallerAsync(fileToDeploy, options, productCode, token);
                        break;
                    }
                case "zip":
                    {
                        // A null neededVersion is recorded as "1.0" when the app is registered.
                        await deployer.DeployZipAsync(productCode, this.installingApp, this.options.IsRunningElevated, fileToDeploy, neededVersion?.ToString() ?? "1.0", token);
                        break;
                    }
                case "ps1":
                    {
                        await deployer.DeployPowershellAsync(productCode, fileToDeploy);
                        // Cela signifie que cette installation change sur le path de l'utilisateur, veillons à ce que les installations suivantes utilisent le bon PATH
                        if (!this.options.IsRunningElevated && productCode == "net")
                        {
                            string dotnetuserdir = Dotnet.GetUserDir();
                            updatedEnvVar["DOTNET_ROOT"] = dotnetuserdir;
                            updatedEnvVar["Path"] = Environment.GetEnvironmentVariable("Path", EnvironmentVariableTarget.User) + ";" + dotnetuserdir;
                        }
                        break;
                    }
            }

            this.view.StepPercent = 100;
            Log.Information("[" + productName + "] Deployment succeeded");
            this.CurrentPhase++;
        }

        /// <summary>
        /// Updates the percentage.
        /// </summary>
        private void UpdatePercentage(int somePercentsMore = 0)
        {
            this.view.TotalPercent = Convert.ToUInt32(
                globalProgressMargin +
                ((this.CurrentPhase) * this.phaseLength) +
                somePercentsMore);
        }

        /// <summary>
        /// Locating can replace the Download description, including its Format, and the updated
        /// copy decides the temp file's extension. It returns the path of the downloaded file.
        /// </summary>
        private async Task<string> LocateAndDownloadAsync(Download download, CancellationToken token)
        {
            this.view.UserMessage = "[" + DisplayName(download.ProductCode) + "] " + Languages.Locating + "...";
            Log.Information(download.ToString());
            using (Downloader downloader = new Downloader(download))
            {
                // Progress arrives as a byte from 0 to 100 and is scaled into the current phase's
                // slice. At 60 percent with phaseLength 10, 6 points are added.
                downloader.DownloadProgress += (progress) =>
                {
                    this.view.StepPercent = progress;
                    this.UpdatePercentage(progress * this.phaseLength / 100);
                };
                await downloader.LocateAsync(token);
                download = downloader.Download;
                this.view.UserMessage = "[" + DisplayName(download.ProductCode) + "] " + Languages.Downloading + "...";
                Log.Information(download.ToString());
                // GetTempFileName creates an empty ".tmp" file. Its name is reused with the
                // download's format, so "tmp1A2B.tmp" becomes "tmp1A2B.zip", and the empty
                // original is deleted, with only a warning if that fails.
                string temp = System.IO.Path.GetTempFileName();
                var tempFilename = System.IO.Path.ChangeExtension(temp, download.Format);

                // Cela permet d'assurer que l'extension du fichier temporaire, pour pouvoir exécuter le programme ensuite
                try
                {
                    System.IO.File.Delete(temp);
                }
                catch
                {
                    Log.Warning("Failed to purge temp file '" + temp + "'");
                }

                await downloader.DownloadAsync(tempFilename, this.cts.Token);
                return tempFilename;
            }
        }
    }

    /// <summary>
    /// Turns a downloaded file into an installation. timeout bounds both the external installers
    /// and the CancellationTokenSource instances created here.
    /// </summary>
    internal class Deployer
    {
        static readonly TimeSpan timeout = TimeSpan.FromMinutes(5);

        public Deployer()
        {
        }

        /// <summary>
        /// The extension check ignores case. A file that is neither .msi nor .exe is only logged as
        /// an error and the method returns without throwing, so the caller treats the deployment as
        /// done.
        /// </summary>
        internal async Task DeployInstallerAsync(string fileToDeploy, BsOptions options, string productCode, CancellationToken token)
        {
            Task<int> installTask;

            if (fileToDeploy.EndsWith(".msi", StringComparison.OrdinalIgnoreCase))
            {
                Log.Information("Starting MSI installer for '{fileToDeploy}'", fileToDeploy);
                installTask = MsiLauncher.StartAndWaitAsync(productCode, fileToDeploy, options, timeout);
            }
            else if (fileToDeploy.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                // Installation silencieuse - EXE
                installTask = CleanReinstall(fileToDeploy, options, productCode);
            }
            else
            {
                Log.Error("Expected installer with .msi or .exe extension ({fileToDeploy})");
                return;
            }

            // Exécuter avec surveillance des signaux d'arrêt
            await ExecuteWithTimeoutAsync(installTask, token, timeout);
        }

        /// <summary>
        /// Runs the EXE with "/uninstall" plus the option arguments first, and continues to install
        /// even if that uninstall throws. The returned value is the exit code of the install run
        /// alone.
        /// </summary>
        private static async Task<int> CleanReinstall(string fileToDeploy, BsOptions options, string productCode)
        {
            string args = options.ToArgsString(productCode, true);
            try
            {
                // 1. Désinstallation propre dans le profil utilisateur actuel via /uninstall
                var uninstallInfo = Launcher.PrepareExeInstall(fileToDeploy, "/uninstall " + args);
                Log.Information("Uninstalling EXE for '{fileToDeploy}' with arguments '{args}'", fileToDeploy, args ?? string.Empty);
                _ = await ExeLauncher.StartAndWaitAsync(uninstallInfo);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Failed to uninstall '{fileToDeploy}' before clean reinstall. Continuing with installation.", fileToDeploy);
            }
            // 2. Réinstallation propre dans le profil utilisateur actuel
            var installInfo = Launcher.PrepareExeInstall(fileToDeploy, args);
            Log.Information("Installing EXE for '{fileToDeploy}' with arguments '{args}'", fileToDeploy, args ?? string.Empty);
            return await ExeLauncher.StartAndWaitAsync(installInfo);
        }



        /// <summary>
        /// Races the install against a timeout and against the token. Task.Delay(-1, token) never
        /// completes on its own, so it only wins when the token is cancelled. When the timeout or
        /// cancellation wins, installTask is not awaited here.
        /// </summary>
        internal async Task ExecuteWithTimeoutAsync(Task<int> installTask, CancellationToken token, TimeSpan timeout)
        {
            var stopwatch = Stopwatch.StartNew();
            var timeoutTask = Task.Delay(timeout);
            var cancellationTask = Task.Delay(-1, token); // Surveillance pour annulation

            try
            {
                var completedTask = await Task.WhenAny(installTask, timeoutTask, cancellationTask);

                if (completedTask == cancellationTask)
                {
                    throw new OperationCanceledException("Deployment was cancelled", token);
                }

                if (completedTask == timeoutTask)
                {
                    throw new TimeoutException($"Deployment timed out after {timeout.TotalSeconds}s");
                }

                // Awaiting the finished task rethrows its exception if it faulted. Exit code 0
                // passes, -1 passes with a warning, and any other code throws.
                int exitCode = await installTask; // Recupère le résultat de la tâche
                if (exitCode != 0 && exitCode != -1) // On permet -1 pour les cas d'installation avec redémarrage
                {
                    throw new InvalidOperationException($"Deployment failed with error code #{exitCode}");
                }
                else if (exitCode == -1)
                {
                    Log.Warning($"L'installation MSI s'est terminée avec un code de retour indéterminé (-1). L'installation peut avoir réussi.");
                }

                Log.Information("Deployment task completed in {ElapsedMs}ms", stopwatch.ElapsedMilliseconds);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (TimeoutException)
            {
                throw;
            }
        }

        /// <summary>
        /// Requires a non-blank UserProfileInstallDir. "qs" gets a full app install with shortcuts
        /// and registration, while "vcr" and "ucrt" are only extracted into that same directory.
        /// Any other code throws NotImplementedException.
        /// </summary>
        internal async Task DeployZipAsync(string dependencyCode, InstallingApp installingApp, bool isRunningElevated, string fileToDeploy, string version, CancellationToken token)
        {
            if (installingApp.UserProfileInstallDir is null || string.IsNullOrWhiteSpace(installingApp.UserProfileInstallDir))
            {
                string msg = "Le dossier d'installation pour le format Zip dans le profil utilisateur n'est pas défini : '" + installingApp.UserProfileInstallDir + "'";
                Log.Error(msg);
                throw new InvalidOperationException(msg);
            }
            using var progressCte = new CancellationTokenSource(timeout);

            try
            {
                switch (dependencyCode)
                {
                    case "qs":
                        await InstallAppZipWithUninstall(installingApp.ProductName, installingApp.UserProfileInstallDir, fileToDeploy,
                            installingApp.ShortcutFilename, isRunningElevated, installingApp.ExeFilename, version, token);
                        break;
                    case "vcr":
                    case "ucrt":
                        await InstallZipDepToAppDirInstall(installingApp.UserProfileInstallDir, fileToDeploy, token);
                        break;
                    default:
                        throw new NotImplementedException("Not handled product code '" + dependencyCode + "'");
                }
            }
            finally
            {
                progressCte.Cancel();
            }
        }


        private Task InstallZipDepToAppDirInstall(string appTargetDir, string fileToDeploy, CancellationToken token)
        {
            return ExtractZipWithOverwrite(fileToDeploy, appTargetDir, token);
        }

        /// <summary>
        /// With a debugger attached, this only waits two seconds. Otherwise it stops running copies
        /// of the exe so their files can be overwritten, extracts, and creates desktop and
        /// Start-menu shortcuts unless cancelled.
        /// </summary>
        private async Task InstallAppZipWithUninstall(string appProductname, string appTargetDir, string fileToDeploy, string shortcutFilename, bool isUserAdmin, string exeFilename, string version, CancellationToken token)
        {

            if (Debugger.IsAttached)
            {
                Log.Debug("Fake zip deployment do '" + appTargetDir + "' is 'done'");
                await Task.Delay(2000);
                return;
            }
            Directory.CreateDirectory(appTargetDir);
            try
            {
                // Kill agent if it's running
                var exeFullPath = System.IO.Path.Combine(appTargetDir, exeFilename);
                Cleaning.KillAll(exeFullPath, exeFilename);
                if (token.IsCancellationRequested)
                {
                    return;
                }
                await ExtractZipWithOverwrite(fileToDeploy, appTargetDir, token);
                if (!token.IsCancellationRequested)
                {
                    Shortcuts.Create(exeFullPath, Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), shortcutFilename);
                    Shortcuts.Create(exeFullPath, AppPaths.UserStartMenuShortcutsDir, shortcutFilename);
                }
            }
            finally
            {
                // Runs even after a failure or cancellation. It copies the running bootstrapper
                // into the app directory and registers the app, under LocalMachine when
                // isUserAdmin is true and under CurrentUser otherwise.
                var myFullProgramPath = ProgramHelper.FullExecutablePath;
                var regListedInstallPath = Path.Combine(appTargetDir, Path.GetFileName(myFullProgramPath));
                File.Copy(myFullProgramPath, regListedInstallPath, true);
                var iconPath = Path.Combine(appTargetDir, AppPaths.IconName);
                InstallRegistry.RegisterInstalledApp(appProductname, appTargetDir, regListedInstallPath, iconPath, isUserAdmin ? Registry.LocalMachine : Registry.CurrentUser, version);
            }
        }

        /// <summary>
        /// Extracts every entry and overwrites existing files. Cancellation returns quietly between
        /// entries, leaving the earlier ones in place, and a debugger attached only simulates the
        /// work.
        /// </summary>
        private async Task ExtractZipWithOverwrite(string zipPath, string extractPath, CancellationToken token)
        {
            Log.Debug("Extracting '" + zipPath + "' to '" + extractPath + "'");
            if (Debugger.IsAttached)
            {
                Log.Debug("Fake zip deployment 'done'");
                await Task.Delay(2000);
                return;
            }
            string baseFullPath = Path.GetFullPath(string.IsNullOrEmpty(extractPath) ? "." : extractPath);
            // The trailing separator makes the prefix check exact: with base "C:\App\", an entry
            // resolving to "C:\AppOther\x.dll" does not match and raises IOException.
            if (!baseFullPath.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
            {
                baseFullPath += Path.DirectorySeparatorChar;
            }
            using (var archive = ZipFile.OpenRead(zipPath))
            {
                foreach (var entry in archive.Entries)
                {
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }
                    string destinationPath = Path.GetFullPath(Path.Combine(baseFullPath, entry.FullName));
                    if (!destinationPath.StartsWith(baseFullPath, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new IOException("Zip entry '" + entry.FullName + "' resolves outside of '" + extractPath + "'");
                    }
                    // Entries whose Name is empty are directory records in the archive and only
                    // create the folder. File entries also create their parent folder first.
                    if (string.IsNullOrEmpty(entry.Name))
                    {
                        Directory.CreateDirectory(destinationPath);
                    }
                    else
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(destinationPath));
                        entry.ExtractToFile(destinationPath, true);
                    }
                }
            }
        }

        /// <summary>
        /// Only the "net" product code has a script deployment. Any other code throws
        /// NotImplementedException.
        /// </summary>
        internal async Task DeployPowershellAsync(string productCode, string fileToDeploy)
        {
            using var progressCte = new CancellationTokenSource(timeout);
            try
            {
                if (productCode == "net")
                {
                    await ExecPowershell(fileToDeploy);
                }
                else
                {
                    throw new NotImplementedException("Powershell install not implemented for '" + productCode + "'");
                }
            }
            finally
            {
                progressCte.Cancel();
            }
        }

        /// <summary>
        /// Runs the script through powershell.exe with execution policy bypassed and no window, and
        /// waits synchronously for it to exit. A non-zero exit code throws
        /// InvalidOperationException.
        /// </summary>
        private async Task ExecPowershell(string fileToExec)
        {
            if (Debugger.IsAttached)
            {
                Log.Debug("Fake ps1 deployment 'done'");
                await Task.Delay(2000);
                return;
            }
            string args = "-ExecutionPolicy Bypass -File \"" + fileToExec + "\"";

            var psi = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = args,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            Log.Debug("Executing powershell : '" + psi.FileName + " " + args + "'");

            using var proc = Process.Start(psi);
            proc.WaitForExit();

            if (proc.ExitCode != 0)
            {
                throw new InvalidOperationException($"L'installation de .Net côté user a échoué avec le code de sortie {proc.ExitCode}.");
            }
        }
    }

    /// <summary>
    /// Implements IDownloader without doing any network work. LocateAsync completes at once,
    /// Download is never assigned, and DownloadAsync writes nothing to filePath.
    /// </summary>
    internal class FakeDownloader : IDownloader, IDisposable
    {
        internal event Action<byte> DownloadProgress;

        public Download Download => this.download;
        private Download download;
        private bool disposed;

        public uint BufferSize { get; set; }

        public Task LocateAsync(CancellationToken cancellationToken)
        {
            return Task.FromResult(0);
        }

        /// <summary>
        /// Raises DownloadProgress ten times, once every 500 ms, with 10, 20 and so on up to 100,
        /// so a full fake download takes about five seconds.
        /// </summary>
        public async Task DownloadAsync(string filePath, CancellationToken cancellationToken)
        {
            foreach (int tenpart in Enumerable.Range(1, 10))
            {
                await Task.Delay(500);
                this.DownloadProgress?.Invoke(Convert.ToByte(tenpart * 10));
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
        }

        /// <summary>
        /// Holds no resources; disposing only sets the flag, and the non-short-circuit &amp;
        /// evaluates both operands.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed & disposing)
            {
                this.disposed = true;
            }
        }
    }
}
