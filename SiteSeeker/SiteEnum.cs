/*
 * Loads site names from the registry and opens each site in turn. For every node a site reports,
 * it finds the matching device record in the database and corrects that record's status, type and
 * site. It then reads the site's SNMP devices through the site connection string and copies their
 * device types onto records matched by IP address. All of this runs inside the constructor, and
 * each site is closed whether or not it opened.
 */
using System;
using System.Collections;
using System.Collections.Specialized;	// NameValueCollection

using MelneZo;
using TalroLia;
using ZenroLix;
using DravaVik;


namespace SiteSeeker
{
	/// <summary>
	/// Summary description for SiteSeeker.
	/// </summary>
	public class SiteEnum : Loggable
	{
		private const string SNMP_TYPE_PRINTER = "Printer";
		/// <summary>
		/// Set first in the constructor, then used by SyncSNMPDevices for lookups and for the
		/// connection passed to Update.
		/// </summary>
		private SystemDB db;

		/// <summary>
		/// Creating the object runs the whole pass; there is nothing else to call afterwards.
		/// </summary>
		public SiteEnum(SystemDB db)
		{
			this.db = db;
			Log.Log("Loading sites from registry...\r\n");
			ArrayList siteNames = new System.Collections.ArrayList();
			mNetSite.LoadSitesFromRegistry(ref siteNames);
			
			string siteConnStr = ""; 

			// A site that fails to open is only logged, and the loop moves on to the next one.
			foreach (string siteName in siteNames)
			{
				Log.Log("\r\nOpening site named [" + siteName + "]. ");
				mNetSite site = new mNetSite(siteName);

				if (site.OpenSite())
				{
					Log.Log("... opened.\r\n");
					// get the connection string
					siteConnStr = site.GetSiteConnection();
					Log.Log("SiteConnStr:"+siteConnStr+"\r\n");

					// retrieve the nodes of the network
					ArrayList nodes = new ArrayList();
					site.GetAllNodes(ref nodes);
					Log.Log("A total of " + nodes.Count + " nodes were identified in this site.\r\n");
					
					// update nodes in the site into the DDD db
					foreach( mNodeInfo node in nodes )
					{
						// Nodes with no matching record (null) are skipped; no records are created
						// here.
						DbDevice device = db.GetDeviceByVAMNode( node );
						if( device != null )
						{
							// check the status for updates
							bool bChange = false;

							// Installed, ToBeDeployed and Error are kept as they are; any other
							// status becomes Installed.
							if( device.Status != (int)SoftwareInstallationStatus.Installed
								&& device.Status != (int)SoftwareInstallationStatus.ToBeDeployed
								&& device.Status != (int)SoftwareInstallationStatus.Error )
							{
								device.Status = (int)SoftwareInstallationStatus.Installed;
								bChange = true;
							}
							
							if( device.Type != DeviceTypes.NetworkDevice.ToString() )
							{
								device.Type = DeviceTypes.NetworkDevice.ToString();
								bChange = true;
							}
							
							// If a node appears in more than one site, the last site processed is
							// the one stored.
							if( device.InventorySite != siteName )
							{
								device.InventorySite = siteName;
								bChange = true;
							}
							
							if( bChange )
								device.Update( db.DataStore.GetConnection() );
						}
					}

					// Runs after the node updates, so a device matched in both passes ends with
					// the SNMP type.
					SyncSNMPDevices(siteConnStr);
				}
				else
				{
					Log.Log("... could not open.\r\n");
				}
				
				// Also reached when OpenSite returned false.
				site.CloseSite();
			
			} // foreach sitename
			
		} // public SiteEnum()

		public void SyncSNMPDevices(String sSiteConnStr)
		{
			Log.Log("Retrieving SNMP Devices from VAM site \r\n");
			
			SNMPDeviceCollection devices = new SNMPDeviceCollection();
			devices.Load(sSiteConnStr,"");
			DbDevice device = null;
			foreach (SNMPDevice sd in devices)
			{
				Log.Log("Found SNMP Printer in address:" + sd.IPAddress+"\r\n");
				device = db.GetDeviceByIP(sd.IPAddress);
				//If we find the printer in the DDD
				if (device.ID != int.MinValue)
				{                               
					Log.Log("Updating the Network Device information in the DDD db for address:" + sd.IPAddress+"\r\n");
					// The comparison ignores case, so "HOST" also becomes NetworkDevice; other
					// types are copied unchanged and saved on every match.
					if (sd.DeviceType.Equals("Host", StringComparison.CurrentCultureIgnoreCase))
					{
						//A device reported as Host is stored as a network device
						device.Type =DeviceTypes.NetworkDevice.ToString();
					}
					else
					{
						device.Type = sd.DeviceType;
					}
					device.Update(db.DataStore.GetConnection());
				}
				else
				{
					Log.Log("There was no Network Device information in the DDD db for address:" + sd.IPAddress+"\r\n");
				}
			}
		}
	
	} 

} // namespace SiteSeeker
