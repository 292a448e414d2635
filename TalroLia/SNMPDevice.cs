/*
 * Loads the SNMP device table of an inventory site into SNMPDevice objects, each reading its IP
 * address and device type from one record, with NULL columns as empty strings.
 * SNMPDeviceCollection.Load opens its own connection from a site connection string, such as the
 * one GetSiteConnection returns, and closes it before returning.
 */
using System;
using System.Collections;
using System.Data.OleDb;
using ZenroLix;

namespace TalroLia
{
	/// <summary>
	/// A device that an inventory site found through SNMP
	/// </summary>
	public class SNMPDevice
	{
		public static readonly string TBL_SNMP_DEVICES = "SNMPDevices";
		public static readonly string FLD_IP_ADDRESS = "IPAddress";
		public static readonly string FLD_DEVICE_TYPE = "DeviceType";

		private string m_ipAddress = string.Empty;
		private string m_deviceType = string.Empty;

		public string IPAddress { get { return m_ipAddress; } }
		public string DeviceType { get { return m_deviceType; } }

		public SNMPDevice(System.Data.Common.DbDataRecord record)
		{
			m_ipAddress = DbUtils.GetString(record[FLD_IP_ADDRESS]);
			m_deviceType = DbUtils.GetString(record[FLD_DEVICE_TYPE]);
		}
	}

	/// <summary>
	/// The SNMP devices of an inventory site's database
	/// </summary>
	public class SNMPDeviceCollection : IEnumerable
	{
		private ArrayList aData = new ArrayList();

		public bool Load(string siteConnectionString, string filter)
		{
			OleDbConnection connection = null;
			OleDbDataReader reader = null;
			string sSql = "SELECT " + Constants.SQL_ALL + " FROM " + GalleniaUtils.BracketString(SNMPDevice.TBL_SNMP_DEVICES);
			// The filter is inserted after WHERE as written; a null or empty filter loads every
			// row.
			if(filter != null && filter.Length > 0)
				sSql += " WHERE " + filter;

			try
			{
				connection = new OleDbConnection(siteConnectionString);
				connection.Open();
				reader = new OleDbCommand(sSql, connection).ExecuteReader();
				// Rows are appended to earlier loads. On failure the error is logged, rows already
				// added stay, and false is returned; the finally closes the reader before its
				// connection.
				foreach(System.Data.Common.DbDataRecord record in reader)
				{
					aData.Add(new SNMPDevice(record));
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
				if(reader != null)
					reader.Close();
				if(connection != null)
					connection.Close();
			}
		}

		public IEnumerator GetEnumerator()
		{
			return aData.GetEnumerator();
		}
	}
}
