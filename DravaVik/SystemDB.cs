/*
 * Runs scheduled jobs and gives the rest of the program its database access. `SystemDB` reads
 * `DiscoveryDeployer.ini` from a given folder, takes the server location from it and opens one
 * MySQL data store; every job, device, device-info and deployment call then goes through that
 * store's connection. `JobRunner` holds a `SystemDB` and loops: it reloads the owner's job list on
 * each refresh interval, and on each run interval it launches jobs that are due, removes finished
 * run-once jobs and sleeps. The optional parent thread is polled throughout, so the loop can stop
 * while it is working and while it is sleeping.
 */
using System;
using System.IO;
using System.Reflection;

using ZenroLix;
using TalroLia;
using DravaVik;
using MelneZo;
using Constants = TalroLia.Constants;

namespace DravaVik
{
    /// <summary>
    /// Polls the job table and starts due jobs as separate processes, without waiting for them to
    /// finish. `ProcessJobs` blocks the calling thread until the parent stops running, or
    /// indefinitely when no parent was supplied.
    /// </summary>
    public class JobRunner : Loggable
    {
        /// <summary>
        /// Optional. When null, none of the stop checks in `ProcessJobs` fire and the do-while
        /// condition is always true, so the loop never ends on its own.
        /// </summary>
        private IParentThread parent;
        private SystemDB db;
        /// <summary>
        /// Deadline for the next reload of the job list. It is set right after each load, so with
        /// the 5-minute default a load at 10:00 is followed by a reload on the first pass at or
        /// after 10:05.
        /// </summary>
        private DateTime nextJobRefreshTime;
        private Owners owner;
        /// <summary>
        /// Gap between passes over the job list (1 minute by default), measured from the end of one
        /// pass to the start of the next.
        /// </summary>
        private TimeSpan jobRunFrequency = new TimeSpan(0, 1, 0);
        /// <summary>
        /// How long a loaded job list is reused before it is fetched again (5 minutes by default).
        /// </summary>
        private TimeSpan jobRefreshFrequency = new TimeSpan(0, 5, 0);

        /// <summary>
        /// Upper bound in milliseconds on a single `Thread.Sleep`, so a stop request is noticed
        /// within about 5 seconds even during a long run interval.
        /// </summary>
        private readonly int cMaxSleepTime = 5000;
        /// <summary>
        /// Marker value in a job's `Credentials` column. When it matches, the job runs with the
        /// admin account read from package info instead of the job's own user fields.
        /// </summary>
        private readonly string cVectorAdmin = "<VectorAdmin>";

        public Owners Owner { get { return owner; } set { owner = value; } }
        public TimeSpan JobRunFrequency { get { return jobRunFrequency; } set { jobRunFrequency = value; } }
        public TimeSpan JobRefreshFrequency { get { return jobRefreshFrequency; } set { jobRefreshFrequency = value; } }


        //-----------------------
        // Constructors
        //-----------------------

        public JobRunner(SystemDB db, Owners owner)
        {
            // This constructor leaves `parent` null, so `ProcessJobs` built from it runs until an
            // exception ends it.
            this.db = db;
            this.owner = owner;
        }

        /// <summary>
        /// With a parent, the job loop checks `IsStillRunning` before each job, after each pass and
        /// after each sleep chunk, and returns once it reports false.
        /// </summary>
        public JobRunner(SystemDB db, Owners owner, IParentThread parent)
        {
            this.db = db;
            this.owner = owner;
            this.parent = parent;
        }

