/*
 * Runs the built SiteSeeker program against devices, nodes and SNMP devices seeded through Suite,
 * and checks by reading tblDts back which device rows it rewrote. It then calls GetDeviceByVAMNode
 * directly. Each test starts with Suite.Reset because all tests share one database.
 */
using System;
using System.IO;
using MelneZo;
using Xunit;

namespace DiscoveryDeployer.Tests
{
    public class SiteSeekerTests
    {
        /// <summary>
        /// Reads one column of one tblDts row by building the query from its arguments; a NULL
        /// column comes back as DBNull.Value.
        /// </summary>
        private static object Column(string column, int id)
        {
            return Suite.Value("SELECT " + column + " FROM tblDts WHERE nID=" + id);
        }

        [Fact]
        public void SiteSeeker_aligns_devices_with_the_nodes_and_SNMP_devices_of_the_sites()
        {
            Suite.Reset();
            Suite.ClearSites();
            Suite.RegisterSite("opensite", Suite.SiteDatabase);
            Suite.RegisterSite("brokensite", "nosuchdb");
            // Node other sits at device 2's address under another name, so device 2 is expected to
            // stay a Computer with no site, matching the null case of the second test.
            Suite.Sql("INSERT INTO " + Suite.SiteDatabase + ".Nodes (NodeName, NetAddress) VALUES ('dev1.corp.local', '127.0.0.1'), ('other', '127.0.0.2'), ('dev6', '127.0.0.6')");
            Suite.Sql("INSERT INTO " + Suite.SiteDatabase + ".SNMPDevices (IPAddress, DeviceType) VALUES ('127.0.0.4', 'Printer'), ('127.0.0.5', 'Host'), ('127.0.0.3', 'Printer')");
            foreach (int id in new[] { 1, 2, 4, 5 })
                Suite.AddDevice(id, "dev" + id, "127.0.0." + id, ", Type, nSubstateID", ", 'Computer', 0");
            // Device 6 starts at substate 4 while the others start at 0, so the asserts can show
            // that device 1 moves to substate 1 while device 6 keeps 4.
            Suite.AddDevice(6, "dev6", "127.0.0.6", ", Type, nSubstateID", ", 'Computer', 4");

            string dir = Suite.Program("SiteSeeker");
            Suite.Run(dir, "SiteSeeker");

            Assert.Equal(new object[] { 1, "NetworkDevice", "opensite" }, new[] { Column("nSubstateID", 1), Column("Type", 1), Column("Inventory_Site", 1) });
            Assert.Equal(new object[] { 0, "Computer", DBNull.Value }, new[] { Column("nSubstateID", 2), Column("Type", 2), Column("Inventory_Site", 2) });
            Assert.Equal(new object[] { 4, "NetworkDevice", "opensite" }, new[] { Column("nSubstateID", 6), Column("Type", 6), Column("Inventory_Site", 6) });
            Assert.Equal("Printer", Column("Type", 4));
            Assert.Equal("NetworkDevice", Column("Type", 5));
            string log = File.ReadAllText(Path.Combine(dir, "SiteSeeker.log"));
            Assert.Contains("There was no Network Device information in the DDD db for address:127.0.0.3", log);
            Assert.Contains("Opening site named [brokensite]. ... could not open.", log);
        }

        [Fact]
        public void GetDeviceByVAMNode_matches_the_address_then_the_short_or_full_name()
        {
            Suite.Reset();
            Suite.AddDevice(1, "dev1", "127.0.0.1");
            Suite.AddDevice(2, "dev2.corp.local", "127.0.0.2");
            DravaVik.SystemDB db = new DravaVik.SystemDB(Suite.Folder());

            Assert.Equal(1, db.GetDeviceByVAMNode(new mNodeInfo { m_nodeName = "dev1.corp.local", m_netAddress = "127.0.0.1" }).ID);
            // The address must match first. The name then matches on its short form without regard
            // to case, so DEV2 finds dev2.corp.local.
            Assert.Equal(2, db.GetDeviceByVAMNode(new mNodeInfo { m_nodeName = "DEV2", m_netAddress = "127.0.0.2" }).ID);
            Assert.Null(db.GetDeviceByVAMNode(new mNodeInfo { m_nodeName = "dev1", m_netAddress = "127.0.0.2" }));
        }
    }
}
