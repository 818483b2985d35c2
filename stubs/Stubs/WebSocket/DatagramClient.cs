// Stand-in for the WebSocket library: a client that opens one
// WebSocket connection and exchanges whole messages ("datagrams") over it.

using System.Net.WebSockets;
using Citrix.Networking.WebSocket.Core;

namespace Citrix.Networking.WebSocket.Datagram;

public class DatagramClient : IDisposable
{
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(30);

    private readonly DatagramOptions options;
    private readonly ClientWebSocket? webSocketClient;
    private readonly CancellationTokenSource stop = new();
    private readonly object sync = new();
    private System.Net.WebSockets.WebSocket? socket;
    private bool connecting;

    public DatagramClient(DatagramOptions? options, ClientWebSocket? webSocketClient = null)
    {
        this.options = options ?? new DatagramOptions();
        this.webSocketClient = webSocketClient;
    }

    /// <summary>Raised on a background thread once per whole message received, text or binary.</summary>
    public event EventHandler<DatagramConnectionEventArgs>? DatagramReceived;

    /// <summary>Raised once when the receive loop ends, by a close from either side, an error or Dispose.</summary>
    public event Func<DatagramDisconnectedEventArgs, Task>? DisconnectedAsync;

    public bool IsDisposed { get; private set; }

    /// <summary>
    /// Opens the WebSocket (through the custom connect if the options give one, else directly) within
    /// 30 seconds, then starts receiving. One connection per client.
    /// </summary>
    public async Task<DatagramConnection> ConnectAsync(Uri uri, ConnectOptions options)
    {
        ArgumentNullException.ThrowIfNull(uri);
        ArgumentNullException.ThrowIfNull(options);
        lock (sync)
        {
            ObjectDisposedException.ThrowIf(IsDisposed, this);
            if (connecting || socket is not null)
            {
                throw new InvalidOperationException("This client is already connected.");
            }
            connecting = true;
        }

        System.Net.WebSockets.WebSocket opened;
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
            timeout.CancelAfter(ConnectTimeout);
            opened = this.options.CustomConnectWebSocketAsync is { } custom
                ? await custom(webSocketClient, uri, options, timeout.Token).ConfigureAwait(false)
                : await ConnectDirectAsync(uri, options, timeout.Token).ConfigureAwait(false);
        }
        catch
        {
            lock (sync)
            {
                connecting = false;
            }
            throw;
        }

        lock (sync)
        {
            connecting = false;
            if (IsDisposed)
            {
                opened.Abort();
                opened.Dispose();
                throw new ObjectDisposedException(GetType().FullName);
            }
            socket = opened;
        }

        Task loop = Task.Run(() => ReceiveLoopAsync(opened));
        return new DatagramConnection(opened, loop);
    }

    /// <summary>Aborts and disposes the socket, which ends the receive loop. Safe to call more than once.</summary>
    public void Dispose()
    {
        System.Net.WebSockets.WebSocket? toClose;
        lock (sync)
        {
            if (IsDisposed)
            {
                return;
            }
            IsDisposed = true;
            toClose = socket;
        }

        stop.Cancel();
        if (toClose is not null)
        {
            toClose.Abort();
            toClose.Dispose();
        }
        else
        {
            webSocketClient?.Dispose();
        }
    }

    private async Task<System.Net.WebSockets.WebSocket> ConnectDirectAsync(Uri uri, ConnectOptions options, CancellationToken token)
    {
        ClientWebSocket client = webSocketClient ?? new ClientWebSocket();
        try
        {
            foreach (var header in options.RequestHeaders)
            {
                client.Options.SetRequestHeader(header.Key, header.Value);
            }
            if (options.RemoteCertificateValidationCallback is not null)
            {
                client.Options.RemoteCertificateValidationCallback = options.RemoteCertificateValidationCallback;
            }
            await client.ConnectAsync(uri, token).ConfigureAwait(false);
            return client;
        }
        catch
        {
            if (webSocketClient is null)
            {
                client.Dispose();
            }
            throw;
        }
    }

    private async Task ReceiveLoopAsync(System.Net.WebSockets.WebSocket ws)
    {
        Exception? error = null;
        var buffer = new byte[8192];
        var message = new MemoryStream();
        try
        {
            while (true)
            {
                ValueWebSocketReceiveResult result = await ws.ReceiveAsync(buffer.AsMemory(), stop.Token).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    if (ws.State == WebSocketState.CloseReceived)
                    {
                        // Peer started the close: answer it so the handshake completes.
                        await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, stop.Token).ConfigureAwait(false);
                    }
                    break;
                }

                message.Write(buffer, 0, result.Count);
                if (result.EndOfMessage)
                {
                    var args = new DatagramConnectionEventArgs(message.ToArray(), result.MessageType == WebSocketMessageType.Text);
                    message.SetLength(0);
                    DatagramReceived?.Invoke(this, args);
                }
            }
        }
        catch (Exception e)
        {
            error = IsDisposed ? null : e;
            ws.Abort();
        }

        await RaiseDisconnectedAsync(new DatagramDisconnectedEventArgs(error)).ConfigureAwait(false);
    }

    private async Task RaiseDisconnectedAsync(DatagramDisconnectedEventArgs args)
    {
        if (DisconnectedAsync is not { } handlers)
        {
            return;
        }

        foreach (Func<DatagramDisconnectedEventArgs, Task> handler in handlers.GetInvocationList())
        {
            try
            {
                await handler(args).ConfigureAwait(false);
            }
            catch
            {
                // A failing handler must not keep the others from running; there is no one to report to.
            }
        }
    }
}
