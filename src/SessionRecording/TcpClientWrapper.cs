using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Citrix.Diagnostics.Tracing;
using Google.Protobuf;
using Newtonsoft.Json.Linq;
using Timer = System.Timers.Timer;

namespace SessionRecording
{
    /// <summary>
    /// Owns one capture-process connection: reads length-framed JSON messages, turns each into a
    /// recording chunk at a running file offset, and writes length-framed JSON commands back.
    /// </summary>
    public class TcpClientWrapper
    {
        public int m_clientPid = 0;      // global: PID of the client process
        private CitrixStore m_citrixStore = null;
        /// <summary>
        /// Byte position in the current recording file where the next chunk goes; reset to 0 only
        /// when a File End message is handled.
        /// </summary>
        public int m_fileOffset = 0;
        public long m_captureStartTime = 0;

        // properties
        public TcpClient m_TcpClient { get; set; }
        /// <summary>
        /// Identifies the current recording file, not the connection; a File End message replaces
        /// it with the pending rollover GUID, and a Begin after a File End with none takes a new one.
        /// </summary>
        public Guid m_Guid { get; set; }
        /// <summary>
        /// Set when a rollover has been requested and not yet finished; Guid.Empty means none is
        /// pending.
        /// </summary>
        private Guid m_nextGuid { get; set; }

        public TcpClientWrapper(TcpClient tcpClient, Guid guid, int clientPid, CitrixStore oneStore)
        {
            m_TcpClient = tcpClient;
            m_Guid = guid;
            m_nextGuid = Guid.Empty;
            m_clientPid = clientPid;
            m_citrixStore = oneStore;
            m_fileOffset = 0;
            m_captureStartTime = 0;
        }

