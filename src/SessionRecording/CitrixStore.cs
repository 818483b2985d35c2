using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text;
using Google.Protobuf;
using Newtonsoft.Json;
using SessionRecording.Messages;
using SessionRecording.Utils;
using SessionRecordingAgent.Utils;

namespace SessionRecording
{
    /// <summary>
    /// One store the client reported: its addresses and tokens, its recording policy, the graphics
    /// engines and connections recording for it, and the queue of data uploaded to its server.
    /// </summary>
    public class CitrixStore
    {
        /// <summary>
        /// Ticket lifetime in seconds assumed for the first WebSocket connection, until the server
        /// answers with its own.
        /// </summary>
        private const int FirstStaTicketLifetime = 120;

        /// <summary>
        /// How long Dispose waits for queued data to be sent.
        /// </summary>
        private const int DisposeDrainTimeoutMs = 5000;

        public string StoreUrl { get; set; } = "";
        public C2S_StoreType StoreType { get; set; }
        public C2S_StoreReachabilityMode NetworkType { get; set; }
        public string GatewayUrl { get; set; } = "";
        public string NgsHost { get; set; } = "";
        public int NgsPort { get; set; }
        public string SRWSServerAddress { get; set; } = "";
        public string SRPolicyAddress { get; set; } = "";
        public string SRServerAddress { get; set; } = "";
        public List<SrCloudEndpoint> SrCloudEndpoints { get; set; } = new List<SrCloudEndpoint>();
        public string CustomerId { get; set; } = "";
        public string CWA_NSC_AAAC { get; set; } = "";
        public string CWA_DSAuth_2ndToken { get; set; } = "";
        public int SessionID { get; set; }
        public string UserName { get; set; } = "";

        /// <summary>
        /// True while the client reports this store.
        /// </summary>
        public bool CWAActived { get; set; }

        public RequestRecordPolicyResult EndPointPolicy { get; set; } = new RequestRecordPolicyResult
        {
            returnCode = ReturnCode.Failure,
            retPolicy = new EndPointRecordPolicyResult()
        };

        /// <summary>
        /// Process names the engine records, from the policy's TargetAppList.
        /// </summary>
        public List<string> TargetRecordingAppList { get; set; } = new List<string>();

        public List<string> CEBWindowHandlers { get; set; } = new List<string>();

        /// <summary>
        /// Engine pid to the Guid of the recording file it starts with.
        /// </summary>
        public ConcurrentDictionary<int, Guid> PidAndGuidMapDic { get; } = new ConcurrentDictionary<int, Guid>();

        /// <summary>
        /// Registration Guid to the engine connection.
        /// </summary>
        public ConcurrentDictionary<Guid, TcpClientWrapper> ClientsInStore { get; } = new ConcurrentDictionary<Guid, TcpClientWrapper>();

        /// <summary>
        /// Session id to the pid of the engine started in it.
        /// </summary>
        public ConcurrentDictionary<int, int> SessionAndSRGEngineMapDic { get; } = new ConcurrentDictionary<int, int>();

        public DataTransfer? DataSender { get; set; }

        private readonly ConcurrentQueue<byte[]> m_dataQue = new ConcurrentQueue<byte[]>();
        private readonly SemaphoreSlim m_dataQueSignal = new SemaphoreSlim(0);
        private readonly CancellationTokenSource m_sendLoopCts = new CancellationTokenSource();
        private readonly object m_sendLoopLock = new object();
        private Task? m_sendLoop;

        /// <summary>
        /// One analytics event, traced as JSON by logEvent. EventValue 0 starts a file, 1 ends it.
        /// </summary>
        public class SrAnalyticsConf
        {
            public string AppName { get; set; } = "";
            public string EntireScreen { get; set; } = "";
            public string FileID { get; set; } = "";
            public int EventValue { get; set; }
            public string Duration { get; set; } = "";
            public string FileSize { get; set; } = "";
        }

        public void logEvent(SrAnalyticsConf analyticsEvent)
        {
            Log.TraceInformation("SR analytics event: " + JsonConvert.SerializeObject(analyticsEvent));
        }

