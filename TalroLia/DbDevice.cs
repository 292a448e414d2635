/*
 * Keeps one row of a device table and an in-memory device object in step over OLE DB.
 * ReadFromDbRecord copies a row into fields, and both the private ReadFromDB lookups and the
 * public Load methods build SELECT statements from the column-name constants and read only the
 * first matching row. AddUpdate looks for a stored row by name and domain, then by net address,
 * merges the stored values in and updates that row by ID; if no row is found it inserts one with
 * the next free ID. PingSaveResults pings the device by name, records the outcome, address and
 * time, and writes the device back through Update. IsTimeToRefresh compares LastSeen with the
 * refresh interval read from the program options, and HasSameName compares names
 * case-insensitively, falling back to the part before the first dot.
 */
using System;
using ZenroLix;
using System.Data.OleDb;
using System.Data.Common;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Principal;

namespace TalroLia
{	
	/// <summary>
	/// The DbDevice class
	/// </summary>
	public class DbDevice : Loggable
    {
		#region Filedname definitions (must match db schema)
        /// <summary>
        /// Each FLD_ value is the exact column name that the SELECT, INSERT and UPDATE statements
        /// below put in brackets and that ReadFromDbRecord looks up in a row, so changing a value
        /// here changes which column every statement touches.
        /// </summary>
        public static readonly string FLD_ID = "nID";
        public static readonly string FLD_DEPLOYMENT_TIMESTAMP = "Deployment_Timestamp";
        public static readonly string FLD_LAST_DISCOVERED = "Last_Discovered";
        public static readonly string FLD_LAST_PINGED = "Last_Pinged";
        public static readonly string FLD_LAST_UPDATED = "LastUpdated";
        public static readonly string FLD_MACADDRESS = "Mac_Address";
        public static readonly string FLD_NAME = "Name";
        public static readonly string FLD_NETADDRESS = "Net_Address";
        public static readonly string FLD_NODENAME = "NODENAME";
        public static readonly string FLD_LAST_ONLINE_STATUS = "Last_Online_Status";
        public static readonly string FLD_OS_NAME = "OS_Name";
        public static readonly string FLD_OS_VERSION = "OS_Version";
        public static readonly string FLD_DOMAIN = "Domain";
        public static readonly string FLD_DEPLOYMENT_PROFILE_ID = "Deployment_Profile_ID";
        public static readonly string FLD_SITE = "Inventory_Site";
        public static readonly string FLD_SITE_CLIENT_VERSION = "VAM_Client_Version___from_Site";
        public static readonly string FLD_STATE = "nStateID";
        /// <summary>
        /// Status is read from and written to this column; FLD_STATE is not used by any statement
        /// in this class.
        /// </summary>
        public static readonly string FLD_STATUS = "nSubstateID";
        public static readonly string FLD_UPDATED_DATETIME = "dUpdatedDateTime";
        public static readonly string FLD_SOURCE_HOST = "Source_Host";
        public static readonly string FLD_TYPE = "Type";

        /// <summary>
        /// Holds the same column name as FLD_ID.
        /// </summary>
        public static readonly string FLD_DEVICE_ID = "nID";
        public static readonly string FLD_DEVICE_FULL_NAME = "DeviceFullName";

        /// <summary>
        /// ReadFromDbRecord reads the static analysis columns and Update writes them back, but Add
        /// leaves them out of its INSERT.
        /// </summary>
        public static readonly string FLD_CLIENT_VERSION = "VAM_Client_Version";
        public static readonly string FLD_CLIENT_LOCATION = "Client_Location";
        public static readonly string FLD_WEB_ID = "Web_ID";
        public static readonly string FLD_REVISION = "Revision";

        /// <summary>
        /// Only these two access columns are loaded and saved; AccessClientAdmin has no column
        /// constant.
        /// </summary>
        public static readonly string FLD_ACCESS_CLIENT_LOCATION = "Access_Client_Location";
        public static readonly string FLD_ACCESS_CLIENT_REGISTRY = "Access_Client_Registry";

        public static readonly string FLD_LAST_PUSH = "Last_Push";




        /******      TBLs     ********/
        public static readonly string TBL_DEVICES = "tblDts";
        /// <summary>
        /// Names the same table as TBL_DEVICES, which is the table every statement here uses.
        /// </summary>
        public static readonly string TBL_DEVICE_INFO = "tblDts";
        #endregion
        