        // Fully asynchronous version – uses CancellationToken to exit cleanly on shutdown/timeout
        public async Task HandleClientAsync(CancellationToken cancellationToken = default)
        {
            TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation($"Client {m_Guid} connected.");

            // Cleanup must use this copy, because the store and maps are keyed by the registration
            // GUID while m_Guid can change during the session.
            Guid guid = m_Guid; // GUID the client was registered with; m_Guid changes on rollover

            // The buffer holds unread bytes from bufferHandledOffset up to bufferCachedOffset;
            // both return to a zero base after each read pass.
            int bufferCachedOffset = 0;
            int bufferHandledOffset = 0;
            CancellationTokenSource clientCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

            try
            {
                // Ensure CitrixStore is properly initialized
                m_citrixStore.CreateDataTransferIfNeed();

                // The begin command goes out before any read, so the capture process gets its target
                // list as soon as it connects.
                BeginGatherData();

                // Inside try so finally always runs and all objects are disposed
                if (m_TcpClient == null)
                {
                    TraceModuleEx<SREndPointTraceModuleInstaller>
                        .TraceInformation($"HandleClientAsync m_Guid:{m_Guid} m_TcpClient == null");
                    return;
                }

                var stream = m_TcpClient.GetStream();
                // 1 MiB buffer, so one framed message can hold at most 1048576 - 8 payload bytes;
                // longer lengths close the connection.
                byte[] buffer = new byte[1048576];

                while (!clientCts.Token.IsCancellationRequested)
                {
                    // bytesRead = bytes successfully received in this ReadAsync call
                    int bytesRead = await stream.ReadAsync(buffer, bufferCachedOffset, buffer.Length - bufferCachedOffset, clientCts.Token);

                    if (bytesRead == 0)
                    {
                        TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation($"Client {guid} disconnected normally (stream closed).");
                        break;
                    }

                    bufferCachedOffset += bytesRead;
                    int bytesRemaining = bufferCachedOffset;

                    // Each frame is an 8-byte header (int32 type, then int32 payload length, both
                    // little-endian on Windows) followed by that many UTF-8 JSON bytes.
                    while (bytesRemaining >= 8)
                    {
                        int oneMsgType = BitConverter.ToInt32(buffer, bufferHandledOffset);
                        int oneMsgLen = BitConverter.ToInt32(buffer, bufferHandledOffset + 4);

                        // This check keeps a frame from ever being larger than the buffer; without
                        // it a bad length would wait for data that can never fit.
                        if (oneMsgLen < 0 || oneMsgLen > buffer.Length - 8)
                        {
                            TraceModuleEx<SREndPointTraceModuleInstaller>.TraceError($"Client {guid} sent invalid message length {oneMsgLen} (oneMsgType:{oneMsgType}), closing connection.");
                            return;
                        }

                        // A partial frame stays in the buffer and is completed by the next read.
                        if (bytesRemaining < oneMsgLen + 8)
                        {
                            TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation($"----bytesRemaining:{bytesRemaining} bytes oneMsgType:{oneMsgType} oneMsgLen:{oneMsgLen} BufferHandledOffset:{bufferHandledOffset} BufferCachedOffset:{bufferCachedOffset}.");
                            break; // wait for more data
                        }

                        string jsonData = Encoding.UTF8.GetString(buffer, bufferHandledOffset + 8, oneMsgLen);
                        // Offsets advance before parsing, so a frame whose JSON is null or throws
                        // is still consumed and not re-read.
                        bytesRemaining -= oneMsgLen + 8;
                        bufferHandledOffset += oneMsgLen + 8;

                        JObject jsonObject = null;
                        try
                        {
                            jsonObject = Newtonsoft.Json.JsonConvert.DeserializeObject<JObject>(jsonData);
                        }
                        catch (Newtonsoft.Json.JsonException ex)
                        {
                            TraceModuleEx<SREndPointTraceModuleInstaller>.TraceWarning($"Skipping frame that is not a JSON object: {ex.Message}");
                        }
                        if (jsonObject == null)
                        {
                            TraceModuleEx<SREndPointTraceModuleInstaller>.TraceWarning("jsonObject is null");
                            continue;
                        }
                        await HandleMessageAsync(jsonObject);
                    }

                    // Shift remaining bytes to the beginning of buffer
                    if (bufferHandledOffset != 0)
                    {
                        // Example: with 100 bytes cached and 60 handled, the 40 leftover bytes
                        // move to index 0 and bufferCachedOffset becomes 40.
                        bufferCachedOffset = bufferCachedOffset - bufferHandledOffset;
                        if (bufferCachedOffset > 0)
                        {
                            Array.Copy(buffer, bufferHandledOffset, buffer, 0, bufferCachedOffset);
                        }
                        bufferHandledOffset = 0;
                    }
                }
            }
            catch (Exception ex)
            {
                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceError($"Unhandled exception in HandleClientAsync for {guid}: {ex}");
            }
            finally
            {
                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation("Clients disconnected {0}.", guid);

                // Blocks this thread for 12 s on every disconnect, including shutdown, before the
                // socket and shared state are torn down.
                Thread.Sleep(12000);  // Give some time for data to be flushed and sent out before we tear down the channel

                // Make sure the socket and CTS are disposed even on shutdown
                try
                {
                    clientCts.Cancel();
                    clientCts.Dispose();
                }
                catch { } // Already cancelled or token closed

                if (m_TcpClient != null)
                {
                    try
                    {
                        m_TcpClient.Close();
                    }
                    catch
                    {
                        // Ignore errors if the client is already closed
                    }

                    // stop and close the client
                    m_TcpClient = null;
                }

                // Thread-safe removal from the shared dictionary
                if (m_citrixStore != null)
                {
                    m_citrixStore.ClientsInStore.TryRemove(guid, out _);
                    // The data sender is shared by every client, so it is disposed only when the
                    // last client leaves the store.
                    if (m_citrixStore.ClientsInStore.IsEmpty)
                    {
                        TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation("All Clients disconnected, force reset datasender.");
                        try
                        {
                            if (m_citrixStore.DataSender != null)
                            {
                                m_citrixStore.DataSender.Dispose();  // If all clients are done, dispose the data sender and clean up resources
                            }
                        }
                        catch (Exception ex)
                        {
                            TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation($"Exception during DataSender dispose: {ex}");
                        }
                        m_citrixStore.DataSender = null;
                    }
                }

                SRAgentService.StoreHolder.TryRmOneClientPidMap(m_clientPid);   // Remove the PID to client GUID mapping
                try
                {
                    // GetProcessById throws if the process has already exited; the session map
                    // entry is then found by its pid. Only this engine's own entry is removed.
                    var proc = System.Diagnostics.Process.GetProcessById(m_clientPid);
                    if (proc != null)
                        m_citrixStore.SessionAndSRGEngineMapDic.TryRemove(new KeyValuePair<int, int>(proc.SessionId, m_clientPid));
                }
                catch (Exception ex)
                {
                    TraceModuleEx<SREndPointTraceModuleInstaller>
                        .TraceWarning($"Failed to get Process by PID {m_clientPid}: {ex.Message}");
                    foreach (var sessionEntry in m_citrixStore.SessionAndSRGEngineMapDic.Where(entry => entry.Value == m_clientPid))
                        m_citrixStore.SessionAndSRGEngineMapDic.TryRemove(sessionEntry);
                }
                // Runs even when the process lookup failed, so the PID-to-GUID entry is always
                // cleared.
                m_citrixStore.PidAndGuidMapDic.TryRemove(m_clientPid, out _);


                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation($"Client {guid} cleanup done.");
            }
        }

