/*
 * Tests the job hosts and DbJob. The DiscoveryManager program and the VectorManager service run
 * the due rows of tblJobs that match their owner and host, and DbJob decides what happens after
 * each run. Each job built by AddJob appends one line to a file in the test folder, so counting
 * lines counts runs, and WaitFor polls until the expected count appears. Reschedule,
 * GetJobRunningState and LoadJobs are checked on their own with hand-built jobs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using TalroLia;
using Xunit;
using ZenroLix;

namespace DiscoveryDeployer.Tests
{
    public class JobRunnerTests
    {
        /// <summary>A job whose command line appends a line to a file of the folder</summary>
        private static void AddJob(int id, string owner, string host, string dir, string file, JobState state, Recursion recursion, string credentials = "")
        {
            // The command runs date through /bin/sh and appends its output to the file. AtDate
            // lies in the past, so the job is due at once, and RecursionData is 1, so a recurring
            // job steps by one unit. A null host is written as SQL NULL rather than an empty
            // string.
            Suite.Sql("INSERT INTO tblJobs (nID, Owner, Host, CommandLine, Arguments, State, AtDate, Recursion, RecursionData, Credentials) VALUES (" +
                id + ", '" + owner + "', " + (host == null ? "NULL" : "'" + host + "'") + ", '/bin/sh', '-c \"date >> " + Path.Combine(dir, file) + "\"', " +
                (int)state + ", '2020-01-01 00:00:00', " + (int)recursion + ", '1', '" + credentials + "')");
        }

        /// <summary>
        /// Polls every 500 ms, up to twice the given number of seconds, then asserts once more so
        /// that a timeout fails the test.
        /// </summary>
        private static void WaitFor(Func<bool> condition, int seconds)
        {
            for (int i = 0; i < seconds * 2 && !condition(); i++)
                Thread.Sleep(500);
            Assert.True(condition());
        }

        private static int Lines(string file)
        {
            // A file not yet written counts as zero runs.
            return File.Exists(file) ? File.ReadAllLines(file).Length : 0;
        }

        [Fact]
        public void DiscoveryManager_runs_its_due_jobs_and_reschedules_the_recurring_one()
        {
            Suite.Reset();
            string dir = Suite.Program("DiscoveryManager");
            string host = Environment.MachineName;
            // Jobs 1, 2 and 6 are due for this owner: on this host, on an empty host and with no
            // host. Job 3 is on hold, job 4 belongs to the other owner and job 5 to another host.
            AddJob(1, "DiscoveryManager", host, dir, "once.txt", JobState.Scheduled, Recursion.Once);
            AddJob(2, "DiscoveryManager", "", dir, "every.txt", JobState.Scheduled, Recursion.PerMinute);
            AddJob(3, "DiscoveryManager", host, dir, "hold.txt", JobState.OnHold, Recursion.Once);
            AddJob(4, "VectorManager", host, dir, "vm.txt", JobState.Scheduled, Recursion.Once);
            AddJob(5, "DiscoveryManager", "elsewhere", dir, "other.txt", JobState.Scheduled, Recursion.Once);
            AddJob(6, "DiscoveryManager", null, dir, "admin.txt", JobState.Scheduled, Recursion.Once, "<VectorAdmin>");
            // Job 6 asks for admin credentials, which the manager reads from these registry
            // values; the finally block removes them again.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Metaquest"))
            {
                key.SetValue("AdminUser", "admin");
                key.SetValue("AdminDomain", "CORP");
                key.SetValue("AdminPassword", "secret");
            }

            Process manager = Suite.Start(dir, "DiscoveryManager.exe");
            try
            {
                // The three due jobs each run once within 30 seconds.
                WaitFor(() => Lines(Path.Combine(dir, "once.txt")) == 1 && Lines(Path.Combine(dir, "every.txt")) == 1 && Lines(Path.Combine(dir, "admin.txt")) == 1, 30);
                // While its process is tracked, the recurring job stays Running with a positive
                // process ID.
                Assert.Equal((int)JobState.Running, Suite.Value("SELECT State FROM tblJobs WHERE nID=2"));
                Assert.True((int)Suite.Value("SELECT ProcessID FROM tblJobs WHERE nID=2") > 0);
                // The log shows the admin user and domain, with a placeholder in place of the
                // password.
                Assert.Contains("Credentials : admin@CORP:pswd", File.ReadAllText(Path.Combine(dir, "DiscoveryManager.Log")));

                // a minute on: the run-once jobs are gone, the recurring one is due a minute ahead, then runs again
                WaitFor(() => Convert.ToInt32(Suite.Value("SELECT COUNT(*) FROM tblJobs WHERE nID IN (1, 6)")) == 0, 75);
                // Once the run-once jobs are deleted, the recurring job is back to Scheduled and
                // due about a minute after its run, 40 to 65 seconds from now.
                Assert.Equal((int)JobState.Scheduled, Suite.Value("SELECT State FROM tblJobs WHERE nID=2"));
                Assert.InRange((DateTime)Suite.Value("SELECT AtDate FROM tblJobs WHERE nID=2"), DateTime.Now.AddSeconds(40), DateTime.Now.AddSeconds(65));
                // Within another 75 seconds it runs a second time.
                WaitFor(() => Lines(Path.Combine(dir, "every.txt")) == 2, 75);
            }
            finally
            {
                // The manager is killed and the registry values deleted even when an assertion
                // fails.
                manager.Kill();
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Metaquest"))
                    foreach (string value in new[] { "AdminUser", "AdminDomain", "AdminPassword" })
                        key.DeleteValue(value);
            }
            // Jobs that are on hold, belong to the other owner or sit on another host never run
            // and keep their states.
            foreach (string untouched in new[] { "hold.txt", "vm.txt", "other.txt" })
                Assert.False(File.Exists(Path.Combine(dir, untouched)));
            Assert.Equal(new[] { (int)JobState.OnHold, 0, 0 }, Enumerable.Range(3, 3).Select(id => (int)Suite.Value("SELECT State FROM tblJobs WHERE nID=" + id)));
        }

        [Fact]
        public void VectorManager_service_runs_its_jobs_between_start_and_stop()
        {
            Suite.Reset();
            string dir = Suite.Program("VectorManager");
            AddJob(1, "VectorManager", Environment.MachineName, dir, "vm.txt", JobState.Scheduled, Recursion.Once);
            AddJob(2, "DiscoveryManager", Environment.MachineName, dir, "dm.txt", JobState.Scheduled, Recursion.Once);

            // mono-service is started with a lock file and the program folder. It returns once the
            // service carries on in the background, and the service's PID ends up in the lock
            // file.
            Process host = Suite.Start(dir, "-l:VectorManager.lock", "-d:" + dir + " VectorManager.exe", "mono-service");
            Assert.True(host.WaitForExit(30000));
            // The lock file can exist before the PID is written into it, so the wait also requires
            // text in it.
            WaitFor(() => File.Exists(Path.Combine(dir, "VectorManager.lock")) && File.ReadAllText(Path.Combine(dir, "VectorManager.lock")).Trim().Length > 0, 30);
            int pid = int.Parse(File.ReadAllText(Path.Combine(dir, "VectorManager.lock")).Trim());
            try
            {
                WaitFor(() => Lines(Path.Combine(dir, "vm.txt")) == 1, 30);
                Assert.Equal((int)JobState.Running, Suite.Value("SELECT State FROM tblJobs WHERE nID=1"));
            }
            finally
            {
                // SIGTERM stops the service, whose log must then record Service stopped.
                Process.Start("kill", "-TERM " + pid).WaitForExit();
                WaitFor(() => !Process.GetProcesses().Any(p => p.Id == pid), 30);
            }
            Assert.Contains("Service stopped.", File.ReadAllText(Path.Combine(dir, "VectorManager.Log")));
            // This service never runs the DiscoveryManager job.
            Assert.False(File.Exists(Path.Combine(dir, "dm.txt")));
        }

        [Fact]
        public void Reschedule_moves_the_job_by_its_recursion_or_ends_it()
        {
            // With RecursionData 2, each recursion moves AtDate two of its units from now and sets
            // Scheduled; two weeks give 14 days.
            foreach (var step in new[] { Tuple.Create(Recursion.PerMinute, TimeSpan.FromMinutes(2)), Tuple.Create(Recursion.Hourly, TimeSpan.FromHours(2)),
                                         Tuple.Create(Recursion.Daily, TimeSpan.FromDays(2)), Tuple.Create(Recursion.Weekly, TimeSpan.FromDays(14)) })
            {
                DbJob job = new DbJob { Recursion = step.Item1, RecursionData = "2", State = JobState.Reschedule };
                // The expected time lies between now before the call and now after it, each plus
                // the step.
                DateTime before = DateTime.Now;
                Assert.Equal(RescheduleResult.rescheduled, job.Reschedule());
                Assert.InRange(job.AtDate, before + step.Item2, DateTime.Now + step.Item2);
                Assert.Equal(JobState.Scheduled, job.State);
            }

            DateTime at = new DateTime(2020, 1, 1);
            // No recursion still reports rescheduled but leaves AtDate as it was.
            DbJob none = new DbJob { Recursion = Recursion.None, AtDate = at, State = JobState.Reschedule };
            Assert.Equal(RescheduleResult.rescheduled, none.Reschedule());
            Assert.Equal(at, none.AtDate);

            // A run-once job has no further instance and is marked for deletion.
            DbJob once = new DbJob { Recursion = Recursion.Once, State = JobState.Reschedule };
            Assert.Equal(RescheduleResult.noMoreInstance, once.Reschedule());
            Assert.Equal(JobState.Delete, once.State);

            // RecursionData that is not a number returns error and changes neither AtDate nor
            // State.
            DbJob bad = new DbJob { Recursion = Recursion.Daily, RecursionData = "every day", AtDate = at, State = JobState.Reschedule };
            Assert.Equal(RescheduleResult.error, bad.Reschedule());
            Assert.Equal(at, bad.AtDate);
            Assert.Equal(JobState.Reschedule, bad.State);
        }

        [Fact]
        public void GetJobRunningState_follows_the_process_of_a_running_job()
        {
            // Starting and waiting on /bin/true gives the ID of a process that has exited.
            Process ended = Process.Start("/bin/true");
            ended.WaitForExit();

            // A running job whose process is alive stays Running. Once the process has exited, a
            // run-once job goes to Delete and a recurring one to Reschedule, while a job on hold
            // stays on hold whatever its process.
            Assert.Equal(JobState.Running, new DbJob { State = JobState.Running, ProcessID = Process.GetCurrentProcess().Id, Recursion = Recursion.Once }.GetJobRunningState());
            Assert.Equal(JobState.Delete, new DbJob { State = JobState.Running, ProcessID = ended.Id, Recursion = Recursion.Once }.GetJobRunningState());
            Assert.Equal(JobState.Reschedule, new DbJob { State = JobState.Running, ProcessID = ended.Id, Recursion = Recursion.PerMinute }.GetJobRunningState());
            Assert.Equal(JobState.OnHold, new DbJob { State = JobState.OnHold, ProcessID = ended.Id, Recursion = Recursion.Once }.GetJobRunningState());
        }

        [Fact]
        public void LoadJobs_keeps_the_jobs_of_the_owner_for_this_host_or_any_host()
        {
            Suite.Reset();
            string dir = Suite.Folder();
            // Rows for this host, an empty host and a NULL host belong to this owner's load;
            // another host and another owner do not.
            AddJob(1, "DiscoveryManager", Environment.MachineName, dir, "a", JobState.Scheduled, Recursion.Once);
            AddJob(2, "DiscoveryManager", "", dir, "b", JobState.Scheduled, Recursion.Once);
            AddJob(3, "DiscoveryManager", null, dir, "c", JobState.Scheduled, Recursion.Once);
            AddJob(4, "DiscoveryManager", "elsewhere", dir, "d", JobState.Scheduled, Recursion.Once);
            AddJob(5, "VectorManager", Environment.MachineName, dir, "e", JobState.Scheduled, Recursion.Once);

            DbJobList jobs = new DbJobList();
            Assert.True(jobs.LoadJobs(Owners.DiscoveryManager, Suite.Db));
            // IDs are sorted before comparing because the load order is not part of what is
            // checked.
            Assert.Equal(new[] { 1, 2, 3 }, jobs.Cast<DbJob>().Select(job => job.ID).OrderBy(id => id));
        }
    }
}
