/*
 * Recomputes the stored deployment status of devices from the client version fields recorded for
 * them. ResolveAndSave builds an UPDATE statement and RunUpdateQuery executes it on the caller's
 * connection, logging the affected row count.
 */
using System;
using TalroLia;
using ZenroLix;
using System.Data.OleDb;

namespace Deployer
{
    /// <summary>
    /// Resolves status of Deployment.
    /// </summary>
    class DeploymentStatusResolver :Loggable
    {
        public void ResolveAndSave(System.Data.OleDb.OleDbConnection cnOleDB)
        {

            try
            {
                string strSQL = "UPDATE [" + DbDevice.TBL_DEVICES +
                 "]  INNER JOIN [DeviceInfo] ON [Devices].[ID]=[DeviceInfo].[DeviceID] SET [Devices].[nStatusID] = " + (int)SoftwareInstallationStatus.NotInstalled +
                 " WHERE ( [DeviceInfo].[ClientVersion] Is Null   OR [DeviceInfo].[ClientVersion]='')  AND ([DeviceInfo].[SiteClientVersion] Is Null   OR [DeviceInfo].[SiteClientVersion]='')";

                // Marks as Installed every device row with a non-null, non-empty client version or
                // site client version, whatever its current status, so it can overwrite Error or
                // ToBeDeployed set earlier in the run.
                strSQL = "UPDATE [" + DbDevice.TBL_DEVICES +
                    "]  SET [" + DbDevice.FLD_STATUS + "] = " + (int)SoftwareInstallationStatus.Installed +
                    " WHERE ( [" + DbDevice.FLD_CLIENT_VERSION + "] Is Not Null   AND [" + DbDevice.FLD_CLIENT_VERSION + "]<>'')  OR ([" +
                    DbDevice.FLD_SITE_CLIENT_VERSION + "] Is Not Null   AND [" + DbDevice.FLD_SITE_CLIENT_VERSION + "]<>'')";
                RunUpdateQuery(strSQL, cnOleDB);

            }
            catch (Exception ex)
            {
                GalleniaEventLog.LogError(ex);
            }
        }

        private void RunUpdateQuery(string strSQL,OleDbConnection cnOleDB)
        {
            try
            {
                OleDbCommand command = new OleDbCommand(strSQL,cnOleDB);
                // The command does not open the connection, so the caller must pass an open one;
                // errors are logged together with the SQL and not rethrown.
                int rows = command.ExecuteNonQuery();
                Log.Log(rows + " rows affected by sql: " + strSQL, GalleniaEventLog.EventLogLevel.debug);
            }
            catch (Exception ex)
            {
                GalleniaEventLog.LogError(ex + " for slq:" + strSQL);
            }
        }

    }
}
