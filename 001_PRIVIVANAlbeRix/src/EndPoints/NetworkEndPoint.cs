/*
 * Binds the endpoint framework to a NetworkClient, which is either handed in through
 * NetworkEndPointInfo.Client or created here against a SimServer looked up by connection string.
 * Connect picks a setup path from whether the info carries a client and records that choice in
 * _ownsNetworkClient. Disconnect reads the same flag to pick the matching teardown, so the flag
 * must describe the live connection until it is torn down. Received bytes go into the base data
 * buffer and are announced on the thread pool; client errors move State to Error, and a client
 * disconnect calls Disconnect. A static hook answers discovery by turning network server configs
 * into NetworkEndPointInfo objects.
 */
using PRIVIVAN.AlbeRix.Base;
using PRIVIVAN.AlbeRix.Config;
using PRIVIVAN.AlbeRix.Helpers;
using PRIVIVAN.AlbeRix.Logging;
using PRIVIVAN.AlbeRix.Net;
using PRIVIVAN.AlbeRix.Simulation;
using PRIVIVAN.AlbeRix.Simulation.Network;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PRIVIVAN.AlbeRix.EndPoints
{
    [EndPoint.ConfigSectionNameAttribute("EndPoints/NetworkEndPoint")]
    [AlbeRixName("Network Connection")]
    [AlbeRixStaticInit]
    public class NetworkEndPoint : BaseEndPoint
    {
        public enum Mode { Client, Server }
        private NetworkEndPointInfo _connectedEndPointInfo;
        private NetworkClient _networkClient;
        /// <summary>
        /// True when the current client came from the endpoint info; in that case this class only
        /// attaches and detaches its handlers and never connects or disconnects the client itself.
        /// </summary>
        private bool _ownsNetworkClient;
        /// <summary>
        /// Upper bound for waiting on the first frame after asking the server to load the app; once
        /// it passes, the connect carries on anyway.
        /// </summary>
        private const int ATTACH_TIMEOUT_MS = 5000;

        static NetworkEndPoint()
        {
            // Runs once, when the type is first initialised; from then on every discovery request
            // reaches OnDiscovery, which filters by endpoint type.
            EndPoint.Discovery += OnDiscovery;
        }

        #region Public Methods

        public NetworkEndPoint() : base() { }

        public override void Connect(IEndPointInfo endPointInfo)
        {
            //make sure we're not connected first, with the client and mode we connected with
            this.Disconnect();
            // Any other info type takes the created-client path, where the type check throws
            // ArgumentException after PreConnect has run.
            if (endPointInfo is NetworkEndPointInfo)
            {
                NetworkEndPointInfo netEndPointInfo = endPointInfo as NetworkEndPointInfo;
                if (netEndPointInfo.Client != null)
                {
                    _networkClient = netEndPointInfo.Client;
                    // The supplied client is used as given; nothing in this class calls Connect on
                    // it, so it must already be connected.
                    _ownsNetworkClient = true;
                }
                else
                {
                    _ownsNetworkClient = false;
                }
            }
            else
            {
                _ownsNetworkClient = false;
            }

            if (_ownsNetworkClient)
            {
                ConnectOwnNetworkClient(endPointInfo);
            }
            else
            {
                ConnectNoNetworkClient(endPointInfo);
            }
        }

        public override void Disconnect()
        {
            // Both teardown paths return at once unless State is Connected or Error, so a second
            // call does nothing.
            if (_ownsNetworkClient)
            {
                DisconnectOwnNetworkClient();
            }
            else
            {
                DisconnectNoNetworkClient();
            }
        }

        public override void Send(byte[] data)
        {
            byte[] dataToSend = data;
            // Send works only after a Connect, which sets _connectedEndPointInfo and
            // _networkClient; a wrapper's return value is sent in place of the raw bytes.
            if (_connectedEndPointInfo.TransmissionWrapper != null)
            {
                dataToSend = _connectedEndPointInfo.TransmissionWrapper(data);
            }
            _networkClient.Send(dataToSend);
        }

        public override void Send(EndPointArgs args, byte[] data)
        {
        }

        public override void Send(EndPointArgs args, byte[] data, uint numMessages, uint timeout)
        {
        }

        public override void Send(byte[] data, int timeout)
        {
        }

        public override void FlushReceiveBuffers()
        {
        }

        public override IEndPointInfo GetEndPointInfo(IDictionary<string, string> parameters)
        {
            return GetEndPointInfoForType<NetworkEndPointInfo>(parameters);
        }

        public override IEndPointCommandResult SendCommand(IEndPointCommand command)
        {
            return new GenericEndPointCommandResult(0);
        }
        #endregion

        /// <summary>
        /// Creates its own client to the server named by the connection string, launches that
        /// server, asks it to load the app for this client's Id, then waits for the first frame
        /// before reporting Connected.
        /// </summary>
        private void ConnectNoNetworkClient(IEndPointInfo endPointInfo)
        {
            //make sure we're not connected first and clear the old buffers
            this.Disconnect();
            base.PreConnect(endPointInfo);

            _connectedEndPointInfo = endPointInfo as NetworkEndPointInfo;
            if(_connectedEndPointInfo == null)
            {
                throw new ArgumentException("Invalid IEndPointInfoType. The type for "
                    + typeof(NetworkEndPoint).Name + " must be: "
                    + typeof(NetworkEndPointInfo).Name + ". Instead got: " + endPointInfo.GetType().Name);
            }

            EndPointConfig config = null;
            try
            {
                config = EndPoint.GetEndPointConfiguration(this.GetType());
            }
            catch(Exception ex)
            {
                Log.AppLog.ErrorException("Unable to find endpoint configuration from type: "
                    + this.GetType().ToString(), ex);
            }

            //check to see if there's a corresponding SimServer created with the same connection string
            ServerConfigNetwork serverConfig = SimServer.GetServerConfig(endPointInfo.ConnectionString) as ServerConfigNetwork;
            // The config lookup and the launch use the same connection string, so the address and
            // port used below belong to the server being launched.
            SimServer.LaunchServer(endPointInfo.ConnectionString);

            _networkClient = new NetworkClient();
            // The client connects before any handler is attached, so frames arriving in that gap
            // are not buffered.
            _networkClient.Connect(serverConfig.ServerAddress, serverConfig.ServerPort);
            //register for network client data reception
            _networkClient.DataReceived += _networkClient_DataReceived;
            _networkClient.Disconnected += _networkClient_Disconnected;
            _networkClient.OnError += _networkClient_OnError;
            //the server drops what comes before it has given the client to the app, which then broadcasts: wait for its first frame
            var attached = new System.Threading.ManualResetEvent(false);
            // Any frame sets the event; the regular handler added above also receives that frame,
            // so the first frame still reaches the data buffer.
            Action<NetworkClient, NetworkClient.NetworkData> onAttached = (c, d) => attached.Set();
            _networkClient.DataReceived += onAttached;

            // ClientId tells the server which of its connections the loaded app is to be attached
            // to.
            SimServer.SendMessage(serverConfig.Name, new SimServerLoadAppMessage()
            {
                AppName = serverConfig.Name,
                ClientId = _networkClient.Id
            });
            // The result of WaitOne is ignored, so State becomes Connected whether or not a frame
            // arrived within the timeout.
            attached.WaitOne(ATTACH_TIMEOUT_MS);
            // Removing the lambda keeps later frames from signalling an event nobody waits on any
            // more.
            _networkClient.DataReceived -= onAttached;
            this.State = EndPointState.Connected;
            base.PostConnect(endPointInfo);
        }

        private void ConnectOwnNetworkClient(IEndPointInfo endPointInfo)
        {
            //make sure we're not connected first and clear the old buffers
            this.Disconnect();
            base.PreConnect(endPointInfo);

            _connectedEndPointInfo = endPointInfo as NetworkEndPointInfo;
            if (_connectedEndPointInfo == null)
            {
                throw new ArgumentException("Invalid IEndPointInfoType. The type for "
                    + typeof(NetworkEndPoint).Name + " must be: "
                    + typeof(NetworkEndPointInfo).Name + ". Instead got: " + endPointInfo.GetType().Name);
            }

            // State becomes Connected before the handlers are attached, with no wait for a frame,
            // because the client is already in use.
            this.State = EndPointState.Connected;
            //register for network client data reception
            _networkClient.DataReceived += _networkClient_DataReceived;
            _networkClient.Disconnected += _networkClient_Disconnected;
            _networkClient.OnError += _networkClient_OnError;
            base.PostConnect(endPointInfo);
        }

        private void DisconnectNoNetworkClient()
        {
            //only attempt to disconnect if we are connected (or the network client has reported an error)
            if (this.State == EndPointState.Connected || this.State == EndPointState.Error)
            {
                //unregister for network client data reception
                _networkClient.DataReceived -= _networkClient_DataReceived;
                // The handlers are removed before the client is disconnected below, so a
                // Disconnected event raised by that call cannot re-enter Disconnect.
                _networkClient.Disconnected -= _networkClient_Disconnected;
                _networkClient.OnError -= _networkClient_OnError;
                base.PreDisconnect();
                base.PostDisconnect();
                //stop our SimServer, but do not remove it
                try
                {
                    // Failures while stopping the server or closing the client are swallowed so
                    // the endpoint still reaches Disconnected.
                    SimServer.StopServer(_connectedEndPointInfo.ConnectionString);
                }
                catch (Exception) { }

                try
                {
                    _networkClient.Disconnect();
                }
                catch (Exception) { }
                this.State = EndPointState.Disconnected;
                // The old state passed here is fixed at Connected, even when the endpoint was
                // leaving Error.
                OnDeviceStateChanged(new EndPointStateChangedArgs(EndPointState.Connected, EndPointState.Disconnected));
            }
        }

        /// <summary>
        /// Only detaches this endpoint from the supplied client; the client stays open and no
        /// server is stopped.
        /// </summary>
        private void DisconnectOwnNetworkClient()
        {
            //only attempt to disconnect if we are connected (or the network client has reported an error)
            if (this.State == EndPointState.Connected || this.State == EndPointState.Error)
            {
                base.PreDisconnect();
                base.PostDisconnect();
                //unregister for network client data reception
                _networkClient.DataReceived -= _networkClient_DataReceived;
                _networkClient.Disconnected -= _networkClient_Disconnected;
                _networkClient.OnError -= _networkClient_OnError;
                this.State = EndPointState.Disconnected;
                OnDeviceStateChanged(new EndPointStateChangedArgs(EndPointState.Connected, EndPointState.Disconnected));
            }
        }

        /// <summary>
        /// discoverParams are not read; the result holds one info for each ServerConfigNetwork
        /// among all server configs, and other config kinds are skipped.
        /// </summary>
        private static IList<IEndPointInfo> DiscoverEndPoints(params object[] discoverParams)
        {
            List<IEndPointInfo> ret = new List<IEndPointInfo>();

            List<ServerConfig> serverConfigs = SimServer.GetAllServerConfigs();
            foreach(ServerConfig serverConfig in serverConfigs)
            {
                if(serverConfig is ServerConfigNetwork)
                {
                    ret.Add(ServerConfigToEndPointInfo(serverConfig as ServerConfigNetwork));
                }
            }

            return ret;
        }

        private static NetworkEndPointInfo ServerConfigToEndPointInfo(ServerConfigNetwork config)
        {
            // ConnectionString takes the server's Name, the key that the created-client path later
            // passes to GetServerConfig and LaunchServer; Client stays null, so a discovered info
            // always takes that path.
            return new NetworkEndPointInfo()
            {
                Description = config.Description,
                ConnectionString = config.Name,
                IPAddress = config.ServerAddress,
                Port = config.ServerPort,
                TransmissionWrapper = config.TransmissionWrapper,
                HardwareHandlesTransport = false
            };
        }

        private static void OnDiscovery(EndPoint.EndPointDiscoveryEventArg arg)
        {
            // An exact type match is required, so a request for a subclass type gets no entries
            // from this handler.
            if(arg.EndPointType == typeof(NetworkEndPoint))
            {
                arg.EndPoints.AddRange(DiscoverEndPoints(arg.DiscoverParams));
            }
        }

        #region Private Methods

        #region NetworkClient Functions

        /// <summary>
        /// Callback for when the network client has data. Any data the network client received it will
        /// add to the bytes data of the event args and fire the data available event. Events are always
        /// fired in their own thread.
        /// </summary>
        /// <param name="client"></param>
        /// <param name="data"></param>
        private void _networkClient_DataReceived(NetworkClient client, NetworkClient.NetworkData data)
        {
            // The args carry no bytes; listeners read them from the data buffer filled on the next
            // line.
            EndPointDataAvailableEventArgs eventArgs = new EndPointDataAvailableEventArgs();

            // The write happens on the client's callback thread before the notification is queued,
            // so the bytes are buffered by the time listeners run.
            this.WriteToDataBuffer(data.Data, 0, data.Data.Length);

            System.Threading.ThreadPool.QueueUserWorkItem((state) =>
            {
                this.OnDataAvailable(this, eventArgs);
            });
        }

        /// <summary>
        /// Callback for when the network client reports an error. Puts the endpoint into the error state.
        /// </summary>
        /// <param name="obj"></param>
        private void _networkClient_OnError(NetworkClient obj)
        {
            // Keeping the previous state lets the event report the real transition, e.g. Connected
            // to Error.
            EndPointState oldState = State;
            this.State = EndPointState.Error;
            OnDeviceStateChanged(new EndPointStateChangedArgs(oldState, State));
        }

        private void _networkClient_Disconnected(NetworkClient obj)
        {
            // In the created-client path this also stops the server and calls Disconnect on the
            // already closed client, whose exceptions are swallowed.
            this.Disconnect();
        }
        #endregion

        #endregion
    }

    public class NetworkEndPointInfo : IEndPointInfo, ICloneable
    {
        public delegate byte[] TransmissionWrapperType(byte[] data);

        [AlbeRixName("ConnectionString")]
        public string ConnectionString { get; set; }

        [AlbeRixName("Description")]
        public string Description { get; set; }
        public bool HardwareHandlesTransport { get; set; }
        public NetworkEndPoint.Mode Mode { get; set; }
        public System.Net.IPAddress IPAddress { get; set; }
        public int Port { get; set; }
        /// <summary>
        /// A non-null Client sends Connect down the path that uses this client instead of creating
        /// one.
        /// </summary>
        public NetworkClient Client { get; set; }

        public TransmissionWrapperType TransmissionWrapper { get; set; }

        public Type EndPointType
        {
            get
            {
                return typeof(NetworkEndPoint);
            }
        }

        public NetworkEndPointInfo()
        {
            
        }
        #region ICloneable Member

        public object Clone()
        {
            // MemberwiseClone is shallow: the clone shares the same NetworkClient, IPAddress and
            // wrapper delegate as the original.
            return this.MemberwiseClone();
        }

        #endregion

        public override string ToString()
        {
            // Port, Client and the wrapper are not part of this text.
            return string.Format("[{0}] - \n\tConnection String:{1}\n\tDescription:{2}\n\tMode:{3}\n\tIP Address: {4}", this.GetType(), this.ConnectionString, this.Description, this.Mode, this.IPAddress);
        }
    }
}
