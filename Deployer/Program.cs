/*
 * Entry point of a single Deployer pass. It sets up logging and the system database, prunes old
 * deployment logs, auto-schedules candidate devices, then works through each device whose status
 * is ToBeDeployed: opening that device's inventory site, deploying, closing the site and saving
 * the device. Last, it recomputes statuses from recorded client versions. The order matters
 * because auto-scheduling writes the queue that is read next, and the status resolver runs over
 * the saved results.
 */
using System;
using System.IO;
using ZenroLix;
using TalroLia;
using DravaVik;
using MelneZo;
using System.Reflection;


namespace Deployer
{
    class Program : Loggable
    {
        static void  Main(string[] args)
        {
            SystemDB dbSystemDB = null;
            try
            {
                // create Deployer.Log command log and set default level;
                GalleniaEventLog.Source = "SyraTor Deployer";
                Log = new LogFile("Deployer.log");
                Log.Timestamp = false;
                Log.Level = LogLevel.VERBOSE;

                String header = String.Format("***************************************************\r\n" +
                                                "SyraTor Deployer Log\r\n" +
                                                "Version {0} {1}\r\n\r\n", 
                                                Assembly.GetExecutingAssembly().GetName().Version.ToString(),
                                                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss\r\n")+
                                                "***************************************************\r\n");
                // Makes the relative ./Deployments/ folder used by ClientDeployer resolve beside
                // the executable, whatever directory the process started in.
                Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
                dbSystemDB = new SystemDB(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
                VNProperties options = dbSystemDB.GetOptions();
                GalleniaEventLog.LogInformation("Details of deployer in file:"+ Log.FileName);
                // create ClientDeployer object to continue processing;
                ClientDeployer ClientDeployer = new ClientDeployer();

                // execute maintenance tasks;
                ClientDeployer.ExecuteMaintenanceTasks(options);

                // autoschedule devices candidates for deployment;
                ClientDeployer.AutoScheduleDeployments(dbSystemDB);

                // get inventory site - all deployments triggered from the server take place over same inventory site;
                string strForceSite = options.GetPropertyValue((int)VNProperties.DiscDeployProperties.DefaultSite);

                // get list of devices to be deployed;
                DbDeviceList lDeviceList = ClientDeployer.GetDevicesToDeployList(dbSystemDB,
                    TalroLia.DbDevice.FLD_SITE);

                // GetDevicesToDeployList returns null after a database error, so null is handled
                // like an empty queue.
                if (lDeviceList == null || lDeviceList.Count == 0)
                {
                    Log.Log("\r\nDeployer: Deployer did not find any pending deployment requests to process. \r\n");
                }
                else
                {
                    // cache of site objects
                    mNetSite site_cache = null;

                    string strOldInventorySite = String.Empty;

                    // process each request;
                    Log.Log("\r\nDeployer: Starting to process " + lDeviceList.Count +
                                        " requests for deployment (To be deployed pending queue).");
          
                    for (int c = 0; c < lDeviceList.Count; c++)
                    {
                        DbDevice device = lDeviceList[c];
                        // Devices without an inventory site use the DefaultSite option, the same
                        // site that auto-scheduling assigns.
                        if (device.InventorySite == String.Empty)
                            device.InventorySite = strForceSite;
                        Log.Log("\r\n\r\nDeployer: Processing deployment to device: {0}. \r\n", device.ToString());
                        // VerifyDeployment runs only for a device whose status is Installed when
                        // read; every other device goes through a full deployment.
                        if (device.Status == (int)SoftwareInstallationStatus.Installed)
                        {
                            // check if deployment completed
                            ClientDeployer.VerifyDeployment(device,dbSystemDB);
                        }
                        else
                        {
                            try
                            {
                                // A fresh site is opened for each device and any site still open
                                // is closed first; with the finally block below, at most one site
                                // is open at a time.
                                if (site_cache != null)
                                {
                                    
                                    site_cache.CloseSite();
                                    site_cache = null;
                                }
                                Log.Log("\r\nDeployer: Preparing to open site {0}.\r\n", device.InventorySite);

                                site_cache = new mNetSite(device.InventorySite);
                                if (site_cache.OpenSite())
                                {
                                    Log.Log("\r\nDeployer: Site {0} opened. Preparing to install profiles.\r\n", site_cache.ToString());
                                    strOldInventorySite = device.InventorySite;
                                    ClientDeployer.Deploy(device, site_cache, dbSystemDB);
                                }
                                else
                                {
                                    Log.Log("\r\nDeployer: Site {0} failed to open. Cannot install profiles.\r\n", site_cache.ToString());
                                }
                            }
                            catch (Exception ex)
                            {
                                GalleniaEventLog.LogError(String.Format(" Exception while deploying profile id <{0}> on {1}.\r\n" +
                                    "Exception message:\r\n{2}", device.DeployProfileID,
                                    device.Name, ex));
                            }
                            finally
                            {
                                // Closes the site even when opening it or deploying threw.
                                if (site_cache != null)
                                {
                                    site_cache.CloseSite();
                                    site_cache = null;
                                }
                            }
                        }
                        // update status of the device;
                        device.Update(dbSystemDB.DataStore.GetConnection());

                    }
                }
               // update deployment statuses;
                DeploymentStatusResolver statusResolver = new DeploymentStatusResolver();
                // Runs even when the queue was empty, and can override statuses just saved by
                // marking any device with a recorded client version as Installed.
                statusResolver.ResolveAndSave(dbSystemDB.DataStore.GetConnection());
            }
            catch (Exception ex)
            {
                // An exception before the loop, e.g. from opening the system database, skips
                // everything after it, including the status resolver.
                GalleniaEventLog.LogError(ex);
            }

        }
    }
}
