/*
 * Sends session-recording payloads to a server over one of two channels, chosen by the constructor
 * used. One is a blocking HTTP POST that carries a cookie and an authorization header. The other
 * is a datagram WebSocket connection, tunnelled through a SOCKS5 gateway when the store is
 * external. Both paths turn the server's JSON reply into a DataTransferResult, and failures become
 * negative result codes. On the WebSocket path, WS2SendData runs one request/response at a time,
 * waiting on two events that DatagramClient_DatagramReceived sets after it fills the shared
 * receive buffer. Connection tickets live in properties: a timer refreshes them with a query over
 * the same connection, and a reconnect reuses the newest ones.
 */
using Citrix.Diagnostics.Tracing;
using Citrix.Networking.WebSocket;
using Citrix.Networking.WebSocket.Core;
using Citrix.Networking.WebSocket.Datagram;
using Google.Protobuf;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection.Metadata;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Sources;
using Yove.Proxy;

using SessionRecording.Messages;
using System.Runtime.Intrinsics.Arm;
using SessionRecording.Logging;
using System.Net.Http.Headers;
using SessionRecordingAgent.Utils;
using SessionRecordingAgent;




namespace SessionRecording
{
    /// <summary>
    /// Reply shape parsed from the server's JSON; negative ResultCode values are also set locally
    /// for transport failures.
    /// </summary>
    public class DataTransferResult
    {
        /// <summary>
        /// Either the server's code or a local negative: -3, -5 and -6 on HTTP, -1 and -4 on
        /// WebSocket.
        /// </summary>
        public int ResultCode { get; set; }

        /// <summary>
        /// Count reported by the server; stays 0 when the result is built locally.
        /// </summary>
        public int TransferredMsgNum { get; set; }

        public DataTransferResult()
        {
        }
    }

    public class DataTransfer
    {
        /// <summary>
        /// Only the HTTP constructor creates it; the WebSocket constructor leaves it null, which
        /// Dispose checks for.
        /// </summary>
        private HttpClient m_sender;

        /// <summary>
        /// Decides whether the X-Citrix-SR header is sent, whether the ticket query asks for both
        /// tickets or only the recording server's, and whether InitWs2 tunnels through the gateway
        /// proxy.
        /// </summary>
        private C2S_StoreReachabilityMode m_dtReachabilityMode;

        /// <summary>
        /// Created by InitWs2, replaced on each reinit, and stopped after any exception in
        /// SendDataByWS.
        /// </summary>
        System.Timers.Timer m_QuerySTAtimer;

        public System.Uri ServerUrl { get; set; }

        public System.Uri WSServerUrl { get; set; }

        public string AuthHeaderValue { get; set; }

        public string NgsHost { get; set; }

        public int NgsPort { get; set; }

        public Yove.Proxy.ProxyType SockType { get; set; }

        public string NgsSta { get; set; }

        public string SrSta { get; set; }

        /// <summary>
        /// Sent as SRSTATimeStamp on connect and in each ticket query; parseSTATicket replaces it
        /// with the server's value.
        /// </summary>
        public string SrStaTimeStamp { get; set; }

        /// <summary>
        /// Ticket lifetime in seconds; InitWs2 derives the refresh period from it.
        /// </summary>
        public int StaTicketstLifetime { get; set; }

        public DataTransfer(System.Uri serverUrl, string secondAuthInfo, C2S_StoreReachabilityMode NetworkType, string CWA_NSC_AAAC)
        {
            Trace.TraceInformation("DataTransfer serverUrl");
            TransferMethod = 0;
            ServerUrl = serverUrl;
            AuthHeaderValue = secondAuthInfo;
            m_dtReachabilityMode = NetworkType;

            CookieContainer cookies = new CookieContainer();

            // The cookie is bound to scheme plus host; BaseAddress keeps the URL's own port.
            string urlBase = ServerUrl.Scheme + "://" + ServerUrl.Host;
            cookies.Add(new Uri(urlBase), new Cookie("NSC_AAAC", CWA_NSC_AAAC));
            var handler = new HttpClientHandler() { CookieContainer = cookies };
            m_sender = new HttpClient(handler);
            m_sender.BaseAddress = new Uri(ServerUrl.GetLeftPart(UriPartial.Authority));

        }

