/*
 * Runs a process and awaits its end without blocking a thread, through a task completed from the
 * Exited event.
 */
using System.Diagnostics;
using System.Threading.Tasks;

namespace DaltaDor.Bootstrapper.Services
{
    static class ExeLauncher
    {
        /// <summary>
        /// Starts the process and completes with its exit code once it has ended.
        /// </summary>
        internal static async Task<int> StartAndWaitAsync(ProcessStartInfo startInfo)
        {
            using (var process = new Process { StartInfo = startInfo, EnableRaisingEvents = true })
            {
                // Continuations run asynchronously, so the code after the await does not run
                // inside the Exited handler.
                var exited = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                process.Exited += (sender, args) => exited.TrySetResult(true);
                process.Start();
                // A process that has already ended needs no waiting for its event.
                if (!process.HasExited)
                {
                    await exited.Task;
                }
                // The parameterless wait also lets asynchronous output handling finish before the
                // exit code is read.
                process.WaitForExit();
                Log.Information("'{FileName}' exited with code {ExitCode}", startInfo.FileName, process.ExitCode);
                return process.ExitCode;
            }
        }
    }
}
