namespace SessionRecording.Logging
{
    /// <summary>
    /// Format-string tracing for the data transfer code; writes through Log.
    /// </summary>
    internal static class Trace
    {
        public static void TraceInformation(string format, params object[] args)
        {
            Log.TraceInformation(format, args);
        }
    }
}
