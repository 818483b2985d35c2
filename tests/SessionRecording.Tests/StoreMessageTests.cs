using SessionRecording.Messages;
using SessionRecording.NamedPipe.Interfaces;
using Xunit;

namespace SessionRecording.Tests
{
    public class StoreMessageTests : AgentState
    {
        // Nothing listens here, so the policy query fails at once and the store stays unrecorded.
        private const string NoPolicyServer = "http://127.0.0.1:9/policy";

        [Fact]
        public void StoreInformationAddsTheStoreWithItsFields()
        {
            Receive(OnPremiseStoreMessage("https://store-a.corp.example/", NoPolicyServer, "https://sr.corp.example/SREndpointDataApiServiceDsAuth/api/mqdata"));

            var store = SRAgentService.StoreHolder.TryGetStore("https://store-a.corp.example/");
            Assert.NotNull(store);
            Assert.Same(store, SRAgentService.CWA_Communicator.CurrentStore);
            Assert.True(store.CWAActived);
            Assert.Equal(C2S_StoreReachabilityMode.External, store.NetworkType);
            Assert.Equal("wss://sr.corp.example/SREndpointDataApiServiceDsAuth/api/mqdata3", store.SRWSServerAddress);
            Assert.Equal("gateway.corp.example", store.NgsHost);
            Assert.Equal(8443, store.NgsPort);
            Assert.Equal("token-1", store.CWA_DSAuth_2ndToken);
            Assert.Equal("ngs-cookie", store.CWA_NSC_AAAC);
            Assert.Equal("alice@corp.example", store.UserName);
            Assert.Equal(ReturnCode.Failure, store.EndPointPolicy.returnCode);
        }

        [Fact]
        public void StoreInformationWithEmptyStoreUrlAddsNothing()
        {
            Receive(OnPremiseStoreMessage("", NoPolicyServer, "https://sr.corp.example/"));

            Assert.Empty(SRAgentService.StoreHolder.StoresDic);
            Assert.Null(SRAgentService.CWA_Communicator.CurrentStore);
        }

        [Fact]
        public void CloudStoreIsExternalWithItsEndpoints()
        {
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
            Receive(OnPremiseStoreMessage("https://store-b.corp.example/", NoPolicyServer, "https://sr.corp.example/"));

            Assert.Null(SRAgentService.StoreHolder.TryGetStore("https://store-a.corp.example/"));
            Assert.Same(SRAgentService.StoreHolder.TryGetStore("https://store-b.corp.example/"), SRAgentService.CWA_Communicator.CurrentStore);
        }

        [Fact]
        public void ExitRemovesEveryStoreAndLogoffOnlyTheCurrentOne()
        {
            Receive(OnPremiseStoreMessage("https://store-a.corp.example/", NoPolicyServer, "https://sr.corp.example/"));
            var other = new CitrixStore { StoreUrl = "https://other.corp.example/" };
            SRAgentService.StoreHolder.TryAddStore(other, true, false);

            Receive(ExitMessage((int)C2S_ExitType.Logoff));
            Assert.Equal(new[] { "https://other.corp.example/" }, SRAgentService.StoreHolder.StoresDic.Keys);
            Assert.Null(SRAgentService.CWA_Communicator.CurrentStore);

            Receive(OnPremiseStoreMessage("https://store-a.corp.example/", NoPolicyServer, "https://sr.corp.example/"));
            Receive(ExitMessage((int)C2S_ExitType.Exit));
            Assert.Empty(SRAgentService.StoreHolder.StoresDic);
        }

        [Fact]
        public void ClientDisconnectRemovesTheCurrentStore()
        {
            Receive(OnPremiseStoreMessage("https://store-a.corp.example/", NoPolicyServer, "https://sr.corp.example/"));

            SRAgentService.CWA_Communicator.ClientDisconnectedHandler(null!, new ClientDisconnectedEventArgs { ClientId = "client-1" });

            Assert.Empty(SRAgentService.StoreHolder.StoresDic);
            Assert.Null(SRAgentService.CWA_Communicator.CurrentStore);
        }

        [Fact]
        public void UnknownMessageIdChangesNothing()
        {
            Receive(OnPremiseStoreMessage("https://store-a.corp.example/", NoPolicyServer, "https://sr.corp.example/"));

            Receive("""{"messageId":7,"storeUrl":"https://store-b.corp.example/","payload":{}}""");

            Assert.Equal(new[] { "https://store-a.corp.example/" }, SRAgentService.StoreHolder.StoresDic.Keys);
            Assert.NotNull(SRAgentService.CWA_Communicator.CurrentStore);
        }
    }
}