        #region Vars
        /// <summary>
        /// int.MinValue marks a device that has been neither read from nor added to the table.
        /// AddUpdate and Add replace it with the row's ID, and Update then uses that ID in its
        /// WHERE clause.
        /// </summary>
        private int m_id = int.MinValue;
        private string m_name = string.Empty; 
        /// <summary>
        /// Holds the Domain column. ReadFromDbRecord fills it from FLD_DOMAIN, Add and Update write
        /// it back there, and ToString puts it before the name.
        /// </summary>
        private string m_path = string.Empty;
        private string m_netAddress = string.Empty;
        private string m_macAddress = string.Empty;
        /// <summary>
        /// Filled from the last-discovered column and set to the current time by a successful ping.
        /// The MinValue default makes IsTimeToRefresh report a refresh as due.
        /// </summary>
        private DateTime m_lastSeen = DateTime.MinValue;
        /// <summary>
        /// Read from the row, but neither Add nor Update writes it.
        /// </summary>
        private DateTime m_lastPinged = DateTime.MinValue;
        private DateTime m_deploymentTimeStamp = DateTime.MinValue;
        private string m_type = string.Empty;
        private string m_sourceHost = string.Empty;
        /// <summary>
        /// Kept only in memory. PingSaveResults and MergeWithExisting set it, and no statement
        /// reads or writes it.
        /// </summary>
        private Seekers m_seeker;
        private string m_inventorySite = string.Empty;
        /// <summary>
        /// int.MinValue stands for no status. GetStatusName turns it into the N/A text, and
        /// MergeWithExisting ignores a stored status that holds this value.
        /// </summary>
        private int m_status = int.MinValue;
        /// <summary>
        /// Update writes this value. MergeWithExisting copies the stored value in unless it equals
        /// int.MinValue.
        /// </summary>
        private int m_deployProfileID = 0;
        private string m_osVersion = string.Empty;
        private string m_clientVersion = string.Empty;
        private string m_siteClientVersion = string.Empty;
        /// <summary>
        /// After PingSaveResults this holds an IPStatus cast to int, so cast it back to IPStatus to
        /// read it.
        /// </summary>
        private int m_LastOnlineStatus = 0;
        private string m_strDeploymentLogsLocation = string.Empty;

        /// <summary>
        /// Example: the default of 1440 minutes is 24 hours, so a device last seen at 08:00 becomes
        /// due for a refresh after 08:00 the next day.
        /// </summary>
        private int m_RefreshInterval = 1440; //Interval in minutes to trigger a refresh of device status

        // Static Device Analysis
        private string m_strLastPush = string.Empty;
        private string m_strWebID = string.Empty;
        private string m_strRevision = string.Empty;
        private string m_strClientLocation = string.Empty;
        private string m_strUpdatesLocation = string.Empty;
        private string m_site = string.Empty;

        //*** Access Rights (ACL) *****
        private int m_lngAccessClientAdmin = 0;
        private int m_lngAccessClientLocation = 0;
        private int m_lngAccessClientRegistry = 0;

        /// <summary>
        /// Kept so that ReadFromDB can give the devices it creates the same options, and with them
        /// the same refresh interval.
        /// </summary>
        private VNProperties m_programOptions;
        #endregion

        #region Properties
        public string DeploymentLogsLocation
        {
            get { return m_strDeploymentLogsLocation; }
            set { m_strDeploymentLogsLocation = value; }
        }

        public int ID
        {
            get { return (m_id); }
            set { m_id = value; }
        }

        public string Name
        {
            get { return (m_name); }
            set { m_name = value; }
        }

        public string Path
        {
            get { return (m_path); }
            set { m_path = value; }
        }

        public string InventorySite
        {
            get { return (m_inventorySite); }
            set { m_inventorySite = value; }
        }

        // Static device analysis
        //The numeric ID of tblDts.Deployment_Profile_ID associated with this device (can be 0).
        public int DeployProfileID
        {
            get { return (m_deployProfileID); }
            set { m_deployProfileID = value; }
        }

        /// <summary>
        /// This is the raw value of the substate column; GetStatusName turns it into display text.
        /// </summary>
        public int Status
        {
            get { return (m_status); }
            set { m_status = value; }
        }

        public string NetAddress
        {
            get { return (m_netAddress); }
            set { m_netAddress = value; }
        }

        public string MacAddress
        {
            get { return (m_macAddress); }
            set { m_macAddress = value; }
        }

        public DateTime LastSeen
        {
            get { return (m_lastSeen); }
            set { m_lastSeen = value; }
        }

        public DateTime DeploymentTimeStamp
        {
            get { return (m_deploymentTimeStamp); }
            set { m_deploymentTimeStamp = value; }
        }

        /// <summary>
        /// PingSaveResults sets it, Update writes it, and ReadFromDbRecord reads it back as an
        /// integer.
        /// </summary>
        public int LastOnlineStatus
        {
            get { return (m_LastOnlineStatus); }
            set { m_LastOnlineStatus = value; }
        }

        // Static device analysis
        public string ClientVersion
        {
            get { return (m_clientVersion); }
            set { m_clientVersion = value; }
        }

        // Static device analysis
        public string LastPush
        {
            get { return (m_strLastPush); }
            set { m_strLastPush = value; }
        }

        // Static device analysis
        public string WebID
        {
            get { return (m_strWebID); }
            set { m_strWebID = value; }
        }
        // Static device analysis
        public string Revision
        {
            get { return (m_strRevision); }
            set { m_strRevision = value; }
        }
        // Static device analysis
        public string ClientLocation
        {
            get { return (m_strClientLocation); }
            set { m_strClientLocation = value; }
        }
        // Static device analysis
        public string UpdatesLocation
        {
            get { return (m_strUpdatesLocation); }
            set { m_strUpdatesLocation = value; }
        }

        /// <summary>
        /// A value set here replaces the one taken from the options. A zero or negative interval
        /// makes every device whose LastSeen is in the past due for a refresh.
        /// </summary>
        public int RefreshInterval
        {
            get { return (m_RefreshInterval); }
            set { m_RefreshInterval = value; }
        }

        public string Type
        {
            get { return (m_type); }
            set { m_type = value; }
        }

