/*
 * Moves devices through the Site Client deployment cycle, using the status stored on each device
 * row. AutoScheduleDeployments marks eligible devices in the configured IP range as ToBeDeployed,
 * and GetDevicesToDeployList reads that queue back. Deploy pings a device and runs install
 * profiles from an already opened site, and VerifyDeployment can set an Installed device back to
 * NotInstalled. Deploy and VerifyDeployment change only the in-memory device, so the caller must
 * save it. ExecuteMaintenanceTasks prunes old .log files under the per-device folders Deploy
 * creates, and most methods log exceptions and swallow them rather than throwing.
 */
using System;
using TalroLia;
using MelneZo;
using DravaVik;
using ZenroLix;
using System.Net.NetworkInformation;
using System.Collections;
using System.IO;

namespace Deployer
{
    #region ClientDeployer Class
    /// <summary>
    /// Handles deployment of Site Client to the newly discovered or upgradable devices
    /// 
    /// </summary>
    class ClientDeployer : Loggable
    {
        #region Constants
        /// <summary>
        /// Relative path resolved against the process's current directory; Deploy creates one
        /// subfolder per target name beneath it and DeleteOlderFiles searches it recursively.
        /// </summary>
        private const string DEPLOYMENTS_LOG_FOLDER = "./Deployments/";
        /// <summary>
        /// Compared by VerifyDeployment with the minutes between the deployment timestamp and the
        /// device's last-reached time.
        /// </summary>
        private const int THRESHOLD_MINUTES = 5; // if Client is not visible via DeviceInfo.dtLastReached 
        // after this many minutes from deployment:status then Deployment status would go back to DISCOVERED as deployment failed.
        #endregion Constants

        #region Methods
        public DbDeviceList GetDevicesToDeployList(SystemDB dbSystemDB, string orderByField)
        {
            try
            {
                DbDeviceList lDeviceList = new DbDeviceList(dbSystemDB.GetOptions());

                // Selects every row whose status equals ToBeDeployed, which is the status
                // ScheduleOneDeployment writes, so devices auto-scheduled earlier in the same run
                // are included.
                string strSQL = "SELECT * FROM [tblDts] WHERE [" + DbDevice.FLD_STATUS + "]=" + (int)SoftwareInstallationStatus.ToBeDeployed;
                            
                lDeviceList.LoadDevicesBySQL(dbSystemDB.DataStore.GetConnection(), strSQL);
                return lDeviceList;
            }
            catch (Exception ex)
            {
                GalleniaEventLog.LogError(ex);
            }
            // Reached only after an exception, so callers must treat null as no list, as Main
            // does.
            return null;
        }

        public void Deploy(DbDevice device, mNetSite site, SystemDB dbSystemDB)
        {
            mDiscoDeployer deployer = new mDiscoDeployer();
            try
            {
                string netName = device.Name;
                Log.Log("Deployer.ClientDeployer.Deploy: Checking if device is online before deploying to the device " + device.Name + "\r\n");
                bool deployWithIP = false;
                // If the option is missing or not a valid boolean, TryParse leaves deployWithIP
                // false and the device name stays the target.
                Boolean.TryParse(dbSystemDB.GetOptions().GetPropertyValue((int)VNProperties.DiscDeployProperties.DeployUsingNetAddress), out deployWithIP);
                if (deployWithIP)
                    netName = device.NetAddress;
                // The ping result is saved to the database under the Deployer seeker; only Success
                // continues, and any other result leaves the device's status unchanged.
                IPStatus ipstatus = device.PingSaveResults(dbSystemDB.DataStore.GetConnection(), Seekers.Deployer);
                if (ipstatus == IPStatus.Success)
                {
                    string strLogFilePath = DEPLOYMENTS_LOG_FOLDER + netName;
                    if (!Directory.Exists(strLogFilePath))
                    {
                        Log.Log("Deployer.ClientDeployer: The deployments folder " +
                                            strLogFilePath + " does not exist. Creating it...\r\n");
                        Directory.CreateDirectory(strLogFilePath);
                    }

                    Log.Log("\r\nDeployer.ClientDeployer: Starting to execute Install Profiles for Deployment Profile ID:" + device.DeployProfileID +
                                            ", Device" + device.ToString());
                    ArrayList DTProfiles = new ArrayList();
                    site.LoadProfiles(ref DTProfiles);
                    Log.Log("Count of profiles:" + DTProfiles.Count);
                    // The index is only logged; a result of -1 does not stop InstallProfiles from
                    // running.
                    int iIndex = DTProfiles.IndexOf(device.DeployProfileID);
                    if (iIndex >= 0)
                    {
                        Log.Log("\r\nDeployer.ClientDeployer: The Deployment Profile was loaded {0}.", iIndex);
                    }
                    else
                    {
                        Log.Log("\r\nDeployer.ClientDeployer: The Deployment Profile was NOT loaded {0}.", iIndex);
                    }
                    
                    // The integer result of InstallProfiles is cast to the private enum below; any
                    // value other than 1 or 2 falls into the Error branch.
                    ClientDeployer.DiscoDeployerResult result = (DiscoDeployerResult)deployer.InstallProfiles(site, device.DeployProfileID, netName,device.Path);
                    Log.Log("\r\nDeployer.ClientDeployer: Finished executing InstallProfiles for " + device.ToString() + "; result: " + result);

                    if (result == DiscoDeployerResult.Success)
                    {
                        device.Status = (int)SoftwareInstallationStatus.Installed;
                    }
                    else if (result == DiscoDeployerResult.NotOnline)
                    {
                        // NotOnline keeps the device in the ToBeDeployed queue, so the next
                        // Deployer run tries it again.
                        device.Status = (int)SoftwareInstallationStatus.ToBeDeployed;
                    }
                    else
                    {
                        device.Status = (int)SoftwareInstallationStatus.Error;
                    }
                    Log.Log("\r\nDeployer: Finished trying to deploy to device: {0}. ", device.ToString());
                    // Stamped after every completed attempt, whatever the result, and
                    // VerifyDeployment measures from this time; status and timestamp reach the
                    // database only when the caller calls device.Update.
                    device.DeploymentTimeStamp = DateTime.Now;
                }
                else
                {
                    Log.Log("\r\n\tDevice is not online: " + ipstatus.ToString());
                }
            }
            catch (Exception ex)
            {
                // The exception is swallowed, so any status already assigned above stays on the
                // in-memory device and is still saved by Main.
                GalleniaEventLog.LogError(ex);
            }
        }

