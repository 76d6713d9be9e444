using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using PRIVIVAN.AlbeRix.ComEngine.J1939;
using PRIVIVAN.AlbeRix.ComEngine.J1939.Messages;
using PRIVIVAN.AlbeRix.ComEngine.J1939.Services;
using PRIVIVAN.AlbeRix.Controllers;
using PRIVIVAN.AlbeRix.Controllers.DataRequester;
using PRIVIVAN.AlbeRix.Logging;
using PRIVIVAN.AlbeRix.Service.EcuId;
using PRIVIVAN.SeldeNo.Controllers.Bus.Services;
using PRIVIVAN.AlbeRix.Service.TroubleCode;
using PRIVIVAN.AlbeRix;
using PRIVIVAN.AlbeRix.Application;
using PRIVIVAN.SeldeNo.Controllers.Bus.Messages;
using PRIVIVAN.AlbeRix.Base;
using PRIVIVAN.SeldeNo.Properties;
using static PRIVIVAN.SeldeNo.Unit.UnitSystem;

namespace PRIVIVAN.SeldeNo.Controllers.Bus
{
    /// <summary>
    /// Bus controller class.  Handles gateway functions that
    /// don't require module addressing.
    /// </summary>
    public class BusController : SeldelioController
    {
        #region "Enums"

        /// <summary>
        /// Vehicle axle configuration type.
        /// </summary>
        public enum VehicleConfigType
        {
            /// <summary>
            /// Two-axle (front and rear) systems.
            /// </summary>
            TwoAxle = 0,

            /// <summary>
            /// Three-axle (front, center and rear) systems.
            /// </summary>
            ThreeAxle = 1
        }

        /// <summary>
        /// Controller position types.
        /// </summary>
        public enum ControllerPosition
        {
            /// <summary>
            /// Undefined position.
            /// </summary>
            Undefined = int.MaxValue,

            /// <summary>
            /// Front position.
            /// </summary>
            Front = 0x0,

            /// <summary>
            /// Center position.
            /// </summary>
            Center = 0x1,

            /// <summary>
            /// Rear position.
            /// </summary>
            Rear = 0x2
        }

        #endregion // Enums

        #region "Fields"
        private const int DEFAULT_TIMEOUT = 2000;
        private static IDictionary<int, IDictionary<int, DtcInfo>> _codeDescriptionsInternal;
        private string _positionDescription = "";
        #endregion // Fields


        #region "Properties"

        /// <summary>
        /// J1939 addresses to use for suspension controllers.
        /// </summary>
        public static readonly byte[] Addresses = new byte[] { 0x2f, 0x16, 0x15 };

        /// <summary>
        /// Controller position.
        /// </summary>
        public ControllerPosition Position { get; private set; }

        /// <summary>
        /// Axle configuration.
        /// </summary>
        public VehicleConfigType VehicleConfig { get; private set; }

        /// <summary>
        /// Position description.
        /// </summary>
        public string PositionDescription
        {
            get { return _positionDescription; }
        }

        /// <summary>
        /// Controller description.
        /// </summary>
        public override string Description
        {
            get { return Name + " - " + _positionDescription; }
        }

        /// <summary>
        /// Data requester.
        /// </summary>
        public override IDataRequester Requester
        {
            get
            {
                if (_dataRequester == null)
                {
                    _dataRequester = new DataRequester(EcuDescriptor.Descriptor.Id, Engine);
                    _dataRequester.AddDataVar("{SA}", "0x" + DestAddress.ToString("X2"));
                }

                return _dataRequester;
            }
        }

        /// <summary>
        /// Controller help manual file name.
        /// </summary>
        public static string HelpManualFileName
        {
            get
            {
                return "1602PDNTG01 Seldelio Smart Suspension Troubleshooting Guide rev5.10_ND.pdf";
            }
        }

        #endregion // Properties

