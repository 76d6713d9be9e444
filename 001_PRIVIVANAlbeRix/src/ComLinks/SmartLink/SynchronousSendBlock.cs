/*
 * State for one synchronous send: the platform tick at creation, the timeout, a predicate over
 * received data, an unsignalled wait handle, and empty slots for a response and an exception.
 */
using System;
using System.Threading;
using PRIVIVAN.AlbeRix.Application;

namespace PRIVIVAN.AlbeRix.ComLinks.SmartLink
{
	class SynchronousSendBlock
	{
		public long StartTime;
		public int Timeout;
		public Func<IComLinkData, bool> Predicate;
		public AutoResetEvent Signal;
		public Exception TimeoutException;
		public SmartLinkData Response;

		public SynchronousSendBlock(int timeout, Func<IComLinkData, bool> predicate)
		{
			StartTime = App.Instance.Platform.TickCount;
			Timeout = timeout;
			Predicate = predicate;
			Signal = new AutoResetEvent(false);
			TimeoutException = null;
		}
	}
}
