/*
 * Drives a tire-pressure controller ECU over J1939: it requests identification, configuration and
 * status groups, and sends command and configuration messages addressed to DestAddress. Connect
 * subscribes J1939_PacketReceived and then requests configuration. While the state is Connecting,
 * packets from DestAddress feed the two FinishConnect overloads. The status overload sets
 * VehicleConfig, derives Position through SetPosition and lets OnConnected raise Ready once
 * EcuConfiguration is also known. Disconnect undoes the subscription and calls Init to reset
 * per-instance fields. Units, the load/terrain matrix and trouble-code descriptions are static and
 * shared by every instance, filled once by the static constructor and by Init.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using PRIVIVAN.AlbeRix.Application;
using PRIVIVAN.AlbeRix.Base;
using PRIVIVAN.AlbeRix.ComEngine.J1939;
using PRIVIVAN.AlbeRix.ComEngine.J1939.Messages;
using PRIVIVAN.AlbeRix.ComEngine.J1939.Services;
using PRIVIVAN.AlbeRix.Controllers;
using PRIVIVAN.AlbeRix.Controllers.DataRequester;
using PRIVIVAN.AlbeRix.Logging;
using PRIVIVAN.AlbeRix.Service;
using PRIVIVAN.AlbeRix.Service.EcuId;
using PRIVIVAN.AlbeRix.Service.TroubleCode;
using PRIVIVAN.SeldeNo.Controllers.CTIS.Messages;
using PRIVIVAN.SeldeNo.Controllers.CTIS.Services;
using PRIVIVAN.SeldeNo.Properties;
using PRIVIVAN.SeldeNo.Unit;
using static PRIVIVAN.SeldeNo.Unit.UnitSystem;

namespace PRIVIVAN.SeldeNo.Controllers.CTIS
{
    /// <summary>
    /// A controller object is bound to one bus address, DestAddress. Every request, command and
    /// packet filter in the class uses that address, so two physical controllers need two
    /// instances.
    /// </summary>
    public class CTISController : SeldelioController
    {
        /// <summary>
        /// VehicleConfig starts as NotAvailable and only FinishConnect(StatusMessage_1) changes it.
        /// Ag4x4 and Standard4x4 are treated as single-controller layouts by Description,
        /// RequestPressureTarget and SetPosition.
        /// </summary>
        public enum VehicleConfigType { Ag4x4, Standard4x4, Standard6x6F, Standard8x8F, Standard6x6R, Standard8x8R, Error, NotAvailable }
        public enum Load { Empty = 0, Partial = 1, Full = 2, NotAvailable = 3 }
        public enum Terrain { Emergency = 0, MudSandSnow = 1, CrossCountry = 2, Highway = 3, Error = 4, NotAvailable = 5 }
        public enum SystemModeStatus { Normal = 0, Diagnostic = 1, CycleTest = 2, Shutdown = 3, NotAvailable = 4 }
        public enum DiagnosticStateStatus
        {
            AllMaintain = 0,
            AllOff = 1,
            Supply = 2,
            Hold = 3,
            Vent = 4,
            PressureCheck = 5,
            Inflate = 6,
            Deflate = 7,
            SupplyHold = 8,
            NotAvailable = 15
        }
        public enum DiagnosticStatus { NotSelected = 0, Selected = 1, Error = 2, NotAvailable = 3 }
        public enum PressureStatus {  Maintain = 0, PressureCheck = 1, InflateWait = 2, Inflate = 3, DeflateWait = 4, Deflate = 5, Dump = 6, CSO = 7, NoOp = 8, NotAvailable = 9, Diagnostic = 10, CycleTest = 11, Shutdown = 12 }
        public enum StatusSummary { Maintain = 0, PressureCheck = 1, Inflate = 2, Deflate = 3, Dump = 4, NotAvailable = 5 }
        public enum ControllerPosition { Undefined = 0, Front = 1, Rear = 2 }

        /// <summary>
        /// This is the default wait in milliseconds for request/response calls and for
        /// SetTerrainOverspeeds.
        /// </summary>
        private const int DEFAULT_TIMEOUT = 2000;

        private const int PGN_ECU_ID = 64965;
        private const int PGN_COMPONENT_ID = 65259;
        private const int PGN_SOFTWARE_ID = 65242;
        private const int PGN_STATUS_1 = 65280;
        private const int PGN_STATUS_2 = 65281;
        private const int PGN_CHX_PSI = 65283;
        private const int PGN_TIRE_PRESSURE_CURRENT = 65284;
        private const int PGN_ENG_SCREEN_1 = 65285;
        private const int PGN_ENG_SCREEN_2 = 65286;
        private const int PGN_ENG_SCREEN_3 = 65287;
        private const int PGN_ENG_SCREEN_4 = 65288;
        private const int PGN_CONFIGURATION_1 = 65290;
        private const int PGN_MISC_CONFIG_1 = 65291;
        private const int PGN_OVERSPEED = 65292;
        private const int PGN_PRESSURE_TARGET_FRONT = 65293;
        private const int PGN_PRESSURE_TARGET_REAR = 65294;
        private const int PGN_TARGET_LIMITS = 65295;
        private const int PGN_ENG_SCREEN_5 = 65296;
        private const int PGN_ENG_SCREEN_6 = 65297;
        private const int PGN_TIRE_TARGETS = 65299;
        private const int PGN_MISC_CONFIG_2 = 65301;
        /// <summary>
        /// Both priority constants are data-page-1 PDU1 groups whose low byte is zero, so OR-ing
        /// DestAddress into it sets the destination, e.g. 126720 | 51 = 0x1EF33.
        /// PGN_CONFIGURATION_2_PRIORITY_IND below shares this value.
        /// </summary>
        private const int PGN_CONFIGURATION_1_PRIORITY_IND = 126720;
        private const int PGN_CONFIGURATION_2_PRIORITY_IND = 126720;
        /// <summary>
        /// 61184 is 0xEF00, so the command PGN sent to address 51 becomes 0xEF33.
        /// </summary>
        private const int PGN_COMMAND_1_PRIORITY_IND = 61184;
        /// <summary>
        /// A PDU format of 232 (0xE8) with control byte 0 is the J1939 positive acknowledgment.
        /// SetTerrainOverspeeds checks for this pair.
        /// </summary>
        private const int PF_ACKNOWLEDGE = 232;
        private const int CONTROL_BYTE_ACK = 0;
        private const byte PF_PROP1_PROP2 = 249;
        /// <summary>
        /// SetPosition maps these two source addresses to Front or Rear. Any other address leaves
        /// Position Undefined.
        /// </summary>
        private const int ADDRESS_CTIS = 51;
        private const int ADDRESS_CTIS2 = 153;

        private DataRequester _dataRequester;
        /// <summary>
        /// This stays empty until SetPosition matches an address, and Init does not clear it.
        /// </summary>
        private string _positionDescription = "";

        public override string Description
        {
            get
            {
                // Single-controller 4x4 layouts show only Name. Other layouts append the position,
                // giving "Name - Rear", or "Name - " when no position was resolved.
                return Name + (VehicleConfig == VehicleConfigType.Standard4x4 ||
                               VehicleConfig == VehicleConfigType.Ag4x4
                                   ? ""
                                   : " - " + _positionDescription);
            }
        }

        public VehicleConfigType VehicleConfig { get; private set; }
        public ControllerPosition Position { get; private set; } 

        public string PositionDescription { get { return _positionDescription; } }
        /// <summary>
        /// Returns the shared static matrix, which is null if parsing the embedded config failed.
        /// </summary>
        public LoadConfiguration LoadConfig { get { return _loadConfigInternal; } }
        public ConfigMessage_1 EcuConfiguration { get; private set; } 
        public override IDataRequester Requester
        {
            get
            {
                // The requester is built lazily on first access and kept until Disconnect disposes
                // it. The next access after a disconnect therefore builds a fresh one.
                if (_dataRequester == null)
                {
                    // The prefilter has start offset 3 and the single filter byte DestAddress, so
                    // it is tied to this controller's address.
                    _dataRequester = new DataRequester(EcuDescriptor.Descriptor.Id, Engine)
                            {
                                PreFilter = new DataRequester.Filter { StartOffset = 3, FilterBytes = new[] { DestAddress } }
                            };
                    // "{SA}" is formatted as two uppercase hex digits, so address 51 yields
                    // "0x33".
                    _dataRequester.AddDataVar("{SA}", "0x" + DestAddress.ToString("X2"));
                }
                return _dataRequester;
            }
        }

        public CTISController(J1939Engine engine, byte destAddress, byte sourceAddress) : base(engine, destAddress, sourceAddress) 
        {
            Init();
        }

        public CTISController(J1939Engine engine) : base(engine)
        {
            Init();
        }

        /// <summary>
        /// Static field initializers run before this body, so _units already exists when
        /// RegisterUnits fills it. Because RegisterUnits reads SeldelioApp.Instance, that instance
        /// must exist before the class is first used.
        /// </summary>
        static CTISController()
        {
            RegisterUnits();
        }

        public static string HelpManualFileName
        {
            get { return "1301PDNTG01 CTIS Troubleshooting Guide RevC.pdf"; }
        }

        public static CTISController Get(int address)
        {
            // Returns the first available CTIS controller with the given bus address, or null when
            // none matches.
            return SeldelioApp.Instance.AvailableControllers.Where(
                controller => controller is CTISController &&
                              ((CTISController)controller).DestAddress == address
                ).FirstOrDefault() as CTISController;
        }

        public static CTISController Get(ControllerPosition position)
        {
            // With two controllers reporting the same position, only the first in
            // AvailableControllers is returned. Undefined matches any controller not yet
            // positioned.
            return SeldelioApp.Instance.AvailableControllers.Where(
                controller => controller is CTISController &&
                              ((CTISController)controller).Position == position
                ).FirstOrDefault() as CTISController;
        }

        public override void Connect()
        {
            base.Connect();
            // The handler is subscribed before the configuration request goes out, so the reply
            // can reach J1939_PacketReceived while the state is Connecting.
            J1939.PacketReceived += J1939_PacketReceived;
            // The return value is discarded. EcuConfiguration is set only when the
            // PGN_CONFIGURATION_1 packet arrives through the event handler.
            GetConfiguration(0);
        }

        public override void Disconnect()
        {
            // Disposing and nulling the requester makes the Requester property rebuild it on the
            // next connection.
            if (_dataRequester != null)
            {
                _dataRequester.Dispose();
                _dataRequester = null;
            }

            base.Disconnect();
            J1939.PacketReceived -= J1939_PacketReceived;
            // Init resets Position, VehicleConfig and EcuConfiguration, so the next Connect has to
            // resolve them again from fresh packets.
            Init();
            OnStateChanged(new ControllerStateChangedEventArgs(ControllerState.Disconnected));
        }

        public override void RegisterServices()
        {
            // Registration is keyed by the runtime type, which for a subclass differs from the
            // typeof(CTISController) key used by RegisterCtisServices.
            App.Instance.ServiceManager.RegisterService<IEcuIdService, Services.EcuIdService>(GetType());
            App.Instance.ServiceManager.RegisterService<ITroubleCodeService, Services.TroubleCodeService>(GetType());
        }

        public static void RegisterCtisServices()
        {
            App.Instance.ServiceManager.RegisterService<IEcuIdService, Services.EcuIdService>(typeof(CTISController));
            App.Instance.ServiceManager.RegisterService<ITroubleCodeService, Services.TroubleCodeService>(typeof(CTISController));
        }

        public PGNFDC5_EcuId GetEcuId(int timeout = DEFAULT_TIMEOUT)
        {
            // When the reply carries a different PGN, the method throws and reports the received
            // packet in the message.
            J1939Packet packet = J1939.Request((PgnLong)PGN_ECU_ID, true, DestAddress, timeout);
            if (packet.PGN == PGN_ECU_ID)
                return PGNFDC5_EcuId.Parse(packet.Data);
            throw new AlbeRixException(string.Format("Failed to get ecu id message. Got {0}", packet));
        }

        public PGNFEEB_ComponentId GetComponentId(int timeout = DEFAULT_TIMEOUT)
        {
            J1939Packet packet = J1939.Request((PgnLong)PGN_COMPONENT_ID, true, DestAddress, timeout);
            if (packet.PGN == PGN_COMPONENT_ID)
                return PGNFEEB_ComponentId.Parse(packet.Data);
            throw new AlbeRixException(string.Format("Failed to get component id message. Got {0}", packet));
        }

        public PGNFEDA_SoftwareId GetSoftwareId(int timeout = DEFAULT_TIMEOUT)
        {
            J1939Packet packet = J1939.Request((PgnLong)PGN_SOFTWARE_ID, true, DestAddress, timeout);
            if (packet.PGN == PGN_SOFTWARE_ID)
                return PGNFEDA_SoftwareId.Parse(packet.Data);
            throw new AlbeRixException(string.Format("Failed to get software id message. Got {0}", packet));
        }

        public ConfigMessage_1 GetConfiguration(int timeout = DEFAULT_TIMEOUT)
        {
            // Unlike the identification getters, a null reply yields null instead of an exception.
            J1939Packet packet = J1939.Request(PGN_CONFIGURATION_1, true, DestAddress, timeout);
            if(packet != null)
                return ConfigMessage_1.Create(packet.Data);
            return null;
        }

        public MiscConfigMessage_1 GetMiscConfig1(int timeout = DEFAULT_TIMEOUT)
        {
            J1939Packet packet = J1939.Request(PGN_MISC_CONFIG_1, true, DestAddress, timeout);
            if (packet != null)
                return MiscConfigMessage_1.Create(packet.Data);
            return null;
        }

        public StatusMessage_1 GetStatusMessage1(int timeout = DEFAULT_TIMEOUT)
        {
            // Status 1 is not requested. The method waits for the next packet of that PGN whose
            // source is DestAddress, up to the timeout.
            J1939Packet packet = J1939.WaitPGN(PGN_STATUS_1, timeout, p => p.SourceAddress == DestAddress);
            return StatusMessage_1.Create(packet.Data);
        }

        public TargetLimitsMessage GetStatusTargetLimits(int timeout = DEFAULT_TIMEOUT)
        {
            J1939Packet packet = J1939.Request(PGN_TARGET_LIMITS, true, DestAddress, timeout);
            if (packet != null)
                return TargetLimitsMessage.Create(packet.SourceAddress, packet.Data);
            return null;
        }

        /// <summary>
        /// These Request* methods only send the request and return at once. Replies arrive on the
        /// bus, and this class itself only acts on status 1 and configuration 1 while Connecting.
        /// </summary>
        public void RequestConfiguration()
        {
            J1939.Request(PGN_CONFIGURATION_1, true, DestAddress);
        }

        public void RequestTargetLimits()
        {
            J1939.Request(PGN_TARGET_LIMITS, true, DestAddress);
        }

        public void RequestOverspeeds()
        {
            J1939.Request(PGN_OVERSPEED, true, DestAddress);
        }

        public void RequestMiscConfig1()
        {
            J1939.Request(PGN_MISC_CONFIG_1, true, DestAddress);
        }

        public void RequestMiscConfig2()
        {
            J1939.Request(PGN_MISC_CONFIG_2, true, DestAddress);
        }

        public bool SetTerrainOverspeeds(float[] overspeeds)
        {
            // The result is true only when the reply is a J1939 acknowledgment with control byte
            // 0. Any exception while building, sending or waiting is logged and gives false.
            bool result = false;
            try
            {
                J1939Packet packet = TerrainOverspeedMessage.ToPacket(SourceAddress, overspeeds);
                J1939Packet response = J1939.SendAndWait(packet,DEFAULT_TIMEOUT);
                if (response.Pf == PF_ACKNOWLEDGE && response.Data[0] == CONTROL_BYTE_ACK)
                    result = true;
            }
            catch (Exception ex)
            {
                Log.AppLog.ErrorException("Failed to set terrain overspeeds.", ex);
            }
            return result;
        }

        public void RequestPressureTargetFront()
        {
            J1939.Request(PGN_PRESSURE_TARGET_FRONT, true, DestAddress);
        }

        public void RequestPressureTargetRear()
        {
            J1939.Request(PGN_PRESSURE_TARGET_REAR, true, DestAddress);
        }

        public void RequestPressureTarget()
        {
            // A 4x4 layout has one controller holding both the front and rear target groups, so it
            // requests both. Otherwise a Front or Rear controller requests only its own group, and
            // an Undefined one requests nothing.
            if(VehicleConfig == VehicleConfigType.Standard4x4 ||
                VehicleConfig == VehicleConfigType.Ag4x4)
            {
                RequestPressureTargetFront();
                RequestPressureTargetRear();
            }
            else
            {
                if(Position == ControllerPosition.Front)
                    RequestPressureTargetFront();
                else if(Position == ControllerPosition.Rear)
                    RequestPressureTargetRear();
            }
        }

        public void RequestCurrentPressure()
        {
            J1939.Request(PGN_TIRE_PRESSURE_CURRENT, true, DestAddress);
        }

        public void RequestStatusMessage2()
        {
            J1939.Request(PGN_STATUS_2, true, DestAddress);
        }

        public void RequestEngScreenMessage1()
        {
            J1939.Request(PGN_ENG_SCREEN_1, true, DestAddress);
        }

        public void RequestEngScreenMessage2()
        {
            J1939.Request(PGN_ENG_SCREEN_2, true, DestAddress);
        }

        public void RequestChxPsiMessage()
        {
            J1939.Request(PGN_CHX_PSI, true, DestAddress);
        }

        public void RequestEngScreenMessage3()
        {
            J1939.Request(PGN_ENG_SCREEN_3, true, DestAddress);
        }

        public void RequestEngScreenMessage4()
        {
            J1939.Request(PGN_ENG_SCREEN_4, true, DestAddress);
        }

        public void RequestEngScreenMessage5()
        {
            J1939.Request(PGN_ENG_SCREEN_5, true, DestAddress);
        }

        public void RequestEngScreenMessage6()
        {
            J1939.Request(PGN_ENG_SCREEN_6, true, DestAddress);
        }

        public void RequestTireTargetsMessage()
        {
            J1939.Request(PGN_TIRE_TARGETS, true, DestAddress);
        }

        public void UpdatePressureTargetsFront(byte numberOfTerrains, byte numberOfLoads, float[] targets)
        {
            // The packet is sent without waiting for any reply, so the caller gets no
            // confirmation.
            J1939Packet packet = TargetPressureMessage.Create(SourceAddress, DestAddress, TargetPressureMessage.GroupType.Front, numberOfTerrains, numberOfLoads, targets);
            J1939.Send(packet);
        }

        public void UpdatePressureTargetsRear(byte numberOfTerrains, byte numberOfLoads, float[] targets)
        {
            J1939Packet packet = TargetPressureMessage.Create(SourceAddress, DestAddress, TargetPressureMessage.GroupType.Rear, numberOfTerrains, numberOfLoads, targets);
            J1939.Send(packet);
        }

        public void UpdateOverspeeds(byte numberOfTerrains, byte numberOfLoads, float[] overspeeds)
        {
            J1939Packet packet = OverspeedMessage.Create(SourceAddress, DestAddress, numberOfTerrains, numberOfLoads, overspeeds);
            J1939.Send(packet);
        }

        public override DtcInfo GetCodeDescription(int spn, int fmi)
        {
            // The lookup goes first by SPN, then by FMI, in the dictionary built by
            // LoadCodeDescriptions.
            if (_codeDescriptionsInternal.ContainsKey(spn) && _codeDescriptionsInternal[spn].ContainsKey(fmi))
                return _codeDescriptionsInternal[spn][fmi];

            // Unknown pairs get a placeholder that names the codes instead of null, e.g. SPN 100 /
            // FMI 3 gives "No description available. (SPN=100/FMI=3)".
            return new DtcInfo()
            {
                Spn = spn,
                Fmi = fmi,
                Description = string.Format("No description available. (SPN={0}/FMI={1})", spn.ToString(), fmi.ToString()),
                ShortDescription =  string.Format("No description available. (SPN={0}/FMI={1})", spn.ToString(), fmi.ToString())
            };
        }

        /// <summary>
        /// Valid names are the four registered by RegisterUnits. Any other name returns null.
        /// </summary>
        public static Unit.UnitSystem.Unit GetUnit(string name)
        {
            if (_units.ContainsKey(name))
                return _units[name];
            return null;
        }

        public J1939Packet UpdatePressureCheckInterval(int newInterval, int timeout)
        {
            // Each configuration update starts from a freshly created message and sets one field.
            // The other fields keep whatever ConfigVehicleMessage.Create gives them.
            var message = ConfigVehicleMessage.Create();
            // The byte cast keeps only the low 8 bits unless checked arithmetic is on, so 300
            // would be sent as 44.
            message.PressureCheckInterval = (byte)newInterval;
            // This call returns whatever packet SendAndWait yields, and the caller must interpret
            // it. PF_PROP1_PROP2 is passed as the last argument.
            return J1939.SendAndWait(
                PGN_CONFIGURATION_1_PRIORITY_IND | DestAddress, 
                message.ToBytes(), 
                timeout, 
                PF_PROP1_PROP2);
        }

        public J1939Packet UpdateCCVSSourceAddress(int newAddress, int timeout)
        {
            var message = ConfigVehicleMessage.Create();
            message.CCVSSourceAddress = (byte)newAddress;
            return J1939.SendAndWait(
                PGN_CONFIGURATION_1_PRIORITY_IND | DestAddress, 
                message.ToBytes(), 
                timeout, 
                PF_PROP1_PROP2);
        }

        public J1939Packet UpdateEEC1SourceAddress(int newAddress, int timeout)
        {
            var message = ConfigVehicleMessage.Create();
            message.EEC1SourceAddress = (byte)newAddress;
            return J1939.SendAndWait(
                PGN_CONFIGURATION_1_PRIORITY_IND | DestAddress, 
                message.ToBytes(), 
                timeout, 
                PF_PROP1_PROP2);
        }

        public J1939Packet UpdateTireVolume(double frontTireVolume, double rearTireVolume, int timeout)
        {
            var message = ConfigVehicleMessage2.Create();
            // Volumes are sent in tenths, e.g. 12.34 becomes 12.34f / 0.1f ≈ 123.4 and rounds to
            // 123. Math.Round here rounds midpoints to even, and values above 6553.5 do not fit
            // the ushort.
            message.TireVolumeFront = (ushort)Math.Round(((float)frontTireVolume / .1F), 0);
            message.TireVolumeRear = (ushort) Math.Round(((float)rearTireVolume / .1F), 0);
            return J1939.SendAndWait(
                PGN_CONFIGURATION_2_PRIORITY_IND | DestAddress,
                message.ToBytes(),
                timeout,
                PF_PROP1_PROP2);
        }

        public void SetSystemMode(SystemModeStatus mode)
        {
            // Each command sends a new CommandMessage1 with only the named field assigned. Fields
            // left untouched carry the values CommandMessage1.Create gives them.
            CommandMessage1 message = CommandMessage1.Create();
            message.SystemMode = mode;
            J1939.Send(
                PGN_COMMAND_1_PRIORITY_IND | DestAddress,
                message.ToBytes());
        }

        public void SetLoad(Load load)
        {
            CommandMessage1 message = CommandMessage1.Create();
            message.Load = load;
            J1939.Send(
                PGN_COMMAND_1_PRIORITY_IND | DestAddress,
                message.ToBytes());
        }

        public void SetTerrain(Terrain terrain)
        {
            CommandMessage1 message = CommandMessage1.Create();
            message.Terrain = terrain;
            J1939.Send(
                PGN_COMMAND_1_PRIORITY_IND | DestAddress,
                message.ToBytes());
        }

        public void SetRunFlat(bool flag)
        {
            CommandMessage1 message = CommandMessage1.Create();
            // The bool maps to the QuadBool True/False members. No other QuadBool value can be
            // sent through this method.
            message.ToggleRunFlat = flag ? SeldelioApp.QuadBool.True : SeldelioApp.QuadBool.False;
            J1939.Send(
                PGN_COMMAND_1_PRIORITY_IND | DestAddress,
                message.ToBytes());
        }

        public void SelectDiagChannel(bool? channel1, bool? channel2, bool? channel3, bool? channel4, 
                                      DiagnosticStateStatus stateStatus)
        {
            CommandMessage1 message = CommandMessage1.Create();
            message.DiagnosticState = stateStatus;
            // Each channel is encoded as true → 1, false → 0 and null → 3, the two-bit value J1939
            // uses for not available. So (true, null, false, null) sends [1, 3, 0, 3].
            if (channel1.HasValue) message.DiagChannelsSelected[0] = (byte)(channel1.Value ? 1 : 0);
            else message.DiagChannelsSelected[0] = 3;
            if (channel2.HasValue) message.DiagChannelsSelected[1] = (byte)(channel2.Value ? 1 : 0);
            else message.DiagChannelsSelected[1] = 3;
            if (channel3.HasValue) message.DiagChannelsSelected[2] = (byte)(channel3.Value ? 1 : 0);
            else message.DiagChannelsSelected[2] = 3;
            if (channel4.HasValue) message.DiagChannelsSelected[3] = (byte)(channel4.Value ? 1 : 0);
            else message.DiagChannelsSelected[3] = 3;

            J1939.Send(
                PGN_COMMAND_1_PRIORITY_IND | DestAddress,
                message.ToBytes());
        }

        public void ActuateSpareChannel(bool? channel1, bool? channel2, bool? channel3, bool? channel4)
        {
            CommandMessage1 message = CommandMessage1.Create();
            // This uses the same true/false/null → 1/0/3 encoding as SelectDiagChannel, applied to
            // SpareChannelsActuated, and no diagnostic state is set.
            if (channel1.HasValue) message.SpareChannelsActuated[0] = (byte)(channel1.Value ? 1 : 0);
            else message.SpareChannelsActuated[0] = 3;
            if (channel2.HasValue) message.SpareChannelsActuated[1] = (byte)(channel2.Value ? 1 : 0);
            else message.SpareChannelsActuated[1] = 3;
            if (channel3.HasValue) message.SpareChannelsActuated[2] = (byte)(channel3.Value ? 1 : 0);
            else message.SpareChannelsActuated[2] = 3;
            if (channel4.HasValue) message.SpareChannelsActuated[3] = (byte)(channel4.Value ? 1 : 0);
            else message.SpareChannelsActuated[3] = 3;

            J1939.Send(
                PGN_COMMAND_1_PRIORITY_IND | DestAddress,
                message.ToBytes());
        }

        public void SendMessage(int pgn, ControllerMessage message)
        {
            // OR-ing the address into the PGN only targets the controller when the PGN's low byte
            // is zero, as with the PDU1 groups above.
            J1939.Send(
                pgn | DestAddress,
                message.ToBytes());
        }

        public Waitable<T> WaitMessage<T>() where T : J1939Message, new()
        {
            // This instance only supplies MessagePgn. The object filled with data is the "Result"
            // parameter handed to both callbacks.
            J1939Message message = new T();
            return J1939Utils.WaitResponse<T>(J1939,
                                              p =>
                                                  {
                                                      p.EnablePgn(message.MessagePgn);
                                                      // The wait lasts up to 1200 ms. A timeout marks the
                                                      // operation Timeout, and any other outcome ends in
                                                      // Done.
                                                      if (!p.Wait(1200))
                                                          p.SetState(J1939Utils.WaitParams.OpState.Timeout);
                                                      if (p.State != J1939Utils.WaitParams.OpState.Timeout)
                                                          p.SetState(J1939Utils.WaitParams.OpState.Done);
                                                  },
                                              (packet, p) =>
                                                  {
                                                      // Packets of the enabled PGN from other addresses
                                                      // are ignored, so another node broadcasting the same
                                                      // group cannot complete the wait.
                                                      if (packet.SourceAddress == DestAddress)
                                                      {
                                                          ((J1939Message)p.GetParam("Result")).InitFromData(packet.Data);
                                                          p.Set();
                                                      }
                                                  });
        }

        public Waitable<T> RequestMessage<T>() where T : J1939Message, new()
        {
            return J1939Utils.WaitResponse<T>(J1939,
                                              p =>
                                                  {
                                                      J1939Message message = (J1939Message) p.GetParam("Result");
                                                      // The PGN is enabled before the request goes out, so
                                                      // a reply arriving right after the request can pass
                                                      // the filter.
                                                      p.EnablePgn(message.MessagePgn);
                                                      // The request is sent without its own wait.
                                                      // Completion comes from the packet callback
                                                      // signalling p, or from the 1200 ms timeout.
                                                      J1939.Request(message.MessagePgn, true, DestAddress);
                                                      if (!p.Wait(1200))
                                                          p.SetState(J1939Utils.WaitParams.OpState.Timeout);
                                                      if (p.State != J1939Utils.WaitParams.OpState.Timeout)
                                                          p.SetState(J1939Utils.WaitParams.OpState.Done);
                                                  },
                                              (packet, p) =>
                                                  {
                                                      if (packet.SourceAddress == DestAddress)
                                                      {
                                                          J1939Message message = (J1939Message)p.GetParam("Result");
                                                          message.InitFromData(packet.Data);
                                                          p.Set();
                                                      }
                                                  });
        }

        private void Init()
        {
            Name = "Tire Pressure Controller";
            Position = ControllerPosition.Undefined;
            VehicleConfig = VehicleConfigType.NotAvailable;
            EcuConfiguration = null;

            // The static matrix is parsed only while it is null, so a failed parse is retried by
            // the next Init.
            if(LoadConfig == null)
                ReadConfigMatrix();

            // Code descriptions are loaded once and shared by every instance. Later instances skip
            // the parse.
            if (_codeDescriptionsInternal == null)
                _codeDescriptionsInternal = LoadCodeDescriptions(Resources.codes);
        }

        private int ValidatePressureTargetTerrainIndex(int[] pgns, int terrainIndex)
        {
            // The index is clamped into 0..Length-1. With four PGNs, 7 becomes 3 and -2 becomes 0,
            // and an empty array ends at 0.
            if (terrainIndex > pgns.Length - 1)
                terrainIndex = pgns.Length - 1;
            if (terrainIndex < 0)
                terrainIndex = 0;
            
            return terrainIndex;
        }

        private void OnConnected()
        {
            // Ready needs both the configuration message and a resolved layout. An ECU_ID of
            // NotAvailable therefore never reaches Ready, even with EcuConfiguration set.
            if (EcuConfiguration != null && VehicleConfig != VehicleConfigType.NotAvailable)
            {
                OnStateChanged(new ControllerStateChangedEventArgs(ControllerState.Ready));
            }
        }

        private void FinishConnect(StatusMessage_1 status1)
        {
            // ECU_ID values without a case leave VehicleConfig unchanged.
            switch (status1.ECU_ID)
            {
                case StatusMessage_1.ECU_IDTypes.Error:
                    VehicleConfig = VehicleConfigType.Error;
                    break;
                case StatusMessage_1.ECU_IDTypes.ID_4x4Ag:
                    VehicleConfig = VehicleConfigType.Ag4x4;
                    break;
                case StatusMessage_1.ECU_IDTypes.ID_4x4:
                    VehicleConfig = VehicleConfigType.Standard4x4;
                    break;
                case StatusMessage_1.ECU_IDTypes.ID_6x6F:
                    VehicleConfig = VehicleConfigType.Standard6x6F;
                    break;
                case StatusMessage_1.ECU_IDTypes.ID_6x6R:
                    VehicleConfig = VehicleConfigType.Standard6x6R;
                    break;
                case StatusMessage_1.ECU_IDTypes.ID_8x8F:
                    VehicleConfig = VehicleConfigType.Standard8x8F;
                    break;
                case StatusMessage_1.ECU_IDTypes.ID_8x8R:
                    VehicleConfig = VehicleConfigType.Standard8x8R;
                    break;
                case StatusMessage_1.ECU_IDTypes.NotAvailable:
                    VehicleConfig = VehicleConfigType.NotAvailable;
                    break;
            }
            SetPosition();
            // OnConnected runs only from this overload. If configuration arrives after status 1,
            // Ready waits for a later status 1 packet received while still Connecting.
            OnConnected();
        }

        private void FinishConnect(ConfigMessage_1 config1)
        {
            // This only stores the configuration and does not call OnConnected.
            EcuConfiguration = config1;
        }

        private void SetPosition()
        {
            // In 4x4 layouts only address 51 is positioned, as Front. In every other layout,
            // including Error and NotAvailable, 51 is Rear and 153 is Front. Unmatched addresses
            // keep the previous Position.
            if (VehicleConfig == VehicleConfigType.Standard4x4 || VehicleConfig == VehicleConfigType.Ag4x4)
            {
                if (DestAddress == ADDRESS_CTIS)
                {
                    Position = ControllerPosition.Front;
                    _positionDescription = "Front";
                }
            }
            else
            {
                if (DestAddress == ADDRESS_CTIS)
                {
                    Position = ControllerPosition.Rear;
                    _positionDescription = "Rear";
                }
                else if (DestAddress == ADDRESS_CTIS2)
                {
                    Position = ControllerPosition.Front;
                    _positionDescription = "Front";
                }
            }
        }
        
        private void J1939_PacketReceived(object sender, J1939PacketReceivedEventArgs e)
        {
            // Packets from other source addresses are dropped before the PGN switch, so each
            // instance reacts only to its own controller.
            if (e.Packet.SourceAddress != DestAddress)
                return;

            switch (e.Packet.PGN)
            {
                case PGN_STATUS_1:
                    // Status and configuration packets only complete the connection. Once the
                    // state leaves Connecting, these PGNs are ignored here.
                    if (State == ControllerState.Connecting)
                    {
                        StatusMessage_1 status1 =
                            StatusMessage_1.Create(e.Packet.Data);
                        FinishConnect(status1);
                    }
                    break;
                case PGN_CONFIGURATION_1:
                    if (State == ControllerState.Connecting)
                    {
                        ConfigMessage_1 config1 = 
                            ConfigMessage_1.Create(e.Packet.Data);
                        FinishConnect(config1);
                    }
                    break;
                default:
                    break;
            }
        }

        private static void ReadConfigMatrix()
        {
            try
            {
                // The embedded config is parsed into the shared matrix. On any exception the error
                // is logged and _loadConfigInternal keeps its previous value.
                _loadConfigInternal = new LoadConfiguration(System.Xml.Linq.XDocument.Parse(Resources.config));
            }
            catch (Exception ex)
            {
                Log.AppLog.ErrorException("Failed to read load/terrain configuration.", ex);
            }
        }

        private IDictionary<int, IDictionary<int, DtcInfo>> LoadCodeDescriptions(string xml)
        {
            IDictionary<int, IDictionary<int, DtcInfo>> result = new Dictionary<int, IDictionary<int, DtcInfo>>();
            var document = System.Xml.Linq.XDocument.Parse(xml);
            // The loop only examines children of top-level elements, and only those named "spn"
            // are read.
            foreach (var spn in document.Elements().Elements())
            {
                if (spn.Name == "spn")
                {
                    try
                    {
                        // A missing or non-numeric value attribute throws. The catch below then
                        // skips the rest of this SPN, while FMIs already added are kept.
                        int spnNumber = Convert.ToInt32(spn.Attribute("value").Value);

                        foreach (var fmi in spn.Elements("fmi"))
                        {
                            // Absent child elements leave empty strings rather than null in the
                            // DtcInfo.
                            string description = "";
                            string shortDescription = "";
                            string manualLink = "";

                            int fmiNumber = Convert.ToInt32(fmi.Attribute("value").Value);
                            var descriptionE = fmi.Elements("description").FirstOrDefault();
                            var shortDescriptionE = fmi.Elements("short_desc").FirstOrDefault();
                            var manualLinkE = fmi.Elements("manual_link").FirstOrDefault();
                            if (descriptionE != null)
                                description = descriptionE.Value;
                            if (shortDescriptionE != null)
                                shortDescription = shortDescriptionE.Value;
                            if (manualLinkE != null)
                                manualLink = manualLinkE.Value;
                            if (!result.ContainsKey(spnNumber))
                                result.Add(
                                    spnNumber, new Dictionary<int, DtcInfo>()
                                    );
                            // For a duplicate SPN/FMI pair, the first entry in document order wins
                            // and later ones are ignored.
                            if (!result[spnNumber].ContainsKey(fmiNumber))
                                result[spnNumber].Add(fmiNumber,
                                 new DtcInfo
                                 {
                                     Spn = spnNumber,
                                     Fmi = fmiNumber,
                                     Description = description,
                                     ShortDescription = shortDescription,
                                     ManualLink = manualLink
                                 }
                                );
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.AppLog.ErrorException("Failed to load descriptions for SPN: " + spn.Name, ex);
                    }
                }
            }

            return result;
        }

        private static void RegisterUnits()
        {
            // The same unit instance is registered under all three pressure names, so changing its
            // prefixes affects each of them.
            PressureUnit pressureUnit = new PressureUnit("", PressureUnit.PressureUnitType.Psi);
            // The Metric system gets the Kilo prefix added to this unit's output prefixes.
            pressureUnit.GetPrefixOut(UnitSystemType.Metric).Add(SeldelioApp.Instance.Units.GetUnitPrefix(Prefix.Kilo));
            _units.Add("SupplyPressure", pressureUnit);
            _units.Add("TargetPressure", pressureUnit);
            _units.Add("TirePressure", pressureUnit);

            VelocityUnit velocityUnit = new VelocityUnit("", VelocityUnit.VelocityUnitType.MilePerHour);
            velocityUnit.GetPrefixOut(UnitSystemType.Metric).Add(SeldelioApp.Instance.Units.GetUnitPrefix(Prefix.Kph));
            _units.Add("VehicleSpeed", velocityUnit);
        }

        /// <summary>
        /// These three fields are static and shared by every controller instance. Per-instance data
        /// lives in the properties and fields above.
        /// </summary>
        private static LoadConfiguration _loadConfigInternal;
        private static IDictionary<int, IDictionary<int, DtcInfo>> _codeDescriptionsInternal;
        private static readonly Dictionary<string, Unit.UnitSystem.Unit> _units = new Dictionary<string, Unit.UnitSystem.Unit>();
    }
}