        /// <summary>
        /// Dispatches on DataType: 0 starts a file, 1 adds login metadata, 2 ends a file, 3 adds
        /// graphics data. Every chunk is stamped with the offset before its own length is added, so
        /// chunks tile the file without gaps.
        /// </summary>
        private async Task HandleMessageAsync(JObject jsonObject)
        {
            if (jsonObject == null)
            {
                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceWarning("HandleMessageAsync received null jsonObject.");
                return;
            }

            try
            {
                // A missing DataType or curTimeInMS throws here and is caught below, so that
                // message is dropped without queuing anything.
                int dataType = (int)jsonObject["DataType"];
                long curTimeInMS = (long)jsonObject["curTimeInMS"];

                MetaDatasType metaToSend = new MetaDatasType();

                switch (dataType)
                {
                    case 0: // Begin
                        {
                            // A file that follows a File End with no rollover gets its own GUID.
                            if (m_Guid == Guid.Empty)
                            {
                                m_Guid = Guid.NewGuid();
                            }

                            // File header layout: 6-byte marker, major and minor version, two
                            // attribute flags and a 1-byte empty capability list, 11 bytes in all.
                            List<byte> fileHeader = new List<byte>(16);
                            fileHeader.AddRange(LogFileConstants.FileStartMarker);
                            fileHeader.Add(LogFileConstants.FileMajorVersion);
                            fileHeader.Add(LogFileConstants.FileMinorVersion);
                            fileHeader.Add(LogFileConstants.AttributeFlag1);
                            fileHeader.Add(LogFileConstants.AttributeFlag2);
                            fileHeader.AddRange(LogFileConstants.EmptyCapabilityList);

                            MetaDataWrapper fileHeadMetaData = new MetaDataWrapper
                            {
                                ClientGuid = m_Guid.ToString(),
                                MsgType = MsgType.Filehead,
                                CurTimeInMS = 0,
                                MetadataOffset = 0,
                                MetadataVer = 0,
                                MetadataBufs = ByteString.CopyFrom(fileHeader.ToArray()),
                                MsgLen = fileHeader.Count
                            };

                            m_captureStartTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); // Reset capture start time for the new file
                            // The header takes offset 0, so the start metadata begins at offset
                            // 11, assuming the file offset was 0 when Begin arrived.
                            m_fileOffset += fileHeadMetaData.MsgLen;
                            metaToSend.MetaDatas.Add(fileHeadMetaData);

                            byte[] startMetaData = Convert.FromBase64String((string)jsonObject["data"]);
                            MetaDataWrapper startMetaDataWrapper = new MetaDataWrapper
                            {
                                ClientGuid = m_Guid.ToString(),
                                MetadataBufs = ByteString.CopyFrom(startMetaData),
                                MsgType = MsgType.Startmetadata,
                                CurTimeInMS = 0,
                                MetadataOffset = m_fileOffset,
                                MetadataVer = 0,
                                MsgLen = startMetaData.Length
                            };

                            m_fileOffset += startMetaDataWrapper.MsgLen;
                            metaToSend.MetaDatas.Add(startMetaDataWrapper);

                            CitrixStore.SrAnalyticsConf stsrBeginEvent = new CitrixStore.SrAnalyticsConf
                            {
                                AppName = string.Join(";", m_citrixStore.TargetRecordingAppList),
                                EntireScreen = m_citrixStore.EndPointPolicy.retPolicy.EntireScreen ? "1" : "0",
                                FileID = m_Guid.ToString(),
                                EventValue = 0
                            };
                            m_citrixStore.logEvent(stsrBeginEvent);
                            // The header and start metadata are queued together in one
                            // MetaDatasType so they arrive in order.
                            m_citrixStore.AddDataToStoreQue(metaToSend.ToByteArray());
                            break;
                        }
                    case 1: // Login
                        {
                            byte[] loginMetaData = Convert.FromBase64String((string)jsonObject["data"]);
                            MetaDataWrapper loginMetaDataWrapper = new MetaDataWrapper
                            {
                                ClientGuid = m_Guid.ToString(),
                                MetadataBufs = ByteString.CopyFrom(loginMetaData),
                                MsgType = MsgType.Loginmetadata,
                                CurTimeInMS = 0,
                                MetadataOffset = m_fileOffset,
                                MetadataVer = 0,
                                MsgLen = loginMetaData.Length
                            };
                            m_fileOffset += loginMetaDataWrapper.MsgLen;
                            metaToSend.MetaDatas.Add(loginMetaDataWrapper);

                            m_citrixStore.AddDataToStoreQue(metaToSend.ToByteArray());
                            break;
                        }
                    case 2: // File End
                        {
                            byte[] endMetaData = Convert.FromBase64String((string)jsonObject["data"]);
                            MetaDataWrapper endMetaDataWrapper = new MetaDataWrapper
                            {
                                ClientGuid = m_Guid.ToString(),
                                MetadataBufs = ByteString.CopyFrom(endMetaData),
                                MsgType = MsgType.Endmetadata,
                                CurTimeInMS = curTimeInMS,
                                MetadataOffset = m_fileOffset,
                                MetadataVer = 0,
                                MsgLen = endMetaData.Length
                            };
                            m_fileOffset += endMetaDataWrapper.MsgLen;
                            metaToSend.MetaDatas.Add(endMetaDataWrapper);

                            m_citrixStore.AddDataToStoreQue(metaToSend.ToByteArray());

                            CitrixStore.SrAnalyticsConf stsrEndEvent = new CitrixStore.SrAnalyticsConf
                            {
                                EntireScreen = m_citrixStore.EndPointPolicy.retPolicy.EntireScreen ? "1" : "0",
                                FileID = m_Guid.ToString(),
                                EventValue = 1,
                                Duration = FormatDuration(curTimeInMS),
                                FileSize = m_fileOffset.ToString()
                            };
                            m_citrixStore.logEvent(stsrEndEvent);

                            TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation($"HandleEndMetadataAsync finished, CurTimeInMS: {curTimeInMS}");

                            m_fileOffset = 0;    // Reset for next file
                            // With no rollover pending this sets m_Guid to Guid.Empty: no file is
                            // open until the next Begin gives the new file its GUID.
                            m_Guid = m_nextGuid; // Set for next file; empty unless a rollover was requested
                            m_nextGuid = Guid.Empty; // Clear next GUID after using it for a new file
                            break;
                        }
                    case 3: // SR Data
                        {
                            byte[] srData = Convert.FromBase64String((string)jsonObject["data"]);
                            MetaDataWrapper srDataWrapper = new MetaDataWrapper
                            {
                                ClientGuid = m_Guid.ToString(),
                                MetadataBufs = ByteString.CopyFrom(srData),
                                MsgType = MsgType.Srgraphicsdata,
                                CurTimeInMS = curTimeInMS,
                                MetadataOffset = m_fileOffset,
                                MetadataVer = 0,
                                MsgLen = srData.Length
                            };
                            // The rollover size check uses the offset after this chunk, so the
                            // file can grow past the limit by up to one chunk.
                            m_fileOffset += srDataWrapper.MsgLen;

                            if (m_nextGuid == Guid.Empty) // If nextGuid is already set, a rollover is in progress and is not requested again until the current file ends.
                            {
                                // A limit of 0 or less turns that check off. Example: 100 MB gives
                                // a threshold of 104857600 bytes; 2 hours gives 7200000 ms against
                                // curTimeInMS.
                                if (m_citrixStore.EndPointPolicy.retPolicy.RolloverFileSizeInMB > 0 && m_fileOffset > m_citrixStore.EndPointPolicy.retPolicy.RolloverFileSizeInMB * 1024 * 1024
                                    ||
                                    m_citrixStore.EndPointPolicy.retPolicy.RolloverTimeInHours > 0 && curTimeInMS > m_citrixStore.EndPointPolicy.retPolicy.RolloverTimeInHours * 3600 * 1000)
                                {
                                    m_nextGuid = Guid.NewGuid();
                                    // The current chunk is still queued under the old GUID; the
                                    // switch to the new GUID happens only when the capture process
                                    // sends File End.
                                    Rollover(m_Guid.ToString(), m_nextGuid.ToString());
                                }
                            }
                            metaToSend.MetaDatas.Add(srDataWrapper);

                            m_citrixStore.AddDataToStoreQue(metaToSend.ToByteArray());
                            break;
                        }
                    default:
                        {
                            TraceModuleEx<SREndPointTraceModuleInstaller>.TraceWarning($"Unknown DataType received: {dataType}");
                            break;
                        }
                }
            }
            catch (Exception ex)
            {
                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceError($"Exception in HandleMessageAsync: {ex}");
            }
        }

