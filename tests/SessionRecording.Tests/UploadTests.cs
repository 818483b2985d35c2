using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json;
using SessionRecording.Messages;
using Xunit;

namespace SessionRecording.Tests
{
    /// <summary>
    /// The policy query and the engine channel's uploads, through the stand-in recording server.
    /// </summary>
    public class UploadTests : AgentState, IClassFixture<RecordingServerFixture>
    {
        /// <summary>
        /// Every recording file starts with these bytes, ahead of any engine data.
        /// </summary>
        private static readonly byte[] FileHeader = { (byte)'C', (byte)'T', (byte)'X', (byte)'I', (byte)'C', (byte)'L', 1, 8, 0, 0, 0 };

        private readonly RecordingServerFixture _server;

        public UploadTests(RecordingServerFixture server)
        {
            _server = server;
        }

        private CitrixStore AddStore(string transferProtocol, string token = RecordingServerFixture.Token, int rolloverFileSizeInMB = 0, int rolloverTimeInHours = 0)
        {
            // The policy is rewritten before the store message because the query runs while the
            // message is received.
            _server.WritePolicy(transferProtocol, rolloverFileSizeInMB, rolloverTimeInHours);
            Receive(OnPremiseStoreMessage("https://store.corp.example/", _server.PolicyUrl, _server.DataUrl, token));
            return SRAgentService.StoreHolder.TryGetStore("https://store.corp.example/");
        }

        [Fact]
        public void PolicyIsQueriedWithTheStoreToken()
        {
            var store = AddStore("HTTP");
            Assert.Equal(ReturnCode.Success, store.EndPointPolicy.returnCode);
            Assert.Equal(new[] { "notepad.exe", "calc.exe" }, store.TargetRecordingAppList);

            // Exit removes the store, so the next AddStore makes a fresh store with a fresh policy
            // query instead of reusing the accepted one.
            Receive(ExitMessage((int)C2S_ExitType.Exit));
            var rejected = AddStore("HTTP", token: "unknown-token");
            Assert.Equal(ReturnCode.Failure, rejected.EndPointPolicy.returnCode);
        }

        [Theory]
        [InlineData("HTTP")]
        [InlineData("WebSocket")]
        public void EngineFramesLandInTheRecordingFileAtTheirOffsets(string transferProtocol)
        {
            var store = AddStore(transferProtocol);
            using var engine = new FakeEngine(store);

            // Once registered, the engine is told to begin, with the target app list joined by
            // ';'.
            var begin = engine.ReadCommand();
            Assert.Equal("SRGraphics_begin", (string)begin["Cmd"]);
            Assert.Equal("notepad.exe;calc.exe", (string)begin["ProcessList"]);

            byte[] start = Encoding.ASCII.GetBytes("start-metadata");
            byte[] login = Encoding.ASCII.GetBytes("login");
            byte[] graphics = Encoding.ASCII.GetBytes("graphics-data-1");
            byte[] end = Encoding.ASCII.GetBytes("end");
            // Data types 0, 1, 3 and 2 carry start, login, graphics and end. Only payloads reach
            // the file, in send order, without timestamps: 11 + 14 + 5 + 15 + 3 = 48 bytes.
            engine.SendData(0, 0, start);
            engine.SendData(1, 0, login);
            engine.SendData(3, 100, graphics);
            engine.SendData(2, 200, end);

            byte[] expected = FileHeader.Concat(start).Concat(login).Concat(graphics).Concat(end).ToArray();
            Assert.Equal(expected, _server.WaitForFile(engine.Guid, expected.Length));
            Assert.IsType<DataTransfer>(store.DataSender);
        }

        [Fact]
        public void RemovingTheStoreStopsTheEngineAndEndsItsOpenFile()
        {
            var store = AddStore("HTTP");
            using var engine = new FakeEngine(store);
            engine.ReadCommand();
            byte[] start = Encoding.ASCII.GetBytes("start");
            engine.SendData(0, 0, start);
            // Header plus "start" is 11 + 5 = 16 bytes.
            Assert.Equal(FileHeader.Length + start.Length, _server.WaitForFile(engine.Guid, FileHeader.Length + start.Length).Length);

            Receive(ExitMessage((int)C2S_ExitType.Exit));

            Assert.Equal("SRGraphics_Stop", (string)engine.ReadCommand()["Cmd"]);
            // At least one byte past the 16 already written: the end metadata is appended after
            // the payload.
            string file = Encoding.UTF8.GetString(_server.WaitForFile(engine.Guid, FileHeader.Length + start.Length + 1));
            Assert.Contains("<endReason>EndpointRecordEnded</endReason>", file.Substring(FileHeader.Length + start.Length));
            Assert.Null(store.DataSender);
        }

        [Fact]
        public async Task ServiceStopEndsTheRecordingsOfEveryStore()
        {
            var store = AddStore("HTTP");
            using var engine = new FakeEngine(store);
            engine.ReadCommand();
            engine.SendData(0, 0, Encoding.ASCII.GetBytes("start"));
            _server.WaitForFile(engine.Guid, FileHeader.Length + 5);

            // A new service instance stops the stores held in the static StoreHolder, including
            // the one added above.
            await new SRAgentService().StopAsync(CancellationToken.None);

            Assert.Equal("SRGraphics_Stop", (string)engine.ReadCommand()["Cmd"]);
            Assert.Contains("EndpointRecordEnded", Encoding.UTF8.GetString(_server.WaitForFile(engine.Guid, FileHeader.Length + 6)));
            // The stopped service keeps its stores; they are not ended a second time.
            SRAgentService.StoreHolder.StoresDic.Clear();
        }

