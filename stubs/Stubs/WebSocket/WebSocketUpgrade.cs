// Stand-in for the WebSocket library: the client side of the HTTP/1.1
// WebSocket opening handshake (RFC 6455 section 4) over an already connected stream.

using System.Security.Cryptography;
using System.Text;
using Citrix.Networking.WebSocket.Core;

namespace Citrix.Networking.WebSocket;

internal static class WebSocketUpgrade
{
    private const string AcceptGuid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";
    private const int MaxResponseHeaderBytes = 16 * 1024;

    /// <summary>Sends the upgrade request and checks the 101 response; throws if the server refuses.</summary>
    public static async Task PerformAsync(Stream stream, Uri uri, ConnectOptions options, CancellationToken token)
    {
        string key = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
        string host = uri.HostNameType == UriHostNameType.IPv6 ? uri.Host : uri.IdnHost; // IPv6: bracketed, no scope
        if (!uri.IsDefaultPort)
        {
            host += ":" + uri.Port;
        }

        var request = new StringBuilder()
            .Append("GET ").Append(uri.PathAndQuery).Append(" HTTP/1.1\r\n")
            .Append("Host: ").Append(host).Append("\r\n")
            .Append("Upgrade: websocket\r\n")
            .Append("Connection: Upgrade\r\n")
            .Append("Sec-WebSocket-Key: ").Append(key).Append("\r\n")
            .Append("Sec-WebSocket-Version: 13\r\n");
        foreach (var header in options.RequestHeaders)
        {
            request.Append(header.Key).Append(": ").Append(header.Value).Append("\r\n");
        }
        request.Append("\r\n");

        await stream.WriteAsync(Encoding.UTF8.GetBytes(request.ToString()), token).ConfigureAwait(false);
        await stream.FlushAsync(token).ConfigureAwait(false);

        string[] lines = (await ReadHeaderBlockAsync(stream, token).ConfigureAwait(false)).Split("\r\n");
        string[] status = lines[0].Split(' ', 3);
        if (status.Length < 2 || !status[0].StartsWith("HTTP/", StringComparison.Ordinal) || status[1] != "101")
        {
            throw new System.Net.WebSockets.WebSocketException($"The server did not accept the WebSocket upgrade: {lines[0]}");
        }

        string expected = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + AcceptGuid)));
        string? accept = lines.Skip(1)
            .Select(line => line.Split(':', 2))
            .Where(parts => parts.Length == 2 && parts[0].Trim().Equals("Sec-WebSocket-Accept", StringComparison.OrdinalIgnoreCase))
            .Select(parts => parts[1].Trim())
            .FirstOrDefault();
        if (accept != expected)
        {
            throw new System.Net.WebSockets.WebSocketException($"The server's Sec-WebSocket-Accept ({accept ?? "missing"}) does not match the request key.");
        }
    }

    /// <summary>Reads byte by byte up to and including the blank line, so no WebSocket frame byte is consumed.</summary>
    private static async Task<string> ReadHeaderBlockAsync(Stream stream, CancellationToken token)
    {
        var bytes = new List<byte>(512);
        byte[] one = new byte[1];
        while (bytes.Count < 4 || bytes[^4] != '\r' || bytes[^3] != '\n' || bytes[^2] != '\r' || bytes[^1] != '\n')
        {
            if (bytes.Count >= MaxResponseHeaderBytes)
            {
                throw new IOException("The upgrade response headers are too long.");
            }
            await stream.ReadExactlyAsync(one, token).ConfigureAwait(false);
            bytes.Add(one[0]);
        }
        return Encoding.ASCII.GetString(bytes.ToArray(), 0, bytes.Count - 4);
    }
}
