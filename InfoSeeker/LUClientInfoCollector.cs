/*
 * Reads the client's ini file from a given folder and copies its version, revision, web id, last
 * push date and node name onto a device, adjusting the device status by whether the file was
 * found.
 */
using System.IO;
using TalroLia;
using ZenroLix;

namespace InfoSeeker
{
    internal class LUClientInfoCollector : Loggable
    {
        public static readonly string FileName = "luclient.ini";

        static readonly string Key_Version = "Version";
        static readonly string Key_Revision = "CurrentRevision";
        static readonly string Key_HTTPID = "HTTPID";
        static readonly string Key_LastPushDate = "LastPushDate";

        public void Collect(string strLUClientIniPath, DbDevice device)
        {
            string iniFileName = Path.Combine(strLUClientIniPath, FileName);
            string strVersion = "";

            Log.Log("  Looking for file {0}...", iniFileName);
            if (File.Exists(iniFileName))
            {
                Log.Log("  ... Found!\r\n", iniFileName);

                IniUtils iniFile = new IniUtils(iniFileName);

                // Each value is looked up by section name and key.
                strVersion = iniFile.ReadValue("Application", Key_Version);

                Log.Log("   Value Version : {0}\r\n", strVersion);

                device.ClientVersion = strVersion;
                device.Revision = iniFile.ReadValue("SelfUpdate", Key_Revision);
                device.WebID = iniFile.ReadValue("HTTPClient", Key_HTTPID);
                device.LastPush = iniFile.ReadValue("Offline Mode", Key_LastPushDate);

                //	set device name
                string devicename = iniFile.ReadValue("Boot Control", "NodeName");

                // A non-empty node name replaces the device name and promotes the status to
                // Managed, unless it already is Managed, Not_Retrievable or EndOfLife.
                if (devicename != "")
                {
                    device.Name = devicename;

                    if ((device.Status != (int)ComputerStatus.Managed) && (device.Status != (int)ComputerStatus.Not_Retrievable) && (device.Status != (int)ComputerStatus.EndOfLife))
                        device.Status = (int)ComputerStatus.Managed;
                }
            }
            else
            {
                Log.Log("does not exists.\r\n");
                // Without the file, only a status still equal to int.MinValue becomes Not_Managed;
                // any other status is kept.
                if (device.Status == int.MinValue)
                    device.Status = (int)ComputerStatus.Not_Managed;
            }
        }
    }
}
