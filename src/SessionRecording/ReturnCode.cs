namespace SessionRecording
{
    /// <summary>
    /// Outcome of a policy lookup, as the recording server reports it in RequestRecordPolicyResult.
    /// </summary>
    public enum ReturnCode
    {
        Success,
        Failure,
    }
}
