/*
 * Runs Windows Installer operations in-process through WixToolset.Dtf: it installs an MSI package
 * with a fixed set of properties, removes a product by its product code, and reads a package's
 * ProductCode. StartAndWaitAsync checks the path, then on a thread-pool task either resolves a
 * product code and hands it to Uninstall, or builds the property string, silences the internal UI,
 * routes installer messages to an ExternalUIHandler, calls InstallProduct and waits on the
 * handler's completion signal up to the timeout. The internal UI level and the external handler
 * are Installer settings that stay set until reset, so each is put back in a finally block in
 * reverse order of setup. GetProductCodeFromMsi reads the Property table read-only and reports
 * every failure as null.
 */
namespace DaltaDor.Bootstrapper.Services
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using WixToolset.Dtf.WindowsInstaller;

    static class MsiLauncher
    {
        /// <summary>
        /// Start the installation of the given MSI package, or its uninstallation when requested by the options.
        /// The method doesn't seems to really await the end of the deployment. At least it seems to terminate before the deployed service does.
        /// </summary>
        /// <param name="packagePath">Package full path, or the product code of an uninstall.</param>
        /// <param name="options">Optional options. May contain company id and groups ids</param>
        /// <returns>Exit code. 0 for success, non-zero for failure.</returns>
        static internal async Task<int> StartAndWaitAsync(
            string productCode,
            string packagePath,
            Models.BsOptions options,
            TimeSpan timeout)
        {
            // A null, empty or whitespace path returns -1 before any file check, the same code the
            // caller gets for a missing package.
            if (string.IsNullOrWhiteSpace(packagePath))
            {
                Log.Error("MsiLauncher: empty package path");
                return -1;
            }

            string fullPackagePath = packagePath;
            // A relative path is made absolute only when it already names an existing file against
            // the current directory; any other value is kept as given, so a product-code string
            // passes through untouched.
            if (!Path.IsPathRooted(packagePath) && File.Exists(packagePath))
            {
                fullPackagePath = Path.GetFullPath(packagePath);
            }

            // Execution continues only if the file exists, or if this is an uninstall and the
            // string parses as a GUID; everything else returns -1. The productCode parameter plays
            // no part in this check.
            if (!File.Exists(fullPackagePath) && !(options != null && options.IsAnUninstall && Guid.TryParse(fullPackagePath, out _)))
            {
                Log.Error("MsiLauncher: MSI package not found: {Path}", fullPackagePath);
                return -1;
            }

            // Run in background
            try
            {
                // The lambda runs on the thread pool because InstallProduct and the completion
                // wait both block; its return value becomes the task's exit code.
                return await Task.Run(() =>
                {
                    try
                    {
                        // In an uninstall, a GUID string is used directly, and otherwise an
                        // existing file ending in ".msi" is opened to read its ProductCode; any
                        // other value ends with -1.
                        if (options != null && options.IsAnUninstall)
                        {
                            Guid? uninstallProductCode = null;
                            if (Guid.TryParse(fullPackagePath, out var parsedProductCode))
                            {
                                uninstallProductCode = parsedProductCode;
                            }
                            else if (File.Exists(fullPackagePath) && fullPackagePath.EndsWith(".msi", StringComparison.OrdinalIgnoreCase))
                            {
                                try
                                {
                                    // A failure to read the package is logged and treated the same
                                    // as finding no product code.
                                    uninstallProductCode = GetProductCodeFromMsi(fullPackagePath);
                                }
                                catch (Exception readEx)
                                {
                                    Log.Error(readEx, "MsiLauncher: Failed to read ProductCode from MSI '{Path}'", fullPackagePath);
                                    uninstallProductCode = null;
                                }
                            }

                            if (uninstallProductCode.HasValue)
                            {
                                // Uninstall logs and rethrows on failure, so an exception goes to
                                // the catch blocks below; reaching the return means removal was
                                // requested, and 0 is reported.
                                Uninstall(uninstallProductCode.Value);
                                return 0;
                            }

                            Log.Error("MsiLauncher: IsAnUninstall requested but no valid ProductCode could be determined from '{Path}'", fullPackagePath);
                            return -1;
                        }

                        // Remove unwanted properties from the command line easing any edition here. And avoid fails on msi launch.
                        string properties = "REBOOT=ReallySuppress MSIRMSHUTDOWN=2";

                        // With null options only the two base properties are sent. Example:
                        // productCode "ag", running elevated, a non-empty CompanyId and GroupsIds
                        // "g1" give "REBOOT=ReallySuppress MSIRMSHUTDOWN=2 ALLUSERS=0 CID=<guid>
                        // GID=g1"; the same call for "qs" leaves out ALLUSERS=0.
                        if (options != null)
                        {
                            // Force per-user scope for updater internal tools
                            if (productCode != "qs")
                            {
                                // ALLUSERS=0 is the standard Windows Installer property for a
                                // per-user installation; every productCode other than "qs", null
                                // included, receives it.
                                properties += " ALLUSERS=0";
                            }

                            // We want to pass company identifier only if running elevated.
                            // Unfortunately, using MSI as a client component, it doesn't seems to have the elevation rights.
                            if (options.IsRunningElevated)
                            {
                                // CID and GID are added only when both conditions hold: the
                                // process is elevated and the product code is "ag" or "qs".
                                if (productCode == "ag" || productCode == "qs")
                                {
                                    // Company identifier upgrade code for  'IT Remote Deployment Agent' or 'IT Remote Deployment Agent for Updater'
                                    if (options.CompanyId != null && options.CompanyId != Guid.Empty)
                                    {
                                        // The Guid is written in its default hyphenated form,
                                        // without braces.
                                        properties += string.Format(" CID={0}", options.CompanyId);
                                    }
                                    if (!string.IsNullOrWhiteSpace(options.GroupsIds))
                                    {
                                        // GroupsIds is appended exactly as given.
                                        properties += " GID=" + options.GroupsIds;
                                    }
                                }
                            }
                        }

                        // Default is only a placeholder; uiLevelChanged records whether the set
                        // call succeeded, so the finally block never writes this placeholder back
                        // after a failed set.
                        var previousUiLevel = InstallUIOptions.Default;
                        bool uiLevelChanged = false;
                        try
                        {
                            // SetInternalUI returns the level that was active before, which the
                            // finally block restores.
                            previousUiLevel = Installer.SetInternalUI(InstallUIOptions.Silent);
                            uiLevelChanged = true;
                        }
                        catch (Exception uiEx)
                        {
                            // A failure to silence the UI is only logged; the installation still
                            // goes ahead.
                            Log.Warning(uiEx, "MsiLauncher: Failed to set internal MSI UI level to none");
                        }

                        try
                        {
                            Log.Information("MsiLauncher: Installing '{Package}' with MSI properties '{Properties}'", fullPackagePath, properties);

                            using (var uiHandler = new ExternalUIHandler())
                            {
                                // The handler is registered for Terminate and FatalExit, the two
                                // messages that release its wait, along with progress, error and
                                // warning messages; the previous handler returned here is put back
                                // in the inner finally.
                                ExternalUIRecordHandler previousHandler = Installer.SetExternalUI(
                                    uiHandler.HandleMessage,
                                    InstallLogModes.FatalExit | InstallLogModes.Error | InstallLogModes.Warning | InstallLogModes.Info | InstallLogModes.ActionStart | InstallLogModes.ActionData | InstallLogModes.Progress | InstallLogModes.CommonData | InstallLogModes.Terminate);

                                try
                                {
                                    var stopwatch = Stopwatch.StartNew();
                                    // InstallProduct blocks until Windows Installer returns; if it
                                    // throws, the wait and the success return are skipped, both
                                    // finally blocks run, and the exception reaches the catch
                                    // blocks.
                                    Installer.InstallProduct(fullPackagePath, properties);
                                    stopwatch.Stop();

                                    Log.Information("MsiLauncher: InstallProduct returned after {Elapsed}ms, checking completion status...", stopwatch.ElapsedMilliseconds);

                                    // Wait for the UI handler to indicate completion
                                    if (!uiHandler.WaitForCompletion(timeout))
                                    {
                                        // The timeout is only logged: execution continues to the
                                        // success return.
                                        Log.Warning("MsiLauncher: Timeout waiting for installation completion");
                                    }

                                    Log.Information("MsiLauncher: InstallProduct completed for '{Package}'", fullPackagePath);
                                    // 0 is returned both when completion was signalled and when
                                    // the wait timed out.
                                    return 0; // Success
                                }
                                finally
                                {
                                    // Restore previous UI handler
                                    Installer.SetExternalUI(previousHandler, InstallLogModes.None);
                                }
                            }
                        }
                        finally
                        {
                            // The level is restored only if it was actually changed; a failed
                            // restore is logged and not rethrown, so it never replaces the result
                            // or an exception already in flight.
                            if (uiLevelChanged)
                            {
                                try
                                {
                                    Installer.SetInternalUI(previousUiLevel);
                                }
                                catch (Exception uiEx)
                                {
                                    Log.Warning(uiEx, "MsiLauncher: Failed to restore previous MSI UI level");
                                }
                            }
                        }
                    }
                    catch (Win32Exception wEx)
                    {
                        Log.Error(wEx, "MsiLauncher: Win32 error during InstallProduct '{Package}'", fullPackagePath);
                        // The native error code becomes the exit code, with -1 when it is 0, so
                        // the caller always sees a non-zero failure.
                        return wEx.NativeErrorCode != 0 ? wEx.NativeErrorCode : -1;
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "MsiLauncher: Exception during InstallProduct '{Package}'", fullPackagePath);
                        // Other exceptions are logged and rethrown, faulting the task; the outer
                        // catch logs them again with the path as passed in and rethrows them to
                        // the caller.
                        throw;
                    }
                });
            }
            catch (Exception ex)
            {
                Log.Error(ex, "MsiLauncher: Unexpected error launching MSI '{Package}'", packagePath);
                throw;
            }
        }

        /// <summary>
        /// Removes a product by setting its install state to Absent; it returns once
        /// ConfigureProduct returns and throws, after logging, on any failure.
        /// </summary>
        static internal void Uninstall(Guid productCode)
        {
            // The "B" format gives the braced form in which Windows Installer identifies products.
            string product = productCode.ToString("B");
            try
            {
                Log.Information("MsiLauncher: Uninstalling product {Product}", product);

                var previousUiLevel = InstallUIOptions.Default;
                bool uiLevelChanged = false;
                try
                {
                    // The same save, silence and restore sequence as in StartAndWaitAsync, with
                    // uiLevelChanged guarding the restore.
                    previousUiLevel = Installer.SetInternalUI(InstallUIOptions.Silent);
                    uiLevelChanged = true;
                }
                catch (Exception uiEx)
                {
                    Log.Warning(uiEx, "MsiLauncher: Failed to set internal MSI UI level to Silent");
                }

                try
                {
                    // Remove unwanted properties from the command line easing any edition here. And avoid fails on msi launch.
                    string properties = "REBOOT=ReallySuppress MSIRMSHUTDOWN=2";

                    // 0 as the install level and InstallState.Absent request removal, with the
                    // same reboot and shutdown properties used for installs.
                    Installer.ConfigureProduct(product, 0, InstallState.Absent, properties);

                    Log.Information("MsiLauncher: Uninstall requested for {Product}", product);
                }
                finally
                {
                    if (uiLevelChanged)
                    {
                        try
                        {
                            Installer.SetInternalUI(previousUiLevel);
                        }
                        catch (Exception uiEx)
                        {
                            Log.Warning(uiEx, "MsiLauncher: Failed to restore previous MSI UI level");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure, including one from ConfigureProduct, is logged here and rethrown.
                Log.Error(ex, "MsiLauncher: Failed to uninstall product {Product}", product);
                throw;
            }
        }

        /// <summary>
        /// Returns null for a missing file, a missing row, an empty value, a value that does not
        /// parse as a GUID, or any exception, which is logged as a warning.
        /// </summary>
        static internal Guid? GetProductCodeFromMsi(string msiPath)
        {
            if (string.IsNullOrWhiteSpace(msiPath) || !File.Exists(msiPath))
            {
                return null;
            }

            try
            {
                // The database is opened read-only so the package is never modified; both the view
                // and the database are disposed on every path.
                using (var database = new Database(msiPath, DatabaseOpenMode.ReadOnly))
                {
                    // MSI SQL quotes identifiers with backticks; only the first fetched row is
                    // read.
                    using var view = database.OpenView("SELECT `Value` FROM `Property` WHERE `Property`='ProductCode'");
                    view.Execute();
                    var record = view.Fetch();
                    if (record == null)
                    {
                        return null;
                    }

                    // Record fields are numbered from 1, so field 1 is the selected Value column.
                    var value = record.GetString(1);
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        return null;
                    }

                    return Guid.TryParse(value, out var productCode) ? productCode : null;
                }
            }
            catch (Exception e)
            {
                Log.Warning(e, "MsiLauncher: Exception while reading ProductCode from MSI '{Path}'", msiPath);
                return null;
            }
        }

        /// <summary>
        /// Handles external UI messages from the MSI installation.
        /// Allows us to detect when the installation has actually completed.
        /// </summary>
        private sealed class ExternalUIHandler : IDisposable
        {
            /// <summary>
            /// Set by a Terminate or FatalExit message and awaited by WaitForCompletion.
            /// </summary>
            private readonly ManualResetEventSlim completionEvent = new ManualResetEventSlim(false);
            /// <summary>
            /// Volatile because it is written in the message callback and read in
            /// WaitForCompletion.
            /// </summary>
            private volatile bool isComplete = false;
            /// <summary>
            /// The progress counters feed only the timeout log entry.
            /// </summary>
            private int progressTotal = 0;
            private int progressCurrent = 0;

            /// <summary>
            /// Every message gets MessageResult.OK, and exceptions raised inside are logged here,
            /// so the callback never throws back into Windows Installer.
            /// </summary>
            public MessageResult HandleMessage(
                InstallMessage messageType,
                Record messageRecord,
                MessageButtons buttons,
                MessageIcon icon,
                MessageDefaultButton defaultButton)
            {
                try
                {
                    switch (messageType)
                    {
                        // PROGRESS = 0x0A000000
                        case InstallMessage.Progress:
                            // Records with fewer than two fields are ignored. Example: a record
                            // (3, 500) sets the total to 500, then two records (2, 10) bring the
                            // current count to 20; a type-3 record with 0 or less leaves the total
                            // unchanged.
                            if (messageRecord != null && messageRecord.FieldCount >= 2)
                            {
                                int type = messageRecord.GetInteger(1);
                                int value = messageRecord.GetInteger(2);

                                // Type 3 = ProgressTotal (total number of ticks)
                                // Type 2 = ActionData (currently processed tick)
                                if (type == 3 && value > 0)
                                {
                                    progressTotal = value;
                                }
                                else if (type == 2)
                                {
                                    progressCurrent += value;
                                }
                            }
                            break;

                        // TERMINATE = 0x0D000000
                        case InstallMessage.Terminate:
                            Log.Information("MsiLauncher: Received Terminate message - installation completed");
                            // Terminate and FatalExit set the same event, so the result of
                            // WaitForCompletion cannot tell a normal end from a fatal one.
                            isComplete = true;
                            completionEvent.Set();
                            break;

                        // FATALEXIT = 0x00000000
                        case InstallMessage.FatalExit:
                            Log.Warning("MsiLauncher: Received FatalExit message - installation ended with fatal error");
                            isComplete = true;
                            completionEvent.Set();
                            break;

                        // ERROR = 0x01000000
                        case InstallMessage.Error:
                            if (messageRecord != null)
                            {
                                // Error and warning records are only logged; they neither set the
                                // event nor change the reply.
                                Log.Error("MsiLauncher: MSI Error: {ErrorMessage}", messageRecord.ToString());
                            }
                            break;

                        // WARNING = 0x02000000
                        case InstallMessage.Warning:
                            if (messageRecord != null)
                            {
                                Log.Warning("MsiLauncher: MSI Warning: {WarningMessage}", messageRecord.ToString());
                            }
                            break;
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "MsiLauncher: Exception in UI handler");
                }

                // Always return OK to allow installation to continue
                return MessageResult.OK;
            }

            /// <summary>
            /// Waits for the installation to signal completion via MSI messages.
            /// </summary>
            /// <param name="timeout">Maximum time to wait for completion.</param>
            /// <returns>True if completion was detected, false if timeout occurred.</returns>
            public bool WaitForCompletion(TimeSpan timeout)
            {
                // Wait returns at once if the event is already set, and false only when the
                // timeout runs out first.
                bool completed = completionEvent.Wait(timeout);

                if (!completed)
                {
                    Log.Warning("MsiLauncher: Timeout waiting for installation completion (Total: {Total}, Current: {Current})",
                        progressTotal, progressCurrent);
                }
                else if (isComplete)
                {
                    Log.Debug("MsiLauncher: Installation completion confirmed via MSI messages");
                }

                return completed;
            }

            public void Dispose()
            {
                // The enclosing using block disposes the handler only after the inner finally has
                // unregistered it, so the event is never disposed while the callback is still
                // registered.
                completionEvent?.Dispose();
            }
        }
    }
}
