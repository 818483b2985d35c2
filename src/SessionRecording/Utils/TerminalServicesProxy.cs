/*
 * Declares platform-invoke bindings to wtsapi32.dll for Remote Desktop sessions on the local
 * server: enumerating them, querying their details, getting a user token, sending a message box,
 * and logging off or disconnecting. The enums and structs copy native layouts so that buffers
 * returned by the API can be read with Marshal.PtrToStructure. Buffers from
 * WTSQuerySessionInformation and WTSEnumerateSessions belong to the API and must be released with
 * WTSFreeMemory after they are read. WTS_CURRENT_SERVER_HANDLE is the only shared state.
 */
using System;
using System.Runtime.InteropServices;

namespace SessionRecording.Utils
{
    internal sealed class TerminalServicesProxy
    {
        /// <summary>
        /// Passing zero as the server handle makes each WTS call act on the local server.
        /// </summary>
        public static IntPtr WTS_CURRENT_SERVER_HANDLE = IntPtr.Zero;
        /// <summary>
        /// These lengths count characters without the terminator, so WTSCLIENT adds one to each
        /// SizeConst.
        /// </summary>
        public const int WINSTATIONNAME_LENGTH = 32;  // Max Windows Name Length
        public const int DOMAIN_LENGTH = 17;  // Max Domain Length
        public const int USERNAME_LENGTH = 20; // Max UserName Length
        public const int CLIENTNAME_LENGTH = 20;  // Max Client Name Length
        public const int CLIENTADDRESS_LENGTH = 30;  // Max Client Length
        public const int MAX_PATH = 260;

        /// <summary>
        /// Enumerations used in various Win32 API's
        /// </summary>
        [Flags]
        public enum MessageBoxStyle : uint
        {
            MB_OK = 0x00000000,
            MB_OKCANCEL = 0x00000001,
            MB_ICONHAND = 0x00000010,
            MB_ICONQUESTION = 0x00000020,
            MB_ICONEXCLAMATION = 0x00000030,
            MB_ICONASTERISK = 0x00000040,
            MB_APPLMODAL = 0x00000000,
            MB_SYSTEMMODAL = 0x00001000,
            MB_TASKMODAL = 0x00002000,
            MB_SETFOREGROUND = 0x00010000
        }

        /// <summary>
        /// Read the raw ClientAddressFamily field of WTSCLIENT against these values to know how to
        /// decode ClientAddress.
        /// </summary>
        public enum WTS_CLIENT_ADDRESS_FAMILY : uint
        {
            AF_UNSPEC = 0,
            AF_INET = 2,
            AF_IPX = 6,
            AF_NETBIOS = 17,
            AF_INET6 = 23
        }

        public enum WTS_CLIENT_ENCRYPTION_LEVEL : uint
        {
            CRYPT_LEVEL_NONE = 0,
            CRYPT_LEVEL_BASIC_NONE = 1,
            CRYPT_LEVEL_RC5_0 = 10,
            CRYPT_LEVEL_RC5_40 = 20,
            CRYPT_LEVEL_RC5_56 = 30,
            CRYPT_LEVEL_RC5_128 = 40
        }

        /// <summary>
        /// Members take their implicit values 0 to 9 in order, and the native state numbers map
        /// onto them, so the order must not change.
        /// </summary>
        public enum WTS_CONNECTSTATE_CLASS
        {
            WTSActive,              // User logged on to WinStation
            WTSConnected,           // WinStation connected to client
            WTSConnectQuery,        // In the process of connecting to client
            WTSShadow,              // Shadowing another WinStation
            WTSDisconnected,        // WinStation logged on without client
            WTSIdle,                // Waiting for client to connect
            WTSListen,              // WinStation is listening for connection
            WTSReset,               // WinStation is being reset
            WTSDown,                // WinStation is down due to error
            WTSInit                 // WinStation in initialization
        }

        /// <summary>
        /// The values are implicit, from 0 to 24, and are passed to the native call as numbers.
        /// Inserting a member shifts every later value, for example WTSClientInfo from 23.
        /// </summary>
        public enum WTS_INFO_CLASS
        {
            WTSInitialProgram,
            WTSApplicationName,
            WTSWorkingDirectory,
            WTSOEMId,
            WTSSessionId,
            WTSUserName,
            WTSWinStationName,
            WTSDomainName,
            WTSConnectState,
            WTSClientBuildNumber,
            WTSClientName,
            WTSClientDirectory,
            WTSClientProductId,
            WTSClientHardwareId,
            WTSClientAddress,
            WTSClientDisplay,
            WTSClientProtocolType,
            WTSIdleTime,
            WTSLogonTime,
            WTSIncomingBytes,
            WTSOutgoingBytes,
            WTSIncomingFrames,
            WTSOutgoingFrames,
            WTSClientInfo,
            WTSSessionInfo
        }

        /// <summary>
        /// WTSSendMessage writes one of these values into its response argument. IDTIMEOUT means
        /// the timeout ran out, and IDASYNC means the call did not wait.
        /// </summary>
        public enum WTS_RESPONSE : uint
        {
            IDOK = 1,
            IDCANCEL = 2,
            IDABORT = 3,
            IDRETRY = 4,
            IDIGNORE = 5,
            IDYES = 6,
            IDNO = 7,
            IDTRYAGAIN = 10,
            IDCONTINUE = 11,
            IDTIMEOUT = 32000,
            IDASYNC = 32001
        }

