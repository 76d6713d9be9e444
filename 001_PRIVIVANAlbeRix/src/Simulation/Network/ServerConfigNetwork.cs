using System;
using System.Net;
using PRIVIVAN.AlbeRix.EndPoints;

namespace PRIVIVAN.AlbeRix.Simulation.Network
{
    /// <summary>
    /// A simulation server reached over the network: the program at ServerPath, which tells its
    /// address and port in a SimServerNetworkInitMessage when launched.
    /// </summary>
    public class ServerConfigNetwork : ServerConfig
    {
        public string ServerPath { get; set; }
        public IPAddress ServerAddress { get; set; }
        public int ServerPort { get; set; }
        public NetworkEndPointInfo.TransmissionWrapperType TransmissionWrapper { get; set; }

        public override Type SimServerType
        {
            get { return typeof(NetworkEndPoint); }
        }
    }
}
