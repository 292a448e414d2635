// Stand-in for Windows' OLE DB provider (System.Data.OleDb), whose types Mono leaves unimplemented.
// Only the members the suite calls; the SQL goes to MariaDB through MySqlConnector, with the
// connection string's Provider= dropped and the session in sql_mode MSSQL (brackets, as Access and
// SQL Server take them; NO_BACKSLASH_ESCAPES, as backslashes are plain characters there).
using System.Collections;
using System.Data.Common;
using MySqlConnector;

namespace System.Data.OleDb
{
	public class OleDbConnection
	{
		internal MySqlConnection m_connection;

		public OleDbConnection(string connectionString)
		{
			DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
			builder.ConnectionString = connectionString;
			builder.Remove("Provider");
			m_connection = new MySqlConnection(builder.ConnectionString);
		}

		public ConnectionState State
		{
			get { return m_connection.State; }
		}

		public void Open()
		{
			m_connection.Open();
			new MySqlCommand("SET SESSION sql_mode='MSSQL,NO_BACKSLASH_ESCAPES'", m_connection).ExecuteNonQuery();
		}

		public void Close()
		{
			m_connection.Close();
		}
	}

	public class OleDbCommand
	{
		private MySqlCommand m_command;

		public OleDbCommand(string commandText, OleDbConnection connection)
		{
			// A null connection throws here in this stub, unlike System.Data.OleDb, which accepts
			// it and fails only when the command runs.
			m_command = new MySqlCommand(commandText, connection.m_connection);
		}

		public OleDbDataReader ExecuteReader()
		{
			return new OleDbDataReader(m_command.ExecuteReader());
		}

		public int ExecuteNonQuery()
		{
			return m_command.ExecuteNonQuery();
		}

		public object ExecuteScalar()
		{
			return m_command.ExecuteScalar();
		}
	}

	public class OleDbDataReader : IEnumerable
	{
		private MySqlDataReader m_reader;

		internal OleDbDataReader(MySqlDataReader reader)
		{
			m_reader = reader;
		}

		public bool HasRows
		{
			get { return m_reader.HasRows; }
		}

		public bool Read()
		{
			return m_reader.Read();
		}

		public string GetString(int ordinal)
		{
			return m_reader.GetString(ordinal);
		}

		public void Close()
		{
			m_reader.Close();
		}

		public IEnumerator GetEnumerator()
		{
			return new DbEnumerator(m_reader);
		}
	}
}