        /// <summary>
        /// Creates an instance of the BusController class.
        /// </summary>
        /// <param name="engine">Instance of the <see cref="J1939Engine" />.</param>
        /// <param name="destAddress">Destination SA.</param>
        /// <param name="sourceAddress">Source SA.</param>
        public BusController(J1939Engine engine, byte destAddress, byte sourceAddress)
            : base(engine, destAddress, sourceAddress)
        {
            Init();
        }

        /// <summary>
        /// Creates an instance of the BusController class.
        /// </summary>
        /// <param name="engine">Instance of the <see cref="J1939Engine" />.</param>
        public BusController(J1939Engine engine)
            : base(engine)
        {
            Init();
        }

        /// <summary>
        /// Registers the units shared by all bus controllers.
        /// </summary>
        static BusController()
        {
            RegisterUnits();
        }

        /// <summary>
        /// Initializes the controller state and loads the code descriptions once.
        /// </summary>
        private void Init()
        {
            Position = ControllerPosition.Undefined;
            Name = "Suspension Controller";
            VehicleConfig = VehicleConfigType.TwoAxle;

            if (_codeDescriptionsInternal == null)
            {
                _codeDescriptionsInternal = LoadCodeDescriptions(Resources.BusCodes);
            }
        }

        /// <summary>
        /// Connects to the controller.
        /// </summary>
        public override void Connect()
        {
            base.Connect();

            VehicleConfig = VehicleConfigType.TwoAxle;

            J1939.PacketReceived += J1939_PacketReceived;

            SetPosition();

            OnConnected();
        }

        // file data item keys
        private static string DATA_ITEM_KEY_FRONT = "BUS_FRONT";
        private static string DATA_ITEM_KEY_CENTER = "BUS_CENTER";
        private static string DATA_ITEM_KEY_REAR = "BUS_REAR";

        private void SetPosition()
        {
            if (DataItemKeys.ContainsKey(DATA_ITEM_KEY_FRONT))
            {
                DataItemKeys.Remove(DATA_ITEM_KEY_FRONT);
            }
            if (DataItemKeys.ContainsKey(DATA_ITEM_KEY_CENTER))
            {
                DataItemKeys.Remove(DATA_ITEM_KEY_CENTER);
            }
            if (DataItemKeys.ContainsKey(DATA_ITEM_KEY_REAR))
            {
                DataItemKeys.Remove(DATA_ITEM_KEY_REAR);
            }

            if (DestAddress == Addresses[0])
            {
                Position = ControllerPosition.Front;
                _positionDescription = "Front";
                DataItemKeys.Add(DATA_ITEM_KEY_FRONT, DATA_ITEM_KEY_FRONT);
            }
            else if (DestAddress == Addresses[1])
            {
                Position = ControllerPosition.Center;
                _positionDescription = "Center";
                DataItemKeys.Add(DATA_ITEM_KEY_CENTER, DATA_ITEM_KEY_CENTER);
            }
            else if (DestAddress == Addresses[2])
            {
                Position = ControllerPosition.Rear;
                _positionDescription = "Rear";
                DataItemKeys.Add(DATA_ITEM_KEY_REAR, DATA_ITEM_KEY_REAR);
            }

        }

        /// <summary>
        /// Disconnects from the controller.
        /// </summary>
        public override void Disconnect()
        {
            if (_dataRequester != null)
            {
                _dataRequester.Dispose();
                _dataRequester = null;
            }

            base.Disconnect();
            J1939.PacketReceived -= J1939_PacketReceived;
            OnStateChanged(new ControllerStateChangedEventArgs(ControllerState.Disconnected));
        }

        private static Dictionary<string, Unit.UnitSystem.Unit> _units = new Dictionary<string, Unit.UnitSystem.Unit>();
        private DataRequester _dataRequester;

        /// <summary>
        /// Registers bus services.
        /// </summary>
        public override void RegisterServices()
        {

            App.Instance.ServiceManager.RegisterService<IEcuIdService, Services.EcuIdService>(GetType());
            App.Instance.ServiceManager.RegisterService<ITroubleCodeService, BusTroubleCodeService>(GetType());
        }

