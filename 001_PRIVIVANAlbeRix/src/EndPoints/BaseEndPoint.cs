/*
 * Buffers bytes that concrete endpoints push in through WriteToDataBuffer and lets callers pull an
 * exact count with Receive, which polls until enough bytes arrive or a time limit passes.
 * Subclasses drive the lifecycle: PreConnect creates the locks, the one-slot semaphore and the
 * buffer, PostConnect starts a 500 ms timer, and PreDisconnect then PostDisconnect wind these
 * down. The timer callback and OnDataAvailable share the semaphore so that at most one
 * DataAvailable notification runs at once. Two locks split the work: one serializes Receive
 * callers, the other guards every buffer read, write and clear.
 */
namespace PRIVIVAN.AlbeRix.EndPoints
{
	#region Using Directives
	using System;

    using System.Threading;
    using PRIVIVAN.AlbeRix.Application;
    using PRIVIVAN.AlbeRix.Collections;
    using PRIVIVAN.AlbeRix.Logging;
    using NLog;
    using System.Collections.Generic;
    using System.Collections;
    using PRIVIVAN.AlbeRix.Helpers;
	#endregion

	public abstract class BaseEndPoint : IComEndPoint
	{
		#region Constants
        /// <summary>
        /// Capacity of the receive buffer: 1 * 1048576 = 1,048,576 byte elements, allocated anew on
        /// every PreConnect.
        /// </summary>
        protected const int DATA_BUFFER_SIZE = 1 * 1048576;

        /// <summary>
        /// Limits the maximum number of threads that will be allowed to run concurrently in the OnDataAvailable function.
        /// Always initialize the semaphore with this value.
        /// </summary>
        protected const int _numThreadsAllowedInOnDataAvailable = 1;
		#endregion


        #region Member Variables
        /// <summary>
        /// This queue stores the data received from the serial port
        /// </summary>
        protected CircularBuffer<byte> _dataBuffer;

        /// <summary>
        /// Lock object that synchronizes receive operations.
        /// </summary>
        protected object _receiveLock;

        /// <summary>
        /// Lock object that synchronizes read / write operations on the receive data buffer.
        /// </summary>
        protected object _dataBufferLock;

        /// <summary>
        /// Calls OnDataAvailableTimer on a pool thread; it is created in PostConnect and stopped
        /// and disposed in PostDisconnect.
        /// </summary>
        protected Timer _dataAvailableTimer;

        /// <summary>
        /// One-slot gate shared by OnDataAvailable, the timer probe and PreDisconnect; whoever
        /// holds the slot makes the others' zero or bounded waits fail.
        /// </summary>
        protected Semaphore _onDataAvailableSemaphore;
        #endregion

		// The DataAvailable event is raised when data is received from the serial port
		public event EventHandler<EndPointDataAvailableEventArgs> DataAvailable;

		// The EndPointStateChanged event is raised when the connect state of the 
		// hardware device changes between connected and disconnected.
        public event EventHandler<EndPointStateChangedArgs> EndPointStateChanged;


        #region Properties
        /// <summary>
        /// Reads the size without taking _dataBufferLock, so it is a snapshot that writers may
        /// change right after; it needs the buffer created by PreConnect, and PostDisconnect sets
        /// that buffer to null.
        /// </summary>
        public int BytesAvailable { get { return _dataBuffer.Size; } }

        public virtual EndPointState State { get; protected set; }
        #endregion


		#region Interface Overrides Implementation of IComEndPoint
        public byte[] Receive(int numBytes, int timeout)
        {
            // Only one caller waits at a time; writers use the separate _dataBufferLock, so the
            // buffer keeps filling while this lock is held.
            lock (_receiveLock)
            {
                long startTicks = App.Instance.Platform.TickCount;

                while ( BytesAvailable < numBytes )
                {
                    // Elapsed time is checked before each sleep, so a timeout of 0 with too few
                    // bytes throws at once, and a timeout of 100 throws after four 30 ms sleeps
                    // (0, 30, 60, 90, then 120 >= 100).
                    if ( ( App.Instance.Platform.TickCount - startTicks ) >= timeout )
                    {
                        throw new TimeoutException(numBytes.ToString() + " requested but not available within " + timeout.ToString() + " ms");
                    }

                    Thread.Sleep(30);
                }

                // Reached only once at least numBytes are buffered; a numBytes of 0 skips the loop
                // and returns an empty array.
                return ReadFromDataBuffer(numBytes);
            }
        }

		public abstract void Connect(IEndPointInfo endPointInfo);
		public abstract void Disconnect();
		public abstract void Send(byte[] data);
        public abstract void Send(byte[] data, int timeout);
        public abstract void Send(EndPointArgs args, byte[] data);
        public abstract void Send(EndPointArgs args, byte[] data, uint numMessages, uint timeout);

