/*
 * Coordinates a J1939 diagnostic session over an RP1210 adapter: discovering adapters, connecting
 * and filtering the link, tracking which controllers and systems are present, and selecting one
 * system for the UI to work with. Connect opens the link and starts controller monitoring, and the
 * presence handler then captures the shared J1939 engine and rebuilds the detected-systems list.
 * SelectSystem and DeselectSystem switch screens, controller filters and engine receive filters,
 * and Disconnect tears everything down in reverse. Every state change goes through an On...Changed
 * raiser that notifies listeners first and only then updates the matching state property. Three
 * locks serialize the work: _syncLock for connect and select, _detectedSystemLock for the detected
 * lists, and the instance itself for disconnect.
 */
using System;

using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using PRIVIVAN.AlbeRix.Application;
using PRIVIVAN.AlbeRix.API.RP1210;
using PRIVIVAN.AlbeRix.ComEngine;
using PRIVIVAN.AlbeRix.ComEngine.J1939;
using PRIVIVAN.AlbeRix.ComLinks;
using PRIVIVAN.AlbeRix.ComLinks.RP1210;
using PRIVIVAN.AlbeRix.Controllers;
using PRIVIVAN.AlbeRix.EndPoints;
using PRIVIVAN.AlbeRix.EndPoints.RP1210;
using PRIVIVAN.AlbeRix.Logging;
using static PRIVIVAN.AlbeRix.Base.Error;
using PRIVIVAN.AlbeRix.Simulation;
using PRIVIVAN.AlbeRix.Simulation.Network;
using PRIVIVAN.AlbeRix.UI.AppWindow;

using PRIVIVAN.SeldeNo.Controllers.CTIS;
using PRIVIVAN.SeldeNo.Controllers.Bootloader;
using PRIVIVAN.SeldeNo.Controllers.Bus;
using PRIVIVAN.SeldeNo.Controllers.UnknownId;
using PRIVIVAN.SeldeNo.DemoServer.Messages;
using PRIVIVAN.SeldeNo.Unit;

using PRIVIVAN.SeldeNo.Properties;

namespace PRIVIVAN.SeldeNo
{
    /// <summary>
    /// Application object for the diagnostic tool; Instance casts the framework's single App to
    /// this type, so the rest of the program reaches connection state, systems and settings through
    /// it.
    /// </summary>
    public class SeldelioApp : DefaultApp
    {
        // Application can determine what system it currently is connected to

        public static SystemType SystemTypeCTIS { get; } = new SystemType(0, "Tire Pressure System",
                                                                          new List<Type>() { typeof(CTISController) },
                                                                          new List<Type>()
                                                                          {
                                                                              typeof(CTISController),
                                                                              typeof(BusController),
                                                                              typeof(UnknownIdController)
                                                                          }
                                                                         );

        /// <summary>
        /// Id 1; it differs from the tire pressure system only in its first controller list and its
        /// display name.
        /// </summary>
        public static SystemType SystemTypeBus { get; } = new SystemType(1, "Suspension System",
                                                                         new List<Type>() { typeof(BusController) },
                                                                         new List<Type>()
                                                                         {
                                                                             typeof(CTISController),
                                                                             typeof(BusController),
                                                                             typeof(UnknownIdController)
                                                                         }
                                                                        );
        /// <summary>
        /// Id 2, the fallback whose lists hold only the bootloader controller type.
        /// </summary>
        public static SystemType SystemTypeUnknown { get; } = new SystemType(2, "Unknown Product",
                                                                         new List<Type>() { typeof(BootloaderController) },
                                                                         new List<Type>()
                                                                         {
                                                                             typeof(BootloaderController)
                                                                         }
                                                                        );

        /// <summary>
        /// Created by StartStatusTimer and released by StopStatusTimer; null when no timer is
        /// running.
        /// </summary>
        private Timer _statusTimer;

        /// <summary>
        /// Caps how long StopStatusTimer waits for a running timer callback to finish after
        /// disposal.
        /// </summary>
        private const int _controllerPresenceTimeout = 2000; // 2000 milliseconds

        /// <summary>
        /// Working list rebuilt in place under _detectedSystemLock; it is never handed out.
        /// </summary>
        private List<SystemType> _detectedSystems;   // Local list -- Used by only this class
        /// <summary>
        /// Snapshot copied from _detectedSystems after each rebuild and replaced rather than
        /// changed, so a list already returned by DetectedSystems keeps its contents when detection
        /// runs again.
        /// </summary>
        private List<SystemType> _detectedSystemsPublic; // Local list -- Publically available (to external cmp)

        /// <summary>
        /// Payload of AdapterStateChanged; the endpoint is null when the state comes from a link
        /// error, and the speed is null on disconnect and error reports.
        /// </summary>
        public class AdapterStateChangedEventArgs : EventArgs
        {
            public AdapterConnectionState AdapterState { get; private set; }
            public IEndPointInfo EndPointInfo { get; private set; }
            public ConnectionSpeed? Speed { get; private set; }


