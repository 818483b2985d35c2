using SessionRecording.Messages;
using SessionRecording.NamedPipe.Interfaces;
using Xunit;

namespace SessionRecording.Tests
{
    /// <summary>
    /// Receive, OnPremiseStoreMessage and ExitMessage come from AgentState.
    /// </summary>
    public class StoreMessageTests : AgentState
    {
        // Nothing listens here, so the policy query fails at once and the store stays unrecorded.
        private const string NoPolicyServer = "http://127.0.0.1:9/policy";

        [Fact]
        public void StoreInformationAddsTheStoreWithItsFields()
        {
            var trace = new StringWriter();
            var standardError = Console.Error;
            // Console.Error is captured to check what the store handling traces; the finally
            // restores it even when Receive throws, so later tests don't write into this writer.
            Console.SetError(trace);
            try
            {
                Receive(OnPremiseStoreMessage("https://store-a.corp.example/", NoPolicyServer, "https://sr.corp.example/SREndpointDataApiServiceDsAuth/api/mqdata"));
            }
            finally
            {
                Console.SetError(standardError);
            }

            // The store's secrets stay out of the trace.
            Assert.DoesNotContain("token-1", trace.ToString());
            Assert.DoesNotContain("ngs-cookie", trace.ToString());
            var store = SRAgentService.StoreHolder.TryGetStore("https://store-a.corp.example/");
            Assert.NotNull(store);
            // Without an explicit client id, the message is registered under "client-1".
            Assert.Same(store, SRAgentService.CWA_Communicator.ClientStores["client-1"]);
            Assert.True(store.CWAActived);
            Assert.Equal(C2S_StoreReachabilityMode.External, store.NetworkType);
            Assert.Equal("wss://sr.corp.example/SREndpointDataApiServiceDsAuth/api/mqdata3", store.SRWSServerAddress);
            Assert.Equal("gateway.corp.example", store.NgsHost);
            Assert.Equal(8443, store.NgsPort);
            Assert.Equal("token-1", store.CWA_DSAuth_2ndToken);
            Assert.Equal("ngs-cookie", store.CWA_NSC_AAAC);
            Assert.Equal("alice@corp.example", store.UserName);
            // The policy query fails because nothing listens at the policy address, and the store
            // is still added.
            Assert.Equal(ReturnCode.Failure, store.EndPointPolicy.returnCode);
        }

        [Fact]
        public void StoreInformationWithEmptyStoreUrlAddsNothing()
        {
            // An empty store URL leaves both the store map and the client map untouched.
            Receive(OnPremiseStoreMessage("", NoPolicyServer, "https://sr.corp.example/"));

            Assert.Empty(SRAgentService.StoreHolder.StoresDic);
            Assert.Empty(SRAgentService.CWA_Communicator.ClientStores);
        }

        [Fact]
        public void CloudStoreIsExternalWithItsEndpoints()
        {
            // storeType 1 is read as C2S_StoreType.Cloud, and the endpoint list replaces the
            // policy and data URLs of an on-premise store.
            Receive("""
            {"messageId":0,"storeUrl":"https://cloud.example/","payload":{"username":"bob","customerId":"cust-1","storeType":1,
             "srsecondaryDSAuthToken":"t","srCloudEndpoints":[{"id":"Xenapp_Regular","url":"http://127.0.0.1:9/policy"}]}}
            """);

            var store = SRAgentService.StoreHolder.TryGetStore("https://cloud.example/");
            Assert.Equal(C2S_StoreType.Cloud, store.StoreType);
            Assert.Equal(C2S_StoreReachabilityMode.External, store.NetworkType);
            Assert.Equal("cust-1", store.CustomerId);
            Assert.Equal("http://127.0.0.1:9/policy", Assert.Single(store.SrCloudEndpoints).Url);
        }

