using Newtonsoft.Json;


namespace SessionRecording.Messages
{

    /// <summary>
    /// This payload has no fields; the message type alone asks the plugin for store information.
    /// </summary>
    public class S2C_GetStoreInformationRequestPayload
    {
        /// <summary>
        /// The parameterless constructor lets the JSON serializer create an empty payload object.
        /// </summary>
        public S2C_GetStoreInformationRequestPayload() { }
    }

    /// <summary>
    /// This is the payload sent by the SR session recording agent to the plugin whenever the SR agent is ready to exit upon the user's request.
    /// The user can decide to give more time to the agent for evidence upload and choose to exit later.
    /// </summary>
    public class S2C_ReadyForExitMessagePayload
    {
        /// <summary>
        /// Defaults to empty so the client never reads a null detail.
        /// </summary>
        [JsonProperty(PropertyName = "detail")]
        public string Detail { get; set; } = "";
    }

    /// <summary>
    /// This is the payload the server will send to the client when the client sends the server a message type the server does not support
    /// </summary>
    public class S2C_UnsupportMessagePayload
    {
        /// <summary>
        /// The serializer writes this as false unless it is set to true.
        /// </summary>
        [JsonProperty(PropertyName = "support")]
        public bool support { get; set; }
    }

    /// <summary>
    /// This class provides a message type for the server to pass the information in the message payload to the client.
    /// </summary>
    /// <typeparam name="T">Type of the message specific payload</typeparam>
    public class S2C_ServerMessage<T> : S2C_MessageBase
    {
        /// <summary>
        /// The correlationId copied from a client request goes here so the client can match the
        /// reply to its request.
        /// </summary>
        public S2C_ServerMessage(S2C_Messages id) : base(id)
        {
        }

        [JsonProperty(PropertyName = "correlationId")]
        public string correlationId { get; set; } = "";

        [JsonProperty(PropertyName = "payload")]
        public T payload { get; set; }

        [JsonProperty(PropertyName = "storeUrl")]
        public string StoreUrl { get; set; } = "";
    }
}