        /// <summary>
        /// Structures used in various Win32 API's
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct WTSCLIENT
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CLIENTNAME_LENGTH + 1)]
            public string ClientName;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = DOMAIN_LENGTH + 1)]
            public string Domain;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = USERNAME_LENGTH + 1)]
            public string UserName;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_PATH + 1)]
            public string WorkDirectory;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_PATH + 1)]
            public string InitialProgram;

            /// <summary>
            /// This raw byte can be compared with WTS_CLIENT_ENCRYPTION_LEVEL.
            /// </summary>
            public byte EncryptionLevel;

            public uint ClientAddressFamily;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = CLIENTADDRESS_LENGTH + 1)]
            public ushort[] ClientAddress;

            public ushort HRes;

            public ushort VRes;

            public ushort ColorDepth;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_PATH + 1)]
            public string ClientDirectory;

            public uint ClientBuildNumber;

            public uint ClientHardwareId;

            public ushort ClientProductId;

            public ushort OutBufCountHost;

            public ushort OutBufCountClient;

            public ushort OutBufLength;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_PATH + 1)]
            public string DeviceId;
        }

        /// <summary>
        /// Structure that represents the WTSQuerySessionInformation info class WTSSessionInfo
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct WTSINFO
        {
            public WTS_CONNECTSTATE_CLASS State;
            public uint SessionId;
            public uint IncomingBytes;
            public uint OutgoingBytes;
            public uint IncomingFrames;
            public uint OutgoingFrames;
            public uint IncomingCompressedBytes;
            public uint OutgoingCompressedBytes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = WINSTATIONNAME_LENGTH)]
            public string WinStationName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = DOMAIN_LENGTH)]
            public string Domain;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = USERNAME_LENGTH + 1)]
            public string UserName;
            /// <summary>
            /// The time fields are 64-bit counts of 100-nanosecond ticks that DateTime.FromFileTime
            /// can convert.
            /// </summary>
            [MarshalAs(UnmanagedType.I8)]
            public long ConnectTime;
            [MarshalAs(UnmanagedType.I8)]
            public long DisconnectTime;
            [MarshalAs(UnmanagedType.I8)]
            public long LastInputTime;
            [MarshalAs(UnmanagedType.U8)]
            public long LogonTime;
            [MarshalAs(UnmanagedType.I8)]
            public long CurrentTime;
        }

        /// <summary>
        /// The title and message lengths are in bytes, so with Unicode a six-character title passes
        /// 12. When wait is true, a timeout of zero blocks until the user answers.
        /// </summary>
        [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool WTSSendMessage(
            IntPtr serverHandle,
            [MarshalAs(UnmanagedType.U4)] UInt32 sessionId,
            String title,
            [MarshalAs(UnmanagedType.U4)] UInt32 titleLengthInBytes,
            String message,
            [MarshalAs(UnmanagedType.U4)] UInt32 messageLengthInBytes,
            [MarshalAs(UnmanagedType.U4)] MessageBoxStyle style,
            [MarshalAs(UnmanagedType.U4)] UInt32 timeout,
            [MarshalAs(UnmanagedType.U4)] ref UInt32 response,
            bool wait);

        /// <summary>
        /// The information class decides what pBuffer holds: a string, or a WTSCLIENT or WTSINFO to
        /// marshal. In every case the buffer is freed with WTSFreeMemory.
        /// </summary>
        [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool WTSQuerySessionInformation(
        IntPtr serverHandle,
        uint sessionId,
        WTS_INFO_CLASS WTSInfoClass,
        out IntPtr pBuffer,
        out uint bytesReturned
        );

        [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern void WTSFreeMemory(IntPtr memory);

        /// <summary>
        /// The token handle is owned by the caller and has to be closed. The call needs the caller
        /// to run as LocalSystem.
        /// </summary>
        [DllImport("wtsapi32.dll", SetLastError = true)]
        public static extern bool WTSQueryUserToken(uint sessionId, out IntPtr Token);

        /// <summary>
        /// Reserved must be 0 and Version 1. The buffer holds pCount WTS_SESSION_INFO entries back
        /// to back, so step through them by Marshal.SizeOf of the struct and then free it once.
        /// </summary>
        [DllImport("wtsapi32.dll", SetLastError = true)]
        public static extern int WTSEnumerateSessions(
            IntPtr hServer,
            int Reserved,
            int Version,
            ref IntPtr ppSessionInfo,
            ref int pCount);

        /// <summary>
        /// No CharSet is set, so the ANSI entry point is bound, which is why pWinStationName is
        /// marshaled as LPStr.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct WTS_SESSION_INFO
        {
            /// <summary>
            /// This is signed while WTSQuerySessionInformation and WTSQueryUserToken take a uint,
            /// so callers must cast.
            /// </summary>
            public Int32 SessionID;

            [MarshalAs(UnmanagedType.LPStr)]
            public String pWinStationName;

            public WTS_CONNECTSTATE_CLASS State;
        }

        /// <summary>
        /// When bWait is true, the call returns only after the logoff has finished.
        /// </summary>
        [DllImport("wtsapi32.dll", SetLastError = true)]
        public static extern bool WTSLogoffSession(IntPtr hServer, int SessionId, bool bWait);

        [DllImport("wtsapi32.dll", SetLastError = true)]
        public static extern bool WTSDisconnectSession(IntPtr hServer, int sessionId, bool bWait);
    }
}
