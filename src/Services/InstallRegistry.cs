/*
 * Writes an app's Add/Remove Programs entry under the given hive. AlreadyInstalled reads its
 * DisplayName and DisplayVersion, and Cleaning deletes the same key path.
 */
using Microsoft.Win32;

namespace DaltaDor.Bootstrapper.Services
{
    static class InstallRegistry
    {
        /// <summary>
        /// The trailing backslash lets callers append an entry name directly.
        /// </summary>
        internal const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";

        /// <summary>
        /// Writes the Add/Remove Programs entry of an app, whose uninstall command runs the copied
        /// bootstrapper with the uninstall switch.
        /// </summary>
        internal static void RegisterInstalledApp(string name, string installDir, string uninstallExePath, string iconPath, RegistryKey hive, string version)
        {
            // CreateSubKey also opens an existing entry, whose values are then overwritten.
            using (var key = hive.CreateSubKey(UninstallKey + name))
            {
                key.SetValue("DisplayName", name);
                // A null version is stored as empty text, which Highest skips when reading.
                key.SetValue("DisplayVersion", version ?? string.Empty);
                key.SetValue("Publisher", AppPaths.Manufacturer);
                key.SetValue("InstallLocation", installDir);
                key.SetValue("DisplayIcon", iconPath);
                // The path is quoted so a folder with spaces stays one argument.
                key.SetValue("UninstallString", "\"" + uninstallExePath + "\" /uninstall");
            }
            Log.Information("Registered '{Name}' version {Version} in {Hive}", name, version, hive.Name);
        }
    }
}
