/*
 * Abstract base for communication links. Subclasses supply connecting, sending and device queries,
 * and this class adds an optional transmit queue plus state-change notifications. After
 * EnableTxMsgQueue, QueuePacket feeds a queue that a background thread drains through the
 * subclass's EndPointSend, spacing sends by TxPacketQueueDelay. The protected Pre/Post connect and
 * disconnect methods raise the static ComLink state events. PostConnect subscribes to app shutdown
 * so a connected link disconnects itself, and PostDisconnect unsubscribes and stops the queue
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using PRIVIVAN.AlbeRix.Application;
using PRIVIVAN.AlbeRix.Base;
using static PRIVIVAN.AlbeRix.Base.Lock;
using PRIVIVAN.AlbeRix.ComEngine;
using PRIVIVAN.AlbeRix.EndPoints;
using PRIVIVAN.AlbeRix.Logging;
using NLog;

namespace PRIVIVAN.AlbeRix.ComLinks
{
	public abstract class BaseComLink : IComLink
	{
		/// <summary>
		/// One outgoing byte array, held in the queue until the queue thread sends it.
		/// </summary>
		protected class QueuedTxPacket
		{
			public byte[] Data;

			public QueuedTxPacket(byte[] data)
			{
				Data = data;
			}
		}

		/// <summary>
		/// State shared by QueuePacket and the queue thread. LastSend starts at creation time, so
		/// even the first packet is spaced from when the queue was enabled.
		/// </summary>
		protected class TxThreadInfo
		{
			public AutoResetEvent DataAvailable { get; } = new AutoResetEvent(false);
			public Queue<QueuedTxPacket> Queue { get; } = new Queue<QueuedTxPacket>();
			public Thread TxThread { get; set; }
			public bool ThreadDone { get; set; }
			public object SyncLock { get; } = new object();
			public long LastSend { get; set; } = Time.Tick;
		}

		/// <summary>
		/// Null until EnableTxMsgQueue runs and again after StopTxThread; QueuePacket dereferences
		/// it, so packets can only be queued while the queue is enabled.
		/// </summary>
		private TxThreadInfo _txThreadInfo;

		public BaseComLink()
		{
		}

		public abstract void Connect(IEndPointInfo endPoint);

		public abstract void Disconnect();

		public abstract event EventHandler<ComLinkDataEventArgs> DataReceived;

		public abstract event EventHandler<ComLinkDataEventArgs> DataSent;

		public abstract event EventHandler<ComLinkStatusEventArgs> StatusReceived;

		public IEndPointInfo ConnectedEndPoint { get; protected set; }

		public bool TxQueueEnabled { get; private set; }
		public int TxPacketQueueDelay { get; private set; }

		/// <summary>
		/// Stops any existing queue thread first, so packets still waiting in the old queue are
		/// dropped and the new delay applies to a fresh queue.
		/// </summary>
		public virtual void EnableTxMsgQueue(int delayBetweenMsgs = 0)
		{
			if (_txThreadInfo != null)
			{
				StopTxThread();
			}
			TxQueueEnabled = true;
			TxPacketQueueDelay = delayBetweenMsgs;
			_txThreadInfo = new TxThreadInfo();
			_txThreadInfo.TxThread = new Thread(TxThread);
			_txThreadInfo.TxThread.Name = "ComLinkTxQueue";
			_txThreadInfo.TxThread.Start();
		}

		public abstract void Send(IComLinkData data);

		public abstract void Send(params byte[] data);

		public abstract IComLinkData SendAndWait(IComLinkData data, int timeout, Func<IComLinkData, bool> predicate = null, bool throwOnTimeout = true);

		public abstract IComLinkData SendAndWait(byte[] data, int timeout, Func<IComLinkData, bool> predicate = null, bool throwOnTimeout = true);

		public abstract bool SendAndWaitThrowOnFail { get; set; }

		public abstract bool RebootDevice(int timeout = 1500);

		public abstract DeviceStatus GetDeviceStatus(int timeout = 300);

		public abstract T GetProtocolEngine<T>() where T : class, IComEngine;

		public abstract IComEngine GetProtocolEngine(Type t);

		public abstract IList<IComLinkCaps> GetCapabilities();

		public abstract IEndPointCommandResult SendEndPointCommand(IEndPointCommand command);

		public abstract void ClearRxQueue();

		public abstract DeviceState State { get; protected set; }

		protected abstract void EndPointSend(byte[] data);

		/// <summary>
		/// Serialises StopTxThread so two callers cannot both join and clear the same thread info.
		/// </summary>
		private readonly object _syncLock = new object();

		public virtual LockHandle Lock()
		{
			throw new NotSupportedException();
		}

		protected void PreConnect(IEndPointInfo endPoint)
		{
			ComLink.OnComLinkStateChanged(this, new ComLink.ComLinkStateChangedEventArg(this, DeviceState.Connecting));
		}

		protected void PostConnect(IEndPointInfo endPoint)
		{
			App.AppShuttingDown += App_AppShuttingDown;
			ComLink.OnComLinkStateChanged(this, new ComLink.ComLinkStateChangedEventArg(this, DeviceState.Connected));
		}

		protected void PreDisconnect()
		{
			ComLink.OnComLinkStateChanged(this, new ComLink.ComLinkStateChangedEventArg(this, DeviceState.Disconnecting));
		}

		protected void PostDisconnect()
		{
			App.AppShuttingDown -= App_AppShuttingDown;
			StopTxThread();
			ComLink.OnComLinkStateChanged(this, new ComLink.ComLinkStateChangedEventArg(this, DeviceState.Disconnected));
		}

		/// <summary>
		/// Enqueue and Set run under the lock the thread takes to dequeue, so the packet is in the
		/// queue before the thread wakes.
		/// </summary>
		protected void QueuePacket(QueuedTxPacket packet)
		{
			lock (_txThreadInfo.SyncLock)
			{
				_txThreadInfo.Queue.Enqueue(packet);
				_txThreadInfo.DataAvailable.Set();
			}
		}

		protected void OnCreateComEngine(IComEngine engine)
		{
			ComEngine.ComEngine.CacheEngine(engine);
		}



		/// <summary>
		/// Sleeps on DataAvailable while the queue is empty; otherwise it takes one packet, waits
		/// out the rest of the delay and sends it. Send errors are logged and the loop goes on, but
		/// any other exception ends the thread.
		/// </summary>
		private void TxThread(object state)
		{
			try
			{
				while (_txThreadInfo.ThreadDone == false)
				{
					QueuedTxPacket nextPkt = null;
					if (_txThreadInfo.Queue.Count == 0)
					{
						_txThreadInfo.DataAvailable.WaitOne();
					}
					else
					{
						if (_txThreadInfo.Queue.Count > 0)
						{
							lock (_txThreadInfo.SyncLock)
							{
								nextPkt = _txThreadInfo.Queue.Dequeue();
							}
						}
						if (nextPkt != null)
						{
							// Example: with a delay of 50 and 20 ticks since LastSend, waitTime is
							// 30 and the thread sleeps 30; after 70 ticks it is negative and the
							// packet goes out at once.
							long timePassed = Time.Tick - _txThreadInfo.LastSend;
							int waitTime = (int)(TxPacketQueueDelay - timePassed);
							if (waitTime > 0)
							{
								Thread.Sleep(waitTime);
							}
							try
							{
								EndPointSend(nextPkt.Data);
							}
							catch (Exception e)
							{
								Log.AppLog.ErrorException("Failed to send message. (TxThread)", e);
							}
							// Updated even after a failed send, so the next packet is still spaced
							// from this attempt.
							_txThreadInfo.LastSend = Time.Tick;
						}
					}
				}
			}
			catch (Exception e)
			{
				Log.AppLog.ErrorException("ComLink Tx Thread Failed.", e);
			}
		}

		private void StopTxThread()
		{
			lock (_syncLock)
			{
				if (_txThreadInfo != null)
				{
					_txThreadInfo.ThreadDone = true;
					// Wakes a thread blocked on an empty queue so it rechecks ThreadDone and
					// exits.
					_txThreadInfo.DataAvailable.Set(); 
					// Gives the thread the queue delay plus 500 ms to finish before aborting it.
					if (!_txThreadInfo.TxThread.Join(TxPacketQueueDelay + 500))
					{
						_txThreadInfo.TxThread.Abort();
					}
					_txThreadInfo = null;
				}
			}
		}

		protected virtual void OnDataReceived(object sender, ComLinkDataEventArgs e)
		{
			ComLink.OnComLinkDataReceived(sender, e);
		}



		void App_AppShuttingDown(App.ShutdownEventArgs args)
		{
			// Only a Connected link disconnects on shutdown.
			if (State == DeviceState.Connected)
			{
				Disconnect();
			}
		}
	}
}