        private string FormatDuration(long curTimeInMS)
        {
            TimeSpan t = TimeSpan.FromMilliseconds(curTimeInMS);
            // Example: 90061000 ms formats as "01.01:01:01" (days.hours:minutes:seconds).
            return $"{t.Days:D2}.{t.Hours:D2}:{t.Minutes:D2}:{t.Seconds:D2}";
        }

        // sending json data to agent
        public async Task SendDataToClientAsync(Guid clientId, string data, CancellationToken cancellationToken = default)
        {
            TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation($"SendDataToClientAsync data:{data} clientId:{clientId}.");
            // Convert string command to byte array
            byte[] cmd2SendToClient = Encoding.UTF8.GetBytes(data);
            // The byte overload is awaited, so write errors reach the caller.
            await SendDataToClientAsync(clientId, cmd2SendToClient, cancellationToken);
        }

        public async Task SendDataToClientAsync(Guid clientId, byte[] data, CancellationToken cancellationToken = default)
        {
            TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation($"SendDataToClientAsync clientId:{clientId}.");

            if (m_TcpClient != null)
            {
                NetworkStream stream = m_TcpClient.GetStream();
                byte[] bufferToSend = GetSndBufFromCmdArray(0, data);
                if (stream != null)
                {
                    stream.Write(bufferToSend, 0, bufferToSend.Length);
                }
            }

            TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation($"Data sent to client {clientId}: {data}");
        }

