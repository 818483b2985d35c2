/*
 * Adds a Clear extension that empties a ConcurrentQueue by dequeuing and discarding items until
 * none remain.
 */
using System.Collections.Concurrent;

namespace SessionRecording
{
    public static class ConcurrentQueueExtensions
    {
        public static void Clear<T>(this ConcurrentQueue<T> queue)
        {
            while (queue.TryDequeue(out _))
            {
                
            }
        }
    }
}