        public unsafe void ProcessJobs()
        {
            try
            {
                // Folder of the running assembly. It is used as the base for jobs whose
                // `PrefixCommand` is set, so their `CommandLine` can be relative to the install
                // folder.
                string EXEDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                DbJobList jobList = null;
                do
                {
                    string adminUser = String.Empty;
                    string adminDomain = String.Empty;
                    string adminPassword = String.Empty;

                    mGalleniaPackageInfo packageInfo = new mGalleniaPackageInfo();
                    // The admin credentials are fetched again for each refresh cycle, together
                    // with the job list, so a changed admin account takes effect at the next
                    // refresh.
                    packageInfo.GetAdminUser(ref adminUser, ref adminDomain, ref adminPassword);

                    // `GetJobList` returns null if loading failed. The pass below then skips all
                    // job work and just sleeps until the next refresh tries again.
                    jobList = db.GetJobList(owner);
                    Log.Log("\r\n");
                    Log.Log(true, "Refreshed job list.\r\n");

                    nextJobRefreshTime = DateTime.Now + jobRefreshFrequency;
                    while (true)
                    {
                        if (jobList != null)
                        {
                            Log.Log("\r\n\r\n");
                            Log.Log(true, String.Format("--- JOB LOOP --- {0} job(s) to process.\r\n\r\n",
                                                        jobList.Count));
                            foreach (DbJob job in jobList)
                            {
                                // Jobs with an empty command line are ignored entirely: they are
                                // not launched, logged or deleted here unless already in the
                                // `Delete` state.
                                if (job.CommandLine.Length > 0)
                                {
                                    // A job due for rescheduling is first moved to its next run
                                    // time and saved. Its state is read again afterwards, so a
                                    // successful reschedule can make it launchable in this same
                                    // pass.
                                    JobState job_running_state = job.GetJobRunningState();
                                    if (job_running_state == JobState.Reschedule)
                                    {
                                        db.RescheduleJob(job);
                                        job_running_state = job.GetJobRunningState();
                                    }

                                    // Checked once per job, so a stop request takes effect between
                                    // two launches rather than after the whole list.
                                    if ((parent != null) && !parent.IsStillRunning())
                                    {
                                        Log.Log(true, "Exiting job loop.\r\n");
                                        return;
                                    }

                                    // Only jobs that are both `Scheduled` and report
                                    // `IsReadyToRun` are started. Every other state falls through
                                    // to the log-only branches below.
                                    if ((job_running_state == JobState.Scheduled) &&
                                        (job.IsReadyToRun()))
                                    {
                                        Log.Log(true, String.Format("Job ID: {0} is ready to be launched.\r\n", job.ID));

                                        bool ret_val = false;
                                        uint exit_status;
                                        int proc_id = 0;
                                        mAppLauncher appLauncher;

                                        string commandLine;
                                        // Example: with `EXEDirectory` `C:\App`, `CommandLine`
                                        // `tool.exe` and `Arguments` `-x`, the program path
                                        // becomes `C:\App\tool.exe`. It goes through
                                        // `DoubleQuoteString`, and ` -x` is then appended
                                        // unchanged, so only the path and not the arguments passes
                                        // through the quoting helper.
                                        if (job.PrefixCommand)
                                        {
                                            commandLine = Path.Combine(EXEDirectory, job.CommandLine);
                                        }
                                        else
                                        {
                                            commandLine = job.CommandLine;
                                        }
                                        commandLine = GalleniaUtils.DoubleQuoteString(commandLine);

                                        if ((job.Arguments != null) && (job.Arguments.Length > 0))
                                        {
                                            commandLine = commandLine + " " + job.Arguments;
                                        }

                                        // A job runs under other credentials when it has either a
                                        // user or a credentials value; otherwise it is started in
                                        // the current process's context.
                                        if ((job.User.Length > 0) || (job.Credentials.Length > 0))
                                        {
                                            string user;
                                            string domain;
                                            string password;

                                            if (job.Credentials == cVectorAdmin)
                                            {
                                                user = adminUser;
                                                domain = adminDomain;
                                                password = adminPassword;
                                            }
                                            else
                                            {
                                                user = job.User;
                                                domain = job.Domain;
                                                password = job.Password;
                                            }

                                            // The log shows `user@domain` followed by the literal
                                            // text `:pswd`; the password value itself is not
                                            // written out.
                                            Log.Log(String.Format("  Command Line: {0}\r\n  Credentials : {1}\r\n",
                                                    commandLine, user + "@" + domain + ":pswd"));

                                            mAppLauncherAsUser appLauncherAsUser = new mAppLauncherAsUser(null,
                                                    user,
                                                    domain,
                                                    password,
                                                    true,
                                                    commandLine,
                                                    false,
                                                    (int)AppLauncher.ApplWaitMode.NO_WAIT,
                                                    false);

                                            // `RunApplicationNoWait` starts the process and
                                            // returns without waiting, so several jobs can be
                                            // running at once. Its boolean result alone decides
                                            // whether the job is marked as running.
                                            ret_val = appLauncherAsUser.RunApplicationNoWait(1);
                                            proc_id = (int)appLauncherAsUser.GetSpawnedProcessId();
                                            uint error_status = appLauncherAsUser.GetErrorStatus();
                                            exit_status = appLauncherAsUser.GetExitStatus();

                                            Log.Log(String.Format("  Return value: {0}\r\n  Process ID  : {1}\r\n",
                                                                  error_status, proc_id));
                                        }
                                        else
                                        {
                                            appLauncher = new mAppLauncher(commandLine, (int)AppLauncher.ApplWaitMode.NO_WAIT);

                                            ret_val = appLauncher.RunApplicationNoWait(1);
                                            proc_id = (int)appLauncher.GetSpawnedProcessId();
                                            exit_status = appLauncher.GetExitStatus();

                                            Log.Log(String.Format("  Return value: {0}\r\n  Process ID: {1}\r\n",
                                                                  exit_status, proc_id));
                                        }

                                        // Only a successful launch records the process ID and the
                                        // `Running` state in the database. A failed launch leaves
                                        // the job `Scheduled` in memory, so it is tried again on
                                        // the next pass if it is still ready.
                                        if (ret_val)
                                        {
                                            job.ProcessID = proc_id;
                                            job.State = JobState.Running;
                                            db.UpdateJob(job);
                                        }
                                    }
                                    else if (job.State == JobState.Delete)
                                    {
                                        Log.Log(String.Format("Job ID: {0} has run and is to be deleted (run once).\r\n", job.ID));
                                    }
                                    else if (job.State == JobState.OnHold)
                                    {
                                        Log.Log(String.Format("Job ID: {0} is on Hold.\r\n", job.ID));
                                    }
                                    else if (job.State == JobState.Running)
                                    {
                                        Log.Log(String.Format("Job ID: {0} is running (Process ID: {1}).\r\n", job.ID, job.ProcessID));
                                    }
                                    else if (job.State == JobState.Reschedule)
                                    {
                                        Log.Log(String.Format("Job ID: {0} needs to be rescheduled.\r\n", job.ID));
                                    }
                                    else if (job.State == JobState.Scheduled)
                                    {
                                        Log.Log(String.Format("Job ID: {0} is scheduled to run at {1}.\r\n", job.ID,
                                                  job.AtDate.ToString(Constants.DATETIME_OUTPUT_FORMAT)));
                                    }
                                }
                            }

                            // Removes run-once jobs in place. The index advances only when nothing
                            // was removed, because `RemoveJob` shifts later entries down. Example:
                            // for [A(Delete), B], A is deleted at i = 0 and B moves to index 0,
                            // which is examined next. A job whose database delete fails stays in
                            // the list and is retried on the next pass.
                            for (int i = 0; i < jobList.Count;)
                            {
                                var job = jobList[i];
                                if (job.State == JobState.Delete)
                                {
                                    if (db.DeleteJob(job))
                                    {
                                        Log.Log(String.Format("Job ID: {0} was set to run only once; it has been deleted.\r\n\r\n", job.ID));
                                        jobList.RemoveJob(job);
                                    }
                                    else
                                    {
                                        ++i;
                                    }
                                }
                                else
                                {
                                    ++i;
                                }
                            }
                        }

                        // A second stop check after the whole pass covers an empty or null job
                        // list, where the per-job check never ran.
                        if ((parent != null) && !parent.IsStillRunning())
                        {
                            Log.Log(true, "Exiting job loop.\r\n");
                            return;
                        }

                        // Forces a full garbage collection once per pass, before the refresh check
                        // and the sleep.
                        GC.Collect();

                        // Leaving the inner loop reloads the job list and admin credentials at the
                        // top of the do-while, provided the parent is still running.
                        if (DateTime.Now >= nextJobRefreshTime)
                        {
                            break;
                        }

                        // Sleeps for `jobRunFrequency` in chunks of at most `cMaxSleepTime`,
                        // measuring elapsed time from the clock rather than adding up the
                        // requested sleeps. Example: a 60000 ms interval gives about twelve 5000
                        // ms sleeps; whenever 5000 ms or less remains, exactly that remainder is
                        // slept.
                        DateTime startSleepTime = DateTime.Now;
                        TimeSpan elapsedTime = new TimeSpan(0);
                        while (elapsedTime < jobRunFrequency)
                        {
                            double remainingSleepTime = jobRunFrequency.Subtract(elapsedTime).TotalMilliseconds;
                            if (remainingSleepTime <= cMaxSleepTime)
                            {
                                System.Threading.Thread.Sleep((int)remainingSleepTime);
                            }
                            else
                            {
                                System.Threading.Thread.Sleep(cMaxSleepTime);
                            }

                            if ((parent != null) && !parent.IsStillRunning())
                            {
                                Log.Log(true, "Exiting job loop.\r\n");
                                return;
                            }
                            elapsedTime = DateTime.Now.Subtract(startSleepTime);
                        } //---- while (elapsedTime < jobRunFrequency)
                    } //---- while (true)
                }
                while ((parent == null) || parent.IsStillRunning()); //-- do

                // Reached only when the parent stops between a refresh break and the do-while
                // test; the other exits return directly from inside the loop.
                Log.Log(true, "Exiting job loop.\r\n");
            }
            catch (Exception e)
            {
                // Any exception in the loop ends `ProcessJobs` for good after logging; nothing
                // here restarts it.
                GalleniaEventLog.LogError(e);
            }
        }
    } //---- public class JobRunner : Loggable

