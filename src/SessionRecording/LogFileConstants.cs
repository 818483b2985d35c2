namespace SessionRecording
{
    /// <summary>
    /// Constants for the recording file header written when a Begin message is handled.
    /// </summary>
    class LogFileConstants
    {
        public const byte FileMajorVersion = 1;
        public const byte FileMinorVersion = 8;

        public const byte AttributeFlag1 = 0;
        public const byte AttributeFlag2 = 0;

        /// <summary>
        /// Six-byte marker at the very start of every recording file.
        /// </summary>
        public static byte[] FileStartMarker = { (byte)'C', (byte)'T', (byte)'X', (byte)'I', (byte)'C', (byte)'L' };

        public static byte[] EmptyCapabilityList = { 0 };

        public LogFileConstants()
        {

        }
    }
}
