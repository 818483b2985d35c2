using SessionRecording.NamedPipe.Utilities;

namespace SessionRecording.NamedPipe.Interfaces
{
    /// <summary>
    /// One pipe server instance: it waits for a client, reads its framed messages and sends back.
    /// </summary>
    public interface ICommunicationServer
    {
        string ServerId { get; }

        /// <summary>
        /// Null until a handler subscribes, so raisers need a null check or ?.Invoke.
        /// </summary>
        event EventHandler<ClientConnectedEventArgs>? ClientConnectedEvent;

        event EventHandler<ClientDisconnectedEventArgs>? ClientDisconnectedEvent;

        event EventHandler<MessageReceivedEventArgs>? MessageReceivedEvent;

        void Start();

        void Stop();

        Task<TaskResult> SendMessage(string message);
    }

    public class ClientConnectedEventArgs : EventArgs
    {
        /// <summary>
        /// Defaults to an empty string rather than null, so handlers can compare or log it without
        /// a null check.
        /// </summary>
        public string ClientId { get; set; } = "";

        public int ClientSessionID { get; set; }
    }

    public class ClientDisconnectedEventArgs : EventArgs
    {
        public string ClientId { get; set; } = "";
    }

    public class MessageReceivedEventArgs : EventArgs
    {
        public string ClientId { get; set; } = "";

        public string Message { get; set; } = "";
    }
}
