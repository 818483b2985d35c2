// Stand-in for the WebSocket library: options of the
// datagram client, letting the caller supply its own way of opening the WebSocket.

using System.Net.WebSockets;
using Citrix.Networking.WebSocket.Core;

namespace Citrix.Networking.WebSocket.Datagram;

public class DatagramOptions
{
    /// <summary>
    /// When set, the client calls this instead of connecting directly. It receives the client socket
    /// given to the datagram client (may be null), the target URI, the connect options and a token
    /// bounding the connect time, and returns an open WebSocket.
    /// </summary>
    public Func<ClientWebSocket?, Uri, ConnectOptions, CancellationToken, Task<System.Net.WebSockets.WebSocket>>? CustomConnectWebSocketAsync { get; set; }
}
