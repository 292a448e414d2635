/*
 * Templates are filled by string.Format with {0} to {2} in order, and table names in them are
 * already bracketed. The separators are joined into statements by the data classes, and
 * DATETIME_OUTPUT_FORMAT is the form DbUtils writes dates in.
 */
namespace TalroLia
{
	/// <summary>
	/// SQL fragments and formats shared by the data classes
	/// </summary>
	public class Constants
	{
		public static readonly string SQL_SELECT_FROM_WHERE = "SELECT {0} FROM [{1}] WHERE {2}";
		public static readonly string SQL_INSERT_INTO = "INSERT INTO [{0}] ({1}) VALUES ({2})";
		public static readonly string SQL_ALL = "*";
		public static readonly string SQL_EQUAL = " = ";
		public static readonly string SQL_AND = " AND ";
		public static readonly string SQL_OR = " OR ";
		public static readonly string SQL_IS_NULL = " IS NULL";

		public static readonly string DATETIME_OUTPUT_FORMAT = "yyyy-MM-dd HH:mm:ss";

		public static readonly string FLD_SHOW_IN_SUMMARY = "Show_In_Summary";
	}
}
