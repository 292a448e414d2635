/*
 * Writes a device's deployment state into the status column of the devices table, on the row
 * matched by the device's ID.
 */
using System;
using System.Data.OleDb;
using ZenroLix;

namespace TalroLia
{
	/// <summary>
	/// The deployment state of a device, kept in the device's status
	/// </summary>
	public class DbDeployment
	{
		private int m_deviceID = int.MinValue;
		private int m_state = (int)SoftwareInstallationStatus.NotInstalled;

		public int DeviceID { get { return m_deviceID; } set { m_deviceID = value; } }
		public int State { get { return m_state; } set { m_state = value; } }

		public bool UpdateState(OleDbConnection connection)
		{
			string sqlCommand = "UPDATE " + GalleniaUtils.BracketString(DbDevice.TBL_DEVICES) + " SET " +
				GalleniaUtils.BracketString(DbDevice.FLD_STATUS) + Constants.SQL_EQUAL + m_state +
				" WHERE " + GalleniaUtils.BracketString(DbDevice.FLD_ID) + Constants.SQL_EQUAL + m_deviceID;
			try
			{
				// Returns true only when the database reports an affected row. A device ID left at
				// its int.MinValue default names no real device, and a failing statement is logged
				// with its SQL and gives false.
				return (new OleDbCommand(sqlCommand, connection).ExecuteNonQuery() > 0);
			}
			catch(Exception exc)
			{
				GalleniaEventLog.LogError(exc.ToString() + ", sql:" + sqlCommand);
				return false;
			}
		}
	}
}
