/*
 * Creates IComLink instances by reflection from a type or type name, and relays every link's state
 * changes and received data to process-wide static events.
 */
using System;
using PRIVIVAN.AlbeRix.Application;
using PRIVIVAN.AlbeRix.ComEngine;
using PRIVIVAN.AlbeRix.EndPoints;
namespace PRIVIVAN.AlbeRix.ComLinks
{
	public class ComLink
	{
		public static IComLink Create(string type)
		{
			return Create(Type.GetType(type));
		}

		public static IComLink Create(Type type)
		{
			// Needs a public parameterless constructor; a type that does not implement IComLink
			// yields null rather than an exception.
			return Activator.CreateInstance(type) as IComLink;
		}

		public class ComLinkStateChangedEventArg
		{
			public DeviceState State { get; }
			public IComLink Link { get; }

			public ComLinkStateChangedEventArg(IComLink link, DeviceState state)
			{
				Link = link;
				State = state;
			}
		}

		public static event EventHandler<ComLinkStateChangedEventArg> ComLinkStateChanged;

		internal static void OnComLinkStateChanged(object sender, ComLinkStateChangedEventArg arg)
		{
			// A throwing subscriber cannot break the raising link, but handlers after it in the
			// invocation list are skipped.
			try
			{
				ComLinkStateChanged?.Invoke(sender, arg);
			}
			catch (Exception)
			{
				
			}
		}

		public static event EventHandler<ComLinkDataEventArgs> ComLinkDataReceived;

		internal static void OnComLinkDataReceived(object sender, ComLinkDataEventArgs arg)
		{
			try
			{
				ComLinkDataReceived?.Invoke(sender, arg);
			}
			catch (Exception)
			{
				
			}
		}
	}
}
