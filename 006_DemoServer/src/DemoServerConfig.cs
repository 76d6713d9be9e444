/*
 * Holds the demo server's network settings on top of the base configuration, starting with a
 * loopback address and port.
 */
using PRIVIVAN.AlbeRix;
using PRIVIVAN.AlbeRix.Config;

namespace DemoServer
{
    class DemoServerConfig : DefaultConfigWin
    {
        public string NetworkAddress { get; set; }
        public string NetworkPort { get; set; }

        public DemoServerConfig(object[] args) : base(args)
        {
            // Set after the base constructor has taken the arguments; the port is kept as a
            // string.
            NetworkAddress = "127.0.0.1";
            NetworkPort = "6006";
        }
    }
}
