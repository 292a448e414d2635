/*
 * Holds DbDevice objects read from the devices table, each built with the program options given to
 * the constructor and filled by DbDevice.ReadFromDbRecord. Both LoadDevices overloads build a
 * SELECT and pass it to LoadDevicesBySQL, which adds the rows in the order they are read.
 */
using System;
using System.Collections;
using System.Data.OleDb;
using ZenroLix;

namespace TalroLia
{
	public class DbDeviceList : IEnumerable
	{
		private ArrayList aData = new ArrayList();
		private VNProperties m_programOptions;

		public DbDeviceList(VNProperties programOptions)
		{
			m_programOptions = programOptions;
		}

		public void AddDevice(DbDevice aDevice)
		{
			aData.Add(aDevice);
		}

		public int Count
		{
			get
			{
				return aData.Count;
			}
		}

		public DbDevice this[int index]
		{
			get
			{
				return (DbDevice)aData[index];
			}
		}

		/// <summary>
		/// Loads the devices that match a where clause (all of them when it is empty)
		/// </summary>
		public bool LoadDevices(OleDbConnection connection, string whereClause)
		{
			return LoadDevices(connection, whereClause, null);
		}

		/// <summary>
		/// Loads the devices that match a where clause, sorted on a field when one is given
		/// </summary>
		public bool LoadDevices(OleDbConnection connection, string whereClause, string orderBy)
		{
			// For whereClause nID = 5 and orderBy Name, the statement ends in WHERE nID = 5 ORDER
			// BY [Name]. The clause goes in as written, while orderBy is bracketed and so must be
			// one field name.
			string sSql = "SELECT " + Constants.SQL_ALL + " FROM " + GalleniaUtils.BracketString(DbDevice.TBL_DEVICES);
			if(whereClause != null && whereClause.Length > 0)
				sSql += " WHERE " + whereClause;
			if(orderBy != null && orderBy.Length > 0)
				sSql += " ORDER BY " + GalleniaUtils.BracketString(orderBy);
			return LoadDevicesBySQL(connection, sSql);
		}

		public bool LoadDevicesBySQL(OleDbConnection connection, string sqlCommand)
		{
			OleDbDataReader reader = null;

			try
			{
				OleDbCommand objCommand = new OleDbCommand(sqlCommand, connection);
				reader = objCommand.ExecuteReader();

				// Rows are appended to what the list already holds, so loading twice duplicates
				// devices; if reading fails midway, the rows added so far stay and false is
				// returned.
				foreach(System.Data.Common.DbDataRecord record in reader)
				{
					DbDevice aDevice = new DbDevice(m_programOptions);
					aDevice.ReadFromDbRecord(record);
					AddDevice(aDevice);
				}
				return true;
			}
			catch(Exception exc)
			{
				GalleniaEventLog.LogError(exc.ToString() + ", sql:" + sqlCommand);
				return false;
			}
			finally
			{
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
