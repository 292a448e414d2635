/*
 * Keeps an in-memory list of DbJob objects, filled by LoadJobs from a query on the jobs table and
 * read back through Count, the indexer and enumeration. LoadJobs turns each data record into a
 * DbJob and appends it with AddJob, so calling it again adds more jobs to those already held.
 * Errors in adding, removing and loading are logged and come back as false rather than being
 * thrown.
 */
using System;
using System.Collections;
using System.Data.OleDb;
using ZenroLix;

namespace TalroLia
{
	public class DbJobList : IEnumerable
	{
		private ArrayList aData = new ArrayList();

		public bool AddJob(DbJob aJob)
		{
			try
			{
				aData.Add(aJob);
				return true;
			}
			catch(Exception exc)
			{
				GalleniaEventLog.LogError(exc);
			}
			return false;
		}

		public bool RemoveJob(DbJob aJob)
		{
			try
			{
				// If the job is not in the list, Remove does nothing, so this still returns true.
				aData.Remove(aJob);
				return true;
			}
			catch(Exception exc)
			{
				GalleniaEventLog.LogError(exc);
				return false;
			}
		}

		public int Count
		{
			get
			{
				return aData.Count;
			}
		}

		public DbJob this[int index]
		{
			get
			{
				return (DbJob)aData[index];
			}

		}

		public bool LoadJobs(Owners owner, OleDbConnection connection)
		{
			OleDbCommand objCommand;
			string sSql;
			OleDbDataReader reader = null;

			try
			{
				// Read the jobs for this owner from the database
				sSql = string.Format(Constants.SQL_SELECT_FROM_WHERE, Constants.SQL_ALL, DbJob.TBL_JOBS,
					GalleniaUtils.BracketString(DbJob.FLD_OWNER) + Constants.SQL_EQUAL +
						GalleniaUtils.SingleQuoteStringForSQL(owner.ToString()) + Constants.SQL_AND +
					"(" + GalleniaUtils.BracketString(DbJob.FLD_HOST) + Constants.SQL_EQUAL +
						GalleniaUtils.SingleQuoteStringForSQL(Environment.MachineName) + Constants.SQL_OR +
						GalleniaUtils.BracketString(DbJob.FLD_HOST) + Constants.SQL_EQUAL +
						GalleniaUtils.SingleQuoteStringForSQL(String.Empty) + Constants.SQL_OR +
						GalleniaUtils.BracketString(DbJob.FLD_HOST) + Constants.SQL_IS_NULL + ")");

				// The filter keeps rows that match the owner's name and whose host is this
				// machine, empty or NULL, so jobs with no host load on every machine.
				objCommand = new OleDbCommand(sSql, connection);

				reader = objCommand.ExecuteReader();

				// Process the records and add the jobs to the internal data
				if(reader.HasRows)
				{
					// The return value of AddJob is ignored here, so a failed add does not stop
					// the load.
					foreach(System.Data.Common.DbDataRecord record in reader)
					{
						DbJob aJob = new DbJob();
						aJob.ReadFromDbRecord(record);
						AddJob(aJob);
					}
				}

				return true;
			}
			catch(Exception exc)
			{
				GalleniaEventLog.LogError(exc);
				return false;
			}
			finally
			{
				// The reader is still null if building or executing the command fails, so the
				// close is guarded.
				if(reader != null)
				{
					reader.Close();
				}
			}
		}

		public IEnumerator GetEnumerator()
		{
			return aData.GetEnumerator();
		}

	}
}
