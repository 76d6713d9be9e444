/*
 * Connects to a J2534 pass-thru endpoint, turns its byte stream into J2534LinkData messages, and
 * frames CAN packets for sending. Connect first disconnects, optionally builds a ring of reusable
 * packet objects, creates the endpoint from the info's type, subscribes to DataAvailable and
 * connects it. Disconnect reverses this only while State is Connected. Incoming bytes are read as
 * a fixed-size PASSTHRU_MSG header followed by DataSize payload bytes, wrapped in a pooled or new
 * object and raised through DataReceived. Status events bracket connect and disconnect, and the
 * application shutdown event triggers Disconnect.
 */
using PRIVIVAN.AlbeRix.API.J2534;
using PRIVIVAN.AlbeRix.API.RP1210;
using PRIVIVAN.AlbeRix.Application;
using PRIVIVAN.AlbeRix.Base;
using PRIVIVAN.AlbeRix.ComEngine;
using PRIVIVAN.AlbeRix.ComEngine.CAN;
using PRIVIVAN.AlbeRix.EndPoints;
using PRIVIVAN.AlbeRix.EndPoints.RP1210;
using PRIVIVAN.AlbeRix.Logging;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace PRIVIVAN.AlbeRix.ComLinks.J2534
{
    [AlbeRixName("J2534 Device")]
    public class J2534Link : IComLink, ICANLink
    {
        /// <summary>
        /// Carries the J2534 transmit flags to the endpoint alongside the bytes; Send(CANPacket)
        /// sets either None or CAN_29BIT_ID.
        /// </summary>
        public class J2534LinkEndPointArgs : EndPointArgs
        {
            public uint TxFlags { get; set; }

            public J2534LinkEndPointArgs() {}

            public J2534LinkEndPointArgs(uint txFlags)
            {
                TxFlags = txFlags;
            }
        }

        #region Public Properties
        /// <summary>
        /// Only Connect sets Connected, and only after the endpoint connects; only Disconnect sets
        /// it back.
        /// </summary>
        public DeviceState State { get; private set; } = DeviceState.Disconnected;

        public bool SendAndWaitThrowOnFail { get; set; }

        public IEndPointInfo ConnectedEndPoint { get; protected set; }
        #endregion

        #region Public Events
        public event EventHandler<ComLinkDataEventArgs> DataReceived;

        public event EventHandler<ComLinkDataEventArgs> DataSent;

        public event EventHandler<ComLinkStatusEventArgs> StatusReceived;
        #endregion

        private IComEndPoint _endPoint;

        /// <summary>
        /// Ring of reusable message objects, allocated in Connect only when PoolJ2534Packets is
        /// set. A subscriber that keeps a received object will see it overwritten once the pool has
        /// wrapped around.
        /// </summary>
        private J2534LinkData[] _packets;

        /// <summary>
        /// Next ring slot MakeLinkData will fill; it wraps to 0 at the pool size.
        /// </summary>
        private int _packetIndex;

        /// <summary>
        /// Serializes the DataAvailable handler so that header and payload reads from overlapping
        /// events do not interleave.
        /// </summary>
        private object _endPointLock = new object();

        public J2534Link()
        {
            // Each instance hooks application shutdown so an open endpoint is disconnected then.
            App.AppShuttingDown += App_AppShuttingDown;
        }

        private void App_AppShuttingDown(App.ShutdownEventArgs args)
        {
            Disconnect();
        }

        #region Implement IComLink interface


        public void Connect(IEndPointInfo endPointInfo)
        {
            Log.LibLog.Trace(string.Format("Connecting communications link [{0}]", this.GetType()));
            Log.LibLog.Trace("Connecting with endpoint: " + endPointInfo.ToString());
            // Releasing any previous endpoint and its handler first lets Connect be called again
            // on a connected link.
            this.Disconnect();
            OnStatusReceived(this, new ComLinkStatusEventArgs(ComLinkStatusEventArgs.EventType.Connecting));
            try
            {


                // The pool is rebuilt and the index reset on every Connect, so objects from an
                // earlier connection are not reused.
                if (Properties.AppSettings.Default.PoolJ2534Packets)
                {
                    _packets = new J2534LinkData[Properties.AppSettings.Default.J2534PacketPoolSize];
                    for (var i = 0; i < _packets.Length; i++)
                        _packets[i] = new J2534LinkData();

                    _packetIndex = 0;
                }

                // EndPointType needs a public parameterless constructor and must implement
                // IComEndPoint; otherwise `as` yields null, the next line throws, and the catch
                // reports ConnectionFailed.
                _endPoint = Activator.CreateInstance(endPointInfo.EndPointType) as IComEndPoint;
                // Subscribing before Connect means data raised while the endpoint connects already
                // reaches the reader.
                _endPoint.DataAvailable += _endPoint_DataAvailable;
                _endPoint.Connect(endPointInfo);

                ConnectedEndPoint = endPointInfo;

                State = DeviceState.Connected;

                OnStatusReceived(this, new ComLinkStatusEventArgs(ComLinkStatusEventArgs.EventType.Connected));
            }
            catch (Exception)
            {
                // Subscribers learn of the failure, and the original exception still reaches the
                // caller.
                OnStatusReceived(this, new ComLinkStatusEventArgs(ComLinkStatusEventArgs.EventType.ConnectionFailed));
                throw;
            }
        }

        public void Disconnect()
        {
            // Has no effect unless the link is Connected, so it can be called before Connect or
            // repeatedly.
            if (State == DeviceState.Connected)
            {
                Log.LibLog.Trace(string.Format("Disconnecting communications link [{0}]", this.GetType()));
                OnStatusReceived(this, new ComLinkStatusEventArgs(ComLinkStatusEventArgs.EventType.Disconnecting));

                try
                {
                    if (_endPoint != null)
                    {
                        // An endpoint that has already dropped is only detached, not disconnected
                        // again.
                        if (_endPoint.State == EndPointState.Connected)
                            _endPoint.Disconnect();

                        // Unhooking the reader means later DataAvailable events from the released
                        // endpoint no longer reach this link.
                        _endPoint.DataAvailable -= _endPoint_DataAvailable;
                        _endPoint = null;
                        ConnectedEndPoint = null;
                        State = DeviceState.Disconnected;
                        OnStatusReceived(this, new ComLinkStatusEventArgs(ComLinkStatusEventArgs.EventType.Disconnected));
                    }
                }
                catch (Exception)
                {
                    // If the endpoint's Disconnect throws, State is still Connected when this is
                    // raised.
                    OnStatusReceived(this, new ComLinkStatusEventArgs(ComLinkStatusEventArgs.EventType.DisconnectFailed));
                    throw;
                }
            }
        }

        public void Send(IComLinkData data)
        {
            return;
        }

        public void Send(params byte[] data)
        {
            return;
        }

        public IComLinkData SendAndWait(IComLinkData data, int timeout, Func<IComLinkData, bool> predicate = null, bool throwOnTimeout = true)
        {
            return null;
        }

        public IComLinkData SendAndWait(byte[] data, int timeout, Func<IComLinkData, bool> predicate = null, bool throwOnTimeout = true)
        {
            return null;
        }

        public bool RebootDevice(int timeout = 1500)
        {
            return false;
        }

        public DeviceStatus GetDeviceStatus(int timeout = 300)
        {
            return null;
        }

        /// <summary>
        /// EngineStarter.Make builds an engine of the requested type for this link; the cast throws
        /// InvalidCastException if the object it returns is not a T.
        /// </summary>
        public T GetProtocolEngine<T>()
            where T : class, IComEngine
        {
            return (T)EngineStarter.Make(typeof(T), this);
        }

        public IComEngine GetProtocolEngine(Type t)
        {
            return EngineStarter.Make(t, this);
        }

        public IList<IComLinkCaps> GetCapabilities()
        {
            return null;
        }

        /// <summary>
        /// Forwards to the current endpoint with no locking; before Connect or after Disconnect
        /// _endPoint is null and this throws NullReferenceException.
        /// </summary>
        public IEndPointCommandResult SendEndPointCommand(IEndPointCommand command)
        {
            return _endPoint.SendCommand(command);
        }

        public IEndPointCommandResult SetFilter(J2534API.ProtocolId protocol, J2534API.FilterType filterType, IList<byte> mask, IList<byte> pattern, IList<byte> flowControlFilter = null)
        {
            // The arguments are wrapped in a single StartMsgFilter command; flowControlFilter may
            // be left null.
            return _endPoint.SendCommand(new J2534EndPointCommand_StartMsgFilter(protocol, filterType, mask, pattern, flowControlFilter));
        }

        public void FilterStandardId(uint mask)
        {
            return;
        }

        public void FilterExtendedId(uint mask)
        {
            return;
        }

        public void Send(CANPacket packet)
        {
            if (packet.Type == CANPacket.PacketType.Standard)
            {
                // Uses the packet's byte-array conversion.
                byte[] pac = packet;
                // The payload is shifted two bytes right, so the array starts with two zero bytes:
                // a 6-byte form becomes 8 bytes with bytes 0 and 1 at 0.
                byte[] nPac = new byte[pac.Length + 2];
                Array.Copy(pac, 0, nPac, 2, pac.Length);
                _endPoint.Send(new J2534LinkEndPointArgs((uint)J2534API.TxFlagsBit.None), nPac);
            }
            else
            {
                // Extended packets are sent in their own byte form, flagged as 29-bit.
                _endPoint.Send(new J2534LinkEndPointArgs((uint)J2534API.TxFlagsBit.CAN_29BIT_ID), packet);
            }
        }

        public void Send(List<CANPacket> packets)
        {
            // Sent one by one in list order; an exception stops the rest of the list.
            foreach(CANPacket packet in packets)
            {
                Send(packet);
            }
        }

        public CANPacket ExtractPacket(IComLinkData data)
        {
            // Data must be a J2534LinkData; any other type makes `as` return null and the flag
            // check throws.
            var j2534LinkData = data as J2534LinkData;
            var canPacket = new CANPacket();

            // The first four bytes of Data hold the ID most significant byte first, with payload
            // after them.
            if ((j2534LinkData.RxStatus & J2534API.RxStatusBit.CAN_29BIT_ID) == J2534API.RxStatusBit.CAN_29BIT_ID)
            {
                // Big-endian assembly: bytes 18 FE F1 00 give 0x18FEF100.
                canPacket.ExtendedId = j2534LinkData.Data[3] +
                                       (j2534LinkData.Data[2] << 8) +
                                       (j2534LinkData.Data[1] << 16) +
                                       (j2534LinkData.Data[0] << 24);
                canPacket.Type = CANPacket.PacketType.Extended;
            }
            else
            {
                // Only the low three bits of byte 2 plus byte 3 are kept, an 11-bit ID: 00 00 07
                // DF gives 0x7DF.
                canPacket.StandardId = (short)(((j2534LinkData.Data[2] & 0x7) << 8) | j2534LinkData.Data[3]);
                canPacket.Type = CANPacket.PacketType.Standard;
            }

            // Everything after the four ID bytes becomes the payload; Data shorter than four bytes
            // has already thrown while the ID was read.
            canPacket.Data = new byte[j2534LinkData.Data.Length - 4];
            // DLC is set to 8 whatever the payload length.
            canPacket.DLC = 8;
            Array.Copy(j2534LinkData.Data, 4, canPacket.Data, 0, canPacket.Data.Length);
            return canPacket;
        }

        public void ClearRxQueue()
        {
            _endPoint.ClearRxQueue();
        }

        public void EnableTxMsgQueue(int delayBetweenMsgs)
        {
            return;
        }

        public virtual Lock.LockHandle Lock()
        {
            // Callers that need to hold the link exclusively get NotSupportedException from this
            // link.
            throw new NotSupportedException();
        }
        #endregion

        #region Private Functions

        /// <summary>
        /// Drains the endpoint: each message is a header the size of PASSTHRU_MSG_NoData, then
        /// DataSize payload bytes, each read with a 1000 ms timeout. Any exception ends this pass
        /// of the loop and is logged, not rethrown.
        /// </summary>
        private void _endPoint_DataAvailable(object sender, EndPointDataAvailableEventArgs e)
        {
            lock (_endPointLock)
            {
                try
                {
                    while (_endPoint.BytesAvailable > 0)
                    {
                        var headerData = _endPoint.Receive(Marshal.SizeOf(typeof(J2534API.PASSTHRU_MSG_NoData)), 1000);
                        // Pinning gives PtrToStructure a fixed address to read; the struct is
                        // copied out, so the handle can be freed straight away.
                        var headerHand = GCHandle.Alloc(headerData, GCHandleType.Pinned);
                        var header = (J2534API.PASSTHRU_MSG_NoData)Marshal.PtrToStructure(headerHand.AddrOfPinnedObject(), typeof(J2534API.PASSTHRU_MSG_NoData));
                        headerHand.Free();

                        // The header carries no payload, so DataSize decides how many more bytes
                        // belong to this message.
                        byte[] dataBuff = _endPoint.Receive((int)header.DataSize, 1000);

                        var linkData = MakeLinkData(header, dataBuff);

                        OnDataReceived(this, new ComLinkDataEventArgs(linkData));
                    }
                }
                catch (Exception ex)
                {
                    Log.EndPointLog.ErrorException("Error reading packet.", ex);
                }
            }
        }

        /// <summary>
        /// In pooled mode the next ring slot is overwritten in place, so with a pool of 3 slots 0,
        /// 1, 2, 0, … are handed out. Otherwise a new object is built for each message. Data and
        /// DeviceData both refer to the same payload array.
        /// </summary>
        private J2534LinkData MakeLinkData(J2534API.PASSTHRU_MSG_NoData header, byte[] data)
        {
            J2534LinkData retVal = null;
            if (Properties.AppSettings.Default.PoolJ2534Packets)
            {
                retVal = _packets[_packetIndex];
                retVal.Protocol = (J2534API.ProtocolId)header.ProtocolID;
                retVal.RxStatus = (J2534API.RxStatusBit)header.RxStatus;
                retVal.TxStatus = (J2534API.TxFlagsBit)header.TxFlags;
                retVal.TimeStamp = header.Timestamp;
                retVal.ExtraDataIndex = (int)header.ExtraDataIndex;
                retVal.Data = data;
                retVal.DeviceData = data;

                _packetIndex++;

                // The pool size setting is compared here as well, so it has to match the length
                // used to build the pool in Connect.
                if (_packetIndex >= Properties.AppSettings.Default.J2534PacketPoolSize)
                    _packetIndex = 0;
            }
            else
            {
                retVal = new J2534LinkData((J2534API.ProtocolId)header.ProtocolID,
                                           (J2534API.RxStatusBit)header.RxStatus,
                                           (J2534API.TxFlagsBit)header.TxFlags,
                                           header.Timestamp,
                                           (int)header.ExtraDataIndex,
                                           data,
                                           data);
            }

            return retVal;
        }

        /// <summary>
        /// Subscriber exceptions are logged and swallowed so a failing handler cannot end the read
        /// loop.
        /// </summary>
        private void OnDataReceived(object sender, ComLinkDataEventArgs e)
        {
            var evHandler = DataReceived;

            try
            {
                if (evHandler != null)
                    evHandler(sender, e);
            }
            catch (Exception ex)
            {
                Log.EndPointLog.ErrorException("Error raising OnDataReceived", ex);
            }
        }

        /// <summary>
        /// Unlike OnDataReceived, handler exceptions are not caught here and propagate into Connect
        /// or Disconnect.
        /// </summary>
        private void OnStatusReceived(object sender, ComLinkStatusEventArgs e)
        {
            var evHandler = StatusReceived;
            if (evHandler != null)
                evHandler(sender, e);

            Log.LibLog.Trace($"ComLink Status: [{e.Event.ToString()}]");
        }

        #endregion

    }
}
