/*
 * Thin managed wrappers that hold pointers to objects built and released through Module1: app
 * launchers (plain and as another user), a network site, a deployment object, package info and a
 * string buffer. The pointer-holding wrappers follow one lifecycle: allocate a raw block with
 * Module1.@new, run a Construct call on it, keep the returned pointer, and on Dispose run the
 * matching Destroy call (where one exists), then Module1.delete. Managed strings are copied into
 * unmanaged ANSI buffers for those calls and freed afterwards. mNetSite keeps open/closed state,
 * and its query methods work only between OpenSite and CloseSite or Dispose.
 */
using System;
using System.Runtime.InteropServices;

namespace MelneZo
{
    #region gallenia app launcher class
    /// <summary>
    /// small managed wrapper around GALLENIA app launcher
    /// </summary>
    public partial class mAppLauncher : IDisposable
    {
        /// <summary>
        /// Owned by this instance; null when the allocation returned null or after Dispose has run.
        /// </summary>
        unsafe private AppLauncher* m_appLauncher;
        unsafe public mAppLauncher(String cmdline, int waitmode)
        {
            // The construction call takes an ANSI char pointer, so the command line is copied into
            // unmanaged memory here and freed once construction returns.
            sbyte* outfile = (sbyte*)Marshal.StringToHGlobalAnsi(cmdline);

            // Only raw memory of a fixed size is reserved here; the object is built in it by the
            // Construct call below.
            AppLauncher* ptr = (AppLauncher*)Module1.@new(0x3cu);
            try
            {
                // On a null allocation the wrapper keeps a null pointer, and Dispose then skips
                // all cleanup.
                if (ptr != null)
                {
                    // The pointer returned by the construct call is stored, not ptr itself.
                    m_appLauncher = Module1.ConstructAppLauncher(ptr, outfile, (AppLauncher.ApplWaitMode)waitmode);
                }
                else
                {
                    m_appLauncher = null;
                }
            }
            catch
            {
                // If construction throws, the raw block is released before the exception
                // propagates, and m_appLauncher is never set.
                Module1.delete(ptr);
                throw;
            }
            Marshal.FreeHGlobal((IntPtr)outfile);
        }

        unsafe public bool RunApplicationNoWait(UInt16 iShowMode)
        {
            // Starts the launch through Module1 and passes iShowMode through unchanged.
            return Module1.RunAppLauncherNoWait(m_appLauncher, iShowMode);
        }

        unsafe public UInt32 GetSpawnedProcessId()
        {
            // Reads the process id straight from the object's field; no Module1 call is made.
            return m_appLauncher->m_processId;
        }

        unsafe public UInt32 GetExitStatus()
        {
            return Module1.GetAppLauncherExitStatus(m_appLauncher);
        }

        /// <summary>
        /// Teardown runs only on the managed path: DestroyAppLauncher first, then delete frees the
        /// memory. Nulling the pointer makes a second Dispose a no-op.
        /// </summary>
        protected virtual unsafe void Dispose([MarshalAs(UnmanagedType.U1)] bool bManaged)
        {
            if (bManaged && m_appLauncher != null)
            {
                Module1.DestroyAppLauncher(m_appLauncher);
                Module1.delete(m_appLauncher);
                m_appLauncher = null;
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            // Cleanup is already done, so the garbage collector is told not to finalize this
            // instance.
            GC.SuppressFinalize(this);
        }
    }
    #endregion

    #region gallenia user launcher class
    public partial class mAppLauncherAsUser : IDisposable
    {
        /// <summary>
        /// Owned by this instance and cast to AppLauncher* whenever a shared launcher call is made.
        /// </summary>
        unsafe private AppLauncherAsUser* m_appLauncher;

