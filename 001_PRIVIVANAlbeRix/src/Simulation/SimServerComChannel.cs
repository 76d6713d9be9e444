/*
 * Passes SimServerMessage objects between two processes through a queue in a memory-mapped IPC
 * region. One side calls Create, which names the region and queue after its own process id. The
 * other side calls Open with that id, so both reach the same names. SendMessage enqueues a message
 * and by default posts a platform message carrying both process ids, so the peer knows to call
 * ReadMessage. The two platform message ids are registered when App raises AppInitialized, so
 * signalling depends on that event having fired first.
 */
using System;
using PRIVIVAN.AlbeRix.Ipc;
using PRIVIVAN.AlbeRix.Base;
using PRIVIVAN.AlbeRix.Platform;
using System.Diagnostics;
using PRIVIVAN.AlbeRix.Application;

namespace PRIVIVAN.AlbeRix.Simulation
{
    [AlbeRixStaticInit]
	public class SimServerComChannel
	{
        public const string SimServerMsgId = "PRIVIVAN.AlbeRix.SimServer.SimServerMsg";
        public const string SimServerInitMsgId = "PRIVIVAN.AlbeRix.SimServer.SimServerInitMsg";

        private const string CHANNEL_IPC_PREFIX = "SimServerComChannelIPC";
        private const string CHANNEL_QUEUE_PREFIX = "SimServerComChannelQueue";

        private IIpc _ipc;
        private IpcQueue<SimServerMessage> _msgQueue;
        /// <summary>
        /// Kept as IntPtr because it travels as NativeData1 in every platform message this channel
        /// sends.
        /// </summary>
        private IntPtr _targetProcessId;

        /// <summary>
        /// Static and shared by all channels, and set only in App_AppInitialized.
        /// </summary>
        private static PlatformMessage _simServerMsg;
        private static PlatformMessage _simServerInitMsg;

        public ChannelStates ChannelState { get; private set; }

        /// <summary>
        /// Runs once per type, so the registration handler is subscribed a single time however many
        /// channels are built.
        /// </summary>
        static SimServerComChannel()
        {
            App.AppInitialized += App_AppInitialized;
        }

		public SimServerComChannel()
		{
			ChannelState = ChannelStates.Closed;
		}

        /// <summary>
        /// For example, with channelSize 4096 in process 1234, this creates
        /// "SimServerComChannelIPC-1234" of 4096 + IpcQueue.MIN_SIZE bytes, and a queue
        /// "SimServerComChannelQueue-1234" spanning 4096 bytes from offset 0.
        /// </summary>
        public void Create(int targetProcessId, int channelSize)
        {
            if (ChannelState == ChannelStates.Open)
            {
                throw new Exception("Channel already open.");
            }

            int myProcID = Process.GetCurrentProcess().Id;
            string ipcName = CHANNEL_IPC_PREFIX + "-" + myProcID.ToString();
            string queueName = CHANNEL_QUEUE_PREFIX + "-" + myProcID.ToString();

			_ipc = IpcUtil.CreateNew(IpcUtil.IpcType.MemoryMap, ipcName, channelSize + IpcQueue.MIN_SIZE);
			try
			{
				_msgQueue = new IpcQueue<SimServerMessage>(queueName, _ipc, 0, channelSize, true);
			}
			catch (Exception)
			{
				_ipc.Dispose();
				throw;
			}

			_targetProcessId = new IntPtr(targetProcessId);
            ChannelState = ChannelStates.Open;
        }

        /// <summary>
        /// Builds the names from the peer's id rather than our own, so they match what the peer's
        /// Create produced.
        /// </summary>
        public void Open(int targetProcessId, int channelSize)
        {
            if (ChannelState == ChannelStates.Open)
            {
                throw new Exception("Channel already open.");
            }

            string ipcName = CHANNEL_IPC_PREFIX + "-" + targetProcessId.ToString();
            string queueName = CHANNEL_QUEUE_PREFIX + "-" + targetProcessId.ToString();

			_ipc = IpcUtil.Open(IpcUtil.IpcType.MemoryMap, ipcName);
            try
            {
				_msgQueue = new IpcQueue<SimServerMessage>(queueName, _ipc, 0, channelSize, true);
			}
			catch (Exception)
			{
				_ipc.Dispose();
				throw;
			}

			_targetProcessId = new IntPtr(targetProcessId);
            ChannelState = ChannelStates.Open;
        }

        /// <summary>
        /// Calling Close on a channel that is already Closed does nothing, so calling it twice is
        /// harmless.
        /// </summary>
        public void Close()
        {
            if (ChannelState != ChannelStates.Closed)
            {
                ChannelState = ChannelStates.Closed;
                _ipc.Dispose();
            }
        }

        /// <summary>
        /// Pass signal false to enqueue several messages and then wake the peer once with
        /// SignalMessage.
        /// </summary>
        public void SendMessage(SimServerMessage msg, bool signal = true)
        {
            // 1000 is passed as the queue's timeout argument.
            _msgQueue.Enqueue(msg, 1000);
            if (signal)
            {
                SignalMessage();
            }
        }

        public SimServerMessage ReadMessage()
        {
            return _msgQueue.Dequeue(1000);
        }

        public void SignalMessage()
        {
			// NativeData2 carries the sender's process id, which is the id the channel names were
			// built from on the creating side.
			int myProcID = Process.GetCurrentProcess().Id;
            App.Instance.Platform.GetMessenger().SendMessage(_simServerMsg, new PlatformMessageInfo
            {
                NativeData1 = _targetProcessId,
                NativeData2 = new IntPtr(myProcID)
            });
        }

        /// <summary>
        /// Same payload as SignalMessage, but sent under the init message id.
        /// </summary>
        public void SendChannelInit()
        {
            int myProcID = Process.GetCurrentProcess().Id;
            App.Instance.Platform.GetMessenger().SendMessage(_simServerInitMsg, new PlatformMessageInfo
            {
                NativeData1 = _targetProcessId,
                NativeData2 = new IntPtr(myProcID)
            });
        }

        private static void App_AppInitialized(App.AppLoadedEventArgs args)
        {
            _simServerMsg = App.Instance.Platform.GetMessenger().RegisterMessage(SimServerMsgId);
            _simServerInitMsg = App.Instance.Platform.GetMessenger().RegisterMessage(SimServerInitMsgId);
        }

        public enum ChannelStates
        {
            Open,
            Closed
        }

	}
}
