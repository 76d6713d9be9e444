/*
 * Accepts TCP connections and hands each one to its user as a NetworkClient. A connection is
 * numbered and announced through ClientEventReceived (Connected) before its number is sent to the
 * connecting client, so the connection is registered before that client's Connect returns.
 * When the other end closes it, Disconnected is announced.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace PRIVIVAN.AlbeRix.Net
{
    /// <summary>
    /// Connected, Disconnected and the accepted clients' own events are raised on the accept thread
    /// or on each client's read thread, never on the thread that called Start.
    /// </summary>
    public class NetworkServer
    {
        public class ClientEvent
        {
            public enum EventType { Connected, Disconnected }

            public EventType Event { get; private set; }

            public ClientEvent(EventType evt)
            {
                Event = evt;
            }
        }

        /// <summary>
        /// Static, so numbers are shared by every server in the process; Interlocked.Increment
        /// makes the first connection 1, then 2, and so on, with no repeats across threads.
        /// </summary>
        private static int _nextClientId;

        private TcpListener _listener;
        /// <summary>
        /// Accepted connections are kept here until the other end closes them or Stop runs; every
        /// access holds the list's own lock.
        /// </summary>
        private readonly List<NetworkClient> _clients = new List<NetworkClient>();
        /// <summary>
        /// Volatile so that the accept thread sees a Stop made on another thread.
        /// </summary>
        private volatile bool _stopping;

        public event Action<NetworkClient, ClientEvent> ClientEventReceived;

        /// <summary>
        /// The port the server listens on (useful when started on port 0).
        /// </summary>
        public int Port { get; private set; }

        public NetworkServer()
        {
        }

        public void Start(IPAddress address, int port)
        {
            // Stopping first closes any earlier listener and its connections, so calling Start
            // again restarts the server; _stopping is cleared only after that.
            Stop();
            _stopping = false;
            _listener = new TcpListener(address, port);
            _listener.Start();
            // With port 0 the system picks a free port, and the listener's endpoint after Start
            // gives the real number.
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;

            var acceptThread = new Thread(AcceptThread);
            acceptThread.IsBackground = true;
            acceptThread.Name = "NetworkServer " + Port;
            // The listener is passed to the thread, so the thread keeps its own listener even
            // after Stop or a new Start replaces _listener.
            acceptThread.Start(_listener);
        }

        /// <summary>
        /// Stops listening and closes every accepted connection.
        /// </summary>
        public void Stop()
        {
            _stopping = true;
            var listener = _listener;
            _listener = null;
            if (listener != null)
            {
                // Stopping the listener makes a blocked AcceptTcpClient throw, which ends the
                // accept thread.
                listener.Stop();
            }

            NetworkClient[] clients;
            lock (_clients)
            {
                // Copied and cleared under the lock, while the clients are closed outside it.
                clients = _clients.ToArray();
                _clients.Clear();
            }
            foreach (var client in clients)
            {
                // Unhooked first, so a Disconnected raised afterwards on the client's read thread
                // no longer reaches this server.
                client.Disconnected -= Client_Disconnected;
                // Errors are swallowed so that one failing client does not keep the rest open.
                try { client.Disconnect(); }
                catch (Exception) { }
            }
        }

        private void AcceptThread(object state)
        {
            var listener = (TcpListener)state;
            while (!_stopping)
            {
                TcpClient tcpClient;
                try
                {
                    tcpClient = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    // Any accept failure, including the one caused by Stop, ends the thread.
                    return;
                }

                var client = new NetworkClient(tcpClient, Interlocked.Increment(ref _nextClientId));
                try
                {
                    lock (_clients)
                    {
                        // The order matters: registered and hooked, then Connected is raised, then
                        // the Id is sent, so the Connected handler has finished before the
                        // client's Connect returns; reading starts last, so handlers attached
                        // during Connected miss no data.
                        _clients.Add(client);
                    }
                    client.Disconnected += Client_Disconnected;
                    ClientEventReceived?.Invoke(client, new ClientEvent(ClientEvent.EventType.Connected));

                    client.SendId();
                    client.StartReading();
                }
                catch (Exception)
                {
                    // If the Connected handler or sending the Id throws, the connection is dropped
                    // without a Disconnected event and the loop goes on accepting.
                    lock (_clients)
                    {
                        _clients.Remove(client);
                    }
                    client.Disconnected -= Client_Disconnected;
                    client.Disconnect();
                }
            }
        }

        private void Client_Disconnected(NetworkClient client)
        {
            // Unhooked so a client is reported as gone only once.
            client.Disconnected -= Client_Disconnected;
            lock (_clients)
            {
                _clients.Remove(client);
            }
            ClientEventReceived?.Invoke(client, new ClientEvent(ClientEvent.EventType.Disconnected));
        }
    }
}