        /// <summary>
        /// Blocks the caller until the response is read. A success status whose body fails to parse
        /// gives -6, a 401 gives -5, and every other outcome keeps -3. An empty or null body on
        /// success also returns -3.
        /// </summary>
        private DataTransferResult SendDataByHttp(byte[] datas)
        {
            Trace.TraceInformation($"SendDataByHttp.SendData data size:{datas.Length}");
            DataTransferResult transferResult = new DataTransferResult();
            transferResult.ResultCode = -3;

            var bytesToSend = new ByteArrayContent(datas);

            var request = new HttpRequestMessage(HttpMethod.Post, ServerUrl.PathAndQuery);
            
            request.Headers.Add("Authorization", AuthHeaderValue);

            // Internal stores send only the Authorization header.
            if (m_dtReachabilityMode == C2S_StoreReachabilityMode.External)
            {
                request.Headers.Add("X-Citrix-SR", "1");
            }
            request.Content = bytesToSend;

            // Blocks on the async send; connection errors and timeouts throw out of this method,
            // since nothing here catches them.
            var response = m_sender.SendAsync(request).GetAwaiter().GetResult();
            
            HttpStatusCode httpCode = response.StatusCode;
            if (response.IsSuccessStatusCode)
            {
                var responseContent = response.Content?.ReadAsStringAsync().GetAwaiter().GetResult();
                if (responseContent != null)
                {
                    Trace.TraceInformation("SendData response:{0}", responseContent);
                    try
                    {
                        var ret = JsonConvert.DeserializeObject<DataTransferResult>(responseContent);
                        return ret ?? transferResult;
                    }
                    catch
                    {
                        Trace.TraceInformation("SendData DeserializeObject got a exception! responseContent:" + responseContent);
                        transferResult.ResultCode = -6;
                    }
                }
            }
            else if (httpCode == HttpStatusCode.Unauthorized)
            {
                transferResult.ResultCode = -5;
            }
            
            return transferResult;

        }

        /// <summary>
        /// True only when the constructor's InitWs2 returned 0; a later reconnect in SendDataByWS
        /// does not update it, and Dispose clears it.
        /// </summary>
        public bool WSInitStatus { get; set; }

        /// <summary>
        /// Overwrites all four ticket properties at once. A later reconnect in SendDataByWS reuses
        /// these values, so the newest tickets are the ones used. A reply that never came (all
        /// zeros) keeps the tickets as they were.
        /// </summary>
        private void parseSTATicket(byte[] bytes)
        {
            var staTicketsJson = Encoding.UTF8.GetString(bytes);

            if (JsonConvert.DeserializeObject<staTickets?>(staTicketsJson) is not staTickets staTicket)
            {
                Trace.TraceInformation("parseSTATicket got no tickets, keeping the current ones");
                return;
            }

            NgsSta = staTicket.gatewaySTATickets;
            SrSta = staTicket.srserverSTATickets;
            SrStaTimeStamp = staTicket.srserverSTATicketsTimeStamp;
            StaTicketstLifetime = staTicket.staTicketstLifetime;
        }

        private byte[] BuildQuerySTABuf(string srStaTimeStamp)
        {
            // Clearing the send-since-last-query flag makes the timer skip its next tick unless
            // SendDataByWS runs before it.
            m_IsSndDataBeforeTimerTrigger = false;
            WsMSGWrapper webSocketMsg = new WsMSGWrapper();

            webSocketMsg.CtlCmdDatas = new CtlCmdTypes();
            webSocketMsg.CtlCmdDatas.QuerySta = new QuerySTACmd();

            webSocketMsg.CtlCmdDatas.CtlType = CtlCmdType.QuerySta;
            webSocketMsg.CtlCmdDatas.QuerySta.Type = QuerySTAType.BothSrandNgs;

            webSocketMsg.CtlCmdDatas.QuerySta.SrserverSTATimeStamp = srStaTimeStamp;

            if (m_dtReachabilityMode == C2S_StoreReachabilityMode.Internal)
            {
                webSocketMsg.CtlCmdDatas.QuerySta.Type = QuerySTAType.OnlySr; //MS on prem only need sr sta in internal network
            }                            

            // The length field holds only the control command's serialized size, not the size of
            // the whole wrapper.
            webSocketMsg.WsMsgLen = webSocketMsg.CtlCmdDatas.CalculateSize();
            webSocketMsg.MsType = WsMsgType.CmdType;

            return webSocketMsg.ToByteArray();
        }

        /*Preview datagram client*/
        public Citrix.Networking.WebSocket.Datagram.DatagramClient m_senderWS2 = null;