    /// <summary>
    /// Thin access layer over one `VNDataStore`. Each public call takes a fresh connection from the
    /// store and hands it to the `Db*` object that does the query. Exceptions are logged to the
    /// event log and turned into null, false, or a default-constructed object, depending on the
    /// method.
    /// </summary>
    public class SystemDB : Loggable
    {
        public VNDataStore DataStore
        {
            get { return m_dsNetDevices; }
        }

        /// <summary>
        /// File name looked for inside the folder passed to the constructor.
        /// </summary>
        private const string DISC_DEPLOY_INI_FILE = "DiscoveryDeployer.ini";
        private const string DEFAULT_SYSTEM_DB = "NetDevices01_dat";    // The default system DB.

        private VNDataStore m_dsNetDevices;
        private VNProperties m_programOptions;

        /// <summary>
        /// Full path of the ini file. It is set only by the constructor, and `GetOptions` loads
        /// nothing while it is null.
        /// </summary>
        private string _strIniFilePath;

        public SystemDB(string configFilePath)
        {
            try
            {
                string strServer = null;
                // If anything here throws, the error is only logged and `m_dsNetDevices` stays
                // null. Later calls then fail inside their own try blocks and return their failure
                // value.
                _strIniFilePath = Path.Combine(configFilePath, DISC_DEPLOY_INI_FILE);
                GalleniaEventLog.LogInformation("Preparing to load the configuration file " + _strIniFilePath);
                GetOptions();
                // The server address for the data store comes from the `ServerLocation` property
                // of the ini file.
                strServer = GetOptions().GetPropertyValue((int)VNProperties.DiscDeployProperties.ServerLocation);
                m_dsNetDevices     = new VNDataStore(DEFAULT_SYSTEM_DB, strServer, MqDBTools404.cenDataStoreType.kTypeMySQL5,
                                                     MqDBTools404.cenProviderType.kProviderMySQLi, 
                                                     "censusapplication", "DB_PASSWORD_PLACEHOLDER", "");
            }
            catch(Exception e)
            {
                GalleniaEventLog.LogError(e);
            }
        }

        
        /// <summary>
        /// Lazily loads the ini-backed options on first use and returns the same instance
        /// afterwards. It returns null if no ini path has been set.
        /// </summary>
        public VNProperties GetOptions()
        {
            if(m_programOptions == null && _strIniFilePath != null)
            {
                m_programOptions = new VNProperties(_strIniFilePath);
            }
        
            return m_programOptions;
        }