        /// <summary>
        /// Only sets the disposed flag through Dispose(bool); timer and buffer teardown happen in
        /// PostDisconnect.
        /// </summary>
        public virtual void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public abstract void FlushReceiveBuffers();
        public abstract IEndPointInfo GetEndPointInfo(IDictionary<string, string> parameters);
        public abstract IEndPointCommandResult SendCommand(IEndPointCommand command);
		#endregion


        #region Interface Overrides Implementation of IComDevice
        public void ClearRxQueue()
        {
            ClearDataBuffer();
        }
        #endregion


        #region Inherited Virtual Functions
        public BaseEndPoint()
        {
            State = EndPointState.Disconnected;
        }

        /// <summary>
        /// Every connect replaces the locks, semaphore and buffer with fresh ones, so bytes and any
        /// semaphore slot left from a previous session are discarded; subclasses must call this
        /// before data is written or received.
        /// </summary>
        protected virtual void PreConnect(IEndPointInfo endPointInfo)
        {
            _receiveLock = new object();

            // Initial and maximum count are both 1, so a Release while the count is already 1
            // throws SemaphoreFullException.
            _onDataAvailableSemaphore = new Semaphore(_numThreadsAllowedInOnDataAvailable, _numThreadsAllowedInOnDataAvailable);

            _dataBufferLock = new object();

            _dataBuffer = new CircularBuffer<byte>(DATA_BUFFER_SIZE, true);

            Log.EndPointLog.Debug("Connecting to endpoint type [" + endPointInfo.EndPointType.Name + "]: " + endPointInfo.ToString());
        }

        protected virtual void PostConnect(IEndPointInfo endPointInfo)
        {
            // Due time 0 and period 500 mean the first check runs immediately and then twice a
            // second; the callback reads BytesAvailable, so PreConnect must have run first.
            _dataAvailableTimer = new Timer(new TimerCallback(OnDataAvailableTimer), null, 0, 500);
        }

        protected virtual void PreDisconnect()
        {
            Log.EndPointLog.Debug("Disconnecting from endpoint type [" + this.GetType().Name + "]");

            // Wait for any threads in OnDataAvailable to exit.
            for (int i = 0; i < _numThreadsAllowedInOnDataAvailable; i++)
            {
                // Taking the slot with up to 1.5 s of waiting lets a running handler finish and
                // makes later OnDataAvailable calls fail their zero-wait attempt; the result is
                // ignored, so disconnect goes on regardless, and the slot stays taken until the
                // next PreConnect creates a new semaphore.
                _onDataAvailableSemaphore.WaitOne(1500);
            }
        }

        protected virtual void PostDisconnect()
        {
            // Disabling callbacks before Dispose stops further ticks, though a callback already in
            // progress can still be running.
            _dataAvailableTimer.Change(Timeout.Infinite, Timeout.Infinite);
            _dataAvailableTimer.Dispose();

            // After this, BytesAvailable, Receive and the buffer helpers need another PreConnect
            // before use.
            _dataBuffer = null;
        }

        protected virtual void ClearDataBuffer()
        {
            lock (_dataBufferLock)
            {
                _dataBuffer.Clear();
            }
        }

        /// <summary>
        /// The returned array always has numBytes elements; Get's return value is passed out as
        /// numBytesRead, and any elements it did not fill stay zero.
        /// </summary>
        protected virtual byte[] ReadFromDataBuffer(int numBytes, out int numBytesRead)
        {
            lock (_dataBufferLock)
            {
                byte[] data = new byte[numBytes];
                numBytesRead = _dataBuffer.Get(data, 0, data.Length);
                return data;
            }
        }

        /// <summary>
        /// Discards the count, so callers get a full-length array; Receive only calls it after
        /// confirming enough bytes are buffered.
        /// </summary>
        protected virtual byte[] ReadFromDataBuffer(int numBytes)
        {
            int numBytesRead;
            return ReadFromDataBuffer( numBytes, out numBytesRead );
        }

        protected virtual void WriteToDataBuffer(byte[] bytes)
        {
            lock (_dataBufferLock)
            {
                // The message is a lambda, so the hex string is built only when Trace logging is
                // enabled.
                Log.EndPointLog.Log(NLog.LogLevel.Trace, () => "EndPoint Rx: " + bytes.ToHexString());
                _dataBuffer.Put(bytes);
            }
        }

        protected virtual void WriteToDataBuffer(byte[] bytes, int offset, int length)
        {
            lock (_dataBufferLock)
            {
                // Logs the entire array, not only the offset and length slice that is stored.
                Log.EndPointLog.Log(NLog.LogLevel.Trace, () => "EndPoint Rx: " + bytes.ToHexString());
                _dataBuffer.Put(bytes, offset, length);
            }
        }


