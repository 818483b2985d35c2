using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace SessionRecording.Tests
{
    /// <summary>
    /// Framing and rollover rules of TcpClientWrapper, the agent's side of the engine connection.
    /// </summary>
    public class EngineChannelTests : AgentState, IClassFixture<RecordingServerFixture>
    {
        /// <summary>
        /// Bytes the agent writes ahead of the first payload in each recording file, as the length
        /// checks below show.
        /// </summary>
        private const int HeaderLength = 11;

        private readonly RecordingServerFixture _server;

        public EngineChannelTests(RecordingServerFixture server)
        {
            _server = server;
        }

        private FakeEngine StartEngine(int rolloverFileSizeInMB = 0, int rolloverTimeInHours = 0)
        {
            // A limit of 0 means no rollover for that measure.
            _server.WritePolicy("HTTP", rolloverFileSizeInMB, rolloverTimeInHours);
            Receive(OnPremiseStoreMessage("https://store.corp.example/", _server.PolicyUrl, _server.DataUrl, RecordingServerFixture.Token));
            var engine = new FakeEngine(SRAgentService.StoreHolder.TryGetStore("https://store.corp.example/"));
            // Takes the command the agent sends when the engine connects, so later ReadCommand
            // calls see only rollover commands.
            engine.ReadCommand();
            return engine;
        }

        [Fact]
        public void FrameSplitAcrossTwoReadsIsHandledOnceWhole()
        {
            using var engine = StartEngine();
            byte[] start = Encoding.ASCII.GetBytes("start-metadata");
            byte[] frame = FakeEngine.Frame(0, FakeEngine.Data(0, 0, start));

            // Splitting at 20 bytes with a pause makes the agent see a partial frame first. The
            // file length proves the start payload was written exactly once.
            engine.Send(frame.Take(20).ToArray());
            Thread.Sleep(300);
            engine.Send(frame.Skip(20).ToArray());
            engine.SendData(1, 0, Encoding.ASCII.GetBytes("L"));

            byte[] file = _server.WaitForFile(engine.Guid, HeaderLength + start.Length + 1);
            Assert.Equal(HeaderLength + start.Length + 1, file.Length);
            Assert.Equal((byte)'L', file[^1]);
        }

        [Fact]
        public void FramesThatAreNotJsonObjectsOrLackDataTypeAreSkipped()
        {
            using var engine = StartEngine();
            engine.Send(FakeEngine.Frame(0, "not json"));
            // Valid JSON but with no dataType, so it is skipped like the non-JSON frame.
            engine.Send(FakeEngine.Frame(0, "{\"curTimeInMS\":0,\"data\":\"AA==\"}"));
            engine.SendData(0, 0, Encoding.ASCII.GetBytes("S"));

            byte[] file = _server.WaitForFile(engine.Guid, HeaderLength + 1);
            Assert.Equal(HeaderLength + 1, file.Length);
            Assert.Equal((byte)'S', file[^1]);
        }

        [Fact]
        public void LengthPastTheBufferClosesTheConnection()
        {
            using var engine = StartEngine();
            // The frame header is a 0 followed by a 2 MiB length, which is more than the agent's
            // buffer.
            engine.Send(BitConverter.GetBytes(0).Concat(BitConverter.GetBytes(2 * 1024 * 1024)).ToArray());

            // The agent holds the connection for 12 s before it tears it down.
            Assert.True(engine.IsClosedByAgent(20000));
        }

        [Fact]
        public void FileSizePastTheLimitRollsOverOnceAtFileEnd()
        {
            using var engine = StartEngine(rolloverFileSizeInMB: 1);
            Guid firstGuid = engine.Guid;
            // Two 600 KiB chunks pass the 1 MiB limit. The third chunk and the end frame still go
            // to the first file, which is rolled over only at file end.
            byte[] chunk = new byte[600 * 1024];
            engine.SendData(0, 0, Encoding.ASCII.GetBytes("S"));
            engine.SendData(3, 10, chunk);
            engine.SendData(3, 20, chunk);

            var rollover = engine.ReadCommand();
            Assert.Equal("SRGraphics_Rollover", (string)rollover["Cmd"]);
            Assert.Equal(firstGuid.ToString(), (string)rollover["preGuid"]);
            Guid nextGuid = Guid.Parse((string)rollover["nextGuid"]);

            engine.SendData(3, 30, chunk);
            engine.SendData(2, 40, Encoding.ASCII.GetBytes("E"));
            engine.SendData(0, 0, Encoding.ASCII.GetBytes("N"));

            // Header, "S", three chunks and "E": 11 + 1 + 1,843,200 + 1 = 1,843,213 bytes.
            int firstLength = HeaderLength + 1 + 3 * chunk.Length + 1;
            Assert.Equal(firstLength, _server.WaitForFile(firstGuid, firstLength).Length);
            Assert.Equal(HeaderLength + 1, _server.WaitForFile(nextGuid, HeaderLength + 1).Length);
            // Passing the limit again with the third chunk sent no second rollover command.
            Assert.False(engine.HasPendingCommand());
        }

        [Fact]
        public void TimePastTheLimitRollsOver()
        {
            using var engine = StartEngine(rolloverTimeInHours: 1);
            engine.SendData(0, 0, Encoding.ASCII.GetBytes("S"));
            // One millisecond past the one-hour limit.
            engine.SendData(3, 3600 * 1000 + 1, Encoding.ASCII.GetBytes("D"));

            Assert.Equal("SRGraphics_Rollover", (string)engine.ReadCommand()["Cmd"]);
        }

        [Fact]
        public void LimitsOfZeroNeverRollOverAndTheNextFileGetsANewGuid()
        {
            using var engine = StartEngine();
            engine.SendData(0, 0, Encoding.ASCII.GetBytes("S"));
            // 100 hours and 700 KiB would exceed any nonzero limit, yet no rollover follows.
            engine.SendData(3, 100L * 3600 * 1000, new byte[700 * 1024]);
            engine.SendData(2, 100L * 3600 * 1000, Encoding.ASCII.GetBytes("E"));

            _server.WaitForFile(engine.Guid, HeaderLength + 2 + 700 * 1024);
            // After the end frame the agent clears its Guid until the next start frame.
            Assert.Equal(Guid.Empty, engine.Wrapper.m_Guid);

            engine.SendData(0, 0, Encoding.ASCII.GetBytes("N"));
            Assert.True(SpinWait.SpinUntil(() => engine.Wrapper.m_Guid != Guid.Empty, 5000));
            Assert.Equal(HeaderLength + 1, _server.WaitForFile(engine.Wrapper.m_Guid, HeaderLength + 1).Length);
        }

        [Fact]
        public void ConnectionsThatCannotBeHandedOnAreClosedAndAcceptingGoesOn()
        {
            int port = RecordingServerFixture.FreePort();
            var server = new ConcurrentSocketServer(IPAddress.Loopback, port);
            try
            {
                // No engine is registered, and on Linux the owner lookup itself fails.
                for (int client = 0; client < 2; client++)
                {
                    using var engine = new TcpClient();
                    engine.Connect(IPAddress.Loopback, port);
                    // A timeout turns a hang into an exception instead of a blocked test.
                    engine.GetStream().ReadTimeout = 5000;
                    // A read of 0 means the agent closed the connection. The second client shows
                    // that accepting continued after the first was dropped.
                    Assert.Equal(0, engine.GetStream().Read(new byte[1]));
                }
            }
            finally
            {
                server.Stop();
            }
        }
    }
}
