namespace SessionRecording.Utils
{
    /// <summary>
    /// Agent settings read from HKLM under the agent's base key through RegistryHelper.
    /// </summary>
    public static class RegistryConfiguration
    {
        public static class EpAgent
        {
            private const string KeyName = "EpAgent";

            /// <summary>
            /// Port of the loopback listener the graphics engine connects to, when the registry
            /// sets none.
            /// </summary>
            public const int DefaultSRGraphicsPort = 27015;

            /// <summary>
            /// Read once, when the local socket server is built; the default when the value is
            /// absent, not a number, or the registry can't be read.
            /// </summary>
            public static int SRGraphicsPort
            {
                get
                {
                    object? value = ReadValue("SRGraphicsPort");
                    return value != null && int.TryParse(value.ToString(), out int port) ? port : DefaultSRGraphicsPort;
                }
            }

            /// <summary>
            /// Full path of the graphics engine executable; null when not set.
            /// </summary>
            public static string? SRGraphicsEnginePath => ReadValue("SRGraphicsEnginePath")?.ToString();

            private static object? ReadValue(string valueName)
            {
                try
                {
                    return RegistryHelper.GetHklmValue(KeyName, valueName);
                }
                catch (Exception e)
                {
                    Log.TraceInformation($"Read registry value {KeyName}\\{valueName} failed: {e.Message}");
                    return null;
                }
            }
        }
    }
}