        public string SourceHost
        {
            get { return (m_sourceHost); }
            set { m_sourceHost = value; }
        }

        /// <summary>
        /// Holds the seeker that last pinged this device; it is never stored in the table.
        /// </summary>
        public Seekers Seeker
        {
            get { return (m_seeker); }
            set { m_seeker = value; }
        }

        //*** Access Rights (ACL) *****
        public int AccessClientAdmin
        {
            get { return (m_lngAccessClientAdmin); }
            set { m_lngAccessClientAdmin = value; }
        }

        public int AccessClientLocation
        {
            get { return (m_lngAccessClientLocation); }
            set { m_lngAccessClientLocation = value; }
        }

        public int AccessClientRegistry
        {
            get { return (m_lngAccessClientRegistry); }
            set { m_lngAccessClientRegistry = value; }
        }
        #endregion

		#region General
        /// <summary>
        /// programOptions must not be null, because GetPropertyValue is called on it at once and
        /// the reference is kept for devices that ReadFromDB creates later.
        /// </summary>
        public DbDevice(VNProperties programOptions)
        {
            m_programOptions = programOptions;
            int refreshInterval = 0;
            // When the option text does not parse, TryParse leaves 0. Example: "60" sets 60
            // minutes, while "abc" or "-5" fails the positive test below and keeps 1440.
            int.TryParse(programOptions.GetPropertyValue((int)VNProperties.DiscDeployProperties.RefreshInterval), out refreshInterval);
            if (refreshInterval > 0)
            {
                m_RefreshInterval = refreshInterval;
            }
        }


        public override string ToString()
        {
            // Example: Path "CORP" and Name "PC1" give CORP\PC1. This text is what the log
            // messages in AddUpdate and MergeWithExisting show.
            return (m_path + "\\" + m_name);
        }

        /// <summary>
        /// Copies the columns into fields in the order listed, using the DbUtils converters. A
        /// missing column or a failed conversion throws, which is logged and returns false; fields
        /// assigned before the failing column keep their new values. The seeker, the updates
        /// location and the admin access value are left untouched.
        /// </summary>
        public bool ReadFromDbRecord(System.Data.Common.DbDataRecord row)
        {
            try
            {
                m_id = DbUtils.GetInt32(row[FLD_ID], FLD_ID);
                m_name = DbUtils.GetString(row[FLD_NAME]);
                // The Domain column is what fills Path.
                m_path = DbUtils.GetString(row[FLD_DOMAIN]);
                m_netAddress = DbUtils.GetString(row[FLD_NETADDRESS]);
                m_macAddress  = DbUtils.GetString(row[FLD_MACADDRESS]);
                m_lastSeen = DbUtils.GetDateTime(row[FLD_LAST_DISCOVERED]);
                m_lastPinged = DbUtils.GetDateTime(row[FLD_LAST_PINGED]);
                m_deploymentTimeStamp = DbUtils.GetDateTime(row[FLD_DEPLOYMENT_TIMESTAMP]);
                m_type = DbUtils.GetString(row[FLD_TYPE]);
                m_sourceHost = DbUtils.GetString(row[FLD_SOURCE_HOST]);
                m_status = DbUtils.GetInt32(row[FLD_STATUS], FLD_STATUS);
                m_inventorySite = DbUtils.GetString(row[FLD_SITE]);
                m_deployProfileID = DbUtils.GetInt32(row[FLD_DEPLOYMENT_PROFILE_ID], FLD_DEPLOYMENT_PROFILE_ID);
                m_LastOnlineStatus = DbUtils.GetInt32(row[FLD_LAST_ONLINE_STATUS], FLD_LAST_ONLINE_STATUS);
                
                // Static Device Analysis
                m_clientVersion = DbUtils.GetString(row[FLD_CLIENT_VERSION]);
                m_strClientLocation = DbUtils.GetString(row[FLD_CLIENT_LOCATION]);
                m_strLastPush = DbUtils.GetString(row[FLD_LAST_PUSH]);
                m_strRevision = DbUtils.GetString (row[FLD_REVISION]);
                m_strWebID = DbUtils.GetString(row[FLD_WEB_ID]);

                //*** Access Rights (ACL) *****
                m_lngAccessClientRegistry = DbUtils.GetInt32(row[FLD_ACCESS_CLIENT_REGISTRY], FLD_ACCESS_CLIENT_REGISTRY);
                m_lngAccessClientLocation = DbUtils.GetInt32(row[FLD_ACCESS_CLIENT_LOCATION], FLD_ACCESS_CLIENT_LOCATION);

            }
            catch(Exception e)
            {
                // The error is logged here rather than passed on, so callers learn of the failure
                // only from the false result.
                GalleniaEventLog.LogError(e);
                return (false);
            }

            return (true);
        }

