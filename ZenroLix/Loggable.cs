using System.Data.SqlClient;
using System.Data.OleDb;

namespace ZenroLix
{
	/// <summary>
	/// Base class giving access to a shared log file.
	/// </summary>
	public class Loggable
	{
		private static LogFile log;

		public static LogFile Log
		{
			get
			{
				// The first read creates a LogFile, and setting null makes the next read create a
				// fresh one.
				if (log == null)
				{
					log = new LogFile();
				}
				return log;
			}

			set
			{
				log = value;
			}
		}
	}
}
