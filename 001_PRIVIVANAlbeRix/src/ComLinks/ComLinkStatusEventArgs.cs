/*
 * Event arguments reporting a link status change as an EventType, with an optional exception that
 * is null when none is given.
 */
using System;

namespace PRIVIVAN.AlbeRix.ComLinks
{
	public class ComLinkStatusEventArgs : EventArgs
	{
		public enum EventType
		{
			Connecting,
			Connected,
			ConnectionFailed,
			Disconnecting,
			Disconnected,
			DisconnectFailed,
			Error,
			ConnectionLost
		};

		public EventType Event { get; private set; }
		public Exception Error { get; private set; }

		public ComLinkStatusEventArgs(EventType evt, Exception error = null)
		{
			Event = evt;
			Error = error;
		}
	}
}
