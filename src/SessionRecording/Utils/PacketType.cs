namespace SessionRecording.Utils
{
    /// <summary>
    /// Type byte at the start of each packet that MetaDataBuffer writes.
    /// </summary>
    public enum PacketType : byte
    {
    }
}
