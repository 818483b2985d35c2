// Stand-in for the WebSocket library: an open datagram
// connection, sending each datagram as one binary WebSocket message.

using System.Net.WebSockets;

namespace Citrix.Networking.WebSocket.Datagram;

public class DatagramConnection
{
    private static readonly TimeSpan CloseWait = TimeSpan.FromSeconds(5);

    private readonly System.Net.WebSockets.WebSocket socket;
    private readonly Task receiveLoop;
    private readonly SemaphoreSlim sendLock = new(1, 1);

    internal DatagramConnection(System.Net.WebSockets.WebSocket socket, Task receiveLoop)
    {
        this.socket = socket;
        this.receiveLoop = receiveLoop;
    }

    public bool IsConnected => socket.State == WebSocketState.Open;

    /// <summary>Sends one binary message and returns when it is written. Concurrent sends go one at a time.</summary>
    public void Send(byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);
        sendLock.Wait();
        try
        {
            socket.SendAsync(data.AsMemory(), WebSocketMessageType.Binary, endOfMessage: true, CancellationToken.None)
                .AsTask().GetAwaiter().GetResult();
        }
        finally
        {
            sendLock.Release();
        }
    }

    /// <summary>
    /// Sends a normal close and waits a few seconds for the peer's close, which the receive loop
    /// reads. Does nothing if the socket is already closed or aborted.
    /// </summary>
    public async Task DisconnectAsync()
    {
        await sendLock.WaitAsync().ConfigureAwait(false);
        try
        {
            if (socket.State is not (WebSocketState.Open or WebSocketState.CloseReceived))
            {
                return;
            }

            using var timeout = new CancellationTokenSource(CloseWait);
            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, timeout.Token).ConfigureAwait(false);
        }
        catch (Exception e) when (e is WebSocketException or ObjectDisposedException or OperationCanceledException or IOException)
        {
            return; // The socket closed or broke meanwhile; there is nothing left to close.
        }
        finally
        {
            sendLock.Release();
        }

        await Task.WhenAny(receiveLoop, Task.Delay(CloseWait)).ConfigureAwait(false);
    }
}