        /// <summary>
        /// Asks the policy endpoint whether this user is recorded. Success with ShouldRecord sets
        /// the target list and starts the engine; a 401 asks the client for fresh store
        /// information. Failures are traced and leave returnCode at Failure.
        /// </summary>
        public void QueryPolicy()
        {
            string policyUrl = StoreType == C2S_StoreType.Cloud ? SrCloudEndpoints?.FirstOrDefault()?.Url : SRPolicyAddress;
            Log.TraceInformation($"QueryPolicy for {StoreUrl} from {policyUrl}");
            try
            {
                using var client = new HttpClient(new HttpClientHandler { UseCookies = false });
                var request = new HttpRequestMessage(HttpMethod.Post, policyUrl);
                request.Headers.TryAddWithoutValidation("Authorization", CWA_DSAuth_2ndToken);
                request.Headers.TryAddWithoutValidation("Cookie", "NSC_AAAC=" + CWA_NSC_AAAC);
                request.Content = new StringContent(JsonConvert.SerializeObject(new { UserName, CustomerId }), Encoding.UTF8, "application/json");

                var response = client.Send(request);
                if (response.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    string body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    Log.TraceInformation("QueryPolicy response: " + body);
                    EndPointPolicy = JsonConvert.DeserializeObject<RequestRecordPolicyResult>(body)!;
                    if (EndPointPolicy.returnCode == ReturnCode.Success && EndPointPolicy.retPolicy.ShouldRecord)
                    {
                        TargetRecordingAppList = (EndPointPolicy.retPolicy.TargetAppList ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries).ToList();
                        StartSRGraphicsEngine();
                    }
                    return;
                }

                Log.TraceInformation($"QueryPolicy failed with HTTP {(int)response.StatusCode}");
                EndPointPolicy.returnCode = ReturnCode.Failure;
                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    SRAgentService.CWA_Communicator.SendGetStoreInformation_SR2CWA(StoreUrl);
                }
            }
            catch (Exception ex)
            {
                Log.TraceInformation("QueryPolicy exception: " + ex.ToString());
                EndPointPolicy = new RequestRecordPolicyResult { returnCode = ReturnCode.Failure, retPolicy = new EndPointRecordPolicyResult() };
            }
        }

        /// <summary>
        /// Starts the graphics engine in the user's session, once per session, and registers its
        /// pid so that its connection to the local socket server finds this store.
        /// </summary>
        private void StartSRGraphicsEngine()
        {
            try
            {
                string? enginePath = RegistryConfiguration.EpAgent.SRGraphicsEnginePath;
                if (SessionAndSRGEngineMapDic.ContainsKey(SessionID) || string.IsNullOrEmpty(enginePath))
                {
                    Log.TraceInformation($"No graphics engine started for session {SessionID}, engine path: {enginePath}");
                    return;
                }

                if (!Utils.TerminalServicesProxy.WTSQueryUserToken((uint)SessionID, out IntPtr userToken))
                {
                    Log.TraceError($"WTSQueryUserToken for session {SessionID} failed: {Marshal.GetLastWin32Error()}");
                    return;
                }

                try
                {
                    var startupInfo = new NativeApis.STARTUPINFO { lpDesktop = @"winsta0\default" };
                    startupInfo.cb = Marshal.SizeOf(startupInfo);
                    if (!NativeApis.CreateProcessAsUser(userToken, enginePath, null, IntPtr.Zero, IntPtr.Zero, false, 0, IntPtr.Zero, Path.GetDirectoryName(enginePath), ref startupInfo, out var processInfo))
                    {
                        Log.TraceError($"CreateProcessAsUser {enginePath} failed: {Marshal.GetLastWin32Error()}");
                        return;
                    }
                    NativeApis.CloseHandle(processInfo.hThread);
                    NativeApis.CloseHandle(processInfo.hProcess);

                    int pid = processInfo.dwProcessId;
                    PidAndGuidMapDic[pid] = Guid.NewGuid();
                    SessionAndSRGEngineMapDic[SessionID] = pid;
                    SRAgentService.StoreHolder.TryAddStoreToClientPidMap(pid, this);
                    Log.TraceInformation($"Graphics engine {pid} started in session {SessionID}");
                }
                finally
                {
                    NativeApis.CloseHandle(userToken);
                }
            }
            catch (Exception ex)
            {
                Log.TraceError("StartSRGraphicsEngine exception: " + ex.ToString());
            }
        }

