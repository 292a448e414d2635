/*
 * Maps Windows version numbers to product names and checks whether a remote machine answers a
 * server-info query. GetPlatform passes the device name to NetServerGetInfo and reports its
 * success. GetPlatformName picks a name from the major and minor version and the NT flag.
 */
using System;
using ZenroLix;

using TalroLia;

namespace InfoSeeker
{
    class PlateformID : Loggable
    {
        public static bool GetPlatform(DbDevice device)
        {
            try
            {
                NetworkManagementInterop.SERVER_INFO_101 serverInfo = new NetworkManagementInterop.SERVER_INFO_101();
                
                // The result is true exactly when the query for the device name reports success.
                if (NetworkManagementInterop.NetServerGetInfo(device.Name, ref serverInfo))
                    return true;

                return false;
            }
            catch (Exception exp)
            {
                // Exceptions are written to both the log file and the event log, and the method
                // then reports false.
                Log.Log("** An exception occured in PlatformID.GetPlatform(): Exception message: {0}\r\n", exp.Message);
                GalleniaEventLog.LogError(exp);
                
                return false;
            }
        }

        public static string GetPlatformName(int majorVersion, int minorVersion, bool isNT)
        {
            string strWinName = string.Empty;

            try
            {
                Log.Log(LogLevel.Debug, "  Identifying Platform: ");
                // isNT selects the family: NT versions match on major 3 or 4 with any minor, or on
                // 5.0 through 6.1, and the others only on 4.0, 4.10 and 4.90. For example,
                // 5,1,true gives Windows XP and 4,10,false gives Windows 98.
                if (isNT)
                {
                    if (majorVersion == 3 || majorVersion == 4)
                    {
                        strWinName = "Windows NT";
                    }
                    else if (majorVersion == 5 && minorVersion == 0)
                    {
                        strWinName = "Windows 2000";
                    }
                    else if (majorVersion == 5 && minorVersion == 1)
                    {
                        strWinName = "Windows XP";
                    }
                    else if (majorVersion == 5 && minorVersion == 2)
                    {
                        strWinName = "Windows Server 2003";
                    }
                    else if (majorVersion == 6 && minorVersion == 0)
                    {
                        strWinName = "Windows Vista";
                    }
                    else if (majorVersion == 6 && minorVersion == 1)
                    {
                        strWinName = "Windows 7";
                    }
                }
                else if (majorVersion == 4 && minorVersion == 0)
                {
                    strWinName = "Windows 95";
                }
                else if (majorVersion == 4 && minorVersion == 10)
                {
                    strWinName = "Windows 98";
                }
                else if (majorVersion == 4 && minorVersion == 90)
                {
                    strWinName = "Windows Millennium";
                }

                // An unmatched pair such as 6.2 leaves the empty string, which is returned and is
                // logged with the version numbers.
                if (strWinName.Length > 0)
                    Log.Log(LogLevel.Debug, "Plateform identified: {0}\r\n", strWinName);
                else
                    Log.Log(LogLevel.Debug, "Plateform not identified, version:{0}.{1}\r\n", majorVersion, minorVersion);
            }
            catch (Exception E)
            {
                GalleniaEventLog.LogError(E);
            }

            return strWinName;
        }
    }
}
