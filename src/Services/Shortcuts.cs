/*
 * Creates, locates, reads and deletes Windows .lnk shortcuts through the Windows Script Host COM
 * shell. Create sets a shortcut's working directory to its target's folder. GetInstalledDir later
 * reads that working directory back from the machine-wide Start Menu shortcut to find the install
 * folder, so the two must stay consistent. ReadShortcutTarget returns a shortcut's target,
 * rewritten to the 64-bit Program Files folder when a 32-bit process on a 64-bit OS finds that the
 * rewritten file exists.
 */
using System;
using System.IO;
using IWshRuntimeLibrary;

namespace DaltaDor.Bootstrapper.Services
{
    static class Shortcuts
    {
        internal static void Create(string targetPath, string shortcutDirectory, string shortcutFilename)
        {
            string fullpath = Path.Combine(shortcutDirectory, shortcutFilename);

            WshShell shell = new WshShell();
            IWshShortcut shortcut = (IWshShortcut)shell.CreateShortcut(fullpath);

            // For a target of C:\Apps\run.exe, the working directory becomes C:\Apps and the icon
            // becomes C:\Apps combined with AppPaths.IconName.
            string targetDirectory = Path.GetDirectoryName(targetPath);
            shortcut.TargetPath = targetPath;
            shortcut.WorkingDirectory = targetDirectory;
            // The icon is taken from the target's own folder, so daltador.ico must ship beside the
            // executable.
            shortcut.IconLocation = Path.Combine(targetDirectory, AppPaths.IconName);

            shortcut.Save();
        }

        /// <summary>
        /// Yields just filename, a relative path, when no machine-wide shortcut exists.
        /// </summary>
        internal static string GetInstalledFile(string shortcutFilename, string filename)
        {
            string shortcutDir = GetInstalledDir(shortcutFilename, machineWide: true);

            // A null directory becomes empty, so Path.Combine returns filename unchanged instead
            // of throwing on null.
            return Path.Combine(shortcutDir ?? string.Empty, filename);
        }

        internal static string GetInstalledDir(string shortcutFilename, bool machineWide)
        {
            string fullpath = GetShortcutFullPath(shortcutFilename, machineWide);

            // GetShortcutFullPath already returns null for a missing file, and File.Exists(null)
            // is false, so a missing shortcut falls through to null.
            if (File.Exists(fullpath))
            {
                return ResolveExeInstallDir(fullpath);
            }

            return null;
        }

        internal static string GetShortcutFullPath(string shortcutFilename, bool machineWide)
        {
            string fullpath;

            if (machineWide)
            {
                fullpath = Path.Combine(AppPaths.MachineStartMenuShortcutsDir, shortcutFilename);
            }
            else
            {
                fullpath = Path.Combine(AppPaths.UserStartMenuShortcutsDir, shortcutFilename);
            }

            // Every lookup is logged, misses included, so the log shows each searched location.
            Log.Information("Checking full path '{ShortcutFullPath}' (machineWide = {machineWide})", fullpath, machineWide);
            if (File.Exists(fullpath))
            {
                return fullpath;
            }

            return null;
        }
        
        public static string ReadShortcutTarget(string shortcutPath)
        {
            // A missing file throws here rather than returning null as the lookup methods do.
            if (!File.Exists(shortcutPath))
            {
                throw new FileNotFoundException("Shortcut not found", shortcutPath);
            }
            WshShell shell = new WshShell();
            try
            {
                // The nested finally blocks release the shortcut and then the shell COM object,
                // even if reading the target throws.
                IWshShortcut shortcut = (IWshShortcut)shell.CreateShortcut(shortcutPath);
                try
                {
                    return FixFileSystemRedirection(shortcut.TargetPath);
                }
                finally
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(shortcut);
                }
            }
            finally
            {
                System.Runtime.InteropServices.Marshal.ReleaseComObject(shell);
            }
        }

        private static string FixFileSystemRedirection(string path)
        {
            if (string.IsNullOrEmpty(path))
                return path;
                
            Log.Information("Is64BitOperatingSystem = {x64os} | Is64BitProcess = {x64process}", 
                Environment.Is64BitOperatingSystem, Environment.Is64BitProcess);

            // The rewrite runs only for a 32-bit process on a 64-bit OS, and only when both
            // environment variables are set.
            if (Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess)
            {
                // Normalize paths for comparison
                var programFilesX86 = Environment.GetEnvironmentVariable("ProgramFiles(x86)")?.ToLower();
                var programW6432 = Environment.GetEnvironmentVariable("ProgramW6432")?.ToLower();
                
                if (!string.IsNullOrEmpty(programFilesX86) && !string.IsNullOrEmpty(programW6432))
                {
                    // The whole path is lowercased so the replacement matches regardless of case.
                    // A corrected result is therefore lowercase, e.g. C:\Program Files
                    // (x86)\DaltaDor\run.exe becomes c:\program files\daltador\run.exe.
                    var normalizedPath = path.ToLower();
                    
                    // Replace Program Files (x86) with Program Files
                    var correctedPath = normalizedPath.Replace(programFilesX86, programW6432);

                    // If the corrected file does not exist, the original path is returned with its
                    // casing intact.
                    if (File.Exists(correctedPath))
                    {
                        Log.Information("Corrected path from {Original} to {Corrected}", path, correctedPath);
                        return correctedPath;
                    }
                }
            }
            return path;
        }

        private static string ResolveExeInstallDir(string shortcutPath)
        {
            WshShell shell = new WshShell();
            IWshShortcut shortcut = (IWshShortcut)shell.CreateShortcut(shortcutPath);

            // Returns the stored working directory, which equals the target's folder only because
            // Create set it that way.
            return shortcut.WorkingDirectory;
        }

        internal static void Delete(string shortcutPath)
        {
            // Deleting a shortcut that is not there does nothing.
            if (File.Exists(shortcutPath))
            {
                File.Delete(shortcutPath);
            }
        }
    }
}
