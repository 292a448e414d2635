/*
 * Converts record values for the data classes, turning DBNull into the sentinels int.MinValue, an
 * empty string or DateTime.MinValue. On the way out, DateTime.MinValue becomes SQL NULL.
 */
using System;
using ZenroLix;

namespace TalroLia
{
	/// <summary>
	/// Conversions between the values of database records and the data classes
	/// </summary>
	public class DbUtils
	{
		public static int GetInt32(object value, string fieldName)
		{
			try
			{
				// A value that does not convert, such as non-numeric text, is logged with the
				// field name and also gives int.MinValue.
				return (value == DBNull.Value) ? int.MinValue : Convert.ToInt32(value);
			}
			catch(Exception exc)
			{
				GalleniaEventLog.LogError(exc.Message + ", field: " + fieldName);
				return int.MinValue;
			}
		}

		public static string GetString(object value)
		{
			return (value == DBNull.Value) ? "" : Convert.ToString(value);
		}

		public static DateTime GetDateTime(object value)
		{
			return (value == DBNull.Value) ? DateTime.MinValue : Convert.ToDateTime(value);
		}

		public static string DateTimeToString_SQL(DateTime value)
		{
			if(value == DateTime.MinValue)
				return "NULL";
			return GalleniaUtils.SingleQuoteStringForSQL(value.ToString(Constants.DATETIME_OUTPUT_FORMAT));
		}
	}
}