        public Citrix.Networking.WebSocket.Datagram.DatagramConnection m_ws2Connect;

        /// <summary>
        /// Send gate. It starts signalled, so the first exchange sends at once, and
        /// DatagramClient_DatagramReceived sets it again on each reply. Because it auto-resets,
        /// each signal admits one waiter.
        /// </summary>
        private EventWaitHandle m_ws2SndEvt = new EventWaitHandle(true, EventResetMode.AutoReset);
        /// <summary>
        /// Set only after the reply bytes are copied, so a waiter that wakes sees the whole
        /// payload.
        /// </summary>
        private EventWaitHandle m_ws2RcvEvt = new EventWaitHandle(false, EventResetMode.AutoReset);

        /// <summary>
        /// Shared reply buffer; CopyToReceiveBuffer enlarges it for larger payloads and never
        /// shrinks it.
        /// </summary>
        private byte[] m_ws2Buf = new byte[4096];
        /// <summary>
        /// A server certificate whose Thumbprint string equals this value is accepted even with
        /// chain or name errors. Thumbprint is uppercase hex and the comparison is case-sensitive,
        /// so only that form matches, and null matches nothing.
        /// </summary>
        private string m_tlsThumbprint;


        /// <summary>
        /// Set by SendDataByWS and cleared by BuildQuerySTABuf; the timer queries tickets only
        /// while it is true.
        /// </summary>
        private bool m_IsSndDataBeforeTimerTrigger;

        /// <summary>
        /// One request/response exchange at a time under the instance lock. The send waits at most
        /// 1 s for the gate and the reply at most 10 s. On timeout the cleared buffer is returned,
        /// so callers then parse zeros. The returned array is a copy taken under the lock, so the
        /// next exchange cannot change it.
        /// </summary>
        private byte[] WS2SendData(byte[] data)
        {
            Trace.TraceInformation("WS2SendData  data:{0}", data.Length);
            lock (this)
            {
                // Clears stale bytes and a late reply's signal from the previous exchange.
                Array.Clear(m_ws2Buf, 0, m_ws2Buf.Length);
                m_ws2RcvEvt.Reset();

                // The wait result is ignored: after 1 s without a reply signal, the send goes
                // ahead anyway.
                m_ws2SndEvt.WaitOne(1000);
                // On a disposed client the send is skipped, so the wait below runs its full 10 s
                // and the buffer comes back as zeros.
                if (m_ws2Connect != null && !m_senderWS2.IsDisposed)
                {
                    m_ws2Connect.Send(data);
                }

                m_ws2RcvEvt.WaitOne(10000);
                
                Trace.TraceInformation("WS2SendData  response received");
                return (byte[])m_ws2Buf.Clone();
            }
        }

        private void WsQuerySTA2(string srStaTimeStamp)
        {
            Trace.TraceInformation("WsQuerySTA2 ");

            byte[] byteToSend = BuildQuerySTABuf(srStaTimeStamp);
            // While the connection is down no query is sent, and the tickets keep their values.
            if (m_ws2Connect.IsConnected)
            {
                byte[] receivedData = WS2SendData(byteToSend);

                parseSTATicket(receivedData);

                Trace.TraceInformation("WsQuerySTA2 received SrStaTimeStamp:{0}, StaTicketstLifetime:{1} ", SrStaTimeStamp, StaTicketstLifetime);
            }

           

        }

        /// <summary>
        /// Runs action, then waits interval milliseconds, in an endless loop; the task ends only if
        /// action throws, which faults it.
        /// </summary>
        private static async Task WSQueryServerInfoPeriodic(int interval, Action action)
        {
            while (true)
            {
                action();
                await Task.Delay(interval);
            }
        }

        private void DatagramClient_DatagramReceived(object sender, DatagramConnectionEventArgs e)
        {
            // Reopens the send gate for the next exchange, which cannot start until the current
            // one, still holding the lock, returns.
            m_ws2SndEvt.Set();
            if (e.IsText)
            {

                string strText = e.GetText();
                Console.WriteLine("Received text of length {0}", strText.Length);
                // Text frames are stored as their UTF-8 bytes, so callers see the same byte form
                // as for binary frames.
                CopyToReceiveBuffer(Encoding.UTF8.GetBytes(strText));
                
            }
            else
            {
                byte[] blob = e.GetBlob();
                CopyToReceiveBuffer(blob);
                Console.WriteLine("Received blob of length {0}", blob.Length);
            }
            m_ws2RcvEvt.Set();
        }

