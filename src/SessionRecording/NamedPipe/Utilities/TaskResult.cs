/*
 * Holds the outcome of a pipe write: a success flag and optional error text.
 */
namespace SessionRecording.NamedPipe.Utilities
{
    public class TaskResult
    {
        public bool IsSuccess { get; set; }

        public string? ErrorMessage { get; set; }
    }
}
