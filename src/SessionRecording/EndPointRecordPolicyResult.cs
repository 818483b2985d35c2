using System;

namespace SessionRecording
{
    /// <summary>
    /// Recording policy fields. RolloverFileSizeInMB and RolloverTimeInHours turn rollover on only
    /// when they are greater than 0.
    /// </summary>
    [Serializable]
    public class EndPointRecordPolicyResult
    {
        public bool ShouldRecord;
        public string RecordReason;
        public bool NotifyUser;
        public string NotificationMessage;
        public string NotificationTitle;
        public string TargetAppList;
        public bool EntireScreen;
        public string TransferProtocol;
        public string UserAAName;
        public string GroupNames;
        public int RolloverFileSizeInMB;
        public int RolloverTimeInHours;
        public string ServerCertThumbprint { get; set; }

        public string GatewayUrl { get; set; }
        public string ServerBaseURL { get; set; }
    }
}
