// \file RegistryHelper.cs

// 
// Registry Helper Class
// 
using Citrix.Diagnostics.Tracing;
using SessionRecording;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;

namespace SessionRecording.Utils
{
    /// <summary>
    /// Static helpers for the agent's machine-wide settings under HKLM. Cached key handles are
    /// shared by all threads through a lock on this type, and they stay open for the life of the
    /// process.
    /// </summary>
    public sealed class RegistryHelper
    {
        public static class RegHive
        {
            /// <summary>
            /// These are the predefined root-key handle values that RegOpenKeyEx accepts directly
            /// as its hKey argument. They are not handles that need closing.
            /// </summary>
            public static UIntPtr HKEY_LOCAL_MACHINE = new UIntPtr(0x80000002u);

            public static UIntPtr HKEY_CURRENT_USER = new UIntPtr(0x80000001u);
        }

        /// <summary>
        /// These are access-mask bits combined with OR. For example, QueryValue | WOW64_64Key is
        /// 0x0101, the mask GetHklmValueX64 passes to RegOpenKeyEx.
        /// </summary>
        public enum RegSAM
        {
            QueryValue = 0x0001,
            SetValue = 0x0002,
            CreateSubKey = 0x0004,
            EnumerateSubKeys = 0x0008,
            Notify = 0x0010,
            CreateLink = 0x0020,
            WOW64_32Key = 0x0200,
            WOW64_64Key = 0x0100,
            WOW64_Res = 0x0300,
            /// <summary>
            /// Read and Execute share one value on purpose, so a switch over this enum cannot list
            /// both.
            /// </summary>
            Read = 0x00020019,
            Write = 0x00020006,
            Execute = 0x00020019,
            AllAccess = 0x000f003f
        }

        #region [ Constant ]
        private const string HklmBaseKey = @"Software\Citrix\SmartAuditor";
        /// <summary>
        /// This is the redirected 32-bit branch, tried only when the key is absent under
        /// HklmBaseKey.
        /// </summary>
        private const string HklmBaseKeyWOW = @"Software\Wow6432Node\Citrix\SmartAuditor";
        #endregion
        #region [ Variable ]
        /// <summary>
        /// Keyed by the caller's sub-key name alone, not by which base path satisfied the open; the
        /// 64-bit view has a cache of its own. Entries are never removed and their handles are
        /// never disposed.
        /// </summary>
        private static Dictionary<string, Microsoft.Win32.RegistryKey> m_ReadonlyHklmRegKeys;
        private static Dictionary<string, Microsoft.Win32.RegistryKey> m_ReadonlyHklmX64RegKeys;
        private static Dictionary<string, Microsoft.Win32.RegistryKey> m_WriteableHklmRegKeys;
        private static Dictionary<string, Microsoft.Win32.RegistryKey> m_ReadonlyHkcuRegKeys;
        private static Dictionary<string, Microsoft.Win32.RegistryKey> m_WriteableHkcuRegKeys;
        #endregion
        #region [ Method ]
        [DllImport("Advapi32.dll", EntryPoint = "RegOpenKeyEx", SetLastError = true)]
        private static extern uint RegOpenKeyEx(UIntPtr hKey, String lpSubKey, uint ulOptions, int samDesired, out IntPtr phkResult);
        [DllImport("Advapi32.dll", EntryPoint = "RegCloseKey", SetLastError = true)]
        private static extern uint RegCloseKey(IntPtr hKey);
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern int RegQueryValueEx(IntPtr hKey, string lpValueName, int lpReserved, ref uint lpType, System.Text.StringBuilder lpData, ref uint lpcbData);

        [DllImport("Kernel32.dll", CharSet = CharSet.Unicode)]
        static extern uint QueryDosDevice([In] string lpDeviceName, [Out] StringBuilder lpTargetPath, [In] int ucchMax);

