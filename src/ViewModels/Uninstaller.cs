/*
 * Removes MSI products by upgrade code. GetProductCodesByUpgradeCode asks the native
 * MsiEnumRelatedProducts for one related product per index, UninstallMsiAsync passes each code to
 * MsiLauncher.Uninstall, and UninstallDeployingToolsAsync combines two fixed upgrade codes whose
 * wrappers log their own errors. TryUninstallDeployingToolsAsync adds a timeout on top and turns
 * every failure or cancellation into a log entry.
 */
namespace DaltaDor.Bootstrapper.ViewModels
{
    using Services;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Threading.Tasks;

    public static class Uninstaller
    {
        /// <summary>
        /// 0 and 259 are the Win32 codes ERROR_SUCCESS and ERROR_NO_MORE_ITEMS.
        /// </summary>
        const int success = 0;
        const int errorNoMoreItems = 259;

        [DllImport("msi.dll", CharSet = CharSet.Auto)]
        private static extern int MsiEnumRelatedProducts(
            [MarshalAs(UnmanagedType.LPTStr)] string lpUpgradeCode,
            int dwReserved,
            int iProductIndex,
            [Out] StringBuilder lpProductBuf);

        /// <summary>
        /// Uninstalls all products related to the specified upgrade code. Each GUID is attempted independently and best effort.
        /// </summary>
        /// <param name="upgradeCode">Upgrade code GUID</param>
        /// <param name="token">Cancellation token. Cancellation obtention stops the iteration over other guids</param>
        /// <returns>A task</returns>
        internal static async Task UninstallMsiAsync(Guid upgradeCode, System.Threading.CancellationToken token)
        {
            // ToList collects every product code first, so enumeration finishes, or throws, before
            // any uninstall changes the set of related products.
            foreach (var productCode in GetProductCodesByUpgradeCode(upgradeCode).ToList())
            {
                // Cancellation is checked only between products: an uninstall already running is
                // not interrupted, and the method returns without throwing.
                if (token.IsCancellationRequested)
                    return;
                MsiLauncher.Uninstall(productCode);
            }
        }

        #region Internal
        // Uninstall deploying tools like updater and deployer
        public static Task UninstallDeployingToolsAsync(System.Threading.CancellationToken ct)
        {
            return Task.WhenAll(
                UninstallUpdaterServiceAsync(ct),
                UninstallDeployerServiceAsync(ct));
        }

        public static async Task TryUninstallDeployingToolsAsync(TimeSpan timeout, System.Threading.CancellationToken ct)
        {
            // A zero or negative timeout is replaced by one minute.
            if (timeout <= TimeSpan.Zero)
            {
                timeout = TimeSpan.FromMinutes(1);
            }

            try
            {
                using (var timeoutCts = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    // The linked source is cancelled when the timeout elapses or when ct is
                    // cancelled, whichever happens first.
                    timeoutCts.CancelAfter(timeout);
                    var uninstallTask = Task.Run(() => UninstallDeployingToolsAsync(timeoutCts.Token));
                    // Task.Delay races the uninstall; if the delay finishes first, the method
                    // returns after a warning without waiting for the uninstall task.
                    var completedTask = await Task.WhenAny(uninstallTask, Task.Delay(timeout));

                    if (!ReferenceEquals(completedTask, uninstallTask))
                    {
                        Log.Warning("Cleanup of deploying tools timed out after {TimeoutSeconds}s", (int)timeout.TotalSeconds);
                        return;
                    }

                    // Awaiting the finished task surfaces its exceptions to the catch blocks
                    // below.
                    await uninstallTask;
                }
            }
            catch (System.OperationCanceledException) when (ct.IsCancellationRequested)
            {
                Log.Information("Cleanup of deploying tools canceled");
            }
            catch (System.OperationCanceledException)
            {
                Log.Warning("Cleanup of deploying tools canceled after timeout");
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Cleanup of deploying tools failed");
            }
        }

        // Don't pollute parent exception.
        // We just log it.
        static async Task UninstallUpdaterServiceAsync(System.Threading.CancellationToken ct)
        {
            try
            {
                // Errors are logged here and not rethrown, so Task.WhenAll in the caller completes
                // without a fault.
                await UninstallMsiAsync(Guid.Parse("2D7B08DC-2FA5-4CAE-9DF2-519B58DCF9F5"), ct);
            }
            catch (Exception e)
            {
                Log.Error(e, "While cleaning updater msi");
            }
        }

        static async Task UninstallDeployerServiceAsync(System.Threading.CancellationToken ct)
        {
            try
            {
                await UninstallMsiAsync(Guid.Parse("0292DEB9-3874-4C15-89E4-B033333866ED"), ct);
            }
            catch (Exception e)
            {
                Log.Error(e, "While cleaning deployer msi");
            }
        }
        #endregion

        static IEnumerable<Guid> GetProductCodesByUpgradeCode(Guid upgradeCode)
        {
            var ug = upgradeCode.ToString("B");
            // 39 characters hold a braced GUID (38) plus the terminating null.
            var sb = new StringBuilder(39);
            int index = 0;
            int returnCode;

            while (true)
            {
                sb.Clear();
                returnCode = MsiEnumRelatedProducts(ug, 0, index, sb);

                // Any non-zero code ends the loop, including 259 after the last product.
                if (returnCode != success)
                    break;

                // An empty or unparsable buffer is skipped, but the index still advances.
                if (Guid.TryParse(sb.ToString(), out var productCode) && productCode != Guid.Empty)
                    yield return productCode;

                index++;
            }

            // The iterator is lazy, so this exception is raised during enumeration, in the ToList
            // call of UninstallMsiAsync, before any product has been uninstalled.
            if (returnCode != errorNoMoreItems)
                throw new InvalidOperationException($"MsiEnumRelatedProducts a échoué avec le code {returnCode} (index={index}).");
        }
    }
}
