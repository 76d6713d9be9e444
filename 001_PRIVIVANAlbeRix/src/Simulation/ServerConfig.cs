/*
 * Abstract settings for a simulated server: name, description, target process id, channel size,
 * and a Type each subclass supplies.
 */
using System;

namespace PRIVIVAN.AlbeRix.Simulation
{
	public abstract class ServerConfig
	{
        public string Name { get; set; }
        public string Description { get; set; }
        public int ProcessId { get; set; }
        public int ComChannelSize { get; set; }

        public abstract Type SimServerType { get; }
    }
}
