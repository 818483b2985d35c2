// Stand-in for the recording server: serves the policy, takes HTTP and WebSocket uploads of
// recording chunks, writes each chunk into <out>/<ClientGuid> at its offset, and issues tickets.
// Given a gateway port, it also starts the stand-in gateway (Gateway.cs) in front of itself.
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using Google.Protobuf;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SessionRecording;

namespace SrServer;

public sealed class RecordingServer : IDisposable
{
    private const int TicketLifetimeSeconds = 120;

    private readonly int _port;
    private readonly string _policyFile;
    private readonly string _token;
    private readonly string _outputFolder;
    private readonly HttpListener _listener = new();
    private readonly ConcurrentDictionary<string, bool> _issuedTickets = new();
    private readonly ConcurrentDictionary<string, bool> _issuedGatewayTickets = new();
    private readonly object _writeLock = new();

    /// <summary>The stand-in gateway, when a gateway port was given.</summary>
    public Gateway? Gateway { get; }

    public RecordingServer(int port, string policyFile, string token, string outputFolder, int gatewayPort = 0, string gatewayCookie = "")
    {
        _port = port;
        _policyFile = policyFile;
        _token = token;
        _outputFolder = outputFolder;
        // Any host name: the gateway forwards requests that name the server as clients know it.
        _listener.Prefixes.Add($"http://+:{port}/");
        if (gatewayPort > 0)
            Gateway = new Gateway(gatewayPort, gatewayCookie, _issuedGatewayTickets.ContainsKey);
    }

    public void Start()
    {
        Directory.CreateDirectory(_outputFolder);
        _listener.Start();
        _ = Task.Run(AcceptLoop);
        Gateway?.Start();
    }

    public void Dispose()
    {
        Gateway?.Dispose();
        if (_listener.IsListening)
            _listener.Stop();
        _listener.Close();
    }

    private async Task AcceptLoop()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; } // listener stopped
            _ = Task.Run(() => Handle(context));
        }
    }

    private async Task Handle(HttpListenerContext context)
    {
        try
        {
            var request = context.Request;
            string? auth = request.Headers["Authorization"];
            if (auth == null || (auth != _token && !_issuedTickets.ContainsKey(auth)))
            {
                Reply(context, 401, "unauthorized", "text/plain");
                return;
            }
            string path = request.Url!.AbsolutePath.TrimEnd('/');
            bool isPost = request.HttpMethod == "POST";
            if (isPost && path.EndsWith("policy", StringComparison.OrdinalIgnoreCase))
            {
                var policy = JObject.Parse(File.ReadAllText(_policyFile));
                var body = new JObject { ["returnCode"] = "Success", ["retPolicy"] = policy };
                Reply(context, 200, body.ToString(Formatting.None), "application/json");
            }
            else if (request.IsWebSocketRequest)
            {
                var wsContext = await context.AcceptWebSocketAsync(null);
                await RunWebSocket(wsContext.WebSocket);
            }
            else if (isPost)
            {
                MetaDatasType datas;
                try { datas = MetaDatasType.Parser.ParseFrom(request.InputStream); }
                catch (InvalidProtocolBufferException)
                {
                    Reply(context, 400, "bad protobuf body", "text/plain");
                    return;
                }
                Reply(context, 200, Store(datas), "application/json");
            }
            else
            {
                Reply(context, 404, "not found", "text/plain");
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"request failed: {ex}");
            try { context.Response.Abort(); } catch (Exception) { }
        }
    }

    private async Task RunWebSocket(WebSocket socket)
    {
        var buffer = new byte[64 * 1024];
        while (socket.State == WebSocketState.Open)
        {
            using var message = new MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                    return;
                }
                message.Write(buffer, 0, result.Count);
            } while (!result.EndOfMessage);

            if (result.MessageType != WebSocketMessageType.Binary)
                continue;
            var wrapper = WsMSGWrapper.Parser.ParseFrom(message.ToArray());
            string? answer = null;
            if (wrapper.MsType == WsMsgType.CmdType && wrapper.CtlCmdDatas?.CtlType == CtlCmdType.QuerySta)
                answer = IssueTickets();
            else if (wrapper.MsType == WsMsgType.DataType)
                answer = Store(wrapper.WsMSGDataBufs ?? new MetaDatasType());
            if (answer != null)
                await socket.SendAsync(Encoding.UTF8.GetBytes(answer), WebSocketMessageType.Text, true, CancellationToken.None);
        }
    }

    private string IssueTickets()
    {
        string srTicket = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        _issuedTickets[srTicket] = true;
        string gatewayTicket = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        _issuedGatewayTickets[gatewayTicket] = true;
        var body = new JObject
        {
            ["gatewaySTATickets"] = gatewayTicket,
            ["srserverSTATickets"] = srTicket,
            ["srserverSTATicketsTimeStamp"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(),
            ["STAServerAddress"] = $"127.0.0.1:{_port}",
            ["staTicketstLifetime"] = TicketLifetimeSeconds,
        };
        return body.ToString(Formatting.None);
    }

    private string Store(MetaDatasType datas)
    {
        lock (_writeLock)
        {
            foreach (var chunk in datas.MetaDatas)
            {
                string file = Path.Combine(_outputFolder, Path.GetFileName(chunk.ClientGuid));
                using var stream = new FileStream(file, FileMode.OpenOrCreate, FileAccess.Write);
                stream.Seek(chunk.MetadataOffset, SeekOrigin.Begin);
                chunk.MetadataBufs.WriteTo(stream);
            }
        }
        return new JObject { ["ResultCode"] = 0, ["TransferredMsgNum"] = datas.MetaDatas.Count }.ToString(Formatting.None);
    }

    private static void Reply(HttpListenerContext context, int status, string body, string contentType)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(body);
        context.Response.StatusCode = status;
        context.Response.ContentType = contentType;
        context.Response.ContentLength64 = bytes.Length;
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
    }
}
