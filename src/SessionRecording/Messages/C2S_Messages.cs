using Newtonsoft.Json;


namespace SessionRecording.Messages
{
    /******* Messages from SR plugin (client) → Session Recording Agent (server) *******/

    /// <summary>
    /// This is the payload of the message that the SR plugin sends when user requests to query the session recording status.
    /// </summary>
    public class C2S_QueryRecordingStatusMessagePayload
    {
        /// <summary>
        /// This payload has no fields; the message type alone asks for the status.
        /// </summary>
        public C2S_QueryRecordingStatusMessagePayload() { }
    }

    /// <summary>
    /// This is the message sent out by the SR plugin to the SR session recording agent when user
    /// requests the plugin to shutdown. 
    /// </summary>
    public class C2S_StartExitMessagePayload
    {
        /// <summary>
        /// This specifies whether it's a temporary exit or permanent remove.
        /// </summary>
        [JsonProperty(PropertyName = "type")]
        public C2S_ExitType type { get; set; }

        /// <summary>
        /// Free text that defaults to empty, so a missing reason never comes through as null.
        /// </summary>
        [JsonProperty(PropertyName = "reason")]
        public string Reason { get; set; } = "";
    }

    /******* Store information messages from SR plugin (client) → Session Recording agent (server) *******/

    /// <summary>
    /// Base payload class for storing information sent by the SR plugin
    /// </summary>
    public class C2S_StoreInformationMessageBasePayload
    {
        /// <summary>
        /// The username of the user, in the form of samAccountName@domainFQDN.
        /// </summary>
        [JsonProperty(PropertyName = "username")]
        public string Username { get; set; }

        /// <summary>
        /// The customer ID for the store. This is the identifier for customer workspace in which the store is located.
        /// </summary>
        [JsonProperty(PropertyName = "customerId")]
        public string CustomerId { get; set; }

        /// <summary>
        /// Specifies whether the store is on-premise or cloud. For cloud, it can be CVAD or XDC store.
        /// </summary>
        [JsonProperty(PropertyName = "storeType")]
        public C2S_StoreType StoreType { get; set; }

        /// <summary>
        /// The SR authentication client's authentication token for policy 2.0.
        /// </summary>
        [JsonProperty(PropertyName = "srsecondaryDSAuthToken")]
        public string SrSecondaryDSAuthToken { get; set; }
    }

    /// <summary>
    /// Payload class for storing on-premise information sent by the SR plugin
    /// </summary>
    public class C2S_StoreInformationMessagePayload : C2S_StoreInformationMessageBasePayload
    {
        /// <summary>
        /// StoreFront's TrustedSTA endpoint. i.e. https://storefrontserver/rest/trustedsta
        /// </summary>
        [JsonProperty(PropertyName = "gatewayUrl")]
        public string GatewayUrl { get; set; }

        /// <summary>
        /// The NGS cookie for the user. This is only used by StoreFront to validate the request. Not required by policy 2.0.
        /// </summary>
        [JsonProperty(PropertyName = "ngsCookie")]
        public string NgsCookie { get; set; }

        /// <summary>
        /// The network type for the user. This is Internal for the internal network and External for any other network.
        /// </summary>
        [JsonProperty(PropertyName = "networkType")]
        public C2S_StoreReachabilityMode ReachabilityMode { get; set; }

        /// <summary>
        /// The policy endpoint from StoreFront's 'Get store URLs info' interface. It uses HTTPS.
        /// </summary>
        [JsonProperty(PropertyName = "srpolicyEndpoint")]
        public string SrPolicyUrl { get; set; }

        /// <summary>
        /// The session recording server endpoint from StoreFront's 'Get store URLs info' interface. It uses HTTPS.
        /// </summary>
        [JsonProperty(PropertyName = "srserverEndpoint")]
        public string SrServerUrl { get; set; }
    }

    /// <summary>
    /// Payload class for storing cloud information sent by the SR plugin
    /// </summary>
    public class C2S_CloudStoreInformationMessagePayload : C2S_StoreInformationMessageBasePayload
    {
        /// <summary>
        /// This will be static for now and not used by policy 2.0.
        /// </summary>
        [JsonProperty(PropertyName = "version")]
        public string Version { get; set; } = "2.0";

        /// <summary>
        /// The key policy and server endpoints. There can be up to 2 endpoint in the list, one for XDC(route type: microbranch) and one for CVAD (route type: regular).
        /// </summary>
        [JsonProperty(PropertyName = "srCloudEndpoints")]
        public List<SrCloudEndpoint> SrCloudEndpoints { get; set; }
    }

    /// <summary>
    /// This includes the key policy and server endpoints for SR. This information is sent from the plugin to SRA agent in GetStoreInformation request.
    /// </summary>
    public class SrCloudEndpoint
    {
        /// <summary>
        /// This is the endpoint type. There can be up to 2 types, one is for XDC(route type: microbranch) called Xenapp_MicroBranch and one for CVAD (route type: regular) called Xenapp_Regular.
        /// </summary>
        [JsonProperty(PropertyName = "id")]
        public string Id { get; set; }

        /// <summary>
        /// This is the SR endpoint URL
        /// </summary>
        [JsonProperty(PropertyName = "url")]
        public string Url { get; set; }
    }
}
