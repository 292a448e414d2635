using System;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;

namespace MqDBTools404
{
    public enum cenDataStoreType { kTypeMySQL5 }

    public enum cenProviderType { kProviderMySQLi }
}

namespace ZenroLix
{
    /// <summary>
    /// A data store reached through OLE DB; its one connection is opened on first use and reused.
    /// </summary>
    public class VNDataStore
    {
        private string m_connectionString;
        private OleDbConnection m_connection;

        public VNDataStore(string dbName, string server, MqDBTools404.cenDataStoreType dataStoreType,
                           MqDBTools404.cenProviderType providerType, string user, string password, string options)
        {
            // MySQL is reached through the OLE DB provider for ODBC; the builder quotes values that hold ';' or '='
            DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
            builder["Provider"] = "MSDASQL";
            builder["Data Source"] = server;
            builder["Initial Catalog"] = dbName;
            builder["User ID"] = user;
            builder["Password"] = password;
            m_connectionString = builder.ConnectionString;
        }

        /// <summary>
        /// Every caller of this instance gets the same connection object.
        /// </summary>
        public OleDbConnection GetConnection()
        {
            if (m_connection == null)
                m_connection = new OleDbConnection(m_connectionString);
            // Reopens a closed connection, so one caller closing it does not break later callers.
            if (m_connection.State != ConnectionState.Open)
                m_connection.Open();
            return m_connection;
        }
    }
}