        //--------- Jobs Part

        /// <summary>
        /// Returns the entire jobs list from the database
        /// </summary>
        public DbJobList GetJobList(Owners owner)
        {
            try
            {
                // Loads the jobs for one owner only. On failure it returns null, which `JobRunner`
                // treats as "nothing to run this cycle".
                DbJobList jobslist = new DbJobList();
                jobslist.LoadJobs(owner, m_dsNetDevices.GetConnection());
                return jobslist;
            }
            catch(Exception e)
            {
                GalleniaEventLog.LogError(e);
            }

            return null;
        }

        public bool UpdateJob(DbJob aJob)
        {
            try
            {
                // Writes the job's current fields back through a new connection. It returns false
                // instead of throwing when the update fails with an exception.
                return (aJob.Update(m_dsNetDevices.GetConnection()));
            }
            catch(Exception e)
            {
                GalleniaEventLog.LogError(e);
                return false;
            }
        }

        public bool RescheduleJob(DbJob aJob)
        {
            try
            {
                // The job is saved only when `Reschedule` returns something other than `error`;
                // the result is then whatever `UpdateJob` returns.
                if (aJob.Reschedule() != RescheduleResult.error)
                {
                    return UpdateJob(aJob);
                }
        
                return false;
            }
            catch (Exception e)
            {
                GalleniaEventLog.LogError(e);
                return false;
            }
        }

