/*
 * SafeInvoke raises an event only when it has handlers, passing the sender and arguments through
 * unchanged.
 */
namespace SessionRecording.NamedPipe.Utilities
{
    public static class EventHandlerExtensions
    {
        public static void SafeInvoke<T>(this EventHandler<T>? @event, object sender, T eventArgs) where T : EventArgs
        {
            if (@event != null) @event.Invoke(sender, eventArgs);
        }
    }
}