        /// <summary>
        /// Builds the same 8-byte header the reader expects: int32 type, then int32 payload length,
        /// then the payload.
        /// </summary>
        public byte[] GetSndBufFromCmdArray(int cmdType, byte[] cmdArray)
        {
            int cmdSize = cmdArray.Length;

            var sndBufWithHead = new byte[cmdArray.Length + 8];
            byte[] bCmdType = BitConverter.GetBytes(cmdType);
            byte[] lenPrefix = BitConverter.GetBytes(cmdSize);
            Array.Copy(bCmdType, 0, sndBufWithHead, 0, 4);
            Array.Copy(lenPrefix, 0, sndBufWithHead, 4, 4);
            Array.Copy(cmdArray, 0, sndBufWithHead, 8, cmdArray.Length);

            return sndBufWithHead;
        }

        public void PauseGatherData()
        {
            string jsonData = string.Format("{{\"Cmd\": \"SRGraphics_Pause\"}}");
            byte[] cmd2SendToClient = Encoding.UTF8.GetBytes(jsonData);

            if (m_TcpClient != null)
            {
                NetworkStream stream = m_TcpClient.GetStream();
                byte[] bufferToSend = GetSndBufFromCmdArray(0, cmd2SendToClient);
                if (stream == null) { return; }
                stream.Write(bufferToSend, 0, bufferToSend.Length);
            }
        }

