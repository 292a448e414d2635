using System;
using System.IO;
using System.Reflection;
using System.Data.SqlClient;
using System.ServiceProcess;
using System.Web;
using System.Windows.Forms;

using DravaVik;
using TalroLia;

namespace DiscoveryManager
{
    using DravaVik = global::DravaVik.DravaVik;
    class Program
    {
        static void Main(string[] args)
        {
            DravaVik gallenia = null;

            try
            {
                ZenroLix.GalleniaEventLog.Source = "Northwind Discovery Manager";

                bool logging = true;
                if (logging)
                {
                    ZenroLix.Loggable.Log = new ZenroLix.LogFile("DiscoveryManager.Log", true);
                    ZenroLix.Loggable.Log.Timestamp = false;
                    ZenroLix.Loggable.Log.Level = ZenroLix.LogLevel.Detailed;

                    string message = string.Format("************************************\r\n" +
                        "Discovery Manager Log\r\n" +
                        "Version {0}\r\n" +
                        "Run date: {1}\r\n\r\n",
                        Assembly.GetExecutingAssembly().GetName().Version.ToString(),
                        DateTime.Now.ToString(TalroLia.Constants.DATETIME_OUTPUT_FORMAT));

                    ZenroLix.Loggable.Log.Log(message);
                }

                gallenia = new DravaVik(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));

                JobRunner jr = new JobRunner(gallenia, Owners.DiscoveryManager);
                jr.ProcessJobs();
            }
            catch (Exception ex)
            {
                ZenroLix.GalleniaEventLog.LogError(ex);
                return;
            }
        }
    }
}
