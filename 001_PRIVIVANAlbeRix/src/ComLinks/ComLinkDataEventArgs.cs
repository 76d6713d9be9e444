/*
 * Event arguments carrying one IComLinkData item, fixed at construction.
 */
using System;

namespace PRIVIVAN.AlbeRix.ComLinks
{
	public class ComLinkDataEventArgs : EventArgs
	{
		private readonly IComLinkData _data;

		public ComLinkDataEventArgs(IComLinkData data)
		{
			_data = data;
		}

		public IComLinkData Data => _data;
	}
}
