/*
 * Runs the J1939 transport protocol for messages longer than 8 bytes. On the sending side, data is
 * split into numbered 7-byte packets and either announced by BAM and sent at once, or requested by
 * RTS and sent as each CTS arrives. On the receiving side, a session is built from an RTS or BAM,
 * each TP.DT payload is copied into place, and PacketReceived is raised when the last one lands.
 * Sessions sit in two dictionaries keyed by remote address, guarded by _syncLock. New work for an
 * address with an open session waits in a queue that ExitTransaction drains.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using PRIVIVAN.AlbeRix.Application;
using static PRIVIVAN.AlbeRix.Logging.Log;

namespace PRIVIVAN.AlbeRix.ComEngine.J1939 {
    /// <summary>
    /// Transport Manager for J1939.
    /// </summary>
    public class TransportManager {
        /// <summary>
        /// Specifies max number of tx packets to read from the buffer at one time,
        /// A value of 1 resends a single packet for every received RTS
        /// </summary>
        public int MaxMessagesPerTx { get; set; } = 1;

        /// <summary>
        /// Max number of direct messages that can be sent to a single destination before the TX
        /// will throttle because message buffers can get backed up
        /// </summary>
        public const int MaxMessages = 0x7FFFFFFF;

        /// <summary>
        /// Specifies the number of packets that may be sent in a given CTS
        /// No packet limit
        /// </summary>
        public static byte RTS_NoPacketLimit = 0xff;

        /// <summary>
        /// This lock guards both session dictionaries and both queues. Monitor locks are reentrant,
        /// so the nested locking in GetTransaction and ExitTransaction on the same thread does not
        /// block.
        /// </summary>
        private object _syncLock = new object();
        /// <summary>
        /// Keys are remote addresses: the sender for received sessions and the destination for sent
        /// ones. An address can therefore hold only one direct session at a time, in either
        /// direction.
        /// </summary>
        private IDictionary<int, Transaction> _directTransactions;
        /// <summary>
        /// Received BAM sessions are keyed by sender, and sent ones by the destination passed to
        /// Send, which is the global address.
        /// </summary>
        private IDictionary<int, Transaction> _bamTransactions;
        private J1939Engine _engine;
        /// <summary>
        /// Holds deferred direct work per remote address: RTS packets that arrived during an open
        /// session, and Send calls made during one.
        /// </summary>
        private TransactionQueue _directTransactionQueue;
        private TransactionQueue _bamTransactionQueue;
        /// <summary>
        /// Milliseconds a received session may wait for its next packet before OnTransactionTimeout
        /// ends it.
        /// </summary>
        private const int TransactionTimeout = 1250;
        /// <summary>
        /// With this false, disablePgn in Send is always false, so the full PGN goes out in the RTS
        /// or BAM.
        /// </summary>
        private const bool StripSrcAddrFromRts = false;
        
        /// <summary>
        /// Triggered when a complete TP message is received from the network
        /// </summary>
        public event PacketReceivedDelegate PacketReceived;

        /// <summary>
        /// Delay, in ms, between each individual packet that is transmitted
        /// as part of a TP message. Set to 0 for no delay, which could result
        /// in a high latency mode by the system's CAN driver. Default value is 0.
        /// </summary>
        public int TransportPacketDelayTime { get; set; }

        /// <summary>
        /// Disable garbage collection during transport protocol time-critical sessions
        /// </summary>
        public bool DisableGCDuringTransport { get; set; }

        public TransportManager(J1939Engine engine) {
            _directTransactions = new Dictionary<int, Transaction>();
            _directTransactionQueue = new TransactionQueue();
            _bamTransactions = new Dictionary<int, Transaction>();
            _bamTransactionQueue = new TransactionQueue();
            _engine = engine;
        }

        /// <summary>
        /// Dispatches on the control byte in Data[0] and ignores any other value; each handler
        /// takes the lock itself.
        /// </summary>
        public void HandleConnectionManagement(J1939Packet packet) {
            if (packet.Data[0] == (byte)ConnectionControl.RequestToSend) HandleRTS(CM_RTS.FromPacket(packet), packet);
            if (packet.Data[0] == (byte)ConnectionControl.ClearToSend) HandleCTS(CM_CTS.FromPacket(packet), packet);
            if (packet.Data[0] == (byte)ConnectionControl.BroadcastAnnounceMsg) HandleBAM(CM_BAM.FromPacket(packet), packet);
            if (packet.Data[0] == (byte)ConnectionControl.EndOfMsgACK) HandleEndOfMsgAck(CM_EndOfMsgAck.FromPacket(packet), packet);
        }

        public void HandleDataTransfer(J1939Packet packet) {
            lock (_syncLock) {
                // The lookup uses the data packet's source address, and chooses BAM or direct by
                // whether Ps is the global address. Data from an address with no session is
                // dropped.
                var transaction = GetTransaction(packet);
                if (transaction != null) {
                    // A TxTransaction stored under the same key cannot take incoming data, so a
                    // J1939Exception is raised.
                    if (transaction is RxTransaction)
                        HandleRxDataTransfer(transaction as RxTransaction, packet);
                    else
                        throw new J1939Exception("Cannot handle data transfer with TxTransaction.");
                }
            }
        }

        public void Send(int source, int destination, int pgn, byte[] data) {
            // Up to 8 bytes fit in one frame; longer data needs a transport session.
            if (data.Length > 8) {
                lock (_syncLock) {
                    // Null means a session with this address is open and the message was queued;
                    // it is sent later from ExitTransaction.
                    var transaction = NewTxTransaction(source, destination, pgn, data);
                    if (transaction != null) {
                        try {
                            var disablePgn = ((pgn & 0xff00) >> 8) > 0xef && StripSrcAddrFromRts;
                            // For a direct send, only the RTS goes out here, with the packet count
                            // passed twice. The packets follow in HandleCTS, and the session stays
                            // open until HandleEndOfMsgAck.
                            if (transaction.Type == TransactionType.Direct) _engine.RequestToSend(destination, data.Length, (byte)transaction.Packets.Count, (byte)transaction.Packets.Count, disablePgn ? (pgn & 0x3FF00) : pgn, 7, (byte)source);
                            else if (transaction.Type == TransactionType.BAM) {
                                try {
                                    // BAM has no flow control, so every packet follows the
                                    // announce at once. The finally block then ends the session,
                                    // which also starts the next queued BAM send.
                                    _engine.BAM(destination, data.Length, (byte) transaction.Packets.Count,
                                        (byte) transaction.Packets.Count, disablePgn ? (pgn & 0x3FF00) : pgn, 7,
                                        (byte) source);

                                    if (DisableGCDuringTransport)
                                        SendTransportPacketsNoGC(transaction, 0, transaction.Packets.Count, source, destination);
                                    else
                                        SendTransportPackets(transaction, 0, transaction.Packets.Count, source, destination);
                                }
                                finally {
                                    ExitTransaction(destination, transaction.Type);
                                }
                            }
                        }
                        catch (Exception) {
                            // On failure the session is removed, starting any queued work for the
                            // address, and the exception is rethrown.
                            ExitTransaction(destination, transaction.Type);
                            throw;
                        }
                    }
                }
            }
            else {
                // The message fits in one frame and goes out with the default priority 6 and pgn
                // as given.
                _engine.Send(new J1939Packet((byte)source, pgn, data));
            }
        }

        /// <summary>
        /// Copies one TP.DT payload into the assembled message at 7 bytes per sequence number. For
        /// example, 20 bytes sent in 3 packets put packet 3 at offset 14 with size 20 - 14 = 6. No
        /// record is kept of which numbers have arrived, so a repeated number overwrites the same
        /// slot.
        /// </summary>
        private void HandleRxDataTransfer(RxTransaction transaction, J1939Packet packet) {
            var packetSize = 7;
            var packetNum = packet.Data[0];
            // Sequence numbers run from 1 to NumPacketsToSend; any other is logged and dropped,
            // and the timer keeps running.
            if (packetNum < 1 || packetNum > transaction.NumPacketsToSend) {
                AppLog.Warn("Data transfer packet with unexpected sequence number received. Packet = " + packet);
                return;
            }
            var packetOffset = (packetNum - 1)*7;

            // if this is the last packet
            var lastPacket = packetNum == transaction.NumPacketsToSend;
            // The timer is stopped while this packet is handled, and rearmed below unless the
            // session ends.
            transaction.TimeoutTimer.Change(Timeout.Infinite, Timeout.Infinite);

            if (lastPacket)
                packetSize = transaction.NumBytesToSend - packetOffset;

            // These clamps keep the copy within the remaining message, the bytes received after
            // the sequence byte, and the range 0-7, so a short frame copies only what it carries.
            packetSize = Math.Min(packetSize, transaction.NumBytesToSend - packetOffset);
            packetSize = Math.Min(packetSize, packet.Data.Length - 1);
            packetSize = Math.Max(0, Math.Min(packetSize, 7));

            Array.Copy(packet.Data, 1, transaction.AssembledPacket.Data, packetOffset, packetSize);
            
            // Completion is decided by the last sequence number arriving. Direct senders are acked
            // with packet.Ps, the address the data was sent to. The session is removed before
            // subscribers see the message, so a queued RTS from this sender has already had its
            // CTS.
            if (lastPacket) {
                // message completed, send ack if this was a direct message
                if (transaction.Type == TransactionType.Direct)
                    _engine.EndOfMsgAck(transaction.SourceAddress, transaction.NumBytesToSend,
                        transaction.NumPacketsToSend, transaction.PgnOfMessage, packet.Ps);

                ExitTransaction(packet);
                OnPacketReceived(transaction.AssembledPacket);
            }
            else {
                // More packets are due, so the timeout is rearmed for another TransactionTimeout
                // ms.
                transaction.TimeoutTimer.Change(TransactionTimeout, Timeout.Infinite);
            }
        }

        /// <summary>
        /// If the sender has no open session, this answers through ClearToSend with the sender's
        /// address, the RTS packet count, 1, the PGN, 7 and the address the RTS was sent to.
        /// Otherwise NewRxTransaction queues the RTS, and no CTS goes out until that session ends.
        /// </summary>
        private void HandleRTS(CM_RTS rts, J1939Packet packet) {
            lock (_syncLock) {
                var transaction = NewRxTransaction(packet);
                if (transaction != null) {
                    _engine.ClearToSend(packet.SourceAddress, rts.NumPackets, 1, rts.PGN, 7, packet.Ps);
                    transaction.TimeoutTimer.Change(TransactionTimeout, Timeout.Infinite);
                }
            }
        }

        private void HandleCTS(CM_CTS cts, J1939Packet packet) {
            try {
                lock (_syncLock) {
                    var transaction = GetTransaction(packet) as TxTransaction;
                    if (transaction != null) {
                        // remote device wants us to send all we can
                        if (cts.NumPacketsCanSend == RTS_NoPacketLimit) cts.NumPacketsCanSend = (byte) transaction.Packets.Count;

                        // Sends the packets the CTS asks for, starting at NextPacketNumToSend,
                        // from the CTS's Ps to the CTS sender. For example, next 3 with count 2
                        // sends Packets[2] and Packets[3], sequence numbers 3 and 4. A range past
                        // the packet list throws, which is logged and rethrown below.
                        if (DisableGCDuringTransport)
                            SendTransportPacketsNoGC(transaction, cts.NextPacketNumToSend - 1, cts.NumPacketsCanSend, packet.Ps,
                        packet.SourceAddress);
                        else
                            SendTransportPackets(transaction, cts.NextPacketNumToSend - 1, cts.NumPacketsCanSend, packet.Ps,
                                packet.SourceAddress);
                    }
                    else
                        AppLog.Warn("CTS message received but no transaction is open. Packet = " + packet);
                }
            }
            catch (Exception ex) {
                AppLog.ErrorException("Exception handling CTS.", ex);
                throw;
            }
        }

        /// <summary>
        /// Builds one TP.DT frame per requested packet, then hands them to the engine in batches of
        /// MaxMessagesPerTx, so 5 frames with a batch size of 2 go out as 2, 2 and 1.
        /// MaxMessagesPerTx must be at least 1, or the loop never advances.
        /// </summary>
        private void SendTransportPackets(TxTransaction transaction, int startPacketOffset, int numPackets, int sourceAddress, int destAddress) {
            var messages = new List<J1939Packet>();
            for (var i = startPacketOffset; i < startPacketOffset + numPackets; i++) {
                var packet = new J1939Packet();
                packet.Priority = 7;
                // The destination goes into the low (Ps) byte of the TP.DT PGN.
                packet.PGN = (int)PgnLong.TP_DT | destAddress;
                packet.SourceAddress = (byte) sourceAddress;
                packet.Data = new byte[8];
                // Each stored packet is already 8 bytes: the sequence number, then 7 data bytes.
                packet.Data = transaction.Packets[i];
                messages.Add(packet);
            }

            for (var i = 0; i < messages.Count; i += MaxMessagesPerTx) {

                var numMessages = messages.Count - i;
                var msgsToSend = numMessages < MaxMessagesPerTx ? numMessages : MaxMessagesPerTx;
                _engine.Send(messages.GetRange(i, msgsToSend));

                // This spins on the platform tick count rather than sleeping. Callers hold
                // _syncLock, so all other transport handling waits for the whole send.
                if (TransportPacketDelayTime != 0) {
                    var startTime = App.Instance.Platform.TickCount;
                    do { } while (App.Instance.Platform.TickCount - startTime < TransportPacketDelayTime);
                }
            }
        }

        /// <summary>
        /// Switches the GC to LowLatency for the send and restores the earlier mode in finally,
        /// even if the send throws.
        /// </summary>
        private void SendTransportPacketsNoGC(TxTransaction transaction, int startPacketOffset, int numPackets, int sourceAddress, int destAddress) {
            var savedLatencyMode = System.Runtime.GCSettings.LatencyMode;
            try {
                System.Runtime.GCSettings.LatencyMode = System.Runtime.GCLatencyMode.LowLatency;
                SendTransportPackets(transaction, startPacketOffset, numPackets, sourceAddress, destAddress);
            } finally {
                System.Runtime.GCSettings.LatencyMode = savedLatencyMode;
            }
        }

        /// <summary>
        /// An ack from the destination closes our sent session and starts that address's next
        /// queued item; an ack with no matching sent session is ignored.
        /// </summary>
        private void HandleEndOfMsgAck(CM_EndOfMsgAck endOfMsgAck, J1939Packet packet) {
            lock (_syncLock) {
                var transaction = GetTransaction(packet) as TxTransaction;
                if (transaction != null)
                    ExitTransaction(packet);
            }
        }

        /// <summary>
        /// A second BAM from a sender whose BAM session is still open is ignored, and the earlier
        /// session continues. No reply is sent for a BAM, so only the timer ends a stalled one.
        /// </summary>
        private void HandleBAM(CM_BAM bam, J1939Packet packet) {
            lock (_syncLock) {
                var transaction = GetTransaction(packet) as RxTransaction;
                if (transaction != null) {
                    AppLog.Warn("BAM received while existing BAM from same address was still active.");
                    return;
                }

                // create new transaction
                transaction = NewRxTransaction(packet);
                if (transaction != null)
                    transaction.TimeoutTimer.Change(TransactionTimeout, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Because the two dictionaries are separate, one address can hold a BAM session and a
        /// direct session at the same time.
        /// </summary>
        private int IdFromPacket(J1939Packet packet) {
            return packet.SourceAddress;
        }

        private RxTransaction NewRxTransaction(J1939Packet packet) {
            var id = IdFromPacket(packet);
            // A Ps equal to the global address marks a broadcast. For a direct session, any open
            // session under the sender's address, sent or received, queues the RTS and returns
            // null.
            var type = packet.Ps == J1939Engine.GlobalAddress ? TransactionType.BAM : TransactionType.Direct;
            var transactionExists = false;
            if (type == TransactionType.Direct) {
                if (_directTransactions.ContainsKey(id)) {
                    _directTransactionQueue.Queue(packet);
                    transactionExists = true;
                }
            }

            if (!transactionExists) {
                // The stored type comes from the control byte, read in the RxTransaction
                // constructor. The timer starts disarmed, and callers arm it after any reply.
                var transaction = new RxTransaction(id, packet);
                transaction.TimeoutTimer = new Timer(OnTransactionTimeout, transaction, Timeout.Infinite, Timeout.Infinite);

                if (transaction.Type == TransactionType.Direct) _directTransactions.Add(id, transaction);
                else if (transaction.Type == TransactionType.BAM) _bamTransactions.Add(id, transaction);

                return transaction;
            }

            return null;
        }

        /// <summary>
        /// Splits data into numbered 8-byte packets: every packet but the last holds 7 data bytes,
        /// and the last holds the remainder padded with 0xFF. For example, 20 bytes give packets 1
        /// and 2 with bytes 0-13, then packet 3 with bytes 14-19 and one 0xFF; 14 bytes give two
        /// full packets with no padding.
        /// </summary>
        private TxTransaction NewTxTransaction(int source, int destination, int pgn, byte[] data) {
            var type = destination == J1939Engine.GlobalAddress ? TransactionType.BAM : TransactionType.Direct;
            var transactionExists = false;
            if (type == TransactionType.Direct) {
                if (_directTransactions.ContainsKey(destination)) {
                    _directTransactionQueue.Queue(source, destination, pgn, data);
                    transactionExists = true;
                }
            }
            else {
                // bam protocol cannot have conflicting transactions
                if (_bamTransactions.ContainsKey(destination)) {
                    // All sends to the global address share one key, so a second BAM waits until
                    // the first one's finally block ends its session.
                    _bamTransactionQueue.Queue(source, destination, pgn, data);
                    transactionExists = true;
                }
            }
            
            if (!transactionExists) {
                var packets = new List<byte[]>();

                for (byte i = 0; i < Math.Ceiling(data.Length/7f) - 1; i++) {
                    var packet = new byte[8];
                    packet[0] = (byte) (i + 1);
                    Array.Copy(data, i*7, packet, 1, 7);
                    packets.Add(packet);
                }

                byte numTransferPackets = (byte)Math.Ceiling(data.Length / 7f);
                var numBytesInLastPacket = data.Length % 7;
                if (numBytesInLastPacket == 0) numBytesInLastPacket = 7;

                // two cases - packet is not full, or packet is full and another empty packet needs to be created
                var lastPacket = new byte[8];
                lastPacket[0] = numTransferPackets;
                for (var j = numBytesInLastPacket; j < 7; j++)
                    lastPacket[j + 1] = 0xff;
                Array.Copy(data, (numTransferPackets - 1) * 7, lastPacket, 1, numBytesInLastPacket);
                packets.Add(lastPacket);

                // Keyed by destination, which matches the CTS and ack lookups by the remote's
                // source address.
                var transaction = new TxTransaction(destination, type, packets);
                if (transaction.Type == TransactionType.Direct) _directTransactions.Add(transaction.ID, transaction);
                else _bamTransactions.Add(transaction.ID, transaction);

                return transaction;
            }

            return null;
        }

        private Transaction GetTransaction(J1939Packet packet) {
            var type = packet.Ps == J1939Engine.GlobalAddress ? TransactionType.BAM : TransactionType.Direct;
            var id = IdFromPacket(packet);
            return GetTransaction(id, type);
        }

        private Transaction GetTransaction(int id, TransactionType type) {
            lock (_syncLock) {
                var transactionBag = type == TransactionType.Direct ? _directTransactions : _bamTransactions;
                if (transactionBag.ContainsKey(id))
                    return transactionBag[id];
                return null;
            }
        }

        private void ExitTransaction(J1939Packet packet) {
            var type = packet.Ps == J1939Engine.GlobalAddress ? TransactionType.BAM : TransactionType.Direct;
            ExitTransaction(IdFromPacket(packet), type);
        }

        /// <summary>
        /// Removes the session if one is stored, then starts at most one queued item for the
        /// address. The direct queue is checked first whatever type ended, and the BAM queue only
        /// when the direct one is empty.
        /// </summary>
        private void ExitTransaction(int id, TransactionType type) {
            lock (_syncLock) {
                if (GetTransaction(id, type) != null) {
                    if (type == TransactionType.Direct) _directTransactions.Remove(id);
                    else if (type == TransactionType.BAM) _bamTransactions.Remove(id);
                }

                // A failure in the queued work is not rethrown, and that item is not requeued.
                try {
                    var item = _directTransactionQueue.Dequeue(id);
                    if (item != null) {
                        // A queued RTS gets its CTS now. A queued message goes through Send again,
                        // which queues it once more if a session for the address has reopened.
                        if (item.RtsPacket != null)
                            HandleRTS(CM_RTS.FromPacket(item.RtsPacket), item.RtsPacket);
                        else
                            Send(item.SourceAddress, item.DestinationAddress, item.Pgn, item.Data);
                    }
                    else {
                        item = _bamTransactionQueue.Dequeue(id);
                        if (item != null) {
                            Send(item.SourceAddress, item.DestinationAddress, item.Pgn, item.Data);
                        }
                    }
                }
                catch (Exception) {
                    // just eat the exception, it must be a contention issue
                }
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread. A direct session gets a ConnectionAbort with reason
        /// Timeout to its sender, while a BAM session is just dropped; either way, queued work for
        /// the address then starts.
        /// </summary>
        private void OnTransactionTimeout(object state) {
            var transaction = (RxTransaction)state;
            lock (_syncLock) {
                // the session may have ended since, and another from the same address begun
                if (GetTransaction(transaction.ID, transaction.Type) != transaction) return;
                if (transaction.Type == TransactionType.Direct)
                    _engine.ConnectionAbort(ConnectionAbortReason.Timeout, transaction.SourceAddress, transaction.PgnOfMessage, _engine.SourceAddress);
                ExitTransaction(transaction.ID, transaction.Type);
            }
        }

        /// <summary>
        /// Reading the event once means an unsubscribe between the check and the call cannot null
        /// it. Handlers run while HandleDataTransfer holds _syncLock.
        /// </summary>
        private void OnPacketReceived(J1939Packet packet) {
            var handler = PacketReceived;
            if (handler != null) handler(this, packet);
        }

        /// <summary>
        /// A per-address FIFO of deferred work; each item is either a full send request or a
        /// received RTS packet.
        /// </summary>
        private class TransactionQueue {

            public class QueueItem {
                public int SourceAddress { get; set; }
                public int DestinationAddress { get; set; }
                public int Pgn { get; set; }
                public byte[] Data { get; set; }

                public J1939Packet RtsPacket { get; set; }
            }

            private Dictionary<int, List<QueueItem>> _queue = new Dictionary<int, List<QueueItem>>(); 

            /// <summary>
            /// Keyed by destination, which matches the session key of a sent message.
            /// </summary>
            public void Queue(int sourceAddress, int destinationAddress, int pgn, byte[] data) {
                if (!_queue.ContainsKey(destinationAddress))
                    _queue.Add(destinationAddress, new List<QueueItem>());

                _queue[destinationAddress].Add(new QueueItem{
                    SourceAddress = sourceAddress,
                    DestinationAddress = destinationAddress,
                    Pgn = pgn,
                    Data = data
                });
            }

            /// <summary>
            /// Keyed by the RTS sender, which matches the session key of a received message.
            /// </summary>
            public void Queue(J1939Packet rtsPacket) {
                if (!_queue.ContainsKey(rtsPacket.SourceAddress))
                    _queue.Add(rtsPacket.SourceAddress, new List<QueueItem>());

                _queue[rtsPacket.SourceAddress].Add(new QueueItem {
                    RtsPacket = rtsPacket
                });
            }

            /// <summary>
            /// Returns the oldest item for the address, or null when nothing is queued.
            /// </summary>
            public QueueItem Dequeue(int destinationAddress) {
                if (_queue.ContainsKey(destinationAddress) && _queue[destinationAddress].Count > 0) {
                    var item = _queue[destinationAddress].ElementAt(0);
                    _queue[destinationAddress].RemoveAt(0);
                    return item;
                }
                return null;
            }
        }

        private enum TransactionType {
            Direct,
            BAM
        }

        /// <summary>
        /// ID is the remote address the session is stored under, and only received sessions get a
        /// TimeoutTimer.
        /// </summary>
        private class Transaction {
            public Transaction(int id) {
                ID = id;
            }

            public Timer TimeoutTimer { get; set; }

            public int ID { get; }
            public TransactionType Type { get; set; }
        }

        private class TxTransaction : Transaction {
            public IList<byte[]> Packets { get; private set; }

            public TxTransaction(int id, TransactionType transactionType, IList<byte[]> packets) : base(id) {
                Packets = packets;
                Type = transactionType;
            }
        }

        /// <summary>
        /// Holds the size and packet count announced by the RTS or BAM, and the buffer the incoming
        /// data is copied into.
        /// </summary>
        private class RxTransaction : Transaction {
            public byte NumPacketsToSend { get; private set; }
            public int NumBytesToSend { get; private set; }

            public J1939Packet AssembledPacket { get; private set; }
            public int PgnOfMessage { get; private set; }

            public RxTransaction(int id, J1939Packet packet) : base(id) {
                if(packet.Data[0] == (byte)ConnectionControl.RequestToSend) {
                    var rts = CM_RTS.FromPacket(packet);
                    NumBytesToSend = rts.NumBytesToSend;
                    NumPacketsToSend = rts.NumPackets;
                    PgnOfMessage = rts.PGN;

                    SourceAddress = rts.SourceAddress;
                    Type = TransactionType.Direct;
                }
                else if(packet.Data[0] == (byte)ConnectionControl.BroadcastAnnounceMsg) {
                    var bam = CM_BAM.FromPacket(packet);
                    NumBytesToSend = bam.NumBytesToSend;
                    NumPacketsToSend = bam.NumPackets;
                    PgnOfMessage = bam.PGN;

                    SourceAddress = bam.SourceAddress;
                    Type = TransactionType.BAM;
                }
                else {
                    throw new J1939Exception("Cannot create transport transaction from packet. Packet = " + packet);
                }

                // The assembled message carries the sender's address, the announced PGN, default
                // priority 6 and a zeroed buffer of the announced size.
                AssembledPacket = new J1939Packet(SourceAddress, PgnOfMessage, new byte[NumBytesToSend]);
            }

            public byte SourceAddress { get; set; }
        }

        public delegate void PacketReceivedDelegate(object sender, J1939Packet packet);
    }
}
