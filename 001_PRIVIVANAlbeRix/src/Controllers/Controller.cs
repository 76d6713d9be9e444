/*
 * Tracks ECU types being monitored over a communications link and moves each of their network
 * locations between a "possible" list and an "available" list. MonitorControllers adds one
 * possible entry per location and subscribes once to the packet event of each engine type,
 * counting references. A packet that matches a possible location's discovery expression pushes
 * creation and connection of a controller onto _msgQueue, which makes the entry available. A 300
 * ms timer disconnects available controllers that have gone quiet, and their resulting state
 * change puts them back in the possible list. Link connect and disconnect events start and tear
 * down all of this; where both locks are held, _syncLock is taken before _availableControllerLock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using PRIVIVAN.AlbeRix.Application;
using PRIVIVAN.AlbeRix.Base;
using PRIVIVAN.AlbeRix.ComEngine;
using PRIVIVAN.AlbeRix.ComLinks;
using PRIVIVAN.AlbeRix.Data.AppDatabase;
using PRIVIVAN.AlbeRix.Logging;

namespace PRIVIVAN.AlbeRix.Controllers
{
    /// <summary>
    /// The Controller class manages a list of controllers and monitors their
    /// availability on the network. 
    /// </summary>
    [AlbeRixStaticInit]
    public static class Controller
    {
        /// <summary>
        /// One entry per ECU and location; Controller stays null until the location is heard and
        /// OnControllerAvailable creates it, and LastHeard holds the Time.Tick of the last matching
        /// packet.
        /// </summary>
        private class ControllerInfo
        {
            public ControllerInfo(IController controller, Ecu ecuDescriptor, EcuLocation location)
            {
                Controller = controller;
                Ecu = ecuDescriptor;
                EcuLocation = location;
            }
            public IController Controller { get; set; }
            public Ecu Ecu { get; }
            public EcuLocation EcuLocation { get; }
            public long LastHeard { get; set; }
        }

        /// <summary>
        /// RefCount counts ListenEngine calls for one engine type, so the packet handler is
        /// unhooked only when IgnoreEngine brings the count back to zero.
        /// </summary>
        private class EngineInfo
        {
            public IComEngine Engine { get; set; }
            public int RefCount { get; set; }
        }

        /// <summary>
        /// Raised with IsMonitoring true once per newly monitored ECU, and with false once per
        /// possible or available entry that is removed.
        /// </summary>
        public class MonitorStateChangedEventArgs
        {
            public bool IsMonitoring { get; set; }
            public Ecu EcuDescriptor { get; set; }
        }

        /// <summary>
        /// IsPresent is true for Connected or Ready and false for Disconnected or NotActive; other
        /// states raise nothing.
        /// </summary>
        public static event Action<object, ControllerPresenceEventArgs> ControllerPresence;

        public static event Action<object, MonitorStateChangedEventArgs> MonitorStateChanged;

        #region Member Variables...
        /// <summary>
        /// Controller types to expose through AvailableControllersFiltered; an empty list means no
        /// filtering.
        /// </summary>
        private static readonly List<Type> _availableControllersFiltered;
        /// <summary>
        /// Entries whose location has been heard and whose controller has been created; guarded by
        /// _availableControllerLock.
        /// </summary>
        private static readonly List<ControllerInfo> _availableControllers;
        private static Timer _statusTimer;
        /// <summary>
        /// Started here and stopped at app shutdown; controller creation and state-change handling
        /// run through it instead of on the caller's thread.
        /// </summary>
        private static readonly MsgQueue _msgQueue;
        private static readonly object _syncLock; 
        private static readonly object _availableControllerLock;

        #endregion

        /// <summary>
        /// Link is set only when a link reports Connected, so until then the public monitor methods
        /// throw from VerifyLink.
        /// </summary>
        static Controller()
        {
            _syncLock = new object();
            _availableControllerLock = new object();
            _msgQueue = new MsgQueue("ControllerMessages");
            _msgQueue.Start();
            _availableControllers = new List<ControllerInfo>();
            _availableControllersFiltered = new List<Type>();
            MonitoredControllers = new List<Ecu>();
            PossibleControllers = new List<ControllerInfo>();
            ListeningEngines = new Dictionary<Type, EngineInfo>();

            ComLink.ComLinkStateChanged += ComLink_ComLinkStateChanged;
            App.AppShutdown += App_AppShutdown;
        }


        /// <summary>
        /// Returns a copy made under the lock, so callers can enumerate it while entries are added
        /// or removed.
        /// </summary>
        public static IReadOnlyCollection<IController> AvailableControllers
        {
            get
            {
                lock (_availableControllerLock)
                {
                    return
                       (from x in _availableControllers
                       select x.Controller).ToList().AsReadOnly();
                }
            }
        }

        /// <summary>
        /// Keeps only controllers whose exact runtime type is in the filter, because it compares
        /// GetType() values; with filter {A}, available A and B give only A. The nested lock in
        /// AvailableControllers is re-entered on the same thread, which Monitor allows.
        /// </summary>
        public static IReadOnlyCollection<IController> AvailableControllersFiltered
        {
            get
            {
                lock (_availableControllerLock)
                {
                    if (_availableControllersFiltered.Count == 0) return AvailableControllers;

                    var filtered =
                        (from x in AvailableControllers
                            select x)
                        .Where(x => _availableControllersFiltered.Contains(x.GetType()))
                        .ToList()
                        .AsReadOnly();
                    return filtered;
                }
            }
        }

        private static IComLink Link { get; set; }

        /// <summary>
        /// Holds at most one Ecu per descriptor Id, because AddMonitoredController ignores
        /// duplicates.
        /// </summary>
        private static IList<Ecu> MonitoredControllers { get; set; }
        /// <summary>
        /// Entries waiting for a matching packet; AddPossibleController keeps them unique by
        /// EcuLocation.Id.
        /// </summary>
        private static IList<ControllerInfo> PossibleControllers { get; set; }
        private static IDictionary<Type, EngineInfo> ListeningEngines { get; set; }

        /// <summary>
        /// Compared against the number of elapsed Time.Tick units since LastHeard; the default is
        /// 3000.
        /// </summary>
        public static int ControllerDisconnectTimeout { get; set; } = 3000;

        // Invoked when ecuDescriptor file is loaded initially (or sent over the network)
        // Get unique controllers from list and their locations, and listen
        // for the expected packets...
        public static void MonitorControllers(IList<EcuDescriptor> controllers, int timeout = 0)
        {
            // Throws AlbeRixException while no link is connected.
            VerifyLink();

            lock (_syncLock)
            {
                // foreach ecuDescriptor in the list that has AutoDiscover == true...
                foreach (var controllerDesc in controllers)
                {
                    // Descriptors with AutoDiscover false are skipped, and one whose Id is already
                    // monitored adds nothing, so repeating a call with the same list has no
                    // effect.
                    if (controllerDesc.AutoDiscover)
                    {
                        var newlyMonitored = false;
                        var mc = GetMonitoredController(controllerDesc);
                        if (mc == null)
                        {
                            mc = MonitorController(Link, controllerDesc);
                            newlyMonitored = true;
                        }

                        if (newlyMonitored)
                        {
                            // Only a type that starts being monitored adds its locations; one already monitored has them, possible or available.
                            foreach (var location in mc.Locations)
                            {               
                                AddPossibleController(new ControllerInfo(null, mc, location));
                                // Called once per location, so an ECU with two locations adds 2 to
                                // its engine type's RefCount; UnmonitorControllers calls
                                // IgnoreEngine once per removed entry to balance it.
                                ListenEngine(mc);
                                Log.AppLog.Trace($"Monitoring controller type {controllerDesc.Name} at {location.ControllerDescription}.");
                            }

                            // Raised once per ECU, after all of its locations have been
                            // registered.
                            MonitorStateChanged?.Invoke(null, new MonitorStateChangedEventArgs
                            {
                                EcuDescriptor = mc,
                                IsMonitoring = true
                            });
                        }
                    }
                }
            }
        }

        public static void UnmonitorControllers(IList<EcuDescriptor> controllers)
        {
            VerifyLink();

            lock (_syncLock)
            {
                // Entries for every descriptor are gathered first and torn down in a second loop,
                // so nothing is removed from PossibleControllers or _availableControllers while
                // GetControllers enumerates them.
                var list = new List<ControllerInfo>();
                foreach (var controllerDesc in controllers)
                {
                    Log.AppLog.Trace($"Request to unmonitor controller type {controllerDesc.Name}");
                    if (IsControllerMonitored(controllerDesc))
                    {
                        // Only descriptors that are currently monitored contribute entries; any
                        // other Id is only logged.
                        RemoveMonitoredController(controllerDesc);

                        lock (_availableControllerLock)
                        {
                            list.AddRange(GetControllers(PossibleControllers, controllerDesc));
                            list.AddRange(GetControllers(_availableControllers, controllerDesc));
                        }
                    }
                }

                foreach (var controllerInfo in list)
                {
                    // Stop listening to the controller's state changes...
                    if (controllerInfo.Controller != null)
                    {
                        // A still-possible entry has a null Controller, which is why it is checked
                        // first.
                        controllerInfo.Controller.StateChanged -= Controller_StateChanged;
                    }
                    IgnoreEngine(controllerInfo.Ecu);
                    RemovePossibleController(controllerInfo);
                    RemoveAvailableController(controllerInfo);
                    
                    // Raised per entry, not per ECU, so an ECU with two locations raises two
                    // events with IsMonitoring false.
                    MonitorStateChanged?.Invoke(null, new MonitorStateChangedEventArgs
                    {
                        EcuDescriptor = controllerInfo.Ecu,
                        IsMonitoring = false
                    });

                    Log.AppLog.Trace($"No longer monitoring controller type {controllerInfo.Ecu.Descriptor.Name} at {controllerInfo.EcuLocation.ControllerDescription}.");
                }
            }
        }

        public static void UnmonitorAllControllers()
        {
            VerifyLink();

            lock (_syncLock)
            {
                // UnmonitorControllers removes items from MonitoredControllers, so it must be
                // given a separate descriptor list; re-entering _syncLock there is allowed because
                // Monitor locks are reentrant.
                if (MonitoredControllers.Count > 0)
                {
                    // Build this list from a copied list from MonitoredControllers
                    var ecuList = new List<EcuDescriptor>();
                    foreach (var mc in MonitoredControllers)
                    {
                        ecuList.Add(mc.Descriptor);
                    }
                    UnmonitorControllers(ecuList);
                }
            }
        }

        /// <summary>
        /// Filters by the runtime type of the given instance, not by T.
        /// </summary>
        public static void AddControllerFilter<T>(T controllerType) where T : IController
        {
            lock (_syncLock)
            {
                lock (_availableControllerLock)
                {
                    if (!_availableControllersFiltered.Contains(controllerType.GetType()))
                    {
                        _availableControllersFiltered.Add(controllerType.GetType());
                    }
                }
            }
        }

        public static void AddControllerFilter(Type controllerType)
        {
            lock (_syncLock)
            {
                lock (_availableControllerLock)
                {
                    if (!_availableControllersFiltered.Contains(controllerType))
                    {
                        _availableControllersFiltered.Add(controllerType);
                    }
                }
            }
        }

        /// <summary>
        /// Removes the runtime type of the given instance; other filtered types stay in place.
        /// </summary>
        public static void RemoveControllerFilter<T>(T controllerType) where T : IController
        {
            lock (_syncLock)
            {
                lock (_availableControllerLock)
                {
                    if (_availableControllersFiltered.Contains(controllerType.GetType()))
                    {
                        _availableControllersFiltered.Remove(controllerType.GetType());
                    }
                }
            }
        }

        public static void ClearControllerFilter()
        {
            lock (_syncLock)
            {
                lock (_availableControllerLock)
                {
                    _availableControllersFiltered.Clear();
                }
            }
        }

        /// <summary>
        /// Creates the Ecu from the descriptor on the current Link and records it as monitored.
        /// </summary>
        private static Ecu MonitorController(IComLink link, EcuDescriptor controllerDesc)
        {
            var ecu = Ecu.Create(Link, controllerDesc);
            AddMonitoredController(ecu);
            return ecu;
        }

        private static bool IsControllerMonitored(EcuDescriptor ecuDescriptor)
        {
            return GetMonitoredController(ecuDescriptor) != null;
        }

        /// <summary>
        /// Linear search by descriptor Id; returns null when nothing matches.
        /// </summary>
        private static Ecu GetMonitoredController(EcuDescriptor ecuDescriptor)
        {
            Ecu monitoredController = null;

            foreach (var c in MonitoredControllers)
            {
                if (c.Descriptor.Id == ecuDescriptor.Id)
                {
                    monitoredController = c;
                    break;
                }
            }

            return monitoredController;
        }

        private static void RemoveMonitoredController(EcuDescriptor ecuDescriptor)
        {
            var monitoredController =
                MonitoredControllers
                    .Where(e => e.Descriptor.Id == ecuDescriptor.Id)
                    .FirstOrDefault();
                
            if (monitoredController != null)
            {
                MonitoredControllers.Remove(monitoredController);
            }
        }


        /// <summary>
        /// A second Ecu with an Id already present is dropped without an error.
        /// </summary>
        private static void AddMonitoredController(Ecu ecu)
        {
            // If one doesn't already exist, we are fine: it's a new controller...
            var c = (from e in MonitoredControllers
                where e.Descriptor.Id == ecu.Descriptor.Id
                select e)
                .FirstOrDefault();
    
            if (c == null)
            {
                MonitoredControllers.Add(ecu);
            }
        }

        /// <summary>
        /// Matches by EcuLocation.Id rather than by reference, so it removes the stored entry even
        /// when the caller passes a different object for the same location.
        /// </summary>
        private static void RemovePossibleController(ControllerInfo controllerInfo)
        {
            var possible = (from e in PossibleControllers
                 where e.EcuLocation.Id == controllerInfo.EcuLocation.Id
                 select e).FirstOrDefault();
    
            if (possible != null)
            {
                Log.AppLog.Trace($"Remove possible controller: {controllerInfo.Ecu.Descriptor.Name} at {controllerInfo.EcuLocation.ControllerDescription}");
                PossibleControllers.Remove(possible);
            }
        }

        private static void AddPossibleController(ControllerInfo controllerInfo)
        {
            // If one doesn't already exist, we are fine: it's a new controller...
            var possible = (from e in PossibleControllers
                where e.EcuLocation.Id == controllerInfo.EcuLocation.Id
                select e)
                .FirstOrDefault();

            if (possible == null)
            {
                Log.AppLog.Trace($"Add possible controller: {controllerInfo.Ecu.Descriptor.Name} at {controllerInfo.EcuLocation.ControllerDescription}");
                PossibleControllers.Add(controllerInfo);
            }
        }

        /// <summary>
        /// Returns a new list, so callers can later remove the found entries from the source list.
        /// </summary>
        private static IList<ControllerInfo> GetControllers(IList<ControllerInfo> controllerList, EcuDescriptor ecuDescriptor)
        {
            var list = new List<ControllerInfo>();

            foreach (var controllerInfo in controllerList)
            {
                if (controllerInfo.Ecu.Descriptor.Id == ecuDescriptor.Id)
                {
                    list.Add(controllerInfo);
                }
            }
            return list;
        }


        private static void RemoveAvailableController(ControllerInfo controllerInfo)
        {
            lock (_availableControllerLock)
            {
                var possible = (from e in _availableControllers
                                where e.EcuLocation.Id == controllerInfo.EcuLocation.Id
                                select e)
                   .FirstOrDefault();

                if (possible != null)
                {
                    Log.AppLog.Trace($"Remove available controller: {controllerInfo.Ecu.Descriptor.Name} at {controllerInfo.EcuLocation.ControllerDescription}");
                    _availableControllers.Remove(possible);
                }
            }
        }

        /// <summary>
        /// Must be paired with an earlier ListenEngine for the same engine type, because the
        /// dictionary indexer throws when the key is missing.
        /// </summary>
        private static void IgnoreEngine(Ecu ecu)
        {
            // Keyed by the engine's runtime type, so all ECUs whose engines share a type share one
            // subscription.
            var type = ecu.Engine.GetType();
            var info = ListeningEngines[type];

            info.RefCount--;
            if (info.RefCount == 0)
            {
                // Unhook packet receipts...
                info.Engine.ProtocolPacketReceived -= Engine_ProtocolPacketReceived;
                ListeningEngines.Remove(type);
            }
        }

        /// <summary>
        /// For an engine type seen first with two locations, the first call adds the entry with
        /// RefCount 1 and attaches the handler, and the second call only raises the count to 2.
        /// </summary>
        private static void ListenEngine(Ecu ecu)
        {
            var type = ecu.Engine.GetType();
            if (!ListeningEngines.ContainsKey(type))
            {
                var info = new EngineInfo { Engine = ecu.Engine };
                info.RefCount++;
                ListeningEngines.Add(type, info);

                // Wire up packet receipts...
                ecu.Engine.ProtocolPacketReceived += Engine_ProtocolPacketReceived;
            }
            else
            {
                ListeningEngines[type].RefCount++;
            }
        }


        /// <summary>
        /// States other than Connected and Disconnected are ignored.
        /// </summary>
        private static void ComLink_ComLinkStateChanged(object sender, ComLink.ComLinkStateChangedEventArg e)
        {
            if (e.State == DeviceState.Connected)
            {
                OnLinkConnected(e.Link);
            }
            else if (e.State == DeviceState.Disconnected)
            {
                OnLinkDisconnected(e.Link);
            }
        }

        private static void Link_DataReceived(object sender, ComLinkDataEventArgs e)
        {
        }

        /// <summary>
        /// Runs on the engine's event thread and checks each packet against both the available and
        /// the possible entries.
        /// </summary>
        private static void Engine_ProtocolPacketReceived(object sender, ProtocolPacketReceivedEventArg e)
        {
            // Get the raw bytes...
            var rawPacket = e.Packet.GetRawPacket();

            lock (_syncLock)
            {
                lock (_availableControllerLock)
                {
                    // If it was for an available controller, mark it as heard...
                    foreach (var cInfo in _availableControllers)
                    {
                        // Every available entry whose expression matches is refreshed, not only
                        // the first.
                        if (cInfo.EcuLocation.DiscoveryExpression != null && cInfo.EcuLocation.DiscoveryExpression.Invoke(rawPacket))
                        {
                            // I don't care about the packet; just that it was sent...
                            cInfo.LastHeard = Time.Tick;
                        }
                    }
                }

                // Only the first matching possible entry is promoted per packet; it leaves the
                // possible list at once, under the lock, so another matching packet that arrives
                // before the queued work runs cannot promote it a second time.
                var cinfo = FindPossibleControllerByPacket(rawPacket);
                if (cinfo != null && IsControllerMonitored(cinfo.Ecu.Descriptor))
                {
                    RemovePossibleController(cinfo);
                    // Creating and connecting the controller happens on the message queue rather
                    // than inside the engine's packet handler.
                    _msgQueue.Push(
                        () =>
                            {
                                OnControllerAvailable(cinfo);
                            }
                    );
                }
            }
        }
        
        /// <summary>
        /// Pushed onto the same queue as controller creation, so state changes are handled away
        /// from the controller's own thread.
        /// </summary>
        private static void Controller_StateChanged(IController controller, ControllerStateChangedEventArgs e)
        {
            _msgQueue.Push(() => OnControllerStateChanged(controller, e));
        }

        private static void OnControllerStateChanged(IController controller, ControllerStateChangedEventArgs e)
        {
            lock (_syncLock)
            {
                // Only Disconnected and NotActive change the lists; Connected is only logged.
                switch (e.State)
                {
                    case ControllerState.Connected:
                        Log.AppLog.Trace($"Controller connected: {controller.Name} - {controller.Description} ({controller.NetworkLocation})");
                        break;

                    case ControllerState.Disconnected:
                    case ControllerState.NotActive:
                        {
                            Log.AppLog.Trace($"Controller disconnected: {controller.Name} - {controller.Description} ({controller.NetworkLocation})");

                            lock (_availableControllerLock)
                            {    // Should only be one
                                // Matches by reference to the controller instance.
                                var cinfo = _availableControllers.Find(info => info.Controller == controller);
                                if (cinfo != null)
                                {
                                    OnControllerUnavailable(cinfo);
                                }
                            }
                            break;
                        }
                }
            }

            // Ready reports presence as true but is not logged above.
            if (e.State == ControllerState.Connected || e.State == ControllerState.Ready || e.State == ControllerState.Disconnected || e.State == ControllerState.NotActive)
            {
                ControllerPresence?.Invoke(null, new ControllerPresenceEventArgs(controller, e.State == ControllerState.Connected || e.State == ControllerState.Ready));
            }
        }

        private static void OnLinkConnected(IComLink link)
        {
            Link = link;
            Link.DataReceived += Link_DataReceived;

            // Begin running the idle monitor...
            StartStatusTimer();
        }

        private static void OnLinkDisconnected(IComLink link)
        {
            // The timer stops first so no tick disconnects controllers during teardown, and
            // UnmonitorAllControllers runs before Link is cleared because VerifyLink needs it.
            StopStatusTimer();
            UnmonitorAllControllers();

            // Unhooks any engine still registered after the unmonitor pass, then clears the map.
            foreach (var kvp in ListeningEngines)
            {
                kvp.Value.Engine.ProtocolPacketReceived -= Engine_ProtocolPacketReceived;
            }
            ListeningEngines.Clear();

            Link.DataReceived -= Link_DataReceived;
            Link = null;
        }

        private static void OnControllerAvailable(ControllerInfo controllerInfo)
        {
            // Create the controller and connect to it...

            controllerInfo.Controller = controllerInfo.Ecu.MakeController(
                controllerInfo.EcuLocation);
            // Subscribed before Connect, so a state change raised during Connect is not missed.
            controllerInfo.Controller.StateChanged += Controller_StateChanged;

            controllerInfo.Controller.Connect();

            // Resets LastHeard, so the disconnect timer measures silence from the moment the entry
            // became available.
            controllerInfo.LastHeard = Time.Tick;
            Log.AppLog.Trace($"Controller available: {controllerInfo.Ecu.Descriptor.Name} at {controllerInfo.EcuLocation.ControllerDescription}");
            
            lock (_availableControllerLock)
            {
                _availableControllers.Add(controllerInfo);
            }
        }

        /// <summary>
        /// Called with both locks held by OnControllerStateChanged; the entry goes back to
        /// PossibleControllers, and the next matching packet makes OnControllerAvailable replace
        /// its Controller with a new one from MakeController.
        /// </summary>
        private static void OnControllerUnavailable(ControllerInfo controllerInfo)
        {
            controllerInfo.Controller.StateChanged -= Controller_StateChanged;

            lock (_availableControllerLock)
            {
                _availableControllers.Remove(controllerInfo);
                PossibleControllers.Add(controllerInfo);
            }
            Log.AppLog.Trace($"Controller unavailable: {controllerInfo.Ecu.Descriptor.Name} at {controllerInfo.EcuLocation.ControllerDescription}");
        }

        /// <summary>
        /// The first tick runs at once, then one runs every 300 ms.
        /// </summary>
        private static void StartStatusTimer()
        {
            if (_statusTimer != null)
            {
                StopStatusTimer();
            }

            _statusTimer = new Timer(OnStatusTimer);
            _statusTimer.Change(0, 300);
        }

        /// <summary>
        /// Dispose with a wait handle signals once pending callbacks have finished; the wait is
        /// capped at 2000 ms.
        /// </summary>
        private static void StopStatusTimer()
        {
            var waitHandle = new AutoResetEvent(false);
            _statusTimer.Change(Timeout.Infinite, Timeout.Infinite);
            _statusTimer.Dispose(waitHandle);
            _statusTimer = null;
            waitHandle.WaitOne(2000);
        }

        private static void OnStatusTimer(object s)
        {
            var list = new List<IController>();
            // Skip this tick while the monitor is busy (MonitorControllers compiles the discovery
            // expressions under this lock): blocked ticks would fill the thread pool that the compiler
            // needs to read its output, and neither could go on.
            if (!Monitor.TryEnter(_syncLock))
            {
                return;
            }
            try
            {
                lock (_availableControllerLock)
                {                    
                    // Check each available controller to see if it is still online...
                    foreach (var cInfo in _availableControllers)
                    {
                        // Which controller do we want to monitor for disconnect...
                        if (cInfo.Ecu.Descriptor.MonitorDisconnect)
                        {
                            // With the default timeout 3000 and LastHeard 10000, a tick of 13001
                            // gives 3001 > 3000 and the controller is disconnected, while 13000
                            // does not.
                            if ((Time.Tick - cInfo.LastHeard) > ControllerDisconnectTimeout)
                            {
                                list.Add(cInfo.Controller);
                            }
                        }
                    }
                }
            }
            finally
            {
                Monitor.Exit(_syncLock);
            }

            // Disconnect is called outside both locks; the resulting state change returns through
            // the queue to OnControllerUnavailable.
            foreach (var c in list)
            {
                c.Disconnect();
            }
        }


        /// <summary>
        /// The first entry in list order whose expression matches is returned, or null.
        /// </summary>
        private static ControllerInfo FindPossibleControllerByPacket(byte[] rawPacket)
        {
            ControllerInfo cinfo = null;

            foreach (var c in PossibleControllers)
            {
                var l = c.EcuLocation;
                if (l.DiscoveryExpression != null && l.DiscoveryExpression.Invoke(rawPacket))
                {
                    cinfo = c;
                    break;
                }
            }
            return cinfo;
        }

        private static void VerifyLink()
        {
            if (Link == null)
            {
                throw new AlbeRixException("A communications link has not been established.");
            } 
        }

        /// <summary>
        /// Exceptions from stopping the queue are swallowed so the shutdown continues.
        /// </summary>
        private static void App_AppShutdown(App.ShutdownEventArgs args)
        {
            try
            {
                _msgQueue.Stop();
            }
            catch (Exception)
            {
                // ignored
            }
        }

    }
}
