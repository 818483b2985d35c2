using Newtonsoft.Json;
using SessionRecording;
using SessionRecording.NamedPipe.Interfaces;
using SessionRecordingAgent.Models;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SessionRecording.Tests
{
    /// <summary>
    /// Gives each test a fresh store list and communicator, since the agent keeps them in
    /// process-wide statics.
    /// </summary>
    public abstract class AgentState : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance per test, so every test starts with new statics. Because the
        /// statics are process-wide, test parallelization is disabled for the assembly.
        /// </summary>
        protected AgentState()
        {
            SRAgentService.StoreHolder = new StoreMaintainer();
            SRAgentService.CWA_Communicator = new CWACommunicator();
        }

        public virtual void Dispose()
        {
            // Removes the stores the test registered before the next test replaces the holder.
            SRAgentService.StoreHolder.TryRemoveAllCWAStore();
        }

        /// <summary>
        /// Hands a message to the communicator as the pipe server does when a client sends one.
        /// </summary>
        protected static void Receive(string message, string clientId = "client-1")
        {
            // The sender is passed as null, so the handler must not use it.
            SRAgentService.CWA_Communicator.ClientMessageHandler(null!, new MessageReceivedEventArgs { ClientId = clientId, Message = message });
        }

        /// <summary>
        /// Builds the JSON a client sends to register an on-premise store. Tests vary the URLs and
        /// the token.
        /// </summary>
        protected static string OnPremiseStoreMessage(string storeUrl, string policyUrl, string serverUrl, string token = "token-1",
            string gatewayUrl = "https://gateway.corp.example:8443/", string ngsCookie = "ngs-cookie")
        {
            return JsonConvert.SerializeObject(new
            {
                messageId = 0,
                correlationId = "corr-1",
                storeUrl,
                payload = new
                {
                    username = "alice@corp.example",
                    customerId = "",
                    storeType = 0,
                    srsecondaryDSAuthToken = token,
                    gatewayUrl,
                    ngsCookie,
                    networkType = 1,
                    srpolicyEndpoint = policyUrl,
                    srserverEndpoint = serverUrl
                }
            });
        }

        protected static string ExitMessage(int exitType)
        {
            return JsonConvert.SerializeObject(new { messageId = 1, correlationId = "corr-2", storeUrl = "", payload = new { type = exitType, reason = "" } });
        }
    }
}
