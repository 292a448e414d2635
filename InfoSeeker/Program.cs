/*
 * Entry point that picks devices from the system database by command-line arguments and runs the
 * info seeker on each. Arguments are matched by prefix to set a device id, name, IP or debug
 * level. The database is opened from the executable's folder and, with debug mode on, a log file
 * is started. A single named, addressed or numbered device is wrapped in its own list; otherwise
 * every device is loaded. Each device is then processed against the IP ranges read from the stored
 * options.
 */
using System;
using System.IO;
using System.Reflection;
using TalroLia;
using DravaVik;
using ZenroLix;
using Constants = ZenroLix.Constants;

namespace InfoSeeker
{
    class Program : Loggable
    {
        static void Main(string[] args)
        {
            InfoSeekerDevice infoSeekerDev;
            // Relative paths such as the log file name then resolve against the program's folder
            // rather than the folder it was started from.
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            
            GalleniaEventLog.Source = "SyraTor Info Seeker";

            bool debugMode = true;
            LogLevel debugLevel = LogLevel.None;

            int deviceId = 0;
            string deviceName = string.Empty;
            string deviceIP = string.Empty;

            foreach (string strArg in args)
            {
                // See if a valid device id was specified		
                if (strArg.StartsWith(Constants.ARGS_ID, StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        // The text after the prefix must be an integer, so the prefix followed by
                        // 42 gives id 42; anything else logs an error and ends the program before
                        // any device is processed.
                        deviceId = Convert.ToInt32(strArg.Substring(Constants.ARGS_ID.Length));
                    }
                    catch
                    {
                        GalleniaEventLog.LogError("Invalid value specified for argument "
                                        + Constants.ARGS_ID
                                        + "\nIt should be a number representing the id of the device.");
                        return;
                    }
                }
                else if (strArg.StartsWith(Constants.ARGS_NAME, StringComparison.OrdinalIgnoreCase))
                {
                    deviceName = strArg.Substring(Constants.ARGS_NAME.Length);
                }
                else if (strArg.StartsWith(Constants.ARGS_IP, StringComparison.OrdinalIgnoreCase))
                {
                    deviceIP = strArg.Substring(Constants.ARGS_IP.Length);
                }
                else if (strArg.StartsWith(Constants.ARGS_DEBUG_LEVEL, StringComparison.CurrentCultureIgnoreCase))
                {
                    debugMode = true;
                    // Parsing ignores case; an unparsable level makes TryParse write the enum's
                    // zero value.
                    Enum.TryParse(strArg.Substring(Constants.ARGS_DEBUG_LEVEL.Length), true, out debugLevel);
                }
                else if (strArg.StartsWith(Constants.ARGS_DEBUG, StringComparison.CurrentCultureIgnoreCase))
                {
                    debugMode = true;
                }
            }

            SystemDB vnlsysdb = new SystemDB(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));

            // Setup logging
            if (debugMode)
            {
                Loggable.Log = new LogFile("InfoSeeker.log");
                Loggable.Log.Timestamp = false;
                Loggable.Log.Level = debugLevel;

                // Content of log start
                String str = string.Format(
                                "************************************\r\n"
                                + "SyraTor Info Seeker Log\r\n"
                                + "Version {0} {1}\r\n",
                                Assembly.GetExecutingAssembly().GetName().Version.ToString(),
                                DateTime.Now.ToString(TalroLia.Constants.DATETIME_OUTPUT_FORMAT));

                Log.Log(str);
            }

            // Will hold devices
            DbDeviceList devices = null;

            // Get device list
            {
                // Which devices to process
                DbDevice specific_device = null;

                // Specific device was specified
                if (deviceName.Length > 0)
                    specific_device = vnlsysdb.GetDeviceByName(deviceName);
                else if (deviceIP.Length > 0)
                    specific_device = vnlsysdb.GetDeviceByIP(deviceIP);
                else if (deviceId > 0)
                    specific_device = vnlsysdb.GetDeviceByID(deviceId);
                else
                    // Get ALL devices
                    devices = vnlsysdb.GetDeviceList();

                // Call for a specific device
                if (specific_device != null)
                {
                    // Name wins over IP, and IP over id, so only the first of these that was given
                    // is looked up. The found device is wrapped in a list so the loop below treats
                    // one device and all devices alike.
                    devices = new DbDeviceList(vnlsysdb.GetOptions());
                    devices.AddDevice(specific_device);
                }
            }

            // Reached when a requested device lookup returned null or the full list was null;
            // nothing is processed then.
            if (devices == null)
                return;

            Log.Log("\r\nWill be seeking information for {0} devices.\r\n", devices.Count);

            // The range option is parsed once and shared by every device's check.
            string strValidIPRanges = vnlsysdb.GetOptions().GetPropertyValue((int)VNProperties.DiscDeployProperties.IPRange);
            IPRange ipValidRanges = new IPRange(strValidIPRanges);

            // iterate through devices
            foreach (DbDevice device in devices)
            {
                infoSeekerDev = new InfoSeekerDevice(device);
                
                // Process catches its own exceptions, so one failing device does not end the loop.
                infoSeekerDev.Process(vnlsysdb.DataStore, ipValidRanges);
            }
        }
    }
}
