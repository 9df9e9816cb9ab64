/*
 * Deletes the desktop "IT Remote.lnk" shortcut, but only when its target path contains a folder
 * named purely by dot-separated numbers. RemoveOldDesktopShortcut reads the target through
 * Shortcuts.ReadShortcutTarget and passes it to ContainsVersionFolder. Every exception is caught
 * and logged, so a failure never reaches the caller.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace DaltaDor.Bootstrapper.Services
{
    public static class OldVersionsCleaner
    {
        public static void RemoveOldDesktopShortcut()
        {
            try
            {
                string shortcutPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "IT Remote.lnk");
                if (File.Exists(shortcutPath))
                {
                    // Read shortcut target using WSHShell
                    string target = Shortcuts.ReadShortcutTarget(shortcutPath);

                    // A null or empty target keeps the shortcut, because there is nothing to check
                    // for a version folder.
                    if (!string.IsNullOrEmpty(target) && ContainsVersionFolder(target))
                    {
                        File.Delete(shortcutPath);
                        Log.Information($"Shortcut removed: {shortcutPath} (target: {target})");
                    }
                    else
                    {
                        Log.Information($"Shortcut not removed - no version folder found in path: {target}");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "While removing shortcut");
            }
        }

        /// <summary>
        /// The literal, case-sensitive text "preview" is stripped from the whole path first, so
        /// each segment is judged only on what remains.
        /// </summary>
        private static bool ContainsVersionFolder(string path)
        {
            if (string.IsNullOrEmpty(path))
                return false;
            // Workaround to not detect preview as a version folder
            path = path.Replace("preview", string.Empty);

            // Match folders like "2.18.0.9" or "3.1.0" but not "DaltaDor" or "Users"
            Regex versionPattern = new Regex(@"^\d+(\.\d+)+$");
            string[] parts = path.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

            foreach (string part in parts)
            {
                if (versionPattern.IsMatch(part))
                {
                    Log.Debug($"Version folder found: {part}");
                    return true;
                }
            }
            return false;
        }
    }
}