		/// <summary>
		/// Fetches a DbDevice from the DB Devices database
		/// </summary>
		/// <param name="connection">an opened OleDbConnection to a Devices DB</param>
		/// <param name="name">the name of the device</param>
        /// <param name="path">the path of the device</param>
        /// <returns>a DbDevice or null</returns>
        private DbDevice ReadFromDBByName(OleDbConnection connection, string name,
                                                    string path)
		{
            
			// The format below takes the field list, the table and the condition, in the same
			// order as the string.Format call fills them.
			string sqlCommand = Constants.SQL_SELECT_FROM_WHERE;

            string strFields = Constants.SQL_ALL;
            string strTable = TBL_DEVICES;
            // Both Name and Domain must match. A device with the same name in another domain is
            // not found here, and AddUpdate then tries the net address instead.
            string strCondition = GalleniaUtils.BracketString(FLD_NAME) + Constants.SQL_EQUAL 
                        + GalleniaUtils.SingleQuoteStringForSQL(name)
                        + Constants.SQL_AND
                        + GalleniaUtils.BracketString(FLD_DOMAIN) + Constants.SQL_EQUAL
                        + GalleniaUtils.SingleQuoteStringForSQL(path);

			sqlCommand = string.Format(sqlCommand,  strFields, strTable, strCondition);

            // Returns a new DbDevice filled from the first matching row, or null when there is
            // none.
            return ReadFromDB(connection, sqlCommand);
        }

        /// <summary>
        /// Matches on the net address alone, so if several rows share that address, the first row
        /// the database returns is used.
        /// </summary>
        private DbDevice ReadFromDBByNetAddress(OleDbConnection connection, string strNetAddress)
        {
            string sqlCommand = string.Format(Constants.SQL_SELECT_FROM_WHERE,
                                                Constants.SQL_ALL,
                                                TBL_DEVICES,
                                                GalleniaUtils.BracketString(FLD_NETADDRESS) + Constants.SQL_EQUAL + GalleniaUtils.SingleQuoteStringForSQL(strNetAddress)
                                                );
            return ReadFromDB(connection, sqlCommand);
        }

        /// <summary>
        /// Runs a SELECT and returns a separate DbDevice that holds the first row, or null when
        /// there are no rows or the command throws.
        /// </summary>
        private DbDevice ReadFromDB(OleDbConnection connection, string sqlCommand)
        {
            DbDevice dbDev = null;
            OleDbDataReader reader = null;

            try
            {
                OleDbCommand objCommand = new OleDbCommand(sqlCommand, connection);
                reader = objCommand.ExecuteReader();

                // With no rows the result stays null, and AddUpdate reads that as "not stored
                // yet".
                if (reader.HasRows == true)
                {
                    // This is a new instance, not this one, so the caller can merge the stored
                    // values into the device it is about to save.
                    dbDev = new DbDevice(m_programOptions);

                    foreach (DbDataRecord row in reader)
                    {
                        // Only the first row is read, and the instance is returned whether or not
                        // ReadFromDbRecord reports success.
                        dbDev.ReadFromDbRecord(row);
                        break; // break after the first one
                    }
                }

            }
            catch (Exception exception)
            {
                GalleniaEventLog.LogError(exception);
                dbDev = null;
            }
            finally
            {
                // The reader is closed on every path, including after an error, because an open
                // OleDbDataReader keeps its connection busy for later commands.
                if (reader != null)
                    reader.Close();
            }
            return (dbDev);
        }

        #endregion

        #region Database IO
        /// <summary>
        /// Saves this device as discovered. It looks for an existing row, merges the stored values
        /// in and updates that row by ID, or inserts a new row. It returns the result of Update or
        /// Add, or false after logging an exception.
        /// </summary>
        public bool AddUpdate(OleDbConnection connection, Seekers seeker)
        {
            try
            {
                bool bSearchByAlternateNames = true;
                

                Log.Log("\tVerifying if device [" + this.ToString() +
                            "] is also found in the discovery/deployer database.\r\n");

                // Search now by bother the name and the domain, and if that finds nothing, search by net address  
                DbDevice dbDev = this.ReadFromDBByName(connection, m_name, m_path);

                if (dbDev == null)
                {
                    // Because the flag above is set to true, a miss by name and domain is retried
                    // by net address.
                    if (bSearchByAlternateNames)
                    {
                        Log.Log("\t\tIt was not found with the name [" + this.ToString() +
                            "]. Trying with the network address.\r\n");

                        dbDev = this.ReadFromDBByNetAddress(connection, this.NetAddress);
                    }
                    else
                    {
                        Log.Log("\t\tIt was not found with the name [" + this.ToString() +
                            "]. Will not verify with the network address because it's not enabled.\r\n");
                    }
                }


                if (dbDev != null)
                {
                    //*** if the machine is found in the database, just update it with the new info discovered.
                    Log.Log("Updating a previous entry for device " + ToString() + " - " + NetAddress);

                    // if there is an old entry, we keep the db's device's ID
                    m_id = dbDev.ID; //*** 
                    // This must run after m_id is taken from the stored row and before Update,
                    // because Update writes every column it names from this instance.
                    MergeWithExisting(dbDev);

                    // Update targets the row whose ID was just copied, so a device found by net
                    // address gets its name and domain overwritten with the discovered ones.
                    return (this.Update(connection));
                }
                else
                {
                    Log.Log("DbDevice: Did not find a previous entry for device " + this.Name + "\\" + this.Path);
                    // The inserted row gets a fresh ID, and the columns Add does not list keep the
                    // table's defaults.
                    return (this.Add(connection));
                }
                
            }
            catch( Exception exception)
            {
                GalleniaEventLog.LogError(exception);
                return (false);
            }
        }

