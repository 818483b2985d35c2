/*
 * Serves one client over a Windows named pipe whose name can be shared by several instances, and
 * turns the byte stream into string messages in both directions. Start waits for a client without
 * blocking. The connection callback looks up the client's process and session through IClientInfo
 * and accepts the client only if its executable's signature checks out; it then raises
 * ClientConnectedEvent and starts a background read loop. Each message, in either direction, is a
 * 4-byte length followed by that many UTF-8 bytes. End of stream, an empty message or a read error
 * raises ClientDisconnectedEvent and calls Stop, which disposes the stream.
 */
using Citrix.Diagnostics.Tracing;
using SessionRecording.NamedPipe.Interfaces;
using SessionRecording.NamedPipe.Utilities;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;

namespace SessionRecording.NamedPipe.Server
{
    internal class InternalPipeServer : ICommunicationServer
    {
        public event EventHandler<ClientConnectedEventArgs>? ClientConnectedEvent;

        public event EventHandler<ClientDisconnectedEventArgs>? ClientDisconnectedEvent;

        public event EventHandler<MessageReceivedEventArgs>? MessageReceivedEvent;

        public readonly string Id;

        public string ServerId => Id;

        /// <summary>
        /// Set by Stop and never cleared. The loop and the connection callback test it without the
        /// lock for a quick exit, then test it again inside the lock.
        /// </summary>
        private bool _isStopping;

        private readonly NamedPipeServerStream _pipeServer;

        /// <summary>
        /// Serialises connection setup with every disconnect path in ReadMessageAsync, so the loop
        /// cannot raise ClientDisconnectedEvent before ClientConnectedEvent.
        /// </summary>
        private readonly object _lockingObject = new object();

        private readonly IClientInfo clientInfo;

