using Microsoft.Win32;

namespace SessionRecording.Utils
{
    /// <summary>
    /// Opens a registry hive in the 32-bit or 64-bit view, whatever the bitness of this process.
    /// </summary>
    public static class RegistryExtensions
    {
        public enum RegistryHiveType
        {
            X86,
            X64
        }

        public static RegistryKey OpenBaseKey(RegistryHive registryHive, RegistryHiveType registryType)
        {
            return RegistryKey.OpenBaseKey(registryHive, registryType == RegistryHiveType.X64 ? RegistryView.Registry64 : RegistryView.Registry32);
        }
    }
}