        /// <summary>
        /// Adds the device to the Device DB for the first time. No checking is done at this level
        /// to verify if there is an existing device in the Device DB. 
        /// </summary>
        /// <param name="connection">an open connection to the DB</param>
        /// <returns>true if successful</returns>
        public bool Add(OleDbConnection connection)
        {
            string sqlCommand = "";

            try
            {                // get the max ID from the records
                // Reads the largest stored ID. On an empty table MAX yields DBNull, the cast to
                // int throws, and the empty catch leaves id at 0.
                OleDbCommand objCommand = new OleDbCommand("SELECT MAX(" + FLD_ID + ") FROM [" + TBL_DEVICES + "]", connection);
                int id = 0;
                try
                {
                    id = (int)objCommand.ExecuteScalar();
                }
                catch (Exception)
                {
                }
                // Example: stored IDs 3, 7 and 12 give a new ID of 13, and an empty table gives 1.
                id++; // the new id will be max id + 1

                

                // Inserts nine columns, with values in the same order: ID, name, domain, last
                // discovered, net address, MAC address, source host, type and status. Text goes
                // through SingleQuoteStringForSQL, the date through DateTimeToString_SQL, and the
                // numbers go in unquoted.
                sqlCommand = string.Format(Constants.SQL_INSERT_INTO, TBL_DEVICES,
                                GalleniaUtils.BracketString(FLD_ID) + ", " +
                                GalleniaUtils.BracketString(FLD_NAME) + ", " +
                                GalleniaUtils.BracketString(FLD_DOMAIN) + ", " +
                                GalleniaUtils.BracketString(FLD_LAST_DISCOVERED) + ", " +
                                GalleniaUtils.BracketString(FLD_NETADDRESS) + ", " +
                                GalleniaUtils.BracketString(FLD_MACADDRESS) + ", " +
                                GalleniaUtils.BracketString(FLD_SOURCE_HOST) + ", " +
                                GalleniaUtils.BracketString(FLD_TYPE) + ", " +
                                GalleniaUtils.BracketString(FLD_STATUS),
                                 id + ", " + 
                                 GalleniaUtils.SingleQuoteStringForSQL(m_name) + ", " +
                                 GalleniaUtils.SingleQuoteStringForSQL(m_path) + ", " +
                                 DbUtils.DateTimeToString_SQL(m_lastSeen) + ", " +
                                 GalleniaUtils.SingleQuoteStringForSQL(m_netAddress) + ", " +
                                 GalleniaUtils.SingleQuoteStringForSQL(m_macAddress) + ", " +
                                 GalleniaUtils.SingleQuoteStringForSQL(m_sourceHost) + ", " +
                                 GalleniaUtils.SingleQuoteStringForSQL(m_type) + ", " +
                                 m_status);

                objCommand = new OleDbCommand(sqlCommand, connection);

                int nRowsAffected = objCommand.ExecuteNonQuery();
                // ID on this instance changes only when the insert reports an affected row, so a
                // failed insert leaves the previous ID in place.
                if (nRowsAffected != 0)
                    ID = id;

                return (nRowsAffected > 0);
            }
            catch (Exception exception)
            {
                // The SQL text is logged along with the exception, so a failing statement can be
                // read in the event log.
                GalleniaEventLog.LogError(exception.ToString() + ", sql:" + sqlCommand);
                return (false);
            }
        }

