/*
 * Looks up the installed version string of a product by its code. Each code has its own places to
 * look: dll file versions, registry values, Add/Remove Programs entries or .NET runtime folders.
 * Where several places may hold a version, Highest parses every candidate leniently with SamVer
 * and returns the greatest as its raw text, not reformatted. Unknown codes are logged and give
 * null.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using DaltaDor.Models;
using Microsoft.Win32;
using Architecture = DaltaDor.Models.Enumerations.Architecture;

namespace DaltaDor.Bootstrapper.Services
{
    /// <summary>
    /// Finds the installed version of a product where its deployments put it; null or empty when
    /// it is absent.
    /// </summary>
    static class AlreadyInstalled
    {
        /// <summary>
        /// Relative path under a dotnet root. Each subfolder name there is a runtime version.
        /// </summary>
        private const string netRuntime = @"shared\Microsoft.NETCore.App";

        /// <param name="shortcutFilename">Start-menu shortcut of the app being installed, whose folder
        /// also holds the runtime files that the zip deployments of "vcr" and "ucrt" put there.</param>
        internal static string InstalledVersion(string productCode, Architecture architecture, string shortcutFilename)
        {
            // Architecture.X64 becomes "x64". The same text forms the VC runtime registry key name
            // and is matched as "(x64)" in uninstall display names.
            string arch = architecture.ToString().ToLowerInvariant();
            string appDir = Shortcuts.GetInstalledDir(shortcutFilename, false);
            switch (productCode)
            {
                case "qs":
                    // The per-user location is used: not machine-wide and no install folder given.
                    return AppInstalledVersion(productCode, shortcutFilename, "itrwqs.dll", false, null);
                case "ag":
                    // Any uninstall entry whose display name starts with the manufacturer and
                    // contains "agent", in any case, counts.
                    return UninstallEntryVersion(name => name.StartsWith(AppPaths.Manufacturer, StringComparison.OrdinalIgnoreCase)
                        && name.IndexOf("agent", StringComparison.OrdinalIgnoreCase) >= 0);
                case "vcr":
                    // The greatest of four sources wins, returned as found. A dll "14.38.33130.0"
                    // and a registry "v14.40.33810.00" yield "v14.40.33810.00".
                    return Highest(
                        FileVersion(appDir, "vcruntime140.dll"),
                        FileVersion(Path.Combine(AppPaths.UserProgramBase, AppPaths.UserVcrFolder), "vcruntime140.dll"),
                        Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\" + arch, "Version", null) as string,
                        UninstallEntryVersion(name => name.Contains("Visual C++") && name.Contains("Redistributable") && name.Contains("(" + arch + ")")));
                case "ucrt":
                    // The copy beside the app and the system copy are both considered.
                    return Highest(FileVersion(appDir, "ucrtbase.dll"), FileVersion(Environment.SystemDirectory, "ucrtbase.dll"));
                case "net":
                    // Both the per-user .NET folder and the machine-wide one under Program Files
                    // are searched.
                    return Highest(
                        RuntimeVersion(Dotnet.GetUserDir()),
                        RuntimeVersion(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "dotnet")));
                default:
                    Log.Warning("No installed version lookup for '{ProductCode}'", productCode);
                    return null;
            }
        }

        /// <summary>
        /// The file version of the app's dll, in the folder of its Start-menu shortcut (all users' or
        /// the current user's), or in <paramref name="installDir"/> when that is given.
        /// </summary>
        internal static string AppInstalledVersion(string productCode, string shortcutFilename, string dllFilename, bool machineWide, string installDir)
        {
            // An explicit install folder takes precedence. Otherwise, machine-wide mode treats the
            // shortcut lookup's result as a full path, so FileVersion gets a null folder.
            // Otherwise the user's shortcut folder is used.
            string version = installDir != null ? FileVersion(installDir, dllFilename)
                : machineWide ? FileVersion(null, Shortcuts.GetInstalledFile(shortcutFilename, dllFilename))
                : FileVersion(Shortcuts.GetInstalledDir(shortcutFilename, false), dllFilename);
            Log.Information("[{ProductCode}] '{Dll}' version : '{Version}'", productCode, dllFilename, version);
            return version;
        }

        private static string FileVersion(string dir, string filename)
        {
            // A null folder means filename is already a full path.
            string path = dir == null ? filename : Path.Combine(dir, filename);
            // A missing file gives null, which Highest skips.
            return File.Exists(path) ? FileVersionInfo.GetVersionInfo(path).FileVersion : null;
        }

        private static string RuntimeVersion(string dotnetDir)
        {
            string runtimes = Path.Combine(dotnetDir, netRuntime);
            // Subfolder names such as "6.0.36" and "8.0.11" give "8.0.11". Names that are not
            // versions are dropped by Highest.
            return Directory.Exists(runtimes) ? Highest(Directory.GetDirectories(runtimes).Select(Path.GetFileName).ToArray()) : null;
        }

        /// <summary>
        /// Entries from the current user's and the machine's uninstall keys are pooled. A missing
        /// key adds nothing. An entry without a string DisplayName, or one that isProduct rejects,
        /// yields null.
        /// </summary>
        private static string UninstallEntryVersion(Func<string, bool> isProduct)
        {
            var versions = new[] { Registry.CurrentUser, Registry.LocalMachine }.SelectMany(hive =>
            {
                using (var uninstall = hive.OpenSubKey(InstallRegistry.UninstallKey))
                {
                    // ToArray runs the lazy Select while the uninstall key is still open. Without
                    // it, the subkeys would be read after the using block disposed the key.
                    return uninstall == null ? new string[0] : uninstall.GetSubKeyNames().Select(name =>
                    {
                        using (var entry = uninstall.OpenSubKey(name))
                        {
                            return entry?.GetValue("DisplayName") is string displayName && isProduct(displayName)
                                ? entry.GetValue("DisplayVersion") as string
                                : null;
                        }
                    }).ToArray();
                }
            });
            return Highest(versions.ToArray());
        }

        /// <summary>
        /// The highest of the versions found, those that don't read as versions left aside.
        /// </summary>
        private static string Highest(params string[] versions)
        {
            // Both the parsed value, for comparing, and the raw text, for returning, are kept.
            // With no usable input the result is null.
            SamVer highest = null;
            string found = null;
            foreach (var version in versions.Where(v => !string.IsNullOrWhiteSpace(v)))
            {
                try
                {
                    var parsed = new SamVer(version, true);
                    // Only a strictly greater version replaces the current one, so for equal
                    // versions such as "8.0" and "8.0.0" the first seen is returned.
                    if (highest == null || parsed > highest)
                    {
                        highest = parsed;
                        found = version;
                    }
                }
                catch (FormatException)
                {
                    // Unparsable strings are logged at debug level and skipped, not thrown.
                    Log.Debug("'{Version}' is not a version", version);
                }
            }
            return found;
        }
    }
}