        public bool DeleteJob(DbJob aJob)
        {
            try
            {
                // Removes the job's row. `JobRunner` drops a job from its in-memory list only when
                // this returns true.
                return (aJob.Delete(m_dsNetDevices.GetConnection()));
            }
            catch(Exception e)
            {
                GalleniaEventLog.LogError(e);
                return false;
            }
        }


        //--------- Devices Part

        public bool AddUpdateDevice(DbDevice aDevice, Seekers seeker)
        {
            try
            {
                // Inserts or updates the device row, passing along which seeker found it; false
                // signals an exception.
                return (aDevice.AddUpdate(m_dsNetDevices.GetConnection(), seeker));
            }
            catch(Exception e)
            {
                GalleniaEventLog.LogError(e);
                return false;
            }
        }

        /// <summary>
        /// Same as calling the filtered overload with a null where clause.
        /// </summary>
        public DbDeviceList GetDeviceList()
        {
            return GetDeviceList(null);
        }

        public DbDeviceList GetDeviceList(string whereClause, string orderBy)
        {
            try
            {
                // Device lists are built with the options loaded by the constructor (the field,
                // not `GetOptions`).
                DbDeviceList deviceslist = new DbDeviceList(m_programOptions);
                deviceslist.LoadDevices(m_dsNetDevices.GetConnection(), whereClause, orderBy);
                return deviceslist;
            }
            catch(Exception e)
            {
                GalleniaEventLog.LogError(e);
            }

            return null;
        }

        public DbDeviceList GetDeviceList(string whereClause)
        {
            try
            {
                DbDeviceList deviceslist = new DbDeviceList(m_programOptions);
                deviceslist.LoadDevices(m_dsNetDevices.GetConnection(), whereClause);
                return deviceslist;
            }
            catch(Exception e)
            {
                GalleniaEventLog.LogError(e);
            }

            return null;
        }

        public DbDeviceList GetDeviceListBySQL(string sqlCommand)
        {
            try
            {
                DbDeviceList deviceslist = new DbDeviceList(m_programOptions);
                // Runs the caller's complete SQL text to fill the list rather than building the
                // query from clauses.
                deviceslist.LoadDevicesBySQL(m_dsNetDevices.GetConnection(), sqlCommand);
                return deviceslist;
            }
            catch(Exception e)
            {
                GalleniaEventLog.LogError(e);
            }

            return null;
        }