        /// <summary>
        /// Reads a value as a string from the 64-bit registry view, whatever the bitness of this
        /// process. Only a failure to open the key returns null.
        /// </summary>
        public static object GetHklmValueX64(string keyName, string valueName)
        {
            IntPtr hKey = IntPtr.Zero;
            uint lpType = 0;
            uint len = 1024; // path must be less than 512 bytes
            string val = null;

            string fullkeyName = GetHklmKeyName(keyName);

            try
            {
                // WOW64_64Key stops a 32-bit process from being redirected to Wow6432Node.
                if (RegOpenKeyEx(RegHive.HKEY_LOCAL_MACHINE, fullkeyName, 0, (int)(RegSAM.QueryValue | RegSAM.WOW64_64Key), out hKey) != 0)
                {
                    TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(new TC(), string.Format("RegOpenKeyEx error : {0}", Marshal.GetLastWin32Error()));
                    return null;
                }

                StringBuilder sb = new StringBuilder(1024);
                // The status of this query is not checked. A missing value therefore comes back as
                // an empty string, not null. len is a byte count that the call overwrites.
                RegQueryValueEx(hKey, valueName, 0, ref lpType, sb, ref len);

                val = sb.ToString();
                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(new TC(), string.Format("GetHklmValueX64 value {0} from {1}", val, fullkeyName));
            }
            finally
            {
                if (hKey != IntPtr.Zero)
                {
                    RegCloseKey(hKey);
                }
            }

            return val;
        }

        /// <summary>
        /// This function determines and returns the full key name of the given sub-key in relation to the HKLM base key.
        /// </summary>
        /// <param name="subKeyName">
        /// The subkey name to append to the HKLM base key.
        /// </param>
        /// <returns>The full registry key for the sub-key.</returns>
        public static string GetHklmKeyName(string subKeyName)
        {
            return GetFullKeyName(HklmBaseKey, subKeyName);
        }

        /// <summary>
        /// This function changes the SRAgent's HKLM registry key security
        /// Because of some operations like :net stop <service name>, installer cannot delete SRAgent key.
        /// As a workaround, this function changes security to allow installer to delete this key.
        /// If we use SPI tool instead of installer to install a new version of SRAgent this function is no longer useful since SPI tool allows us to remove SRAgent Key.
        /// </summary>
        public static void SetHklmKeySecurity()
        {
            // Applies the same ACL to the base key in both hive views opened here. A view where
            // the key does not exist is skipped. Every exception is only traced, so callers never
            // see a failure.
            try
            {
                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(new TC(), string.Format("SetHklmKeySecurity..."));
                using Microsoft.Win32.RegistryKey baseKey = RegistryExtensions.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, RegistryExtensions.RegistryHiveType.X64);
                using Microsoft.Win32.RegistryKey base32Key = RegistryExtensions.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, RegistryExtensions.RegistryHiveType.X86);

                string fullkeyName = GetFullKeyName(HklmBaseKey, string.Empty);
                using Microsoft.Win32.RegistryKey key = baseKey.OpenSubKey(fullkeyName, true);
                if (key != null)
                {
                    TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(new TC(), string.Format("key != null and SetRegistryKeySecurity."));
                    SetRegistryKeySecurity(key);
                }

