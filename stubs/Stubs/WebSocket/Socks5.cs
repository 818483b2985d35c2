// Stand-in for the WebSocket library: the SOCKS5 client handshake
// (RFC 1928 with RFC 1929 username/password) its connector uses to reach the target through a proxy.

using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Citrix.Networking.WebSocket;

internal static class Socks5
{
    private const byte Version = 0x05;
    private const byte MethodUserPassword = 0x02;
    private const byte MethodNoneAcceptable = 0xFF;
    private const byte AuthVersion = 0x01;
    private const byte CommandConnect = 0x01;
    private const byte AddressIPv4 = 0x01;
    private const byte AddressDomain = 0x03;
    private const byte AddressIPv6 = 0x04;

    /// <summary>
    /// Authenticates with <paramref name="userName"/> and an empty password, then asks the proxy to
    /// connect to host:port. On return the stream carries the tunnelled connection.
    /// </summary>
    public static async Task ConnectAsync(Stream stream, string userName, Uri target, CancellationToken token)
    {
        byte[] user = Encoding.UTF8.GetBytes(userName);
        if (user.Length > 255)
        {
            throw new ArgumentException("The SOCKS5 user name is longer than 255 bytes.", nameof(userName));
        }

        // Greeting: offer username/password only.
        await stream.WriteAsync(new byte[] { Version, 1, MethodUserPassword }, token).ConfigureAwait(false);
        byte[] reply = new byte[2];
        await stream.ReadExactlyAsync(reply, token).ConfigureAwait(false);
        if (reply[0] != Version)
        {
            throw new IOException($"The proxy answered with SOCKS version {reply[0]}, not 5.");
        }
        if (reply[1] != MethodUserPassword)
        {
            throw new IOException(reply[1] == MethodNoneAcceptable
                ? "The proxy accepts no offered authentication method."
                : $"The proxy chose authentication method {reply[1]}, which was not offered.");
        }

        // RFC 1929: VER, ULEN, UNAME, PLEN (0), no password bytes.
        var auth = new byte[3 + user.Length];
        auth[0] = AuthVersion;
        auth[1] = (byte)user.Length;
        user.CopyTo(auth, 2);
        auth[^1] = 0;
        await stream.WriteAsync(auth, token).ConfigureAwait(false);
        await stream.ReadExactlyAsync(reply, token).ConfigureAwait(false);
        if (reply[1] != 0)
        {
            throw new IOException($"The proxy rejected the credentials (status {reply[1]}).");
        }

        // CONNECT request: VER, CMD, RSV, ATYP, DST.ADDR, DST.PORT.
        var request = new List<byte> { Version, CommandConnect, 0 };
        request.AddRange(EncodeAddress(target));
        int port = target.Port;
        if (port is < 1 or > 65535)
        {
            throw new ArgumentException($"The target URI {target} has no usable port.", nameof(target));
        }
        request.Add((byte)(port >> 8));
        request.Add((byte)port);
        await stream.WriteAsync(request.ToArray(), token).ConfigureAwait(false);

        // Reply: VER, REP, RSV, ATYP, BND.ADDR, BND.PORT; the bound address is read and dropped.
        byte[] head = new byte[4];
        await stream.ReadExactlyAsync(head, token).ConfigureAwait(false);
        if (head[0] != Version)
        {
            throw new IOException($"The proxy answered with SOCKS version {head[0]}, not 5.");
        }
        if (head[1] != 0)
        {
            throw new IOException($"The proxy refused to connect to {target.Host}:{port}: {DescribeReply(head[1])}.");
        }
        int addressLength = head[3] switch
        {
            AddressIPv4 => 4,
            AddressIPv6 => 16,
            AddressDomain => await ReadByteAsync(stream, token).ConfigureAwait(false),
            _ => throw new IOException($"The proxy replied with unknown address type {head[3]}."),
        };
        await stream.ReadExactlyAsync(new byte[addressLength + 2], token).ConfigureAwait(false);
    }

    private static byte[] EncodeAddress(Uri target)
    {
        if (target.HostNameType is UriHostNameType.IPv4 or UriHostNameType.IPv6)
        {
            IPAddress address = IPAddress.Parse(target.Host.Trim('[', ']'));
            byte type = address.AddressFamily == AddressFamily.InterNetworkV6 ? AddressIPv6 : AddressIPv4;
            return [type, .. address.GetAddressBytes()];
        }

        byte[] name = Encoding.ASCII.GetBytes(target.IdnHost);
        if (name.Length is 0 or > 255)
        {
            throw new ArgumentException($"The host name of {target} cannot be sent to a SOCKS5 proxy.", nameof(target));
        }
        return [AddressDomain, (byte)name.Length, .. name];
    }

    private static async Task<int> ReadByteAsync(Stream stream, CancellationToken token)
    {
        byte[] one = new byte[1];
        await stream.ReadExactlyAsync(one, token).ConfigureAwait(false);
        return one[0];
    }

    private static string DescribeReply(byte code) => code switch
    {
        1 => "general failure",
        2 => "not allowed by ruleset",
        3 => "network unreachable",
        4 => "host unreachable",
        5 => "connection refused",
        6 => "TTL expired",
        7 => "command not supported",
        8 => "address type not supported",
        _ => $"reply code {code}",
    };
}
