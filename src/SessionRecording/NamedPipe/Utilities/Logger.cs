/*
 * Error, Debug and Info accept any object as the message, and their bodies do nothing with it.
 */
namespace SessionRecording.NamedPipe.Utilities
{
    public static class Logger
    {
        public static void Error(object message)
        {
        }

        public static void Debug(object message)
        {
        }

        public static void Info(object message)
        {
        }
    }
}
