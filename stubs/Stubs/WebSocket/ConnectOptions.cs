// Stand-in for the WebSocket library: the options for opening a
// WebSocket connection (extra upgrade request headers and server certificate check).

using System.Net.Security;

namespace Citrix.Networking.WebSocket.Core;

public class ConnectOptions
{
    private readonly List<KeyValuePair<string, string>> headers = new();

    /// <summary>Server certificate check for a direct wss connection; null means default validation.</summary>
    public RemoteCertificateValidationCallback? RemoteCertificateValidationCallback { get; set; }

    /// <summary>Extra headers for the upgrade request, in the order first set.</summary>
    public IReadOnlyList<KeyValuePair<string, string>> RequestHeaders => headers;

    /// <summary>Adds a header, or replaces the value of one with the same name (case-insensitive).</summary>
    public void SetRequestHeader(string name, string value)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        ArgumentNullException.ThrowIfNull(value);
        if (name.AsSpan().IndexOfAny(":\r\n") >= 0 || value.AsSpan().IndexOfAny('\r', '\n') >= 0)
        {
            throw new ArgumentException($"Header {name} contains a character not allowed in a header.");
        }

        int index = headers.FindIndex(h => string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase));
        if (index >= 0)
        {
            headers[index] = new(headers[index].Key, value);
        }
        else
        {
            headers.Add(new(name, value));
        }
    }
}