        public DbDevice GetDeviceByName(string name)
        {
            // The device object is created before the load, so a failed or empty lookup still
            // returns an object rather than null. The same holds for the ID and IP lookups below.
            DbDevice device = new DbDevice(m_programOptions);

            try
            {
                device.LoadDeviceByName(m_dsNetDevices.GetConnection(), name);
            }
            catch(Exception e)
            {
                GalleniaEventLog.LogError(e);
            }

            return device;
        }

        public DbDevice GetDeviceByID(int deviceID)
        {
            DbDevice device = new DbDevice(m_programOptions);

            try
            {
                device.LoadDeviceByID(m_dsNetDevices.GetConnection(), deviceID);
            }
            catch(Exception e)
            {
                GalleniaEventLog.LogError(e);
            }

            return device;
        }

        public DbDevice GetDeviceByIP(string deviceIP)
        {
            DbDevice device = new DbDevice(m_programOptions);

            try
            {
                device.LoadDeviceByIP(m_dsNetDevices.GetConnection(), deviceIP);
            }
            catch(Exception e)
            {
                GalleniaEventLog.LogError(e);
            }

            return device;
        }

        /// <summary>
        /// Finds a device that matches the node by address and also by name. It returns null when
        /// the node is null or the name differs. When no device has that address, it returns the
        /// unloaded object from `GetDeviceByIP`.
        /// </summary>
        public DbDevice GetDeviceByVAMNode(mNodeInfo VAMNode)
        {
            DbDevice device = null;

            try
            {
                if(VAMNode != null)
                {
                    device = GetDeviceByIP(VAMNode.m_netAddress);
                    // An ID of `Int32.MinValue` is read here as "no device row was loaded for this
                    // address".
                    if(device.ID != Int32.MinValue)
                    {
                        Log.Log("A network devices with the same Net Address was found for [" + 
                                VAMNode.m_netAddress + "], VAM Node Name [" + VAMNode.m_nodeName + 
                                "]. Checking if the name matches too...\r\n");
                        if(device.HasSameName(VAMNode.m_nodeName))
                        {
                            Log.Log("-->Found match for VAM Node [" + VAMNode.m_nodeName + 
                                    "] in the network devices.\r\n");
                        }
                        else
                        {
                            Log.Log("-->No match for VAM Node [" + VAMNode.m_nodeName + 
                                    "] in the network devices.\r\n");
                            device = null;
                        }
                    }
                }
            }
            catch(Exception e)
            {
                GalleniaEventLog.LogError(e);
            }

            return device;
        }

        public DbDeviceInfoList GetDeviceInfoList()
        {
            try
            {
                DbDeviceInfoList deviceInfoList = new DbDeviceInfoList();
                deviceInfoList.LoadDeviceInfo(m_dsNetDevices.GetConnection());
                return deviceInfoList;
            }
            catch(Exception e)
            {
                GalleniaEventLog.LogError(e);
            }

            return null;
        }

        public DbDeviceInfo GetDeviceInfoByDeviceID(int deviceID)
        {
            // As with the device lookups, an info object is returned even if loading throws.
            DbDeviceInfo info = new DbDeviceInfo();

            try
            {
                info.LoadDeviceInfoByDeviceID(m_dsNetDevices.GetConnection(), deviceID);
            }
            catch(Exception e)
            {
                GalleniaEventLog.LogError(e);
            }

            return info;
        }

        public bool UpdateDeploymentState(DbDeployment deployment)
        {
            try
            {
                // Persists only the deployment's state through a new connection; false covers both
                // a failed update and an exception.
                return (deployment.UpdateState(m_dsNetDevices.GetConnection()));
            }
            catch(Exception e)
            {
                GalleniaEventLog.LogError(e);
            }

            return false;
        }
    }
}