        /// <summary>
        /// Registers bus services during registration.
        /// </summary>
        public static void RegisterBusServices()
        {
            App.Instance.ServiceManager.RegisterService<IEcuIdService, Services.EcuIdService>(typeof(BusController));
            App.Instance.ServiceManager.RegisterService<ITroubleCodeService, BusTroubleCodeService>(typeof(BusController));
        }

        /// <summary>
        /// Gets the bus controller for the specified J1939 SA.
        /// </summary>
        /// <param name="address"></param>
        /// <returns></returns>
        public static BusController Get(int address)
        {
            return SeldelioApp.Instance.AvailableControllers.Where(controller => ((controller as BusController) != null) && ((controller as BusController).DestAddress == address)).FirstOrDefault() as BusController;
        }

        /// <summary>
        /// Gets the bus controller for the specified position enum.
        /// </summary>
        /// <param name="position"></param>
        /// <returns></returns>
        public static BusController Get(ControllerPosition position)
        {
            return SeldelioApp.Instance.AvailableControllers.Where(controller => ((controller as BusController) != null) && ((controller as BusController).Position == position)).FirstOrDefault() as BusController;
        }

        /// <summary>
        /// Gets the ECU Id of the bus.
        /// </summary>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public PGNFDC5_EcuId GetEcuId(int timeout = DEFAULT_TIMEOUT)
        {
            var response = J1939.Request(PgnLong.EcuIdentification, true, DestAddress, timeout, 6);

            if (response.PGN == (int)PgnLong.EcuIdentification)
                return PGNFDC5_EcuId.Parse(response.Data);

            throw new AlbeRixException(string.Format("Failed to get ecu id message. Got {0}", response));
        }

        /// <summary>
        /// Gets the component id of the bus.
        /// </summary>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public PGNFEEB_ComponentId GetComponentId(int timeout = DEFAULT_TIMEOUT)
        {
            var response = J1939.Request(PgnLong.ComponentIdentification, true, DestAddress, timeout, 6);

            if (response.PGN == (int)PgnLong.ComponentIdentification)
                return PGNFEEB_ComponentId.Parse(response.Data);

            throw new AlbeRixException(string.Format("Failed to get component id message. Got {0}", response));
        }

        /// <summary>
        /// Gets the software id of the bus.
        /// </summary>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public PGNFEDA_SoftwareId GetSoftwareId(int timeout = DEFAULT_TIMEOUT)
        {
            var response = J1939.Request(PgnLong.SoftwareIdentification, true, DestAddress, timeout, 6);

            if (response.PGN == (int)PgnLong.SoftwareIdentification)
                return PGNFEDA_SoftwareId.Parse(response.Data);

            throw new AlbeRixException(string.Format("Failed to get software id message. Got {0}", response));
        }

        /// <summary>
        /// Requests configuration target height levels.
        /// </summary>
        public void RequestCfgTargetHeightLevels()
        {
            Request(SSCfgHTargMessage.PGN);
        }

        /// <summary>
        /// Requests status message (status 1).
        /// </summary>
        public void RequestStatusMessage()
        {
            J1939.Request((PgnLong)StatusMessage.PGN, true, DestAddress, 0, 6);
        }

        /// <summary>
        /// Requests configuration target height.
        /// </summary>
        public void RequestTargetHeightConfig()
        {
            J1939.Request((PgnLong)TargetHeightConfigMessage.PGN, true, DestAddress, 0, 6);
        }

        /// <summary>
        /// Requests target height levels.
        /// </summary>
        public void RequestTargetHeightLevels()
        {
            J1939.Request((PgnLong)TargetHeightLevelsMessage.PGN, true, DestAddress, 0, 6);
        }

        /// <summary>
        /// Requests air suspension control 3.
        /// </summary>
        public void RequestAirSuspCtrl3()
        {
            if(Position == ControllerPosition.Center)
            {
                J1939.Request((PgnLong)AirSuspensionControl3Message.PGN_Center, true, DestAddress, 0, 6);
                return;
            }

            J1939.Request((PgnLong)AirSuspensionControl3Message.PGN_Standard, true, DestAddress, 0, 6);
        }

