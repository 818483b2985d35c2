using System.Net;
using System.Net.WebSockets;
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
            // The offset is 4 and the data is 4 bytes long. The server writes each chunk at its
            // offset, so the file is 8 bytes: four zero bytes, then "data".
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

            // The server answers 401 to a token it did not issue, and DataTransfer reports that as
            // -5.
            Assert.Equal(-5, sender.SendData(OneChunk(Guid.NewGuid())).ResultCode);
        }

        [Fact]
        public void HttpReplyThatIsNotAResultGivesMinusSixOrMinusThree()
        {
            int port = RecordingServerFixture.FreePort();
            using var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            _ = Task.Run(() =>
            {
                // Serves exactly two requests, in order: a non-JSON body, then an empty one. The
                // two SendData calls below must keep that order.
                foreach (string body in new[] { "<html>not json</html>", "" })
                {
                    var context = listener.GetContext();
                    context.Response.OutputStream.Write(Encoding.ASCII.GetBytes(body));
                    context.Response.Close();
                }
            });
            var sender = new DataTransfer(new Uri($"http://127.0.0.1:{port}/api/mqdata"), "token", C2S_StoreReachabilityMode.Internal, "cookie");

            Assert.Equal(-6, sender.SendData(OneChunk(Guid.NewGuid())).ResultCode);
            Assert.Equal(-3, sender.SendData(OneChunk(Guid.NewGuid())).ResultCode);
        }

        /// <summary>
        /// The server answers the ticket query only after the agent's 10 s wait, the first data
        /// message at once and the second never.
        /// </summary>
        [Fact]
        public void WebSocketRepliesThatComeLateOrNeverAreNotTakenForTheNextExchange()
        {
            int port = RecordingServerFixture.FreePort();
            using var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            var lateReplySent = new ManualResetEventSlim();
            _ = Task.Run(async () =>
            {
                var socket = (await (await listener.GetContextAsync()).AcceptWebSocketAsync(null)).WebSocket;
                var buffer = new byte[4096];
                for (int message = 0; ; message++)
                {
                    await socket.ReceiveAsync(buffer, CancellationToken.None);
                    if (message == 0)
                    {
                        // Longer than the agent's 10 s ticket wait, so the constructor gives up
                        // before this reply arrives.
                        await Task.Delay(10500);
                        await socket.SendAsync(Encoding.UTF8.GetBytes("""{"gatewaySTATickets":"g","srserverSTATickets":"s","srserverSTATicketsTimeStamp":"1","staTicketstLifetime":120}"""), WebSocketMessageType.Text, true, CancellationToken.None);
                        lateReplySent.Set();
                    }
                    else if (message == 1)
                    {
                        await socket.SendAsync(Encoding.UTF8.GetBytes("""{"ResultCode":0,"TransferredMsgNum":1}"""), WebSocketMessageType.Text, true, CancellationToken.None);
                    }
                }
            });

            var sender = new DataTransfer(new Uri($"ws://127.0.0.1:{port}/"), C2S_StoreReachabilityMode.Internal, "", 0, Yove.Proxy.ProxyType.Socks5, "ngs", "sr", "", "", 120, C2S_StoreType.OnPremise);
            Assert.True(sender.WSInitStatus);
            // Still the value passed in, not the late reply's "s", so the late tickets were not
            // applied.
            Assert.Equal("sr", sender.SrSta);
            // Waits until the late reply has gone out, then gives it 300 ms to arrive. It must be
            // pending when SendData runs.
            lateReplySent.Wait(5000);
            Thread.Sleep(300);

            // The reply to the first data message, not the stale ticket reply, must give 0.
            Assert.Equal(0, sender.SendData(OneChunk(Guid.NewGuid())).ResultCode);
            // The second data message gets no reply at all, which gives -1.
            Assert.Equal(-1, sender.SendData(OneChunk(Guid.NewGuid())).ResultCode);
            sender.Dispose();
        }
    }
}
