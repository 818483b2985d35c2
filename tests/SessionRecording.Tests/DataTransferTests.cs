using System.Net;
using System.Text;
using Google.Protobuf;
using SessionRecording.Messages;
using Xunit;

namespace SessionRecording.Tests
{
    public class DataTransferTests : IClassFixture<RecordingServerFixture>
    {
        private readonly RecordingServerFixture _server;

        public DataTransferTests(RecordingServerFixture server)
        {
            _server = server;
        }

        private static byte[] OneChunk(Guid guid)
        {
            var datas = new MetaDatasType();
            datas.MetaDatas.Add(new MetaDataWrapper { ClientGuid = guid.ToString(), MetadataOffset = 4, MetadataBufs = ByteString.CopyFromUtf8("data"), MsgLen = 4 });
            return datas.ToByteArray();
        }

        [Fact]
        public void HttpUploadReachesTheServerUrlsOwnPort()
        {
            var guid = Guid.NewGuid();
            var sender = new DataTransfer(new Uri(_server.DataUrl), RecordingServerFixture.Token, C2S_StoreReachabilityMode.Internal, "cookie");

            var result = sender.SendData(OneChunk(guid));

            Assert.Equal(0, result.ResultCode);
            Assert.Equal(1, result.TransferredMsgNum);
            Assert.Equal("\0\0\0\0data", Encoding.ASCII.GetString(_server.WaitForFile(guid, 8)));
        }

        [Fact]
        public void HttpUploadWithARejectedTokenGivesMinusFive()
        {
            var sender = new DataTransfer(new Uri(_server.DataUrl), "rejected-token", C2S_StoreReachabilityMode.External, "cookie");

            Assert.Equal(-5, sender.SendData(OneChunk(Guid.NewGuid())).ResultCode);
        }

        [Fact]
        public void HttpReplyThatIsNotJsonGivesMinusSix()
        {
            int port = RecordingServerFixture.FreePort();
            using var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            _ = Task.Run(() =>
            {
                var context = listener.GetContext();
                context.Response.OutputStream.Write(Encoding.ASCII.GetBytes("<html>not json</html>"));
                context.Response.Close();
            });
            var sender = new DataTransfer(new Uri($"http://127.0.0.1:{port}/api/mqdata"), "token", C2S_StoreReachabilityMode.Internal, "cookie");

            Assert.Equal(-6, sender.SendData(OneChunk(Guid.NewGuid())).ResultCode);
        }
    }
}