        /// <summary>
        /// Requests air suspension control 4.
        /// </summary>
        public void RequestAirSuspCtrl4()
        {
            if (Position == ControllerPosition.Center)
            {
                J1939.Request((PgnLong)AirSuspensionControl4Message.PGN_Center, true, DestAddress, 0, 6);
                return;
            }

            J1939.Request((PgnLong)AirSuspensionControl4Message.PGN_Standard, true, DestAddress, 0, 6);
        }

        /// <summary>
        /// Updates configuration target heights.
        /// </summary>
        /// <param name="kneelTargetHeight">Kneel target height.</param>
        /// <param name="lowRideTargetHeight">Low target height.</param>
        /// <param name="normalRideTargetHeight">Normal target height.</param>
        /// <param name="highRideTargetHeight">High target height.</param>
        /// <param name="customerTargetHeight">Customer target height.</param>
        /// <param name="velocityRateLimit">Velocity rate limit.</param>
        public void UpdateConfigTargets(float kneelTargetHeight, float lowRideTargetHeight, float normalRideTargetHeight, float highRideTargetHeight,
                                        float customerTargetHeight, float velocityRateLimit)
        {
            var packet = SSCfgHTargMessage.Create(SourceAddress, DestAddress,
                        kneelTargetHeight, lowRideTargetHeight, normalRideTargetHeight,
                        highRideTargetHeight, customerTargetHeight, velocityRateLimit);

            J1939.Send(packet);
        }

        /// <summary>
        /// Called when connected to the module.
        /// </summary>
        private void OnConnected()
        {
            OnStateChanged(new ControllerStateChangedEventArgs(ControllerState.Connected));
        }

        /// <summary>
        /// Callback for received J1939 packets.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void J1939_PacketReceived(object sender, J1939PacketReceivedEventArgs e)
        {
            if (e.Packet.SourceAddress == Addresses[1])
            {
                // this tells us we're a three axle vehicle config
                if (VehicleConfig != VehicleConfigType.ThreeAxle)
                    VehicleConfig = VehicleConfigType.ThreeAxle;
            }

            if (e.Packet.SourceAddress != DestAddress && e.Packet.SourceAddress != 0xff)
                return;
        }

        /// <summary>
        /// Gets the description of the SPN/FMI pair.
        /// </summary>
        /// <param name="spn"></param>
        /// <param name="fmi"></param>
        /// <returns></returns>
        public override DtcInfo GetCodeDescription(int spn, int fmi)
        {
            if (_codeDescriptionsInternal.ContainsKey(spn))
            {
                if (_codeDescriptionsInternal[spn].ContainsKey(fmi))
                {
                    return _codeDescriptionsInternal[spn][fmi];
                }
            }

            return new DtcInfo { Spn = spn, Fmi = fmi, Description = string.Format("No description available. (SPN={0}/FMI={1})", spn.ToString(), fmi.ToString()), ShortDescription = string.Format("No description available. (SPN={0}/FMI={1})", spn.ToString(), fmi.ToString()) };
        }

        /// <summary>
        /// Gets the Unit of the given name.
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public static Unit.UnitSystem.Unit GetUnit(string name)
        {
            if (_units.ContainsKey(name))
            {
                return _units[name];
            }

            return null;
        }

