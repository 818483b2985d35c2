/*
 * Accepts TCP connections on a given address and port, admits only loopback clients, and works out
 * which local process owns each connecting socket so the client can be attached to that process's
 * store. The constructor creates the listener and starts accepting at once. AcceptClientsAsync
 * loops until the linked token is cancelled, checks each client with IsClientValid, then calls
 * GetPidFromPort, which reads the IPv4 TCP table through GetExtendedTcpTable. A client with a PID
 * and a store is wrapped, added to that store's clients and handled without awaiting; every other
 * client is closed and traced. m_cts is set during the constructor's call to StartAsync before its
 * first await, so Stop can rely on it.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace SessionRecording
{
    public class ConcurrentSocketServer
    {
        private TcpListener? m_listener;
        /// <summary>
        /// Linked to the token given to StartAsync; the accept loop and every client handler get
        /// its token, so cancelling it ends all of them.
        /// </summary>
        private CancellationTokenSource? m_cts;

        /// <summary>
        /// GetPidFromPort calls this twice: first with a null buffer so dwOutBufLen receives the
        /// needed size, then with a buffer of that size to fill.
        /// </summary>
        [DllImport("iphlpapi.dll", SetLastError = true)]
        public static extern int GetExtendedTcpTable(
            IntPtr pTcpTable,
            ref int dwOutBufLen,
            bool sort,
            int ipVersion, // AF_INET = 2, AF_INET6 = 23
            TCP_TABLE_CLASS tblClass,
            int reserved
        );

        /// <summary>
        /// Members take the implicit values 0 to 8 by position, and the native call reads them as
        /// those numbers, so the order must not change.
        /// </summary>
        public enum TCP_TABLE_CLASS
        {
            TCP_TABLE_BASIC_LISTENER,
            TCP_TABLE_BASIC_CONNECTIONS,
            TCP_TABLE_BASIC_ALL,
            TCP_TABLE_OWNER_PID_LISTENER,
            TCP_TABLE_OWNER_PID_CONNECTIONS,
            TCP_TABLE_OWNER_PID_ALL,
            TCP_TABLE_OWNER_MODULE_LISTENER,
            TCP_TABLE_OWNER_MODULE_CONNECTIONS,
            TCP_TABLE_OWNER_MODULE_ALL
        }

        /// <summary>
        /// Six sequential uints (24 bytes) read row by row from the native table; the port fields
        /// hold the port in network byte order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct MIB_TCPROW_OWNER_PID
        {
            public uint dwState;
            public uint dwLocalAddr;
            public uint dwLocalPort;
            public uint dwRemoteAddr;
            public uint dwRemotePort;
            public uint dwOwningPid;
        }

        /// <summary>
        /// The task from StartAsync is discarded, so the constructor returns as soon as StartAsync
        /// reaches its first await.
        /// </summary>
        public ConcurrentSocketServer(IPAddress ipAddress, int port)
        {
            m_listener = new TcpListener(ipAddress, port);
            _ = StartAsync();
        }

        /// <summary>
        /// The returned task completes only when the accept loop inside Task.Run ends.
        /// </summary>
        public async Task StartAsync(CancellationToken cancellationToken = default)
        {
            m_listener!.Start();
            Citrix.Diagnostics.Tracing.TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Citrix.Diagnostics.Tracing.TC.Create(), "Socket server started. Waiting for connections...");
            Citrix.Diagnostics.Tracing.AOTSupport.TraceInformation("Socket server started. Waiting for connections...");
            m_cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

            // Start accepting clients in a background task
            await Task.Run(async () => await AcceptClientsAsync(m_cts.Token));
        }

        /// <summary>
        /// Cancelling first makes the pending accept end with OperationCanceledException before the
        /// listener is stopped.
        /// </summary>
        public void Stop()
        {
            m_cts!.Cancel();
            m_listener!.Stop();
            Citrix.Diagnostics.Tracing.TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Citrix.Diagnostics.Tracing.TC.Create(), "Socket server stopped.");
            Citrix.Diagnostics.Tracing.AOTSupport.TraceInformation("Socket server stopped.");
        }

        private async Task AcceptClientsAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                // A pending accept ends when Stop cancels the token.
                while (!cancellationToken.IsCancellationRequested)
                {
                    // Passing the token lets cancellation end this wait; the exception is caught
                    // by the outer handler, which ends the loop.
                    var tcpClient = await m_listener!.AcceptTcpClientAsync(cancellationToken);
                    try
                    {
                        if (IsClientValid(tcpClient))
                        {
                            // The client's remote port is the local port of its own socket, so the
                            // table row with that local port belongs to the client process.
                            int pid = GetPidFromPort(((IPEndPoint)tcpClient.Client.RemoteEndPoint!).Port);
                            if (pid != 0)
                            {
                                var store = SRAgentService.StoreHolder.GetStoreByClientPid(pid);
                                if (store != null)
                                {
                                    // If the PID has no Guid entry, id stays Guid.Empty and the
                                    // client is still wrapped under that key.
                                    store.PidAndGuidMapDic.TryGetValue(pid, out Guid id);
                                    var tcpClientWrapper = new TcpClientWrapper(tcpClient, id, pid, store);
                                    store?.ClientsInStore.TryAdd(id, tcpClientWrapper);
                                    // The handler is not awaited so the loop can go straight back
                                    // to accepting.
                                    _ = tcpClientWrapper.HandleClientAsync(cancellationToken: cancellationToken);
                                }
                                else
                                {
                                    tcpClient.Close();
                                    Citrix.Diagnostics.Tracing.TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Citrix.Diagnostics.Tracing.TC.Create(), $"Rejected connection from process {pid} with no store.");
                                }
                            }
                            else
                            {
                                tcpClient.Close();
                                Citrix.Diagnostics.Tracing.TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Citrix.Diagnostics.Tracing.TC.Create(), "Rejected connection from unauthorized local client.");
                            }
                        }
                        else
                        {
                            tcpClient.Close();
                            Citrix.Diagnostics.Tracing.TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Citrix.Diagnostics.Tracing.TC.Create(), "Rejected connection from unauthorized client.");
                        }
                    }
                    catch (Exception ex)
                    {
                        // A client that fails before it is handed on is dropped, and accepting goes on.
                        tcpClient.Close();
                        Citrix.Diagnostics.Tracing.TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Citrix.Diagnostics.Tracing.TC.Create(), "Dropped connection: " + ex.Message);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                Citrix.Diagnostics.Tracing.TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Citrix.Diagnostics.Tracing.TC.Create(), "Accepting clients canceled.");
            }
        }

        /// <summary>
        /// Only loopback addresses pass, which covers IPv4 127.x and IPv6 ::1.
        /// </summary>
        private bool IsClientValid(TcpClient client)
        {
            // Check if the client is local
            var remoteIpEndPoint = (IPEndPoint)client.Client.RemoteEndPoint!;

            if (!IPAddress.IsLoopback(remoteIpEndPoint.Address))
            {
                Citrix.Diagnostics.Tracing.TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Citrix.Diagnostics.Tracing.TC.Create(), $"Rejected connection from non-local client with IP address: {remoteIpEndPoint.Address}");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Swaps the two low bytes on a little-endian host, turning the table's port into host
        /// order: port 8080 (0x1F90) stored as 0x901F swaps back to 0x1F90.
        /// </summary>
        private static ushort htons(uint host)
        {
            return (ushort)IPAddress.HostToNetworkOrder((short)host);
        }


        /// <summary>
        /// Returns 0 when no row matches or when the second call fails; a failed first call throws
        /// to the caller, whose catch drops the client.
        /// </summary>
        private int GetPidFromPort(int port)
        {
            int bufferSize = 0;
            IntPtr pTcpTable = IntPtr.Zero;
            // Get the size of the required buffer
            int result = GetExtendedTcpTable(IntPtr.Zero, ref bufferSize, true, (int)AddressFamily.InterNetwork, TCP_TABLE_CLASS.TCP_TABLE_OWNER_PID_ALL, 0);

            // With a null buffer, 122 is the expected result and bufferSize now holds the needed
            // size.
            if (result != 0 && result != 122) // result 122 is ERROR_INSUFFICIENT_BUFFER
            {
                throw new InvalidOperationException("Call GetExtendedTcpTable fails, errorcode:" + result.ToString());
            }

            try
            {
                // Allocate the buffer
                pTcpTable = Marshal.AllocHGlobal(bufferSize);

                // Get the TCP table
                result = GetExtendedTcpTable(pTcpTable, ref bufferSize, true, (int)AddressFamily.InterNetwork, TCP_TABLE_CLASS.TCP_TABLE_OWNER_PID_ALL, 0);

                if (result == 0) // result 0 is NO_ERROR
                {
                    int structSize = Marshal.SizeOf(typeof(MIB_TCPROW_OWNER_PID));
                    // The table starts with a 4-byte row count, followed directly by the rows.
                    int numEntries = Marshal.ReadInt32(pTcpTable);

                    IntPtr tableRow = IntPtr.Add(pTcpTable, 4);

                    for (int i = 0; i < numEntries; i++)
                    {
                        MIB_TCPROW_OWNER_PID tcpRow = Marshal.PtrToStructure<MIB_TCPROW_OWNER_PID>(tableRow);

                        // Excluding this process keeps the server's own rows from matching the
                        // port.
                        if (htons(tcpRow.dwLocalPort) == port && tcpRow.dwOwningPid != (uint)Environment.ProcessId)
                        {
                            return (int)tcpRow.dwOwningPid;
                        }

                        tableRow = IntPtr.Add(tableRow, structSize);
                    }
                }
                else
                {
                    throw new InvalidOperationException("Call GetExtendedTcpTable fails, errorcode:" + result.ToString());
                }
            }
            catch (Exception ex)
            {
                // Errors from the second call are only traced here, and the method falls through
                // to return 0.
                Citrix.Diagnostics.Tracing.TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(Citrix.Diagnostics.Tracing.TC.Create(), "ex:" + ex.ToString());
            }
            finally
            {
                // Frees the buffer on every path, including a found row returning early.
                if (pTcpTable != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pTcpTable);
                }
            }

            return 0;
        }
    }
}
