/*
 * Tests the client information pass. The InfoSeeker program reads the client ini from the C$ share
 * path of each in-scope device and stores its values in tblDts, and LUClientInfoCollector maps one
 * folder's ini onto a DbDevice. WriteClientIni builds that ini with fixed values, so each
 * assertion can name the column a section feeds.
 */
using System;
using System.IO;
using InfoSeeker;
using TalroLia;
using Xunit;
using ZenroLix;

namespace DiscoveryDeployer.Tests
{
    public class InfoSeekerTests
    {
        /// <summary>
        /// Client folder under the share, written with Windows separators and joined to the share
        /// path unchanged.
        /// </summary>
        private const string ClientFolder = "Program Files\\Vector\\Asset Management Client";

        /// <summary>
        /// Writes the collector's ini with version 7.1.2, revision 42, a web ID, a last push date
        /// and the given node name, then returns the folder.
        /// </summary>
        private static string WriteClientIni(string folder, string nodeName)
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, LUClientInfoCollector.FileName),
                "[Application]\r\nVersion=7.1.2\r\n[SelfUpdate]\r\nCurrentRevision=42\r\n[HTTPClient]\r\nHTTPID=web-9\r\n" +
                "[Offline Mode]\r\nLastPushDate=2026-12-01\r\n[Boot Control]\r\nNodeName=" + nodeName + "\r\n");
            return folder;
        }

        [Fact]
        public void InfoSeeker_stores_the_client_information_of_devices_in_scope()
        {
            Suite.Reset();
            string machine = Environment.MachineName;
            string dir = Suite.Program("InfoSeeker", "3=127.0.0.1-127.0.0.2");
            // Placed under the program folder at this machine's share path, where the run reads
            // it.
            WriteClientIni(Path.Combine(dir, "\\\\" + machine + "\\C$", ClientFolder), machine);
            Suite.AddDevice(1, machine, "127.0.0.1");
            Suite.AddDevice(2, "localhost", "127.0.0.2");   // its share is missing
            Suite.AddDevice(3, "127.0.0.5", "127.0.0.5");   // out of scope

            // The ip argument limits the run to device 1, so device 2 is not visited and its
            // Last_Discovered stays null.
            Suite.Run(dir, "InfoSeeker", "ip=127.0.0.1");
            Assert.Equal("7.1.2", Suite.Value("SELECT VAM_Client_Version FROM tblDts WHERE nID=1"));
            Assert.Equal("42", Suite.Value("SELECT Revision FROM tblDts WHERE nID=1"));
            Assert.Equal("web-9", Suite.Value("SELECT Web_ID FROM tblDts WHERE nID=1"));
            Assert.Equal("2026-12-01", Suite.Value("SELECT Last_Push FROM tblDts WHERE nID=1"));
            // The location is stored as the share, then a slash, then the client folder.
            Assert.Equal("\\\\" + machine + "\\C$/" + ClientFolder, Suite.Value("SELECT Client_Location FROM tblDts WHERE nID=1"));
            Assert.Equal(1, Suite.Value("SELECT Access_Client_Location FROM tblDts WHERE nID=1"));
            Assert.Equal("Client", Suite.Value("SELECT Type FROM tblDts WHERE nID=1"));
            Assert.Equal(machine, Suite.Value("SELECT Name FROM tblDts WHERE nID=1"));
            Assert.Equal((int)ComputerStatus.Managed, Suite.Value("SELECT nSubstateID FROM tblDts WHERE nID=1"));
            Assert.Equal(DBNull.Value, Suite.Value("SELECT Last_Discovered FROM tblDts WHERE nID=2"));

            // The name and id arguments pick the same device; the version is cleared before each
            // run so the run must read it again.
            foreach (string argument in new[] { "name=" + machine, "id=1" })
            {
                Suite.Sql("UPDATE tblDts SET VAM_Client_Version='', Net_Address='127.0.0.1' WHERE nID=1");
                Suite.Run(dir, "InfoSeeker", argument);
                Assert.Equal("7.1.2", Suite.Value("SELECT VAM_Client_Version FROM tblDts WHERE nID=1"));
            }

            // all devices: the one whose share is missing keeps its row, the one out of scope is left alone
            Suite.Run(dir, "InfoSeeker");
            // With no argument every device is visited, and both the missing share and the
            // out-of-range address are logged.
            string log = File.ReadAllText(Path.Combine(dir, "InfoSeeker.log"));
            Assert.Contains("The network path \\\\localhost\\C$ was not found", log);
            Assert.Equal("localhost", Suite.Value("SELECT Name FROM tblDts WHERE nID=2"));
            Assert.Contains("Device is NOT in the IP range for trying to get additional details about the client:127.0.0.5", log);
            Assert.Equal(DBNull.Value, Suite.Value("SELECT Source_Host FROM tblDts WHERE nID=3"));
        }

        [Fact]
        public void LUClientInfoCollector_sets_the_status_only_where_the_rules_allow()
        {
            VNProperties options = new VNProperties(Path.Combine(Suite.Folder(), "DiscoveryDeployer.ini"));
            string found = WriteClientIni(Path.Combine(Suite.Folder(), "client"), "pc9");
            string missing = Path.Combine(Suite.Folder(), "none");

            // The name old is replaced by the node name from the ini, and the status becomes
            // Managed.
            DbDevice device = new DbDevice(options) { Name = "old" };
            new LUClientInfoCollector().Collect(found, device);
            Assert.Equal("pc9", device.Name);
            Assert.Equal("7.1.2", device.ClientVersion);
            Assert.Equal((int)ComputerStatus.Managed, device.Status);

            // Not_Retrievable and EndOfLife are kept even when a client is found.
            foreach (ComputerStatus kept in new[] { ComputerStatus.Not_Retrievable, ComputerStatus.EndOfLife })
            {
                device = new DbDevice(options) { Status = (int)kept };
                new LUClientInfoCollector().Collect(found, device);
                Assert.Equal((int)kept, device.Status);
            }

            device = new DbDevice(options);
            // An empty node name leaves the status at int.MinValue, the value the test expects a
            // new DbDevice to keep.
            new LUClientInfoCollector().Collect(WriteClientIni(Path.Combine(Suite.Folder(), "noname"), ""), device);
            Assert.Equal(int.MinValue, device.Status);

            device = new DbDevice(options);
            // A folder with no ini marks the device Not_Managed, unless it already holds the Error
            // deployment status.
            new LUClientInfoCollector().Collect(missing, device);
            Assert.Equal((int)ComputerStatus.Not_Managed, device.Status);
            device = new DbDevice(options) { Status = (int)SoftwareInstallationStatus.Error };
            new LUClientInfoCollector().Collect(missing, device);
            Assert.Equal((int)SoftwareInstallationStatus.Error, device.Status);
        }
    }
}
