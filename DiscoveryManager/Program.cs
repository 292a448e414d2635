/*
 * Sets an event-log source and a detailed log file, writes a header with the assembly version and
 * run time, then opens the system database from the executable's folder and has a job runner
 * process the discovery manager's jobs. Any exception is written to the event log.
 */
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
    class Program
    {
        static void Main(string[] args)
        {
            SystemDB db = null;

            try
            {
                // Set before any step that can throw, so errors caught below go out under this
                // source name.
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

                // The path comes from the executable's location rather than the working directory,
                // so it does not change with where the program is started.
                db = new SystemDB(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));

                JobRunner jr = new JobRunner(db, Owners.DiscoveryManager);
                jr.ProcessJobs();
            }
            catch (Exception ex)
            {
                ZenroLix.GalleniaEventLog.LogError(ex);
                // Main returns void, so a failed run still exits with code zero.
                return;
            }
        }
    }
}