        /// <summary>
        /// Builds the data sender for the policy's transfer protocol unless one exists. A WebSocket
        /// sender that could not connect is dropped, so the next call tries again.
        /// </summary>
        public void CreateDataTransferIfNeed()
        {
            if (DataSender != null)
            {
                return;
            }

            try
            {
                var policy = EndPointPolicy.retPolicy;
                bool isCloud = StoreType == C2S_StoreType.Cloud;
                if (string.Equals(policy.TransferProtocol, "WebSocket", StringComparison.OrdinalIgnoreCase))
                {
                    string wsAddress = isCloud ? UriHelper.BuildWebSocketUrl(policy.ServerBaseURL) : SRWSServerAddress;
                    string ngsHost = NgsHost;
                    int ngsPort = NgsPort;
                    if (isCloud && !string.IsNullOrEmpty(policy.GatewayUrl))
                    {
                        var gatewayUri = new Uri(policy.GatewayUrl);
                        ngsHost = gatewayUri.DnsSafeHost;
                        ngsPort = gatewayUri.Port;
                    }

                    var sender = new DataTransfer(new Uri(wsAddress), NetworkType, ngsHost, ngsPort, Yove.Proxy.ProxyType.Socks5,
                        CWA_NSC_AAAC, CWA_DSAuth_2ndToken, "", policy.ServerCertThumbprint, FirstStaTicketLifetime, StoreType);
                    if (!sender.WSInitStatus)
                    {
                        Log.TraceInformation("WebSocket data sender to " + wsAddress + " could not connect");
                        sender.Dispose();
                        return;
                    }
                    DataSender = sender;
                }
                else
                {
                    string httpAddress = isCloud ? policy.ServerBaseURL.TrimEnd('/') + "/SREndpointDataApiServiceDsAuth/api/mqdata" : SRServerAddress;
                    DataSender = new DataTransfer(new Uri(httpAddress), CWA_DSAuth_2ndToken, NetworkType, CWA_NSC_AAAC);
                }
            }
            catch (Exception ex)
            {
                Log.TraceError("CreateDataTransferIfNeed exception: " + ex.ToString());
            }
        }

        /// <summary>
        /// Queues one serialized MetaDatasType; the store's send loop uploads the queue in order.
        /// </summary>
        public void AddDataToStoreQue(byte[] data)
        {
            m_dataQue.Enqueue(data);
            lock (m_sendLoopLock)
            {
                m_sendLoop ??= Task.Run(() => SendLoop(m_sendLoopCts.Token));
            }
            m_dataQueSignal.Release();
        }

        /// <summary>
        /// An item leaves the queue only once the server took it (ResultCode 0). A 401 (-5) drops
        /// the sender and asks the client for fresh store information; every failure waits a second
        /// and sends the same item again.
        /// </summary>
        private async Task SendLoop(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    if (!m_dataQue.TryPeek(out byte[]? data))
                    {
                        await m_dataQueSignal.WaitAsync(token);
                        continue;
                    }

                    CreateDataTransferIfNeed();
                    DataTransferResult? result = DataSender?.SendData(data);
                    if (result != null && result.ResultCode == 0)
                    {
                        m_dataQue.TryDequeue(out _);
                        continue;
                    }

                    Log.TraceInformation($"Send data for {StoreUrl} failed, result: {result?.ResultCode}");
                    if (result != null && result.ResultCode == -5)
                    {
                        DataSender?.Dispose();
                        DataSender = null;
                        SRAgentService.CWA_Communicator.SendGetStoreInformation_SR2CWA(StoreUrl);
                    }
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    Log.TraceInformation("Send data exception: " + ex.ToString());
                }

                try
                {
                    await Task.Delay(1000, token);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Ends every open recording file with end metadata and stops its engine, then gives the
        /// queue a few seconds to drain before the send loop and the sender are stopped.
        /// </summary>
        public void Dispose()
        {
            foreach (var client in ClientsInStore.Values)
            {
                try
                {
                    if (client.m_Guid == Guid.Empty)
                    {
                        continue;
                    }

                    byte[] endMetaData = new EndMetadata().SerializeToSoap(DateTime.Now.Ticks, DateTime.UtcNow.Ticks).ToArray();
                    var metaToSend = new MetaDatasType();
                    metaToSend.MetaDatas.Add(new MetaDataWrapper
                    {
                        ClientGuid = client.m_Guid.ToString(),
                        MsgType = MsgType.Endmetadata,
                        CurTimeInMS = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - client.m_captureStartTime,
                        MetadataOffset = client.m_fileOffset,
                        MetadataVer = 0,
                        MetadataBufs = ByteString.CopyFrom(endMetaData),
                        MsgLen = endMetaData.Length
                    });
                    AddDataToStoreQue(metaToSend.ToByteArray());
                    client.StopGatherData();
                }
                catch (Exception ex)
                {
                    Log.TraceInformation("Send end metadata exception: " + ex.ToString());
                }
            }

            var drainTimer = System.Diagnostics.Stopwatch.StartNew();
            while (!m_dataQue.IsEmpty && drainTimer.ElapsedMilliseconds < DisposeDrainTimeoutMs)
            {
                Thread.Sleep(100);
            }

            m_sendLoopCts.Cancel();
            ConcurrentQueueExtensions.Clear(m_dataQue);
            DataSender?.Dispose();
            DataSender = null;
            Log.TraceInformation($"Store {StoreUrl} disposed");
        }
    }
}
