namespace DaltaDor.Bootstrapper.Services
{
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;

    public static class Launcher
    {
        /// <summary>
        /// Builds the start info without starting anything. A null args value becomes an empty
        /// string, so neither the log line nor Arguments ever holds null. With UseShellExecute
        /// false, exePath must name an executable, not a document or a URL.
        /// </summary>
        internal static ProcessStartInfo PrepareExeInstall(string exePath, string args)
        {
            string arguments = args ?? string.Empty;

            Log.Information("Preparing to execute:\n{command} {arguments}", exePath, arguments);

            return new ProcessStartInfo
            {
                Verb = string.Empty,
                UseShellExecute = false,
                FileName = exePath,
                Arguments = arguments,
            };
        }


        /// <summary>
        /// Launches the executable program the shortcut is pointing to.
        /// </summary>
        /// <param name="fullPathShortcut">Shortcut full path.</param>
        /// <param name="machineWide"><c>true</c> if, by default, the shortcut
        /// should be searched for in an all users context. 
        /// Otherwise, to be found <c>fullPathShortcut</c>
        /// must be adapted to contain a '\' followed by the a '%{someting}%' global environment variables.
        /// Typically for user scopes var is <code>%{User}%</code>
        /// </param>
        /// <param name="arguments">The arguments to use when starting the new program.
        /// If null or empty no argument will be added.</param>
        internal static void LaunchShortcut(
            string fullPathShortcut,
            bool machineWide,
            string arguments,
            IDictionary<string, string> updatedEnvVar)
        {
            // Throws FileNotFoundException before any process starts if the shortcut or its target
            // is missing.
            string launchFile = ReadExeFullPathFromShortcut(fullPathShortcut, machineWide);
            Log.Information("Executing : " + launchFile + " " + arguments);
            var startInfo = new ProcessStartInfo
            {
                FileName = launchFile,
                Arguments = arguments,
                UseShellExecute = false
            };

            // EnvironmentVariables may only be used with UseShellExecute false. Each entry
            // overrides any inherited variable with the same key. updatedEnvVar must not be null.
            foreach (var variable in updatedEnvVar)
            {
                Log.Information("Setting environment variable for launched process : {key}={value}", variable.Key, variable.Value);
                startInfo.EnvironmentVariables[variable.Key] = variable.Value;
            }

            // Disposing only releases the process handle. It neither waits for the child nor stops
            // it.
            using (var process = Process.Start(startInfo))
            {
                // Only for waiting... BUT, can not wait for the parent process to terminate.
                // => No more that way to handle restart and so the shortcut mesure...
            }
        }

        /// <summary>
        /// Resolves in two steps: first the shortcut file's own path, then the target it points to.
        /// A null path from the first step still throws FileNotFoundException, and the message ends
        /// without a path.
        /// </summary>
        static string ReadExeFullPathFromShortcut(string fullPathShortcut, bool machineWide)
        {
            string launchFile = Shortcuts.GetShortcutFullPath(fullPathShortcut, machineWide);

            // Check if the launched exe is a lnk. This can happen with 'Start Client With Admin Rights' shortcut on windows OS.
            if (launchFile == null || !File.Exists(launchFile))
            {
                throw new FileNotFoundException("Le fichier raccourci n'existe pas : " + launchFile);
            }

            launchFile = Shortcuts.ReadShortcutTarget(launchFile);

            if (!File.Exists(launchFile))
            {
                throw new FileNotFoundException("Le fichier cible du raccourci n'existe pas : " + launchFile);
            }
            return launchFile;
        }
    }
}
