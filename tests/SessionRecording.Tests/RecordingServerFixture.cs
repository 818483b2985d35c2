using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SrServer;

namespace SessionRecording.Tests
{
    /// <summary>
    /// The stand-in recording server and its gateway on free loopback ports, with a policy file the
    /// tests rewrite and an output folder holding one file per recording Guid.
    /// </summary>
    public sealed class RecordingServerFixture : IDisposable
    {
        /// <summary>
        /// Store information must carry this token for the policy query to succeed; other tokens
        /// get a failed policy.
        /// </summary>
        public const string Token = "accepted-token";
        /// <summary>
        /// The gateway accepts a store's connection only with this cookie.
        /// </summary>
        public const string GatewayCookie = "gateway-cookie";

        public int Port { get; }
        public int GatewayPort { get; } = FreePort();
        public string Folder { get; } = Directory.CreateTempSubdirectory("srserver-").FullName;
        public string PolicyFile => Path.Combine(Folder, "policy.json");
        public string OutputFolder => Path.Combine(Folder, "out");
        public string PolicyUrl => $"http://127.0.0.1:{Port}/SRPolicy/policy";
        public string DataUrl => $"http://127.0.0.1:{Port}/SREndpointDataApiServiceDsAuth/api/mqdata";
        public string GatewayUrl => $"https://127.0.0.1:{GatewayPort}/";
        public X509Certificate2 GatewayCertificate => _server.Gateway!.Certificate;

        private readonly RecordingServer _server;

        public RecordingServerFixture()
        {
            // Port is chosen before the first WritePolicy because the policy's ServerBaseURL
            // embeds it, and a policy file exists before the server starts.
            Port = FreePort();
            WritePolicy("HTTP", 0, 0);
            _server = new RecordingServer(Port, PolicyFile, Token, OutputFolder, GatewayPort, GatewayCookie);
            _server.Start();
        }

        /// <summary>
        /// Each call overwrites the file, so tests call it before adding a store and the next
        /// policy query sees the new protocol and rollover values.
        /// </summary>
        public void WritePolicy(string transferProtocol, int rolloverFileSizeInMB, int rolloverTimeInHours)
        {
            var policy = new EndPointRecordPolicyResult
            {
                ShouldRecord = true,
                TargetAppList = "notepad.exe;calc.exe",
                TransferProtocol = transferProtocol,
                RolloverFileSizeInMB = rolloverFileSizeInMB,
                RolloverTimeInHours = rolloverTimeInHours,
                ServerBaseURL = $"http://127.0.0.1:{Port}",
            };
            File.WriteAllText(PolicyFile, JsonConvert.SerializeObject(policy));
        }

        /// <summary>
        /// Waits until the recording file for guid has at least length bytes.
        /// </summary>
        public byte[] WaitForFile(Guid guid, int length)
        {
            string file = Path.Combine(OutputFolder, guid.ToString());
            // After 15 seconds this returns whatever is there, or an empty array when no file
            // exists, so a timeout fails the caller's assertion instead of throwing.
            var deadline = DateTime.UtcNow.AddSeconds(15);
            while (DateTime.UtcNow < deadline)
            {
                if (File.Exists(file) && new FileInfo(file).Length >= length)
                {
                    // The file may still be growing past the requested length; the short pause
                    // lets trailing writes land before reading.
                    Thread.Sleep(100);
                    return File.ReadAllBytes(file);
                }
                Thread.Sleep(50);
            }
            return File.Exists(file) ? File.ReadAllBytes(file) : Array.Empty<byte>();
        }

        /// <summary>
        /// Binding port 0 lets the OS pick an unused port; the listener is stopped so the server
        /// can bind it.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            // The server is disposed first because it writes into Folder; the recursive delete
            // removes the policy and every recording.
            _server.Dispose();
            Directory.Delete(Folder, true);
        }
    }

    /// <summary>
    /// The test's side of one graphics engine connection: a TcpClientWrapper on an accepted
    /// loopback socket, registered in the store as ConcurrentSocketServer does after its pid
    /// lookup.
    /// </summary>
    public sealed class FakeEngine : IDisposable
    {
        public Guid Guid { get; } = Guid.NewGuid();
        public TcpClientWrapper Wrapper { get; }
        private readonly TcpClient _engine = new TcpClient();
        private readonly NetworkStream _stream;

        public FakeEngine(CitrixStore store)
        {
            // The listener only produces a connected pair: the test keeps the client end, and the
            // accepted end goes to the wrapper.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            _engine.Connect((IPEndPoint)listener.LocalEndpoint);
            var accepted = listener.AcceptTcpClient();
            listener.Stop();
            _stream = _engine.GetStream();
            // Ten seconds lets ReadCommand fail instead of hanging when the agent sends nothing.
            _stream.ReadTimeout = 10000;

            int pid = Environment.ProcessId;
            // The wrapper is given this process's pid, so the pid must map to this Guid.
            store.PidAndGuidMapDic[pid] = Guid;
            Wrapper = new TcpClientWrapper(accepted, Guid, pid, store);
            store.ClientsInStore.TryAdd(Guid, Wrapper);
            // The handler runs for the life of the connection and is not awaited.
            _ = Wrapper.HandleClientAsync();
        }

        /// <summary>
        /// Layout is a 4-byte type, a 4-byte body length, then the UTF-8 body, in BitConverter's
        /// machine byte order. On little-endian, type 0 with "{}" gives 00 00 00 00 02 00 00 00 7B
        /// 7D.
        /// </summary>
        public static byte[] Frame(int type, string json)
        {
            byte[] body = Encoding.UTF8.GetBytes(json);
            return BitConverter.GetBytes(type).Concat(BitConverter.GetBytes(body.Length)).Concat(body).ToArray();
        }

        public static string Data(int dataType, long curTimeInMS, byte[] data)
        {
            return JsonConvert.SerializeObject(new { DataType = dataType, curTimeInMS, data = Convert.ToBase64String(data) });
        }

        public void Send(byte[] bytes)
        {
            _stream.Write(bytes);
        }

        public void SendData(int dataType, long curTimeInMS, byte[] data)
        {
            // Frame type 0 carries recording data.
            Send(Frame(0, Data(dataType, curTimeInMS, data)));
        }

        /// <summary>
        /// Reads one command frame the agent sent.
        /// </summary>
        public JObject ReadCommand()
        {
            // Only the length at offset 4 is used; the type in the first four bytes is skipped.
            byte[] header = ReadExactly(8);
            return JObject.Parse(Encoding.UTF8.GetString(ReadExactly(BitConverter.ToInt32(header, 4))));
        }

        /// <summary>
        /// True when the agent closed the connection before sending anything more.
        /// </summary>
        public bool IsClosedByAgent(int timeoutMs)
        {
            // The new timeout also applies to every later read on this stream.
            _stream.ReadTimeout = timeoutMs;
            try
            {
                // Zero bytes means the agent closed the connection; a timeout throws IOException
                // and a received byte returns 1, and both count as still open.
                return _stream.Read(new byte[1]) == 0;
            }
            catch (IOException)
            {
                return false;
            }
        }

        public bool HasPendingCommand()
        {
            // The fixed 300 ms gives the agent time to write; DataAvailable only reports bytes
            // already buffered.
            Thread.Sleep(300);
            return _stream.DataAvailable;
        }

        private byte[] ReadExactly(int length)
        {
            byte[] buffer = new byte[length];
            _stream.ReadExactly(buffer);
            return buffer;
        }

        public void Dispose()
        {
            // This closes only the test's end; the accepted socket belongs to the wrapper.
            _engine.Dispose();
        }
    }
}
