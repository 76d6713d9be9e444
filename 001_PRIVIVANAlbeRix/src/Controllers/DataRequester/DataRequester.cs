/*
 * Keeps a set of requested data items for one control unit and groups them by the packet that
 * carries them. Two timers drive the work: one sends each due packet's request message and briefly
 * waits for its answer, and the other decodes each due item from the last matching packet or
 * reports it as missing. Incoming packets arrive through the engine's ProtocolPacketReceived
 * event, are matched by byte filters, and are stored as the latest valid packet for each requested
 * packet. A single ReaderWriterLockSlim guards all request tables, and handlers of the three
 * events run while that lock is held for writing. The timers start only once the first item is
 * requested, and stop when the last packet request is removed.
 */
using PRIVIVAN.AlbeRix.Application;
using PRIVIVAN.AlbeRix.Data.AppDatabase;
using PRIVIVAN.AlbeRix.DataEngine;
using PRIVIVAN.AlbeRix.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using PRIVIVAN.AlbeRix.ComEngine;

namespace PRIVIVAN.AlbeRix.Controllers.DataRequester
{
    /// <summary>
    /// Each instance gets a sequential Id from CreateId.
    /// </summary>
    public class DataRequester : IDataRequester, IDisposable
    {
        /// <summary>
        /// Optional byte pattern that every incoming raw packet must carry, starting at
        /// StartOffset, before the per-packet id filter is checked in PacketMatch.
        /// </summary>
        public class Filter
        {
            public int StartOffset { get; set; }
            public byte[] FilterBytes { get; set; }
        }

        /// <summary>
        /// One entry per packet id in _requestedPackets. LastRequestTick paces sending.
        /// LastResponseTick stays 0 until HandlePacket sees a matching packet, which both ends the
        /// wait in SendBatchedRequests and feeds IsStaleData.
        /// </summary>
        private class PacketRequest
        {
            public int Interval { get; set; }
            public RuntimeDataPacketDescriptor Descriptor { get; set; }
            public int LastRequestTick { get; set; }
            public int LastResponseTick { get; set; }
        }

        /// <summary>
        /// One entry per requested data item. LastRequestTick paces decoding in UpdateTimerTick,
        /// and Source is passed back as the sender of every event about the item.
        /// </summary>
        private class DataItemRequest
        {
            public int Interval { get; set; }
            public RuntimeDataItemDescriptor Descriptor { get; set; }
            public int LastRequestTick { get; set; }
            public object Source { get; set; }
        }

        /// <summary>
        /// Shared by all instances; read and advanced by CreateId.
        /// </summary>
        private static int _nextId;
        private bool _disposed;
        private Dictionary<string, RuntimeDataItemDescriptor> _dataDescriptors;
        private Dictionary<int, RuntimeDataPacketDescriptor> _dataPacketDescriptors;
        private ReaderWriterLockSlim _lock;
        /// <summary>
        /// Smallest interval requested so far, used as the period of both timers; int.MaxValue
        /// means nothing is requested.
        /// </summary>
        private int _requestFreq;
        private Timer _requestTimer;
        private Timer _updateTimer;
        /// <summary>
        /// Keyed by packet id; several data items can share one entry.
        /// </summary>
        private Dictionary<int, PacketRequest> _requestedPackets;
        /// <summary>
        /// Keyed by data item id, while _itemsRequested holds the same items keyed by tag; entries
        /// are added to and removed from both together.
        /// </summary>
        private Dictionary<int, DataItemRequest> _requestedDataItems;
        private Dictionary<string, DataItemDescriptor> _itemsRequested;
        /// <summary>
        /// Latest packet that matched each requested packet descriptor, replaced on each match and
        /// read by UpdateTimerTick.
        /// </summary>
        private Dictionary<int, IProtocolPacket> _lastValidPackets;
        private bool _raiseDataItemEvent;
        /// <summary>
        /// Held by RequestTimerTick, so a tick that arrives while the previous one is still sending
        /// is skipped instead of overlapping it.
        /// </summary>
        private object _requestTimerSync = new object();
        /// <summary>
        /// Maps placeholder text to replacement text, substituted into packet request messages when
        /// their runtime descriptor is built.
        /// </summary>
        private Dictionary<string, string> _dataVars;

