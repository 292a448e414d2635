/*
 * Prepares logging and then runs the DNS scan. It creates the logs folder if needed, opens a log
 * file named with a timestamp, writes a heading, opens the database from the executable's
 * directory and constructs DnsSeeker, whose constructor does the whole scan. Exceptions go to the
 * event log.
 */
using System;
using System.IO;
using System.Reflection;
using ZenroLix;
using DravaVik;
using TalroLia;

namespace DnsSeeker
{
    class ProgramDnsSeeker : Loggable
    {
        const string LOGS_FOLDER = "DnsSeeker";

        [STAThread]
        static void Main(string[] args)
        {
            try
            {
                // Set first so the folder message and the catch below log under this source.
                GalleniaEventLog.Source = "SyraTor Dns Seeker";

	            DateTime dtNow = DateTime.Now;

                // The folder path is relative, so it resolves against the working directory,
                // unlike the database path.
                if (!Directory.Exists(LOGS_FOLDER))
                {
                    GalleniaEventLog.LogInformation("DNSSeeker.Main: The logs folder " + LOGS_FOLDER + " does not exist. Creating it...");
                    Directory.CreateDirectory(LOGS_FOLDER);
                }

                // Log is assigned from static Main, so it is the shared log that DnsSeeker writes
                // to as well.
                Log = new LogFile(LOGS_FOLDER + "/DnsSeeker-" + dtNow.ToString("yyyyMMddHHmmss") + ".log");
                Log.Timestamp = false;
                Log.Level = LogLevel.All;

                string sHeading = string.Format("***************************************************\r\nSyraTor Dns Seeker Log\r\nVersion {0} {1}\r\n\r\n", Assembly.GetExecutingAssembly().GetName().Version.ToString(), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss\r\n") + "***************************************************\r\n");

                Log.Log(sHeading);

                SystemDB db = new SystemDB(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
                // The scan runs in the constructor, so the instance is not kept.
                new DnsSeeker(db);
            }
            catch (Exception ex)
            {
                GalleniaEventLog.LogError(ex);
            }
        }
    }
}