        private void CopyToReceiveBuffer(byte[] payload)
        {
            // Example: a 5000-byte reply replaces the 4096-byte buffer with a 5000-byte one, and
            // later exchanges clear and reuse that size.
            if (payload.Length > m_ws2Buf.Length)
            {
                m_ws2Buf = new byte[payload.Length];
            }
            Buffer.BlockCopy(payload, 0, m_ws2Buf, 0, payload.Length);
        }

        private static Task DatagramClient_DisconnectedAsync(DatagramDisconnectedEventArgs e)
        {
            // Only logs; no reconnect starts here, so the next send that throws WebSocketException
            // is what reconnects.
            Console.WriteLine("DatagramClient_DisconnectedAsync");
            return Task.CompletedTask;
        }

        /// <summary>
        /// Set to 0 by the HTTP constructor and 1 by the WebSocket constructor; SendData treats any
        /// value other than 1 as HTTP.
        /// </summary>
        private int TransferMethod { get; set; }

        private DataTransferResult SendDataByWS(byte[] datas)
        {
            Trace.TraceInformation($"SendDataByWS========================= data size:{datas.Length}");
            
            DataTransferResult transferResult = new DataTransferResult();
            transferResult.ResultCode = -1;

            //assemble datas
            byte[] byteToSend = null;
            byte[] receivedData = null;

            // Records that data went out since the last ticket query, so the next timer tick
            // refreshes the tickets.
            m_IsSndDataBeforeTimerTrigger = true;

            WsMSGWrapper webSocketMsg = new WsMSGWrapper();
            // Holds the raw payload length, not the wrapper's.
            webSocketMsg.WsMsgLen = datas.Length;
            webSocketMsg.MsType = WsMsgType.DataType;
            // The payload must be a serialized MetaDatasType; this parse sits outside the try, so
            // a malformed payload throws to the caller.
            webSocketMsg.WsMSGDataBufs = MetaDatasType.Parser.ParseFrom(datas);

            byteToSend = webSocketMsg.ToByteArray();

            // Parsed back only to log the wrapped message's fields.
            WsMSGWrapper parsedMsg = WsMSGWrapper.Parser.ParseFrom(byteToSend);

            Trace.TraceInformation($"SendDataByWS deserialize data WsMsgLen:{parsedMsg.WsMsgLen} MsType:{parsedMsg.MsType} WsMSGDataBufs size:{parsedMsg.WsMSGDataBufs.MetaDatas.Count()}");

            try
            {
                receivedData = WS2SendData(byteToSend);
                Trace.TraceInformation("SendDataByWS================receivedData:{0}", Encoding.UTF8.GetString(receivedData));

                // A reply that timed out leaves zeros, which parse to null and keep -1.
                transferResult = JsonConvert.DeserializeObject<DataTransferResult>(Encoding.UTF8.GetString(receivedData)) ?? transferResult;
            }
            catch (System.Net.WebSockets.WebSocketException e)
            {
                Trace.TraceInformation("SendDataByWS e:{0}", e.ToString());
                m_senderWS2?.Dispose();
                m_QuerySTAtimer?.Stop();
                transferResult.ResultCode = -1;
                // Reconnects with the newest tickets. Even when the reconnect succeeds, -1 is
                // kept, so the caller still sees this send as failed.
                if (InitWs2(WSServerUrl, NgsHost, NgsPort, SockType, NgsSta, SrSta, SrStaTimeStamp, StaTicketstLifetime) < 0)
                {
                    transferResult.ResultCode = -4;
                }
            }
            catch (Exception e)
            {
                // Any other failure, including a reply that is not valid JSON, disposes the client
                // without reconnecting; WS2SendData then skips sending until InitWs2 runs again.
                Trace.TraceInformation("SendDataByWS Exception e:{0}", e.ToString());
                m_senderWS2?.Dispose();
                m_QuerySTAtimer?.Stop();
                transferResult.ResultCode = -4;
            }

            return transferResult;

        }
        public DataTransferResult SendData(byte[] datas)
        {
            DataTransferResult transferResult = null;
            if (TransferMethod == 1)
            {
                transferResult = SendDataByWS(datas);
            }
            else
            {
                transferResult = SendDataByHttp(datas);
            }
            return transferResult;
        }