        /// <summary>
        /// Loads code description data from the passed XML text.
        /// </summary>
        /// <param name="xml"></param>
        /// <returns></returns>
        private IDictionary<int, IDictionary<int, DtcInfo>> LoadCodeDescriptions(string xml)
        {
            var codes = new Dictionary<int, IDictionary<int, DtcInfo>>();

            var xdoc = XDocument.Parse(xml);

            foreach (var spnXmlElement in xdoc.Elements().Elements())
            {
                if (spnXmlElement.Name != "spn") continue;

                try
                {
                    var spn = Convert.ToInt32(spnXmlElement.Attribute("value").Value);

                    foreach (var fmiXmlElement in spnXmlElement.Elements("fmi"))
                    {
                        string description = "";
                        string shortDescription = "";
                        string manualLink = "";
                        var fmi = Convert.ToInt32(fmiXmlElement.Attribute("value").Value);
                        var descElement = fmiXmlElement.Elements("description").FirstOrDefault();
                        var shortDescElement = fmiXmlElement.Elements("short_desc").FirstOrDefault();
                        var manualLinkElem = fmiXmlElement.Elements("manual_link").FirstOrDefault();

                        if (descElement != null)
                            description = descElement.Value;

                        if (shortDescElement != null)
                            shortDescription = shortDescElement.Value;

                        if (manualLinkElem != null)
                            manualLink = manualLinkElem.Value;

                        if (!codes.ContainsKey(spn))
                            codes.Add(spn, new Dictionary<int, DtcInfo>());

                        if (!codes[spn].ContainsKey(fmi))
                        {
                            codes[spn].Add(fmi, new DtcInfo
                            {
                                Spn = spn,
                                Fmi = fmi,
                                Description = description,
                                ShortDescription = shortDescription,
                                ManualLink = manualLink
                            });
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.AppLog.ErrorException("Failed to load descriptions for SPN: " + spnXmlElement.Name, e);
                }
            }

            return codes;
        }

        /// <summary>
        /// Registers units for the BusController. This conversion list should not change unless the protocol changes.
        /// </summary>
        private static void RegisterUnits()
        {
            PressureUnit systemPressureUnit = new PressureUnit("", PressureUnit.PressureUnitType.Pascal);
            systemPressureUnit.UnitPrefixIn = SeldelioApp.Instance.Units.GetUnitPrefix(Prefix.Kilo);
            systemPressureUnit.GetPrefixOut(UnitSystemType.Metric).Add(SeldelioApp.Instance.Units.GetUnitPrefix(Prefix.Kilo));
            _units.Add("AirPressure", systemPressureUnit);

            VelocityUnit vehicleSpeedUnit = new VelocityUnit("", VelocityUnit.VelocityUnitType.MilePerHour);
            vehicleSpeedUnit.GetPrefixOut(UnitSystemType.Metric).Add(SeldelioApp.Instance.Units.GetUnitPrefix(Prefix.Kph));
            _units.Add("VehicleSpeed", vehicleSpeedUnit);

            PressureUnit supplyPressureUnit = new PressureUnit("", PressureUnit.PressureUnitType.Psi);
            supplyPressureUnit.GetPrefixOut(UnitSystemType.Metric).Add(SeldelioApp.Instance.Units.GetUnitPrefix(Prefix.Kilo));
            _units.Add("SupplyPressure", supplyPressureUnit);

            LengthUnit heightUnit = new LengthUnit("", LengthUnit.LengthUnitType.Meter);
            heightUnit.UnitPrefixIn = SeldelioApp.Instance.Units.GetUnitPrefix(Prefix.Milli);
            heightUnit.GetPrefixOut(UnitSystemType.Metric).Add(SeldelioApp.Instance.Units.GetUnitPrefix(Prefix.Milli));
            _units.Add("Height", heightUnit);
            _units.Add("TargetHeight", heightUnit);
            _units.Add("BumpHeight", heightUnit);

            VelocityUnit heightVelocityUnit = new VelocityUnit("", VelocityUnit.VelocityUnitType.MeterPerHour);
            heightVelocityUnit.ToUnit = VelocityUnit.VelocityUnitType.InchPerSecond;
            heightVelocityUnit.UnitPrefixIn = SeldelioApp.Instance.Units.GetUnitPrefix(Prefix.Milli);
            heightVelocityUnit.GetPrefixOut(UnitSystemType.Metric).Add(SeldelioApp.Instance.Units.GetUnitPrefix(Prefix.Seconds));
            _units.Add("VelocityRateLimit", heightVelocityUnit);
        }
    }
}
