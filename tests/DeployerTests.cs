/*
 * Exercises the client deployment program end to end, and its ClientDeployer methods one at a
 * time, against a database that the Suite helper resets. Options are written as numbered sections
 * of DiscoveryDeployer.ini. Most tests begin with Prepare, which registers one site and deployment
 * profile 7. They then either run the built Deployer program or call AutoScheduleDeployments,
 * Deploy, VerifyDeployment or ExecuteMaintenanceTasks directly, and read device substates back
 * from tblDts. Tests that use relative paths first move the current directory to a fresh folder,
 * so the Deployments folder is created there.
 */
using System;
using System.IO;
using Deployer;
using MelneZo;
using TalroLia;
using Xunit;
using ZenroLix;

namespace DiscoveryDeployer.Tests
{
    public class DeployerTests
    {
        /// <summary>
        /// Site name that Prepare registers and the programs receive as option 1; the tests expect
        /// it to be copied into Inventory_Site.
        /// </summary>
        private const string Site = "deploysite";

        /// <summary>
        /// Resets the suite and leaves one registered site backed by the suite's site database.
        /// Profile 7 is added to its DeploymentProfiles table and is the only profile the tests
        /// give a row, so a profile ID such as 99 has none.
        /// </summary>
        private static void Prepare()
        {
            Suite.Reset();
            Suite.ClearSites();
            Suite.RegisterSite(Site, Suite.SiteDatabase);
            Suite.Sql("INSERT INTO " + Suite.SiteDatabase + ".DeploymentProfiles (ProfileID) VALUES (7)");
        }

        /// <summary>
        /// Reads a device's nSubstateID as a boxed value, so assertions compare it with int
        /// literals or with casts of the status enums.
        /// </summary>
        private static object Status(int id)
        {
            return Suite.Value("SELECT nSubstateID FROM tblDts WHERE nID=" + id);
        }

