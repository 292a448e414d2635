/*
 * Reads server details for a named machine, or for the local one, through the Windows
 * NetServerGetInfo call and copies the native result into a managed struct. Each public overload
 * sets the info level, 101 or 102, to match the struct it fills. When the name equals the local
 * machine name it passes null instead. On success it copies the buffer and frees it with
 * NetApiBufferFree. A failure code returns false and leaves the caller's struct as it was; any
 * exception is written to the event log through GalleniaEventLog.
 */
using System;
using System.Runtime.InteropServices;

namespace ZenroLix
{
	/// <summary>
	/// Access to server information through the Windows network management API.
	/// </summary>
    // Since FxCop does not yet recognize StructFields with UnmanagedType.LPTStr
    // this suppression was made...
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
	public class NetworkManagementInterop
	{
		/// <summary>
		/// Sequential layout keeps the fields in the order the native level-101 record uses. The
		/// Unicode charset makes the LPTStr fields marshal as wide-character string pointers, so
		/// reordering fields would misread the buffer.
		/// </summary>
		[StructLayoutAttribute(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
			public struct SERVER_INFO_101 
			{
			public Int32 PlatformId;
			[MarshalAs(UnmanagedType.LPTStr)]
				public String Name;
			public Int32 VersionMajor;
			public Int32 VersionMinor;
			public Int32 Type;
			[MarshalAs(UnmanagedType.LPTStr)]
				public String Comment;
		}

		/// <summary>
		/// Starts with the same six fields as SERVER_INFO_101, then adds the level-102 fields, all
		/// in native order.
		/// </summary>
		[StructLayoutAttribute(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
			public struct SERVER_INFO_102 
			{
				public Int32 PlatformId;
				[MarshalAs(UnmanagedType.LPTStr)]
					public String Name;
				public Int32 VersionMajor;
				public Int32 VersionMinor;
				public Int32 Type;
				[MarshalAs(UnmanagedType.LPTStr)]
					public String Comment;
				public Int32 Users;
				public Int32 Disc;
				public Boolean Hidden;
				public Int32 Announce;
				public Int32 Anndelta;
				public Int32 Licenses;
				[MarshalAs(UnmanagedType.LPTStr)]
					public String UserPath;
		}

		/// <summary>
		/// Bit flags for the Type field; the base type is long because 0x80000000 and 0xffffffff do
		/// not fit in a signed 32-bit int.
		/// </summary>
		[FlagsAttribute]
			public enum SV_TYPES: long
			{
				SV_TYPE_WORKSTATION             = 0x00000001,
				SV_TYPE_SERVER                  = 0x00000002,
				SV_TYPE_SQLSERVER               = 0x00000004,
				SV_TYPE_DOMAIN_CTRL             = 0x00000008,
				SV_TYPE_DOMAIN_BAKCTRL          = 0x00000010,
				SV_TYPE_TIME_SOURCE             = 0x00000020,
				SV_TYPE_AFP                     = 0x00000040,
				SV_TYPE_NOVELL                  = 0x00000080,
				SV_TYPE_DOMAIN_MEMBER           = 0x00000100,
				SV_TYPE_PRINTQ_SERVER           = 0x00000200,
				SV_TYPE_DIALIN_SERVER           = 0x00000400,
				SV_TYPE_XENIX_SERVER            = 0x00000800,
				SV_TYPE_SERVER_UNIX             = SV_TYPE_XENIX_SERVER,
				SV_TYPE_NT                      = 0x00001000,
				SV_TYPE_WFW                     = 0x00002000,
				SV_TYPE_SERVER_MFPN             = 0x00004000,
				SV_TYPE_SERVER_NT               = 0x00008000,
				SV_TYPE_POTENTIAL_BROWSER       = 0x00010000,
				SV_TYPE_BACKUP_BROWSER          = 0x00020000,
				SV_TYPE_MASTER_BROWSER          = 0x00040000,
				SV_TYPE_DOMAIN_MASTER           = 0x00080000,
				SV_TYPE_SERVER_OSF              = 0x00100000,
				SV_TYPE_SERVER_VMS              = 0x00200000,
				SV_TYPE_WINDOWS                 = 0x00400000,
				SV_TYPE_DFS                     = 0x00800000,
				SV_TYPE_CLUSTER_NT              = 0x01000000,
				SV_TYPE_TERMINALSERVER          = 0x02000000,
				SV_TYPE_CLUSTER_VS_NT           = 0x04000000,
				SV_TYPE_DCE                     = 0x10000000,
				SV_TYPE_ALTERNATE_XPORT         = 0x20000000,
				SV_TYPE_LOCAL_LIST_ONLY         = 0x40000000,
				SV_TYPE_DOMAIN_ENUM             = 0x80000000,
				SV_TYPE_ALL                     = 0xffffffff
			};

		/// <summary>
		/// A null server name queries the local computer; on success the out pointer refers to a
		/// buffer the API allocated.
		/// </summary>
		[DllImport("Netapi32.dll", CharSet=CharSet.Auto, SetLastError=true) ]
		private static extern int NetServerGetInfo(
			string serverName, 
			Int32 level, 
			out IntPtr pSERVER_INFO_XXX );
					
        /// <summary>
        /// Releases a buffer returned by NetServerGetInfo.
        /// </summary>
        [DllImport("Netapi32.dll", SetLastError=true) ]
        private static extern int NetApiBufferFree( IntPtr Buffer );

		public static bool NetServerGetInfo(string server, ref SERVER_INFO_101 serverInfo )
		{
            try
            {
                // Level 101 must match the SERVER_INFO_101 layout that PtrToStructure reads below.
                Int32 dwInfoLevel = 101;

                Int32 nResult;
                IntPtr ptrServerInfo = IntPtr.Zero;

                // The comparison is case-sensitive, so a differently cased local name is passed on
                // as given.
                if (Environment.MachineName == server)
                    nResult = NetServerGetInfo(null, dwInfoLevel, out ptrServerInfo);
                else
                    nResult = NetServerGetInfo(server, dwInfoLevel, out ptrServerInfo);

                // Zero is the success code; any other value leaves serverInfo untouched and falls
                // through to return false.
                if (nResult == 0)
                {
                    try
                    {
                        // Builds managed strings from the native pointers, so serverInfo stays
                        // valid after the buffer is freed.
                        serverInfo = (SERVER_INFO_101)Marshal.PtrToStructure(ptrServerInfo, typeof(SERVER_INFO_101));
                        NetworkManagementInterop.NetApiBufferFree(ptrServerInfo);
                        return true;
                    }
                    catch (Exception serverInfoException)
                    {
                        GalleniaEventLog.LogError(serverInfoException);
                    }
                }
            }
            catch (Exception exception)
            {
                // Exceptions, such as a missing Netapi32.dll or a marshaling error, are logged and
                // turned into false.
                GalleniaEventLog.LogError(exception);
            }
            return false;
		}

		public static bool NetServerGetInfo(string server, ref SERVER_INFO_102 serverInfo )
		{
            try
            {
                // Level 102 asks for the longer record that SERVER_INFO_102 mirrors.
                Int32 dwInfoLevel = 102;

                Int32 nResult;
                IntPtr ptrServerInfo = IntPtr.Zero;

                if (Environment.MachineName == server)
                    nResult = NetServerGetInfo(null, dwInfoLevel, out ptrServerInfo);
                else
                    nResult = NetServerGetInfo(server, dwInfoLevel, out ptrServerInfo);

                if (nResult == 0)
                {
                    try
                    {
                        serverInfo = (SERVER_INFO_102)Marshal.PtrToStructure(ptrServerInfo, typeof(SERVER_INFO_102));
                        NetworkManagementInterop.NetApiBufferFree(ptrServerInfo);
                        return true;
                    }
                    catch (Exception serverInfoException)
                    {
                        GalleniaEventLog.LogError(serverInfoException);
                    }
                }
            }
            catch (Exception exception)
            {
                GalleniaEventLog.LogError(exception);
            }
            return false;
		}
	}
}