        [Fact]
        public void CloudStoreQueriesItsEndpointAndUploadsToTheServerBaseUrl()
        {
            _server.WritePolicy("HTTP", 0, 0);
            // The cloud store's policy comes from the Xenapp_Regular endpoint, and uploads go to
            // the policy's ServerBaseURL on the fixture's port.
            Receive(JsonConvert.SerializeObject(new
            {
                messageId = 0,
                storeUrl = "https://cloud.example/",
                payload = new { username = "bob", customerId = "cust-1", storeType = 1, srsecondaryDSAuthToken = RecordingServerFixture.Token, srCloudEndpoints = new[] { new { id = "Xenapp_Regular", url = _server.PolicyUrl } } }
            }));
            var store = SRAgentService.StoreHolder.TryGetStore("https://cloud.example/");
            Assert.Equal(ReturnCode.Success, store.EndPointPolicy.returnCode);

            using var engine = new FakeEngine(store);
            engine.ReadCommand();
            engine.SendData(0, 0, Encoding.ASCII.GetBytes("start"));

            Assert.Equal(FileHeader.Length + 5, _server.WaitForFile(engine.Guid, FileHeader.Length + 5).Length);
        }

        [Fact]
        public void UploadRejectedForAnExpiredTokenIsSentAgainWithTheFreshOne()
        {
            var store = AddStore("HTTP");
            // The token is replaced after the policy query succeeded, so only the uploads carry
            // the rejected value; nothing is written within 500 ms.
            store.CWA_DSAuth_2ndToken = "expired-token";
            using var engine = new FakeEngine(store);
            engine.ReadCommand();
            engine.SendData(0, 0, Encoding.ASCII.GetBytes("start"));
            Thread.Sleep(500);
            Assert.False(File.Exists(Path.Combine(_server.OutputFolder, engine.Guid.ToString())));

            // Sending the store again with the same URL and the accepted token updates the token,
            // and the held data is then uploaded.
            Receive(OnPremiseStoreMessage("https://store.corp.example/", _server.PolicyUrl, _server.DataUrl, RecordingServerFixture.Token));

            Assert.Equal(FileHeader.Length + 5, _server.WaitForFile(engine.Guid, FileHeader.Length + 5).Length);
        }
    
        /// <summary>
        /// A store whose recording server has a public name reaches it through the gateway, with the
        /// gateway's certificate trusted until the test ends.
        /// </summary>
        private CitrixStore AddExternalStore(string ngsCookie)
        {
            // Trusting the gateway's certificate in the current user's Root store lets the TLS
            // connection to it validate; Dispose removes it.
            using var root = new X509Store(StoreName.Root, StoreLocation.CurrentUser, OpenFlags.ReadWrite);
            root.Add(X509CertificateLoader.LoadCertificate(_server.GatewayCertificate.RawData));
            _server.WritePolicy("WebSocket", 0, 0);
            // sr.example.test is not a loopback or private address, so the store is treated as
            // external and goes through GatewayUrl.
            string serverUrl = $"http://sr.example.test:{_server.Port}/SREndpointDataApiServiceDsAuth/api/mqdata";
            Receive(OnPremiseStoreMessage("https://store.corp.example/", _server.PolicyUrl, serverUrl, RecordingServerFixture.Token, _server.GatewayUrl, ngsCookie));
            return SRAgentService.StoreHolder.TryGetStore("https://store.corp.example/");
        }

        public override void Dispose()
        {
            // The test's state is torn down before the gateway certificate is removed from the
            // Root store.
            base.Dispose();
            using var root = new X509Store(StoreName.Root, StoreLocation.CurrentUser, OpenFlags.ReadWrite);
            root.Remove(_server.GatewayCertificate);
        }

        [Fact]
        public void ExternalStoreUploadsThroughTheGatewayOverWebSocket()
        {
            var store = AddExternalStore(RecordingServerFixture.GatewayCookie);
            using var engine = new FakeEngine(store);
            engine.ReadCommand();
            byte[] start = Encoding.ASCII.GetBytes("start-metadata");
            byte[] graphics = Encoding.ASCII.GetBytes("graphics-data-1");
            engine.SendData(0, 0, start);
            engine.SendData(3, 100, graphics);

            byte[] expected = FileHeader.Concat(start).Concat(graphics).ToArray();
            Assert.Equal(expected, _server.WaitForFile(engine.Guid, expected.Length));
            Assert.NotNull(store.DataSender);
        }

        [Fact]
        public void ExternalStoreWhoseCookieTheGatewayRefusesUploadsNothing()
        {
            // The gateway refuses this cookie, so no data sender is set up and no file appears
            // within a second.
            var store = AddExternalStore("unknown-cookie");
            using var engine = new FakeEngine(store);
            engine.ReadCommand();
            engine.SendData(0, 0, Encoding.ASCII.GetBytes("start"));
            Thread.Sleep(1000);

            Assert.Null(store.DataSender);
            Assert.False(File.Exists(Path.Combine(_server.OutputFolder, engine.Guid.ToString())));
        }
    }
}