            public AdapterStateChangedEventArgs(AdapterConnectionState state, IEndPointInfo endPointInfo, ConnectionSpeed? speed)
            {
                AdapterState = state;
                EndPointInfo = endPointInfo;
                Speed = speed;
            }
        }

        /// <summary>
        /// Payload of EcuStateChanged, pairing the new state with the controller it concerns.
        /// </summary>
        public class EcuStateChangedEventArgs : EventArgs
        {
            public EcuConnectionState ConnectionState { get; }
            public IController Controller { get; }

            public EcuStateChangedEventArgs(EcuConnectionState state, IController controller)
            {
                ConnectionState = state;
                Controller = controller;
            }
        }

        /// <summary>
        /// Payload of SystemStateChanged; System is null for the NotConnected and Error states.
        /// </summary>
        public class SystemStateChangedEventArgs : EventArgs
        {
            public SystemConnectionState ConnectionState { get; }
            public SystemType System { get; }

            public SystemStateChangedEventArgs(SystemConnectionState state, SystemType system)
            {
                ConnectionState = state;
                System = system;
            }
        }

        /// <summary>
        /// IsEnabled is filled in by SetEngModeEnabled after the mode has already changed.
        /// </summary>
        public class EngModeChangedEventArgs : EventArgs
        {
            public Boolean IsEnabled { get; set; }
            public EngModeChangedEventArgs() : base()
            {
            }
        }

        /// <summary>
        /// These connection enums have no explicit values, so any stored or compared ordinal
        /// depends on member order.
        /// </summary>
        public enum AdapterConnectionState { NotConnected, Connecting, Connected, Disconnecting, Error };
        public enum EcuConnectionState { NotConnected, Connecting, Connected, Disconnecting, Error };
        public enum SystemConnectionState { NotConnected, Connecting, Connected, Disconnecting, Disconnected, Error };
        /// <summary>
        /// Explicit values are given for each member; unlike the other enums, its ordinals do not
        /// follow declaration order.
        /// </summary>
        public enum QuadBool { True = 1, False = 0, Error = 2, NotAvailable = 3 }
        /// <summary>
        /// Converted to RP1210 speed strings by ConnectionSpeedToRP1210String and saved as the last
        /// used speed after a successful connect.
        /// </summary>
        public enum ConnectionSpeed { Speed250, Speed500, SpeedAuto }

        public event Action<object, AdapterStateChangedEventArgs> AdapterStateChanged;
        public event Action<object, EcuStateChangedEventArgs> EcuStateChanged;
        public event Action<object, SystemStateChangedEventArgs> SystemStateChanged;
        public event Action<EngModeChangedEventArgs> EngModeChanged;
        public String MainWindowCaption { get; set; }

        /// <summary>
        /// Guards Connect and SelectSystem, and Disconnect takes it for the teardown step;
        /// J1939_PacketReceived only tries to enter it.
        /// </summary>
        private object _syncLock = new object();
        /// <summary>
        /// Guards the detected-system lists, separately from _syncLock, so controller presence
        /// updates do not wait behind a connect or select in progress.
        /// </summary>
        private object _detectedSystemLock = new object();

        public SeldelioApp()
        {
            // The list order matters: GetSystemByController returns the first match in it, and
            // detection adds systems in this order per controller.
            PossibleSystems = new List<SystemType>() { SystemTypeCTIS, SystemTypeBus, SystemTypeUnknown };
            AdapterState = AdapterConnectionState.NotConnected;
            // Sets a static value on Controller, so it applies to every controller, not just those
            // of this app.
            Controller.ControllerDisconnectTimeout = 3000;
            MainWindowCaption = "Seldelio Diagnostic System - " +
                String.Format("{0}.{1}.{2}",
                              App.AppVersion.Major,
                              App.AppVersion.Minor,
                              App.AppVersion.Build);

            Units = new UnitSystem();
            _detectedSystems = new List<SystemType>();
            _detectedSystemsPublic = new List<SystemType>();

            try
            {
                // Enum.Parse throws when the saved setting is null or names no member, which sends
                // control to the Metric fallback below.
                Units.SetUnitType((UnitSystem.UnitSystemType)Enum.Parse(typeof(UnitSystem.UnitSystemType), AppSettings.Default.UnitSystem));
            }
            catch (Exception e)
            {
                Log.AppLog.ErrorException("Failed to parse desired unit system. Revert to default.", e);
                Units.SetUnitType(UnitSystem.UnitSystemType.Metric);
            }
        }

        /// <summary>
        /// Hides the base Instance; the cast throws InvalidCastException if the running App is of
        /// another type.
        /// </summary>
        public static new SeldelioApp Instance => (SeldelioApp)App.Instance;
        public IComLink Link { get; private set; }
        public J1939Engine J1939 { get; private set; }
        /// <summary>
        /// Both controller views are read live from the static Controller registry, not cached
        /// here.
        /// </summary>
        public IReadOnlyCollection<IController> AvailableControllers => Controller.AvailableControllers;
        public IReadOnlyCollection<IController> AvailableControllersFiltered => Controller.AvailableControllersFiltered;
        public AdapterConnectionState AdapterState { get; private set; }
        public EcuConnectionState EcuState { get; private set; }
        public SystemConnectionState SystemState { get; private set; }