        // Verify status of the device if deployment was success
        public void VerifyDeployment(DbDevice device, SystemDB db)
        {
            // Acts only on a device marked Installed whose DeviceInfo row has an empty
            // SiteClientVersion; a null version does not equal string.Empty and is left alone.
            DbDeviceInfo devinfo = db.GetDeviceInfoByDeviceID(device.ID);
            if (device.Status == (int)SoftwareInstallationStatus.Installed &&
                devinfo.SiteClientVersion == string.Empty)
            {
                // Example: deployed at 10:00 and last reached at 10:03 gives 3 minutes, within the
                // 5-minute threshold, so the status becomes NotInstalled; last reached at 10:07
                // gives 7 and leaves it Installed. A last-reached time before the deployment gives
                // a negative value and also matches.
                if ((devinfo.LastReached - device.DeploymentTimeStamp).TotalMinutes <= THRESHOLD_MINUTES)
                {
                    // deployment failed, device was not reachable
                    device.Status = (int)SoftwareInstallationStatus.NotInstalled;
                }
            }
        }

        public bool ExecuteMaintenanceTasks(VNProperties options)
        {
            int iOlderThanDays = 0;
            int.TryParse(options.GetPropertyValue((int)VNProperties.DiscDeployProperties.DeleteOlderThan),
                out iOlderThanDays);
            // An option that is missing, non-numeric, zero or negative falls back to 30 days.
            if (iOlderThanDays <= 0)
            {
                iOlderThanDays = 30;
            }
            DeleteOlderFiles(DEPLOYMENTS_LOG_FOLDER, iOlderThanDays);
            // Always returns true; failures inside DeleteOlderFiles are logged there and not
            // reported here.
            return true;

        }

