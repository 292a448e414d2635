/*
 * Hosts a Windows service that runs a job-processing loop on a background thread. Main passes one
 * VectorManager instance to ServiceBase.Run. OnStart launches RunManager on a new thread, which
 * sets up a log file, opens SystemDB from the executable's folder and hands control to
 * JobRunner.ProcessJobs, passing itself as the IParentThread. The static mainThreadRunning flag is
 * the shared stop signal: IsStillRunning reports it, and OnStop clears it and then waits for the
 * worker to return. Exceptions on the worker are caught and passed to GalleniaEventLog.LogError.
 */
using System;
using System.ServiceProcess;
using DravaVik;
using System.Reflection;
using System.Threading;
using System.Security.Principal;
using System.IO;
using TalroLia;
using ZenroLix;
using System.Security.Cryptography;
using System.ComponentModel;
using System.Configuration.Install;

namespace VectorManager
{
    using Constants = TalroLia.Constants;
    #region Service stuff
    public class VectorManager : ServiceBase, IParentThread
    {
        #region Data members...

        private System.ComponentModel.IContainer components;
        private SystemDB db;

        public static readonly string VectorManagerServiceName = "VectorManager";
        public static readonly string VectorManagerDisplayName = "Vector Asset Management Service";
        private static Thread mainThread = null;
        private static bool mainThreadRunning = false;

        #endregion

        protected override void Dispose(bool disposing)
          {
                if (disposing && (components != null))
                {
                    components.Dispose();
            }

                  base.Dispose(disposing);
              }

          #region Component Designer generated code
      
          /// <summary>
          /// Required method for Designer support - do not modify 
          /// the contents of this method with the code editor.
          /// </summary>
          private void InitializeComponent()
          {
                  this.ServiceName = "VectorManager";
              }

        #endregion

        #region Constructors

        public VectorManager()
        {
            InitializeComponent();
            // Set in the constructor, before OnStart starts the worker whose catch block reports
            // through this event log.
            GalleniaEventLog.Source = "Vector Manager Service";
        }

        #endregion

        #region Service event handlers...

        protected override void OnStart(string[] args)
        {
            mainThread = new Thread(new ThreadStart(RunManager));
            // Set before Start, so any check of IsStillRunning made as soon as the worker begins
            // sees true rather than the default false.
            mainThreadRunning = true;
            mainThread.Start();
        }

        /// <summary>
        /// Used to indicate whether the worker threads should stay running.
        /// </summary>
        /// <returns></returns>
        bool IParentThread.IsStillRunning()
        {
            return mainThreadRunning;
        }

        protected override void OnStop()
        {
            Loggable.Log.Log("\r\n");
            Loggable.Log.Log(true, "Received Stop Service event...\r\n");

            // The worker is never interrupted: clearing the flag only asks it to stop, and Join
            // has no timeout, so OnStop returns only after ProcessJobs has returned.
            mainThreadRunning = false;

            // now wait for the worker thread to exit...
            mainThread.Join();

            Loggable.Log.Log(true, "Service stopped.\r\n");
        }

        #endregion

        private void RunManager()
        {
            try
            {
                // Hard-coded to true, so the log file below is always created.
                bool debug = true;

                if (debug)
                {
                    // Replaces the shared Loggable.Log that OnStop also writes to, with timestamps
                    // off and the level set to Debug.
                    Loggable.Log = new LogFile("VectorManager.Log", true);
                    Loggable.Log.Timestamp = false;
                    Loggable.Log.Level = LogLevel.Debug;
                    string msg = string.Format("************************************\r\n" +
                        "Vector Manager Service Log\r\n" +
                        "Version {0}\r\nRun date: {1}\r\n\r\n",
                        Assembly.GetExecutingAssembly().GetName().Version.ToString(),
                        DateTime.Now.ToString(Constants.DATETIME_OUTPUT_FORMAT));
                    Loggable.Log.Log(msg);
                }

                // connect to the system DB
                db = new SystemDB(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));

                // start the job runner...
                JobRunner jobRunner = new JobRunner(db, Owners.VectorManager, this);
                // Runs on the worker thread; once it returns, RunManager ends and the Join in
                // OnStop can complete.
                jobRunner.ProcessJobs();
            }
            catch (Exception e)
            {
                GalleniaEventLog.LogError(e);
            }
        }

    }
     
    static class Program
    {
    /// <summary>
    /// The main entry point for the application.
    /// </summary>
        static void Main()
        {
        
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] { new VectorManager() };
            // Blocks while the service control manager drives OnStart and OnStop.
            ServiceBase.Run(ServicesToRun);
        }
    }
    #endregion
}
