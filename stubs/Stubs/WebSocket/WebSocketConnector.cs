// Stand-in for the WebSocket library: the connector that opens a
// client WebSocket through a SOCKS5 proxy (optionally over TLS to the proxy), with a hook to wrap
// the tunnelled stream (e.g. in TLS to the target) before the upgrade.

using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using Citrix.Networking.WebSocket.Core;

namespace Citrix.Networking.WebSocket;

public class WebSocketConnector
{
    private const int DefaultProxyPort = 1080;

    private readonly ClientWebSocket? webSocketClient;

    /// <param name="webSocketClient">Only its keep-alive interval is used; may be null.</param>
    public WebSocketConnector(ClientWebSocket? webSocketClient)
    {
        this.webSocketClient = webSocketClient;
    }

    /// <summary>The ws/wss URI of the WebSocket server.</summary>
    public Uri Uri { get; set; } = null!;

    /// <summary>Extra upgrade request headers.</summary>
    public ConnectOptions ConnectOptions { get; set; } = new();

    /// <summary>socks5://host:port, or socks5s://host:port for TLS to the proxy.</summary>
    public Uri ProxyUri { get; set; } = null!;

    /// <summary>Sent to the proxy as the SOCKS5 user name (with an empty password).</summary>
    public string ProxyArgsUnsecureString { get; set; } = "";

    /// <summary>Called with the tunnelled stream before the upgrade; the stream it returns is used from then on.</summary>
    public Func<WebSocketConnector, Stream, Task<Stream>>? StreamHookAsync { get; set; }

    /// <summary>Connects through the proxy, runs the hook, performs the upgrade and returns the open WebSocket.</summary>
    public async Task<System.Net.WebSockets.WebSocket> ConnectAsync(CancellationToken token)
    {
        if (Uri is null || ProxyUri is null)
        {
            throw new InvalidOperationException("Uri and ProxyUri must be set before connecting.");
        }
        bool proxyTls = ProxyUri.Scheme switch
        {
            "socks5" => false,
            "socks5s" => true,
            _ => throw new NotSupportedException($"Proxy scheme {ProxyUri.Scheme} is not supported; use socks5 or socks5s."),
        };

        var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        Stream? stream = null;
        // Disposing the socket on cancellation also unblocks steps that take no token (such as the hook).
        using var abortOnCancel = token.Register(socket.Dispose);
        try
        {
            await socket.ConnectAsync(ProxyUri.DnsSafeHost, ProxyUri.Port > 0 ? ProxyUri.Port : DefaultProxyPort, token).ConfigureAwait(false);
            stream = new NetworkStream(socket, ownsSocket: true);

            if (proxyTls)
            {
                var ssl = new SslStream(stream, leaveInnerStreamOpen: false);
                stream = ssl;
                await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = ProxyUri.IdnHost }, token).ConfigureAwait(false);
            }

            await Socks5.ConnectAsync(stream, ProxyArgsUnsecureString, Uri, token).ConfigureAwait(false);

            if (StreamHookAsync is { } hook)
            {
                stream = await hook(this, stream).ConfigureAwait(false);
            }

            await WebSocketUpgrade.PerformAsync(stream, Uri, ConnectOptions, token).ConfigureAwait(false);

            return System.Net.WebSockets.WebSocket.CreateFromStream(stream, isServer: false, subProtocol: null,
                keepAliveInterval: webSocketClient?.Options.KeepAliveInterval ?? TimeSpan.FromSeconds(30));
        }
        catch (Exception e)
        {
            stream?.Dispose();
            socket.Dispose();
            if (token.IsCancellationRequested && e is not OperationCanceledException)
            {
                throw new OperationCanceledException("Connecting through the proxy was cancelled.", e, token);
            }
            throw;
        }
    }
}
