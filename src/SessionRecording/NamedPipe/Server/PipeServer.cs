using System.Collections.Concurrent;
using System.IO.Pipes;
using SessionRecording.NamedPipe.Interfaces;
using SessionRecording.NamedPipe.Utilities;

namespace SessionRecording.NamedPipe.Server
{
    /// <summary>
    /// Serves one pipe name to many clients. Each client gets its own InternalPipeServer, and one
    /// more instance is always left waiting for the next client.
    /// </summary>
    public class PipeServer
    {
        public event EventHandler<ClientConnectedEventArgs>? ClientConnectedEvent;

        public event EventHandler<ClientDisconnectedEventArgs>? ClientDisconnectedEvent;

        public event EventHandler<MessageReceivedEventArgs>? MessageReceivedEvent;

        /// <summary>
        /// The pipe name this server serves.
        /// </summary>
        public string ServerId => _pipeName;

        private readonly string _pipeName;

        /// <summary>
        /// Every live instance by its id, the waiting one included.
        /// </summary>
        private readonly ConcurrentDictionary<string, ICommunicationServer> _servers = new ConcurrentDictionary<string, ICommunicationServer>();

        /// <summary>
        /// Ids of the instances whose client passed the signature check.
        /// </summary>
        private readonly ConcurrentDictionary<string, bool> _connectedClients = new ConcurrentDictionary<string, bool>();

        public PipeServer(string pipeName)
        {
            _pipeName = pipeName;
        }

        public void Start()
        {
            StartNamedPipeServer();
        }

        public void Stop()
        {
            foreach (var server in _servers.Values)
            {
                StopNamedPipeServer(server);
            }
            _servers.Clear();
            _connectedClients.Clear();
        }

        /// <summary>
        /// Sends to every connected client.
        /// </summary>
        public Task SendMessage(string message)
        {
            return Task.WhenAll(_connectedClients.Keys.Select(clientId => SendMessage(message, clientId)));
        }

        public Task SendMessage(string message, string clientId)
        {
            if (_servers.TryGetValue(clientId, out var server))
            {
                return server.SendMessage(message);
            }

            Log.TraceInformation($"PipeServer: no client {clientId} to send to");
            return Task.CompletedTask;
        }

        private void StartNamedPipeServer()
        {
            var server = new InternalPipeServer(_pipeName, NamedPipeServerStream.MaxAllowedServerInstances);
            _servers[server.Id] = server;

            server.ClientConnectedEvent += ClientConnectedHandler;
            server.ClientDisconnectedEvent += ClientDisconnectedHandler;
            server.MessageReceivedEvent += MessageReceivedHandler;

            server.Start();
        }

        private void StopNamedPipeServer(ICommunicationServer server)
        {
            try
            {
                server.Stop();
            }
            catch (Exception e)
            {
                Log.TraceInformation($"PipeServer: stopping {server.ServerId} failed: {e.Message}");
            }
        }

        private void ClientConnectedHandler(object? sender, ClientConnectedEventArgs eventArgs)
        {
            _connectedClients[eventArgs.ClientId] = true;
            ClientConnectedEvent.SafeInvoke(this, eventArgs);
            // The instance now serves this client, so another one waits for the next.
            StartNamedPipeServer();
        }

        /// <summary>
        /// A client that was never connected is one whose signature was rejected: its instance was
        /// the waiting one, so a new one replaces it, and nothing is reported for it.
        /// </summary>
        private void ClientDisconnectedHandler(object? sender, ClientDisconnectedEventArgs eventArgs)
        {
            if (_connectedClients.TryRemove(eventArgs.ClientId, out _))
            {
                ClientDisconnectedEvent.SafeInvoke(this, eventArgs);
            }
            else
            {
                StartNamedPipeServer();
            }

            if (_servers.TryRemove(eventArgs.ClientId, out var server))
            {
                StopNamedPipeServer(server);
            }
        }

        private void MessageReceivedHandler(object? sender, MessageReceivedEventArgs eventArgs)
        {
            MessageReceivedEvent.SafeInvoke(this, eventArgs);
        }
    }
}
