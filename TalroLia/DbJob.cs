/*
 * Maps one row of tblJobs to a job and writes its progress back. GetJobRunningState turns a
 * Running job whose process is gone into Delete or Reschedule. Reschedule, through the Schedule
 * base class that holds AtDate, Recursion and RecursionData, then sets Scheduled or Delete. Update
 * stores the state, process ID and date, and Delete removes the row.
 */
using System;
using System.Data.OleDb;
using System.Diagnostics;
using ZenroLix;

namespace TalroLia
{
	/// <summary>
	/// A job of the jobs table: a command line that a job runner launches on schedule
	/// </summary>
	public class DbJob : Schedule
	{
		#region Field names (must match db schema)
		/// <summary>
		/// These names are used both to read records and to build the UPDATE and DELETE statements,
		/// so each must match a column of the table.
		/// </summary>
		public static readonly string TBL_JOBS = "tblJobs";
		public static readonly string FLD_ID = "nID";
		public static readonly string FLD_OWNER = "Owner";
		public static readonly string FLD_HOST = "Host";
		public static readonly string FLD_COMMAND_LINE = "CommandLine";
		public static readonly string FLD_ARGUMENTS = "Arguments";
		public static readonly string FLD_PREFIX_COMMAND = "PrefixCommand";
		public static readonly string FLD_USER = "User";
		public static readonly string FLD_DOMAIN = "Domain";
		public static readonly string FLD_PASSWORD = "Password";
		public static readonly string FLD_CREDENTIALS = "Credentials";
		public static readonly string FLD_PROCESS_ID = "ProcessID";
		public static readonly string FLD_STATE = "State";
		public static readonly string FLD_AT_DATE = "AtDate";
		public static readonly string FLD_RECURSION = "Recursion";
		public static readonly string FLD_RECURSION_DATA = "RecursionData";
		#endregion

		#region Vars
		/// <summary>
		/// int.MinValue, the value DbUtils gives a NULL column, marks an ID that was never read.
		/// </summary>
		private int m_id = int.MinValue;
		private string m_commandLine = string.Empty;
		private string m_arguments = string.Empty;
		private bool m_prefixCommand = false;
		private string m_user = string.Empty;
		private string m_domain = string.Empty;
		private string m_password = string.Empty;
		private string m_credentials = string.Empty;
		private int m_processID = 0;
		private JobState m_state = JobState.Scheduled;
		#endregion

		#region Properties
		public int ID { get { return m_id; } }
		public string CommandLine { get { return m_commandLine; } }
		public string Arguments { get { return m_arguments; } }
		public bool PrefixCommand { get { return m_prefixCommand; } }
		public string User { get { return m_user; } }
		public string Domain { get { return m_domain; } }
		public string Password { get { return m_password; } }
		public string Credentials { get { return m_credentials; } }
		public int ProcessID { get { return m_processID; } set { m_processID = value; } }
		public JobState State { get { return m_state; } set { m_state = value; } }
		#endregion

		public bool ReadFromDbRecord(System.Data.Common.DbDataRecord record)
		{
			try
			{
				// Any exception, such as a column missing from the record, is logged and gives
				// false, and fields read before it keep their new values. NULL integer columns
				// arrive as int.MinValue, so a NULL PrefixCommand reads as false.
				m_id = DbUtils.GetInt32(record[FLD_ID], FLD_ID);
				m_commandLine = DbUtils.GetString(record[FLD_COMMAND_LINE]);
				m_arguments = DbUtils.GetString(record[FLD_ARGUMENTS]);
				m_prefixCommand = DbUtils.GetInt32(record[FLD_PREFIX_COMMAND], FLD_PREFIX_COMMAND) > 0;
				m_user = DbUtils.GetString(record[FLD_USER]);
				m_domain = DbUtils.GetString(record[FLD_DOMAIN]);
				m_password = DbUtils.GetString(record[FLD_PASSWORD]);
				m_credentials = DbUtils.GetString(record[FLD_CREDENTIALS]);
				m_processID = DbUtils.GetInt32(record[FLD_PROCESS_ID], FLD_PROCESS_ID);
				m_state = (JobState)DbUtils.GetInt32(record[FLD_STATE], FLD_STATE);
				AtDate = DbUtils.GetDateTime(record[FLD_AT_DATE]);
				Recursion = (Recursion)DbUtils.GetInt32(record[FLD_RECURSION], FLD_RECURSION);
				RecursionData = DbUtils.GetString(record[FLD_RECURSION_DATA]);
				return true;
			}
			catch(Exception exc)
			{
				GalleniaEventLog.LogError(exc);
				return false;
			}
		}

		/// <summary>
		/// The state of the job, once its process is looked at: a running job whose process
		/// has ended is to be deleted when it runs once, else to be rescheduled
		/// </summary>
		public JobState GetJobRunningState()
		{
			// Processes are matched by ID alone, so a job stays Running while any process holds
			// that ID. Example: a Running job with Recursion.Daily whose process has gone becomes
			// Reschedule, and with Recursion.Once it becomes Delete. Other states are returned
			// unchanged.
			if(m_state == JobState.Running &&
				!Array.Exists(Process.GetProcesses(), delegate(Process p) { return p.Id == m_processID; }))
			{
				m_state = (Recursion == Recursion.Once) ? JobState.Delete : JobState.Reschedule;
			}
			return m_state;
		}

		/// <summary>
		/// Moves the job to its next run, or marks it to be deleted when it has none
		/// </summary>
		public new RescheduleResult Reschedule()
		{
			// The method hides Schedule.Reschedule rather than overriding it, so a call through a
			// Schedule reference moves the date without touching m_state. An error result leaves
			// the state as it was.
			RescheduleResult result = base.Reschedule();
			if(result == RescheduleResult.rescheduled)
				m_state = JobState.Scheduled;
			else if(result == RescheduleResult.noMoreInstance)
				m_state = JobState.Delete;
			return result;
		}

		public bool Update(OleDbConnection connection)
		{
			// An AtDate of DateTime.MinValue is written as NULL. The row is matched on m_id, so a
			// job that was never read updates nothing.
			return Execute(connection, "UPDATE " + GalleniaUtils.BracketString(TBL_JOBS) + " SET " +
				GalleniaUtils.BracketString(FLD_STATE) + Constants.SQL_EQUAL + (int)m_state + ", " +
				GalleniaUtils.BracketString(FLD_PROCESS_ID) + Constants.SQL_EQUAL + m_processID + ", " +
				GalleniaUtils.BracketString(FLD_AT_DATE) + Constants.SQL_EQUAL + DbUtils.DateTimeToString_SQL(AtDate) +
				" WHERE " + GalleniaUtils.BracketString(FLD_ID) + Constants.SQL_EQUAL + m_id);
		}

		public bool Delete(OleDbConnection connection)
		{
			return Execute(connection, "DELETE FROM " + GalleniaUtils.BracketString(TBL_JOBS) +
				" WHERE " + GalleniaUtils.BracketString(FLD_ID) + Constants.SQL_EQUAL + m_id);
		}

		private bool Execute(OleDbConnection connection, string sqlCommand)
		{
			try
			{
				OleDbCommand objCommand = new OleDbCommand(sqlCommand, connection);
				// Gives false both for a failing statement, which is logged with its SQL, and for
				// one that reports no affected rows.
				return (objCommand.ExecuteNonQuery() > 0);
			}
			catch(Exception exc)
			{
				GalleniaEventLog.LogError(exc.ToString() + ", sql:" + sqlCommand);
				return false;
			}
		}
	}
}