        unsafe public mAppLauncherAsUser(void* hToken, String szUserName, String szDomainName, String szPassword,
            bool bInteractive, String cmdline, bool bForceEnableDesktopAccess, int waitmode, bool runningUnderLocalSystemAccount)
        {
            // The four strings (user, domain, password, command line) each get their own unmanaged
            // ANSI copy, freed after construction.
            sbyte* username = (sbyte*)Marshal.StringToHGlobalAnsi(szUserName);
            sbyte* domainname = (sbyte*)Marshal.StringToHGlobalAnsi(szDomainName);
            sbyte* password = (sbyte*)Marshal.StringToHGlobalAnsi(szPassword);
            sbyte* appCmd = (sbyte*)Marshal.StringToHGlobalAnsi(cmdline);

            // Same allocate-then-construct pattern as mAppLauncher, with a larger block.
            AppLauncherAsUser* ptr = (AppLauncherAsUser*)Module1.@new(0xa4u);
            try
            {
                if (ptr != null)
                {
                    // The waitmode int is cast to AppLauncher.ApplWaitMode, so the values match
                    // those of the plain launcher.
                    m_appLauncher = Module1.ConstructAppLauncherAsUser(ptr, hToken, username, domainname, password, bInteractive,
                                    appCmd, bForceEnableDesktopAccess, (AppLauncher.ApplWaitMode)waitmode,
                                    runningUnderLocalSystemAccount);
                }
                else
                {
                    m_appLauncher = null;
                }
            }
            catch
            {
                Module1.delete(ptr);
                throw;
            }

            // Freed only on the success path, after the construct call has returned.
            Marshal.FreeHGlobal((IntPtr)username);
            Marshal.FreeHGlobal((IntPtr)domainname);
            Marshal.FreeHGlobal((IntPtr)password);
            Marshal.FreeHGlobal((IntPtr)appCmd);
        }

        unsafe public bool RunApplicationNoWait(UInt16 iShowMode)
        {
            // The as-user object goes through the plain launcher's run call via a cast; exit
            // status and destroy use the same cast.
            return Module1.RunAppLauncherNoWait((AppLauncher*)m_appLauncher, iShowMode);
        }

        unsafe public UInt32 GetSpawnedProcessId()
        {
            // The process id is reached through the embedded m_launcher member rather than at the
            // top level as in mAppLauncher.
            return m_appLauncher->m_launcher.m_processId;
        }

        unsafe public UInt32 GetErrorStatus()
        {
            // Returns m_errorStatus, a field separate from the exit status that GetExitStatus
            // fetches through Module1.
            return m_appLauncher->m_errorStatus;
        }

        unsafe public UInt32 GetExitStatus()
        {
            return Module1.GetAppLauncherExitStatus((AppLauncher*)m_appLauncher);
        }

