using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace SessionRecording.Utils
{
    /// <summary>
    /// Platform-invoke declarations for the pipe client lookup, Authenticode checks and starting a
    /// process in a user's session.
    /// </summary>
    internal static class NativeApis
    {
        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error give the reason after a false return.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool GetNamedPipeClientProcessId(IntPtr Pipe, out int ClientProcessId);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// Field order and types must match the native STARTUPINFO layout. Set cb to Marshal.SizeOf
        /// of this struct before the call. CharSet.Unicode marshals the strings as wide strings,
        /// matching CreateProcessAsUser with CharSet.Unicode.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct STARTUPINFO
        {
            public int cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public int dwX;
            public int dwY;
            public int dwXSize;
            public int dwYSize;
            public int dwXCountChars;
            public int dwYCountChars;
            public int dwFillAttribute;
            public int dwFlags;
            public short wShowWindow;
            public short cbReserved2;
            public IntPtr lpReserved2;
            public IntPtr hStdInput;
            public IntPtr hStdOutput;
            public IntPtr hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public int dwProcessId;
            public int dwThreadId;
        }

        /// <summary>
        /// The process and thread handles returned in processInformation belong to the caller, who
        /// must close them.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool CreateProcessAsUser(
            IntPtr hToken,
            string? lpApplicationName,
            string? lpCommandLine,
            IntPtr lpProcessAttributes,
            IntPtr lpThreadAttributes,
            bool bInheritHandles,
            uint dwCreationFlags,
            IntPtr lpEnvironment,
            string? lpCurrentDirectory,
            ref STARTUPINFO lpStartupInfo,
            out PROCESS_INFORMATION lpProcessInformation);

        private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        private const uint WTD_UI_NONE = 2;
        private const uint WTD_REVOKE_NONE = 0;
        private const uint WTD_CHOICE_FILE = 1;
        private const uint WTD_STATEACTION_VERIFY = 1;
        private const uint WTD_STATEACTION_CLOSE = 2;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_FILE_INFO
        {
            public uint cbStruct;
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        /// <summary>
        /// Field order must match the native layout. cbStruct, set from Marshal.SizeOf, tells the
        /// API which fields are present.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WINTRUST_DATA
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }

        [DllImport("wintrust.dll", SetLastError = true)]
        private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, ref WINTRUST_DATA pWVTData);

        /// <summary>
        /// True only when WinVerifyTrust accepts the file's embedded signature and the signing
        /// certificate's subject name equals signer. A file with no signature gives false.
        /// </summary>
        public static bool VerifyEmbeddedSignature(string filePath, string signer)
        {
            var fileInfo = new WINTRUST_FILE_INFO
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
                pcwszFilePath = filePath,
            };
            // pFile must be a native pointer, so the file info is copied into unmanaged memory
            // here.
            IntPtr pFile = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
            try
            {
                // fDeleteOld is false because the block is freshly allocated and holds nothing to
                // free. StructureToPtr allocates a native copy of the path; DestroyStructure in
                // the finally frees it.
                Marshal.StructureToPtr(fileInfo, pFile, false);
                var trustData = new WINTRUST_DATA
                {
                    cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                    dwUIChoice = WTD_UI_NONE,
                    fdwRevocationChecks = WTD_REVOKE_NONE,
                    dwUnionChoice = WTD_CHOICE_FILE,
                    pFile = pFile,
                    dwStateAction = WTD_STATEACTION_VERIFY,
                };

                int result = WinVerifyTrust(IntPtr.Zero, WINTRUST_ACTION_GENERIC_VERIFY_V2, ref trustData);
                // The close call releases the state the verify call left in hWVTStateData. It runs
                // before the result check, so the state is released on failure too.
                trustData.dwStateAction = WTD_STATEACTION_CLOSE;
                WinVerifyTrust(IntPtr.Zero, WINTRUST_ACTION_GENERIC_VERIFY_V2, ref trustData);
                if (result != 0)
                {
                    // X8 prints the raw 32 bits, so a negative error code shows as eight hex
                    // digits, not a minus sign.
                    Log.TraceInformation($"WinVerifyTrust result 0x{result:X8} for {filePath}");
                    return false;
                }

                // Runs only after WinVerifyTrust succeeded, so the certificate read here is the
                // one that was verified.
                using var certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(filePath));
                // String == is ordinal, so the simple name must match signer exactly, including
                // case.
                return certificate.GetNameInfo(X509NameType.SimpleName, false) == signer;
            }
            finally
            {
                // Must run before FreeHGlobal, since it reads the block to free the marshalled
                // path string.
                Marshal.DestroyStructure<WINTRUST_FILE_INFO>(pFile);
                Marshal.FreeHGlobal(pFile);
            }
        }
    }
}
