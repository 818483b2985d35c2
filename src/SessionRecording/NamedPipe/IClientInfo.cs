namespace SessionRecording.NamedPipe
{
    /// <summary>
    /// What the pipe server learns about the process at the other end of a pipe connection.
    /// </summary>
    public interface IClientInfo
    {
        int GetClientProcessId(IntPtr clientHandle);

        int GetClientSessionId(int processId);

        string GetProcessFilePath(int processId);

        bool ValidateSignature(int processId);
    }
}
