/*
 * Undoes a per-user install piece by piece: ending the app's processes, deleting shortcuts and the
 * install folder's contents, the user .NET folder and its environment entries, the Add/Remove
 * Programs entries, and the folder itself. The methods are independent of one another. File and
 * folder deletions go through Try, which catches only IO and access errors, so any other exception
 * still reaches the caller.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using Microsoft.Win32;

namespace DaltaDor.Bootstrapper.Services
{
    /// <summary>
    /// Removes what the per-user install left: running copies, files, shortcuts, the user .NET and
    /// the registry entries. Each step is best effort: a failure is logged and the next step runs.
    /// </summary>
    static class Cleaning
    {
        /// <summary>
        /// Ends every running process started from that executable.
        /// </summary>
        internal static void KillAll(string exeFullPath, string exeFilename)
        {
            // The process name has no extension: "app.exe" looks up "app". This can match
            // processes started from other folders, hence the path check below.
            foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exeFilename)))
            {
                using (process)
                {
                    try
                    {
                        // Reading MainModule can throw Win32Exception when access is denied, or
                        // InvalidOperationException once the process has ended. Both are logged
                        // and the loop goes on.
                        if (string.Equals(Path.GetFullPath(process.MainModule.FileName), Path.GetFullPath(exeFullPath), StringComparison.OrdinalIgnoreCase))
                        {
                            Log.Information("Ending '{ExeFullPath}' (process {Id})", exeFullPath, process.Id);
                            process.Kill();
                            // Waits up to five seconds so the process releases its files before
                            // deletion. A timeout returns without throwing.
                            process.WaitForExit(5000);
                        }
                    }
                    catch (Exception ex) when (ex is Win32Exception || ex is InvalidOperationException)
                    {
                        Log.Warning(ex, "Could not end process {Id}", process.Id);
                    }
                }
            }
        }

        /// <summary>
        /// Ends the app, deletes its shortcuts and everything inside its install folder, which stays.
        /// </summary>
        internal static void RemoveUserInstallExceptFolder(string dir, string exeFilename, string shortcutFilename)
        {
            // Processes are ended first so their open files inside dir do not block the deletions
            // below.
            KillAll(Path.Combine(dir, exeFilename), exeFilename);
            Shortcuts.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), shortcutFilename));
            Shortcuts.Delete(Path.Combine(AppPaths.UserStartMenuShortcutsDir, shortcutFilename));
            // Shortcuts are deleted even when the install folder is already gone.
            if (!Directory.Exists(dir))
            {
                return;
            }
            // Each entry is deleted separately, so one locked file does not stop the rest.
            foreach (var file in Directory.GetFiles(dir))
            {
                Try(() => File.Delete(file), file);
            }
            foreach (var folder in Directory.GetDirectories(dir))
            {
                Try(() => Directory.Delete(folder, true), folder);
            }
        }

        /// <summary>
        /// Deletes the user .NET folder and the user PATH and DOTNET_ROOT entries that point at it.
        /// </summary>
        internal static void RemoveUserDotnet()
        {
            string dir = Dotnet.GetUserDir();
            if (Directory.Exists(dir))
            {
                Try(() => Directory.Delete(dir, true), dir);
            }
            var target = EnvironmentVariableTarget.User;
            string path = Environment.GetEnvironmentVariable(AppPaths.PathVariableName, target);
            if (path != null)
            {
                // Only entries equal to the .NET folder, ignoring case and trailing slashes, are
                // dropped; the rest keep their order. "C:\a;C:\dn\;C:\b" with dir "C:\dn" becomes
                // "C:\a;C:\b". Empty segments are kept.
                var kept = path.Split(';').Where(p => !SamePath(p, dir));
                Environment.SetEnvironmentVariable(AppPaths.PathVariableName, string.Join(";", kept), target);
            }
            if (SamePath(Environment.GetEnvironmentVariable("DOTNET_ROOT", target), dir))
            {
                // Setting a variable to null deletes it from the user environment.
                Environment.SetEnvironmentVariable("DOTNET_ROOT", null, target);
            }
        }

        /// <summary>
        /// Deletes the app's Add/Remove Programs entry, per user and, where it may, per machine.
        /// </summary>
        internal static void RemoveUserRegistryEntries(string productName)
        {
            foreach (var hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
            {
                try
                {
                    // A missing entry is no error because of the false argument. Without rights to
                    // the machine hive, the deletion throws, and that exception is logged.
                    hive.DeleteSubKeyTree(InstallRegistry.UninstallKey + productName, false);
                }
                catch (Exception ex) when (ex is UnauthorizedAccessException || ex is SecurityException)
                {
                    Log.Warning(ex, "Could not remove '{ProductName}' from {Hive}", productName, hive.Name);
                }
            }
        }

        internal static void RemoveUserInstallFolder(string dir)
        {
            if (Directory.Exists(dir))
            {
                Try(() => Directory.Delete(dir, true), dir);
            }
        }

        private static bool SamePath(string path, string dir)
        {
            // A blank or null path never matches. The path is trimmed of spaces and trailing
            // slashes, dir only of trailing slashes, and the comparison ignores case.
            return !string.IsNullOrWhiteSpace(path)
                && string.Equals(path.Trim().TrimEnd('\\', '/'), dir.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Logs success only after the delete returns. IO and access errors are logged as warnings;
        /// other exceptions propagate.
        /// </summary>
        private static void Try(Action delete, string path)
        {
            try
            {
                delete();
                Log.Information("Removed '{Path}'", path);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Log.Warning(ex, "Could not remove '{Path}'", path);
            }
        }
    }
}
