/*
 * Gathers extra details about stored devices and writes them back to the database. Process first
 * checks the device address against the allowed IP ranges. ResolveDetails then pings the device
 * and, only on a successful reply, queries the platform, reads the installed client's information
 * over an administrative share and saves the device. GetClientInfoOnRemotePC reads the install
 * folder from the remote registry, maps the drive share holding it, and hands the folder to
 * LUClientInfoCollector, which fills the device's client fields.
 */
using System;
using System.IO;
using System.Net.NetworkInformation;
using Microsoft.Win32;
using TalroLia;
using ZenroLix;

namespace InfoSeeker
{
    // Holds the info seeker instance
    class InfoSeekerDevice : Loggable
    {
        /// <summary>
        /// The device whose fields are filled in and later saved by ResolveDetails.
        /// </summary>
        private DbDevice m_device;

        public InfoSeekerDevice(DbDevice device)
        {
            m_device = device;
        }

        public void Process(VNDataStore ds, IPRange ipValidRanges)
        {
            // Every exception is caught and sent to the event log, so a failing device does not
            // stop the caller's loop over devices.
            try
            {
                if (ipValidRanges.IsInRange(m_device.NetAddress))
                {
                    Log.Log("Device is in the IP range for trying to get additional details about the client:" + m_device.NetAddress + "\r\n", GalleniaEventLog.EventLogLevel.None);
                    ResolveDetails(ds);
                }
                else
                {
                    Log.Log("Device is NOT in the IP range for trying to get additional details about the client:" + m_device.NetAddress + "\r\n", GalleniaEventLog.EventLogLevel.None);
                }
            }
            catch (Exception E)
            {
                GalleniaEventLog.LogError(E);
            }
        }

        public void ResolveDetails(VNDataStore ds)
        {
            IPStatus pingResult;

            Log.Log(true, "Seeking information for: {0}\r\n", m_device.ToString());

            // try to ping
            pingResult = m_device.PingSaveResults(ds.GetConnection(), Seekers.InfoSeeker);

            // Only a reachable device is queried further and saved; on any other ping status
            // nothing past the ping is done.
            if (pingResult == IPStatus.Success)
            {
                PlateformID.GetPlatform(m_device);

                GetClientInfoOnRemotePC(m_device);

                // Saving comes last so the values set by the two calls above are included.
                m_device.Update(ds.GetConnection());
            }

            Log.Log(true, "Finished scanning device for information.\r\n");
        }

        static String GetClientInfoOnRemotePC(DbDevice device)
        {
            string strWinPath;
            string strDosPath;

            NetworkDrive network = null;
            bool bMapped = false;

            string remoteClientPath;

            string result;

            try
            {
                // Determine client path and build UNC to its location
                strWinPath = RegistryUtils.GetRemoteStringValue(device.Name, RegistryHive.LocalMachine, @"SOFTWARE\SyraTor\PC-Duo Enterprise\Enterprise Client", "InstallLocation");

                // An empty registry value falls back to a fixed default folder, and
                // AccessClientRegistry is then left as it was.
                if (strWinPath.Length == 0)
                {
                    Log.Log("  Couldn't get client install path from remote registry - will try default path\r\n");
                    strWinPath = ("C:\\Program Files\\Vector\\Asset Management Client");
                }
                else
                {
                    device.AccessClientRegistry = (int)GeneralBool.True;

                    Log.Log("  Got client install path from remote registry ({0})\r\n", strWinPath);
                }

                // The first character of the path is taken as the drive letter: D:\Apps\Client
                // gives D$, used in the share \\name\D$ below.
                strDosPath = strWinPath[0] + "$";

                // Map network drive
                network = new NetworkDrive();

                network.ShareName = String.Format("\\\\{0}\\{1}", device.Name, strDosPath);

                Log.Log("  Trying to map drive {0}...", network.ShareName);
                network.MapDrive();
                // Set only after MapDrive returns, so the catch block unmaps the drive only when
                // mapping succeeded.
                bMapped = true;

                Log.Log("success.\r\n");

                //	make sure client type is specified
                device.Type = DeviceTypes.Client.ToString();

                // Substring(3) drops the drive prefix, so D:\Apps\Client becomes
                // \\name\D$\Apps\Client; the path must start with a letter, a colon and a
                // backslash.
                remoteClientPath = Path.Combine(network.ShareName, strWinPath.Substring(3));

                //	store ClientLocation
                device.ClientLocation = remoteClientPath;

                if (Directory.Exists(remoteClientPath))
                    device.AccessClientLocation = (int)GeneralBool.True;
                else
                    device.AccessClientLocation = (int)GeneralBool.False;

                // Read LUClient.ini on remote host for information
                LUClientInfoCollector lcic = new LUClientInfoCollector();
                lcic.Collect(remoteClientPath, device);

                // Disconnect network drive
                network.UnMapDrive();

                // The version comes from the collector's read of the ini file; if the file was
                // missing, it is whatever the device already held.
                result = device.ClientVersion;
            }
            catch (Exception E)
            {
                Log.Log(E + "error.\r\n");
                // Any failure, including a failed mapping, yields an empty string.
                result = string.Empty;

                // Disconnect the network drive that was mapped before the failure
                if (bMapped)
                    network.UnMapDrive();
            }

            return result;
        }
    }
}
