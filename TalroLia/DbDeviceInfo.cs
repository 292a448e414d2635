/*
 * Reads rows of the device-info table into DbDeviceInfo objects, either all of them or the row of
 * one device. DbDeviceInfoList.Read runs the query and fills each object through ReadFromDbRecord,
 * logging and rethrowing any failure.
 */
using System;
using System.Collections;
using System.Data.OleDb;
using ZenroLix;

namespace TalroLia
{
	/// <summary>
	/// What the inventory site reports of a device: the client version it saw, and when
	/// </summary>
	public class DbDeviceInfo
	{
		private string m_siteClientVersion = string.Empty;
		private DateTime m_lastReached = DateTime.MinValue;

		public string SiteClientVersion { get { return m_siteClientVersion; } }
		public DateTime LastReached { get { return m_lastReached; } }

		public bool LoadDeviceInfoByDeviceID(OleDbConnection connection, int deviceID)
		{
			string sSql = string.Format(Constants.SQL_SELECT_FROM_WHERE, Constants.SQL_ALL, DbDevice.TBL_DEVICE_INFO,
				GalleniaUtils.BracketString(DbDevice.FLD_DEVICE_ID) + Constants.SQL_EQUAL + deviceID);
			// Only the first matching row is copied. With no row the method returns false and
			// leaves the fields as they were; query errors are not caught here.
			foreach(DbDeviceInfo info in DbDeviceInfoList.Read(connection, sSql))
			{
				m_siteClientVersion = info.m_siteClientVersion;
				m_lastReached = info.m_lastReached;
				return true;
			}
			return false;
		}

		public void ReadFromDbRecord(System.Data.Common.DbDataRecord record)
		{
			m_siteClientVersion = DbUtils.GetString(record[DbDevice.FLD_SITE_CLIENT_VERSION]);
			// The last-updated column fills LastReached; NULL columns become an empty string and
			// DateTime.MinValue.
			m_lastReached = DbUtils.GetDateTime(record[DbDevice.FLD_LAST_UPDATED]);
		}
	}

	public class DbDeviceInfoList : ArrayList
	{
		public void LoadDeviceInfo(OleDbConnection connection)
		{
			AddRange(Read(connection, "SELECT " + Constants.SQL_ALL + " FROM " + GalleniaUtils.BracketString(DbDevice.TBL_DEVICE_INFO)));
		}

		internal static ArrayList Read(OleDbConnection connection, string sqlCommand)
		{
			ArrayList infos = new ArrayList();
			OleDbDataReader reader = null;
			try
			{
				reader = new OleDbCommand(sqlCommand, connection).ExecuteReader();
				foreach(System.Data.Common.DbDataRecord record in reader)
				{
					DbDeviceInfo info = new DbDeviceInfo();
					info.ReadFromDbRecord(record);
					infos.Add(info);
				}
			}
			catch(Exception exc)
			{
				GalleniaEventLog.LogError(exc.ToString() + ", sql:" + sqlCommand);
				// Rethrown after logging, so callers must handle the error; DbDeviceList returns
				// false instead.
				throw;
			}
			finally
			{
				if(reader != null)
					reader.Close();
			}
			return infos;
		}
	}
}