                // The key is reopened through the second view because each view can resolve to a
                // different physical key.
                using Microsoft.Win32.RegistryKey key32 = base32Key.OpenSubKey(fullkeyName, true);
                if (key32 != null)
                {
                    TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(new TC(), string.Format("32key != null and SetRegistryKeySecurity."));
                    SetRegistryKeySecurity(key32);
                }

                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(new TC(), string.Format("SetHklmKeySecurity end."));
            }
            catch (Exception e)
            {
                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(new TC(), string.Format("SetHklmKeySecurity exception: {0}", e.Message));
            }
        }

        /// <summary>
        /// Returns the value of the HKLM key as an object.
        /// This method will return a cached handle to the HKLM registry key whenever possible.
        /// </summary>
        /// <param name="keyName">
        /// The name of the sub-key of HKLM path to read that we read the value from.
        /// </param>
        /// <param name="valueName">
        /// The name of the string value to append to the HKLM base key.
        /// </param>
        /// <returns>The object that has been stored in the registry.</returns>
        public static object GetHklmValue(string keyName, string valueName)
        {
            Microsoft.Win32.RegistryKey key = null;
            string fullkeyName = string.Empty;
            string fullkeyNameWOW = string.Empty;
            // On the first request for a sub-key, the native path is tried before the Wow6432Node
            // path. Whichever opens first is cached, and later calls read that same key.
            lock (typeof(RegistryHelper))
            {
                if (m_ReadonlyHklmRegKeys == null)
                {
                    m_ReadonlyHklmRegKeys = new Dictionary<string, Microsoft.Win32.RegistryKey>();
                }

                if (!m_ReadonlyHklmRegKeys.TryGetValue(keyName, out key))
                {
                    fullkeyName = GetFullKeyName(HklmBaseKey, keyName);
                    key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(fullkeyName);
                    if (key == null)
                    {
                        fullkeyNameWOW = GetFullKeyName(HklmBaseKeyWOW, keyName);
                        key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(fullkeyNameWOW);
                    }

                    // Only successful opens are cached, so an absent key is looked up again on
                    // every call.
                    if (key != null)
                    {
                        // add to the cache for speedy access later
                        m_ReadonlyHklmRegKeys.Add(keyName, key);
                    }
                }
            }

            // The read happens outside the lock on the cached handle. A missing key or a missing
            // value both give null.
            return key?.GetValue(valueName);     // return null if file not found
        }


        /// <summary>
        /// Caches its handles apart from GetHklmValue's, so each reads the view it opened.
        /// </summary>
        public static object GetHklmValueX64Key(string keyName, string valueName)
        {
            Microsoft.Win32.RegistryKey key = null;
            string fullkeyName = string.Empty;
            lock (typeof(RegistryHelper))
            {
                if (m_ReadonlyHklmX64RegKeys == null)
                {
                    m_ReadonlyHklmX64RegKeys = new Dictionary<string, Microsoft.Win32.RegistryKey>();
                }

                if (!m_ReadonlyHklmX64RegKeys.TryGetValue(keyName, out key))
                {
                    // Disposing the base key does not close the sub-key opened from it, so the
                    // cached handle stays usable.
                    using (Microsoft.Win32.RegistryKey hklm = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64))
                    {
                        fullkeyName = GetFullKeyName(HklmBaseKey, keyName);
                        key = hklm.OpenSubKey(fullkeyName);
                        if (key != null)
                        {
                            // add to the cache for speedy access later
                            m_ReadonlyHklmX64RegKeys.Add(keyName, key);
                        }
                    }
                }
            }

            return key?.GetValue(valueName);     // return null if file not found
        }


        /// <summary>
        /// Sets the value of the HKLM key as an object.
        /// This method will return a cached handle to the HKLM registry key whenever possible.
        /// </summary>
        /// <param name="keyName">
        /// The sub-key of the HKLM path to read or write to..
        /// </param>
        /// <param name="valueName">
        /// The string value to read or write to.
        /// </param>
        /// <param name="newValue">
        /// The value to store in the registry.  Passing a null value will tell the registry to erase this registry key and string value.
        /// </param>
        public static void SetHklmValue(string keyName, string valueName, object newValue)
        {
            // Writable handles live in their own cache because a handle opened read-only cannot be
            // used for writing.
            Microsoft.Win32.RegistryKey key = null;
            string fullkeyName = string.Empty;
            string fullkeyNameWOW = string.Empty;
            lock (typeof(RegistryHelper))
            {
                if (m_WriteableHklmRegKeys == null)
                {
                    m_WriteableHklmRegKeys = new Dictionary<string, Microsoft.Win32.RegistryKey>();
                }

                if (!m_WriteableHklmRegKeys.TryGetValue(keyName, out key))
                {
                    fullkeyName = GetFullKeyName(HklmBaseKey, keyName);
                    key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(fullkeyName, true);
                    if (key == null)
                    {
                        fullkeyNameWOW = GetFullKeyName(HklmBaseKeyWOW, keyName);
                        key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(fullkeyNameWOW, true);
                    }

                    if (key != null)
                    {
                        // add to the cache for speedy access later
                        m_WriteableHklmRegKeys.Add(keyName, key);
                    }
                }
            }

            // A null value deletes only the named value, never the key. A value that is already
            // gone is ignored. If neither path exists, nothing is written and no key is created.
            if (newValue != null)
            {
                key?.SetValue(valueName, newValue);
            }
            else
            {
                key?.DeleteValue(valueName, false);
            }
        }


        /// <summary>
        /// Sets the value of the HKLM key as an object.
        /// </summary>
        /// <param name="BaseKey">
        /// The base key path under HKLM.
        /// </param>
        /// <param name="keyName">
        /// The sub-key of the HKLM path to read or write to..
        /// </param>
        /// <param name="valueName">
        /// The string value to read or write to.
        /// </param>
        /// <param name="newValue">
        /// The value to store in the registry.  Passing a null value will tell the registry to erase this registry key and string value.
        /// </param>
        public static void SetHklmValue(string BaseKey, string keyName, string valueName, object newValue)
        {
            // Nothing is cached here, so every call opens a new writable handle and closes it.
            Microsoft.Win32.RegistryKey key = null;
            string fullkeyName = string.Empty;
            string fullkeyNameWOW = string.Empty;
            lock (typeof(RegistryHelper))
            {
                fullkeyName = GetFullKeyName(BaseKey, keyName);
                key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(fullkeyName, true);

                // The Wow6432Node branch stands in only for the agent's own base key.
                if (key == null && string.Equals(BaseKey, HklmBaseKey, StringComparison.OrdinalIgnoreCase))
                {
                    fullkeyNameWOW = GetFullKeyName(HklmBaseKeyWOW, keyName);
                    key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(fullkeyNameWOW, true);
                }
            }

            using (key)
            {
                if (newValue != null)
                {
                    key?.SetValue(valueName, newValue);
                }
                else
                {
                    key?.DeleteValue(valueName, false);
                }
            }
        }


        /// <summary>
        /// This function changes the security of the specified registry key.
        /// </summary>
        /// <param name="key">
        /// The registry key to change security for.
        /// </param>
        private static void SetRegistryKeySecurity(Microsoft.Win32.RegistryKey key)
        {
            TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(new TC(), "SetRegistryKeySecurity...");

            RegistrySecurity security = key.GetAccessControl();
            // Protecting the ACL removes every rule inherited from the parent. Without this,
            // inherited entries would still apply alongside the ones added below.
            security.SetAccessRuleProtection(true, false);
            // The result gives SYSTEM and Administrators full control, and Network Service and
            // Local Service read access only.
            AddRegistrySecurityAccessRule(ref security, WellKnownSidType.LocalSystemSid, false);
            AddRegistrySecurityAccessRule(ref security, WellKnownSidType.NetworkServiceSid, true);
            AddRegistrySecurityAccessRule(ref security, WellKnownSidType.LocalServiceSid, true);
            AddRegistrySecurityAccessRule(ref security, WellKnownSidType.BuiltinAdministratorsSid, false);
            // This needs a key opened writable with permission to change its ACL. Both callers
            // open it with writable set to true.
            key.SetAccessControl(security);

            TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(new TC(), "SetRegistryKeySecurity end.");
        }

        /// <summary>
        /// Helper function that sets the new acess rules on the provided access control object.
        /// </summary>
        /// <param name="rs">
        /// The ref .  Registry security access control object that controls permission to a registry key.
        /// </param>
        /// <param name="sid">
        /// . The well known sid to add to the list.
        /// </param>
        /// <param name="readPermissionsOnly">
        /// If true, set a readonly policy to access the key.  If false, set a full access policy.
        /// </param>
        private static void AddRegistrySecurityAccessRule(ref RegistrySecurity rs, WellKnownSidType sid, bool readPermissionsOnly)
        {
            TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(new TC(), "AddRegistrySecurityAccessRule.");

            SecurityIdentifier sidIdentifier = new SecurityIdentifier(sid, null);
            // ReadKey allows reading values and enumerating subkeys but not changing them.
            RegistryRights rights = readPermissionsOnly ? RegistryRights.ReadKey : RegistryRights.FullControl;

            // Define the access rule.
            RegistryAccessRule fullAccess = new RegistryAccessRule(sidIdentifier, rights, AccessControlType.Allow);

            // Define the access rule for objects.
            RegistryAccessRule fullInherit = new RegistryAccessRule(sidIdentifier, rights, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.InheritOnly, AccessControlType.Allow);

            //Add access rule for the key and objects.
            rs.AddAccessRule(fullAccess);
            // The second rule is inherit-only. It reaches subkeys without granting the same rights
            // on this key a second time.
            rs.AddAccessRule(fullInherit);

            TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(new TC(), "AddRegistrySecurityAccessRule end.");
        }

        /// <summary>
        /// This function determines and returns the full key name of the given sub-key in relation to the specified base key path.
        /// </summary>
        /// <param name="baseKeyName">
        /// The base key path string.  This is prepended into the returned name if subKeyName is not null or empty.
        /// </param>
        /// <param name="subKeyName">
        /// The sub-key of the path string.  This is postpended onto the end of the returned string if it is not null or empty.
        /// </param>
        /// <returns>
        /// The fully concatinated registry key path for the registry string.
        /// </returns>
        private static string GetFullKeyName(string baseKeyName, string subKeyName)
        {
            // For example, (HklmBaseKey, "Foo") gives @"Software\Citrix\SmartAuditor\Foo". A null
            // or empty sub-key returns the base path unchanged.
            string fullKeyName;
            //If there is a subkey append it to the base key name
            if (String.IsNullOrEmpty(subKeyName))
            {
                fullKeyName = baseKeyName;
            }
            else
            {
                fullKeyName = String.Format("{0}\\{1}", baseKeyName, subKeyName);
            }
            return fullKeyName;
        }

        /// <summary>
        /// Returns the valued of the provided registry key using the full path specification.
        /// </summary>
        /// <param name="fullKeyName">
        /// The full key to the registry key to read.
        /// </param>
        /// <param name="valueName">
        /// The string value to read from this key.
        /// </param>
        /// <returns>
        ///  The object read from the registry key.
        /// </returns>
        public static object GetHklmValueFromFullName(string fullKeyName, string valueName)
        {
            // The path is relative to the HKLM root, not to the base key. There is no caching and
            // no Wow6432Node fallback.
            using Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(fullKeyName);
            return key?.GetValue(valueName);
        }

        /// <summary>
        /// Checks to see if a Hklm value exists in the registry. 
        /// </summary>
        /// <param name="keyName">
        /// The subKeyName snd valueName together form the full registry value name.
        /// </param>
        /// <param name="valueName">
        /// The subKeyName snd valueName together form the full registry value name.
        /// </param>
        /// <returns>
        /// Returns true if this registry string value exists
        /// </returns>
        public static bool GetHklmValueExist(string keyName, string valueName)
        {
            bool retVal = false;
            try
            {
                // Any exception during the read is treated as "not present". A value that exists
                // but is empty still counts as present.
                retVal = GetHklmValue(keyName, valueName) != null;
            }
            catch
            {
            }
            return retVal;
        }
        /// <summary>
        /// Maps each logical drive, such as "C:", to its device path, such as
        /// \Device\HarddiskVolume2.
        /// </summary>
        public static Dictionary<string, string> DevicePathMapper()
        {
            Dictionary<string, string> driveMapping = new Dictionary<string, string>();
            var drives = System.IO.Directory.GetLogicalDrives();

            foreach (string drive in drives)
            {
                // GetLogicalDrives returns "C:\". QueryDosDevice takes the name without the
                // trailing backslash.
                string drivename = drive.Substring(0, 2);
                StringBuilder lpTargetPath = new StringBuilder(250);

                // storage for the path
                QueryDosDevice(drivename, lpTargetPath, 250);
                // The return value of QueryDosDevice is ignored, so a failed lookup maps that
                // drive to an empty string.
                string drivePath = lpTargetPath.ToString();
                driveMapping.Add(drivename, drivePath);
            }
            return driveMapping;
        }

        /// <summary>
        /// Uses machine scope. Any process on this machine can unprotect the result, and no other
        /// machine can. No extra entropy is used.
        /// </summary>
        public static byte[] EncryptString(byte[] originalText)
        {
            TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(new TC(), "ENTERINGING Encrypt");
            byte[] encryptedText = System.Security.Cryptography.ProtectedData.Protect(originalText, null, System.Security.Cryptography.DataProtectionScope.LocalMachine);
            TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(new TC(), "LEAVING Encrypt");
            return encryptedText;
        }

        /// <summary>
        /// This throws if the data was protected on another machine or has been altered.
        /// </summary>
        public static byte[] DecryptString(byte[] encryptedText)
        {
            TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(new TC(), "ENTERINGING Decrypt");
            byte[] originalText = System.Security.Cryptography.ProtectedData.Unprotect(encryptedText, null, System.Security.Cryptography.DataProtectionScope.LocalMachine);
            TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(new TC(), "LEAVING Decrypt");
            return originalText;
        }

        /// <summary>
        /// Obfuscates a given string based on
        /// string length, ASCII values
        /// and positions
        /// </summary>
        /// <param name="str">string to obfuscate</param>
        /// <returns>Obfuscated string</returns>
        public static string Obfuscate(string str)
        {
            // The shift depends on the total length, including spaces. For example, "ab" has
            // length 2. Position 1 shifts 'a' by 3 to '^', and position 2 shifts 'b' by 5 to ']',
            // giving "^]".
            int len = str.Length;
            int j = 1;
            for (int i = 0; i < len; i++)
            {
                if (str[i] != ' ')
                {
                    // The shift for position j is (len * j) % 91 + 1, which always falls between 1
                    // and 91.
                    char tmpChar = (char)(((len * j) % 91) + 1);
                    char tmpCharStr = (char)(str[i] - '#');
                    // For input from '#' to '~', the result wraps within that 92-character range.
                    // When subtracting the shift would drop below '#', 92 is added instead.
                    if (tmpCharStr >= tmpChar)
                    {
                        str = str.Remove(i, 1).Insert(i, ((char)(str[i] - tmpChar)).ToString());
                    }
                    else
                    {
                        tmpChar -= tmpCharStr;
                        str = str.Remove(i, 1).Insert(i, ((char)(127 - tmpChar)).ToString());
                    }
                }
                j++;
            }
            return str;
        }

        /// <summary>
        /// This function reverses the obfuscation done in Obfuscate()
        /// </summary>
        /// <param name="str">string to deobfuscate</param>
        /// <returns>deobfuscated string</returns>
        public static string Unobfuscate(string str)
        {
            int len = str.Length;
            int j = 1;
            for (int i = 0; i < len; i++)
            {
                if (str[i] != ' ')
                {
                    char tmpChar = (char)(((len * j) % 91) + 1);
                    char tmpCharStr = (char)('~' - str[i]);
                    // Adding the shift back wraps past '~' by subtracting 92. For example, '^' at
                    // position 1 of a 2-character string returns to 'a', and a result of exactly
                    // '~' still takes this branch.
                    if (tmpCharStr >= tmpChar)
                    {
                        str = str.Remove(i, 1).Insert(i, ((char)(str[i] + tmpChar)).ToString());
                    }
                    else
                    {
                        tmpChar -= tmpCharStr;
                        str = str.Remove(i, 1).Insert(i, ((char)((tmpChar + '#') - 1)).ToString());
                    }
                }
                j++;
            }
            return str;
        }
        #endregion
    }
}
