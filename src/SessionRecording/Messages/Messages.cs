using Newtonsoft.Json;


namespace SessionRecording.Messages
{
    /// <summary>
    /// Base class for all Messages this server will be sending to a client (i.e. the SR plugin in Receiver or VDA Manager)
    /// </summary>
    public class S2C_MessageBase
    {
        /// <summary>
        /// Every server message carries its type as "messageId" so the client can pick the payload
        /// type before reading the rest.
        /// </summary>
        public S2C_MessageBase(S2C_Messages id)
        {
            Id = id;
        }

        [JsonProperty(PropertyName = "messageId")]
        public S2C_Messages Id { get; set; }
    }

    /// <summary>
    /// Base message class for all Messages this server supports and the SR plugin in Receiver or VDA Manager sends to this server
    /// </summary>
    public class C2S_MessageBase
    {
        /// <summary>
        /// The client puts its message type in "messageId"; the server reads it first to choose
        /// which payload type to deserialize into.
        /// </summary>
        public C2S_MessageBase(C2S_Messages id)
        {
            Id = id;
        }

        [JsonProperty(PropertyName = "messageId")]
        public C2S_Messages Id { get; set; }
    }

    /// <summary>
    /// Base message class for all Messages the SR plugin in Receiver or VDA Manager is sending to this server. It supports the
    /// 'correlationId' property, that will be reported back when this plugin responds.
    /// </summary>
    /// <typeparam name="T">Type of the message specific payload</typeparam>
    public class C2S_ClientMessage<T> : C2S_MessageBase
    {
        public C2S_ClientMessage(C2S_Messages id) : base(id) { }

        /// <summary>
        /// The server copies this value into its reply so the client can match the reply to this
        /// request; it defaults to empty, never null.
        /// </summary>
        [JsonProperty(PropertyName = "correlationId")]
        public string correlationId { get; set; } = "";

        [JsonProperty(PropertyName = "payload")]
        public T payload { get; set; }

        /// <summary>
        /// Defaults to empty so a message without a store still serializes the field as a string.
        /// </summary>
        [JsonProperty(PropertyName = "storeUrl")]
        public string StoreUrl { get; set; } = "";
    }
}