        public void ResumeGatherData()
        {
            string jsonData = string.Format("{{\"Cmd\": \"SRGraphics_Resume\"}}");

            byte[] cmd2SendToClient = Encoding.UTF8.GetBytes(jsonData);

            if (m_TcpClient != null)
            {
                NetworkStream stream = m_TcpClient.GetStream();
                byte[] bufferToSend = GetSndBufFromCmdArray(0, cmd2SendToClient);
                if (stream == null) { return; }
                stream.Write(bufferToSend, 0, bufferToSend.Length);
            }
        }

        public void BeginGatherData()
        {
            string jsonTarget = Newtonsoft.Json.JsonConvert.ToString(string.Join(";", m_citrixStore.TargetRecordingAppList));
            // Handle values are joined inside quotes without JSON escaping, unlike the process
            // list above, which goes through JsonConvert.ToString.
            string jsonHandle = "\"" + string.Join(";", m_citrixStore.CEBWindowHandlers) + "\"";
            string jsonData = string.Format("{{\"Cmd\":\"SRGraphics_begin\", \"ProcessList\":{0}, \"HandleList\":{1} }}", jsonTarget, jsonHandle);

            byte[] cmd2SendToClient = Encoding.UTF8.GetBytes(jsonData);

            if (m_TcpClient != null)
            {
                NetworkStream stream = m_TcpClient.GetStream();
                byte[] bufferToSend = GetSndBufFromCmdArray(0, cmd2SendToClient);
                if (stream == null) { return; }
                stream.Write(bufferToSend, 0, bufferToSend.Length);
            }
        }

        public void StopGatherData()
        {
            string jsonData = string.Format("{{\"Cmd\": \"SRGraphics_Stop\"}}");
            byte[] cmd2SendToClient = Encoding.UTF8.GetBytes(jsonData);

            if (m_TcpClient != null)
            {
                NetworkStream stream = m_TcpClient.GetStream();
                byte[] bufferToSend = GetSndBufFromCmdArray(0, cmd2SendToClient);
                if (stream == null) { return; }
                stream.Write(bufferToSend, 0, bufferToSend.Length);
            }
        }

        public void ChangeGatherDataTarget()
        {
            string jsonTarget = Newtonsoft.Json.JsonConvert.ToString(string.Join(";", m_citrixStore.TargetRecordingAppList));
            string jsonHandle = "\"" + string.Join(";", m_citrixStore.CEBWindowHandlers) + "\"";
            string jsonData = string.Format("{{\"Cmd\": \"SRGraphics_TargetCHG\", \"ProcessList\":{0}, \"HandleList\":{1} }}", jsonTarget, jsonHandle);

            byte[] cmd2SendToClient = Encoding.UTF8.GetBytes(jsonData);

            if (m_TcpClient != null)
            {
                NetworkStream stream = m_TcpClient.GetStream();
                byte[] bufferToSend = GetSndBufFromCmdArray(0, cmd2SendToClient);
                if (stream == null) { return; }
                stream.Write(bufferToSend, 0, bufferToSend.Length);
            }
        }

        /// <summary>
        /// Asks the capture process to close file preGuid and start nexGuid; nothing changes here
        /// until its File End message arrives.
        /// </summary>
        public void Rollover(string preGuid, string nexGuid)
        {
            TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation("Rollover preGuid: " + preGuid + " nexGuid:" + nexGuid);

            // The GUIDs are inserted raw, which is valid only because Guid.ToString() produces hex
            // digits and hyphens.
            string jsonData = string.Format("{{\"Cmd\":\"SRGraphics_Rollover\", \"nextGuid\":\"{0}\", \"preGuid\":\"{1}\" }}", nexGuid, preGuid);
            TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation("Rollover RolloverCmd: " + jsonData);

            byte[] cmd2SendToClient = Encoding.UTF8.GetBytes(jsonData);

            if (m_TcpClient != null)
            {
                NetworkStream stream = m_TcpClient.GetStream();
                byte[] bufferToSend = GetSndBufFromCmdArray(0, cmd2SendToClient);
                if (stream == null) { return; }
                stream.Write(bufferToSend, 0, bufferToSend.Length);
            }
        }
    }
}
