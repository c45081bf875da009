/*
 * Checks an update service for new module versions and hands the install off to a separate update
 * manager process. Callers register product names and device PIDs, which are held in memory.
 * CheckForUpdates then resets the persisted work list, queries the service for each registration,
 * and copies the pending Install or Update items into the caller's list. PerformUpdates applies
 * the actions the caller chose, recounts the work, copies the manager into a temp folder, launches
 * it and ends this process. State is shared through the static UpdaterWorkList.Current and
 * Previous lists, the cached temp path and a lock.
 */
namespace Ixtelin.UpdateClient
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Cache;
    using System.Net.Security;
    using System.Reflection;
    using System.Security.Cryptography.X509Certificates;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Xml.Linq;
    using Ixtelin.Emily.Common;
    using Ixtelin.Storage;
    using Ixtelin.Storage.COPProtocol;
    using Ixtelin.Storage.QueryDevice;

    /// <summary>
    /// Singleton entry point for the update client. The product names and PIDs it keeps in memory
    /// are lost when the process ends. Everything the update manager needs is written through
    /// UpdaterWorkList.Current before launch.
    /// </summary>
    public sealed class SyroTix : Singleton<SyroTix>
    {
        /// <summary>
        /// Host hook that runs just before the update manager is started and this process calls
        /// Environment.Exit. It lets the host release its own resources first.
        /// </summary>
        public delegate void LaunchUpdateManagerShutdownCallback();

        /// <summary>
        /// Every device in bootloader mode reports this PID, so CheckForDeviceUpdatesByPid asks the
        /// device for its real PID before querying the service.
        /// </summary>
        private const uint IXTELIN_BOOTLOADER_PID = 0x1105;
        /// <summary>
        /// Vendor ID passed with every device query: the bootloader lookup, the IxtelinDevice sent
        /// to the service, and the firmware version read.
        /// </summary>
        private const uint IXTELIN_VENDOR_ID = 0x1532;
        /// <summary>
        /// Registered product names, compared with ordinary string equality. A repeated name is not
        /// added twice, and UnregisterAllUpdates empties the list.
        /// </summary>
        private List<string> namedUpdates = new List<string>();
        /// <summary>
        /// Registered devices. Duplicates are detected by PID alone, through SyroTixDevice's
        /// IEquatable implementation.
        /// </summary>
        private List<SyroTixDevice> pidUpdates = new List<SyroTixDevice>();
        /// <summary>
        /// Static lock held around the launch in PerformUpdates, so two threads cannot start the
        /// update manager at the same time.
        /// </summary>
        private static object syncRoot = new Object();

        private ILogger _logger;
        /// <summary>
        /// Subfolder, next to the relocated update manager, into which RelocateUninstallerItems
        /// copies the uninstallers.
        /// </summary>
        private string folderUninstaller = "Uninstallers";
        /// <summary>
        /// Base name without an extension. UpdateManagerExecutableName and FindUpdateManager append
        /// ".exe". RelocateUpdateManager writes the full file name out itself, so the two must name
        /// the same file.
        /// </summary>
        private string filenameUpdateManager = "SyroTixManager";
        /// <summary>
        /// Static cache of the temp-folder path of the copied update manager. RelocateUpdateManager
        /// sets it on success and clears it at the start of every copy. A later call without
        /// forceCopy reuses it.
        /// </summary>
        private static String dstUpdater = null;
        /// <summary>
        /// Prefix for every FTP request. File names and download URLs are appended to it by plain
        /// string concatenation, so it must end with a slash.
        /// </summary>
        private string ftpHost = "ftp://ftp.updates.example/";
        /// <summary>
        /// Account name for the FTP requests made by GetManifest and both FTP download methods.
        /// </summary>
        private string ftpUserName = "<FTP_USER>";
        /// <summary>
        /// Password paired with ftpUserName for the same FTP requests.
        /// </summary>
        private string ftpPassword = "<FTP_PASSWORD>";
        /// <summary>
        /// User-Agent header set on every WebClient request in this class.
        /// </summary>
        private string downloadUserAgent = @"Mozilla/4.0 (Compatible; Windows NT 5.1; MSIE 6.0) (compatible; MSIE 6.0; Windows NT 5.1; .NET CLR 1.1.4322; .NET CLR 2.0.50727)";

        /// <summary>
        /// By default the update manager is looked for in the folder of the running executable, and
        /// that executable is reloaded with no arguments. Callers only set these properties when
        /// their layout differs.
        /// </summary>
        internal SyroTix()
        {
            this._logger = new Log4netLogger(MethodInfo.GetCurrentMethod().DeclaringType);

            #region attempt to launch from the same folder as the caller that called this function
            // MainModule.FileName gives the full path of the host executable. It is used both as
            // the folder to search and as the program to reload.
            var currentProcess = System.Diagnostics.Process.GetCurrentProcess();
            var currentExe = currentProcess.MainModule.FileName;
            string currentDir = Path.GetDirectoryName(currentExe);

            this.PathToUpdateManager = currentDir;

            this.CallerToReload = currentExe;
            this.CallerToReloadArguments = "";
            #endregion

            // A null callback means the launch runs with no shutdown hook.
            this.ShutdownCallback = null;

            this._logger.Debug("{0}: Initialized", MethodInfo.GetCurrentMethod().Name);
        }

        /// <summary>
        /// Folder from which RelocateUpdateManager copies the manager and its files. PerformUpdates
        /// does nothing when this is empty or the folder does not exist.
        /// </summary>
        public string PathToUpdateManager
        {
            get;
            set;
        }

        /// <summary>
        /// Executable the update manager is told to restart. LaunchUpdateManager stores it in the
        /// work list before launching.
        /// </summary>
        public string CallerToReload
        {
            get;
            set;
        }

        /// <summary>
        /// Passed as one string. LaunchUpdateManager stores it as the only entry of the work list's
        /// argument collection.
        /// </summary>
        public string CallerToReloadArguments
        {
            get;
            set;
        }

        /// <summary>
        /// Optional callback run just before the update manager starts. The uninstall launch passes
        /// none.
        /// </summary>
        public LaunchUpdateManagerShutdownCallback ShutdownCallback
        {
            get;
            set;
        }

        /// <summary>
        /// When set, the text is added to the manager's command line after "-caption", quoted by
        /// QuoteArgument.
        /// </summary>
        public string Caption
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the time that api used to check for updates on the server.
        /// </summary>
        public DateTime LastServerCheckTime
        {
            // Returns DateTime.MinValue when no work list exists yet. Otherwise it returns the
            // time stored with the last successful service request.
            get
            {
                var result = DateTime.MinValue;
                var workList = UpdaterWorkList.Current;
                if ( null != workList )
                {
                    result = workList.LastServerCheckTime;
                }

                return result;
            }
        }

        /// <summary>
        /// Gets the IP address of the server that the api used to check for updates.
        /// </summary>
        public string LastServerCheckIPAddress
        {
            // Returns an empty string when there is no current work list.
            get
            {
                var result = String.Empty;
                var workList = UpdaterWorkList.Current;
                if ( null != workList )
                {
                    result = workList.LastServerCheckIPAddress;
                }

                return result;
            }
        }

        public string UpdateManagerExecutableName
        {
            // For example, "SyroTixManager" becomes "SyroTixManager.exe".
            get { return Path.ChangeExtension( this.filenameUpdateManager, "exe" ); }
        }

        #region Public Methods

        /// <summary>
        /// Always returns true. Registering a name a second time changes nothing and is only
        /// logged. Names are used later by CheckForUpdates in the order they were added.
        /// </summary>
        public bool RegisterForProductUpdates(string productName)
        {
            bool success = true;

            if (!this.namedUpdates.Contains(productName))
            {
                this.namedUpdates.Add(productName);
                this._logger.Debug("{0}: product name: [{1}] has been registered", MethodInfo.GetCurrentMethod().Name, productName );
            }
            else
            {
                this._logger.Debug("{0}: product name: [{1}] is already registered", MethodInfo.GetCurrentMethod().Name, productName);
            }

            return success;
        }

        /// <summary>
        /// Adds moduleName to wl, or sets the version of its existing entry. The entry is then
        /// marked as already installed: action None and result Succeeded. Action None keeps it out
        /// of the Install/Update counts in CheckForUpdates and PerformUpdates. Result Succeeded
        /// keeps it through CleanUpFailedInstallations. wl is passed by ref because a new list is
        /// created when the caller has none. Returns false only when the entry cannot be found even
        /// after Add.
        /// </summary>
        private bool AddToUpdateWorkList( ref UpdaterWorkList wl, string moduleName, string moduleVersion )
        {
            var retVal = false;
            if ( null == wl )
            {
                this._logger.Debug( "{0}: No existing UpdateWorkList ... creating new one: [{1}]", MethodInfo.GetCurrentMethod().Name, wl );
                wl = new UpdaterWorkList();
            }

            if ( null != wl )
            {
                // Entries are looked up by module name. An existing entry keeps its other data,
                // and only its version is replaced.
                var item = wl.FindItem( moduleName );
                if ( null == item )
                {
                    this._logger.Debug( "{0}: work item [{1}] not found. Adding to current list.", MethodInfo.GetCurrentMethod().Name, moduleName );
                    wl.Add( moduleName, moduleVersion );
                    // Looked up again to get the entry object that Add created, so the action and
                    // result below apply to it.
                    item = wl.FindItem( moduleName );
                }
                else
                {
                    this._logger.Debug( "{0}: work item [{1}] found in list. Setting its version to: [{2}]", MethodInfo.GetCurrentMethod().Name, moduleName, moduleVersion );
                    item.UpdateItem.Version = moduleVersion;
                }

                if ( null != item )
                {
                    this._logger.Debug( "{0}: setting work item [{1}] action to \"Install\" and result to \"Succeeded\"", MethodInfo.GetCurrentMethod().Name, moduleName );
                    // Marks the entry as installed with nothing left to do, whatever action it had
                    // before.
                    item.UpdateAction = UpdaterWorkAction.None;
                    item.UpdateResult = UpdaterWorkResult.Succeeded;
                    retVal = true;
                }
            }
            else
            {
                this._logger.Debug( "{0}: Could not create work item list", MethodInfo.GetCurrentMethod().Name );
            }

            return retVal;
        }

        /// <summary>
        /// Tell the system that a certain version of a product has been installed.
        /// </summary>
        public bool AddInstalledModuleVersion( string moduleName, string moduleVersion )
        {
            var retVal = false;
            this._logger.Debug( "{0}: moduleName: [{1}] moduleVersion: [{2}]", MethodInfo.GetCurrentMethod().Name, moduleName, moduleVersion );

            UpdaterWorkList wl = null;

            try
            {
                // Current may be null here. AddToUpdateWorkList then creates a new list, and that
                // list is saved below.
                wl = UpdaterWorkList.Current;
                this._logger.Debug( "{0}: working on \"current\" worklist", MethodInfo.GetCurrentMethod().Name );

                if ( AddToUpdateWorkList( ref wl, moduleName, moduleVersion ) )
                {
                    this._logger.Debug( "{0}: Saving off updated \"current\" worklist", MethodInfo.GetCurrentMethod().Name );
                    // The changed list is written back through the Current setter. Every other
                    // change in this class follows the same pattern.
                    UpdaterWorkList.Current = wl;
                    retVal = true;
                }
            }
            catch (Exception e)
            {
                this._logger.Debug( "{0}: Error adding to current worklist: {1}", MethodInfo.GetCurrentMethod().Name, e.Message );
            }

            if ( retVal )
            {
                try
                {
                    // Cleared so the Previous step alone decides the final result.
                    retVal = false;
                    wl = UpdaterWorkList.Previous;
                    this._logger.Debug( "{0}: working on \"previous\" worklist", MethodInfo.GetCurrentMethod().Name );

                    if ( null == wl )
                    {
                        this._logger.Debug( "{0}: Copying \"current\" worklist to \"previous\" worklist", MethodInfo.GetCurrentMethod().Name );
                        // Reads Current again, so Previous receives the list as just saved,
                        // including this module.
                        UpdaterWorkList.Previous = UpdaterWorkList.Current;
                        retVal = true;
                    }
                    else if ( AddToUpdateWorkList( ref wl, moduleName, moduleVersion ) )
                    {
                        this._logger.Debug( "{0}: Saving off updated \"previous\" worklist", MethodInfo.GetCurrentMethod().Name );
                        UpdaterWorkList.Previous = wl;
                        retVal = true;
                    }
                }
                catch ( Exception e )
                {
                    this._logger.Debug( "{0}: Error adding to current worklist: {1}", MethodInfo.GetCurrentMethod().Name, e.Message.ToString() );
                }
            }

            return retVal;
        }

        /// <summary>
        /// Always returns true. The int is cast to uint, so a negative value wraps: -1 becomes
        /// 4294967295. A PID already registered is only logged.
        /// </summary>
        public bool RegisterForDeviceUpdatesByPid(int pid)
        {
            bool success = true;
            this._logger.Debug( "{0}: pid: [{1}]", MethodInfo.GetCurrentMethod().Name, pid);

            if (!this.pidUpdates.Contains(new SyroTixDevice((uint)pid)))
            {
                var device = new SyroTixDevice((uint)pid);
                // Reads the firmware version once at registration so it is cached for later
                // checks. A failed read leaves it empty, and it is tried again when next asked
                // for.
                device.GetFirmwareVersion();

                this.pidUpdates.Add(device);
                this._logger.Debug( "{0}: device pid: [{1}] has been registered", MethodInfo.GetCurrentMethod().Name, pid);
            }
            else
            {
                this._logger.Debug( "{0}: device pid: [{1}] is already registered", MethodInfo.GetCurrentMethod().Name, pid);
            }

            return success;
        }

        /// <summary>
        /// Forgets only the in-memory registrations. The persisted work lists keep their contents.
        /// </summary>
        public void UnregisterAllUpdates()
        {
            this._logger.Debug( "{0}", MethodInfo.GetCurrentMethod().Name );
            this.namedUpdates.Clear();
            this.pidUpdates.Clear();
        }

        /// <summary>
        /// Refreshes the work list from the service and reports whether anything needs installing.
        /// The per-registration check results are discarded. Availability is read afterwards from
        /// UpdaterWorkList.Current.UpdatesRequired. When updateList is non-null and updates exist,
        /// it is cleared and refilled with one SyroTixItem for each Install or Update entry.
        /// Otherwise the caller's list is left as it was.
        /// </summary>
        public bool CheckForUpdates(ref SyroTixList updateList)
        {
            bool updateAvailable = false;

            #region Last ditch chance to cleanup
            this._logger.Debug( "{0}: Clean up failed installations", MethodInfo.GetCurrentMethod().Name );
            // Runs before the queries so counts left by an earlier check or a failed install are
            // reset to zero. Only successfully installed entries survive.
            this.CleanUpFailedInstallations();
            #endregion

            #region Collect the updates by device name
            foreach (string name in this.namedUpdates)
            {
                this._logger.Debug( "{0}: checking product updates for: [{1}]", MethodInfo.GetCurrentMethod().Name, name );
                this.CheckForProductUpdates(name);
            }
            #endregion

            #region Collect the updates by device pid
            foreach (var device in this.pidUpdates)
            {
                uint pid = device.pid;
                // The not-supported flag from each device check is not used here.
                bool notSupported = false;
                this._logger.Debug( "{0}: checking device updates for: [{1}]", MethodInfo.GetCurrentMethod().Name, pid );
                this.CheckForDeviceUpdatesByPid(device, out notSupported);
            }
            #endregion

            if (Ixtelin.Storage.UpdaterWorkList.Current != null)
            {
                // Update are avail if we have anything to do
                updateAvailable = 0 < Ixtelin.Storage.UpdaterWorkList.Current.UpdatesRequired;

                // A null updateList still gets the true/false answer; only the detailed list is
                // skipped.
                if (updateAvailable && (null != updateList))
                {
                    this._logger.Debug( "{0}: updates are available; walk the update list", MethodInfo.GetCurrentMethod().Name );
                    updateList.Clear();
                    foreach (UpdaterWorkItem item in UpdaterWorkList.Current.WorkList)
                    {
                        this._logger.Debug( "{0}: checking: [{1}]", MethodInfo.GetCurrentMethod().Name, item.UpdateItem.DisplayName );
                        // Entries with any other action, such as None for installed modules, are
                        // not reported.
                        if ((item.UpdateAction == UpdaterWorkAction.Install) || 
                            (item.UpdateAction == UpdaterWorkAction.Update))
                        {
                            // Reported as the old version when the module has no entry in the
                            // Previous list.
                            var oldVersion = "0.0.0.0";
                            try
                            {
                                // When no Previous list exists, this throws. The exception is
                                // caught below and the old version keeps its default.
                                UpdaterWorkItem prevItem = Ixtelin.Storage.UpdaterWorkList.Previous.FindItem(item.UpdateItem);
                                if (null != prevItem)
                                {
                                    oldVersion = prevItem.UpdateItem.Version;
                                }
                            }
                            catch (Exception e)
                            {
                                this._logger.Debug( "{0}: {1}", MethodInfo.GetCurrentMethod().Name, e.Message );
                            }

                            var moduleName = item.UpdateItem.Name;
                            // Stored module names are reported to callers under newer names.
                            // LegacyModuleName maps them back when PerformUpdates looks them up
                            // again.
                            if (moduleName.Equals("Heidi", StringComparison.CurrentCultureIgnoreCase))
                            {
                                moduleName = "Core";
                            }

                            if (moduleName.Equals("Emily", StringComparison.CurrentCultureIgnoreCase))
                            {
                                moduleName = "Synapse";
                            }


                            this._logger.Debug( "{0}: Adding:\n  Product name: [{1}]", MethodInfo.GetCurrentMethod().Name, item.UpdateItem.DisplayName );
                            this._logger.Debug( "{0}:       module name: [{1}]", MethodInfo.GetCurrentMethod().Name, moduleName );
                            this._logger.Debug( "{0}:       old version: [{1}]", MethodInfo.GetCurrentMethod().Name, oldVersion );
                            this._logger.Debug( "{0}:           version: [{1}]", MethodInfo.GetCurrentMethod().Name, item.UpdateItem.Version );
                            this._logger.Debug( "{0}:            action: [{1}]", MethodInfo.GetCurrentMethod().Name, item.UpdateAction );
                            this._logger.Debug( "{0}:       description: [{1}]", MethodInfo.GetCurrentMethod().Name, item.UpdateItem.Description );
                            this._logger.Debug( "{0}:     release notes: [{1}]", MethodInfo.GetCurrentMethod().Name, item.UpdateItem.ReleaseNotes );
                            this._logger.Debug( "{0}:   reboot required: [{1}]", MethodInfo.GetCurrentMethod().Name, item.UpdateItem.RebootRequired );
                            this._logger.Debug( "{0}:         file size: [{1}]", MethodInfo.GetCurrentMethod().Name, item.UpdateItem.FileSize );

                            updateList.Add(new SyroTixItem(moduleName, oldVersion, item.UpdateItem.Version, item.UpdateAction, item.UpdateItem.Description, item.UpdateItem.ReleaseNotes, item.UpdateItem.RebootRequired, item.UpdateItem.FileSize));
                        }
                    }
                }
                else
                {
                    this._logger.Debug( "{0}: no updates available", MethodInfo.GetCurrentMethod().Name );
                }
            }
            else
            {
                this._logger.Debug( "{0}: no updates available", MethodInfo.GetCurrentMethod().Name );
            }

            return updateAvailable;
        }

        /// <summary>
        /// Applies the actions the caller chose in updateList, recounts the pending work and
        /// launches the update manager. It stops early when nothing is pending or
        /// PathToUpdateManager is unusable. Once the manager starts, LaunchUpdateManager ends the
        /// process. This method therefore only returns true when the launch call came back without
        /// exiting.
        /// </summary>
        public bool PerformUpdates(SyroTixList updateList)
        {
            bool result = false;

            // A missing work list counts as zero pending updates.
            if (0 == (Ixtelin.Storage.UpdaterWorkList.Current?.UpdatesRequired ?? 0))
            {
                this._logger.Debug( "{0}: No Updates to perform", MethodInfo.GetCurrentMethod().Name );
            }
            else if (String.IsNullOrEmpty(this.PathToUpdateManager) || (!Directory.Exists(this.PathToUpdateManager)))
            {
                this._logger.Debug( "{0}: Could not locate Update Manager here: [{1}]", MethodInfo.GetCurrentMethod().Name, this.PathToUpdateManager );
            }
            else
            {
                UpdaterWorkList workList = Ixtelin.Storage.UpdaterWorkList.Current;
                if ( null != workList )
                {
                    #region Update actions might have changed on us
                    foreach (SyroTixItem item in updateList)
                    {
                        try
                        {
                            // A name reported by CheckForUpdates may differ from the stored one,
                            // so the stored name from LegacyModuleName is tried second.
                            UpdaterWorkItem workItem = workList.FindItem(item.moduleName) ?? workList.FindItem(LegacyModuleName(item.moduleName));
                            if (null != workItem)
                            {
                                // The caller may have changed an action, for example to None to
                                // skip a module. The caller's choice replaces the stored action.
                                workItem.UpdateAction = item.action;

                                this._logger.Debug( "{0}: update action of [{1}] set to [{2}]", MethodInfo.GetCurrentMethod().Name, workItem.UpdateItem.DisplayName, workItem.UpdateAction );
                            }
                            else
                            {
                                this._logger.Debug( "{0}: did not find module [{1}] in work list", MethodInfo.GetCurrentMethod().Name, item.moduleName );
                            }
                        }
                        catch ( Exception e )
                        {
                            this._logger.Debug( "{0}: [{1}]", MethodInfo.GetCurrentMethod().Name, e.ToString() );
                        }
                    }
                    #endregion

                    #region Now launch update manager
                    try
                    {
                        // Counted again after the caller's changes. For example, entries with
                        // actions Install, Update and None give 2.
                        int updatesRequired = workList.WorkList.Where( p => ( p.UpdateAction == UpdaterWorkAction.Install ) || ( p.UpdateAction == UpdaterWorkAction.Update ) ).Count();
                        workList.UpdatesRequired = updatesRequired;
                        // Reset so the update manager starts counting completed updates from zero.
                        workList.UpdatesCompleted = 0;
                        UpdaterWorkList.Current = workList;

                        if (0 < Ixtelin.Storage.UpdaterWorkList.Current.UpdatesRequired)
                        {
                            this._logger.Debug( "{0}: updates are required, about to launch Update Manager", MethodInfo.GetCurrentMethod().Name );
                            // The lock is taken only around the launch. It is released in finally
                            // if LaunchUpdateManager throws.
                            Monitor.Enter( syncRoot );
                            try
                            {
                                this.LaunchUpdateManager();
                                result = true;
                            }
                            finally
                            {
                                Monitor.Exit( syncRoot );
                            }
                        }
                        else
                        {
                            this._logger.Debug( "{0}: no updates required", MethodInfo.GetCurrentMethod().Name );
                        }
                    }
                    catch (Exception e)
                    {
                        this._logger.Debug( "{0}: failed to perform updates: [{1}]", MethodInfo.GetCurrentMethod().Name, e.ToString() );
                    }
                    #endregion
                }
                else
                {
                    this._logger.Debug( "{0}: current worklist is empty", MethodInfo.GetCurrentMethod().Name );
                }
            }

            return result;
        }

        /// <summary>
        /// Reuses the launch path with "-uninstall" as the reload arguments and no shutdown
        /// callback. forceCopy is false, so an update manager copy already in the temp folder is
        /// reused. LaunchUpdateManager still returns early when no updates are pending.
        /// </summary>
        private void LaunchUninstallManager()
        {
            try
            {
                this._logger.Debug( "{0}: Launch the UninstallManager", MethodInfo.GetCurrentMethod().Name );
                this.LaunchUpdateManager( this.CallerToReload, "-uninstall", null, false );
            }
            catch ( Exception e )
            {
                this._logger.Debug( "{0}: {1}", MethodInfo.GetCurrentMethod().Name, e.Message );
            }
        }

        /// <summary>
        /// Resolves the update manager path, which makes a fresh temp copy. It then copies the
        /// given folder recursively into the "Uninstallers" subfolder next to that copy. Copy
        /// errors are logged by copyDirectory.
        /// </summary>
        private void RelocateUninstallerItems( string uninstallerFolder )
        {
            this._logger.Debug( "{0}: Get the update manager path", MethodInfo.GetCurrentMethod().Name );
            string exePath = this.GetUpdateManagerPath();
            string uninstallPath = Path.Combine( Path.GetDirectoryName( exePath ), this.folderUninstaller );
            this._logger.Debug( "{0}: Copy the individual uninstallers from [{1}] to [{2}]", MethodInfo.GetCurrentMethod().Name, uninstallerFolder, uninstallPath );
            this.copyDirectory( uninstallerFolder, uninstallPath );
        }

        /// <summary>
        /// Shortcut that uses the stored reload target, arguments and callback, and always makes a
        /// fresh copy of the manager.
        /// </summary>
        private void LaunchUpdateManager()
        {
            this.LaunchUpdateManager( this.CallerToReload, this.CallerToReloadArguments, this.ShutdownCallback, true );
        }

        /// <summary>
        /// Same as the parameterless overload, but with the reload arguments given by the caller.
        /// </summary>
        private void LaunchUpdateManager(string arguments)
        {
            this.LaunchUpdateManager(this.CallerToReload, arguments, this.ShutdownCallback, true);
        }

        /// <summary>
        /// Uses the stored reload target with the given arguments and callback, and forces a fresh
        /// copy.
        /// </summary>
        private void LaunchUpdateManager(string arguments, LaunchUpdateManagerShutdownCallback shutdownCallback)
        {
            this.LaunchUpdateManager(this.CallerToReload, arguments, shutdownCallback, true);
        }

        /// <summary>
        /// Launch sequence: return if no updates are pending, store the reload target and arguments
        /// in the work list, copy the manager to the temp folder, build its command line, run the
        /// shutdown callback, start the process, then exit with code 0. If no manager path comes
        /// back, nothing starts and the method returns. Any exception, including a missing Current
        /// list, is logged and swallowed.
        /// </summary>
        private void LaunchUpdateManager( string callerToReload, string arguments, LaunchUpdateManagerShutdownCallback shutdownCallback, bool forceCopy )
        {
            try
            {
                UpdaterWorkList wl = UpdaterWorkList.Current;
                if (wl.UpdatesRequired == 0)
                {
                    return;
                }
                wl.CallerToReload = callerToReload;
                // The collection is cleared first, so the whole argument string becomes its only
                // entry and entries from earlier launches are dropped.
                wl.CallerToReloadArguments.Clear();
                wl.CallerToReloadArguments.Add( arguments );

                // Saved before the copy and start, so the reload details are stored in the work
                // list before the new process runs.
                UpdaterWorkList.Current = wl;

                // With forceCopy false, the cached dstUpdater is returned when it is set, and no
                // files are copied.
                string updateManagerFullPath = GetUpdateManagerPath(forceCopy);
                if (null != updateManagerFullPath)
                {
                    #region Launch Update Manager
                    ProcessStartInfo psi = new ProcessStartInfo();
                    psi.FileName = updateManagerFullPath;
                    // For example, a project whose ToString is "P1" and a caption of My App give:
                    // -project P1 -caption "My App".
                    psi.Arguments = "-project " + Ixtelin.Emily.Common.Singleton<MainStorage>.Instance.Project.ToString();
                    if ( !string.IsNullOrEmpty( this.Caption ) )
                    {
                        psi.Arguments = psi.Arguments + " -caption " + QuoteArgument( this.Caption );
                    }
                    // No shell and no window, and ErrorDialog false so a start failure raises an
                    // exception instead of a dialog.
                    psi.CreateNoWindow = true;
                    psi.ErrorDialog = false;
                    psi.UseShellExecute = false;

                    // The callback runs before Process.Start, so it has already run even if the
                    // start then fails.
                    if (null != shutdownCallback)
                    {
                        shutdownCallback();
                    }

                    #region Launch UpdateManager decoupled from this process (or its parent)
                    Process.Start( psi );

                    #region Exit our process since we have handed over to UpdateManager
                    this._logger.Debug( "{0}: Update Manager launched successfully.", MethodInfo.GetCurrentMethod().Name );
                    // Ends this process right after the hand-off, so no code after the call in
                    // PerformUpdates runs on success.
                    Environment.Exit( 0 );
                    #endregion
                    #endregion

                    #endregion
                }
            }
            catch (Exception e)
            {
                this._logger.Debug( "{0}: Update Manager failed to launch. {1}", MethodInfo.GetCurrentMethod().Name, e );
            }
        }

        /// <summary>
        /// The legacy module name that CheckForUpdates reports under its new name, else the name itself.
        /// </summary>
        private static string LegacyModuleName( string moduleName )
        {
            if ( moduleName.Equals( "Core", StringComparison.CurrentCultureIgnoreCase ) )
            {
                return "Heidi";
            }

            return moduleName.Equals( "Synapse", StringComparison.CurrentCultureIgnoreCase ) ? "Emily" : moduleName;
        }

        /// <summary>
        /// Quotes a value for a Windows-style command line. Backslashes before a quote are doubled
        /// and the quote is escaped; trailing backslashes are doubled so they do not escape the
        /// closing quote. For example, a"b becomes "a\"b", and C:\dir\ becomes "C:\dir\\".
        /// </summary>
        private static string QuoteArgument( string value )
        {
            var escaped = Regex.Replace( value, @"(\\*)""", @"$1$1\""" );
            escaped = Regex.Replace( escaped, @"(\\+)$", "$1$1" );
            return "\"" + escaped + "\"";
        }

        /// <summary>
        /// Returns the folder holding the update manager executable. It checks the application base
        /// directory first. It then checks eight Program Files locations: 32-bit and native roots,
        /// current and older product folder names, each with and without an UpdateManager
        /// subfolder. The first match wins. If no folder is found, or a lookup throws, the folder
        /// stays empty and DirectoryNotFoundException is thrown.
        /// </summary>
        private string FindUpdateManager()
        {
            string updateFolder = "";

            try
            {
                // Ixtelin and Synapse are names appended to the install Program Files folder
                const string IXTELIN_SYNAPSE_ORGANIZATION = "Ixtelin";
                const string IXTELIN_SYNAPSE_PRODUCT = "Synapse";

                // Heidi is the deprecated name for Synapse's install folder
                const string IXTELIN_SYNAPSE_PRODUCT_LEGACY = "Heidi";
                const string IXTELIN_UPDATE_MANAGER_FOLDER = @"UpdateManager";

                updateFolder = AppDomain.CurrentDomain.BaseDirectory;

                string updateManagerFilename = Path.ChangeExtension( this.filenameUpdateManager, "exe" );
                if ( !File.Exists( Path.Combine( updateFolder, updateManagerFilename ) ) )
                {
                    #region Well, not here so let's try other locations
                    // Cleared so a search that finds nothing ends in the exception below, not in
                    // the base directory.
                    updateFolder = "";

                    string[] folders =
                        {
                            Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.ProgramFilesX86 ), IXTELIN_SYNAPSE_ORGANIZATION, IXTELIN_SYNAPSE_PRODUCT ),
                            Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.ProgramFilesX86 ), IXTELIN_SYNAPSE_ORGANIZATION, IXTELIN_SYNAPSE_PRODUCT, IXTELIN_UPDATE_MANAGER_FOLDER ),
                            Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.ProgramFiles ), IXTELIN_SYNAPSE_ORGANIZATION, IXTELIN_SYNAPSE_PRODUCT ),
                            Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.ProgramFiles ), IXTELIN_SYNAPSE_ORGANIZATION, IXTELIN_SYNAPSE_PRODUCT, IXTELIN_UPDATE_MANAGER_FOLDER ),

                            Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.ProgramFilesX86 ), IXTELIN_SYNAPSE_ORGANIZATION, IXTELIN_SYNAPSE_PRODUCT_LEGACY ),
                            Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.ProgramFilesX86 ), IXTELIN_SYNAPSE_ORGANIZATION, IXTELIN_SYNAPSE_PRODUCT_LEGACY, IXTELIN_UPDATE_MANAGER_FOLDER ),
                            Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.ProgramFiles ), IXTELIN_SYNAPSE_ORGANIZATION, IXTELIN_SYNAPSE_PRODUCT_LEGACY ),
                            Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.ProgramFiles ), IXTELIN_SYNAPSE_ORGANIZATION, IXTELIN_SYNAPSE_PRODUCT_LEGACY, IXTELIN_UPDATE_MANAGER_FOLDER )
                        };

                    // Candidates are tried in array order: current product name before the older
                    // one, 32-bit root before native.
                    foreach ( var folder in folders )
                    {
                        if ( File.Exists( Path.Combine( folder, updateManagerFilename ) ) )
                        {
                            updateFolder = folder;
                            break;
                        }
                    }
                    #endregion
                }
            }
            catch ( Exception e )
            {
                this._logger.Debug("{0}: {1}", MethodInfo.GetCurrentMethod().Name, e.Message);
            }

            // Errors logged in the catch still reach this check, so the caller sees one exception
            // type for every failure.
            if ("" == updateFolder)
            {
                throw new DirectoryNotFoundException();
            }

            return updateFolder;
        }

        /// <summary>
        /// Parameterless form always forces a fresh copy into the temp folder.
        /// </summary>
        private string GetUpdateManagerPath()
        {
            return this.RelocateUpdateManager( true );
        }

        /// <summary>
        /// Passes forceCopy through. False reuses a previously copied manager when one exists.
        /// </summary>
        private string GetUpdateManagerPath(bool forceCopy)
        {
            return this.RelocateUpdateManager(forceCopy);
        }

        /// <summary>
        /// Copies the manager executable, its libraries, its log configuration and nine culture
        /// folders from PathToUpdateManager into a fixed folder under the user's temp path. The
        /// manager then runs from a copy it does not need to overwrite. Each file or folder that
        /// fails to copy is only logged. dstUpdater is set after the loops finish, even if some
        /// files were not copied. It stays null only if an exception escapes to the outer catch.
        /// Without forceCopy, an existing cached path is returned directly.
        /// </summary>
        string RelocateUpdateManager(bool forceCopy)
        {
            if ((null == dstUpdater) || forceCopy)
            {
                // Cleared first, so any failure below leaves null, and LaunchUpdateManager skips
                // the launch in that case.
                dstUpdater = null;
                // first copy the update process to a temp location since it may need to update itself
                try
                {
                    this._logger.Debug( "{0}: Copy Update Manager to a temporary location", MethodInfo.GetCurrentMethod().Name );
                    var updaterFileName = "SyroTixManager.exe";
                        this._logger.Debug( "{0}: updaterFileName: [{1}]", MethodInfo.GetCurrentMethod().Name, updaterFileName);
                    string srcFolder = this.PathToUpdateManager;
                        this._logger.Debug( "{0}: srcFolder: [{1}]", MethodInfo.GetCurrentMethod().Name, srcFolder);
                    string dstFolder = Path.Combine(Path.GetTempPath(), "SyroTixr");
                        this._logger.Debug( "{0}: dstFolder: [{1}]", MethodInfo.GetCurrentMethod().Name, dstFolder);

                    string[] filesToCopy = { updaterFileName, "RzCommon.dll", "RzStorage.dll", "SyroTixManagerUI.dll", "log4net.dll", "config.log4net", "Ionic.Zip.dll" };
                        this._logger.Debug( "{0}: filesToCopy: [{1}]", MethodInfo.GetCurrentMethod().Name, filesToCopy );
                    string[] foldersToCopy = { "de-DE", "es-ES", "fr-FR", "ja-JP", "ko-KR", "pt-BR", "ru-RU", "zh-CHT", "zh-CN" };
                        this._logger.Debug( "{0}: foldersToCopy: [{1}]", MethodInfo.GetCurrentMethod().Name, foldersToCopy );

                    if ( !Directory.Exists(dstFolder) )
                    {
                        this._logger.Debug( "{0}: Creating temp folder for SyroTixManager [{1}]", MethodInfo.GetCurrentMethod().Name, dstFolder );
                        Directory.CreateDirectory(dstFolder);
                    }

                    // Each file overwrites its previous copy. A file missing from the source
                    // folder is logged and skipped.
                    foreach (String fileName in filesToCopy)
                    {
                        String src = "";
                        String dst = "";

                        try
                        {
                            src = Path.Combine( srcFolder, fileName );
                            dst = Path.Combine( dstFolder, fileName );
                            this._logger.Debug( "{0}: Copying [{1}] to [{2}]", MethodInfo.GetCurrentMethod().Name, src, dst );
                            System.IO.File.Copy( src, dst, true );
                        }
                        catch (Exception e)
                        {
                            this._logger.Debug( "{0}: Failed to copy [{1}] to [{2}] because: {3}", MethodInfo.GetCurrentMethod().Name, src, dst, e.Message );
                        }
                    }

                    // Culture folders are copied recursively. copyDirectory logs its own errors,
                    // so a missing folder does not stop the rest.
                    foreach (String folderName in foldersToCopy)
                    {
                        String src = "";
                        String dst = "";

                        try
                        {
                            src = Path.Combine( srcFolder, folderName );
                            dst = Path.Combine( dstFolder, folderName );
                            this.copyDirectory( src, dst );
                        }
                        catch (Exception e)
                        {
                            this._logger.Debug( "{0}: Failed to copy [{1}] to [{2}] because: [{3}]", MethodInfo.GetCurrentMethod().Name, src, dst, e.Message );
                        }
                    }

                    var ionicFileName = "Ionic.Zip.dll";

                    var wowSyncFolder = "WoWSync";

                    // When the zip library was not in the source folder, it is taken from a
                    // fallback folder under the program-data storage folder. Any failure here
                    // reaches the outer catch, which leaves dstUpdater null.
                    if (!File.Exists(Path.Combine(dstFolder, ionicFileName)))
                    {
                        this._logger.Debug( "{0}: Looking for [{1}] in WoWSync folder.", MethodInfo.GetCurrentMethod().Name, ionicFileName );
                        var storageSpec = new Ixtelin.Storage.StorageSpecification()
                        {
                            UserPreference = Ixtelin.Storage.Storage_UserPreference.ProgramDataFolder,
                            ProjectFolder = "Modules",
                        };

                        var srcWoWSyncFolder = Path.Combine( storageSpec.FolderName, wowSyncFolder );
                        var src = Path.Combine( srcWoWSyncFolder, ionicFileName );
                        var dst = Path.Combine( dstFolder, ionicFileName );
                        this._logger.Debug( "{0}: Copy [{1}] to [{2}]", MethodInfo.GetCurrentMethod().Name, src, dst );
                        File.Copy(Path.Combine(srcWoWSyncFolder, ionicFileName), Path.Combine(dstFolder, ionicFileName));
                    }
                    // Reached only when nothing above threw, and this path becomes the cached
                    // result.
                    dstUpdater = Path.Combine(dstFolder, updaterFileName);
                    this._logger.Debug( "{0}: Successfully copied Update Manager to Temp folder", MethodInfo.GetCurrentMethod().Name );
                }
                catch (Exception e)
                {
                    this._logger.Debug( "{0}: {1}", MethodInfo.GetCurrentMethod().Name, e);
                }
            }
            return dstUpdater;
        }

        /// <summary>
        /// Recursively copies Src into Dst, creating folders as needed and overwriting files. Dst
        /// gets a trailing separator so names can be appended directly. For example, with Src "a"
        /// and Dst "b", "a\x.txt" becomes "b\x.txt". One try covers the whole loop, so the first
        /// error stops the remaining entries of that folder. A failure inside a subfolder is caught
        /// by that subfolder's own call.
        /// </summary>
        void copyDirectory(string Src, string Dst)
        {
            String[] Files;

            this._logger.Debug( "{0}: Copying [{1}] to [{2}]", MethodInfo.GetCurrentMethod().Name, Src, Dst );

            string src = Src;
            string dst = Dst;

            try
            {
                // Appends a trailing separator only when one is missing, so "b\" is not changed to
                // "b\\".
                if (Dst[Dst.Length - 1] != Path.DirectorySeparatorChar)
                    Dst += Path.DirectorySeparatorChar;
                if (!Directory.Exists(Dst)) Directory.CreateDirectory(Dst);
                Files = Directory.GetFileSystemEntries(Src);
                foreach (string Element in Files)
                {
                    src = Element;
                    dst = Dst + Path.GetFileName(Element);

                    // Sub directories.
                    if (Directory.Exists(Element))
                        copyDirectory(src, dst);
                    // Files in directory.

                    else
                    {
                        this._logger.Debug( "{0}: Copying [{1}] to [{2}]", MethodInfo.GetCurrentMethod().Name, src, dst );
                        File.Copy( src, dst, true );
                    }
                }
            }
            catch (Exception e)
            {
                this._logger.Debug( "{0}: Failed to copy [{1}] to [{2}] because: [{3}]", MethodInfo.GetCurrentMethod().Name, src, dst, e.Message );
            }
        }

        #endregion

        #region Web Service Stuff
        /// <summary>
        /// Accepts a server certificate only when the platform reported no SSL policy errors. It is
        /// added to the process-wide ServicePointManager callback, so it applies to every request
        /// in the process, not only these downloads.
        /// </summary>
        private bool ValidateRemoteCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors policyErrors)
        {
            return policyErrors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Throws ArgumentException unless fileName resolves to a location inside folder. Both
        /// paths are fully resolved and compared case-insensitively against the folder plus a
        /// trailing separator. That way a sibling such as "C:\dl2" does not pass as inside "C:\dl".
        /// For example, folder "C:\dl" with "..\x.exe" resolves to "C:\x.exe" and is rejected. An
        /// empty folder is checked against the current directory. The unresolved combination is
        /// returned.
        /// </summary>
        private static string CombineWithinFolder(string folder, string fileName)
        {
            var basePath = Path.GetFullPath(String.IsNullOrEmpty(folder) ? "." : folder);
            var fullPath = Path.GetFullPath(Path.Combine(basePath, fileName));
            var prefix = basePath.EndsWith(Path.DirectorySeparatorChar.ToString()) ? basePath : basePath + Path.DirectorySeparatorChar;
            if (!fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("File name does not resolve to a location inside the download folder: " + fileName);
            }
            return Path.Combine(folder, fileName);
        }

        /// <summary>
        /// Downloads filename from the FTP host over TLS and parses it as XML. Any failure is
        /// logged, and the empty XDocument created at the start is returned, so the result is never
        /// null.
        /// </summary>
        private XDocument GetManifest(string filename)
        {
            XDocument doc = new XDocument();

            try
            {
                this._logger.Debug("FTP download for [{0}]", filename);
                ServicePointManager.ServerCertificateValidationCallback += ValidateRemoteCertificate;
                var serverUri = new Uri(ftpHost + filename);
                FtpWebRequest request = (FtpWebRequest)WebRequest.Create(serverUri);
                request.Credentials = new NetworkCredential(ftpUserName, ftpPassword);
                request.EnableSsl = true;
                request.Method = WebRequestMethods.Ftp.DownloadFile;
                using FtpWebResponse response = (FtpWebResponse)request.GetResponse();
                using StreamReader reader = new StreamReader(response.GetResponseStream());
                string docContent = reader.ReadToEnd();
                doc = XDocument.Parse(docContent);
                // The response is also disposed by its using declaration when the block ends.
                response.Close();
            }
            catch (Exception e)
            {
                this._logger.Debug(e, "get manifest failed");
            }

            return doc;
        }

        /// <summary>
        /// Delegates to HTTPDownloadAsync, which waits for the transfer to finish before returning.
        /// downloadedFile is empty on failure.
        /// </summary>
        private void DownloadUpdateAsync(Ixtelin.Storage.IxtelinUpdate ixtelinUpdate, string destinationPath, out string downloadedFile, DownloadProgressChangedEventHandler progressCallback)
        {
            this._logger.Debug( "{0}: start", MethodInfo.GetCurrentMethod().Name );
            downloadedFile = String.Empty;
            HTTPDownloadAsync(ixtelinUpdate, destinationPath, out downloadedFile, progressCallback);
        }

        /// <summary>
        /// Same transfer as DownloadUpdateAsync, with the default handler that only logs progress.
        /// </summary>
        private void DownloadUpdate(Ixtelin.Storage.IxtelinUpdate ixtelinUpdate, string localPath, out string downloadedFile)
        {
            downloadedFile = String.Empty;
            HTTPDownloadAsync(ixtelinUpdate, localPath, out downloadedFile, null);
        }

        /// <summary>
        /// FTP download into localPath under the update's FileName, gathered in a 16 MB buffer. It
        /// writes out whenever fewer than 4096 bytes of room remain. With full 4096-byte reads, the
        /// first write happens after 4096 reads, when exactly 16,777,216 bytes are buffered.
        /// downloadedFile is set only after the last write. Errors are logged and leave it empty.
        /// </summary>
        private void FTPBufferedDownload(Ixtelin.Storage.IxtelinUpdate ixtelinUpdate, string localPath, out string downloadedFile)
        {
            var fileName = ixtelinUpdate.FileName;

            downloadedFile = String.Empty;
            this._logger.Debug("starting to download file: " + fileName );

            FileStream outputStream = null;
            BinaryWriter outputWriter = null;
            Stream responseStream = null;

            try
            {
                ServicePointManager.ServerCertificateValidationCallback += ValidateRemoteCertificate;
                var serverUri = new Uri(ftpHost + ixtelinUpdate.DownloadURL);
                // The request is created again on the next line, and only that second request is
                // configured and used.
                FtpWebRequest request = (FtpWebRequest)WebRequest.Create(serverUri);

                request = (FtpWebRequest)WebRequest.Create(serverUri);
                request.Credentials = new NetworkCredential(ftpUserName, ftpPassword);
                request.Method = WebRequestMethods.Ftp.DownloadFile;
                request.UseBinary = true;
                request.KeepAlive = false;
                request.EnableSsl = true;
                ServicePoint servicePoint = request.ServicePoint;
                // Limits this server endpoint to two concurrent connections.
                servicePoint.ConnectionLimit = 2;

                this._logger.Debug("getting ftp response for download file for " + fileName);
                FtpWebResponse response = (FtpWebResponse)request.GetResponse();
                // Rejects a FileName that would resolve outside localPath before any file is
                // created.
                var downloadPath = CombineWithinFolder( localPath, fileName );
                outputStream = new FileStream(downloadPath, FileMode.Create);
                outputWriter = new BinaryWriter(outputStream);

                int BufferSize = 16777216; // 16 MB = 1024 x 1024 x 16;
                byte[] Buffer = new byte[BufferSize];
                int inputBytes = 0;

                responseStream = response.GetResponseStream();

                int numBytesRead = 0;
                // Each read is at most 4096 bytes, placed right after the bytes already buffered.
                while (0 < (numBytesRead = responseStream.Read(Buffer, inputBytes, 4096)))
                {
                    inputBytes += numBytesRead;
                    if (inputBytes + 4096 > BufferSize)
                    {
                        outputWriter.Write(Buffer, 0, inputBytes);
                        inputBytes = 0;
                    }
                }

                // Writes out whatever the loop left in the buffer.
                if (inputBytes > 0)
                {
                    outputWriter.Write(Buffer, 0, inputBytes);
                }

                // Success save path back out
                downloadedFile = downloadPath;
            }
            catch (Exception ex)
            {
                this._logger.Debug("could not read " + fileName + " b/c: " + ex.Message);
            }
            finally
            {
                if (null != responseStream) responseStream.Close();
                if (null != outputWriter) outputWriter.Close();
                if (null != outputStream) outputStream.Close();
            }
        }

        /// <summary>
        /// Same FTP request as FTPBufferedDownload, but streams 16 KB chunks straight to the file
        /// and prints progress to the console. Each nested try logs a message naming the stage that
        /// failed. downloadedFile is set only after the whole stream has been written and before
        /// the writer closes. An error after that point still leaves it set.
        /// </summary>
        private void FTPDownload(Ixtelin.Storage.IxtelinUpdate ixtelinUpdate, string localPath, out string downloadedFile)
        {
            var fileName = ixtelinUpdate.FileName;

            downloadedFile = String.Empty;
            this._logger.Debug("starting to download file: " + fileName );

            try
            {
                ServicePointManager.ServerCertificateValidationCallback += ValidateRemoteCertificate;
                var serverUri = new Uri(ftpHost + ixtelinUpdate.DownloadURL);
                FtpWebRequest request = (FtpWebRequest)WebRequest.Create(serverUri);

                request = (FtpWebRequest)WebRequest.Create(serverUri);
                request.Credentials = new NetworkCredential(ftpUserName, ftpPassword);
                request.Method = WebRequestMethods.Ftp.DownloadFile;
                request.UseBinary = true;
                request.KeepAlive = false;
                request.EnableSsl = true;
                ServicePoint servicePoint = request.ServicePoint;
                servicePoint.ConnectionLimit = 2;

                this._logger.Debug("getting ftp response for download file for " + fileName);
                FtpWebResponse tempResponse = null;

                try
                {
                    tempResponse = (FtpWebResponse)request.GetResponse();

                    this._logger.Debug("getting ftp response stream for " + fileName);
                    try
                    {
                        Stream responseStream = tempResponse.GetResponseStream();
                        this._logger.Debug("File Download status: {0}", tempResponse.StatusDescription.Trim());

                        this._logger.Debug("getting binary reader for " + fileName);
                        try
                        {
                            BinaryReader readStream = new BinaryReader(responseStream);
                            try
                            {
                                // Rejects a FileName outside localPath; the exception is logged by
                                // the catch two levels up as a read failure.
                                var downloadPath = CombineWithinFolder( localPath, fileName );
                                this._logger.Debug( "writing response stream to " + downloadPath);

                                try
                                {
                                    using (BinaryWriter writeStream = new BinaryWriter(File.Open(downloadPath, FileMode.Create)))
                                    {
                                        int Length = 16 * 1024;
                                        Byte[] buffer = new Byte[Length];
                                        int totalBytesRead = 0;
                                        int rdSize = 0;

                                        int bytesRead = responseStream.Read(buffer, 0, Length);

                                        while (bytesRead > 0)
                                        {
                                            rdSize++;
                                            totalBytesRead += bytesRead;
                                            writeStream.Write(buffer, 0, bytesRead);
                                            bytesRead = responseStream.Read(buffer, 0, Length);
                                            // The carriage return keeps the console progress on
                                            // one line, overwriting it on each chunk.
                                            Console.Write("rds={0,4}, cnt={1,10}\r", rdSize, totalBytesRead);
                                        }

                                        Console.WriteLine("\r\ndownload complete, rds={0,4}, cnt={1,10}\r", rdSize, totalBytesRead);
                                        downloadedFile = downloadPath;
                                    }

                                    this._logger.Debug("successfully saved " + downloadPath);
                                }
                                catch (Exception e)
                                {
                                    this._logger.Debug("could not save " + downloadPath + " b/c: " + e.Message);
                                }

                                Console.Write(".");
                            }
                            finally
                            {
                                readStream.Close();
                            }
                        }
                        catch (Exception ex)
                        {
                            this._logger.Debug("could not read " + fileName + " b/c: " + ex.Message);
                        }
                    }
                    catch (Exception ex)
                    {
                        this._logger.Debug("could not open download stream for " + fileName + " b/c: " + ex.Message);
                    }
                    finally
                    {
                        // The response is closed whatever happened while reading or writing.
                        tempResponse.Close();
                    }
                }
                catch (Exception ex)
                {
                    this._logger.Debug("could not get ftp response stream for " + fileName + " b/c: " + ex.Message);      
                }
            }                        
            catch (Exception ex)
            {
                this._logger.Debug("could not get ftp request stream for " + fileName + " b/c: " + ex.Message);
            }
        }

        /// <summary>
        /// Default progress handler used when the caller gives none. It only logs the percentage
        /// and the bytes received so far.
        /// </summary>
        void DownloadProgressCallback(object sender, DownloadProgressChangedEventArgs args)
        {
            IxtelinDownloadDetails downloadDetails = (IxtelinDownloadDetails)(args.UserState);
            this._logger.Debug( "{0}: {1,3}% {2:#,###,##0} of {3:#,###,##0}", MethodInfo.GetCurrentMethod().Name, args.ProgressPercentage, args.BytesReceived, args.TotalBytesToReceive );
        }

        /// <summary>
        /// Completion handler for HTTPDownloadAsync. It copies the cancellation flag and error into
        /// the shared details object before signalling the event. The waiting thread therefore sees
        /// both values as soon as it wakes.
        /// </summary>
        void DownloadCompletionCallback(object sender, AsyncCompletedEventArgs args)
        {
            IxtelinDownloadDetails downloadDetails = (IxtelinDownloadDetails)(args.UserState);
            AutoResetEvent completedEvent = downloadDetails.CompletedEvent;

            this._logger.Debug( "{0}: {1}", MethodInfo.GetCurrentMethod().Name, !(args.Cancelled || null != args.Error) ? "Completed successfully" : "Failed" );

            downloadDetails.Cancelled = args.Cancelled;
            downloadDetails.Error = args.Error;
            completedEvent.Set();
        }

        /// <summary>
        /// Starts WebClient.DownloadFileAsync and blocks on an AutoResetEvent until
        /// DownloadCompletionCallback signals it. The call behaves synchronously, and progress
        /// events are still raised. The file is saved in destinationPath under the original file
        /// name when one exists. Returns true only when the transfer was neither cancelled nor
        /// failed and the file exists afterwards. A failed transfer deletes the partial file.
        /// </summary>
        private bool HTTPDownloadAsync(Ixtelin.Storage.IxtelinUpdate ixtelinUpdate, string destinationPath, out string downloadedFile, DownloadProgressChangedEventHandler progressCallback)
        {
            // Make sure we using the original filename, not the local one that was created, because the local 
            // one will not be the same as what was originally stored in order to ensure digital signatures.
            var fileName = ixtelinUpdate.OriginalFileName;
            // Falls back to the local FileName when no original name was recorded.
            if ( String.IsNullOrEmpty(fileName) )
            {
                fileName = ixtelinUpdate.FileName;
            }

            // Setup default output
            downloadedFile = String.Empty;

            this._logger.Debug("{0}: starting to download file: {1}", MethodInfo.GetCurrentMethod().Name, ixtelinUpdate.DownloadURL);

            using (WebClient client = new WebClient())
            {
                try
                {
                    using AutoResetEvent completedEvent = new AutoResetEvent(false);
                    IxtelinDownloadDetails downloadDetails = new IxtelinDownloadDetails(completedEvent);

                    ServicePointManager.ServerCertificateValidationCallback += ValidateRemoteCertificate;
                    this._logger.Debug("{0}: Download from {1}", MethodInfo.GetCurrentMethod().Name, ixtelinUpdate.DownloadURL);
                    client.Headers["User-Agent"] = downloadUserAgent;
                    var policy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
                    client.CachePolicy = policy;

                    this._logger.Debug("{0}: Adding event handlers", MethodInfo.GetCurrentMethod().Name);
                    // Without a caller handler, progress is only logged.
                    if ( null == progressCallback )
                    {
                        progressCallback = new DownloadProgressChangedEventHandler(DownloadProgressCallback);
                    }
                    client.DownloadProgressChanged += progressCallback;
                    client.DownloadFileCompleted += new AsyncCompletedEventHandler(DownloadCompletionCallback);
                    // Checked before anything touches the disk. A name that would resolve outside
                    // destinationPath throws, is caught by the outer catch, and the method returns
                    // false.
                    downloadDetails.DownloadPath = CombineWithinFolder(destinationPath, fileName);
                    try
                    {
                        // A new folder cannot hold an old copy, so the delete is only tried when
                        // the folder already exists. Errors here are ignored, and the transfer
                        // then reports its own failure.
                        if ( !Directory.Exists( destinationPath ) )
                        {
                            Directory.CreateDirectory( destinationPath );
                        }
                        else if ( File.Exists( downloadDetails.DownloadPath ) )
                        {
                            File.Delete( downloadDetails.DownloadPath );
                        }
                    }
                    catch { }
                    this._logger.Debug("{0}: Begin download of [{1}]", MethodInfo.GetCurrentMethod().Name, downloadDetails.DownloadPath);

                    var startTime = System.DateTime.Now;
                    // The details object is passed as UserState, which is how both callbacks find
                    // the event and the fields to fill.
                    client.DownloadFileAsync(new Uri(ixtelinUpdate.DownloadURL), downloadDetails.DownloadPath, downloadDetails);
                    downloadDetails.CompletedEvent.WaitOne();

                    var downloadTime = DateTime.Now.Subtract(startTime);

                    // For example, a transfer with Error set counts as failed even if part of the
                    // file was written.
                    var success = !downloadDetails.Cancelled && (null == downloadDetails.Error);
                    if ( !success )
                    {
                        // Download failed for some reason, delete the file
                        if (downloadDetails.Cancelled)
                        {
                            this._logger.Debug("{0}: Download was Cancelled", MethodInfo.GetCurrentMethod().Name);
                        }
                        else if ( null != downloadDetails.Error )
                        {
                            this._logger.Debug("{0}: Download failed with error: {1}", MethodInfo.GetCurrentMethod().Name, downloadDetails.Error.ToString());
                        }
                        this._logger.Debug("{0}: Deleting partially downloaded file [{1}]", MethodInfo.GetCurrentMethod().Name, downloadedFile);
                        try
                        {
                            File.Delete( downloadDetails.DownloadPath );
                        }
                        catch ( Exception e )
                        {
                            this._logger.Debug("{0}: Failed to delete partial downloaded file: [{1}]; {2}", MethodInfo.GetCurrentMethod().Name, downloadedFile, e.ToString() );
                        }
                    }
                    else
                    {
                        // A reported success still counts only when the file is actually on disk.
                        if (!File.Exists( downloadDetails.DownloadPath ))
                        {
                            this._logger.Debug("{0}: Download failed: cannot find file at path: [{1}]", MethodInfo.GetCurrentMethod().Name, downloadDetails.DownloadPath);
                        }
                        else
                        {
                            this._logger.Debug("{0}: Download succeeded", MethodInfo.GetCurrentMethod().Name);
                            downloadedFile = downloadDetails.DownloadPath;
                        }
                    }
                }
                catch (Exception e)
                {
                    this._logger.Debug("{0}: Download failed: [{1}]", MethodInfo.GetCurrentMethod().Name, e.ToString());
                }
            }
            return downloadedFile != String.Empty;
        }

        /// <summary>
        /// Synchronous variant: downloads the whole file into memory, then writes it under the
        /// original file name in localPath. An existing file there is replaced. The logged rate is
        /// whole kilobytes divided by one plus the whole seconds. For example, 5,000,000 bytes in
        /// 2.5 s gives 5000 / 3 = 1666. The added second prevents dividing by zero on fast
        /// transfers.
        /// </summary>
        private void HTTPDownload(Ixtelin.Storage.IxtelinUpdate ixtelinUpdate, string localPath, out string downloadedFile)
        {
            // Make sure we using the original filename, not the local one that was created, because the local 
            // one will not be the same as what was originally stored in order to ensure digital signatures.
            var fileName = ixtelinUpdate.OriginalFileName;
            if ( String.IsNullOrEmpty(fileName) )
            {
                fileName = ixtelinUpdate.FileName;
            }

            // Setup default output
            downloadedFile = String.Empty;

            this._logger.Debug("starting to download file: " + ixtelinUpdate.DownloadURL);

            using (WebClient client = new WebClient())
            {
                try
                {
                    ServicePointManager.ServerCertificateValidationCallback += ValidateRemoteCertificate;
                    this._logger.Debug("Download from {0}", ixtelinUpdate.DownloadURL);
                    client.Headers["User-Agent"] = downloadUserAgent;
                    var policy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
                    client.CachePolicy = policy;
                    var startTime = System.DateTime.Now;
                    var dFile = client.DownloadData(ixtelinUpdate.DownloadURL);
                    var downloadTime = DateTime.Now.Subtract(startTime);

                    // Ensure destination path
                    if ( !Directory.Exists( localPath ) )
                    {
                        Directory.CreateDirectory( localPath );
                    }
                    // downloadedFile is set before the write. A write that throws leaves it set
                    // until the final existence check clears it.
                    downloadedFile = CombineWithinFolder(localPath, fileName);
                    try
                    {
                        if ( File.Exists( downloadedFile ) )
                        {
                            File.Delete( downloadedFile );
                        }
                    }
                    catch { }
                    File.WriteAllBytes(downloadedFile, dFile);

                    var dSize = dFile.Length / 1000;
                    var rate = dSize / (int)(1d + downloadTime.TotalSeconds);

                    this._logger.Debug("DNLOAD OK, size={0}, time={1} seconds, rate={2} KB/sec.", dFile.Length, downloadTime.TotalSeconds, rate);
                }
                catch (Exception e)
                {
                    this._logger.Debug(e, "Download failed");
                }
            }

            // Final sanity check, did we get any file?
            if (!String.IsNullOrEmpty(downloadedFile))
            {
                if (!File.Exists(downloadedFile))
                {
                    this._logger.Debug("Download failed, file not found {0}", downloadedFile);
                    downloadedFile = String.Empty;
                }
            }
        }

        /// <summary>
        /// Discards the update list and returns only whether an update is pending.
        /// </summary>
        private bool CheckForProductUpdates(string productName)
        {
            List<Storage.IxtelinUpdate> updateList = null;

            return this.CheckForProductUpdates(productName, out updateList);
        }

        /// <summary>
        /// Returns true only when the service listed at least one module and
        /// UpdaterWorkList.IsUpdatePending reports a pending update. An empty or null list, or any
        /// exception, gives false with a null or empty updateList.
        /// </summary>
        private bool CheckForProductUpdates(string productName, out List<Storage.IxtelinUpdate> updateList)
        {
            bool checkStatus = false;
            updateList = null;

            try
            {
                updateList = this.GetUpdateList(productName);
                if ((updateList != null) && (0 != updateList.Count))
                {
                    checkStatus = Ixtelin.Storage.UpdaterWorkList.IsUpdatePending(updateList);
                }
            }
            catch (Exception e)
            {
                this._logger.Debug(e, "GetManifest failed");
            }

            return checkStatus;
        }

        /// <summary>
        /// Discards the update list but keeps the not-supported flag.
        /// </summary>
        private bool CheckForDeviceUpdatesByPid(SyroTixDevice device, out bool notSupported)
        {
            List<Storage.IxtelinUpdate> updateList = null;

            return this.CheckForDeviceUpdatesByPid(device, out notSupported, out updateList);
        }

        /// <summary>
        /// Queries the service for the device's modules and checks them against its firmware
        /// version. A device in bootloader mode is first asked for its real PID, and the service
        /// query uses that PID. The pending check is given the registered PID and the firmware
        /// version cached in the device object. notSupported stays true when the service lists no
        /// modules or any step throws.
        /// </summary>
        private bool CheckForDeviceUpdatesByPid(SyroTixDevice pDevice, out bool notSupported, out List<Storage.IxtelinUpdate> updateList)
        {
            var retVal = false;

            uint pid = pDevice.pid;
            uint actualPid = pid;
            // Starts as true, so an exception before the service answers still reports the device
            // as not supported.
            notSupported = true;
            updateList = null;

            // A device that is in bootloader mode always has the same pid -- the bootloader does not have a unique pid
            if (IXTELIN_BOOTLOADER_PID == pid)
            {
                this._logger.Debug( "{0}: Found device in bootloader mode ... attempting to get its actual pid", MethodInfo.GetCurrentMethod().Name );

                // Attempt to query the pid from the device itself
                try
                {
                    // Use our utility function
                    actualPid = DeviceInfoUtil.GetBootloaderDeviceInfo( IXTELIN_VENDOR_ID, pid );
                    this._logger.Debug( "{0}: GetBootloaderDeviceInfo() returned with pid value: [{1}]", MethodInfo.GetCurrentMethod().Name, actualPid );
                }
                catch ( Exception e )
                {
                    this._logger.Debug( "{0}: Failed to get device's actual pid: [{1}]", MethodInfo.GetCurrentMethod().Name, e.Message );
                }
            }

            try
            {
                IxtelinDevice device = new IxtelinDevice( IXTELIN_VENDOR_ID, actualPid );
                updateList = this.GetUpdateList( device );
                if ( 0 == updateList.Count )
                {
                    notSupported = true;
                    retVal = false;
                }
                else
                {
                    notSupported = false;
                    // A non-empty module list means the device is supported, whatever the pending
                    // check returns.
                    retVal = Ixtelin.Storage.UpdaterWorkList.IsUpdatePendingWithFWVersion( updateList, pDevice.pid, pDevice.GetFirmwareVersion() );
                }
            }
            catch (Exception e)
            {
                this._logger.Debug("{0}: {1}", MethodInfo.GetCurrentMethod().Name, e.Message);
            }

            return retVal;
        }

        /// <summary>
        /// Device lookups go through the HTTP service request.
        /// </summary>
        private List<Storage.IxtelinUpdate> GetUpdateList(IxtelinDevice device)
        {
            return this.GetHTTPUpdates( device );
        }

        /// <summary>
        /// Fetches a per-device manifest over FTP, named from the device's IDs. For example, VID 10
        /// and PID 20 give "Device Manifest_10_20.xml".
        /// </summary>
        private List<Storage.IxtelinUpdate> GetFTPUpdates(IxtelinDevice device)
        {
            string filename = string.Format("Device Manifest_{0}_{1}.xml", device.VID, device.PID);
            XDocument doc = this.GetManifest(filename);

            var updateList = Storage.IxtelinUpdate.ParseModuleList(doc);

            return updateList;
        }

        /// <summary>
        /// Sends a sync request for the Windows platform and this device. Only a successful request
        /// records the check time and server IP and is read further. The Device entry whose PID
        /// text equals device.PID in decimal is used. Each of its modules names a manifest URL,
        /// which is downloaded and parsed, and its modules are added to the list. A failed or empty
        /// download skips that module only. A Module without a DownloadURL element throws.
        /// </summary>
        private List<Storage.IxtelinUpdate> GetHTTPUpdates(IxtelinDevice device)
        {
            var updateList = new List<Storage.IxtelinUpdate>();

            #region Create the request and send it off
            Storage.IxtelinPlatform platform = new Storage.IxtelinPlatform(Storage.Platforms.Windows);
            Ixtelin.Storage.COPProtocol.COPRequest syncRequest = Ixtelin.Emily.Common.Singleton<Ixtelin.Storage.COPProtocol.COPManager>.Instance.GetSyncRequest( platform, device );
            XDocument results = syncRequest.Execute();
            #endregion

            #region Process the results
            if (syncRequest.Success)
            {
                // Records the check time and the server IP reported by the request.
                Storage.UpdaterWorkList.UpdateServerInfo( DateTime.Now, syncRequest.StatusResponse.RequestStatus.ServerIP );

                var deviceList = results.Descendants("DeviceList");
                foreach ( var deviceElement in deviceList.Descendants( "Device" ) )
                {
                    var curPidElement = deviceElement.Element( "PID" );
                    if ( null != curPidElement )
                    {
                        // Exact text comparison, so PID 20 matches "20" but not "0x14" or " 20".
                        if ( curPidElement.Value == device.PID.ToString() )
                        {
                            var moduleList = deviceElement.Descendants( "ModuleList" ).Descendants( "Module" );
                            foreach ( var module in moduleList )
                            {
                                var manifestLocation = module.Element( "DownloadURL" ).Value;

                                var manifest = this.emilyDownload( manifestLocation );
                                if ( String.IsNullOrEmpty( manifest ) )
                                {
                                    this._logger.Debug( "Sync Manifest is empty" );
                                }
                                else
                                {
                                    // A manifest that is not valid XML throws and ends the whole
                                    // lookup; the caller logs it.
                                    var doc = XDocument.Parse( manifest );
                                    this._logger.Debug( "Sync Manifest=\r\n{0}", doc.ToString() );
                                    Storage.IxtelinUpdate.AddModules( updateList, doc );
                                }
                            }
                        }
                    }
                }
            }
            #endregion

            return updateList;
        }

        /// <summary>
        /// Product lookups go through the HTTP service request.
        /// </summary>
        private List<Storage.IxtelinUpdate> GetUpdateList(string productName)
        {
            return this.GetHTTPUpdates( productName );
        }

        /// <summary>
        /// Fetches a product manifest over FTP. For example, product "Foo" gives "Foo
        /// Manifest.xml". GetManifest never returns null, so a failed fetch is parsed as an empty
        /// document.
        /// </summary>
        private List<Storage.IxtelinUpdate> GetFTPUpdates(string productName)
        {
            List<Storage.IxtelinUpdate> updateList = new List<Storage.IxtelinUpdate>();

            var filename = string.Format("{0} Manifest.xml", productName);
            XDocument doc = this.GetManifest(filename);

            if (doc != null)
            {
                updateList = Storage.IxtelinUpdate.ParseModuleList(doc);
            }

            return updateList;
        }

        /// <summary>
        /// Sends a product request for the Windows platform. On success it records the server check
        /// and follows each Module's DownloadURL to a manifest whose modules are added to the list.
        /// A failed request returns an empty list. An empty download skips one module, and a module
        /// without a DownloadURL element throws.
        /// </summary>
        private List<Storage.IxtelinUpdate> GetHTTPUpdates(string productName)
        {
            var updateList = new List<Storage.IxtelinUpdate>();

            Storage.IxtelinPlatform platform = new Storage.IxtelinPlatform(Storage.Platforms.Windows);
            Ixtelin.Storage.COPProtocol.COPRequest productRequest = Ixtelin.Emily.Common.Singleton<Ixtelin.Storage.COPProtocol.COPManager>.Instance.GetProductRequest(platform, productName);

            XDocument doc = productRequest.Execute();

            if (productRequest.Success)
            {
                Storage.UpdaterWorkList.UpdateServerInfo( DateTime.Now, productRequest.StatusResponse.RequestStatus.ServerIP );

                var moduleList = doc.Descendants("ModuleList").Descendants("Module");
                foreach (var module in moduleList)
                {
                    var manifestLocation = module.Element("DownloadURL").Value;

                    var manifest = this.emilyDownload(manifestLocation);
                    if (String.IsNullOrEmpty(manifest))
                    {
                        this._logger.Debug("Prod Manifest is empty");
                    }
                    else
                    {
                        var xDoc = XDocument.Parse(manifest);
                        this._logger.Debug("Prod Manifest=\r\n{0}", xDoc.ToString());
                        Storage.IxtelinUpdate.AddModules(updateList, xDoc);
                    }
                }
            }

            return updateList;
        }

        /// <summary>
        /// Follows every download URL listed in a product response and collects the modules of each
        /// manifest. A failed download gives null, which XDocument.Parse rejects with an exception
        /// that ends the loop.
        /// </summary>
        private List<Storage.IxtelinUpdate> decodeProductInfo(XDocument copResult)
        {
            var updateList = new List<Storage.IxtelinUpdate>();

            Storage.ProductGetResponse productGetResponse = new Storage.ProductGetResponse(copResult);

            foreach ( var manifestLocation in productGetResponse.DownloadURLs )
            {
                var manifest = emilyDownload( manifestLocation );
                var xDoc = XDocument.Parse( manifest );
                this._logger.Debug( "Update Manifest for {0}, XML=\r\n\r\n{1}\r\n\r\n", manifestLocation, xDoc.ToString() );
                Storage.IxtelinUpdate.AddModules( updateList, xDoc );
            }

            return updateList;
        }

        /// <summary>
        /// Read the module update file from the file server.
        /// Update file url is in the download element.
        /// </summary>
        /// <param name="moduleElement"></param>
        /// <returns></returns>
        private XDocument getModuleInfo(XElement moduleElement)
        {
            XDocument doc = null;

            try
            {
                XElement downloadElement = moduleElement.Element("downloadURL");
                if (downloadElement != null)
                {
                    var moduleInfo = emilyDownload(downloadElement.Value);
                    doc = XDocument.Parse(moduleInfo);
                }
            }
            catch (Exception e)
            {
                this._logger.Debug(e, "bad module info");
            }

            return doc;
        }

        /// <summary>
        /// Downloads a URL as a string with this class's User-Agent header. Any failure is logged
        /// and returns null, which callers treat as an empty manifest.
        /// </summary>
        private string emilyDownload(string downloadURL)
        {
            String retVal = null;

            using (WebClient client = new WebClient())
            {
                try
                {
                    this._logger.Debug("Download from {0}", downloadURL);
                    client.Headers["User-Agent"] = downloadUserAgent;
                    retVal = client.DownloadString(downloadURL);
                }
                catch (Exception e)
                {
                    this._logger.Debug(e, "Download failed");
                    retVal = null;
                }
            }

            return retVal;
        }

        /// <summary>
        /// Returns null when the download failed or was empty. Invalid XML makes XDocument.Parse
        /// throw to the caller.
        /// </summary>
        private XDocument getProductInfo(Storage.ProductFile product)
        {
            XDocument doc = null;
            var productInfo = emilyDownload(product.DownloadURL);
            if (!String.IsNullOrEmpty(productInfo))
                doc = XDocument.Parse(productInfo);
            return doc;
        }

        /// <summary>
        /// Reset the work list, keeping only the items whose installation succeeded.
        /// </summary>
        private void CleanUpFailedInstallations()
        {
            var workList = Ixtelin.Storage.UpdaterWorkList.Current;
            if (null != workList)
            {
                List<Ixtelin.Storage.UpdaterWorkItem> tempWorkList = workList.WorkList.Where( p => ( p.UpdateResult == UpdaterWorkResult.Succeeded ) || ( p.UpdateResult == UpdaterWorkResult.SucceededRebootRequired ) ).ToList();
                workList.WorkList = tempWorkList;
                workList.UpdatesCompleted = 0;
                workList.UpdatesRequired = 0;
                workList.UpdateResult = UpdaterOverallResult.Failed;
                Ixtelin.Storage.UpdaterWorkList.Current = workList;
            }
        }
        #endregion

        /// <summary>
        /// A registered device: its PID and a lazily read firmware version. Equality uses only the
        /// PID. List.Contains finds this IEquatable implementation through
        /// EqualityComparer&lt;T&gt;.Default, which is what prevents duplicate registrations.
        /// </summary>
        private class SyroTixDevice : IEquatable<SyroTixDevice>
        {
            public uint pid;
            /// <summary>
            /// An empty string means not read yet, so GetFirmwareVersion tries the read again on
            /// each call until it succeeds.
            /// </summary>
            private string _firmwareVersion = "";
            private static readonly ILogger _logger = new Log4netLogger( System.Reflection.MethodBase.GetCurrentMethod().DeclaringType );

            public SyroTixDevice(uint aPid )
            {
                this.pid = aPid;
                this._firmwareVersion = "";
            }

            /// <summary>
            /// Reads the firmware version through UpdaterWorkList.GetFirmwareVersion the first
            /// time, and again while it is still unknown. A successful read is cached. A failed
            /// read is logged and returns an empty string.
            /// </summary>
            public string GetFirmwareVersion()
            {
                String firmwareVersion = null;
                if ( "" == this._firmwareVersion )
                {
                    if ( Ixtelin.Storage.UpdaterWorkList.GetFirmwareVersion( SyroTix.IXTELIN_VENDOR_ID, this.pid, ref firmwareVersion ) )
                    {
                        _logger.Debug( "{0}: Success: pid [{1}] has firmware version: [{2}]", MethodInfo.GetCurrentMethod().Name, this.pid, firmwareVersion );
                        this._firmwareVersion = firmwareVersion;
                    }
                    else
                    {
                        _logger.Debug( "{0}: Failed to read firmware for: pid [{1}]", MethodInfo.GetCurrentMethod().Name, this.pid );
                    }
                }

                return this._firmwareVersion;
            }

            // IEquatable.Equals
            public bool Equals(SyroTixDevice other)
            {
                return (this.pid == other.pid);
            }
        }
    }
}
