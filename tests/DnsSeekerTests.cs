/*
 * Tests the DNS discovery program and the helpers it shares with the other programs: IP range
 * parsing, the event log, ini access, option lookup and the device upsert. The first two tests run
 * the built DnsSeeker program with options from the ini, then check tblDts and the log file in the
 * DnsSeeker subfolder. The remaining tests call IPRange, GalleniaEventLog, IniUtils, VNProperties
 * and DbDevice directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using TalroLia;
using Xunit;
using ZenroLix;

namespace DiscoveryDeployer.Tests
{
    public class DnsSeekerTests
    {
        [Fact]
        public void DnsSeeker_adds_each_address_once_until_the_refresh_interval()
        {
            Suite.Reset();
            // Option 3 spans three loopback addresses, and option 6 sets the refresh interval that
            // the second run checks against.
            string dir = Suite.Program("DnsSeeker", "3=127.0.0.1-127.0.0.3", "6=60");
            // a device first named by its address, whose stored client and deployment data outlive its renaming by DNS
            Suite.AddDevice(1, "127.0.0.1", "127.0.0.1", ", Last_Discovered, VAM_Client_Version, Deployment_Profile_ID, Deployment_Timestamp, Web_ID, Access_Client_Location",
                            ", '2000-01-01 00:00:00', '7.1', 7, '2026-12-02 10:00:00', 'web-9', 1");
            Suite.Run(dir, "DnsSeeker");

            Assert.Equal(3, Convert.ToInt32(Suite.Value("SELECT COUNT(*) FROM tblDts")));
            Assert.Equal("localhost", Suite.Value("SELECT Name FROM tblDts WHERE Net_Address='127.0.0.1'"));
            // The renamed row keeps its client version, profile, deployment time, web ID and
            // access flag.
            Assert.Equal(new object[] { "7.1", 7, new DateTime(2026, 12, 2, 10, 0, 0), "web-9", 1 },
                         new[] { "VAM_Client_Version", "Deployment_Profile_ID", "Deployment_Timestamp", "Web_ID", "Access_Client_Location" }.Select(column => Suite.Value("SELECT " + column + " FROM tblDts WHERE nID=1")));
            // An address with no other name is stored under the address itself, with this machine
            // as Source_Host, Last_Online_Status 0 and a discovery time.
            foreach (string ip in new[] { "127.0.0.2", "127.0.0.3" })
            {
                Assert.Equal(ip, Suite.Value("SELECT Name FROM tblDts WHERE Net_Address='" + ip + "'"));
                Assert.Equal(Environment.MachineName, Suite.Value("SELECT Source_Host FROM tblDts WHERE Net_Address='" + ip + "'"));
                Assert.Equal(0, Suite.Value("SELECT Last_Online_Status FROM tblDts WHERE Net_Address='" + ip + "'"));
                Assert.IsType<DateTime>(Suite.Value("SELECT Last_Discovered FROM tblDts WHERE Net_Address='" + ip + "'"));
            }
            // Each lookup is written to a single DnsSeeker-*.log file.
            Assert.Contains("Looking up IP address: 127.0.0.2", File.ReadAllText(Directory.GetFiles(Path.Combine(dir, "DnsSeeker"), "DnsSeeker-*.log").Single()));

            // within option 6 the devices are left alone; past it they are looked up again
            Suite.Sql("UPDATE tblDts SET Last_Discovered='2000-01-01 00:00:00', Source_Host='elsewhere' WHERE Net_Address<>'127.0.0.3'");
            Suite.Sql("UPDATE tblDts SET Source_Host='elsewhere' WHERE Net_Address='127.0.0.3'");
            // The old log is deleted so that the new run's log is the only file left.
            foreach (string log in Directory.GetFiles(Path.Combine(dir, "DnsSeeker")))
                File.Delete(log);
            Suite.Run(dir, "DnsSeeker");
            // Looking devices up again updates rows rather than adding any.
            Assert.Equal(3, Convert.ToInt32(Suite.Value("SELECT COUNT(*) FROM tblDts")));
            Assert.Equal("elsewhere", Suite.Value("SELECT Source_Host FROM tblDts WHERE Net_Address='127.0.0.3'"));
            Assert.Equal(Environment.MachineName, Suite.Value("SELECT Source_Host FROM tblDts WHERE Net_Address='127.0.0.2'"));
            Assert.Contains("It is NOT time to refresh device 127.0.0.3", File.ReadAllText(Directory.GetFiles(Path.Combine(dir, "DnsSeeker")).Single()));
        }

        [Fact]
        public void DnsSeeker_with_no_range_adds_nothing()
        {
            Suite.Reset();
            // An empty option 3 gives an empty range; the run must add no rows and log no
            // exception.
            string dir = Suite.Program("DnsSeeker", "3=");
            Suite.Run(dir, "DnsSeeker");
            Assert.Equal(0, Convert.ToInt32(Suite.Value("SELECT COUNT(*) FROM tblDts")));
            Assert.DoesNotContain("Exception thrown", File.ReadAllText(Directory.GetFiles(Path.Combine(dir, "DnsSeeker")).Single()));
        }

        [Fact]
        public void IPRange_enumerates_across_octets_and_rejects_reversed_bounds()
        {
            List<string> ips = new IPRange("10.0.0.250-10.0.1.2;192.168.1.7").Cast<string>().ToList();
            Assert.Equal(new[] { "10.0.0.250", "10.0.0.251", "10.0.0.252", "10.0.0.253", "10.0.0.254", "10.0.0.255", "10.0.1.0", "10.0.1.1", "10.0.1.2", "192.168.1.7" }, ips);
            Assert.Equal(258, new IPRange("10.0.0.1-10.0.1.2").Cast<string>().Count());
            Assert.True(new IPRange("10.0.0.1-10.0.1.2").IsInRange("10.0.1.1"));
            Assert.False(new IPRange("10.0.0.1-10.0.1.2").IsInRange("10.0.1.3"));
            // An empty range contains nothing, and a start above the end throws a plain Exception,
            // since Assert.Throws requires that exact type.
            Assert.False(new IPRange("").IsInRange("10.0.0.1"));
            Assert.Throws<Exception>(() => new IPRange("10.0.1.2-10.0.0.1"));
        }

        [Fact]
        public void GalleniaEventLog_splits_a_long_entry_into_parts_that_keep_all_its_text()
        {
            string dir = Suite.Folder();
            // With this variable naming a local store, Mono writes event log entries to files
            // under the given folder.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(dir, "eventlog"));
            typeof(GalleniaEventLog).GetField("eventLog", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);   // takes the local log at its next entry
            // An entry of 32,700 characters. The test expects it spread over parts, the third
            // marked PART #3, with each run of letters kept intact.
            GalleniaEventLog.LogError(new string('a', 16300) + new string('b', 16300) + new string('c', 100));

            string log = Suite.EventLog(dir);
            foreach (string part in new[] { new string('a', 16300), new string('b', 16300), new string('c', 100), "PART #3" })
                Assert.Contains(part, log);
        }

        [Fact]
        public void IniUtils_reads_writes_and_lists_sections_as_Windows_does()
        {
            string ini = Path.Combine(Suite.Folder(), "t.ini");
            // Contains a comment line, a mixed-case section, a padded key, a quoted value, a blank
            // line and a section with bare LF line ends.
            File.WriteAllText(ini, "; comment\r\n[Boot Control]\r\n  NodeName = \"PC-1\" \r\n\r\n[Other]\nKey=1\n");
            IniUtils utils = new IniUtils(ini);

            // Section and key names match regardless of case, and spaces and quotes around a value
            // are dropped; a missing key or section reads as an empty string.
            Assert.Equal("PC-1", utils.ReadValue("boot control", "NODENAME"));
            Assert.Equal("", utils.ReadValue("Boot Control", "Missing"));
            Assert.Equal("", utils.ReadValue("Missing", "NodeName"));

            // Writing replaces an existing key, adds a key to a section matched in any case, and
            // appends a new section without changing the other one.
            Assert.True(utils.WriteValue("Boot Control", "NodeName", "PC-2"));
            Assert.True(utils.WriteValue("BOOT CONTROL", "Added", "a"));
            Assert.True(utils.WriteValue("New", "Key", "b"));
            Assert.Equal("PC-2", utils.ReadValue("Boot Control", "NodeName"));
            Assert.Equal("a", utils.ReadValue("Boot Control", "Added"));
            Assert.Equal("1", utils.ReadValue("Other", "Key"));
            Assert.Equal("b", utils.ReadValue("New", "Key"));
            // Section names keep their first spelling and file order, with the new one last; the
            // static overload returns null for a file that does not exist.
            Assert.Equal(new[] { "Boot Control", "Other", "New" }, utils.GetSectionNames());
            Assert.Null(IniUtils.GetSectionNames(ini + ".missing"));
        }

        [Fact]
        public void VNProperties_read_the_ini_file_else_tblProperty()
        {
            Suite.Reset();
            string dir = Suite.Folder("3=10.0.0.1-10.0.0.9");
            // Option 3 is read from section [3] of the ini file; an option that is not there reads
            // as empty.
            Assert.Equal("10.0.0.1-10.0.0.9", new VNProperties(Path.Combine(dir, "DiscoveryDeployer.ini")).GetPropertyValue(3));
            Assert.Equal("", new VNProperties(Path.Combine(dir, "DiscoveryDeployer.ini")).GetPropertyValue(4));

            // The database constructor reads the same options from tblProperty by nID.
            Suite.Sql("INSERT INTO tblProperty (nID, tName, tValue) VALUES (3, 'IPRange', '10.1.1.1')");
            VNProperties fromDb = new VNProperties(Suite.Db);
            Assert.Equal("10.1.1.1", fromDb.GetPropertyValue(3));
            Assert.Equal("", fromDb.GetPropertyValue(4));
        }

        [Fact]
        public void AddUpdate_finds_a_device_by_name_then_by_address_else_adds_it()
        {
            Suite.Reset();
            VNProperties options = new VNProperties(Path.Combine(Suite.Folder(), "DiscoveryDeployer.ini"));
            // Rows 5 and 6 exist; the three calls below hit the name match, the address match and
            // the insert, in that order.
            Suite.AddDevice(5, "pc1", "10.0.0.1");
            Suite.AddDevice(6, "pc2", "10.0.0.2");

            // Its name matches row 5 although its address matches no row, so row 5 takes the new
            // client version.
            DbDevice byName = new DbDevice(options) { Name = "pc1", NetAddress = "10.0.0.9", ClientVersion = "7.1" };
            Assert.True(byName.AddUpdate(Suite.Db, Seekers.DnsScanner));
            Assert.Equal(5, byName.ID);
            Assert.Equal("7.1", Suite.Value("SELECT VAM_Client_Version FROM tblDts WHERE nID=5"));

            // No row is named renamed, so the address finds row 6, which takes the new name.
            DbDevice byAddress = new DbDevice(options) { Name = "renamed", NetAddress = "10.0.0.2" };
            Assert.True(byAddress.AddUpdate(Suite.Db, Seekers.DnsScanner));
            Assert.Equal(6, byAddress.ID);
            Assert.Equal("renamed", Suite.Value("SELECT Name FROM tblDts WHERE nID=6"));

            // Neither name nor address matches, so a row is inserted; the test expects ID 7 and
            // three rows in all.
            DbDevice added = new DbDevice(options) { Name = "pc3", NetAddress = "10.0.0.3" };
            Assert.True(added.AddUpdate(Suite.Db, Seekers.DnsScanner));
            Assert.Equal(7, added.ID);
            Assert.Equal(3, Convert.ToInt32(Suite.Value("SELECT COUNT(*) FROM tblDts")));
        }
    }
}