        [Fact]
        public void NewStoreUrlFromTheSameClientRemovesTheOldStore()
        {
            Receive(OnPremiseStoreMessage("https://store-a.corp.example/", NoPolicyServer, "https://sr.corp.example/"));
            // Same client, different URL: the first store is removed, not kept alongside the
            // second.
            Receive(OnPremiseStoreMessage("https://store-b.corp.example/", NoPolicyServer, "https://sr.corp.example/"));

            Assert.Null(SRAgentService.StoreHolder.TryGetStore("https://store-a.corp.example/"));
            Assert.Same(SRAgentService.StoreHolder.TryGetStore("https://store-b.corp.example/"), SRAgentService.CWA_Communicator.ClientStores["client-1"]);
        }

        [Fact]
        public void ExitRemovesEveryStoreAndLogoffOnlyTheCurrentOne()
        {
            Receive(OnPremiseStoreMessage("https://store-a.corp.example/", NoPolicyServer, "https://sr.corp.example/"));
            // This store is added directly, with no client owning it, so Logoff must leave it in
            // place.
            var other = new CitrixStore { StoreUrl = "https://other.corp.example/" };
            SRAgentService.StoreHolder.TryAddStore(other, true, false);

            Receive(ExitMessage((int)C2S_ExitType.Logoff));
            Assert.Equal(new[] { "https://other.corp.example/" }, SRAgentService.StoreHolder.StoresDic.Keys);
            Assert.Empty(SRAgentService.CWA_Communicator.ClientStores);

            // The store is added again so that Exit has both a client store and an unowned store
            // to remove.
            Receive(OnPremiseStoreMessage("https://store-a.corp.example/", NoPolicyServer, "https://sr.corp.example/"));
            Receive(ExitMessage((int)C2S_ExitType.Exit));
            Assert.Empty(SRAgentService.StoreHolder.StoresDic);
        }

        [Fact]
        public void ClientDisconnectRemovesOnlyThatClientsStore()
        {
            // The handlers don't use the sender, and ClientSessionID becomes the SessionID of that
            // client's store.
            SRAgentService.CWA_Communicator.ClientConnectedHandler(null!, new ClientConnectedEventArgs { ClientId = "client-1", ClientSessionID = 1 });
            SRAgentService.CWA_Communicator.ClientConnectedHandler(null!, new ClientConnectedEventArgs { ClientId = "client-2", ClientSessionID = 2 });
            Receive(OnPremiseStoreMessage("https://store-a.corp.example/", NoPolicyServer, "https://sr.corp.example/"), "client-1");
            Receive(OnPremiseStoreMessage("https://store-b.corp.example/", NoPolicyServer, "https://sr.corp.example/"), "client-2");
            Assert.Equal(1, SRAgentService.StoreHolder.TryGetStore("https://store-a.corp.example/").SessionID);
            Assert.Equal(2, SRAgentService.StoreHolder.TryGetStore("https://store-b.corp.example/").SessionID);

            SRAgentService.CWA_Communicator.ClientDisconnectedHandler(null!, new ClientDisconnectedEventArgs { ClientId = "client-1" });

            Assert.Equal(new[] { "https://store-b.corp.example/" }, SRAgentService.StoreHolder.StoresDic.Keys);
            Assert.Equal(new[] { "client-2" }, SRAgentService.CWA_Communicator.ClientStores.Keys);
        }

        [Fact]
        public void UnknownMessageIdChangesNothing()
        {
            Receive(OnPremiseStoreMessage("https://store-a.corp.example/", NoPolicyServer, "https://sr.corp.example/"));

            // Message id 7 has no handler, so store-b is never added and store-a is kept.
            Receive("""{"messageId":7,"storeUrl":"https://store-b.corp.example/","payload":{}}""");

            Assert.Equal(new[] { "https://store-a.corp.example/" }, SRAgentService.StoreHolder.StoresDic.Keys);
            Assert.NotEmpty(SRAgentService.CWA_Communicator.ClientStores);
        }
    }
}