        protected virtual void OnDataAvailable(object sender, EndPointDataAvailableEventArgs e)
        {
            // Ensure that only one instance of this function runs at a time by using a semaphore
            // and a single wait handle.
            bool waitHandleAcquired = false;

            try
            {
                // Acquire a "wait handle" from the semaphore and immediately return if it is not available
                if (_onDataAvailableSemaphore.WaitOne(0) == false)
                {
                    // Return (not waitHandleAcquired) if we failed to acquire a wait handle, because that means that
                    // we will attempt to access the data buffer while the previous instance of this function is still
                    // running and potentially reading the buffer.
                    return;
                }

                // Indicate that wait handle has been acquired from the semaphore
                waitHandleAcquired = true;

                // Invoke the delegate
                var threadSafeEvent = DataAvailable;
                // Reading the event into a local first means a handler removed after the null
                // check cannot make the call hit null.
                if (threadSafeEvent != null)
                {
                    threadSafeEvent(sender, e);
                }
            }
            catch (Exception ex)
            {
                // Handler exceptions are logged and swallowed so the timer thread keeps running
                // and the slot is still released in finally.
                Log.LibLog.ErrorException("DataAvailable delegate invocation threw an exception on the SerialEndPoint.", ex);
            }
            finally
            {
                // If this instance of the function is the one that called WaitOne above, release it.
                if (waitHandleAcquired) _onDataAvailableSemaphore.Release();
            }
        }

        protected virtual void OnDataAvailableTimer(object state)
        {
            bool waitHandleAcquired = false;

            try
            {
                // Try to grab a wait handle to OnDataAvailable. By using a 0 timeout, the call will
                // return immediately. We originally used a 1 timeout because of some
                // issues with Mono. We are now using 0 timeout since we only want one instance
                // of OnDataAvailable running at a time.
                if (_onDataAvailableSemaphore.WaitOne(0))
                {
                    waitHandleAcquired = true;

                    // Immediately release wait handle that we just acquired because we want only the OnDataAvailable function
                    // below to hold that wait handle while it is running. We initially anticipated needing thiscomplicated logic
                    // because of mono.
                    _onDataAvailableSemaphore.Release();
                    waitHandleAcquired = false;

                    // The probe already released the slot, so OnDataAvailable tries again itself
                    // and skips if another caller took it in between. Example: a handler running
                    // 1.2 s makes the ticks at 0.5 s and 1.0 s find the slot taken, and the 1.5 s
                    // tick fires again if bytes remain.
                    if (BytesAvailable > 0)
                    {
                        // Nothing is read here; the bytes stay in the buffer for handlers to take
                        // with Receive or the read helpers.
                        OnDataAvailable(this, new EndPointDataAvailableEventArgs(null));
                    }
                }
            }
            finally
            {
                // Ensure that we aren't holding onto a wait handle if something above throws an exception.
                if (waitHandleAcquired) _onDataAvailableSemaphore.Release();
            }
        }

		// Raises the EndPointStateChanged event
		protected virtual void OnDeviceStateChanged(EndPointStateChangedArgs args)
		{
			// Raised synchronously on the caller's thread with this endpoint as sender; unlike
			// OnDataAvailable, handler exceptions are not caught here.
			if (EndPointStateChanged != null)
			{
                EndPointStateChanged(this, args);
			}
		}
        #endregion


		#region IDisposable Members

		/// <summary>
		/// The disposing argument is not used; the flag flips once, so repeated Dispose calls do
		/// nothing more.
		/// </summary>
		private void Dispose(bool disposing)
		{
			if (!this.disposed)
			{
				this.disposed = true;
			}
		}

		#endregion
		#region Member Variables

		// Flag: Has Dispose already been called?
		private bool disposed = false;

		#endregion
        #region Static Members

        #region General
        /// <summary>
        /// Lets a subclass implement GetEndPointInfo by naming its info type; the new() constraint
        /// guarantees the parameterless constructor Activator needs.
        /// </summary>
        protected static IEndPointInfo GetEndPointInfoForType<T>(IDictionary<string, string> parameters) where T : IEndPointInfo, new()
        {
            return CreateEndPointInfo(typeof(T), parameters);
        }
        #endregion


        #region Factory Functions
        private static IEndPointInfo CreateEndPointInfo<T>(IDictionary<string, string> parameters) where T : IEndPointInfo
        {
            return CreateEndPointInfo(typeof(T), parameters);
        }

        private static IEndPointInfo CreateEndPointInfo(Type endPointInfoType, IDictionary<string, string> parameters)
        {
            // The callers' generic constraints ensure the type implements IEndPointInfo, so the
            // as-cast does not yield null for them.
            IEndPointInfo epInfo = Activator.CreateInstance(endPointInfoType) as IEndPointInfo;

            // The new instance and the raw parameter dictionary go to
            // EndPoint.PopulateEndPointInfo before the instance is returned.
            EndPoint.PopulateEndPointInfo( epInfo, parameters );

            return epInfo;
        }
        #endregion
        #endregion
    }
}