        public InternalPipeServer(string pipeName, int maxNumberOfServerInstances)
        {
            try
            {
               int pipeBufferSize = 0;
               clientInfo = new ClientInfo();

               var pipeSecurity = new PipeSecurity();
               // Deny entries take effect ahead of allow entries in a Windows access list, so this
               // rule refuses clients logged on over the network even though they are also
               // authenticated users.
               var networkSecurity = new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null), PipeAccessRights.FullControl, AccessControlType.Deny);
               // Clients may read and write but not create instances, so only the service's own
               // account can serve this pipe name.
               var allowAuthenticatedUsersInCurrentDesktopAccess = new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), PipeAccessRights.ReadData | PipeAccessRights.WriteData | PipeAccessRights.ReadExtendedAttributes | PipeAccessRights.WriteExtendedAttributes | PipeAccessRights.ReadAttributes | PipeAccessRights.WriteAttributes | PipeAccessRights.ReadPermissions, AccessControlType.Allow);
               var allowServiceAccount = new PipeAccessRule(WindowsIdentity.GetCurrent().User!, PipeAccessRights.FullControl, AccessControlType.Allow);

               pipeSecurity.AddAccessRule(allowAuthenticatedUsersInCurrentDesktopAccess);
               pipeSecurity.AddAccessRule(allowServiceAccount);
               pipeSecurity.AddAccessRule(networkSecurity);

               // Asynchronous is needed for BeginWaitForConnection and the awaited reads. Byte
               // mode means message boundaries come only from the length prefix. The handle is not
               // inherited by child processes.
               _pipeServer = NamedPipeServerStreamAcl.Create(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, pipeBufferSize, pipeBufferSize, pipeSecurity, HandleInheritability.None);

               // If creation throws, the error is traced and passed on to the caller.
               Id = Guid.NewGuid().ToString();
            }
            catch (Exception ex)
            {
                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(new TC(), "Get exception when construct InternalPipeServer class: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Returns at once; WaitForConnectionCallBack runs on a thread-pool thread when a client
        /// connects.
        /// </summary>
        public void Start()
        {
            
            try
            {
                _pipeServer.BeginWaitForConnection(WaitForConnectionCallBack, null);
            }
            catch (Exception e)
            {
                Logger.Error(e);
                throw;
            }
        }

        public void Stop()
        {
            // Set before the stream is closed, so the read loop, whose pending read fails on the
            // disposed stream, sees a stop in progress and raises no extra disconnect.
            _isStopping = true;
            try
            {
                if (_pipeServer.IsConnected)
                {
                    _pipeServer.Disconnect();
                }
            }
            catch (Exception e)
            {
                Logger.Error(e);
                throw;
            }
            finally
            {
                // Runs even if Disconnect throws, so the stream is released either way.
                _pipeServer.Close();
                _pipeServer.Dispose();
            }
        }

        public Task<TaskResult> SendMessage(string message)
        {
            var sendMessageTask = new TaskCompletionSource<TaskResult>();
            // A pipe that is not connected makes the method throw IOException at once instead of
            // returning a faulted task.
            if (_pipeServer.IsConnected)
            {
                var messageInBytes = Encoding.UTF8.GetBytes(message);
                // BitConverter uses the machine's byte order, which is little-endian on Windows,
                // so "hi" is sent as 02 00 00 00 68 69. ReadMessageAsync decodes the prefix the
                // same way.
                var messagePrefixLength = BitConverter.GetBytes(messageInBytes.Length);
                var messageWithPrefix = messagePrefixLength.Concat(messageInBytes).ToArray();
                // The returned task completes from this callback: with a success result once
                // EndWrite and Flush finish, or faulted with whatever they throw.
                _pipeServer.BeginWrite(messageWithPrefix, 0, messageWithPrefix.Length, asyncResult =>
                {
                    try
                    {
                        sendMessageTask.SetResult(EndWriteCallBack(asyncResult));
                    }
                    catch (Exception ex)
                    {
                        sendMessageTask.SetException(ex);
                    }
                }, null);
            }
            else
            {
                Logger.Error("Cannot send message, pipe is not connected");
                throw new IOException("pipe is not connected");
            }

            return sendMessageTask.Task;
        }

        /// <summary>
        /// Called on the connection callback's thread, which holds _lockingObject. It blocks until
        /// the loop signals that its first read is pending or that the loop has ended, so the lock
        /// is held until the connection is being read. The event is disposed when this method
        /// returns.
        /// </summary>
        private void InitMessageReaderLoop()
        {
            using (var readyEvent = new ManualResetEvent(false))
            {
                _ = Task.Run(() =>
                {
                    return ReadMessageAsync(readyEvent);
                });

                readyEvent.WaitOne();
            }
        }

        private async Task ReadMessageAsync(ManualResetEvent? readyEvent)
        {
            TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(new TC(), "ReadMessage loop started");
            var checkForReadyEvent = true;
            try
            {
                while (!_isStopping)
                {
                    const int messagePrefixLengthInBytes = sizeof(int);
                    var messagePrefixLength = new byte[messagePrefixLengthInBytes];
                    // The read is started before the ready signal, so the caller only resumes once
                    // a read is pending. A short read of the prefix is completed below.
                    var readMessageTask = _pipeServer.ReadAsync(messagePrefixLength);
                    if (checkForReadyEvent)
                    {
                        readyEvent.Set();
                        // The caller disposes the event once it wakes, so the reference is dropped
                        // here and later paths never set it.
                        readyEvent = null;
                        checkForReadyEvent = false;
                    }

                    var prefixBytesRead = await readMessageTask;
                    // A read can return fewer bytes than asked. If 1 of the 4 prefix bytes
                    // arrives, the other 3 are read into offsets 1 to 3. If the stream ends first,
                    // an exception is thrown and the catch below treats it as a disconnect.
                    if (prefixBytesRead > 0 && prefixBytesRead < messagePrefixLengthInBytes)
                    {
                        await _pipeServer.ReadExactlyAsync(messagePrefixLength, prefixBytesRead, messagePrefixLengthInBytes - prefixBytesRead);
                    }

                    // A read of 0 bytes means the client closed its end of the pipe.
                    if (prefixBytesRead > 0)
                    {
                        var messageLength = BitConverter.ToInt32(messagePrefixLength);
                        // A length of 0 or below skips the body read and yields an empty array,
                        // which is handled like end of stream.
                        var messageInBytes = messageLength > 0 ? await ReadMessageBodyAsync(messageLength) : Array.Empty<byte>();
                        if (messageInBytes.Length == 0)
                        {
                            // Stop may run on another thread between the two tests. The continue
                            // goes to the loop test, which then ends the loop; after Stop below,
                            // the flag is set and the loop ends the same way.
                            if (_isStopping) continue;
                            lock (_lockingObject)
                            {
                                if (_isStopping) continue;
                                OnDisconnected(); 
                                Stop();
                            }
                        }
                        else
                        {
                            var messageString = Encoding.UTF8.GetString(messageInBytes);
                            OnMessageReceived(messageString);
                        }
                    }
                    else
                    {
                        if (_isStopping) continue;
                        lock (_lockingObject)
                        {
                            if (_isStopping) continue;
                            OnDisconnected(); 
                            Stop();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(new TC(), "exception caught in ReadMessageAsync : " + ex.ToString());
                // A caller still waiting for the first read holds the lock, so it is released
                // first. A failed read then ends the connection as an end of stream does.
                readyEvent?.Set();
                readyEvent = null;
                lock (_lockingObject)
                {
                    // When Stop was called from elsewhere, the disposed stream makes the pending
                    // read throw. The flag is already set in that case, so no second disconnect is
                    // raised.
                    if (!_isStopping)
                    {
                        OnDisconnected();
                        Stop();
                    }
                }
            }
            finally
            {
                // Releases the caller when the loop ends before its first read.
                readyEvent?.Set();
            }
        }

        /// <summary>
        /// Reads in chunks of up to 4096 bytes until messageLength bytes are collected, or until
        /// the stream ends, in which case it returns what it has. For 10000 bytes, the reads ask
        /// for at most 4096, 4096 and 1808 bytes.
        /// </summary>
        private async Task<byte[]> ReadMessageBodyAsync(int messageLength)
        {
            using var messageBuffer = new MemoryStream();
            var chunk = new byte[Math.Min(messageLength, 4096)];
            while (messageBuffer.Length < messageLength)
            {
                var bytesToRead = (int)Math.Min(chunk.Length, messageLength - messageBuffer.Length);
                var bytesRead = await _pipeServer.ReadAsync(chunk, 0, bytesToRead);
                if (bytesRead == 0) break;
                messageBuffer.Write(chunk, 0, bytesRead);
            }

            return messageBuffer.ToArray();
        }

        /// <summary>
        /// If Stop has already disposed the stream, the callback returns before
        /// EndWaitForConnection is called. The test is repeated after the lock is taken, as the
        /// read-loop paths do.
        /// </summary>
        private void WaitForConnectionCallBack(IAsyncResult result)
        {
            if (_isStopping) return;

            lock (_lockingObject)
            {
                if (_isStopping) return;

                var processId = 0;
                var sessionId = 0;
                IntPtr clientHandle = 0;

                _pipeServer.EndWaitForConnection(result);
                // The raw handle is only read for the native process-ID lookup; SafePipeHandle
                // keeps ownership of it.
                clientHandle = _pipeServer.SafePipeHandle.DangerousGetHandle();
                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(new TC(), $"New named pipe client connected, client handle: {clientHandle}");
                processId = clientInfo.GetClientProcessId(clientHandle);
                sessionId = clientInfo.GetClientSessionId(processId);
                // Only a client whose executable passes ValidateSignature gets
                // ClientConnectedEvent and a read loop. A rejected client gets
                // ClientDisconnectedEvent alone, and nothing it writes is read.
                if (IsClientValid(processId))
                {
                    OnConnected(sessionId);
                    InitMessageReaderLoop();
                }
                else
                {
                    TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(new TC(), "Invalid client, no processing needed, disposing off the server instance.");
                    OnDisconnected();
                }
            }
        }

        private bool IsClientValid(int clientProcessId)
        {
            return clientInfo.ValidateSignature(clientProcessId);
        }

        /// <summary>
        /// EndWrite rethrows any error from the write, and Flush runs only after it succeeds. A
        /// thrown exception faults the task that SendMessage returned.
        /// </summary>
        private TaskResult EndWriteCallBack(IAsyncResult asyncResult)
        {
            _pipeServer.EndWrite(asyncResult);
            _pipeServer.Flush();
            return new TaskResult() { IsSuccess = true };
        }

        private void OnMessageReceived(string message)
        {
            MessageReceivedEvent?.Invoke(this, new MessageReceivedEventArgs { ClientId = Id, Message = message });
        }

        private void OnConnected(int clientSessionID)
        {
            ClientConnectedEvent?.Invoke(this, new ClientConnectedEventArgs { ClientSessionID = clientSessionID, ClientId = Id });
        }

        private void OnDisconnected()
        {
            ClientDisconnectedEvent?.Invoke(this, new ClientDisconnectedEventArgs { ClientId = Id });
        }
    }

}
