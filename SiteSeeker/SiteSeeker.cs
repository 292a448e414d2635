/*
 * Entry point that sets the event-log source and a log file, then writes a header with the
 * assembly version and the start time. It opens the database from the executable's folder and runs
 * the site enumeration. Any exception is written to the event log.
 */
using System;
using System.Reflection;
using System.Security.Cryptography;
using System.IO;

using TalroLia;
using MelneZo;
using DravaVik;
using ZenroLix;


namespace SiteSeeker
{
	class ProgramSiteSeeker : ZenroLix.Loggable
	{
		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main(string[] args)
		{
			try
			{		
				//Defines the windows registry key used to lookup the event source text
				GalleniaEventLog.Source = "Vector Networks Site Seeker";
				Log = new LogFile("SiteSeeker.log");
				Log.Timestamp = false;
				Log.Level = (LogLevel)128;

				string text = string.Format("***************************************************\r\nVector Networks Site Seeker Log\r\nVersion {0} {1}\r\n\r\n", Assembly.GetExecutingAssembly().GetName().Version.ToString(), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss\r\n") +"***************************************************\r\n");
				Log.Log(text);

				// The database is located from the folder of the running assembly, not from the
				// working directory.
				string vamInstallDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
				SystemDB db = new SystemDB(vamInstallDir);
				// The instance is thrown away because its constructor does all the work.
				new SiteEnum(db);
			}
			catch(Exception e)
			{
				GalleniaEventLog.LogError(e);			
			}

		}

	}

}