        private void DeleteOlderFiles(string sDirName, int intOlderThanDays)
        {
            try
            {
                if (Directory.Exists(sDirName))
                {
                    // Searches subfolders as well, which is where Deploy's per-device folders sit.
                    string[] sFiles = 
                        System.IO.Directory.GetFiles(sDirName, "*.log", System.IO.SearchOption.AllDirectories);
                    Log.Log("\r\nDeleting files older than " + intOlderThanDays + " days from " + sDirName);
                    foreach (string sFile in sFiles)
                    {
                        Log.Log("\r\nChecking file " + sFile,GalleniaEventLog.EventLogLevel.debug);
                        FileInfo fInfo = new FileInfo(sFile);
                        // Example: with 30 days, a file last written 31 days ago is before the
                        // cutoff and deleted, while one written 29 days ago is kept.
                        if (fInfo.LastWriteTime < DateTime.Now.AddDays(-intOlderThanDays))
                        {
                            fInfo.Delete();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // One try wraps the whole loop, so a failure on any file stops processing of the
                // files after it.
                GalleniaEventLog.LogError(ex);
            }

        }

        public void AutoScheduleDeployments(SystemDB dbSystemDB)
        {
            try
            {
                VNProperties vnProperties = dbSystemDB.GetOptions();
                string sSiteForAutoDeloyment = vnProperties.GetPropertyValue((int)VNProperties.DiscDeployProperties.DefaultSite);
                // int.Parse throws if the default profile option is not a number, and the outer
                // catch then ends the method before the AutoDeploy flag is checked.
                int iAutoDeployProfileID = int.Parse(vnProperties.GetPropertyValue((int)VNProperties.DiscDeployProperties.DefaultProfile));
                bool bEnableAutoDeploy = false;
                // A missing or invalid flag parses as false, which disables auto-deployment.
                Boolean.TryParse(vnProperties.GetPropertyValue((int)VNProperties.DiscDeployProperties.AutoDeploy),out bEnableAutoDeploy);
                
                if (bEnableAutoDeploy)
                {
                    string sTargetIPRanges = vnProperties.GetPropertyValue((int)VNProperties.DiscDeployProperties.IPRange);
                    Log.Log("\r\nAutodeploy enabled for IP Ranges: " +
                                        sTargetIPRanges, GalleniaEventLog.EventLogLevel.debug);
                    // Candidates are devices with status NotInstalled or Error and either vector
                    // analyzer type, so Installed and already queued devices are never
                    // rescheduled.
                    string strSQL = "SELECT * FROM [" + DbDevice.TBL_DEVICES +
                                    "]  WHERE ([" + DbDevice.FLD_STATUS + "]=" + (int)SoftwareInstallationStatus.NotInstalled+
                                    " OR [" + DbDevice.FLD_STATUS + "]=" + (int)SoftwareInstallationStatus.Error +
                                    ") AND ([" + DbDevice.FLD_TYPE + "]=" + GalleniaUtils.SingleQuoteStringForSQL(DeviceTypes.VECTOR_ANALYZER.ToString()) +
                                    " OR [" + DbDevice.FLD_TYPE + "]=" + GalleniaUtils.SingleQuoteStringForSQL(DeviceTypes.VECTOR_ANALYZER_NDB.ToString()) +
                                    ")";
                    DbDeviceList lDeviceList = dbSystemDB.GetDeviceListBySQL(strSQL);
                    if (lDeviceList.Count > 0)
                    {
                        // Built once from the configured range text and reused for every
                        // candidate.
                        ZenroLix.IPRange ipRange = new ZenroLix.IPRange(sTargetIPRanges);
                        foreach (DbDevice device in lDeviceList)
                        {
                            // Per-device try, so one bad address or failed check does not stop the
                            // remaining candidates.
                            try
                            {
                                if (ipRange.IsInRange(device.NetAddress))
                                {
                                    Log.Log("\r\nDevice candidate for auto-deployment is in the target IP Range:" +
                                            device.NetAddress, GalleniaEventLog.EventLogLevel.debug);
                                    ScheduleOneDeployment(sSiteForAutoDeloyment, iAutoDeployProfileID, device,
                                        dbSystemDB);
                                }
                                else
                                {
                                    Log.Log("\r\nDevice candidate for auto-deployment is NOT in the target IP Range:" +
                                        device.NetAddress, GalleniaEventLog.EventLogLevel.debug);
                                }
                            }
                            catch (Exception ex)
                            {
                                GalleniaEventLog.LogError(ex);
                            }
                        }
                    }
                    else
                    {
                        Log.Log("\r\n\tNo candidates for auto-deployment found.", GalleniaEventLog.EventLogLevel.debug);
                    }
                }
                else
                {
                    Log.Log("\r\nAutodeploy is disabled", GalleniaEventLog.EventLogLevel.debug);
                }
            }
            catch (Exception ex)
            {
                GalleniaEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Sets the device to ToBeDeployed with the given site and profile and writes it straight
        /// to the database, so GetDevicesToDeployList picks it up; a failed Update is only logged.
        /// </summary>
        private void ScheduleOneDeployment(string sSite,int iProfileID, DbDevice device, SystemDB db)
        {
            try
            {
                // IMPORTANT: set device's Status to TO_BE_DEPLOYED
                device.Status = (int)SoftwareInstallationStatus.ToBeDeployed;
                
                // save VAInventory data just as it is
                device.InventorySite = sSite;

                // save last deployment profile id
                device.DeployProfileID = iProfileID;

                Log.Log("\r\nClientDeployer.ScheduleOneDeployment: Scheduling deployment of VAM Client for device:\n Device:" + device.ToString());

                device.Update(db.DataStore.GetConnection());
            }
            catch (Exception ex)
            {
                GalleniaEventLog.LogError(ex);
            }

        }
        #endregion Methods

        /// <summary>
        /// Values must match the integers returned by InstallProfiles, since Deploy casts that
        /// result directly.
        /// </summary>
        private enum DiscoDeployerResult
        {
            Fail = 0,
            Success = 1,
            NotOnline = 2,
        }
    }
    #endregion ClientDeployer Class
}