        /// <summary>
        /// Updates the device
        /// </summary>
        /// <param name="connection">an open connection to the DB</param>
        /// <returns>true if successful</returns>
        public bool Update(OleDbConnection connection)
        {
            string sqlCommand = "";
            try
            {

                // Rewrites every listed column from this instance in the row whose ID column
                // equals ID. The instance therefore needs the stored row's ID and a current value
                // for each column, because a field left at its default overwrites the stored
                // value. The show-in-summary column is set to the quoted literal -1 on every call.
                sqlCommand = "UPDATE " + TBL_DEVICES + " SET " +
                GalleniaUtils.BracketString(FLD_NAME) + "=" + GalleniaUtils.SingleQuoteStringForSQL(m_name) + "," +
                  GalleniaUtils.BracketString(FLD_DOMAIN) + "=" + GalleniaUtils.SingleQuoteStringForSQL(m_path) + "," +
                 GalleniaUtils.BracketString(FLD_NETADDRESS) + "=" + GalleniaUtils.SingleQuoteStringForSQL(m_netAddress) + "," + 
                 GalleniaUtils.BracketString(FLD_MACADDRESS) + "=" + GalleniaUtils.SingleQuoteStringForSQL(m_macAddress) + "," +
                GalleniaUtils.BracketString(FLD_LAST_DISCOVERED) + "=" + DbUtils.DateTimeToString_SQL(m_lastSeen) + "," +

                //*** We also override the type because we want to re-evaluate/display the latest status later.
                GalleniaUtils.BracketString(FLD_TYPE) + "=" + GalleniaUtils.SingleQuoteStringForSQL(m_type) + "," +
                GalleniaUtils.BracketString(FLD_SOURCE_HOST) + "=" + GalleniaUtils.SingleQuoteStringForSQL(m_sourceHost) + "," +
                GalleniaUtils.BracketString(Constants.FLD_SHOW_IN_SUMMARY) + "=" + GalleniaUtils.SingleQuoteStringForSQL("-1") + "," +

                GalleniaUtils.BracketString(FLD_STATUS) + "=" + m_status + "," +
                GalleniaUtils.BracketString(FLD_SITE) + "=" + GalleniaUtils.SingleQuoteStringForSQL(m_inventorySite) + "," +
                GalleniaUtils.BracketString(FLD_DEPLOYMENT_PROFILE_ID) + "=" + m_deployProfileID + "," +
                GalleniaUtils.BracketString(FLD_DEPLOYMENT_TIMESTAMP) + "=" + DbUtils.DateTimeToString_SQL(m_deploymentTimeStamp) + "," +
                GalleniaUtils.BracketString(FLD_LAST_ONLINE_STATUS) + "=" + this.LastOnlineStatus + "," +
                // Static Device Analysis
                GalleniaUtils.BracketString(FLD_CLIENT_VERSION) + "=" + GalleniaUtils.SingleQuoteStringForSQL(m_clientVersion) + "," +
                GalleniaUtils.BracketString(FLD_CLIENT_LOCATION) + "=" + GalleniaUtils.SingleQuoteStringForSQL(this.m_strClientLocation) + "," +
                GalleniaUtils.BracketString(FLD_LAST_PUSH) + "=" + GalleniaUtils.SingleQuoteStringForSQL(this.m_strLastPush) + "," +
                GalleniaUtils.BracketString(FLD_REVISION) + "=" + GalleniaUtils.SingleQuoteStringForSQL(this.m_strRevision) + "," +
                GalleniaUtils.BracketString(FLD_WEB_ID) + "=" + GalleniaUtils.SingleQuoteStringForSQL(this.m_strWebID) + "," +
                //*** Access Rights (ACL) *****
                GalleniaUtils.BracketString(FLD_ACCESS_CLIENT_LOCATION) + "=" + m_lngAccessClientLocation + "," +
                GalleniaUtils.BracketString(FLD_ACCESS_CLIENT_REGISTRY) + "=" + m_lngAccessClientRegistry +

                " WHERE " +
                GalleniaUtils.BracketString(FLD_ID) + "=" + ID.ToString();

                // The full statement is logged at debug level before it runs.
                GalleniaEventLog.LogInformation(sqlCommand, GalleniaEventLog.EventLogLevel.debug);

                OleDbCommand objCommand = new OleDbCommand(sqlCommand, connection);
                // Returns true only when a row with that ID exists. When none matches,
                // ExecuteNonQuery returns 0 and the result is false without an exception.
                return (objCommand.ExecuteNonQuery() > 0);
            }
            catch (Exception exception)
            {
                GalleniaEventLog.LogError(exception.ToString() + ", sql:" + sqlCommand);
                return (false);
            }
        }

        /// <summary>
        /// Add combined information between two devices with the same MAC address
        /// </summary>
        /// <param name="other">another DbDevice with teh same MAC address</param>
        private void MergeWithExisting(DbDevice other)
        {
            // Fills this discovered device from the stored one. Non-empty stored text replaces the
            // discovered text, Type and Seeker are copied as they are, LastSeen keeps the later
            // time, and numbers and dates are copied unless they hold their MinValue markers. Name
            // and ID are not changed here.
            Log.Log("Merging device with " + ToString() + " - " + NetAddress);

            if( other.Path != null && other.Path.Length > 0 )
                Path = other.Path;
            if( other.NetAddress != null && other.NetAddress.Length > 0 )
                NetAddress = other.NetAddress;
            if( other.MacAddress != null && other.MacAddress.Length > 0 )
                MacAddress = other.MacAddress;
            // Type is copied even when the stored value is empty.
            Type = other.Type;
            if( other.SourceHost != null && other.SourceHost.Length > 0 )
                SourceHost = other.SourceHost;
            Seeker = other.Seeker;
            // Example: with LastSeen discovered at 10:00 and stored at 09:00, 10:00 is kept; with
            // stored 11:00, it becomes 11:00.
            if( other.LastSeen > LastSeen )
                LastSeen = other.LastSeen;
            // A stored status replaces the discovered one unless it is the int.MinValue marker.
            if (other.m_status != int.MinValue)
                m_status = other.m_status;
            if (other.InventorySite != null && other.InventorySite.Length > 0)
                InventorySite = other.InventorySite;
            // keep what only the database knows of the device: Update writes it all back
            if (other.m_deployProfileID != int.MinValue)
                m_deployProfileID = other.m_deployProfileID;
            if (other.m_deploymentTimeStamp != DateTime.MinValue)
                m_deploymentTimeStamp = other.m_deploymentTimeStamp;
            // For the static analysis strings, a non-empty stored value wins and an empty one
            // leaves this device's value as it is.
            if (other.ClientVersion.Length > 0)
                ClientVersion = other.ClientVersion;
            if (other.ClientLocation.Length > 0)
                ClientLocation = other.ClientLocation;
            if (other.LastPush.Length > 0)
                LastPush = other.LastPush;
            if (other.Revision.Length > 0)
                Revision = other.Revision;
            if (other.WebID.Length > 0)
                WebID = other.WebID;
            // Stored access values are copied unless they hold the int.MinValue marker.
            if (other.AccessClientLocation != int.MinValue)
                AccessClientLocation = other.AccessClientLocation;
            if (other.AccessClientRegistry != int.MinValue)
                AccessClientRegistry = other.AccessClientRegistry;
       }