        /// <summary>
        /// Creates a log file and sets its write time back by the given number of days, the age
        /// that maintenance compares against option 4.
        /// </summary>
        private static void OldFile(string path, int days)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "log");
            File.SetLastWriteTime(path, DateTime.Now.AddDays(-days));
        }

        [Fact]
        public void Deployer_schedules_deploys_and_resolves_the_devices()
        {
            Prepare();
            string dir = Suite.Program("Deployer", "1=" + Site, "2=7", "3=127.0.0.1-127.0.0.5", "4=30", "5=True");
            // A 40-day-old file in a subfolder is past the 30-day limit and must be deleted; the
            // 1-day-old file must stay.
            OldFile(Path.Combine(dir, "Deployments", "pc", "old.log"), 40);
            OldFile(Path.Combine(dir, "Deployments", "new.log"), 1);
            // Device 1 is an analyzer in range at substate 0, device 2 an analyzer outside the
            // range, device 3 is at substate 2 with profile 99, which has no DeploymentProfiles
            // row, and device 4 is a Client-type device with a client version.
            Suite.AddDevice(1, "localhost", "127.0.0.2", ", Type, nSubstateID", ", 'VECTOR_ANALYZER', 0");
            Suite.AddDevice(2, "far", "127.0.0.9", ", Type, nSubstateID", ", 'VECTOR_ANALYZER', 0");
            Suite.AddDevice(3, "127.0.0.3", "127.0.0.3", ", nSubstateID, Deployment_Profile_ID", ", 2, 99");
            Suite.AddDevice(4, "127.0.0.4", "127.0.0.4", ", Type, nSubstateID, VAM_Client_Version", ", 'Client', 0, '7.1'");

            Suite.Run(dir, "Deployer");
            // In one run the analyzer is scheduled and deployed, ending at substate 1 with a
            // timestamp, the site and profile 7. The out-of-range device stays at 0, and the
            // device whose profile has no row ends at 4.
            Assert.Equal(1, Status(1));
            Assert.IsType<DateTime>(Suite.Value("SELECT Deployment_Timestamp FROM tblDts WHERE nID=1"));
            Assert.Equal(Site, Suite.Value("SELECT Inventory_Site FROM tblDts WHERE nID=1"));
            Assert.Equal(7, Suite.Value("SELECT Deployment_Profile_ID FROM tblDts WHERE nID=1"));
            Assert.Equal(0, Status(2));
            Assert.Equal(4, Status(3));
            Assert.Equal(1, Status(4));
            Assert.False(File.Exists(Path.Combine(dir, "Deployments", "pc", "old.log")));
            Assert.True(File.Exists(Path.Combine(dir, "Deployments", "new.log")));

            // with no profile, auto-scheduling fails to the event log and the pending devices are still deployed
            File.WriteAllText(Path.Combine(dir, "DiscoveryDeployer.ini"), File.ReadAllText(Path.Combine(dir, "DiscoveryDeployer.ini")).Replace("[2]\r\nValue=7", "[2]\r\nValue="));
            // Blanking option 2 works only because the ini stores it as a [2] section with CRLF
            // line ends. Device 5 is added already at substate 2 with profile 7, so it needs no
            // scheduling.
            Suite.AddDevice(5, "127.0.0.5", "127.0.0.5", ", nSubstateID, Deployment_Profile_ID", ", 2, 7");
            Suite.Run(dir, "Deployer");
            // The empty profile fails to parse as a number; the run writes the error to the event
            // log and still goes on to deploy.
            Assert.Contains("Input string was not in a correct format", Suite.EventLog(dir));
            Assert.Equal(1, Status(5));
        }

        [Fact]
        public void AutoScheduleDeployments_takes_analyzers_in_range_when_enabled()
        {
            Prepare();
            Suite.AddDevice(1, "a", "127.0.0.2", ", Type, nSubstateID", ", 'VECTOR_ANALYZER', 0");
            Suite.AddDevice(2, "b", "127.0.0.3", ", Type, nSubstateID", ", 'VECTOR_ANALYZER_NDB', 4");
            Suite.AddDevice(3, "c", "127.0.0.9", ", Type, nSubstateID", ", 'VECTOR_ANALYZER', 0");
            Suite.AddDevice(4, "d", "127.0.0.4", ", Type, nSubstateID", ", 'Computer', 0");
            Suite.AddDevice(5, "e", "127.0.0.5", ", Type, nSubstateID", ", 'VECTOR_ANALYZER', 1");

            // With option 5 False nothing is scheduled, so device 1 keeps substate 0.
            new ClientDeployer().AutoScheduleDeployments(new DravaVik.SystemDB(Suite.Folder("1=" + Site, "2=7", "3=127.0.0.1-127.0.0.5", "5=False")));
            Assert.Equal(0, Status(1));

            new ClientDeployer().AutoScheduleDeployments(new DravaVik.SystemDB(Suite.Folder("1=" + Site, "2=7", "3=127.0.0.1-127.0.0.5", "5=True")));
            // With option 5 True, the in-range analyzer at 0 moves to 2, and so does the NDB
            // analyzer at 4. Device 3 is out of range, device 4 is not an analyzer, and device 5
            // at 1 is left as it is.
            Assert.Equal(new object[] { 2, 2, 0, 0, 1 }, new[] { Status(1), Status(2), Status(3), Status(4), Status(5) });
            // A scheduled device also takes the site from option 1 and the profile from option 2.
            Assert.Equal(Site, Suite.Value("SELECT Inventory_Site FROM tblDts WHERE nID=2"));
            Assert.Equal(7, Suite.Value("SELECT Deployment_Profile_ID FROM tblDts WHERE nID=2"));
        }

        [Fact]
        public void Deploy_sets_the_status_from_the_deployment_result()
        {
            Prepare();
            // Deploy writes into a relative Deployments folder, so the working directory is moved
            // to a fresh folder first; option 8 is set to True.
            Environment.CurrentDirectory = Suite.Folder();
            DravaVik.SystemDB db = new DravaVik.SystemDB(Suite.Folder("8=True"));
            mNetSite site = new mNetSite(Site);
            Assert.True(site.OpenSite());

            // Three cases: a reachable address with profile 7 ends Installed, a name that cannot
            // resolve ends ToBeDeployed, and profile 99, which has no row, ends in Error.
            foreach (var deployment in new[] { Tuple.Create("127.0.0.2", 7, SoftwareInstallationStatus.Installed),
                                               Tuple.Create("nohost.invalid", 7, SoftwareInstallationStatus.ToBeDeployed),
                                               Tuple.Create("127.0.0.2", 99, SoftwareInstallationStatus.Error) })
            {
                DbDevice device = new DbDevice(db.GetOptions()) { Name = "localhost", NetAddress = deployment.Item1, DeployProfileID = deployment.Item2, Status = 2 };
                new ClientDeployer().Deploy(device, site, db);
                Assert.Equal((int)deployment.Item3, device.Status);
                // Every attempt, even a failing one, leaves a folder named after the address under
                // Deployments.
                Assert.True(Directory.Exists(Path.Combine("Deployments", deployment.Item1)));
            }
            site.CloseSite();
        }

        [Fact]
        public void VerifyDeployment_reverts_a_deployment_whose_client_the_site_does_not_see()
        {
            Prepare();
            DravaVik.SystemDB db = new DravaVik.SystemDB(Suite.Folder());
            // Each case sets LastUpdated some minutes after the deployment time, together with the
            // client version the site reports. An empty version 2 minutes on reverts the device to
            // NotInstalled; at 10 minutes, with or without a version, the device stays Installed.
            DateTime deployed = new DateTime(2026, 1, 1, 12, 0, 0);
            foreach (var check in new[] { Tuple.Create("", 2, SoftwareInstallationStatus.NotInstalled), Tuple.Create("7.1", 10, SoftwareInstallationStatus.Installed),
                                          Tuple.Create("", 10, SoftwareInstallationStatus.Installed) })
            {
                // The table is emptied so that ID 1 can be added again for each case.
                Suite.Sql("DELETE FROM tblDts");
                Suite.AddDevice(1, "a", "127.0.0.2", ", VAM_Client_Version___from_Site, LastUpdated", ", '" + check.Item1 + "', '" + deployed.AddMinutes(check.Item2).ToString("yyyy-MM-dd HH:mm:ss") + "'");
                DbDevice device = new DbDevice(db.GetOptions()) { ID = 1, Status = 1, DeploymentTimeStamp = deployed };
                new ClientDeployer().VerifyDeployment(device, db);
                Assert.Equal((int)check.Item3, device.Status);
            }
        }

        [Fact]
        public void Maintenance_deletes_the_logs_older_than_option_4_else_30_days()
        {
            // Each case pairs an option 4 value with two file ages on either side of its limit. A
            // value of 10 keeps the 9-day file and deletes the 11-day one; an empty value falls
            // back to 30, keeping 29 days and deleting 31.
            foreach (var age in new[] { Tuple.Create("4=10", 9, 11), Tuple.Create("4=", 29, 31) })
            {
                Environment.CurrentDirectory = Suite.Folder();
                OldFile(Path.Combine("Deployments", "kept.log"), age.Item2);
                OldFile(Path.Combine("Deployments", "pc", "old.log"), age.Item3);
                // The options come from the ini file that Suite.Folder writes, and deletion
                // reaches into subfolders, as the pc folder shows.
                new ClientDeployer().ExecuteMaintenanceTasks(new VNProperties(Path.Combine(Suite.Folder(age.Item1), "DiscoveryDeployer.ini")));
                Assert.True(File.Exists(Path.Combine("Deployments", "kept.log")));
                Assert.False(File.Exists(Path.Combine("Deployments", "pc", "old.log")));
            }
        }
    }
}
