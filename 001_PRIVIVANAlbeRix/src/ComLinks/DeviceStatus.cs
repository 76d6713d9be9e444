/*
 * A device's status as returned by a link: just whether it is ready.
 */
namespace PRIVIVAN.AlbeRix.ComLinks
{
	public class DeviceStatus
	{
		public bool DeviceReady { get; set; }

		public DeviceStatus()
		{
		}
	}
}