        /// <summary>
        /// Returns 0 on success and -1 on any exception, such as a malformed proxy URI or a failed
        /// connect, so no exception escapes. On success it also fetches tickets once and restarts
        /// the refresh timer.
        /// </summary>
        public int InitWs2(System.Uri wsServerUrl, string ngsHost, int ngsPort, Yove.Proxy.ProxyType sockType, string ngsSta,
            string srSta, string srStaTimeStamp, int staTicketstLifetime)
        {
            Trace.TraceInformation($"InitWs2 srStaTimeStamp:{srStaTimeStamp} m_dtReachabilityMode:{m_dtReachabilityMode}");
            try
            {
                m_senderWS2 = null;
                var connectOptions = new Citrix.Networking.WebSocket.Core.ConnectOptions();


                if (m_dtReachabilityMode == C2S_StoreReachabilityMode.External)
                {
                    Uri proxyUri = new Uri("socks5s://" + ngsHost + ":" + ngsPort.ToString());

                    m_senderWS2 = new DatagramClient(new DatagramOptions
                    {
                        CustomConnectWebSocketAsync = (webSocketClient, remoteUri, connectOptions, timeoutToken) =>
                        {
                            // A ws URL goes through the proxy with no TLS of its own; any other
                            // scheme gets TLS layered over the proxied stream by the hook below.
                            if (wsServerUrl.Scheme == Uri.UriSchemeWs)
                            {
                                var connector = new WebSocketConnector(webSocketClient);

                                connector.Uri = remoteUri;
                                connector.ConnectOptions = connectOptions;

                                connector.ProxyUri = proxyUri;
                                // The gateway ticket travels as the proxy argument, while the
                                // recording-server ticket goes in the Authorization header set
                                // after this block.
                                connector.ProxyArgsUnsecureString = "StaTicket=" + ngsSta;
                                return connector.ConnectAsync(timeoutToken);
                            }
                            else
                            {
                                var connector = new WebSocketConnector(webSocketClient);

                                connector.Uri = remoteUri; 
                                connector.ConnectOptions = connectOptions;

                                connector.ProxyUri = proxyUri;
                                connector.ProxyArgsUnsecureString = "StaTicket=" + ngsSta;

                                connector.StreamHookAsync = async (connector, stream) =>
                                {
                                    var sslStream = new SslStream(stream, false, delegate (object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
                                    {
                                        X509Certificate2 cert = new X509Certificate2(certificate);
                                        Trace.TraceInformation("InitWs2 The thumbprint is :" + cert.Thumbprint);
                                        // The pinned certificate is accepted even if the chain or
                                        // host name check fails; any other certificate must have
                                        // no policy errors.
                                        if (cert.Thumbprint == m_tlsThumbprint)
                                        {
                                            return true;
                                        }
                                        else if (sslPolicyErrors == SslPolicyErrors.None)
                                        {
                                            return true;
                                        }
                                        return false;
                                    });
                                    // The server name checked is the WebSocket target's host, not
                                    // the proxy's.
                                    await sslStream.AuthenticateAsClientAsync(connector.Uri.Host).ConfigureAwait(false);
                                    return sslStream;
                                };
                                return connector.ConnectAsync(timeoutToken);
                            }
                        }
                    },
                    webSocketClient: null);
                }
                else
                {
                    // Internal stores connect directly with default client options, and TLS checks
                    // come from the callback on connectOptions.
                    m_senderWS2 = new DatagramClient(null);
                    connectOptions = new Citrix.Networking.WebSocket.Core.ConnectOptions 
                    { 
                    RemoteCertificateValidationCallback = delegate (object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
                    {
                        X509Certificate2 cert = new X509Certificate2(certificate);
                        Trace.TraceInformation("InitWs2 initws The thumbprint is :" + cert.Thumbprint);
                        if (cert.Thumbprint == m_tlsThumbprint)
                        {
                            return true;
                        }
                        else if (sslPolicyErrors == SslPolicyErrors.None)
                        {
                            return true;
                        }
                        return false;
                    }
                    };
                    
                }
                m_senderWS2.DisconnectedAsync += DatagramClient_DisconnectedAsync;

                connectOptions.SetRequestHeader("Authorization", srSta);
                connectOptions.SetRequestHeader("SRSTATimeStamp", srStaTimeStamp);                

                // Blocks until connected; a failed connect throws into the catch below, and the
                // method returns -1.
                m_ws2Connect = m_senderWS2.ConnectAsync(wsServerUrl, connectOptions).ConfigureAwait(false).GetAwaiter().GetResult();

                // Attached only after the connection exists; every reply, including the ticket
                // query just below, reaches WS2SendData through this handler.
                m_senderWS2.DatagramReceived += new EventHandler<DatagramConnectionEventArgs>(DatagramClient_DatagramReceived);

                //prefetch sta on demand                
                {
                    // Fetches fresh tickets right away, then restarts any earlier timer. Each tick
                    // queries with the newest timestamp.
                    WsQuerySTA2(srStaTimeStamp);
                    if (m_QuerySTAtimer != null)
                    {
                        m_QuerySTAtimer.Stop();
                        m_QuerySTAtimer = null;
                    }
                    //period = (staTicketstLifetime + 1) / 2
                    int timeInterval = (staTicketstLifetime + 1) / 2;

                    /*simple query connection */
                    m_QuerySTAtimer = new System.Timers.Timer(timeInterval * 1000);
                    m_QuerySTAtimer.AutoReset = true;
                    // The tick runs on a thread-pool thread and calls WsQuerySTA2, which takes the
                    // same lock as SendDataByWS, so a query and a send never overlap on the
                    // connection.
                    m_QuerySTAtimer.Elapsed += (sender, e) =>
                    {
                        if (m_IsSndDataBeforeTimerTrigger)
                        {
                            Trace.TraceInformation("Websocket2 QuerySTA");
                            WsQuerySTA2(SrStaTimeStamp);
                        }
                    };
                    m_QuerySTAtimer.Start();
                }
                
            }
            catch (UriFormatException e)
            {
                Trace.TraceInformation("InitWs2 System.UriFormatException {0}", e.Message);
                return -1;
            }
            catch (Exception e)
            {
                Trace.TraceInformation("InitWs2 ex:{0} wsServerUrl:{1}", e.ToString(), wsServerUrl.ToString());
                Trace.TraceInformation("InitWs2 ex:make sure to add sta server to gateway configs");
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// WebSocket-mode constructor: it connects at once and reports the outcome through
        /// WSInitStatus instead of throwing.
        /// </summary>
        public DataTransfer(System.Uri wsServerUri, C2S_StoreReachabilityMode NetworkType,
            string ngsHost, int ngsPort, Yove.Proxy.ProxyType sockType, string ngsSta, string srSta, string srStaTimeStamp, string TlsThumbprint,
            int staTicketstLifetime, C2S_StoreType storeType)
        {
            m_tlsThumbprint = TlsThumbprint;
            TransferMethod = 1;
            // StoreTypeAll takes the caller's network type; any other store type decides internal
            // or external from the WebSocket URL itself.
            if (storeType == C2S_StoreType.StoreTypeAll)
            {
                m_dtReachabilityMode = NetworkType;
            }
            else
            {
                var is_internal_addr = UriHelper.IsInternalAddress(wsServerUri);
                m_dtReachabilityMode = is_internal_addr ? C2S_StoreReachabilityMode.Internal : C2S_StoreReachabilityMode.External;
            }
            
            WSServerUrl = wsServerUri;

            NgsHost = ngsHost;
            NgsPort= ngsPort;
            SockType = sockType;
            NgsSta = ngsSta;
            SrSta = srSta;
            SrStaTimeStamp = srStaTimeStamp;
            StaTicketstLifetime = staTicketstLifetime;

            Trace.TraceInformation("DataTransfer wsServerUri before initws");


            if (InitWs2(WSServerUrl, NgsHost, NgsPort, SockType, NgsSta, SrSta, SrStaTimeStamp, StaTicketstLifetime) == 0)
            {
                WSInitStatus = true;
            }
            else
            {
                WSInitStatus = false;
            }
            Trace.TraceInformation("DataTransfer wsServerUri after initws");
        }

        /// <summary>
        /// Works after either constructor, since each member is checked for null before it is
        /// released.
        /// </summary>
        public void Dispose()
        {
            if (m_sender != null)
            {
                m_sender.Dispose();
            }

            if (m_ws2Connect != null)
            {
                // The disconnect task is started but not awaited before the client is disposed
                // below.
                m_ws2Connect.DisconnectAsync();
            }

            if (m_senderWS2 != null)
            {
                m_senderWS2.Dispose();
            }

            if (m_QuerySTAtimer != null)
            {
                m_QuerySTAtimer.Stop();
                m_QuerySTAtimer.Dispose();
            }
            WSInitStatus = false;
        }
    }
}
