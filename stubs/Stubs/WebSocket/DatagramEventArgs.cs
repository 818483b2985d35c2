// Stand-in for the WebSocket library: the event data of the
// datagram client (one received message; the end of the connection).

using System.Text;

namespace Citrix.Networking.WebSocket.Datagram;

/// <summary>One whole WebSocket message, text or binary.</summary>
public class DatagramConnectionEventArgs : EventArgs
{
    private readonly byte[] data;

    public DatagramConnectionEventArgs(byte[] data, bool isText)
    {
        this.data = data ?? throw new ArgumentNullException(nameof(data));
        IsText = isText;
    }

    public bool IsText { get; }

    /// <summary>The message decoded as UTF-8.</summary>
    public string GetText() => Encoding.UTF8.GetString(data);

    /// <summary>The raw message bytes.</summary>
    public byte[] GetBlob() => data;
}

/// <summary>Raised when the connection's receive loop ends; Exception is set when it ended by an error.</summary>
public class DatagramDisconnectedEventArgs : EventArgs
{
    public DatagramDisconnectedEventArgs(Exception? exception = null)
    {
        Exception = exception;
    }

    public Exception? Exception { get; }
}