        public event RequesterDataItemReceivedDelegate DataItemReceived;
        public event RequesterDataItemEventDelegate DataItemEvent;
        public event RequesterDataNotReceivedDelegate DataNotReceived;
        public int Id { get; private set; }

        private long EcuId { get; set; }
        private PRIVIVAN.AlbeRix.ComEngine.IComEngine Engine { get; set; }

        /// <summary>
        /// Milliseconds without a response after which a packet's items are reported through
        /// DataNotReceived; the default is 1000.
        /// </summary>
        public int NoDataThreshold { get; set; }

        /// <summary>
        /// Gates only the ItemRequestStopped notification; ItemRequested is raised regardless of
        /// this flag.
        /// </summary>
        public bool RaiseDataItemEvent
        {
            get { return _raiseDataItemEvent; }
            set
            {
                _raiseDataItemEvent = value;
            }
        }
        public Filter PreFilter { get; set; }

        public DataRequester(long ecuId, IComEngine engine)
        {
            Id = CreateId();
            EcuId = ecuId;
            Engine = engine;
            _requestedPackets = new Dictionary<int, PacketRequest>();
            _requestedDataItems = new Dictionary<int, DataItemRequest>();
            _itemsRequested = new Dictionary<string, DataItemDescriptor>();
            _lastValidPackets = new Dictionary<int, IProtocolPacket>();
            _dataVars = new Dictionary<string, string>();
            _requestFreq = int.MaxValue;
            _dataDescriptors = new Dictionary<string, RuntimeDataItemDescriptor>();
            _dataPacketDescriptors = new Dictionary<int, RuntimeDataPacketDescriptor>();
            _lock = new ReaderWriterLockSlim();
            _raiseDataItemEvent = true;
            // Created without a due time, so neither callback runs until RequestDataItemInternal
            // first sets a period.
            _requestTimer = new Timer(RequestTimerTick);
            _updateTimer = new Timer(UpdateTimerTick);
            NoDataThreshold = 1000;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dictionary.Add throws on a duplicate name. A variable only affects packets whose runtime
        /// descriptor is built after it is added, so add variables before requesting items.
        /// </summary>
        public void AddDataVar(string dataVar, string dataValue)
        {
            _dataVars.Add(dataVar, dataValue);
        }

        public void RequestDataItem(string name, int interval, object source = null)
        {
            // Looks the descriptor up by name for this instance's EcuId.
            RequestDataItemInternal(App.Instance.Data.GetDataItemDescriptor(EcuId, name), source, interval);
        }

        public void RequestDataItem(DataItemDescriptor itemDescriptor, int interval, object source = null)
        {
            RequestDataItemInternal(itemDescriptor, source, interval);
        }

        public void StopDataItemRequest(string name)
        {
            DataItemRequest request;
            // The match is found under a read lock that is released before stopping, because
            // StopDataItemRequestInternal takes the write lock. An unknown name returns without
            // raising any event.
            _lock.EnterReadLock();
            try
            {
                var requests = _requestedDataItems.Where(item => item.Value.Descriptor.Tag == name).Select(item => item.Value);
                if (requests.Count() == 0)
                {
                    return;
                }
                // If several items share the tag, only the first one found is stopped.
                request = requests.First();
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                _lock.ExitReadLock();
            }
            StopDataItemRequestInternal(request);
        }

        public void StopAllRequests()
        {
            Dictionary<int, DataItemRequest> tmpRequests = null;
            _lock.EnterReadLock();
            try
            {
                // A copy is iterated because each stop removes entries from _requestedDataItems.
                tmpRequests = new Dictionary<int, DataItemRequest>(_requestedDataItems);
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                _lock.ExitReadLock();
            }
            foreach (var request in tmpRequests)
            {
                StopDataItemRequestInternal(request.Value);
            }
        }

        #region Private Methods

        private void Dispose(bool disposing)
        {
            if (_disposed == false)
            {
                if (disposing)
                {
                    try
                    {
                        // Failures are logged, so disposal still completes.
                        StopAllRequests();
                    }
                    catch (Exception ex)
                    {
                        Log.AppLog.ErrorException("Data requester failed to stop all requests", ex);
                    }
                    // Entering and leaving the write lock waits until any timer callback or packet
                    // handler currently holding the lock has finished.
                    _lock.EnterWriteLock();
                    _lock.ExitWriteLock();
                }
                _disposed = true;
            }
        }

        /// <summary>
        /// Registers the item, and its packet if needed, under the write lock; requesting an item
        /// again only updates intervals. The packet's interval becomes the latest interval
        /// requested for any of its items, not the smallest.
        /// </summary>
        private void RequestDataItemInternal(DataItemDescriptor dataItem, object source, int interval, bool enableTimers = true)
        {
            // The item's expressions are compiled before the write lock is taken: the compiler reads
            // its output on pool threads, which timer ticks waiting for the lock would fill, while
            // the link's receive thread waited in HandlePacket.
            RuntimeDataItemDescriptor descriptor;
            lock (_dataDescriptors)
            {
                descriptor = GetRuntimeDataItemDescriptor(dataItem);
            }
            _lock.EnterWriteLock();
            try
            {
                Log.AppLog.Info("Requesting item " + dataItem.Tag + " @" + interval + "ms");
                // Timers only ever speed up here. Requesting 500 ms and then 100 ms sets both
                // periods to 100 ms, and a later 1000 ms request leaves them at 100 ms until every
                // packet request is stopped.
                if (interval < _requestFreq)
                {
                    _requestFreq = interval;
                    if (enableTimers)
                    {
                        _requestTimer.Change(interval, interval);
                        _updateTimer.Change(interval, interval);
                        Log.AppLog.Info("Timer frequency set to " + interval);
                    }
                }
                if (_requestedPackets.ContainsKey(dataItem.PacketId))
                {
                    _requestedPackets[dataItem.PacketId].Interval = interval;
                }
                else
                {
                    // A missing packet descriptor throws ArgumentException, and the finally block
                    // still releases the lock.
                    var packet = App.Instance.Data.GetDataPacketDescriptor(EcuId, dataItem.PacketId);
                    if (packet == null)
                    {
                        throw new ArgumentException(string.Format("The data item for the tag {0} does not have a valid packet identifier.", dataItem.Tag));
                    }
                    PacketRequest request = new PacketRequest();
                    request.Descriptor = GetRuntimeDataPacketDescriptor(packet);
                    request.Interval = interval;
                    // Because the tick starts at now, the packet is first sent on the first timer
                    // tick after more than one interval has passed.
                    request.LastRequestTick = Environment.TickCount;

                    _requestedPackets.Add(dataItem.PacketId, request);

                    ThreadPool.QueueUserWorkItem(state =>
                    {
                        AddFilterForPacket(request);
                    });
                }
                if (_requestedDataItems.ContainsKey(dataItem.Id))
                {
                    _requestedDataItems[dataItem.Id].Interval = interval;
                }
                else
                {
                    DataItemRequest request = new DataItemRequest();
                    request.Descriptor = descriptor;
                    request.Source = source;
                    request.LastRequestTick = Environment.TickCount;
                    request.Interval = interval;

                    _requestedDataItems.Add(dataItem.Id, request);
                    // The engine subscription is made when the first item has just been added.
                    if (_requestedDataItems.Count == 1)
                    {
                        Engine.ProtocolPacketReceived += Engine_ProtocolPacketReceived;
                    }
                    _itemsRequested.Add(dataItem.Tag, dataItem);

                    // Handlers run while the write lock is held.
                    if (DataItemEvent != null)
                    {
                        DataItemEvent(request.Source, new RequesterDataItemEventArgs(RequesterDataItemEventArgs.EventType.ItemRequested, dataItem));
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Removes one item request and, when it was the last item for its packet, the packet
        /// request too. When no packet requests remain, both timers stop and _requestFreq is reset,
        /// so the next request restarts them.
        /// </summary>
        private void StopDataItemRequestInternal(DataItemRequest request)
        {
            _lock.EnterWriteLock();
            try
            {
                // There are multiple data items per packet
                // Do not stop the packet request till all are finished
                var isRequested = _requestedDataItems.Where(item => item.Value.Descriptor.Id == request.Descriptor.Id).Select(item => item.Value).Count() != 0;
                // Returns quietly when the item is already gone, for instance when it was stopped
                // between the caller's lookup and this lock.
                if (isRequested == false)
                {
                    return;
                }
                var stoppedItem = _itemsRequested[request.Descriptor.Tag];
                // Counted before removal, so a count of 1 means this item is the only one left on
                // its packet. With two items on packet 7, stopping the first leaves the packet
                // requested and stopping the second removes it.
                var lastItemOfPacket = _requestedDataItems.Where(item => item.Value.Descriptor.PacketId == request.Descriptor.PacketId).Select(item => item.Value).Count() == 1;
                _requestedDataItems.Remove(request.Descriptor.Id);
                _itemsRequested.Remove(request.Descriptor.Tag);
                Log.AppLog.Info("Stop data request: " + request.Descriptor.Tag);
                if (DataItemEvent != null && RaiseDataItemEvent)
                {
                    DataItemEvent(request.Source, new RequesterDataItemEventArgs(RequesterDataItemEventArgs.EventType.ItemRequestStopped, stoppedItem));
                }
                if (lastItemOfPacket)
                {
                    PacketRequest removedPacketRequest = _requestedPackets[request.Descriptor.PacketId];
                    _requestedPackets.Remove(removedPacketRequest.Descriptor.Id);
                    ThreadPool.QueueUserWorkItem(state =>
                    {
                        RemoveFilterForPacket(removedPacketRequest);
                    });
                    Log.AppLog.Info("Stop packet request: " + removedPacketRequest.Descriptor.Tag);
                }
                if (_requestedPackets.Count == 0)
                {
                    _requestTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    _updateTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    _requestFreq = int.MaxValue;
                    Log.AppLog.Info("No more data items to request. Stopping request timers.");
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                // Unsubscribes from the engine once no item requests remain, including after a
                // failure.
                if (_requestedDataItems.Where(item => true).Count() == 0)
                {
                    Engine.ProtocolPacketReceived -= Engine_ProtocolPacketReceived;
                }
                _lock.ExitWriteLock();
            }
        }

        private void RequestTimerTick(object state)
        {
            // If the previous tick is still sending, this tick is skipped.
            if (System.Threading.Monitor.TryEnter(_requestTimerSync))
            {
                List<PacketRequest> requests = new List<PacketRequest>();

                _lock.EnterReadLock();
                try
                {
                    int tick = Environment.TickCount;
                    foreach (var packetRequest in _requestedPackets)
                    {
                        var request = packetRequest.Value;
                        // A packet is due once more than its interval has passed since it was last
                        // marked. With Interval 200 and LastRequestTick 1000, tick 1150 skips it
                        // and tick 1250 sends it.
                        if (tick - request.LastRequestTick > request.Interval)
                        {
                            // Packets with an empty message are never sent, but their tick still
                            // advances.
                            if (request.Descriptor.Message.Length > 0)
                            {
                                requests.Add(request);
                            }
                            request.LastRequestTick = tick;
                        }
                    }
                }
                finally
                {
                    _lock.ExitReadLock();
                    // Sending happens after the read lock is released, so HandlePacket can take
                    // the write lock and record responses while SendBatchedRequests waits for
                    // them.
                    SendBatchedRequests(requests, 125);
                    System.Threading.Monitor.Exit(_requestTimerSync);
                }
            }
        }

        /// <summary>
        /// Decodes each item whose interval has elapsed from the stored packet, or reports it as
        /// missing when no packet is stored or the last response is too old.
        /// </summary>
        private void UpdateTimerTick(object state)
        {
            // Upgradeable read mode lets the loop take the write lock for each due item; only one
            // thread can hold this mode, so overlapping ticks run one after another.
            _lock.EnterUpgradeableReadLock();
            try
            {
                int tick = Environment.TickCount;
                foreach (var itemRequest in _requestedDataItems)
                {
                    var request = itemRequest.Value;
                    if (tick - request.LastRequestTick > request.Interval)
                    {
                        request.LastRequestTick = tick;
                        int packetId = request.Descriptor.PacketId;
                        // The write lock keeps HandlePacket from replacing the stored packet while
                        // it is parsed, and DataItemReceived and DataNotReceived handlers run
                        // while it is held.
                        _lock.EnterWriteLock();
                        try
                        {
                            if (_lastValidPackets.ContainsKey(packetId))
                            {
                                if (IsStaleData(request))
                                {
                                    NotifyStaleData(request);
                                }
                                else
                                {
                                    // Parse extracts the raw integer from the packet's data, and
                                    // Convert turns it into the engineering value that is
                                    // delivered alongside the raw one.
                                    int rawValue = request.Descriptor.Expression.Parse(_lastValidPackets[packetId].GetPacketData());
                                    double value = request.Descriptor.Expression.Convert(rawValue);
                                    if (DataItemReceived != null)
                                    {
                                        DataItemReceived(request.Source, new RequesterDataItem(
                                            request.Descriptor.Tag,
                                            request.Descriptor.Name,
                                            request.Descriptor.Description,
                                            value, rawValue,
                                            request.Descriptor.FormatString,
                                            request.Descriptor.EnumId, 
                                            request.Descriptor.EngineeringOnly,
                                            request.Descriptor.UnitAbbreviate,
                                            request.Descriptor.ControllerId, 
                                            request.Descriptor.Id));
                                    }
                                }
                            }
                            else
                            {
                                // No matching packet has been stored yet for this item's packet,
                                // so the item is reported as missing.
                                NotifyStaleData(request);
                            }
                        }
                        catch (Exception)
                        {
                            throw;
                        }
                        finally
                        {
                            _lock.ExitWriteLock();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception from one item ends this tick's pass; the remaining due items wait
                // for the next tick.
                Log.AppLog.ErrorException("Error processing data item", ex);
            }
            finally
            {
                _lock.ExitUpgradeableReadLock();
            }
        }

        /// <summary>
        /// Sends each request in turn and waits up to packetTimeout ms for its response before the
        /// next one. Three unanswered packets with a 125 ms timeout take about 375 ms.
        /// </summary>
        private void SendBatchedRequests(IList<PacketRequest> requests, int packetTimeout)
        {
            foreach (var request in requests)
            {
                int sendStart = Environment.TickCount;
                try
                {
                    Engine.Send(request.Descriptor.Message);
                }
                catch (Exception) { }
                // A response counts once HandlePacket stamps LastResponseTick at or after the
                // moment the send started; the stamp is checked every 10 ms.
                while ((Environment.TickCount - sendStart) < packetTimeout && request.LastResponseTick < sendStart)
                {
                    Thread.Sleep(10);
                }
            }
        }

        private void Engine_ProtocolPacketReceived(object sender, ProtocolPacketReceivedEventArg e)
        {
            HandlePacket(e.Packet);
        }

        /// <summary>
        /// A packet can match several requested packets, and it is then stored for each of them.
        /// </summary>
        private void HandlePacket(IProtocolPacket packet)
        {
            _lock.EnterWriteLock();
            try
            {
                foreach (var pr in _requestedPackets)
                {
                    var request = pr.Value;
                    if (PacketMatch(packet, request.Descriptor))
                    {
                        request.LastResponseTick = Environment.TickCount;
                        if (_lastValidPackets.ContainsKey(request.Descriptor.Id))
                        {
                            // Remove followed by Add replaces the stored packet with the newest
                            // one.
                            _lastValidPackets.Remove(request.Descriptor.Id);
                        }
                        _lastValidPackets.Add(request.Descriptor.Id, packet);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.AppLog.ErrorException("Error handling packet.", ex);
                // Logged and rethrown to the caller that raised ProtocolPacketReceived.
                throw;
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Compares raw bytes: first PreFilter's bytes from StartOffset, then the descriptor's
        /// IdFilter from IdFilterOffset. With IdFilterOffset 2 and IdFilter {0x41,0x05}, bytes 2
        /// and 3 must equal them. Empty filters match every packet, and a packet too short for a
        /// filter does not match it.
        /// </summary>
        private bool PacketMatch(IProtocolPacket packet, RuntimeDataPacketDescriptor packetDescriptor)
        {
            bool b = true;
            byte[] packetData = packet.GetRawPacket();
            if (PreFilter != null)
            {
                int preOff = PreFilter.StartOffset;
                for (int i = 0; i < PreFilter.FilterBytes.Length; i++)
                {
                    if (preOff >= packetData.Length || packetData[preOff] != PreFilter.FilterBytes[i])
                    {
                        b = false;
                        break;
                    }
                    preOff++;
                }
            }
            if (b)
            {
                int idOff = packetDescriptor.IdFilterOffset;
                for (int i = 0; i < packetDescriptor.IdFilter.Length; i++)
                {
                    if (idOff >= packetData.Length || packetData[idOff] != packetDescriptor.IdFilter[i])
                    {
                        b = false;
                        break;
                    }
                    idOff++;
                }
            }
            return b;
        }

        /// <summary>
        /// Data is stale when its packet is no longer requested, or when the packet's last response
        /// is more than NoDataThreshold ms old. With the default 1000, a response at tick 5000
        /// checked at tick 6200 is 1200 ms old and therefore stale.
        /// </summary>
        private bool IsStaleData(DataItemRequest request)
        {
            bool ret = false;
            if (_requestedPackets.ContainsKey(request.Descriptor.PacketId))
            {
                var packetRequest = _requestedPackets[request.Descriptor.PacketId];
                if (Environment.TickCount - packetRequest.LastResponseTick > NoDataThreshold)
                {
                    ret = true;
                }
            }
            else
            {
                ret = true;
            }
            return ret;
        }

        /// <summary>
        /// Reports the item with both value and raw value set to 0.
        /// </summary>
        private void NotifyStaleData(DataItemRequest request)
        {
            if (DataNotReceived != null)
            {
                DataNotReceived(request.Source, new RequesterDataItem(
                    request.Descriptor.Tag,
                    request.Descriptor.Name,
                    request.Descriptor.Description,
                    0.0d, 0,
                    request.Descriptor.FormatString,
                    request.Descriptor.EnumId, 
                    request.Descriptor.EngineeringOnly,
                    request.Descriptor.UnitAbbreviate, 
                    request.Descriptor.ControllerId,
                    request.Descriptor.Id));
            }
        }

        private void AddFilterForPacket(PacketRequest packet)
        {
            lock (this)
            {
            }
        }

        private void RemoveFilterForPacket(PacketRequest packet)
        {
            lock (this)
            {
            }
        }

        private RuntimeDataItemDescriptor GetRuntimeDataItemDescriptor(int id)
        {
            return GetRuntimeDataItemDescriptor(App.Instance.Data.GetDataItemDescriptor(EcuId, id));
        }

        private RuntimeDataItemDescriptor GetRuntimeDataItemDescriptor(string dataItemName)
        {
            return GetRuntimeDataItemDescriptor(App.Instance.Data.GetDataItemDescriptor(EcuId, dataItemName));
        }

        /// <summary>
        /// Cached by item Name for the life of the requester. The first time an item is seen, its
        /// packet's runtime descriptor is also cached by packet id.
        /// </summary>
        private RuntimeDataItemDescriptor GetRuntimeDataItemDescriptor(DataItemDescriptor dataItemDescriptor)
        {
            if (_dataDescriptors.ContainsKey(dataItemDescriptor.Name) == false)
            {
                var rdItemDescriptor = new RuntimeDataItemDescriptor(dataItemDescriptor);
                _dataDescriptors.Add(dataItemDescriptor.Name, rdItemDescriptor);

                if (_dataPacketDescriptors.ContainsKey(rdItemDescriptor.PacketId) == false)
                {
                    var packetDescriptor = App.Instance.Data.GetDataPacketDescriptor(EcuId, rdItemDescriptor.PacketId);
                    var rdPacketDescriptor = GetRuntimeDataPacketDescriptor(packetDescriptor);
                    _dataPacketDescriptors.Add(rdPacketDescriptor.Id, rdPacketDescriptor);
                }
                return rdItemDescriptor;
            }

            return _dataDescriptors[dataItemDescriptor.Name];
        }

        /// <summary>
        /// Replaces each data variable whose name occurs in the message. With a variable NODE set
        /// to 05, the message 22 NODE 01 becomes 22 05 01. The substituted text is written back
        /// into the passed descriptor's Message.
        /// </summary>
        private RuntimeDataPacketDescriptor GetRuntimeDataPacketDescriptor(DataPacketDescriptor dataDescriptor)
        {
            foreach (var item in _dataVars)
            {
                if (dataDescriptor.Message.Contains(item.Key))
                {
                    dataDescriptor.Message = dataDescriptor.Message.Replace(item.Key, item.Value);
                }
            }
            return new RuntimeDataPacketDescriptor(dataDescriptor);
        }

        /// <summary>
        /// Returns the current counter and then advances it, so the first requester gets Id 0.
        /// </summary>
        private static int CreateId()
        {
            int ret = _nextId;
            _nextId++;
            return ret;
        }
        #endregion Private Methods
    }
}