        protected virtual unsafe void Dispose([MarshalAs(UnmanagedType.U1)] bool bManaged)
        {
            if (bManaged && m_appLauncher != null)
            {
                Module1.DestroyAppLauncher((AppLauncher*)m_appLauncher);
                // Destroy runs through the AppLauncher* cast, but delete receives the as-user
                // pointer itself.
                Module1.delete(m_appLauncher);
                m_appLauncher = null;
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
    #endregion

    #region gallenia node information class
    /// <summary>
    /// Holds node data as public fields; GetAllNodes fills only m_nodeName and m_netAddress,
    /// leaving the others at their defaults. Dispose releases nothing.
    /// </summary>
    public class mNodeInfo : IDisposable
    {
        public String m_nodeName;
        public String m_domain;
        public String m_clientVersion;
        public String m_clientRevision;
        public String m_platform;
        public String m_hwAddress;
        public String m_netAddress;

        public int m_loc_regionFk;
        public int m_loc_stateFk;
        public int m_loc_localFk;

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool bManaged)
        {
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
    #endregion

    #region gallenia master node site class
    public class mNetSite : IDisposable
    {
        unsafe public mNetSite(String siteName)
        {
            // Construction does not open the site; OpenSite must succeed before GetSiteConnection
            // or the query methods return real data.
            isOpen = false;
            m_pSite = null;
            m_siteName = siteName;
        }

        /// <summary>
        /// Closes the site if it is open and releases the site list if one is held. Each step is
        /// guarded, so running it twice does nothing more.
        /// </summary>
        unsafe private void CleanUp()
        {
            if (isOpen)
            {
                Module1.CloseNetworkSite(m_pSite);
                isOpen = false;
            }
            if (m_pSiteList != null)
            {
                Module1.DeleteAllSiteEntries(m_pSiteList);
                Module1.delete(m_pSiteList);
                m_pSiteList = null;
            }
        }

        /// <summary>
        /// Closes the site but keeps m_siteName, so OpenSite can reopen the same site later.
        /// </summary>
        unsafe public void CloseSite()
        {
            if (isOpen)
            {
                Module1.CloseNetworkSite(m_pSite);
                isOpen = false;
            }
        }

        /// <summary>
        /// When already open, it returns true without opening again. Otherwise isOpen becomes true
        /// only if OpenNetworkSite returned a non-null pointer.
        /// </summary>
        unsafe public bool OpenSite()
        {
            if (!isOpen)
            {
                m_pSite = Module1.OpenNetworkSite(m_siteName);
                isOpen = (m_pSite != null);
            }
            return isOpen;
        }

        unsafe public String GetSiteConnection()
        {
            // A closed site yields String.Empty rather than calling into Module1.
            return isOpen ? Module1.GetSiteConnection(m_pSite) : String.Empty;
        }

        /// <summary>
        /// One mNodeInfo for each node of the site's database
        /// </summary>
        unsafe public bool GetAllNodes(ref System.Collections.ArrayList nodes)
        {
            // Returns false with nodes untouched when the site is closed or the query returns
            // null. Otherwise rows are appended, so a reused list keeps its earlier entries.
            if (!isOpen)
                return false;
            System.Collections.ArrayList rows = Module1.QuerySite(m_pSite, "SELECT [NodeName], [NetAddress] FROM [Nodes]");
            if (rows == null)
                return false;
            foreach (System.Data.Common.DbDataRecord record in rows)
            {
                mNodeInfo node = new mNodeInfo();
                // A DBNull column turns into an empty string through ToString.
                node.m_nodeName = record["NodeName"].ToString();
                node.m_netAddress = record["NetAddress"].ToString();
                nodes.Add(node);
            }
            return true;
        }

        /// <summary>
        /// The ids of the site's deployment profiles
        /// </summary>
        unsafe public bool LoadProfiles(ref System.Collections.ArrayList profiles)
        {
            if (!isOpen)
                return false;
            System.Collections.ArrayList rows = Module1.QuerySite(m_pSite, "SELECT [ProfileID] FROM [DeploymentProfiles]");
            if (rows == null)
                return false;
            // Convert.ToInt32 throws on a DBNull ProfileID, which can leave ids from earlier rows
            // already in the list.
            foreach (System.Data.Common.DbDataRecord record in rows)
                profiles.Add(Convert.ToInt32(record["ProfileID"]));
            return true;
        }

        /// <summary>
        /// The names of the sites registered on this machine
        /// </summary>
        public static void LoadSitesFromRegistry(ref System.Collections.ArrayList siteNames)
        {
            // The caller's list goes straight to Module1, which fills it.
            Module1.LoadSiteNames(siteNames);
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool bManaged)
        {
            if (bManaged)
            {
                CleanUp();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Guards every close and query, so a site is never closed twice.
        /// </summary>
        private bool isOpen;
        private String m_siteName;
        unsafe private NetworkSite* m_pSite;
        unsafe private NetworkSiteList* m_pSiteList;
    }
    #endregion

    #region gallenia discovery protocol class
    public partial class mDiscoDeployer : IDisposable
    {
        unsafe public mDiscoDeployer()
        {
            // Same allocate-then-construct pattern; on a throwing constructor the block is deleted
            // and the exception rethrown.
            DiscoDeployer* ptr = (DiscoDeployer*)Module1.@new(0xc0u);
            try
            {
                if (ptr != null)
                {
                    m_discoDeployer = Module1.ConstructDiscoDeployer(ptr);
                }
                else
                {
                    m_discoDeployer = null;
                }
            }
            catch
            {
                Module1.delete(ptr);
                throw;
            }
        }

        /// <summary>
        /// Unlike the launchers, no Destroy call runs here; the pointer is only passed to delete.
        /// </summary>
        protected virtual unsafe void Dispose([MarshalAs(UnmanagedType.U1)] bool bManaged)
        {
            if (bManaged && m_discoDeployer != null)
            {
                Module1.delete(m_discoDeployer);
                m_discoDeployer = null;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        unsafe private DiscoDeployer* m_discoDeployer;
    }
    #endregion

    #region string convert class
    public class StringConv : IDisposable
    {
        /// <summary>
        /// Copies the string into an unmanaged ANSI buffer that lives until Dispose. Typical use is
        /// a using block around a call that takes ToChar().
        /// </summary>
        unsafe public StringConv(String @string) // marshal String to char*
        {
            m_source = (sbyte*)Marshal.StringToHGlobalAnsi(@string);
        }

        /// <summary>
        /// Returns the same owned pointer on every call; the caller must not free it, and after
        /// Dispose it is null.
        /// </summary>
        unsafe public sbyte* ToChar()
        {
            return m_source;
        }

        protected virtual unsafe void Dispose([MarshalAs(UnmanagedType.U1)] bool bManaged)
        {
            if (bManaged)
            {
                // Freed on the managed path only; nulling the field makes later ToChar calls
                // return null.
                Marshal.FreeHGlobal((IntPtr)m_source);
                m_source = null;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        unsafe private sbyte* m_source;
    }
    #endregion

    #region Loc_Info marshalling native-to-managed

    public class mLoc_Region
    {
        public String m_name;
        public int m_id;
    }

    public class mLoc_State
    {
        public String m_name;
        public int m_id;
        public int m_idRegionFk;
    }

    public class mLoc_Local
    {
        public String m_name;
        public String m_code;
        public int m_id;
        public int m_idStateFk;
    }
    #endregion

    #region gallenia package information class
    public class mGalleniaPackageInfo : IDisposable
    {
        unsafe private GalleniaPackageInfo* m_packageInfo;

        /// <summary>
        /// Allocates and constructs the package info object, deleting the block if construction
        /// throws.
        /// </summary>
        unsafe public mGalleniaPackageInfo()         // default
        {
            GalleniaPackageInfo* ptr = (GalleniaPackageInfo*)Module1.@new(0x44u);
            try
            {
                if (ptr != null)
                {
                    m_packageInfo = Module1.ConstructPackageInfo(ptr);
                }
                else
                {
                    m_packageInfo = null;
                }
            }
            catch
            {
                Module1.delete(ptr);
                throw;
            }
        }

        public String PackageVersion()
        {
            return "";
        }

        /// <summary>
        /// Copies the three ANSI strings from the object into new managed strings, overwriting the
        /// caller's values; a null field gives a null string.
        /// </summary>
        unsafe public void GetAdminUser(ref String user, ref String domain, ref String password)
        {
            user = Marshal.PtrToStringAnsi(m_packageInfo->m_adminUser);
            domain = Marshal.PtrToStringAnsi(m_packageInfo->m_adminDomain);
            password = Marshal.PtrToStringAnsi(m_packageInfo->m_adminPassword);
        }

        /// <summary>
        /// Destroy, then delete, then null. The null check makes repeated Dispose calls do nothing.
        /// </summary>
        unsafe private void CleanUp()
        {
            if (m_packageInfo != null)
            {
                Module1.DestroyPackageInfo(m_packageInfo);
                Module1.delete(m_packageInfo);
                m_packageInfo = null;
            }
        }

        protected virtual unsafe void Dispose([MarshalAs(UnmanagedType.U1)] bool bManaged)
        {
            if (bManaged)
            {
                CleanUp();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
    #endregion

    #region utils wrapper class
    public class Utils
    {
        public Utils()
        {
        }

        /// <summary>
        /// The privilege name is marshalled to ANSI for the call and freed before the result is
        /// returned.
        /// </summary>
        unsafe public static bool mGalleniaEnablePrivilege(String privilege, bool bEnable)
        {
            sbyte* szPrivilege = (sbyte*)Marshal.StringToHGlobalAnsi(privilege);
            bool bReturn = Module1.GalleniaEnablePrivilege(szPrivilege, bEnable);
            Marshal.FreeHGlobal((IntPtr)szPrivilege);
            return bReturn;
        }

        unsafe public static bool mGalleniaAllowDesktopAccess(int hToken)
        {
            // The int result is turned into a bool, where any non-zero value means true.
            return Module1.GalleniaAllowDesktopAccess(hToken) != 0;
        }
    }
    #endregion
}
