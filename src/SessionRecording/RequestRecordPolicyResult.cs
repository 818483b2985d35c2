namespace SessionRecording
{
    /// <summary>
    /// A policy lookup result that pairs a return code with the policy itself.
    /// </summary>
    public class RequestRecordPolicyResult
    {
        public ReturnCode returnCode;
        public EndPointRecordPolicyResult retPolicy;
    }
}
