/*
 * One end of a TCP connection. A client made with the public constructor connects to a
 * NetworkServer; the server makes one for each connection it accepts. Both ends carry the same Id:
 * the server numbers the connection, registers it, then sends the number (4 bytes, little-endian)
 * as the first bytes on the stream, and Connect returns only after it has read them. After that,
 * bytes pass unchanged in both directions; received bytes are raised from a background thread.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace PRIVIVAN.AlbeRix.Net
{
    public class NetworkClient
    {
        public class NetworkData
        {
            public byte[] Data { get; private set; }

            public NetworkData(byte[] data)
            {
                Data = data;
            }
        }

        private const int ID_TIMEOUT = 5000;
        private const int READ_BUFFER_SIZE = 4096;

        private TcpClient _tcpClient;
        private NetworkStream _stream;
        private readonly object _sendLock = new object();
        private volatile bool _closing;

        /// <summary>
        /// Raised from the read thread with the bytes just received.
        /// </summary>
        public event Action<NetworkClient, NetworkData> DataReceived;

        /// <summary>
        /// Raised when the other end closes the connection (not on a local Disconnect).
        /// </summary>
        public event Action<NetworkClient> Disconnected;

        /// <summary>
        /// Raised when reading from or writing to the connection fails.
        /// </summary>
        public event Action<NetworkClient> OnError;

        /// <summary>
        /// The connection's number, the same on the client and on the server end.
        /// </summary>
        public int Id { get; private set; }

        public NetworkClient()
        {
        }

        internal NetworkClient(TcpClient acceptedClient, int id)
        {
            Id = id;
            _tcpClient = acceptedClient;
            _tcpClient.NoDelay = true;
            _stream = _tcpClient.GetStream();
        }

        /// <summary>
        /// Connects to a NetworkServer and returns once the server has registered the connection
        /// and sent its Id.
        /// </summary>
        public void Connect(IPAddress address, int port)
        {
            Disconnect();
            _closing = false;

            var tcpClient = new TcpClient(address.AddressFamily);
            try
            {
                tcpClient.NoDelay = true;
                tcpClient.Connect(address, port);
                var stream = tcpClient.GetStream();

                stream.ReadTimeout = ID_TIMEOUT;
                byte[] idBytes = new byte[4];
                int read = 0;
                while (read < idBytes.Length)
                {
                    int n = stream.Read(idBytes, read, idBytes.Length - read);
                    if (n <= 0)
                    {
                        throw new SocketException((int)SocketError.ConnectionReset);
                    }
                    read += n;
                }
                stream.ReadTimeout = Timeout.Infinite;

                Id = BitConverter.ToInt32(idBytes, 0);
                _tcpClient = tcpClient;
                _stream = stream;
            }
            catch (Exception)
            {
                tcpClient.Close();
                throw;
            }

            StartReading();
        }

        /// <summary>
        /// Writes the bytes to the connection as they are.
        /// </summary>
        public void Send(byte[] data)
        {
            var stream = _stream;
            if (stream == null)
            {
                throw new InvalidOperationException("Network client is not connected.");
            }

            try
            {
                lock (_sendLock)
                {
                    stream.Write(data, 0, data.Length);
                }
            }
            catch (Exception)
            {
                if (!_closing)
                {
                    OnError?.Invoke(this);
                }
                throw;
            }
        }

        /// <summary>
        /// Closes the connection. Raises no event.
        /// </summary>
        public void Disconnect()
        {
            // The read thread ends by itself once the socket is closed.
            Close();
        }

        internal void SendId()
        {
            lock (_sendLock)
            {
                _stream.Write(BitConverter.GetBytes(Id), 0, 4);
            }
        }

        internal void StartReading()
        {
            var readThread = new Thread(ReadThread);
            readThread.IsBackground = true;
            readThread.Name = "NetworkClient " + Id;
            readThread.Start(_stream);
        }

        private void ReadThread(object state)
        {
            var stream = (NetworkStream)state;
            byte[] buffer = new byte[READ_BUFFER_SIZE];

            while (true)
            {
                int n;
                try
                {
                    n = stream.Read(buffer, 0, buffer.Length);
                }
                catch (Exception)
                {
                    if (!_closing)
                    {
                        OnError?.Invoke(this);
                        RemoteClosed();
                    }
                    return;
                }

                if (n <= 0)
                {
                    if (!_closing)
                    {
                        RemoteClosed();
                    }
                    return;
                }

                byte[] data = new byte[n];
                Array.Copy(buffer, data, n);
                try
                {
                    DataReceived?.Invoke(this, new NetworkData(data));
                }
                catch (Exception)
                {
                    // a failing handler must not end the connection
                }
            }
        }

        private void RemoteClosed()
        {
            Close();
            Disconnected?.Invoke(this);
        }

        private void Close()
        {
            _closing = true;
            var tcpClient = _tcpClient;
            _tcpClient = null;
            _stream = null;
            if (tcpClient != null)
            {
                tcpClient.Close();
            }
        }
    }
}
