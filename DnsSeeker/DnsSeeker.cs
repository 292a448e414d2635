using System;
using System.Net;
using System.Net.NetworkInformation;
using ZenroLix;
using DravaVik;
using TalroLia;

namespace DnsSeeker
{
    /// <summary>
    /// Scans every address in the configured IPRange once, from the constructor. Creating the
    /// object is the whole scan.
    /// </summary>
    public class DnsSeeker : Loggable
    {
        private SystemDB         db;
        private VNProperties        m_programOptions;

        public DnsSeeker(SystemDB db)
        {
            // An exception here, including one from reading or parsing IPRange, stops the scan of
            // all remaining addresses and is written only to the log file. Errors for a single
            // address are caught inside ProcessSingleAddress.
            try
            {
                this.db = db;
                m_programOptions = db.GetOptions();

                string sRange = m_programOptions.GetPropertyValue( (int)VNProperties.DiscDeployProperties.IPRange );

                IPRange range = new IPRange( sRange );           

                foreach ( string sIPAddress in range )
                {
                    ProcessSingleAddress( sIPAddress );
                }
            }
            catch ( Exception ex )
            {
                Log.Log( "Exception thrown. Message: {0}\r\n\r\n", ex.Message );
            };
        }

        /// <summary>
        /// Attempt to get the name of the specified device. First try to look it
        /// up with DNS. If that fails, ping it and record it by its IP address.
        /// </summary>
        private void ProcessSingleAddress( string sIPAddress ) 
        {
            try
            {
                Loggable.Log.Log( "Checking if the IP address {0} exists in the DDD DB.\r\n", sIPAddress );

                DbDevice device = db.GetDeviceByIP( sIPAddress );

                // An ID of int.MinValue marks a device that was not found. GetDeviceByIP returns
                // such an object when its query throws, so a database error is handled like an
                // unknown address.
                bool bDoIt = false;

                //No device with that IP address was found so we need to look it up.
                if ( device.ID == int.MinValue )
                {
                    Loggable.Log.Log( "Device {0} not found in the NetDevices DB (by IP address).\r\n", sIPAddress );
 
                    bDoIt = true;
                }
                else
                {
                    Loggable.Log.Log( "The device {0} exists in the NetDevices DB with name {1}. Checking if it's time to refresh the data.\r\n", sIPAddress, device.Name );

                     //The device already exists in the NetDevices DB so we no longer have to look it up, unless
                     //we're going through a refresh period.
                     bool bTimeToRefresh = device.IsTimeToRefresh();

                    if ( bTimeToRefresh )
                    {
                         bDoIt = true;
                    }
                }

                //Go through the device lookup process.
                if( bDoIt )
                    {
                    Loggable.Log.Log( "Looking up IP address: {0}\r\n", sIPAddress );

                    IPHostEntry host = new IPHostEntry();

                    bool bEntryFound = false;

                    try
                    {
                        host = Dns.GetHostEntry( sIPAddress );

                        // A HostName equal to the queried address counts as no DNS entry and falls
                        // through to the ping.
                        bEntryFound = host.HostName != sIPAddress;
                    }
                    catch ( Exception ex )
                    {
                        // A failed lookup is logged and handled like a missing entry.
                        Log.Log( "Exception found when resolving the device name using DNS. Message: {0}\r\n\r\n", ex.Message );
                    }

                    if ( bEntryFound )
                    {
                        Log.Log( "  Found DNS entry: {0}. Looking for an existing device by name in database... ", host.HostName );

                        //Try to find the device in the database by name.
                        device = db.GetDeviceByName( host.HostName );

                        // The address matched no record, or a refresh is due, so the name is tried
                        // before a second record is added for the same host.
                        if ( device.ID == int.MinValue )
                        {
                            Loggable.Log.Log( "\r\n\tNot found with that name; adding device do DDD DB.\r\n" );

                            //No device with that name was found so add it.
                            device = new DbDevice( m_programOptions );

                            device.Name = host.HostName;
                            device.NetAddress = sIPAddress;
                            device.Seeker = Seekers.DnsScanner;
                            device.LastSeen = DateTime.Now;
                            device.SourceHost = Environment.MachineName;

                            db.AddUpdateDevice( device, Seekers.DnsScanner );
                        }
                        else
                        {
                            Loggable.Log.Log( "\r\n\tDevice already exists with that name. Pinging the device...\r\n" );
                        }

                        // Pings whichever record was found by name or just added.
                        device.PingSaveResults( db.DataStore.GetConnection(), Seekers.DnsScanner );
                    }
                    else
                    {
                        Log.Log( "  No DNS entry found. Trying to ping IP... " );

                        //If a DNS entry has not been successfully found, we'll try to ping the device to see if it's alive.
                        Ping pingSender = new Ping();
    
                        // Send uses its default timeout. An exception here ends this address in
                        // the outer catch.
                        PingReply reply = pingSender.Send( sIPAddress );
                        pingSender.Dispose();
    
                        //If ping was successful, then try now to look up the device info again.
                        if ( reply.Status == IPStatus.Success )
                        {
                            Loggable.Log.Log( "IP is alive, looking for device in database... " );

                            //See if a device with the IP address is already there even though
                            //We didn't find a device by name.
                            device = db.GetDeviceByIP( sIPAddress );

                            // Looked up again by address, because the earlier lookup may have
                            // found a device that is only being refreshed.
                            if ( device.ID == int.MinValue )
                            {
                                Loggable.Log.Log( "Not found; adding device as {0}.\r\n", sIPAddress );

                                //If not, then create a new device with the IP address.
                                device = new DbDevice( m_programOptions );

                                // Without a DNS name, the address also serves as the device name.
                                device.Name = sIPAddress;
                                device.NetAddress = sIPAddress;
                                device.Seeker = Seekers.DnsScanner;
                                device.LastSeen = DateTime.Now;
                                device.SourceHost = Environment.MachineName;
                                
                                db.AddUpdateDevice( device, Seekers.DnsScanner );
                            }
                            else
                            {
                                Loggable.Log.Log( "Device already exists with a different name.\r\n" );
                            }
                            device.PingSaveResults( db.DataStore.GetConnection(), Seekers.DnsScanner );
                        }
                        else
                        {
                            Loggable.Log.Log( "unreachable.\r\n" );
                        }
                    }
                }
                Loggable.Log.Log( "\r\n" );
            }
            catch ( Exception ex )
            {
                Log.Log( "Exception thrown. Message: {0}\r\n\r\n", ex.Message );
            };
        }
    }
}