        public ConnectionSpeed BusDataRate { get; private set; }
        public UnitSystem Units { get; private set; }
        public Boolean EngModeEnabled { get; private set; }

        public List<SystemType> PossibleSystems { get; private set; }
        /// <summary>
        /// Returns the current snapshot reference; the lock only orders the read against a swap of
        /// the snapshot.
        /// </summary>
        public List<SystemType> DetectedSystems
        {
            get
            {
                lock (_detectedSystemLock)
                    return _detectedSystemsPublic;
            }
        }
        public SystemType SelectedSystem { get; private set; }

        /// <summary>
        /// Discovers endpoints of the given types and, when the FilterDevices setting is on, keeps
        /// non-RP1210 endpoints plus only those RP1210 devices that their vendor lists under a
        /// J1939 protocol. With nothing discovered, the empty list returns unchanged.
        /// </summary>
        public IList<IEndPointInfo> FindAvailableEndPoints(List<Type> typeOfEndPoints)
        {
            var endPoints = EndPoint.Discover(typeOfEndPoints);
            if (endPoints.Count > 0) 
            {
                if(AppSettings.Default.FilterDevices)
                {
                    IList<IEndPointInfo> endPointFiltered = new List<IEndPointInfo>();
                    foreach(var endPoint in endPoints)
                    {
                        if(endPoint is RP1210EndPointInfo rp1210)
                        {
                            // The protocol name is matched case-insensitively, so "J1939" and
                            // "j1939" both qualify.
                            foreach(var protocolInfo in rp1210.Vendor.SupportedProtocols)
                            {
                                if(protocolInfo.ProtocolString.ToLower() == "j1939")
                                {
                                    // Devices holds a comma-separated ID list; each entry is
                                    // compared as-is with the device ID. For "1,2" and device ID
                                    // "2", the endpoint is kept.
                                    foreach(var device in protocolInfo.Devices.Split(','))
                                    {
                                        // The Contains check stops one endpoint from being added
                                        // twice when its ID appears in more than one J1939
                                        // protocol entry.
                                        if(device == rp1210.Device.DeviceID && !endPointFiltered.Contains(endPoint))
                                        {
                                            endPointFiltered.Add(endPoint);
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            endPointFiltered.Add(endPoint);
                        }
                    }
                    endPoints = endPointFiltered;
                }
            }
            return endPoints;
        }

        /// <summary>
        /// Maps the speed enum to the text RP1210 expects; the default branch throws for any value
        /// cast from outside the three members.
        /// </summary>
        private string ConnectionSpeedToRP1210String(ConnectionSpeed speed)
        {
            switch (speed)
            {
                case ConnectionSpeed.Speed250:
                    return "250";

                case ConnectionSpeed.Speed500:
                    return "500";

                case ConnectionSpeed.SpeedAuto:
                    return "Auto";

                default:
                    throw new ArgumentException("Cannot convert speed: " + speed.ToString() + " for RP1210.");
            }
        }

        /// <summary>
        /// Runs Connect on a thread-pool thread; because Connect catches its own failures, the
        /// returned task completes normally even when the adapter fails to open.
        /// </summary>
        public Task ConnectAsync(IEndPointInfo endPoint, ConnectionSpeed speed, bool hardwareHandlesTransport)
        {
            return Task.Run(() => Connect(endPoint, speed, hardwareHandlesTransport));
        }

        /// <summary>
        /// Opens the link under _syncLock and only from the NotConnected or Error state; any other
        /// state returns at once without events. On failure it tears down partial state, raises
        /// Error and logs instead of throwing.
        /// </summary>
        public void Connect(IEndPointInfo endPoint, ConnectionSpeed speed, bool hardwareHandlesTransport)
        {
            lock (_syncLock)
            {
                try
                {
                    // The detected lists are reset before the state check, so even a call that
                    // returns early leaves DetectedSystems empty.
                    _detectedSystems.Clear();
                    _detectedSystemsPublic = new List<SystemType>(_detectedSystems);

                    if (AdapterState != AdapterConnectionState.NotConnected && AdapterState != AdapterConnectionState.Error)
                        return;

                    OnAdapterStateChanged(new AdapterStateChangedEventArgs(AdapterConnectionState.Connecting, endPoint, speed));

                    // An RP1210 link is used for every endpoint type; only the protocol and speed
                    // settings below are RP1210-specific.
                    var lnk = new RP1210ComLink();
                    // If this is an RP1210 adapter, setup RP1210 specific settings
                    if (endPoint is RP1210EndPointInfo)
                    {
                        (endPoint as RP1210EndPointInfo).Protocol = RP1210API.Protocol.J1939;
                        (endPoint as RP1210EndPointInfo).ProtocolSpeed = ConnectionSpeedToRP1210String(speed);
                        endPoint.HardwareHandlesTransport = hardwareHandlesTransport;
                    }
                    // Subscribed before Connect so a loss reported during or right after
                    // connecting reaches Link_StatusReceived.
                    lnk.StatusReceived += Link_StatusReceived;
                    lnk.Connect(endPoint);
                    lnk.EnableTxMsgQueue();
                    BusDataRate = speed;
                    // Link is assigned only after Connect and EnableTxMsgQueue succeed, so a
                    // failed first attempt leaves it unset.
                    Link = lnk;  // We are ready to go

                    // Blocks all traffic first, so only the individual source addresses allowed
                    // below get through; SelectSystem later sets the same eight addresses as the
                    // engine's receive filter.
                    lnk.SetFilterModeJ1939(RP1210API.FilterMode.BlockAll);
                    lnk.SetFilterJ1939(RP1210API.FilterType.IndividualAddressOnly, 0, 0x33, 0x00);     // Enable CTIS
                    lnk.SetFilterJ1939(RP1210API.FilterType.IndividualAddressOnly, 0, 0x99, 0x00);     // Enable CTIS
                    lnk.SetFilterJ1939(RP1210API.FilterType.IndividualAddressOnly, 0, 0x2f, 0x00);     // Enable Bus Controller
                    lnk.SetFilterJ1939(RP1210API.FilterType.IndividualAddressOnly, 0, 0x16, 0x00);     // Enable Bus Controller
                    lnk.SetFilterJ1939(RP1210API.FilterType.IndividualAddressOnly, 0, 0x15, 0x00);     // Enable Bus Controller
                    lnk.SetFilterJ1939(RP1210API.FilterType.IndividualAddressOnly, 0, 0x21, 0x00);     // Enable Bus Controller
                    lnk.SetFilterJ1939(RP1210API.FilterType.IndividualAddressOnly, 0, 0xFD, 0x00);     // Enable Multiplexor
                    lnk.SetFilterJ1939(RP1210API.FilterType.IndividualAddressOnly, 0, 0xAA, 0x00);     // Enable NMEA Addr Claim

                    OnAdapterStateChanged(new AdapterStateChangedEventArgs(AdapterConnectionState.Connected, endPoint, speed));

                    // Endpoints whose description contains "demo:" in any letter case are not
                    // saved as the last-used endpoint and speed.
                    var isSaveable = true;
                    if (endPoint.Description.ToLower().Contains("demo:"))
                    {
                        isSaveable = false;
                    }

                    if (isSaveable) {
                        AppSettings.Default.LastEndPoint = endPoint.Description;
                        AppSettings.Default.LastConnectionSpeed = speed;
                        AppSettings.Default.Save();
                    }

                    // Removing the handler before adding it keeps exactly one subscription across
                    // repeated connects on the static event.
                    Controller.ControllerPresence -= Controller_ControllerPresence;
                    Controller.ControllerPresence += Controller_ControllerPresence;
                    // Monitoring starts last, so presence events arrive only once the link,
                    // filters and saved settings are in place.
                    Controller.MonitorControllers(App.Instance.Data.GetAllEcuDescriptors());
                }
                catch (Exception e)
                {
                    DisconnectInternal(); // Make sure we are truly disconnected if catching failure
                    OnAdapterStateChanged(new AdapterStateChangedEventArgs(AdapterConnectionState.Error, endPoint, speed));
                    Log.AppLog.ErrorException("Failed to connect to adapter.", e);
                }
            }
        }

        /// <summary>
        /// Handles controller arrival and departure: captures the first present controller's J1939
        /// engine as the shared J1939, rebuilds the detected systems, and deselects the current
        /// system once none of its controllers remain on a still-connected link.
        /// </summary>
        private void Controller_ControllerPresence(object sender, ControllerPresenceEventArgs arg)
        {
            var disconnect = false;
            if (arg.IsPresent && J1939 == null)
            {
                J1939 = arg.Controller.Engine as J1939Engine;
            }

            // Update possible systems list
            lock (_detectedSystemLock)
            {
                _detectedSystems.Clear();

                // Each possible system is added at most once, if it contains any available
                // controller; the list follows controller order and, within one controller,
                // PossibleSystems order.
                foreach (var ecu in AvailableControllers)
                {
                    foreach (var system in PossibleSystems)
                    {
                        if (!_detectedSystems.Contains(system) && system.SystemContains(ecu))
                            _detectedSystems.Add(system);
                    }
                }

                _detectedSystemsPublic = new List<SystemType>(_detectedSystems);

                // Deselection happens only when this event is a departure, a system is selected,
                // it has no controllers left, and the link is not already disconnected, so a
                // disconnecting adapter does not trigger it.
                if (!arg.IsPresent && SelectedSystem != null && SelectedSystem.GetSystemControllers().Count == 0 && 
                   (arg.Controller.Engine as BaseComEngine).Link.State != DeviceState.Disconnected)
                {
                    disconnect = true;
                }
            }

            // The wait runs after _detectedSystemLock is released, so the blocking deselect never
            // holds the detection lock.
            if (disconnect)
                DeselectSystemAsync().Wait();
        }

        /// <summary>
        /// Acts only while the adapter is Connected and uses TryEnter, so the receive thread never
        /// blocks on _syncLock when a connect or select holds it.
        /// </summary>
        private void J1939_PacketReceived(object sender, J1939PacketReceivedEventArgs e)
        {
            if (AdapterState == AdapterConnectionState.Connected)
            {
                if (Monitor.TryEnter(_syncLock))
                {
                    try
                    {
                    }
                    finally
                    {
                        Monitor.Exit(_syncLock);
                    }
                }
            }
        }

        /// <summary>
        /// Tears down in two independent steps, so the link is still disconnected even if releasing
        /// the J1939 engine throws; for example, when no controller has appeared yet and J1939 is
        /// still null, the first step's exception is only logged.
        /// </summary>
        private void DisconnectInternal()
        {
            try
            {
                // Clearing the binding key first detaches screens from the system whose data is
                // about to go away.
                ScreenManager.BindingKey = null;
                Link.StatusReceived -= Link_StatusReceived;
                J1939.PacketReceived -= J1939_PacketReceived;
                J1939.Dispose();
                J1939 = null;
            }
            catch (Exception e)
            {
                Log.AppLog.ErrorException("Failed to shutdown J1939 engine.", e);
            }

            try
            {
                Link.Disconnect();
            }
            catch (Exception e)
            {
                Log.AppLog.Error<Exception>("Failed to shutdown communications link.", e);
            }
        }

        /// <summary>
        /// Runs Disconnect on a thread-pool thread; Link_StatusReceived awaits it so the link's own
        /// status thread is not blocked.
        /// </summary>
        public Task DisconnectAsync()
        {
            return Task.Run(() => Disconnect());
        }
        /// <summary>
        /// Proceeds only from Connected or Error, so a second call after NotConnected is a no-op.
        /// The system is deselected first, then the adapter is reported as Disconnecting, torn down
        /// and reported as NotConnected. A failure reports Error with no endpoint.
        /// </summary>
        public void Disconnect()
        {
            if (AdapterState != AdapterConnectionState.Connected && AdapterState != AdapterConnectionState.Error)
            {
                return;
            }

            // Locking on the instance serializes whole disconnect sequences, including the
            // deselect that runs outside _syncLock.
            Monitor.Enter(this);
            try
            {
                // Make sure we are deactivated as we are going to disconnect.
                if (SelectedSystem != null)
                {
                    DeselectSystemAsync().Wait();
                }

                lock (_syncLock)
                {
                    // The endpoint is saved before teardown so both the Disconnecting and
                    // NotConnected events can name the adapter that went away.
                    if ((Link != null) && (Link.ConnectedEndPoint != null))
                    {
                        var lastEp = Link.ConnectedEndPoint;
                        OnAdapterStateChanged(new AdapterStateChangedEventArgs(AdapterConnectionState.Disconnecting, lastEp, null));
                        // The disconnect also kills the J1939Engine instance.
                        DisconnectInternal();
                        OnAdapterStateChanged(new AdapterStateChangedEventArgs(AdapterConnectionState.NotConnected, lastEp, null));
                    }

                }
            }
            catch (Exception e)
            {
                OnAdapterStateChanged(new AdapterStateChangedEventArgs(AdapterConnectionState.Error, null, null));
                Log.AppLog.ErrorException("Failed to disconnect from adapter.", e);
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        /// <summary>
        /// An unknown id gives null from FirstOrDefault, which the SystemType overload ignores
        /// without raising any event.
        /// </summary>
        public void SelectSystem(int systemId)
        {
            var system = PossibleSystems.Where(s => s.Id == systemId).FirstOrDefault();
            SelectSystem(system);
        }

        public async Task SelectSystemAsync(int systemId)
        {
            var system = PossibleSystems.Where(s => s.Id == systemId).FirstOrDefault();
            await Task.Run(() => SelectSystem(system));
        }

        public async Task SelectSystemAsync(SystemType sysType)
        {
            await Task.Run(() => SelectSystem(sysType));
        }

        /// <summary>
        /// Selects a system under _syncLock, ignoring null, unknown ids, the already selected
        /// instance and a select or deselect already in progress. Any previous system is deselected
        /// first. On failure, drawing is resumed, the selection is cleared and an Error state is
        /// raised.
        /// </summary>
        public void SelectSystem(SystemType sysType)
        {
            lock (_syncLock)
            {
                if (sysType != null && PossibleSystems.Where(s => s.Id == sysType.Id).FirstOrDefault() != null)
                {
                    if (SelectedSystem == sysType)
                        return;

                    if (SystemState == SystemConnectionState.Connecting || SystemState == SystemConnectionState.Disconnecting)
                        return;

                    // The previous system is captured before deselection clears SelectedSystem, so
                    // the later screen-switch check compares against it.
                    var lastSystem = SelectedSystem;
                    if (SelectedSystem != null)
                        DeselectSystemAsync().Wait();
                    var sysDifferent = false;
                    try
                    {
                        OnSystemStateChanged(new SystemStateChangedEventArgs(SystemConnectionState.Connecting, sysType));
                        // SelectedSystem is set after the Connecting event, so listeners at that
                        // point still see no selection.
                        SelectedSystem = sysType;

                        // Screens and controller configuration are swapped only when the system id
                        // changes; selecting CTIS (id 0) after Bus (id 1) does so, while a
                        // separate instance with the same id skips it.
                        if (lastSystem == null || lastSystem.Id != SelectedSystem.Id)
                        {
                            sysDifferent = true;
                            ScreenManager.BindingKey = SelectedSystem.BindingKey;
                            // Drawing is suspended while the binding key and configuration change,
                            // and resumed on both the success and failure paths when sysDifferent
                            // is true.
                            App.Instance.ScreenManager.SuspendDrawing();
                            (Configuration as ISeldelioConfig).SetControllerConfiguration(AvailableControllers.Where(s => SelectedSystem.SystemContains(s)).FirstOrDefault());
                        }

                        // The controller filter is reset to the CTIS and bus controller types
                        // whichever system was chosen.
                        Controller.ClearControllerFilter();
                        Controller.AddControllerFilter(typeof(CTISController));
                        Controller.AddControllerFilter(typeof(BusController));

                        OnSystemStateChanged(new SystemStateChangedEventArgs(SystemConnectionState.Connected, SelectedSystem));

                        // Runs after the Connected event, so the receive filter on the shared
                        // engine is replaced only once listeners have been told the system is up.
                        J1939.ClearRcvAddressFilter();
                        J1939.AddRcvAddressFilter(new int[] { 0x15, 0x16, 0x2f, 0x21, 0x33, 0x99, 0xFD, 0xAA });

                        if (sysDifferent)
                        {
                            App.Instance.ScreenManager.ResumeDrawing();
                        }
                    }
                    catch (Exception e)
                    {
                        if (sysDifferent)
                        {
                            App.Instance.ScreenManager.ResumeDrawing();
                        }
                        SelectedSystem = null;
                        OnSystemStateChanged(new SystemStateChangedEventArgs(SystemConnectionState.Error, null));
                        Log.AppLog.ErrorException("Failed to select system.", e);
                    }
                }
            }
        }

        public async Task DeselectSystemAsync()
        {
            await Task.Run(() => DeselectSystem());
        }

        /// <summary>
        /// Reports Disconnecting with the outgoing system, clears the selection, reports
        /// NotConnected, then clears the engine's receive filter; any exception along the way is
        /// logged and reported as an Error state.
        /// </summary>
        public void DeselectSystem()
        {
            try
            {
                OnSystemStateChanged(new SystemStateChangedEventArgs(SystemConnectionState.Disconnecting, SelectedSystem));
                SelectedSystem = null;

                OnSystemStateChanged(new SystemStateChangedEventArgs(SystemConnectionState.NotConnected, null));
                J1939.ClearRcvAddressFilter();
            }
            catch (Exception e)
            {
                PRIVIVAN.AlbeRix.Logging.Log.AppLog.ErrorException("", e);
                OnSystemStateChanged(new SystemStateChangedEventArgs(SystemConnectionState.Error, null));
            }
        }

        /// <summary>
        /// Returns the first system in PossibleSystems order that contains the controller, or null
        /// when none does.
        /// </summary>
        public SystemType GetSystemByController(IController controller)
        {
            SystemType currentSystem = null;
            foreach (var system in PossibleSystems)
            {
                if (system.SystemContains(controller))
                {
                    currentSystem = system;
                    break;
                }
            }

            return currentSystem;
        }

        /// <summary>
        /// Builds the manual entries fresh on each call from the configured manuals folder and each
        /// controller type's manual file name.
        /// </summary>
        public IList<HelpManual> GetHelpManuals()
        {
            var path = (Configuration as ISeldelioConfig).ManualsPath;
            return new List<HelpManual>()
            {
                new HelpManual("CTIS", "CTIS Help Manual", Path.Combine(path, CTISController.HelpManualFileName), typeof(CTISController)),
                new HelpManual("Smart Suspension", "Smart Suspension Manual", Path.Combine(path, BusController.HelpManualFileName), typeof(BusController))
            };
        }

        /// <summary>
        /// Valid when the password equals the key derived from the seed by EngModeSeedToKey.
        /// </summary>
        public bool CheckEngPassword(int seed, int password)
        {
            return password == EngModeSeedToKey(seed);
        }

        /// <summary>
        /// Returns true without checking the password when the mode already has the requested
        /// value, false on a wrong password, and true after a change. The event is raised only on
        /// an actual change.
        /// </summary>
        public bool SetEngModeEnabled(bool enabled, int seed, int password)
        {
            if (EngModeEnabled != enabled)
            {
                if (CheckEngPassword(seed, password))
                {
                    EngModeEnabled = enabled;
                    OnEngModeChanged(new EngModeChangedEventArgs() { IsEnabled = EngModeEnabled });
                    return true;
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Does nothing unless the link supports J1939. The packet is a global request (PGN 0xEA00
        /// to destination 0xFF); its three data bytes give the requested PGN 0x00EE00, Address
        /// Claimed, least significant byte first.
        /// </summary>
        public void J1939RequestAddressClaim(byte sourceAddress)
        {
            if (Link is IJ1939Link)
            {
                // Send Address Request
                // From spec - either 00 EE 00 or 00 EE FF could be used
                (Link as IJ1939Link).Send(new J1939Packet(sourceAddress, 0xEAFF, new byte[] { 0x00, 0xEE, 0x00 }));
            }
        }

        /// <summary>
        /// Returns the first available controller whose concrete type differs from thisController's
        /// and is not in exclude, or null when none does; both arguments must be non-null.
        /// </summary>
        public IController CheckForOtherControllerTypes(IController thisController, IList<Type> exclude)
        {
            IController currentController = null;
            foreach (var ecu in AvailableControllers)
            {
                if (ecu.GetType() != thisController.GetType() && !exclude.Contains(ecu.GetType()))
                {
                    currentController = ecu;
                    break;
                }
            }

            return currentController;
        }

        /// <summary>
        /// True only while Connected and the link's connection string equals the name of a
        /// configured demo mode, the same name under which OnAppReady registered that mode's
        /// simulated server.
        /// </summary>
        public bool DemoModeActive()
        {
            var isConnected = false;
            if (AdapterState == AdapterConnectionState.Connected)
            {
               foreach(var mode in (Configuration as ISeldelioConfig).DemoModes)
               {
                    if(mode.Name == Link.ConnectedEndPoint.ConnectionString)
                    {
                        isConnected = true;
                        break;
                    }
               }
            }

            return isConnected;
        }

        /// <summary>
        /// Asks the DemoServer of the connected demo endpoint to show its app's config window.
        /// </summary>
        public void ShowDemoConfig()
        {
            // The connection string serves both as the simulated server's name and as the config
            // name; OnAppReady registered each server under its demo mode's name.
            var name = Link.ConnectedEndPoint.ConnectionString;
            SimServer.SendMessage(name, new ShowConfigMessage() { ConfigName = name });
        }

        /// <summary>
        /// Assumes a system is selected and has at least one controller; returns null when the
        /// first controller is not a T.
        /// </summary>
        public T GetAController<T>() where T : class, IController
        {
            return SelectedSystem.GetSystemControllers()[0] as T;
        }

        /// <summary>
        /// Hides the base ShowWindow, giving each dialog the window registered as "AppMainWindow"
        /// as its owner before showing it modally.
        /// </summary>
        public new bool ShowWindow<T>(params object[] args) where T : IWindow, new()
        {
            var dlg = new T();
            dlg.Owner = AppWindow.Windows["AppMainWindow"];
            return dlg.ShowDialog(args);
        }

        /// <summary>
        /// Gives the position suffix for graph legends: (F), (C) or (R) by controller position, and
        /// an empty string for other positions or controller types.
        /// </summary>
        public string GetGraphLegendDesc(IController controller)
        {
            if (controller is CTISController)
            {
                var ctisControl = controller as CTISController;
                if (ctisControl.Position == CTISController.ControllerPosition.Front)
                    return "(F)";
                else if (ctisControl.Position == CTISController.ControllerPosition.Rear)
                    return "(R)";
                return "";
            }
            else if (controller is BusController)
            {
                var busControl = controller as BusController;
                if (busControl.Position == BusController.ControllerPosition.Front)
                    return "(F)";
                else if (busControl.Position == BusController.ControllerPosition.Center)
                    return "(C)";
                else if (busControl.Position == BusController.ControllerPosition.Rear)
                    return "(R)";
                return "";
            }
            
            return "";
        }
        /// <summary>
        /// These lifecycle overrides only forward to the base class.
        /// </summary>
        protected override void OnErrorShutdown(ShutdownType type, Exception e)
        {
            base.OnErrorShutdown(type, e);
        }
        protected override void OnShuttingDown(App.ShutdownEventArgs args)
        {
            base.OnShuttingDown(args);
        }

        protected override void OnAppLoaded()
        {
            base.OnAppLoaded();
        }

        /// <summary>
        /// Services and screens are registered after the base has finished its ready step, then one
        /// simulated network server is added per demo mode.
        /// </summary>
        protected override void OnAppReady()
        {
            base.OnAppReady();
            (Configuration as ISeldelioConfig).RegisterDefaultServices();
            (Configuration as ISeldelioConfig).RegisterDefaultScreens();
            foreach (var demoMode in (Configuration as ISeldelioConfig).DemoModes)
            {
                var name = demoMode.Name;
                // Traffic to each simulated server is wrapped with the RP1210 endpoint wrapper,
                // matching the RP1210 link that Connect always creates.
                var server = new ServerConfigNetwork()
                {
                    Name = demoMode.Name,
                    Description = demoMode.Description,
                    ServerPath = demoMode.Server,
                    TransmissionWrapper = RP1210EndPoint.WrapData,
                    ComChannelSize = demoMode.ComChannelSize
                };

                SimServer.AddServer(name, server);
            }
        }

        protected override void OnAppInitialized()
        {
            base.OnAppInitialized();
        }

        /// <summary>
        /// Runs on the link's status events as an async void handler. On ConnectionLost, Error is
        /// reported first; that state is one Disconnect accepts, so the following disconnect goes
        /// ahead.
        /// </summary>
        private async void Link_StatusReceived(object sender, ComLinkStatusEventArgs e)
        {
            if (e.Event == ComLinkStatusEventArgs.EventType.ConnectionLost)
            {
                OnAdapterStateChanged(new AdapterStateChangedEventArgs(AdapterConnectionState.Error, null, null));
                await DisconnectAsync();
            }

            if (e.Event == ComLinkStatusEventArgs.EventType.Disconnected)
            {
                await DisconnectAsync();
            }
        }

        #region Timer Related Methods
        /// <summary>
        /// Replaces any running timer, then fires OnStatusTimer at once and every 300 ms after.
        /// </summary>
        private void StartStatusTimer()
        {
            if (_statusTimer != null)
                StopStatusTimer();

            _statusTimer = new Timer(OnStatusTimer);
            _statusTimer.Change(0, 300);
        }

        /// <summary>
        /// Stops further ticks, disposes with a wait handle signalled once pending callbacks
        /// finish, and waits up to 2000 ms for it; must only be called while a timer exists.
        /// </summary>
        private void StopStatusTimer()
        {
            AutoResetEvent waitHandle = new AutoResetEvent(false);
            _statusTimer.Change(Timeout.Infinite, Timeout.Infinite);
            _statusTimer.Dispose(waitHandle);
            _statusTimer = null;
            waitHandle.WaitOne(_controllerPresenceTimeout);
        }

        private void OnStatusTimer(object s)
        {
        }
        #endregion

        #region Event Handlers
        /// <summary>
        /// Listeners are invoked before AdapterState changes, so during the event the property
        /// still holds the old state and the args hold the new one. The finally block applies the
        /// new state even if a handler throws.
        /// </summary>
        private void OnAdapterStateChanged(AdapterStateChangedEventArgs e)
        {
            try
            {
                AdapterStateChanged?.Invoke(this, e);
            }
            catch (TaskCanceledException)
            {
                // Don't want to write to log
            }
            catch (Exception ex)
            {
                PRIVIVAN.AlbeRix.Logging.Log.AppLog.ErrorException("Error executing adapter state changed event handler.", ex);
            }
            finally
            {
                AdapterState = e.AdapterState;
            }
        }

        /// <summary>
        /// Same pattern as the adapter raiser: notify first, then set EcuState in finally.
        /// </summary>
        private void OnEcuStateChanged(EcuStateChangedEventArgs e)
        {
            try
            {
                EcuStateChanged?.Invoke(this, e);
            }
            catch(TaskCanceledException)
            {
                // Don't want to write to log
            } 
            catch (Exception ex)
            {
                PRIVIVAN.AlbeRix.Logging.Log.AppLog.ErrorException("Error executing ecu state changed event handler.", ex);
            }
            finally
            {
                EcuState = e.ConnectionState;
            }
        }

        /// <summary>
        /// Same pattern: SystemState is updated after the handlers run, which is why SelectSystem's
        /// busy check sees Connecting only once that event has finished.
        /// </summary>
        private void OnSystemStateChanged(SystemStateChangedEventArgs e)
        {
            try
            {
                SystemStateChanged?.Invoke(this, e);
            }
            catch (TaskCanceledException)
            {
                // Don't want to write to log
            }
            catch (Exception ex)
            {
                PRIVIVAN.AlbeRix.Logging.Log.AppLog.ErrorException("Error executing system state changed event handler.", ex);
            }
            finally
            {
                SystemState = e.ConnectionState;
            }
        }

        /// <summary>
        /// Only notifies; SetEngModeEnabled sets EngModeEnabled before calling it, so handlers
        /// already see the new value.
        /// </summary>
        private void OnEngModeChanged(EngModeChangedEventArgs e)
        {
            try
            {
                EngModeChanged?.Invoke(e);
            }
            catch (Exception ex)
            {
                PRIVIVAN.AlbeRix.Logging.Log.AppLog.ErrorException("Error executing eng mode changed event handler.", ex);
            }
        }
        #endregion

        /// <summary>
        /// Derives the engineering key from the seed: the sum of its five low decimal digits times
        /// ten, plus its leading digit. Seed 12345 gives digit sum 15, then 150, then 151.
        /// </summary>
        private int EngModeSeedToKey(int seed)
        {
            int axisNum = 5;
            int upperNibble = (int)Math.Pow(10, axisNum - 1);
            int alteredSeed = upperNibble;
            int tempSeed = 0;
            int inputSeed = seed;

            for (int i = 0; i < axisNum; i++)
            {
                // Each pass peels off the digit at the current power of ten, from 10000 down to 1.
                // For seeds of 100000 or more, the first pass adds everything above the low four
                // digits as one number.
                int remainder = inputSeed % alteredSeed;
                tempSeed += (inputSeed - remainder) / alteredSeed;
                inputSeed = remainder;
                alteredSeed /= 10;
            }
            tempSeed *= 10;
            // Adds the seed's value in units of 10000 as the last digit; for 12345 that is 1.
            tempSeed += (seed - (seed % upperNibble)) / upperNibble;
            return tempSeed;
        }
    }
}
