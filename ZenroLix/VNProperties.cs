using System;
using System.Collections;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.IO;

namespace ZenroLix
{
	/// <summary>
	/// Reads numbered program options from the ini file when its path is set and the file exists,
	/// otherwise from the properties table of the database.
	/// </summary>
	public class VNProperties 
	{
		#region property constants
		
		private const string	DEFAULT_PROPERTIES_TABLE	= "tblProperty";

		//Field names
		private const string	FLD_ID						= "nID";
		private const string	FLD_NAME					= "tName";		
		private const string	FLD_VALUE					= "tValue";	
		
		//Collections keys
		private const string	KEY_NAME					= "Name";
		private const string	KEY_VALUE					= "Value";
		#endregion

		#region constructor
		/// <summary>
		/// Constructor for using a data base as propertie storing file.
		/// </summary>
		/// <param name="dbProperties">The Database</param>
		public VNProperties(OleDbConnection dbProperties)  
		{
			_dbProperties = dbProperties;
		}
		/// <summary>
		/// Constructor for using an Ini file as propertie storing file.
		/// </summary>
		/// <param name="strIniFile"></param>
		public VNProperties(string strIniFile)
		{
			_strIniFile = strIniFile;
		}
		#endregion

		#region private properties

		/// <summary>
		/// Connection instance to the database.
		/// </summary>
		private OleDbConnection _dbProperties;

		/// <summary>
		/// An ini file to use (for storing properties).
		/// </summary>
		private string _strIniFile;

		/// <summary>
		/// The table name that contains the values related to properties
		/// </summary>
		private string _strPropTable = DEFAULT_PROPERTIES_TABLE;

		#endregion

		#region public properties

		/// <summary>
		/// UseIniFile checks the path at every read, so setting this switches the source at the
		/// next GetPropertyValue.
		/// </summary>
		public string IniFile
		{
			get {return _strIniFile;}
			set {_strIniFile = value;}
		}

		/// <summary>
		/// The name goes into the SQL between square brackets.
		/// </summary>
		public string PropertyTable
		{
			get{return _strPropTable;}
			set{_strPropTable = value;}
		}
		#endregion

		#region Public Methods
		/// <summary>
		/// Get a propertie value from the INI file if it exists, otherwise from the database
		/// </summary>
		/// <param name="intPropertyID">The id of the propertie</param>
		/// <returns>The value of the propertie</returns>
		public string GetPropertyValue(int intPropertyID)
		{
			string strPropValue = "";

			// An ini path whose file is missing falls back to the database. An instance built from
			// a path has no connection, so that read fails inside the try, is logged and gives an
			// empty string.
			if(UseIniFile())
				strPropValue = GetPropertyValue_Ini(intPropertyID);
			else
			{
				GalleniaEventLog.LogInformation("Using db to get the program configuration options (not the INI file)");
				strPropValue = GetPropertyValue_DB(intPropertyID);
			}
			return strPropValue;
		}

        /// <summary>
        /// Determines whether [is use ini file].
        /// </summary>
        /// <returns>
        /// 	<c>true</c> if [is use ini file]; otherwise, <c>false</c>.
        /// </returns>
		private bool UseIniFile()
		{
			//If a file name was set and it exists...
			return ((_strIniFile != null) && System.IO.File.Exists(_strIniFile));
		}
	
		/// <summary>
		/// Return a propertie value from the database
		/// </summary>
		/// <param name="strPropertyID">the id of the property to read</param>
		/// <returns>The string value contained in the configuration table for the given property</returns>
		private string GetPropertyValue_DB(int strPropertyID)
		{
			OleDbDataReader orReader = null;
			string strResPropertyValue = "";
			try
			{
                // Example: id 3 with the default table gives SELECT [tValue] FROM [tblProperty]
                // WHERE [nID] = 3.
                string strqryPropertieValue = string.Format("SELECT [{0}] FROM [{1}] WHERE [{2}] = {3}", FLD_VALUE, _strPropTable, FLD_ID, strPropertyID);
				OleDbCommand cmdPropertieValue = new OleDbCommand(strqryPropertieValue, _dbProperties);
				
				orReader = cmdPropertieValue.ExecuteReader();
				// Only the first matching row is read. With no row the result stays empty.
				if(orReader != null && orReader.Read())
					strResPropertyValue = orReader.GetString(0);		
				}
			catch (Exception e)
			{
                // Failures are logged and swallowed, so a caller sees an empty string both for an
                // absent property and for a failed query.
                GalleniaEventLog.LogError(e);
            }
			finally
			{
				//close reader
				if(orReader != null)
					orReader.Close();
			}

			return strResPropertyValue;
		}

		/// <summary>
		/// Return an INI propertie value
		/// </summary>
		/// <param name="intPropertyID">the id of the property to read</param>
		/// <returns>The string value contained in the configuration file for the given property</returns>
		private string GetPropertyValue_Ini(int intPropertyID)
		{
			//Prepare INI 
			IniUtils iniProperties = new IniUtils(_strIniFile);

            //Get value...
			string strResPropertyValue = "";
			try
			{
				strResPropertyValue = iniProperties.ReadValue((intPropertyID.ToString()), KEY_VALUE);
			}
			catch(Exception e)
			{
				GalleniaEventLog.LogError(e);
			}

			return strResPropertyValue;
		}

		/// <summary>
		/// Collect muliples properties value from the database 
		/// </summary>
		/// <param name="intPropertyID">The prefix of the property names in which to look for</param>
		/// <returns></returns>
		private Hashtable GetMultiplePropertyValues_DB(int intPropertyID)
		{
			OleDbDataReader orReader = null;
			Hashtable myhashtableResults;

			try
			{
				myhashtableResults = new Hashtable();
				//Search for all <strPropertyName> string
                string strqryPropertieValue = string.Format("SELECT [{0}],[{2}] FROM [{1}] WHERE [{2}] LIKE '{3}%'", FLD_VALUE, _strPropTable, FLD_NAME, intPropertyID.ToString());
				OleDbCommand cmdPropertieValue = new OleDbCommand(strqryPropertieValue, _dbProperties);
				orReader = cmdPropertieValue.ExecuteReader();
				while(orReader != null && orReader.Read())
				{
					// Column 1 is tName and column 0 is tValue, in the order of the SELECT.
					string strKey = orReader.GetString(1);
					string strValue = orReader.GetString(0);
					myhashtableResults.Add(strKey, strValue);
				}
				return myhashtableResults;
			}
			catch (Exception e)
			{ 
                GalleniaEventLog.LogError(e);
				return null;
			}
			finally
			{
				//close reader
				if(orReader != null)
					orReader.Close();
			}
		}
        #endregion

        #region consts
        /// <summary>
        /// Each value is the id given to GetPropertyValue, which is the ini section or nID, so
        /// renumbering changes which stored option is read.
        /// </summary>
        public enum DiscDeployProperties
        {
            DefaultSite = 1,
            DefaultProfile = 2,
            IPRange = 3,
            DeleteOlderThan = 4,
            AutoDeploy = 5,
            RefreshInterval = 6,
            ServerLocation = 7,
            DeployUsingNetAddress = 8
        }
        #endregion
    }
}
