/*
 * Shares one database connection and helpers that seed and clear the system and site tables, write
 * registry site entries, and build temporary folders holding a DiscoveryDeployer.ini and copies of
 * a built program, which Start and Run launch under Mono. Tests call Reset, seed rows, then call
 * Program and Run, and read results from the database, the folder's log or EventLog. Parallel test
 * runs are turned off for the whole assembly because the connection, tables and registry keys are
 * shared.
 */
using System;
using System.Data.OleDb;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DiscoveryDeployer.Tests
{
    /// <summary>
    /// The system database that .ci/run loads, and fresh copies of the built programs to run
    /// </summary>
    static class Suite
    {
        /// <summary>
        /// Format string whose {0} takes the catalog: the system database for Db, or a site
        /// database for RegisterSite.
        /// </summary>
        public const string Connection = "Data Source=127.0.0.1;Initial Catalog={0};User ID=censusapplication;Password=DB_PASSWORD_PLACEHOLDER";
        public const string SiteDatabase = "vamsite";
        private static OleDbConnection s_db;

        public static OleDbConnection Db
        {
            get
            {
                // Opened once on first use and kept open for every later command in the test run.
                if (s_db == null)
                {
                    s_db = new OleDbConnection(string.Format(Connection, "NetDevices01_dat"));
                    s_db.Open();
                }
                return s_db;
            }
        }

        public static int Sql(string sql)
        {
            return new OleDbCommand(sql, Db).ExecuteNonQuery();
        }

        public static object Value(string sql)
        {
            return new OleDbCommand(sql, Db).ExecuteScalar();
        }

        public static void Reset()
        {
            // Site tables are reached through the SiteDatabase prefix on the same connection.
            foreach (string table in new[] { "tblDts", "tblJobs", "tblProperty", SiteDatabase + ".Nodes", SiteDatabase + ".DeploymentProfiles", SiteDatabase + ".SNMPDevices" })
                Sql("DELETE FROM " + table);
        }

        /// <summary>A new folder holding DiscoveryDeployer.ini with the options given as "N=value"</summary>
        public static string Folder(params string[] options)
        {
            string dir = Path.Combine(Path.GetTempPath(), "dd-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // Section 7 is always written first. An option such as "12=abc" is split at its first
            // equals sign and adds "[12]" with "Value=abc"; an option with no equals sign makes
            // Substring throw.
            string ini = "[7]\r\nValue=127.0.0.1\r\n";
            foreach (string option in options)
                ini += "[" + option.Substring(0, option.IndexOf('=')) + "]\r\nValue=" + option.Substring(option.IndexOf('=') + 1) + "\r\n";
            File.WriteAllText(Path.Combine(dir, "DiscoveryDeployer.ini"), ini);
            return dir;
        }

        /// <summary>A copy of a built program in a new folder, with its options</summary>
        public static string Program(string name, params string[] options)
        {
            string here = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/');
            // With a base folder ending in bin/Debug/net48 this yields Debug, the configuration
            // used to find each project's output.
            string configuration = Path.GetFileName(Path.GetDirectoryName(here));
            string root = here;
            while (!File.Exists(Path.Combine(root, "DiscoveryDeployer.slnx")))
                root = Path.GetDirectoryName(root);
            string dir = Folder(options);
            foreach (string project in Directory.GetDirectories(root))
            {
                string bin = Path.Combine(project, "bin", configuration, "net48");
                // Copies every file of each project whose output holds the named exe, leaving out
                // its ini so the one written by Folder stays. File.Copy does not overwrite, so a
                // second project with the same file would throw.
                if (File.Exists(Path.Combine(bin, name + ".exe")))
                    foreach (string file in Directory.GetFiles(bin))
                        if (Path.GetFileName(file) != "DiscoveryDeployer.ini")
                            File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
            }
            return dir;
        }

        /// <summary>Starts a program under Mono in its folder</summary>
        public static Process Start(string dir, string file, string arguments = "", string monoTool = "mono")
        {
            ProcessStartInfo info = new ProcessStartInfo(monoTool, file + " " + arguments);
            info.WorkingDirectory = dir;
            info.UseShellExecute = false;
            // Sends the program's event log entries into files under the folder, where EventLog
            // reads them.
            info.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + Path.Combine(dir, "eventlog");
            return Process.Start(info);
        }

        /// <summary>Runs a program that ends by itself</summary>
        public static void Run(string dir, string name, string arguments = "")
        {
            Process process = Start(dir, name + ".exe", arguments);
            // Waits at most 120000 ms (two minutes) and fails the test if the program is still
            // running or exits with a nonzero code.
            Assert.True(process.WaitForExit(120000), name + " did not end");
            Assert.Equal(0, process.ExitCode);
        }

        /// <summary>All that the program wrote to the event log</summary>
        public static string EventLog(string dir)
        {
            string all = "";
            // Yields an empty string when the program wrote no event log entries.
            if (Directory.Exists(Path.Combine(dir, "eventlog")))
                foreach (string file in Directory.GetFiles(Path.Combine(dir, "eventlog"), "*", SearchOption.AllDirectories))
                    all += File.ReadAllText(file);
            return all;
        }

        public static void RegisterSite(string name, string database)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Metaquest\Sites\" + name))
                key.SetValue("ConnectionString", "Provider=MSDASQL;" + string.Format(Connection, database));
        }

        public static void ClearSites()
        {
            // Creating the key first lets DeleteSubKeyTree run even when no site was ever
            // registered, since it throws on a missing key.
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Metaquest\Sites").Dispose();
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Metaquest\Sites");
        }

        public static void AddDevice(int id, string name, string address, string columns = "", string values = "")
        {
            // Columns and values are raw fragments that must each begin with a comma, such as ",
            // Type" with ", 'Computer'".
            Sql("INSERT INTO tblDts (nID, Name, Domain, Net_Address" + columns + ") VALUES (" + id + ", '" + name + "', '', '" + address + "'" + values + ")");
        }
    }
}