        #endregion

        #region Ping
        /// <summary>
        /// Fills this instance from the first row whose Name equals the argument, whatever its
        /// domain. Returns false when no row matches or an error is logged. Example: if PC1 exists
        /// in two domains, which row loads depends on the order the database returns.
        /// </summary>
        public bool LoadDeviceByName(OleDbConnection connection, string name)
        {
            try
            {
                string sqlCommand = string.Format(Constants.SQL_SELECT_FROM_WHERE,  
                                    Constants.SQL_ALL,                                              
                                    TBL_DEVICES ,
                                  GalleniaUtils.BracketString(FLD_NAME) + Constants.SQL_EQUAL + GalleniaUtils.SingleQuoteStringForSQL(name));

                return (this.LoadDeviceWithSQL(connection, sqlCommand));
            }
            catch (Exception exception)
            {
                GalleniaEventLog.LogError(exception);
                return (false);
            }
        }

        public bool LoadDeviceByID(OleDbConnection connection, int id)
        {
            try
            {
                // The ID goes into the condition unquoted.
                string sqlCommand = string.Format(Constants.SQL_SELECT_FROM_WHERE,
                                    Constants.SQL_ALL,
                                    TBL_DEVICES,
                                  GalleniaUtils.BracketString(FLD_ID) + Constants.SQL_EQUAL + id.ToString());

                return (this.LoadDeviceWithSQL(connection, sqlCommand));
            }
            catch (Exception exception)
            {
                GalleniaEventLog.LogError(exception);
                return (false);
            }
        }

        /// <summary>
        /// Fills this instance from the first row whose net address equals the argument, and
        /// returns false when none matches.
        /// </summary>
        public bool LoadDeviceByIP(OleDbConnection connection, string deviceIP)
        {
            try
            {
                //Load the device using it's IP
                string sqlCommand = string.Format(Constants.SQL_SELECT_FROM_WHERE,
                                    Constants.SQL_ALL,
                                    TBL_DEVICES,
                                  GalleniaUtils.BracketString(FLD_NETADDRESS) + Constants.SQL_EQUAL + GalleniaUtils.SingleQuoteStringForSQL(deviceIP));

                return (this.LoadDeviceWithSQL(connection, sqlCommand));
            }
            catch (Exception exception)
            {
                GalleniaEventLog.LogError(exception);
                return (false);
            }
        }

        //Loads the device with records with an SQL that can be supplied from
        //LoadDeviceByIP, LoadDeviceByName or LoadDeviceByID
        private bool LoadDeviceWithSQL(OleDbConnection connection, string sqlCommand)
        {
            OleDbDataReader reader = null;

            try
            {
                // Unlike ReadFromDB, this fills the current instance and does not create a new
                // one.
                bool deviceLoaded = false;
                OleDbCommand objCommand = new OleDbCommand(sqlCommand, connection);
                reader = objCommand.ExecuteReader();

                if (reader.HasRows == true)
                {
                    foreach (DbDataRecord row in reader)
                    {
                        ReadFromDbRecord(row);
                        // The flag is set as soon as a row is reached, whatever ReadFromDbRecord
                        // returns.
                        deviceLoaded = true;
                        break; // break after the first one
                    }
                }

                // Without rows the flag stays false and the fields keep their earlier values.
                return deviceLoaded;
            }
            catch (Exception exception)
            {
                GalleniaEventLog.LogError(exception);
                return (false);
            }
            finally
            {
                if (reader != null)
                    reader.Close();
            }
        }

        /// <summary>
        /// Returns the status name of the device (Not Installed, Installed, Installation Scheduled)
        /// </summary>
        /// <returns></returns>
        public string GetStatusName()
        {
            // Maps m_status against SoftwareInstallationStatus. Any other value, including the
            // int.MinValue default, gives the N/A text.
            string strStatus = "";
            switch (m_status)
            {
                case (int)SoftwareInstallationStatus.Error:
                    strStatus = "Error during installation"; break;
                case (int)SoftwareInstallationStatus.DeploymentInProgress:
                    strStatus = "Installation in progress"; break;
                case (int)SoftwareInstallationStatus.Installed:
                    strStatus = "Installed"; break;
                case (int)SoftwareInstallationStatus.ToBeDeployed:
                    strStatus = "Installation scheduled"; break;
                case (int)SoftwareInstallationStatus.NotInstalled:
                    strStatus = "Not installed"; break;
                default:
                    strStatus = "-- N/A --";
                    break;
            }
            return (strStatus);
        }


