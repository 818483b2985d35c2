// Stand-in for the gateway in front of the recording server: SOCKS5 (RFC 1928, user name/password
// of RFC 1929) over TLS with a self-signed certificate for 127.0.0.1 made at start. It takes the
// user name "StaTicket=<ticket>" where the ticket is the gateway cookie it was given or a gateway
// ticket the stand-in server issued, and forwards a CONNECT to the requested port on 127.0.0.1,
// whatever host it names.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace SrServer;

public sealed class Gateway : IDisposable
{
    private const string TicketPrefix = "StaTicket=";

    private readonly string _cookie;
    private readonly Func<string, bool> _isIssuedTicket;
    private readonly TcpListener _listener;

    public X509Certificate2 Certificate { get; }

    public Gateway(int port, string cookie, Func<string, bool> isIssuedTicket)
    {
        _cookie = cookie;
        _isIssuedTicket = isIssuedTicket;
        _listener = new TcpListener(IPAddress.Loopback, port);
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        Certificate = X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);
    }

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(AcceptLoop);
    }

    public void Dispose()
    {
        _listener.Stop();
    }

    private async Task AcceptLoop()
    {
        while (true)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(); }
            catch (Exception) { return; } // listener stopped
            _ = Task.Run(() => Handle(client));
        }
    }

    private async Task Handle(TcpClient client)
    {
        using (client)
        {
            try
            {
                using var tls = new SslStream(client.GetStream());
                await tls.AuthenticateAsServerAsync(Certificate);
                int? port = await Handshake(tls);
                if (port == null)
                    return;
                using var target = new TcpClient();
                try { await target.ConnectAsync(IPAddress.Loopback, port.Value); }
                catch (SocketException)
                {
                    await tls.WriteAsync(new byte[] { 5, 5, 0, 1, 0, 0, 0, 0, 0, 0 }); // connection refused
                    return;
                }
                await tls.WriteAsync(new byte[] { 5, 0, 0, 1, 127, 0, 0, 1, (byte)(port >> 8), (byte)port });
                var upstream = target.GetStream();
                await Task.WhenAny(tls.CopyToAsync(upstream), upstream.CopyToAsync(tls));
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"gateway connection failed: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Runs the greeting, the user name/password check and the request; returns the port to
    /// connect to, or null once the client has been refused.
    /// </summary>
    private async Task<int?> Handshake(Stream stream)
    {
        byte[] head = await Read(stream, 2);
        byte[] methods = await Read(stream, head[1]);
        if (head[0] != 5 || !methods.Contains((byte)2))
        {
            await stream.WriteAsync(new byte[] { 5, 0xFF });
            return null;
        }
        await stream.WriteAsync(new byte[] { 5, 2 });

        byte[] version = await Read(stream, 2);
        string user = Encoding.UTF8.GetString(await Read(stream, version[1]));
        await Read(stream, (await Read(stream, 1))[0]); // password, not used
        string ticket = user.StartsWith(TicketPrefix, StringComparison.Ordinal) ? user.Substring(TicketPrefix.Length) : "";
        bool accepted = ticket.Length > 0 && (ticket == _cookie || _isIssuedTicket(ticket));
        await stream.WriteAsync(new byte[] { 1, (byte)(accepted ? 0 : 1) });
        if (!accepted)
        {
            Console.Error.WriteLine($"gateway refused ticket '{ticket}'");
            return null;
        }

        byte[] request = await Read(stream, 4);
        int addressLength = request[3] switch { 1 => 4, 4 => 16, _ => (await Read(stream, 1))[0] };
        await Read(stream, addressLength); // host name or address, not used: always 127.0.0.1
        byte[] port = await Read(stream, 2);
        if (request[1] != 1)
        {
            await stream.WriteAsync(new byte[] { 5, 7, 0, 1, 0, 0, 0, 0, 0, 0 }); // command not supported
            return null;
        }
        return port[0] << 8 | port[1];
    }

    private static async Task<byte[]> Read(Stream stream, int length)
    {
        byte[] buffer = new byte[length];
        await stream.ReadExactlyAsync(buffer);
        return buffer;
    }
}
