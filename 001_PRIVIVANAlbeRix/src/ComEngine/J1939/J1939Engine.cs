/*
 * Implements a J1939 protocol engine that runs either over a raw CAN link, with frames converted
 * through a CANEngine, or over a link that decodes J1939 itself; the send path is chosen once in
 * the constructor. Outgoing packets funnel through HardwareSend, which claims an address once,
 * enforces the spacing delays and logs, while payloads over eight bytes go to the TransportManager
 * when the hardware does not do transport. Incoming packets are decoded, filtered by source and
 * destination, then passed to transport, PGN watchers, pending requests, memory operations and
 * send-and-wait slots before PacketReceived fires. Blocking calls register a pending entry before
 * sending, wait on an event the receive path sets, and remove the entry in finally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using PRIVIVAN.AlbeRix.ComEngine.CAN;
using PRIVIVAN.AlbeRix.ComLinks;
using PRIVIVAN.AlbeRix.Logging;
using System.Threading.Tasks;
using PRIVIVAN.AlbeRix.Application;
using PRIVIVAN.AlbeRix.Helpers;

namespace PRIVIVAN.AlbeRix.ComEngine.J1939
{
    /// <summary>
    /// Both constructors are protected, so instances come from the nested J1939EngineFactory that
    /// the static constructor registers with EngineStarter.
    /// </summary>
    public class J1939Engine : BaseComEngine
    {
        /// <summary>
        /// Guards _pgnWatchList. WatchPgn, IgnorePgn, IgnorePgnAll and the receive-side
        /// ServicePgnWatchList all take it, so watcher callbacks run while it is held.
        /// </summary>
        private object _pgnWatchSyncLock = new object();

        /// <summary>
        /// Set to true by DoAddressClaim the first time HardwareSend runs and never cleared, so the
        /// claim is sent at most once per engine.
        /// </summary>
        private bool _addressClaimed;
        /// <summary>
        /// Only created on the ICANLink path; it stays null when the engine is built on an
        /// IJ1939Link.
        /// </summary>
        private CANEngine _canEngine;

        /// <summary>
        /// Chosen once per instance: SendPacketThruCANEngine for a CAN link, SendPacketThruLink for
        /// a J1939 link. HardwareSend is its only caller.
        /// </summary>
        private Action<J1939Packet> _sendPacketAction;

        /// <summary>
        /// Default source for most builder methods. It is independent of the SourceAddress
        /// property, which starts at this value but can be changed.
        /// </summary>
        private const byte DEFAULT_SOURCE = 249;
        private const byte DEFAULT_DESTINATION = 0;
        private const int DEFAULT_PRIORITY = 6;
        private const int DEFAULT_REQ_TIMEOUT = 2500;
        private const int DEFAULT_MEMACC_TIMEOUT = 1200;

        /// <summary>
        /// Maps an exact PGN to its callbacks; a key is dropped when its last callback is removed.
        /// Lookups use the full received PGN, so a PDU1 watcher only matches packets whose
        /// destination byte equals the one it registered with.
        /// </summary>
        private IDictionary<int, List<PgnReceivedDelegate>> _pgnWatchList;
        /// <summary>
        /// Keyed by PgnWaitKey and holding at most one SendAndWait per key.
        /// </summary>
        private IDictionary<int, PgnWait> _pgnWaitList;

        /// <summary>
        /// Raised at the end of OnJ1939PacketReceived for every packet that passes the
        /// source-address filter, including packets addressed to other nodes and packets seen in
        /// quiet mode.
        /// </summary>
        public event EventHandler<J1939PacketReceivedEventArgs> PacketReceived;
        /// <summary>
        /// Called through OnDataSecurityRequired when a DM15 or DM18 carries a seed. With no
        /// subscriber, the pending memory operation fails with a J1939Exception.
        /// </summary>
        public event DataSecurityRequiredDelegate DataSecurityRequired;

        /// <summary>
        /// OnJ1939PacketReceived services packets with this PS, and Send uses it as the transport
        /// destination for long PDU2 packets.
        /// </summary>
        public const byte GlobalAddress = 0xFF;

        ///<summary>
        /// The J1939 source address.
        ///</summary>
        public byte SourceAddress { get; set; } = DEFAULT_SOURCE;

        /// <summary>
        /// Delay between receiving a packet addressed to us and sending another packet.
        /// </summary>
        public int DirectMsgWaitTime { 
            get { return _directMsgWaitTime; } 
            set { _directMsgWaitTime = value; } 
        }

        /// <summary>
        /// Delay between sending packets.
        /// </summary>
        public int MsgSendWaitTime { 
            get { return _msgSendWaitTime; } 
            set { _msgSendWaitTime = value; }
        }


        /// <summary>
        /// In intiator mode (DM14/DM16/DM15), indicates the client should respond to the server when the
        /// DM15 response indicates the server has completed the operation. This should generally be true.
        /// </summary>
        public bool RespondToFinalOpComplete { get; set; }

        /// <summary>
        /// The transport (BAM/CMDT) manager.
        /// </summary>
        public TransportManager Transport { get { return _transport; } }

        /// <summary>
        /// In responder mode (DM14/DM16/DM15) indicates that the responder should not send a busy message to
        /// indicate it is busy. Instead, it can simply ignore the request.
        /// </summary>
        public bool SuppressBusyResponse { get; set; }

        /// <summary>
        /// Indicates that regular J1939 protocol behavior is suppressed.
        /// </summary>
        public bool QuietModeEnabled { get; set; }

        /// <summary>
        /// Indicates if transport management is handled by this engine (communication link does not
        /// implement transport layer).
        /// </summary>
        private bool HandlesTransport { get { return !Link.ConnectedEndPoint.HardwareHandlesTransport; } }


        /// <summary>
        /// CommonInit assigns DEFAULT_ADDRESS_CLAIM during construction. A different name only
        /// takes effect if it is set before the first send, because DoAddressClaim reads it once.
        /// </summary>
        [Data.AppDatabase.AppDataParameter("J1939AddressClaimName")]
        public byte[] J1939AddressClaimName { get; set; }

        #region constructors

        /// <summary>
        /// Raw CAN path: a CANEngine for the same link is obtained from EngineStarter. Its frames
        /// are turned into J1939Packets in _canEngine_PacketReceived, and outgoing packets go back
        /// out as CANPackets. CommonInit creates the collections and the transport manager that the
        /// receive path uses.
        /// </summary>
        protected J1939Engine(ICANLink link)
            : base(link)
        {
            _canEngine =  EngineStarter.Make<CANEngine>(link);
            _canEngine.PacketReceived += _canEngine_PacketReceived;
            _sendPacketAction = SendPacketThruCANEngine;

            CommonInit();
        }


        /// <summary>
        /// J1939 link path: the link does its own framing. link_DataReceived extracts whole
        /// packets, and sends go through the link's Send while its lock is held.
        /// </summary>
        protected J1939Engine(IJ1939Link link)
            : base(link)
        {
            link.DataReceived += link_DataReceived;
            _sendPacketAction = SendPacketThruLink;

            CommonInit();
        }

        /// <summary>
        /// Runs once per process. It registers the factory so EngineStarter can build this engine,
        /// and hooks the static ComLinkDataReceived event so packets on every IJ1939Link are
        /// logged.
        /// </summary>
        static J1939Engine()
        {

            EngineStarter.Register(typeof(J1939Engine), new J1939EngineFactory());
            ComLink.ComLinkDataReceived += ComLink_ComLinkDataReceived;
            }

        #endregion constructors

        #region methods

        /// <summary>
        /// Sends a J1939 packet.
        /// </summary>
        /// <param name="packet">The J1939 packet</param>
        /// <param name="destination">(Optional)Overrides the J1939 packet's destination field (PF). Used for BAM/CMDT transport
        /// when multiple connections may be in use.</param>
        public void Send(J1939Packet packet, int? destination = null)
        {
            //If the packet is > 8 bytes then we have to transport it somehow.

            if (packet.Data.Length > 8 && HandlesTransport)
            {
                // The destination is the explicit argument if given, else GlobalAddress for a PDU2
                // packet, else the PS byte of a PDU1 packet. For example, a 20-byte PDU1 packet
                // with PS 0x25 is handed to the transport manager for address 0x25. When the
                // hardware does transport itself, long packets go straight to HardwareSend.
                _transport.Send(packet.SourceAddress,
                    destination ?? (packet.PduFormat == PduFormat.PDU2 ? GlobalAddress : packet.Ps), packet.PGN, packet.Data);
            }
            else
                HardwareSend(packet);
        }
        /// <summary>
        /// Sends the specified data with the default destination address (0:global)
        /// </summary>
        /// <param name="data"></param>
        public override void Send(byte[] data)
        {
            // Wraps the raw bytes with the J1939Packet(byte[]) constructor, then makes the same
            // transport-or-direct decision as Send(J1939Packet).
            Send(new J1939Packet(data));
        }


        /// <summary>
        /// Send a J1939 packet, and wait for a response for the same PGN from some device.
        /// </summary>
        public J1939Packet SendAndWait(J1939Packet packet, int timeout)
        {
            // The wait slot is registered before sending, so a reply that arrives on the receive
            // thread before WaitOne starts is still captured by ServicePgnWaits.
            PgnWait w = new PgnWait(packet);

            // Keyed by PgnWaitKey so a PDU1 reply from another address still matches.
            // Dictionary.Add throws ArgumentException if a SendAndWait for the same key is already
            // pending. Because this line is outside the try, that failure leaves the other
            // caller's slot in place.
            _pgnWaitList.Add(PgnWaitKey(packet.PGN), w);

            try
            {
                Send(packet);

                //Don't wait for a response if timeout = 0
                if (timeout == 0) return null;

                // An Acknowledgment that names this PGN also completes the wait. The returned
                // packet may therefore be an acknowledgment rather than data, and callers should
                // check its PGN.
                if (w.ResponseEvent.WaitOne(timeout))
                    return w.ResponsePacket;
                else
                    throw new TimeoutException($"No response to to PGN: {packet.PGN.ToString("X4")} after {timeout} milliseconds.");
            }
            finally
            {
                // Runs on success, timeout or exception. After a reply, ServicePgnWaits has
                // already removed the key, and Dictionary.Remove on a missing key just returns
                // false.
                _pgnWaitList.Remove(PgnWaitKey(packet.PGN));
            }
        }
        /// <summary>
        /// Creates and sends a J1939 packet and waits for a response. The PGN of the response
        /// is assumed to match the PGN of the send.
        /// </summary>
        public J1939Packet SendAndWait(int pgn, byte[] data, int timeout, byte source = DEFAULT_SOURCE)
        {
            J1939Packet packet = new J1939Packet(source, pgn, data);
            return SendAndWait(packet, timeout);
        }

        /// <summary>
        /// Sends multiple packets.
        /// </summary>
        /// <remarks>
        /// <para>Ensures that a user specified delay (MsgSendWaitTime) is honored between each individual message. On top
        /// of that, at least a little 5ms hardware-limited delay is put between each message.</para>
        /// <para>This method is useful as it avoids loading up so many packets so quickly that it takes so long to send them
        /// that we exceed the T3 timout and are disconnected.</para>
        /// </remarks>
        public void Send(List<J1939Packet> packets)
        {
            // One wait before the batch. Each HardwareSend below waits again, so the spacing
            // delays are honoured between every packet.
            WaitForReadySend();

            foreach(J1939Packet packet in packets){
                // Goes straight to HardwareSend, so packets longer than eight bytes are not routed
                // through the transport manager here.
                HardwareSend(packet);
            }

            _timeOfLastSendMsg = App.Instance.Platform.TickCount;
        }


        public void Send(int pgn, byte[] data, byte source = DEFAULT_SOURCE)
        {
            // Routed through Send(J1939Packet), so long data still goes to transport when this
            // engine handles it.
            J1939Packet packet = new J1939Packet(source, pgn, data);
            Send(packet);
        }
        /// <summary>
        /// Sends a request for the the specified pgn, and waits for the response.
        /// </summary>
        /// <param name="pgn">The pgn being requested.</param>
        /// <param name="source">The source address in the request. The address responses are seen on.</param>
        /// <param name="destination">The destination of the requests. Typically global.</param>
        /// <param name="timeout">Timeout in milliseconds.</param>
        /// <returns></returns>
        public J1939Packet Request(int pgn, byte source, bool ignoreAck = false, byte destination = DEFAULT_DESTINATION, int timeout = DEFAULT_REQ_TIMEOUT, int priority = DEFAULT_PRIORITY)
        {
            // Registered before sending so a fast response is not lost. Requests are queued per
            // PGN, so concurrent requests for the same PGN are answered in FIFO order, one
            // response each.
            PgnRequest request = new PgnRequest(pgn, source, ignoreAck);

            _requests.Add(request);
            try
            {
                // Goes out via HardwareSend. ServiceRequests matches the reply against pgn after
                // masking the destination byte off received PDU1 PGNs.
                SendRequest(pgn, destination, source, priority);

                //Don't wait for a response if timeout = 0
                if (timeout == 0) return null;

                // ServiceRequests sets this with either the requested PGN's packet or an
                // Acknowledgment; a positive acknowledgment is skipped only when ignoreAck is
                // true. The packet is returned as received, so callers must check for an
                // acknowledgment themselves.
                if (request.ResponseEvent.WaitOne(timeout))
                    return request.Response;
                else
                    throw new TimeoutException($"No response to request for PGN: {pgn.ToString("X4")} from {destination.ToString("X2")} after {timeout} milliseconds.");
            }
            finally
            {
                //Cleanup in case of success or failure.
                _requests.Remove(request);
            }
        }
        public J1939Packet Request(int pgn, bool ignoreAck = false, byte destination = DEFAULT_DESTINATION, int timeout = DEFAULT_REQ_TIMEOUT, int priority = DEFAULT_PRIORITY)
        {
            // Uses the SourceAddress property rather than DEFAULT_SOURCE as the request source.
            return Request(pgn, SourceAddress, ignoreAck, destination, timeout, priority);
        }
        public J1939Packet Request(PgnLong pgn, bool ignoreAck = false, byte destination = DEFAULT_DESTINATION, int timeout = DEFAULT_REQ_TIMEOUT, int priority = DEFAULT_PRIORITY)
        {
            return Request((int)pgn, SourceAddress, ignoreAck, destination, timeout, priority);
        }
        public J1939Packet Request(PgnLong pgn, byte source, bool ignoreAck = false, byte destination = DEFAULT_DESTINATION, int timeout = DEFAULT_REQ_TIMEOUT, int priority = DEFAULT_PRIORITY)
        {
            return Request((int)pgn, source, ignoreAck, destination, timeout, priority);
        }

        public async Task<J1939Packet> RequestAsync(int pgn, byte sourceAddress, bool ignoreAck = false, byte destination = DEFAULT_DESTINATION, int timeout = DEFAULT_REQ_TIMEOUT, int priority = DEFAULT_PRIORITY)
        {
            // The blocking Request runs inside a started Task, so its result or its
            // TimeoutException surfaces through the await instead of blocking the caller.
            Task<J1939Packet> task = new Task<J1939Packet>(() =>
                Request(pgn, sourceAddress, ignoreAck, destination, timeout, priority));

            task.Start();

            return await task;
    }

    public async Task<J1939Packet> RequestAsync(int pgn, bool ignoreAck = false, byte destination = DEFAULT_DESTINATION, int timeout = DEFAULT_REQ_TIMEOUT, int priority = DEFAULT_PRIORITY)
    {
        return await RequestAsync(pgn, SourceAddress, ignoreAck, destination, timeout, priority);
    }

    public async System.Threading.Tasks.Task<J1939Packet> RequestAsync(PgnLong pgn, byte sourceAddress, bool ignoreAck = false, byte destination = DEFAULT_DESTINATION, int timeout = DEFAULT_REQ_TIMEOUT, int priority = DEFAULT_PRIORITY)
    {
        return await RequestAsync((int)pgn, sourceAddress, ignoreAck, destination, timeout, priority);
    }

    public async System.Threading.Tasks.Task<J1939Packet> RequestAsync(PgnLong pgn, bool ignoreAck = false, byte destination = DEFAULT_DESTINATION, int timeout = DEFAULT_REQ_TIMEOUT, int priority = DEFAULT_PRIORITY)
    {
        return await RequestAsync(pgn, SourceAddress, ignoreAck, destination, timeout, priority);
    }


    /// <summary>
    /// Sends a request for the specified PGN.
    /// </summary>
    /// <param name="pgn">The pgn being requested.</param>
    /// <param name="destination">The target of the request.</param>
    /// <param name="source">The source address of the request.</param>
    /// <param name="priority">Priority of the request.</param>
    public void SendRequest(int pgn, byte destination = DEFAULT_DESTINATION, byte source = DEFAULT_SOURCE, int priority = DEFAULT_PRIORITY)
        {
            byte[] pgnBytes = Pgn.ToBytes(pgn);

            J1939Packet requestPacket = new J1939Packet();
            // The destination is OR'd into the low byte of the Request PGN; for example, a request
            // to 0x25 goes out as PgnLong.Request | 0x25.
            requestPacket.PGN = (int)PgnLong.Request | destination;
            // The requested PGN is carried as three bytes taken from Pgn.ToBytes in reverse index
            // order.
            requestPacket.Data = new byte[] { pgnBytes[2], pgnBytes[1], pgnBytes[0] };
            requestPacket.SourceAddress = source;
            requestPacket.Priority = priority;

            // Calls HardwareSend directly because the three-byte payload never needs transport.
            HardwareSend(requestPacket);
        }

        /// <summary>
        /// Watches for a specific pgn and returns only when it's received or the timeout expires.
        /// </summary>
        /// <param name="pgn">The pgn to watch for.</param>
        /// <param name="timeout">Timeout in miliseconds.</param>
        /// <param name="predicate">Optional predicate to test the packet before returning it to the caller. If not set, first instance is returned.</param>
        /// <returns>The packet when received or throws a TimeoutException.</returns>
        public J1939Packet WaitPGN(int pgn, int timeout, Func<J1939Packet, bool> predicate = null)
        {
            // Released by the first accepted packet. The delegate below runs on the receive path
            // while _pgnWatchSyncLock is held.
            AutoResetEvent pgnWaitEvent = new AutoResetEvent(false);
            bool gotIt = false;
            J1939Packet result = null;

            // Once result is set, later packets are ignored. The first packet that satisfies the
            // predicate wins, or simply the first packet when predicate is null.
            PgnReceivedDelegate waitingDel = delegate (J1939Packet p)
            {
                if (predicate != null) { 
                    if (predicate(p))
                        gotIt = true;
                }
                else
                    gotIt = true;


                if (gotIt && result == null)
                {
                    result = p;
                    pgnWaitEvent.Set();
                }
            };

            // Matching uses the exact PGN, so for a PDU1 PGN the caller must pass the value that
            // includes the destination byte the packets will carry.
            WatchPgn(pgn, waitingDel);
            try
            {

                // Throws a TimeoutException with no message when no matching packet arrives in
                // time.
                if (!pgnWaitEvent.WaitOne(timeout))
                    throw new TimeoutException();

                return result;
            }
            finally
            {
                // Unregistering in finally stops timed-out waits from leaving dead delegates in
                // the watch list. It takes _pgnWatchSyncLock, so it waits for any dispatch already
                // in progress.
                IgnorePgn(pgn, waitingDel);
            }
        }

        /// <summary>
        /// Convenience method for issuing a DM14 write command. This one uses no security.
        /// </summary>
        /// <remarks>
        /// WARNING: Consider the safety of the target device.
        /// </remarks>
        public MemoryAccess MemoryWriteDirect(byte destination, byte[] data, uint memoryAddress, int timeout = DEFAULT_MEMACC_TIMEOUT, byte source = DEFAULT_SOURCE)
        {
            // The 32-bit address is split into a 24-bit pointer and a top-byte extension; for
            // example, 0x12345678 gives pointer 0x345678 and extension 0x12. Completion comes from
            // the DM15 exchange in OnDM15, with one fixed wait of timeout.
            return SendMemoryWrite(destination, (short)data.Length, MemoryAccessPointerType.Direct, MemoryAccessCommand.Write, (int)(memoryAddress & 0x00FFFFFF), (byte)((memoryAddress & 0xFF000000) >> 24), data, timeout, source);
        }

        /// <summary>
        /// Convenience method for issuing a DM14 write command. This one uses no security.
        /// </summary>
        /// <remarks>
        /// WARNING: Consider the safety of the target device.
        /// </remarks>
        public MemoryAccess MemoryWriteSpatial(byte destination, byte[] data, byte memorySpace, int memoryObject, int timeout = DEFAULT_MEMACC_TIMEOUT, byte source = DEFAULT_SOURCE)
        {
            // memorySpace becomes the pointer extension and memoryObject the pointer. MemoryAccess
            // encodes only the low 24 bits of the pointer.
            return SendMemoryWrite(destination, (short)data.Length, MemoryAccessPointerType.Spatial, MemoryAccessCommand.Write, memoryObject, memorySpace, data, timeout, source);
        }

        /// <summary>
        /// Convenience method for issuing a DM14 DM15 DM16 memory access command. This one uses no security.
        /// 
        /// Note: No MACRO read support is available in this version.
        /// </summary>
        /// <param name="localTimeout">
        /// Maximum amount of time to wait for the next response (DM16) before throwing a timeout exception. This value is re-evaluated
        /// every time a new packet is received. In otherwords, the process will end when N timesout have expired since the last packet
        /// response, or when the total maximum timeout has expired. 
        /// </param>
        /// <param name="totalTimeout">
        /// Maximum amount of time to wait for an operation to complete before throwing a timeout exception.
        /// </param>
        public MemoryAccess MemoryReadDirect(byte destination, int length, uint memoryAddress, int localTimeout = DEFAULT_MEMACC_TIMEOUT, int totalTimeout = DEFAULT_MEMACC_TIMEOUT, byte source = DEFAULT_SOURCE)
        {
            // Uses the same address split as MemoryWriteDirect. Because data is null, OnDM15 does
            // nothing on Proceed, and the bytes read arrive through HandleDM16 into the returned
            // operation's Data.
            return SendMemoryAccess(destination, length, MemoryAccessPointerType.Direct, MemoryAccessCommand.Read,
                (int)(memoryAddress & 0x00FFFFFF),
                (byte)((memoryAddress & 0xFF000000) >> 24),
                null, localTimeout, totalTimeout, source);
        }

        /// <summary>
        /// Convenience method for issuing a DM14 DM15 DM16 memory access command. This one uses no security.
        /// 
        /// Note: No MACRO read support is available in this version.
        /// </summary>
        /// <param name="localTimeout">
        /// Maximum amount of time to wait for the next response (DM16) before throwing a timeout exception. This value is re-evaluated
        /// every time a new packet is received. In otherwords, the process will end when N timesout have expired since the last packet
        /// response, or when the total maximum timeout has expired. 
        /// </param>
        /// <param name="totalTimeout">
        /// Maximum amount of time to wait for an operation to complete before throwing a timeout exception.
        /// </param>
        public MemoryAccess MemoryReadSpatial(byte destination, int length, byte memorySpace, int memoryObject, int localTimeout = DEFAULT_MEMACC_TIMEOUT, int totalTimeout = DEFAULT_MEMACC_TIMEOUT, byte source = DEFAULT_SOURCE)
        {
            return SendMemoryAccess(destination, length, MemoryAccessPointerType.Spatial, MemoryAccessCommand.Read, memoryObject, memorySpace, null, localTimeout, totalTimeout, source);
        }

        /// <summary>
        /// Registers the operation under destination, sends the DM14, then waits in a sliding
        /// window. The loop continues while less than localTimeout has passed since the last DM15,
        /// DM16 or DM18 from destination and less than totalTimeout since the start. For example,
        /// with localTimeout 1200 and totalTimeout 5000, DM16 frames every 1000 ticks keep it alive
        /// up to 5000 ticks, while a silence longer than 1200 ends it early.
        /// </summary>
        public virtual MemoryAccess SendMemoryAccess(byte destination, int length, MemoryAccessPointerType ptrType, MemoryAccessCommand command, int pointer, byte pointerExtension,
            byte[] data, int localTimeout, int totalTimeout, byte sourceAddress, ushort key = 0xFFFF, Action<DM15> response = null)
        {
            
            // HandleDM15 raises MemoryAccess.Response through OnResponse for every DM15 from the
            // device, not only the final one.
            MemoryAccess memoryOp = new MemoryAccess(command, ptrType, pointer, pointerExtension, data, sourceAddress, destination);
            memoryOp.Response += delegate(DM15 dm15)
            {
                if (response != null) response(dm15);
            };


            // MemoryAccessCollection holds one operation per destination address. A second
            // concurrent operation to the same address throws here, before anything is sent and
            // outside the try.
            _memoryOps.Add(memoryOp);

            try
            {
                bool opComplete = false;
                long startTick = App.Instance.Platform.TickCount;
                // Seeding LastResponse with the start time makes the first local window run from
                // the send. ServiceMemoryAccessOps refreshes it on every response.
                memoryOp.LastResponse = App.Instance.Platform.TickCount;

                MemoryAccess(destination, length, ptrType, command, pointer, pointerExtension, key, sourceAddress);

                while ((App.Instance.Platform.TickCount - memoryOp.LastResponse) < localTimeout &&
                    (App.Instance.Platform.TickCount - startTick) < totalTimeout)
                {
                    // OnComplete is set by OnMemoryOpFinished. An exception stored there, such as
                    // a missing security provider, is rethrown on this caller's thread.
                    if (memoryOp.OnComplete.WaitOne(localTimeout))
                    {
                        if (memoryOp.Exception != null)
                            throw memoryOp.Exception;

                        opComplete = true;
                        break;
                    }
                }
                if (opComplete)
                    return memoryOp;
                else
                {
                    throw new TimeoutException("Memory Access Timeout. Dest = " + destination +
                                               " PointerType = " + ptrType.ToString() +
                                               " Command = " + command.ToString() +
                                               " Extension = " + pointerExtension +
                                               " Timeout = " + totalTimeout);
                }
            }
            finally
            {
                memoryOp.Response -= delegate (DM15 DM15)
                {
                };

                // Removal by destination frees the address for the next operation whether this one
                // completed, failed or timed out.
                _memoryOps.Remove(memoryOp);
            }
        }

        /// <summary>
        /// Retries SendMemoryAccess only on TimeoutException; any other exception propagates from
        /// the first attempt that raises it. If every attempt times out, the last TimeoutException
        /// is rethrown. With numAttempts 0 or less, nothing is sent and null is returned. For
        /// example, numAttempts 3 with two timeouts and then a success returns the third attempt's
        /// operation.
        /// </summary>
        public MemoryAccess SendMemoryAccess(int numAttempts, byte destination, int length, MemoryAccessPointerType ptrType, MemoryAccessCommand command, int pointer, byte pointerExtension,
            byte[] data, int localTimeout, int totalTimeout, byte sourceAddress, ushort key = 0xFFFF, Action<DM15> response = null)
        {
            int attemptsMade = 0;
            MemoryAccess memoryOp = null;

            Exception eTimeout = null;
            while (attemptsMade < numAttempts)
            {
                try
                {
                    attemptsMade++;

                    memoryOp = SendMemoryAccess(destination, length, ptrType, command, pointer, pointerExtension, data, localTimeout, totalTimeout, sourceAddress, key, response);
                    // Clearing the stored timeout marks success, so the check after the loop does
                    // not throw.
                    eTimeout = null;
                }
                catch (TimeoutException te)
                {
                    Log.ProtocolLog.Trace($"Timeout Exception: {attemptsMade} , {localTimeout}/{totalTimeout}");
                    eTimeout = te;
                    continue;
                }
                //break from loop if we have worked...
                break;
            }

            //throw exception if needed...
            if (eTimeout != null)
                throw eTimeout;

            return memoryOp;
        }

        public void StatusRequest(byte destination, byte source = DEFAULT_SOURCE)
        {
            // Length, pointer, extension and key are all zero; only the command field carries
            // information.
            MemoryAccess(destination, 0, MemoryAccessPointerType.Direct, MemoryAccessCommand.StatusRequest, 0, 0, 0, DEFAULT_SOURCE);
        }

         /// <summary>
        /// Registers a listener for a specific pgn. The passed delegate is called when the matching packet
        /// is received.
        /// </summary>
        /// <param name="pgn">The pgn to watch for.</param>
        /// <param name="onPgn">Delegate to call. The packet will be passed as an argument. Multiple handlers can be registered for a given pgn.</param>
        public void WatchPgn(int pgn, PgnReceivedDelegate onPgn)
        {
            // Delegates compare by target and method, so registering the same handler twice for
            // one PGN has no effect.
            lock (_pgnWatchSyncLock)
            {
                if (!_pgnWatchList.ContainsKey(pgn))
                    _pgnWatchList.Add(pgn, new List<PgnReceivedDelegate>());

                if (!_pgnWatchList[pgn].Contains(onPgn))
                {
                    _pgnWatchList[pgn].Add(onPgn);
                }
            }
        }

        public void WatchPgn(PgnLong pgn, PgnReceivedDelegate onPgn)
        {
            WatchPgn((int)pgn, onPgn);
        }
        /// <summary>
        /// Stops watching for packets with the specified PGN (stops only the specified
        /// PGN delegate).
        /// </summary>
        /// <param name="pgn"></param>
        /// <param name="onPgn"></param>
        public void IgnorePgn(int pgn, PgnReceivedDelegate onPgn)
        {
            // ServicePgnWatchList enumerates the handler list while calling handlers. Removing a
            // handler for the same PGN from inside one of those callbacks changes the list
            // mid-enumeration, which makes List enumeration throw.
            lock (_pgnWatchSyncLock)
            {
                if (_pgnWatchList.ContainsKey(pgn))
                {
                    // remove specific handler:
                    _pgnWatchList[pgn].Remove(onPgn);

                    // if list is empty, remove key for PGN
                    if (_pgnWatchList[pgn].Count == 0)
                        _pgnWatchList.Remove(pgn);
                }
            }
        }

        /// <summary>
        /// Stops watching for packets with the specified PGN.
        /// </summary>
        /// <param name="pgn">The PGN to ignore.</param>
        public void IgnorePgn(int pgn)
        {
            lock (_pgnWatchSyncLock)
            {
                // removes all members of the watch list for given PGN
                if (_pgnWatchList.ContainsKey(pgn))
                {
                    // remove all handlers:
                    _pgnWatchList[pgn].Clear();
                    // forget PGN:
                    _pgnWatchList.Remove(pgn);
                }
            }
        }

        /// <summary>
        /// Stops watching for all PGNs.
        /// </summary>
        public void IgnorePgnAll()
        {
            lock (_pgnWatchSyncLock)
            {
                // This also removes handlers registered by any WaitPGN in progress, and those
                // waits then time out.
                _pgnWatchList.Clear();
            }
        }

        /// <summary>
        /// Send an End Of Message Acknowledge.
        /// </summary>
        public void EndOfMsgAck(int eomAckDest, int bytesRcvd, byte packetsRcvd, int pgnOfMsg, byte sourceAddress = DEFAULT_SOURCE)
        {
            byte[] pgnBytes = Pgn.ToBytes(pgnOfMsg);
            // TP.CM addressed to eomAckDest. bytesRcvd is written little-endian over two bytes
            // (for example, 300 becomes 0x2C, 0x01), followed by the packet count, one 0xFF byte
            // and the PGN of the message.
            J1939Packet packet = new J1939Packet(sourceAddress, (int)PgnLong.TP_CM | eomAckDest, 
                new byte[] { (byte)ConnectionControl.EndOfMsgACK, (byte)(bytesRcvd & 0xFF), (byte)((bytesRcvd & 0xFF00) >> 8), packetsRcvd,  0xFF,
                    pgnBytes[2], pgnBytes[1], pgnBytes[0] });

            packet.Priority = 7;

            Send(packet);
        }

        /// <summary>
        /// Sends a clear to send to the device.
        /// </summary>
        public void ClearToSend(int dest, byte packetsToRcv, byte nextPacketNum, int pgn, int priority = 7, byte sourceAddress = DEFAULT_SOURCE)
        {
            byte[] pgnBytes = Pgn.ToBytes(pgn);
            // Clear-to-send layout: the control byte, the number of packets to send, the next
            // packet number, two 0xFF bytes and the PGN.
            J1939Packet packet = new J1939Packet(sourceAddress, (int)PgnLong.TP_CM | dest,
                new byte[] { (byte)ConnectionControl.ClearToSend, packetsToRcv, nextPacketNum, 0xff, 0xff,
                    pgnBytes[2], pgnBytes[1], pgnBytes[0] });

            packet.Priority = priority;

            Send(packet);
        }

        /// <summary>
        /// Send a Request to Send message to a device.
        /// </summary>
        public void RequestToSend(int dest, int byteSize, byte numPackets, byte maxPacketsPerCTS, int pgn, int priority = 7, byte sourceAddress = DEFAULT_SOURCE)
        {
            byte[] pgnBytes = Pgn.ToBytes(pgn);
            // byteSize is written little-endian in bytes 1 and 2, followed by the packet count and
            // maxPacketsPerCTS; for example, 100 bytes in 15 packets gives 0x64, 0x00, 0x0F.
            J1939Packet packet = new J1939Packet(SourceAddress, (int)PgnLong.TP_CM | dest, 
                new byte[] { (byte)ConnectionControl.RequestToSend, (byte)(byteSize & 0xFF), (byte)((byteSize & 0xFF00) >> 8), numPackets, maxPacketsPerCTS, 
                    pgnBytes[2], pgnBytes[1], pgnBytes[0] });

            packet.Priority = 7;

            Send(packet);
        }

        public void BAM(int dest, int byteSize, byte numPackets, byte maxPacketsPerCTS, int pgn, int priority = 7, byte sourceAddress = DEFAULT_SOURCE)
        {
            byte[] pgnBytes = Pgn.ToBytes(pgn);
            // Same eight-byte layout as RequestToSend, with the broadcast announce control byte.
            // maxPacketsPerCTS fills the fifth byte as given.
            J1939Packet packet = new J1939Packet(SourceAddress, (int)PgnLong.TP_CM | dest,
                new byte[] { (byte)ConnectionControl.BroadcastAnnounceMsg, (byte)(byteSize & 0xFF), (byte)((byteSize & 0xFF00) >> 8), numPackets, maxPacketsPerCTS,
                    pgnBytes[2], pgnBytes[1], pgnBytes[0] });

            packet.Priority = 7;

            Send(packet);
        }

        /// <summary>
        /// Aborts a multi-packet transfer.
        /// </summary>
        public void ConnectionAbort(ConnectionAbortReason reason, int dest, int pgn, byte sourceAddress = DEFAULT_SOURCE)
        {
            byte[] pgnBytes = Pgn.ToBytes(pgn);

            // The reason goes in byte 1 and three 0xFF bytes precede the PGN of the aborted
            // transfer.
            J1939Packet packet = new J1939Packet(sourceAddress, (int)PgnLong.TP_CM | dest,
                new byte[] { (byte)ConnectionControl.ConnectionAbort, (byte)reason, 0xff, 0xff, 0xff,
                    pgnBytes[2], pgnBytes[1], pgnBytes[0] });

            Send(packet);
        }

        /// <summary>
        /// Request memory access.
        /// </summary>
        public void MemoryAccess(int dest, int length, MemoryAccessPointerType ptrType, MemoryAccessCommand command, int pointer, byte pointerExtension, ushort key, byte sourceAddress = DEFAULT_SOURCE)
        {
            // DM14 layout. Byte 0 holds the low eight bits of length. Byte 1 packs length bits
            // 8-10 into bits 5-7, the pointer type shifted to bit 4, the command shifted to bit 1,
            // and bit 0 set. Bytes 2-4 hold the pointer little-endian, byte 5 the extension and
            // bytes 6-7 the key little-endian. For example, length 500 (0x1F4) gives byte 0 = 0xF4
            // and adds 0x20 to byte 1. Lengths above 2047 lose their upper bits.
            J1939Packet packet = new J1939Packet(sourceAddress, (int)PgnLong.MemoryAccessRequest | dest,
                new byte[] { (byte)(length & 0xFF), (byte)(((length & 0x700) >> 3) | ((byte)ptrType << 4) | ((byte)command << 1) | 0x01),
                    (byte)(pointer & 0xFF), (byte)((pointer & 0xFF00) >> 8), (byte)((pointer & 0xFF0000) >> 16), pointerExtension,
                    (byte)(key & 0xFF), (byte)((key & 0xFF00) >> 8) });

            Send(packet);
        }

        public void MemoryAccessResponse(int dest, int length, MemoryAccessStatus status, int errorIndicator, byte EDCPExtension, ushort key, byte sourceAddress = DEFAULT_SOURCE)
        {
            // Uses the same length packing as MemoryAccess, with the status shifted to bit 1. The
            // 24-bit error indicator is little-endian in bytes 2-4, followed by EDCPExtension and
            // the key little-endian.
            J1939Packet packet = new J1939Packet(sourceAddress, (int)PgnLong.MemoryAccessResponse | dest, 
                new byte[] { (byte)(length & 0xFF), (byte)(((length & 0x700) >> 3) | ((byte)status << 1) | 0x01),
                    (byte)(errorIndicator & 0xFF), (byte)((errorIndicator & 0xFF00) >> 8), (byte)((errorIndicator & 0xFF0000) >> 16), EDCPExtension,
                    (byte)(key & 0xFF), (byte)((key & 0xFF00) >> 8) });

            Send(packet);
        }

        public void MemoryData(byte destination, byte[] data, byte sourceAddress = DEFAULT_SOURCE)
        {
            // Empty data sends nothing.
            if (data.Length == 0) return;

            byte[] payload;

            // Data shorter than eight bytes fits in one frame: byte 0 holds the count and unused
            // bytes stay 0xFF. For example, three bytes give [03 d0 d1 d2 FF FF FF FF].
            if (data.Length < 8)
            {
                payload = new byte[8];
                payload[0] = (byte)data.Length;
                for (int i = 1 ; i < payload.Length ; i++)
                    payload[i] = 0xFF;
                Array.Copy(data, 0, payload, 1, data.Length);
            }
            else
            {
                // Eight or more bytes get a leading 0xFF, so even an 8-byte block becomes a 9-byte
                // payload that Send hands to the transport manager when this engine handles
                // transport.
                payload = new byte[data.Length + 1];
                payload[0] = 0xFF;
                Array.Copy(data, 0, payload, 1, data.Length);
            }

            J1939Packet packet = new J1939Packet(SourceAddress, (int)PgnLong.BinaryDataTransfer | destination, payload);

            Send(packet);
        }

        public void DataSecurity(byte destination, int length, SecurityEntityType type, byte[] data, byte sourceAddress = DEFAULT_SOURCE)
        {
            // Starts as eight 0xFF bytes so unused key positions stay 0xFF.
            byte[] payload = new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };
            payload[0] = (byte)(length & 0xFF);
            // (length & 0xFF00) >> 4 puts length bits 8-11 into the high nibble once cast to byte,
            // OR'd with the entity type. For example, length 0x105 gives byte 0 = 0x05 and byte 1
            // = 0x10 | type.
            payload[1] = (byte)(((length & 0xFF00) >> 4) | (byte)type);
            // Copies length bytes into positions 2-7, so length must be at most 6 and no larger
            // than data. Otherwise Array.Copy throws ArgumentException.
            Array.Copy(data, 0, payload, 2, length);

            J1939Packet packet = new J1939Packet(sourceAddress, (int)PgnLong.DataSecurity | destination, payload);

            Send(packet);
        }

        public void AddressClaim(byte[] name, byte sourceAddress = DEFAULT_SOURCE)
        {
            // The name is sent as the payload unchanged; an eight-byte name stays in a single
            // frame.
            J1939Packet packet = new J1939Packet(sourceAddress, 0xEEFF, name);

            Send(packet);
        }

        public void StopBroadcasts(byte destination = GlobalAddress, byte sourceAddress = DEFAULT_SOURCE)
        {
            // Identical to StartBroadcasts except for the first data byte.
            J1939Packet packet = new J1939Packet(sourceAddress, (int)PgnLong.StopStartBroadcast | destination, new byte[] { 0xFC, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF });

            Send(packet);
        }

        public void StartBroadcasts(byte destination = GlobalAddress, byte sourceAddress = DEFAULT_SOURCE)
        {
            J1939Packet packet = new J1939Packet(sourceAddress, (int)PgnLong.StopStartBroadcast | destination, new byte[] { 0xFD, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF });

            Send(packet);
        }

        public J1939Packet ClearHistoricCodes(byte source, byte destination, int timeout)
        {
            // Request completes on either the requested PGN or an Acknowledgment. Only an
            // Acknowledgment whose first data byte is 0 counts as success. Any other reply,
            // including the requested PGN itself, throws J1939Exception with the packet attached,
            // and no reply at all surfaces as Request's TimeoutException.
            var response = Request(PgnLong.ClearPrevActiveDTC, source, false, destination, timeout, DEFAULT_PRIORITY);

            if (response.Pf == (int)PgnShort.Acknowledgment)
            {
                if (response.Data[0] == 0)
                {
                    return response;
                }
                else
                {
                    throw new J1939Exception("Failed to clear trouble codes. Nack/Busy/Access denied.", response);
                }
            }
            else
            {
                throw new J1939Exception("Failed to clear trouble codes.", response);
            }
        }

        /// <summary>
        /// Clears all source address receive filters.
        /// </summary>
        public void ClearRcvAddressFilter()
        {
            lock (this)
            {
                // An empty filter means packets from every source are accepted.
                _rcvAddressFilter.Clear();
            }
        }

        /// <summary>
        /// Adds a filter for receive packets using the source address.
        /// </summary>
        /// <param name="addresses">List of addresses to accept.</param>
        public void AddRcvAddressFilter(params int[] addresses)
        {
            lock (this)
            {
                // Duplicates do no harm because the filter only tests membership.
                foreach (var addr in addresses)
                    _rcvAddressFilter.Add(addr);
            }
        }
        #endregion methods

        #region private members
        /// <summary>
        /// Source addresses accepted by OnJ1939PacketReceived; an empty list accepts every source.
        /// </summary>
        private List<int> _rcvAddressFilter;

        void _canEngine_PacketReceived(object sender, CANPacketReceivedEventArgs e)
        {
            // The 29-bit identifier is split into the source address in bits 0-7, the PGN in bits
            // 8-25 and the priority in bits 26-28. For example, 0x18FEF100 gives SA 0x00, PGN
            // 0xFEF1 and priority 6.
            J1939Packet packet = new J1939Packet();
            packet.SourceAddress = (byte)(e.Packet.ExtendedId & 0xFF);
            packet.Priority = (e.Packet.ExtendedId & 0x1C000000) >> 26;
            packet.PGN = (e.Packet.ExtendedId & 0x03FFFF00) >> 8;

            packet.Data = e.Packet.Data;
            
            Log.ProtocolLog.Trace(
                $"r p{packet.Priority} PGN={packet.PGN.ToString("X4")} SA={packet.SourceAddress.ToString("X2")} d{packet.DataLength} [{packet.Data.ToHexString()}]");

            // Unlike link_DataReceived, this path does not call OnProtocolPacketReceived.
            OnJ1939PacketReceived(packet);
        }

        private void link_DataReceived(object sender, ComLinkDataEventArgs e)
        {
            // The link does the decoding; a null result is dropped.
            J1939Packet packet = (_link as IJ1939Link).ExtractPacket(e.Data);

            if (packet != null)
            {
                // The base-class notification runs before J1939 dispatch.
                OnProtocolPacketReceived(packet);
                OnJ1939PacketReceived(packet);
            }
        }

        /// <summary>
        /// Static and shared by every link. It only logs packets received on any IJ1939Link,
        /// extracting them separately from the instance handler, and dispatches nothing.
        /// </summary>
        private static void ComLink_ComLinkDataReceived(object sender, ComLinkDataEventArgs e)
        {
            var link = sender as IJ1939Link;
            if(link != null)
            {
                var packet = link.ExtractPacket(e.Data);
                if(packet != null)
                {
                    // p8 PGN=FEBF SA=00 d8 [60 00 FF 00 00 80 03 FF]
                    Log.ProtocolLog.Trace(
                        $"r p{packet.Priority} PGN={packet.PGN.ToString("X4")} SA={packet.SourceAddress.ToString("X2")} d{packet.DataLength} [{packet.Data.ToHexString()}]");
                    }
                }
        }

        /// <summary>
        /// Created in CommonInit with this engine as its owner. Completed multi-packet messages
        /// come back through _transport_PacketReceived.
        /// </summary>
        private TransportManager _transport;

        /// <summary>
        /// Pending Request calls, queued per PGN in FIFO order.
        /// </summary>
        private PgnRequestCollection _requests;
        /// <summary>
        /// Pending memory operations, at most one per destination address.
        /// </summary>
        private MemoryAccessCollection _memoryOps;

        /// <summary>
        /// Tick of the last received packet whose PS equals SourceAddress. Together with
        /// DirectMsgWaitTime it holds back the next send.
        /// </summary>
        private long _timeOfLastDirectMsg;
        /// <summary>
        /// Tick of the last HardwareSend, used to space sends by MsgSendWaitTime.
        /// </summary>
        private long _timeOfLastSendMsg;

        /// <summary>
        /// Both wait times are in App.Instance.Platform.TickCount units. A value of zero or less
        /// disables the matching wait in WaitForReadySend.
        /// </summary>
        private int _directMsgWaitTime;
        private int _msgSendWaitTime;

        /// <summary>
        /// The address-claim name assigned by CommonInit until J1939AddressClaimName is replaced.
        /// </summary>
        private static readonly byte[] DEFAULT_ADDRESS_CLAIM =
            new byte[] { 0, 0, 0, 0, 0, 0, 0, 0 };

        private void SendPacketThruCANEngine(J1939Packet packet)
        {
            
            // Identifier encoding is left to the CANPacket(J1939Packet) constructor.
            _canEngine.Send(J1939ToCANPacket(packet));
        }

        private void SendPacketThruLink(J1939Packet packet)
        {
            // Sends while holding the link's lock, the same lock DoAddressClaim takes for the
            // claim.
            using (_link.Lock())
            {
                (_link as IJ1939Link).Send(packet);
            }
        }

        private void HardwareSend(J1939Packet packet)
        {
            // _addressClaimed is set before the claim goes out, so the claim's own trip through
            // Send and HardwareSend does not trigger another claim.
            if (!_addressClaimed) DoAddressClaim();
            // May spin-wait on the calling thread, including the receive thread when a handler
            // such as OnDM15 sends a reply.
            WaitForReadySend();

            _sendPacketAction(packet);
            // Recorded after the send, so the next MsgSendWaitTime interval counts from the end of
            // this one.
            _timeOfLastSendMsg = App.Instance.Platform.TickCount;

            Log.ProtocolLog.Trace(
                $"t p{packet.Priority} PGN={packet.PGN.ToString("X4")} SA={packet.SourceAddress.ToString("X2")} d{packet.DataLength} [{packet.Data.ToHexString()}]");
            }

        private CANPacket J1939ToCANPacket(J1939Packet packet)
        {
            return new CANPacket(packet);
        }

        private List<CANPacket> J1939ToCANPacket(List<J1939Packet> packets)
        {
            List<CANPacket> list = new List<CANPacket>();
            foreach (J1939Packet packet in packets)
            {
                list.Add(J1939ToCANPacket(packet));
            }

            return list;
        }

        protected virtual void OnJ1939PacketReceived(J1939Packet packet)
        {
            // Recorded before the source filter, so a filtered-out packet addressed to us still
            // holds back our next send.
            if (packet.Ps == SourceAddress)
                _timeOfLastDirectMsg = App.Instance.Platform.TickCount;

            // Filtered packets are dropped entirely: no servicing and no PacketReceived event.
            if (_rcvAddressFilter.Count != 0 && !_rcvAddressFilter.Contains(packet.SourceAddress))
                return;

            // Packets addressed to another node still reach PacketReceived but are not serviced.
            if (packet.Ps == SourceAddress || packet.Ps == GlobalAddress || packet.PduFormat == PduFormat.PDU2)
            {
                // Quiet mode skips all protocol handling, so requests, waits and memory operations
                // never complete, though PacketReceived still fires.
                if (!QuietModeEnabled)
                {

                    // Transport runs first. A completed multi-packet message raised by the
                    // transport manager re-enters this method as one packet through
                    // _transport_PacketReceived and passes through the same steps.
                    ServiceTransport(packet);
                    ServicePgnWatchList(packet);
                    ServiceRequests(packet);
                    ServiceMemoryAccessOps(packet);
                    ServicePgnWaits(packet);
                }
            }

            OnPacketReceived(packet);
        }

        void _transport_PacketReceived(object sender, J1939Packet packet)
        {
            // Reassembled transport messages take the same filtering and dispatch path as single
            // frames.
            OnJ1939PacketReceived(packet);
        }

        /// <summary>
        /// Event occurs when any packet is received.
        /// </summary>
        private void OnPacketReceived(J1939Packet packet)
        {
            // Raised synchronously on whichever thread delivered the packet.
            if (PacketReceived != null)
                PacketReceived(this, new J1939PacketReceivedEventArgs(packet));
        }

        private void ServicePgnWatchList(J1939Packet packet)
        {
            // Handlers run inside the lock, so a slow handler delays WatchPgn and IgnorePgn
            // callers on other threads.
            lock (_pgnWatchSyncLock)
            {
                if (_pgnWatchList.ContainsKey(packet.PGN))
                {
                    foreach (PgnReceivedDelegate receiver in _pgnWatchList[packet.PGN])
                    {
                        receiver(packet);
                    }
                }
            }
        }

        private void ServiceTransport(J1939Packet packet)
        {
            if (!HandlesTransport) return;

            // TP_CM and TP_DT frames are recognised by the PF byte alone, whatever their
            // destination.
            if (packet.Pf == (int)PgnShort.TP_CM)
            {
                
                _transport.HandleConnectionManagement(packet);
            }
            else if (packet.Pf == (int)PgnShort.TP_DT)
            {
                
                _transport.HandleDataTransfer(packet);
            }
        }

        private void ServiceRequests(J1939Packet packet)
        {
            //Sigh. PDU1 vs PDU2 plus abort packet.
            bool removeRequest = false;

            PgnRequest request = null;

            // For PDU1 PGNs the destination byte is masked off, so a reply sent to any address
            // maps to the base PGN; for example, a PDU1 PGN 0xEF25 becomes 0xEF00.
            int pgn = Pgn.GetFormat(packet.PGN) == PduFormat.PDU1 ? packet.PGN & 0xFF00 : packet.PGN;
            //Is it a decline to respond?
            if (pgn == (int)PgnLong.Acknowledgment)
            {
                //It is so get the associated request.
                int ack_pgn = Pgn.ToInt(packet.Data, 5);
                // The acknowledged PGN is read from byte 5 onward. The indexer only peeks at the
                // oldest request queued for it.
                request = _requests[ack_pgn];
                // A non-zero first byte always completes the request with the acknowledgment. A
                // first byte of 0x00 completes it only when the request does not ignore acks;
                // otherwise the request stays queued, waiting for data.
                if (request != null && (packet.Data[0] != 0x00 || (packet.Data[0] == 0x00 && !request.IgnoreAck)))
                {
                    pgn = ack_pgn;
                    removeRequest = true;
                }
            }
            else
            {
                // Any other packet answers the oldest request queued for its PGN; packets nobody
                // requested find no queue and are ignored.
                removeRequest = true;
            }

            if (removeRequest)
            {
                // Dequeues the oldest request for the PGN, so each response answers exactly one
                // request in FIFO order.
                request = _requests.Remove(pgn);

                if (request != null)
                {
                    request.Response = packet;
                    request.ResponseEvent.Set();
                }
            }
        }

        // A PDU1 PGN is waited for without its destination byte: the answer comes from another address.
        private static int PgnWaitKey(int pgn)
        {
            return Pgn.GetFormat(pgn) == PduFormat.PDU1 ? pgn & 0xFF00 : pgn;
        }

        private void ServicePgnWaits(J1939Packet packet)
        {
            int pgn = PgnWaitKey(packet.PGN);
            if (pgn == (int)PgnLong.Acknowledgment) //Decline.
            {
                // An Acknowledgment is routed to the waiter for the PGN it acknowledges, read from
                // byte 5 and masked the same way.
                pgn = PgnWaitKey(Pgn.ToInt(packet.Data, 5));
            }
            PgnWait waitPgn;

            if (_pgnWaitList.TryGetValue(pgn, out waitPgn))
            {
                // Removed before signalling, so later packets with the same key are not delivered
                // to this waiter.
                _pgnWaitList.Remove(pgn);
                waitPgn.ResponsePacket = packet;
                waitPgn.ResponseEvent.Set();
            }
        }

        private void ServiceMemoryAccessOps(J1939Packet packet)
        {
            PendingMemoryAccess pendingMemOp = null;
            // Only frames with these three PF values, handled below as DM15, DM18 and DM16, touch
            // memory operations.
            if (packet.Pf == 0xD8 || packet.Pf == 0xD4 || packet.Pf == 0xD7)
            {
                // A response is matched by its source address against the destination the
                // operation was sent to.
                pendingMemOp = _memoryOps.Get(packet.SourceAddress);

                //Accept a response to any command at this point. Another tool may have
                //issued a request that we are merely rebroadcasting.
                if (pendingMemOp != null)
                {
                    // Any DM15, DM16 or DM18 from that address extends SendMemoryAccess's local
                    // timeout window.
                    pendingMemOp.Operation.LastResponse = App.Instance.Platform.TickCount;
                     
                    switch (packet.Pf)
                    {
                        case 0xD5:
                        case 0xD6:

                            //Ignore our own requests?
                            break;

                        case 0xD8:

                            HandleDM15(packet, pendingMemOp);
                            break;

                        case 0xD4:

                            HandleDM18(packet, pendingMemOp);
                            break;

                        case 0xD7:

                            HandleDM16(packet, pendingMemOp);
                            break;

                    }
                }
            }
        }
        private void HandleDM15(J1939Packet packet, PendingMemoryAccess pendingMemOp)
        {
            // Every DM15 goes to the operation's Response subscribers before OnDM15 decides the
            // next step.
            DM15 dm15 = DM15.FromPacket(packet);
            MemoryAccess original = pendingMemOp.Operation;

            original.OnResponse(dm15);

            OnDM15(packet, dm15, original);
        }
        /// <summary>
        /// Overridable initiator-side state machine. It runs on the receive thread, so everything
        /// it sends goes out from there.
        /// </summary>
        protected virtual void OnDM15(J1939Packet packet, DM15 dm15, MemoryAccess op)
        {
            switch (dm15.Status)
            {
                case MemoryAccessStatus.Proceed:

                    // A boot-load Proceed finishes the operation at once, with this DM15 as the
                    // result.
                    if (op.Command == MemoryAccessCommand.BootLoad)
                    {
                        OnMemoryOpFinished(op, dm15, packet);
                        return;
                    }

                    // Reads wait for DM16 data and a later completion DM15, so a Proceed needs no
                    // reply.
                    if (op.Command == MemoryAccessCommand.Read)
                    {
                        return;
                    }

                    // For writes, a seed of 0xFFFF or 0 sends op.Data at once via MemoryData, and
                    // a seed of 0x01 sends nothing. Any other seed goes to DataSecurityRequired as
                    // a short seed, and the DM14 is resent with the key it returns.
                    if (dm15.Seed == 0xFFFF || dm15.Seed == 0)
                    {
                        MemoryData(packet.SourceAddress, op.Data);
                    }
                    else if (dm15.Seed != 0x01)
                    {
                        byte[] keys = null;

                        try
                        {
                            keys = OnDataSecurityRequired(dm15.Source, DataSecurityType.ShortSeed, dm15.Seed);
                        }
                        catch (Exception e)
                        {
                            OnMemoryOpFinished(op, new J1939Exception("An Exception was generated while attempting to obtain security keys for a J1939 memory access operation.", e));
                        }

                        if (keys != null)
                        {
                            // The first two returned bytes form the key little-endian; for
                            // example, {0x34, 0x12} gives 0x1234. An array shorter than two bytes
                            // throws IndexOutOfRangeException.
                            ushort key = (ushort)(keys[0] | (keys[1] << 8));
                            // Resends the original DM14 fields with the key, using the operation's
                            // Data length.
                            MemoryAccess(op.Destination, op.Data.Length, op.Type, op.Command, op.Pointer, op.PointerExtension, key, op.Source);
                        }
                        else
                        {
                            OnMemoryOpFinished(op, new J1939Exception("J1939 memory access security keys were specified as null."));
                        }
                    }
                    break;

                case MemoryAccessStatus.OperationCompleted:
                    // Optionally acknowledges with a DM14 OperationCompleted to the responder
                    // before releasing the waiting caller.
                    if (RespondToFinalOpComplete)
                    {
                        MemoryAccess(dm15.Source, 0, MemoryAccessPointerType.Direct, MemoryAccessCommand.OperationCompleted, 0, 0, 0, DEFAULT_SOURCE);
                    }

                    OnMemoryOpFinished(op, dm15, packet);

                    break;

                case MemoryAccessStatus.OperationFailed:
                    // Failure is reported like completion: the caller reads MemoryAccess.Status
                    // rather than getting an exception.
                    if (RespondToFinalOpComplete)
                    {
                        MemoryAccess(dm15.Source, 0, MemoryAccessPointerType.Direct, MemoryAccessCommand.OperationCompleted, 0, 0, 0, DEFAULT_SOURCE);
                    }
                    OnMemoryOpFinished(op, dm15, packet);
                    break;

                case MemoryAccessStatus.Busy:

                    // Sleeps 50 ms on the thread that delivered the packet, pausing further
                    // receive handling on that path. It then asks for status unless
                    // SuppressBusyResponse is set, and the operation stays pending.
                    Thread.Sleep(50);
                    if (!SuppressBusyResponse)
                        StatusRequest(packet.SourceAddress, DEFAULT_SOURCE);
                    break;
            }
        }
        private void HandleDM16(J1939Packet packet, PendingMemoryAccess pendingMemOp)
        {
            DM16 dm16 = DM16.FromPacket(packet);
            // Each DM16 replaces Data, so the operation keeps only the most recent block received.
            pendingMemOp.Operation.Data = dm16.Data;
        }
        private void HandleDM18(J1939Packet packet, PendingMemoryAccess pendingMemOp)
        {
            DM18 dm18 = DM18.FromPacket(packet);

            MemoryAccess original = pendingMemOp.Operation;

            OnDM18(dm18, packet, original);
        }
        /// <summary>
        /// Turns a DM18 seed into a key through DataSecurityRequired and sends it back as a
        /// long-key DM18 via DataSecurity. Any security entity type other than LongSeed throws a
        /// J1939Exception on the receive thread, and the pending operation is then left to time
        /// out.
        /// </summary>
        protected virtual void OnDM18(DM18 dm18, J1939Packet packet, MemoryAccess op)
        {
            //Get the seed.
            if (dm18.SecurityEntityType != SecurityEntityType.LongSeed)
                throw new J1939Exception("The specified DM18 security key entity type is not supported: " + dm18.SecurityEntityLength);

            ulong seed = ExtractDM18Seed(dm18);

            byte[] keys = null;

            try
            {
                keys = OnDataSecurityRequired(dm18.Source, DataSecurityType.LongSeed, seed);
            }
            catch (Exception e)
            {
                OnMemoryOpFinished(op, new J1939Exception("An Exception was generated while attempting to obtain security keys for a J1939 memory access operation.", e));
            }

            if (keys != null)
            {
                // keys.Length becomes the DataSecurity length, so the provider must return at most
                // six bytes.
                DataSecurity(dm18.Source, keys.Length, SecurityEntityType.LongKey, keys);
            }
            else
            {
                OnMemoryOpFinished(op, new J1939Exception("J1939 memory access security keys were specified as null."));
            }
        }
        /// <summary>
        /// Builds the seed little-endian from the first SecurityEntityLength parameter bytes; for
        /// example, {0x11, 0x22, 0x33} gives 0x332211.
        /// </summary>
        protected ulong ExtractDM18Seed(DM18 dm18)
        {
            ulong seed = 0;

            for (int i = 0; i < dm18.SecurityEntityLength; i++)
            {
                seed |= (ulong)dm18.DataSecurityParameter[i] << (8 * i);
            }

            return seed;
        }
        /// <summary>
        /// Removes the operation before signalling so no later frame from the device reaches it.
        /// Status and ResponsePacket are filled before OnComplete is set, so the woken caller sees
        /// them.
        /// </summary>
        protected void OnMemoryOpFinished(MemoryAccess ma, DM15 dm15, J1939Packet packet)
        {
            _memoryOps.Remove(ma);
            ma.Status = dm15.Status;
            ma.ResponsePacket = packet;
            ma.OnComplete.Set();
        }
        /// <summary>
        /// Failure variant: stores the exception, which SendMemoryAccess and SendMemoryWrite
        /// rethrow on the caller's thread.
        /// </summary>
        protected void OnMemoryOpFinished(MemoryAccess ma, Exception e)
        {
            _memoryOps.Remove(ma);
            ma.Exception = e;
            ma.OnComplete.Set();
        }

        /// <summary>
        /// Receives the responder address, the seed type and the seed, and returns key bytes. The
        /// first two bytes are used for a short seed; all bytes are sent back for a long key.
        /// </summary>
        public delegate byte[] DataSecurityRequiredDelegate(byte source, DataSecurityType securityType, ulong value);
        protected byte[] OnDataSecurityRequired(byte source, DataSecurityType securityType, ulong value)
        {
            if (DataSecurityRequired != null)
                return DataSecurityRequired(source, securityType, value);
            else
                throw new J1939Exception("A data security provider for J1939 memory access is required but not provided.");

        }

        /// <summary>
        /// Write-only variant of SendMemoryAccess: one fixed wait of timeout instead of the sliding
        /// window, and key 0xFFFF in the first DM14. The operation is always created with the Write
        /// command, which is what makes OnDM15 answer a Proceed by sending Data.
        /// </summary>
        private MemoryAccess SendMemoryWrite(byte destination, int length, MemoryAccessPointerType ptrType, MemoryAccessCommand command, int pointer, byte pointerExtension,
            byte[] data, int timeout, byte sourceAddress, Action<DM15> response = null)
        {
            
            MemoryAccess memoryOp = new MemoryAccess(MemoryAccessCommand.Write, ptrType, pointer, pointerExtension, data, sourceAddress, destination);
            memoryOp.Response += delegate(DM15 dm15)
            {
                if (response != null) response(dm15);
            };


            // As in SendMemoryAccess, this throws before sending if an operation to destination is
            // already pending.
            _memoryOps.Add(memoryOp);

            try
            {
                MemoryAccess(destination, length, ptrType, command, pointer, pointerExtension, 0xFFFF, sourceAddress);
                
                if (memoryOp.OnComplete.WaitOne(timeout))
                {
                    if (memoryOp.Exception != null)
                        throw memoryOp.Exception;

                    return memoryOp;
                }
                else
                    throw new TimeoutException("Memory Write Timeout. Dest = " + destination +
                                               " PointerType = " + ptrType.ToString() +
                                               " Command = " + command.ToString() +
                                               " Extension = " + pointerExtension +
                                               " Timeout = " + timeout);
            }
            finally
            {
                memoryOp.Response -= delegate(DM15 DM15)
                {
                };

                _memoryOps.Remove(memoryOp);
            }
        }

        private void CommonInit()
        {
            // CommonInit runs at the end of each constructor and creates every collection the send
            // and receive paths use.
            _rcvAddressFilter = new List<int>();
            _pgnWatchList = new Dictionary<int, List<PgnReceivedDelegate>>();
            _pgnWaitList = new Dictionary<int, PgnWait>();

            _transport = new TransportManager(this);
            // Reassembled messages re-enter the receive path through this handler.
            _transport.PacketReceived += _transport_PacketReceived;

            _requests = new PgnRequestCollection();
            _memoryOps = new MemoryAccessCollection();

            //Enable send right away..
            _timeOfLastDirectMsg = App.Instance.Platform.TickCount - _directMsgWaitTime - 1;
            // Backdating the last-event times by the current wait time plus one lets the first
            // send start without delay for the wait times in force at this point.
            _timeOfLastSendMsg = App.Instance.Platform.TickCount - _msgSendWaitTime - 1;

            J1939AddressClaimName = DEFAULT_ADDRESS_CLAIM;
        }

        private void WaitForReadySend()
        {
            // Spins rather than sleeping, keeping the calling thread busy. For example, with
            // MsgSendWaitTime 10 and the last send 4 ticks ago, it spins about 6 more ticks.
            if (_directMsgWaitTime > 0)
            {
                while (App.Instance.Platform.TickCount - _timeOfLastDirectMsg < _directMsgWaitTime)
                {
                    Thread.SpinWait(1);
                }
            }

            if (_msgSendWaitTime > 0)
            {
                while (App.Instance.Platform.TickCount - _timeOfLastSendMsg < _msgSendWaitTime)
                {
                    Thread.SpinWait(1);
                }
            }
        }

        private void DoAddressClaim()
        {
            // Set first to stop recursion, because AddressClaim below sends through HardwareSend.
            _addressClaimed = true;
            IJ1939Link j1939Link = Link as IJ1939Link;

            // A J1939 link sends the claim itself while its lock is held; a CAN link sends an
            // address-claim packet through the normal Send path.
            if (j1939Link != null)
            {
                using(_link.Lock())
                {
                    j1939Link.SendAddressClaim(J1939AddressClaimName, SourceAddress);
                }
            }
            else
            {
                AddressClaim(J1939AddressClaimName, SourceAddress);
            }
        }

        /// <summary>
        /// Pending memory operations keyed by destination address, behind its own lock.
        /// Receive-side lookups use the responder's source address.
        /// </summary>
        private class MemoryAccessCollection
        {
            private object _syncRoot = new object();

            public MemoryAccessCollection()
            {
                _activeOperations = new Dictionary<byte, PendingMemoryAccess>();
            }

            public PendingMemoryAccess Get(byte controllerAddress)
            {
                lock (_syncRoot)
                {
                    if (_activeOperations.ContainsKey(controllerAddress))
                        return _activeOperations[controllerAddress];

                    return null;
                }
            }

            public void Add(MemoryAccess op)
            {
                lock (_syncRoot)
                {
                    PendingMemoryAccess pendingOp = new PendingMemoryAccess();
                    pendingOp.Operation = op;
                    
                    // Dictionary.Add throws ArgumentException when an operation for this
                    // destination is already pending.
                    _activeOperations.Add(op.Destination, pendingOp);
                }
            }

            public void Remove(MemoryAccess op)
            {
                lock (_syncRoot)
                {
                    // Removal is by destination alone and ignores a missing entry, so
                    // OnMemoryOpFinished and the finally blocks can both call it.
                    if (_activeOperations.ContainsKey(op.Destination))
                        _activeOperations.Remove(op.Destination);
                }
            }

            IDictionary<byte, PendingMemoryAccess> _activeOperations;
        }

        private class PendingMemoryAccess
        {
            public MemoryAccess Operation { get; set; }
            
            public PendingMemoryAccess()
            {
                
            }
        }
        #endregion private members

        #region factory

        /// <summary>
        /// EngineStarter uses this factory. An IJ1939Link gets the link-decoding engine; any other
        /// owner is treated as an ICANLink.
        /// </summary>
        private class J1939EngineFactory : IEngineFactory
        {
            public IComEngine Create(IComLink owner)
            {
                if(owner is IJ1939Link)
                {
                    return new J1939Engine(owner as IJ1939Link);
                }
                else
                {
                    return new J1939Engine(owner as ICANLink);
                }
            }
        }
        #endregion factory

        #region definitions
        /// <summary>
        /// J1939 data security types for DM16 / DM18
        /// </summary>
        public enum DataSecurityType
        {
            LongSeed,
            ShortSeed
        }
        /// <summary>
        /// J1939 definition of indicator values. Used in DM15 as the key result indicator.
        /// </summary>
        public enum DataValue
        {
            Disabled,
            Enabled,
            Error,
            NotAvailable
        }

        /// <summary>
        /// represents a pgn query.
        /// </summary>
        private class PgnWait
        {
            /// <summary>
            /// Kept with the wait; ServicePgnWaits sets ResponsePacket before releasing
            /// ResponseEvent.
            /// </summary>
            public J1939Packet SentPacket { get; }
            public J1939Packet ResponsePacket { get; set; }
            public AutoResetEvent ResponseEvent { get; }

            public PgnWait(J1939Packet sentPacket)
            {
                SentPacket = sentPacket;
                ResponseEvent = new AutoResetEvent(false);
            }
        }

        /// <summary>
        /// This class represents a pending PGN request.
        /// Will accept only one response packet per request.
        /// </summary>
        private class PgnRequest
        {
            /// <summary>
            /// The id comes from a static counter incremented atomically, so ids are unique across
            /// threads within the process.
            /// </summary>
            public PgnRequest(int pgn, byte sourceAddress)
            {
                _id = Interlocked.Increment(ref _nextId);

                this.Pgn = pgn;
                SourceAddress = sourceAddress;
            }
            public PgnRequest(int pgn, byte sourceAddress, bool ignoreAck)
            {
                _id = Interlocked.Increment(ref _nextId);

                this.Pgn = pgn;
                SourceAddress = sourceAddress;
                IgnoreAck = ignoreAck;
            }

            public int Pgn { get; set; }
            public byte SourceAddress { get; set; }
            public Timer TimeoutTimer { get; set; }
            public AutoResetEvent ResponseEvent { get; set; } = new AutoResetEvent(false);
            public J1939Packet Response { get; set; }
            /// <summary>
            /// When true, an acknowledgment with first byte 0x00 does not answer the request; see
            /// ServiceRequests.
            /// </summary>
            public bool IgnoreAck { get; set; }

            public int Id => _id;

            private int _id;

            private static int _nextId;
        }

        /// <summary>
        /// A collection of pending PGN requests.
        /// Handles FIFO sequencing of multiple requests to the same PGN.
        /// </summary>
        private class PgnRequestCollection
        {
            /// <summary>
            /// Peeks at the oldest pending request for a PGN without removing it, or returns null
            /// if there is none.
            /// </summary>
            public PgnRequest this[int i] => Get(i);

            public void Add(PgnRequest request)
            {
                lock (_syncLock)
                {
                    Queue<PgnRequest> waitingRequests;

                    if (!_requests.TryGetValue(request.Pgn, out waitingRequests))
                    {
                        waitingRequests = new Queue<PgnRequest>();
                        _requests.Add(request.Pgn, waitingRequests);
                    }

                    waitingRequests.Enqueue(request);
                }
            }

            /// <summary>
            /// Dequeues the oldest request, or returns null when the PGN has no queue or an empty
            /// one. Empty queues stay in the dictionary and are reused.
            /// </summary>
            public PgnRequest Remove(int pgn)
            {
                lock (_syncLock)
                {
                    PgnRequest request = null;

                    Queue<PgnRequest> waitingRequests;

                    if (_requests.TryGetValue(pgn, out waitingRequests))
                    {
                        if (waitingRequests.Count > 0)
                            request = waitingRequests.Dequeue();
                    }

                    return request;
                }
            }

            /// <summary>
            /// Rebuilds the queue without this instance, keeping the others in order. Request uses
            /// it for cleanup when no response dequeued the request, as after a timeout.
            /// </summary>
            public void Remove(PgnRequest request)
            {
                lock (_syncLock)
                {
                    Queue<PgnRequest> waitingRequests;

                    if (_requests.TryGetValue(request.Pgn, out waitingRequests))
                    {
                        _requests[request.Pgn] = new Queue<PgnRequest>(waitingRequests.Where(r => r != request));
                    }
                }
            }

            public bool Contains(int pgn)
            {
                lock (_syncLock)
                {
                    Queue<PgnRequest> waitingRequests;

                    if (_requests.TryGetValue(pgn, out waitingRequests))
                    {
                        return (waitingRequests.Count > 0);
                    }

                    return false;
                }
            }

            private PgnRequest Get(int pgn)
            {
                PgnRequest request = null;

                lock (_syncLock)
                {
                    // Contains takes the same lock again, which Monitor allows on the same thread.
                    if (Contains(pgn))
                        request = _requests[pgn].First();
                }

                return request;
            }

            private object _syncLock = new object();

            private IDictionary<int, Queue<PgnRequest>> _requests =
                new Dictionary<int, Queue<PgnRequest>>();
        }

        /// <summary>
        /// Signature for WatchPgn callbacks, which are invoked on the receive thread while
        /// _pgnWatchSyncLock is held.
        /// </summary>
        public delegate void PgnReceivedDelegate(J1939Packet packet);
        #endregion definitions
    }
}