        /// <summary>
        /// Pings the host by m_name, maps any failure to an IPStatus, stores the outcome and writes
        /// the whole device back with Update. It returns the ping status whatever Update returns,
        /// or Unknown when no status could be determined.
        /// </summary>
        public IPStatus PingSaveResults(OleDbConnection connectionDB, Seekers pingedBySeeker)
        {
            IPStatus status = IPStatus.Unknown;

            try
            {
                PingReply reply = null;

                try
                {
                    // Send the ping
                    Ping ping = new Ping();
                    // Send is given a host name, so name resolution happens first. Resolution and
                    // socket failures arrive as a PingException, which is handled below.
                    reply = ping.Send(m_name);
                    ping.Dispose();
                    // A reply that is not Success, such as TimedOut, arrives here without an
                    // exception.
                    status = reply.Status;                    
                }
                catch (PingException pingException)
                {
                    GalleniaEventLog.LogInformation(pingException + ", Ping Exception for device with name:" + m_name);

                    // HostNotFound maps to DestinationUnreachable. NetworkDown and
                    // NetworkUnreachable both map to DestinationNetworkUnreachable, and
                    // HostUnreachable and HostDown both map to DestinationHostUnreachable.
                    if (pingException.InnerException is SocketException)
                    {
                        SocketException se = (SocketException)pingException.InnerException;

                        SocketError sError = se.SocketErrorCode;

                        switch (sError)
                        {
                            case SocketError.NetworkDown:
                                status = IPStatus.DestinationNetworkUnreachable;
                                break;

                            case SocketError.NetworkUnreachable:
                                status = IPStatus.DestinationNetworkUnreachable;
                                break;

                            case SocketError.HostNotFound:
                                status = IPStatus.DestinationUnreachable;
                                break;

                            case SocketError.HostUnreachable:
                                status = IPStatus.DestinationHostUnreachable;
                                break;

                            case SocketError.HostDown:
                                status = IPStatus.DestinationHostUnreachable;
                                break;

                            case SocketError.TimedOut:
                                status = IPStatus.TimedOut;
                                break;

                            default:
                                status = IPStatus.Unknown;
                                break;
                        }
                    }
                    else
                    {
                        // Any other inner exception carries no socket error code, so the status is
                        // Unknown.
                        status = IPStatus.Unknown;
                    }
                }
                catch (Exception exception)
                {
                    GalleniaEventLog.LogError(exception + ", Name:" + m_name);
                    status = IPStatus.Unknown;
                }

                // The status is stored even when the ping failed, so LastOnlineStatus reflects the
                // latest attempt.
                LastOnlineStatus = (int) status;
                Log.Log("Ping to " + m_name + " returned " + status);

                //Update the IP Address
                if( reply != null && reply.Address !=null )
				{
                    // Only an IPv4 reply address replaces the stored net address; an IPv6 reply
                    // leaves it unchanged.
                    if (reply.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && m_netAddress != reply.Address.ToString())
                    {
                        m_netAddress = reply.Address.ToString();
                    }
				}

                // LastSeen moves only on Success, so a failed ping does not delay the next refresh
                // that IsTimeToRefresh reports.
                if (status == IPStatus.Success)
                    m_lastSeen = System.DateTime.Now;

				// This machine is recorded as the source host, and Update saves it. The seeker is
				// kept only in memory.
				m_sourceHost = Environment.MachineName;
				m_seeker = pingedBySeeker;

                //Save the device
                Update(connectionDB);

                return (status);
            }
            catch (Exception exception)
            {
                // An exception after the ping still returns the status found so far.
                GalleniaEventLog.LogError(exception + ", Name:" + m_name);
                return (status);
            }
        }

        public bool IsTimeToRefresh()
        {
            try
            {
                // Example: last seen at 08:00 on day 1 with an interval of 1440 gives 08:00 on day
                // 2, so a check at 09:00 on day 2 reports due and a check at 07:00 does not.
                if ((m_lastSeen.AddMinutes(m_RefreshInterval) < DateTime.Now))
                {
                    Log.Log("It is time to refresh device " + this.m_name + ". Last Discovered: "
                        + this.m_lastSeen
                        + ", Interval: " + this.m_RefreshInterval + " .\r\n");
                    return true;
                }
                else
                {
                    Log.Log("It is NOT time to refresh device " + this.m_name + ". Last Discovered: "
                        + this.m_lastSeen
                        + ", Interval: " + this.m_RefreshInterval + " .\r\n");
                    return false;
                }
            }
            catch (Exception exception)
            {
                // AddMinutes throws when the sum falls outside DateTime's range; the error is
                // logged and the device is reported as not due.
                GalleniaEventLog.LogError(exception);
                return (false);
            }
        }
        #endregion

        /// <summary>
        /// Example: "PC1" and "pc1.corp.local" fail the first comparison, then both reduce to "pc1"
        /// and match. "pc1.a" and "pc1.b" also count as the same name.
        /// </summary>
        public bool HasSameName(string sDeviceNameToCompare)
        {
            bool bRes = false;

            

            // Compare the whole computer name (full qualified)
            if (this.Name.Equals(sDeviceNameToCompare, StringComparison.CurrentCultureIgnoreCase)) 
                bRes = true;
            // Compare only the netbios name
            else if (GetNonFullyQualifiedName(this.Name).Equals(GetNonFullyQualifiedName(sDeviceNameToCompare), StringComparison.CurrentCultureIgnoreCase))
                bRes = true;

            return bRes;
        }

        
        private string GetNonFullyQualifiedName(String strDeviceName)
        {
            string strReturnedString = strDeviceName;

            // Keeps the text before the first dot. Example: "pc1.corp.local" becomes "pc1", and a
            // name without a dot is returned as it is.
            int idx = strDeviceName.IndexOf(".");
            // Requiring idx > 0 means a name that starts with a dot is returned whole rather than
            // reduced to nothing.
            if (idx > 0)
                strReturnedString = strDeviceName.Substring(0, idx);

            return strReturnedString;
        }
	}
}
