/*
 * Gives the product's native layer a managed body. Fixed-layout structs sit in unmanaged memory,
 * either from @new or from the caller, and Construct and Open functions fill them with HGlobal
 * ANSI strings and with GCHandles that keep a Process or an OleDbConnection reachable from a raw
 * pointer. Launchers, sites and package info have matching Destroy, Close or Delete functions that
 * free those strings and handles. A launcher is constructed, run, polled through its exit status
 * and then destroyed. Site connection strings and the admin account are read from
 * HKLM\SOFTWARE\Metaquest.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Data.OleDb;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security;
using Microsoft.Win32;
using ZenroLix;

namespace MelneZo
{
    #region native structures
    /// <summary>
    /// Explicit offsets pin each field. The whole struct sits at offset 0 of AppLauncherAsUser, so
    /// a launcher pointer can be cast to the as-user form when m_asUser is set.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 0x3c)]
    public struct AppLauncher
    {
        public enum ApplWaitMode
        {
            NO_WAIT = 0,
            WAIT_FOREVER = 1
        }

        [FieldOffset(0x00)] public IntPtr m_cmdLine;        // ANSI copy of the command line
        [FieldOffset(0x08)] public ApplWaitMode m_waitMode;
        [FieldOffset(0x0c)] public int m_asUser;            // 1 when this is the head of an AppLauncherAsUser
        [FieldOffset(0x10)] public IntPtr m_process;        // GCHandle of the spawned process
        [FieldOffset(0x20)] public UInt32 m_processId;
    }

    /// <summary>
    /// Because the launcher is at offset 0, &amp;m_launcher is the struct's own address. The
    /// credential strings are owned here until DestroyAppLauncher frees them.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 0xa4)]
    public struct AppLauncherAsUser
    {
        [FieldOffset(0x00)] public AppLauncher m_launcher;
        [FieldOffset(0x40)] public IntPtr m_user;
        [FieldOffset(0x48)] public IntPtr m_domain;
        [FieldOffset(0x50)] public IntPtr m_password;
        /// <summary>
        /// Holds 0 after a successful start, otherwise the Win32 error code of the failed start.
        /// </summary>
        [FieldOffset(0x58)] public UInt32 m_errorStatus;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct NetworkSite
    {
        public IntPtr m_connection;                         // GCHandle of the site database's open connection
        public IntPtr m_connectionString;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct NetworkSiteList
    {
        public IntPtr m_entries;                            // array of m_count ANSI site names
        public int m_count;
    }

    [StructLayout(LayoutKind.Explicit, Size = 0xc0)]
    public struct DiscoDeployer
    {
        [FieldOffset(0x00)] public int m_lastResult;
    }

    [StructLayout(LayoutKind.Explicit, Size = 0x44)]
    public struct GalleniaPackageInfo
    {
        [FieldOffset(0x00)] public IntPtr m_adminUser;
        [FieldOffset(0x08)] public IntPtr m_adminDomain;
        [FieldOffset(0x10)] public IntPtr m_adminPassword;
    }
    #endregion

    /// <summary>
    /// The product's native layer: launchers, inventory sites, deployer and package information
    /// </summary>
    public static unsafe partial class Module1
    {
        /// <summary>
        /// The code Windows gives a process that has not exited; a process that itself exits with
        /// 259 reads as still running.
        /// </summary>
        private const UInt32 STILL_ACTIVE = 259;
        private const string METAQUEST_KEY = @"SOFTWARE\Metaquest";
        private const string SITES_KEY = METAQUEST_KEY + @"\Sites";

        #region memory
        /// <summary>
        /// Every byte is set to zero, so pointer fields start as IntPtr.Zero and flags as 0;
        /// release the block with delete.
        /// </summary>
        public static void* @new(uint size)
        {
            byte* p = (byte*)Marshal.AllocHGlobal((int)size);
            for (uint i = 0; i < size; i++)
                p[i] = 0;
            return p;
        }

        public static void delete(void* p)
        {
            if (p != null)
                Marshal.FreeHGlobal((IntPtr)p);
        }

        /// <summary>
        /// Zeroing the field after freeing it means a second call on the same field does nothing.
        /// </summary>
        private static void FreeString(ref IntPtr s)
        {
            if (s != IntPtr.Zero)
                Marshal.FreeHGlobal(s);
            s = IntPtr.Zero;
        }
        #endregion

        #region app launchers
        public static AppLauncher* ConstructAppLauncher(AppLauncher* p, sbyte* cmdLine, AppLauncher.ApplWaitMode waitMode)
        {
            p->m_cmdLine = Marshal.StringToHGlobalAnsi(new String(cmdLine));
            p->m_waitMode = waitMode;
            return p;
        }

        /// <summary>
        /// Builds the base launcher in place, then sets m_asUser so that DestroyAppLauncher and
        /// RunAppLauncherNoWait also handle the three credential strings.
        /// </summary>
        public static AppLauncherAsUser* ConstructAppLauncherAsUser(AppLauncherAsUser* p, void* hToken, sbyte* userName,
            sbyte* domainName, sbyte* password, bool bInteractive, sbyte* cmdLine, bool bForceEnableDesktopAccess,
            AppLauncher.ApplWaitMode waitMode, bool runningUnderLocalSystemAccount)
        {
            ConstructAppLauncher(&p->m_launcher, cmdLine, waitMode);
            p->m_launcher.m_asUser = 1;
            p->m_user = Marshal.StringToHGlobalAnsi(new String(userName));
            p->m_domain = Marshal.StringToHGlobalAnsi(new String(domainName));
            p->m_password = Marshal.StringToHGlobalAnsi(new String(password));
            return p;
        }

        /// <summary>
        /// Frees what the launcher owns but not p itself. Freeing the GCHandle only releases the
        /// Process object and leaves the started process running. When m_asUser is set, p is read
        /// as an AppLauncherAsUser so its credentials are freed too.
        /// </summary>
        public static void DestroyAppLauncher(AppLauncher* p)
        {
            FreeString(ref p->m_cmdLine);
            if (p->m_process != IntPtr.Zero)
                GCHandle.FromIntPtr(p->m_process).Free();
            p->m_process = IntPtr.Zero;
            if (p->m_asUser != 0)
            {
                AppLauncherAsUser* u = (AppLauncherAsUser*)p;
                FreeString(ref u->m_user);
                FreeString(ref u->m_domain);
                FreeString(ref u->m_password);
            }
        }

        /// <summary>
        /// Starts the command line (its first token, quoted or not, is the program) without waiting for it
        /// </summary>
        public static bool RunAppLauncherNoWait(AppLauncher* p, UInt16 iShowMode)
        {
            string cmdLine = Marshal.PtrToStringAnsi(p->m_cmdLine).Trim();
            // The program ends at the closing quote when the line starts with one, else at the
            // first space. For "C:\Program Files\app.exe" /s, end is 25, giving program C:\Program
            // Files\app.exe and arguments /s. With no space, or no closing quote, end is -1 and
            // the whole line is the program.
            int end = cmdLine.StartsWith("\"") ? cmdLine.IndexOf('"', 1) : cmdLine.IndexOf(' ');
            if (end < 0)
                end = cmdLine.Length;
            string program = cmdLine.Substring(0, end).Trim('"');
            string arguments = (end < cmdLine.Length) ? cmdLine.Substring(end + 1).Trim() : "";

            ProcessStartInfo info = new ProcessStartInfo(program, arguments);
            // Shell execution must be off for ProcessStartInfo to take a user name and password; a
            // show mode of 0 starts the process with no window.
            info.UseShellExecute = false;
            info.CreateNoWindow = (iShowMode == 0);
            AppLauncherAsUser* asUser = (p->m_asUser != 0) ? (AppLauncherAsUser*)p : null;
            if (asUser != null)
            {
                info.UserName = Marshal.PtrToStringAnsi(asUser->m_user);
                info.Domain = Marshal.PtrToStringAnsi(asUser->m_domain);
                info.Password = new SecureString();
                foreach (char c in Marshal.PtrToStringAnsi(asUser->m_password))
                    info.Password.AppendChar(c);
            }

            try
            {
                Process process = Process.Start(info);
                // Keeps the Process reachable from the struct so GetAppLauncherExitStatus can
                // query it later.
                p->m_process = GCHandle.ToIntPtr(GCHandle.Alloc(process));
                p->m_processId = (UInt32)process.Id;
                if (asUser != null)
                    asUser->m_errorStatus = 0;
                return true;
            }
            catch (Win32Exception e)
            {
                // Only Win32Exception, such as a program that is not found or a failed logon,
                // becomes false; other exceptions reach the caller.
                GalleniaEventLog.LogError(e);
                if (asUser != null)
                    asUser->m_errorStatus = (UInt32)e.NativeErrorCode;
                return false;
            }
        }

        /// <summary>
        /// The exit code of the launched process; STILL_ACTIVE while it runs
        /// </summary>
        public static UInt32 GetAppLauncherExitStatus(AppLauncher* p)
        {
            // A launcher that never started returns 0, the same as a process that exited with code
            // 0.
            if (p->m_process == IntPtr.Zero)
                return 0;
            Process process = (Process)GCHandle.FromIntPtr(p->m_process).Target;
            return process.HasExited ? (UInt32)process.ExitCode : STILL_ACTIVE;
        }
        #endregion

        #region inventory sites
        /// <summary>
        /// Opens the database of a site registered under HKLM\SOFTWARE\Metaquest\Sites; null when it cannot be opened
        /// </summary>
        public static NetworkSite* OpenNetworkSite(String siteName)
        {
            try
            {
                string connectionString;
                // A missing site key leaves key null, so GetValue throws and the catch returns
                // null; a connection that fails to open ends the same way.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(SITES_KEY + "\\" + siteName))
                {
                    connectionString = (string)key.GetValue("ConnectionString");
                }
                OleDbConnection connection = new OleDbConnection(connectionString);
                connection.Open();

                // Each non-null result must be passed to CloseNetworkSite, which frees this block.
                NetworkSite* p = (NetworkSite*)@new((uint)sizeof(NetworkSite));
                p->m_connection = GCHandle.ToIntPtr(GCHandle.Alloc(connection));
                p->m_connectionString = Marshal.StringToHGlobalAnsi(connectionString);
                return p;
            }
            catch (Exception e)
            {
                GalleniaEventLog.LogError(e);
                return null;
            }
        }

        public static void CloseNetworkSite(NetworkSite* p)
        {
            // Target is read before Free, since a freed handle no longer reaches the connection; p
            // must be a non-null result of OpenNetworkSite.
            GCHandle connection = GCHandle.FromIntPtr(p->m_connection);
            ((OleDbConnection)connection.Target).Close();
            connection.Free();
            FreeString(ref p->m_connectionString);
            delete(p);
        }

        public static String GetSiteConnection(NetworkSite* p)
        {
            return Marshal.PtrToStringAnsi(p->m_connectionString);
        }

        /// <summary>
        /// Reads the rows of a query on the site's database; null when the query fails
        /// </summary>
        public static ArrayList QuerySite(NetworkSite* p, String sql)
        {
            // An empty result gives an empty list, while null means the query failed and was
            // logged; the reader is closed either way.
            ArrayList rows = new ArrayList();
            OleDbDataReader reader = null;
            try
            {
                reader = new OleDbCommand(sql, (OleDbConnection)GCHandle.FromIntPtr(p->m_connection).Target).ExecuteReader();
                foreach (System.Data.Common.DbDataRecord record in reader)
                    rows.Add(record);
            }
            catch (Exception e)
            {
                GalleniaEventLog.LogError(e);
                rows = null;
            }
            finally
            {
                if (reader != null)
                    reader.Close();
            }
            return rows;
        }

        public static void LoadSiteNames(ArrayList siteNames)
        {
            // Names are appended rather than replacing the list; a missing Sites key adds nothing
            // and raises no error.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(SITES_KEY))
            {
                if (key != null)
                    siteNames.AddRange(key.GetSubKeyNames());
            }
        }

        /// <summary>
        /// Expects m_entries to be an HGlobal array of m_count HGlobal strings. Each string is
        /// freed, then the array, and m_count drops to 0, so a repeat call frees nothing.
        /// </summary>
        public static void DeleteAllSiteEntries(NetworkSiteList* p)
        {
            IntPtr* entries = (IntPtr*)p->m_entries;
            for (int i = 0; i < p->m_count; i++)
                FreeString(ref entries[i]);
            FreeString(ref p->m_entries);
            p->m_count = 0;
        }
        #endregion

        #region deployer and package information
        public static DiscoDeployer* ConstructDiscoDeployer(DiscoDeployer* p)
        {
            p->m_lastResult = 0;
            return p;
        }

        /// <summary>
        /// Reads the package's admin account from HKLM\SOFTWARE\Metaquest
        /// </summary>
        public static GalleniaPackageInfo* ConstructPackageInfo(GalleniaPackageInfo* p)
        {
            // A missing key or value gives an empty string, so all three fields are always
            // allocated for DestroyPackageInfo. A value stored as a non-string registry type makes
            // the cast throw.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(METAQUEST_KEY))
            {
                p->m_adminUser = Marshal.StringToHGlobalAnsi((key == null) ? "" : (string)key.GetValue("AdminUser", ""));
                p->m_adminDomain = Marshal.StringToHGlobalAnsi((key == null) ? "" : (string)key.GetValue("AdminDomain", ""));
                p->m_adminPassword = Marshal.StringToHGlobalAnsi((key == null) ? "" : (string)key.GetValue("AdminPassword", ""));
            }
            return p;
        }

        public static void DestroyPackageInfo(GalleniaPackageInfo* p)
        {
            FreeString(ref p->m_adminUser);
            FreeString(ref p->m_adminDomain);
            FreeString(ref p->m_adminPassword);
        }
        #endregion
    }
}
