/*
 * Holds the settings for one J2534 device connection: the library path used to connect, protocol,
 * connection flags and baud rate, the device's reported vendor, name and per-protocol channel
 * counts, and any extra registry values. J2534EndPoint discovery fills an instance by matching
 * registry value names, case-insensitively, against the names in the property attributes and
 * putting unmatched values into VendorSpecific. The static string converters turn text settings
 * into protocol, flag and baud values. Clone lets discovery copy a set of defaults for each device
 * found without the copies sharing one vendor dictionary.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using PRIVIVAN.AlbeRix.API.J2534;
using PRIVIVAN.AlbeRix.Base;
using PRIVIVAN.AlbeRix.Logging;

namespace PRIVIVAN.AlbeRix.EndPoints
{
    using J2534 = J2534API;

    /// <summary>
    /// J2534EndPoint.Connect casts its argument to this type and throws ArgumentException for any
    /// other IEndPointInfo.
    /// </summary>
    public class J2534EndPointInfo : IEndPointInfo, ICloneable
    {
        #region Option 1 - Endpoint Search Params

        /// <summary>
        /// Discovery overwrites this with FunctionLibrary, and Connect passes it to the J2534API
        /// constructor to choose the device library.
        /// </summary>
        [AlbeRixName("ConnectionString")]
        public string ConnectionString { get; set; }

        public Type EndPointType => typeof(J2534EndPoint);

        public bool HardwareHandlesTransport { get; set; }

#endregion

        /// <summary>
        /// Connect casts this to int for PassThruConnect, and sends use it as the protocol ID when
        /// the caller's arguments give none.
        /// </summary>
        [AlbeRixName("Protocol")]
        [AlbeRixValueConverter("ProtocolFromString")]
        public J2534.ProtocolId Protocol { get; set; }

        /// <summary>
        /// Used both as the PassThruConnect flags and as the default TxFlags for every sent message
        /// without link-specific TxFlags.
        /// </summary>
        [AlbeRixName("ConnectionFlags")]
        [AlbeRixValueConverter("ConnectionFlagsFromString")]
        public J2534.ConnectionFlags ConnectionFlags { get; set; }

        [AlbeRixName("BaudRate")]
        [AlbeRixValueConverter("BaudRateFromString")]
        public int BaudRate { get; set; }

        [AlbeRixName("Description")]
        public string Description { get; set; }

        [AlbeRixName("Vendor")]
        public string Vendor { get; set; }

        [AlbeRixName("Name")]
        public string Name { get; set; }

        [AlbeRixName("CAN")]
        public int NumChannels_CAN { get; set; }

        [AlbeRixName("ISO15765")]
        public int NumChannels_ISO15765 { get; set; }

        [AlbeRixName("J1850PWM")]
        public int NumChannels_J1850PWM { get; set; }

        [AlbeRixName("J1850VPW")]
        public int NumChannels_J1850VPW { get; set; }

        [AlbeRixName("ISO9141")]
        public int NumChannels_ISO9141 { get; set; }

        [AlbeRixName("ISO14230")]
        public int NumChannels_ISO14230 { get; set; }

        [AlbeRixName("SCI_A_ENGINE")]
        public int NumChannels_SCI_A_ENGINE { get; set; }

        [AlbeRixName("SCI_A_TRANS")]
        public int NumChannels_SCI_A_TRANS { get; set; }

        [AlbeRixName("SCI_B_ENGINE")]
        public int NumChannels_SCI_B_ENGINE { get; set; }

        [AlbeRixName("SCI_B_TRANS")]
        public int NumChannels_SCI_B_TRANS { get; set; }

        [AlbeRixName("ConfigApplication")]
        public string ConfigApplication { get; set; }

        [AlbeRixName("FunctionLibrary")]
        public string FunctionLibrary { get; set; }

        /// <summary>
        /// Get-only; discovery adds entries through this getter, keeping the first value for a name
        /// and logging later duplicates.
        /// </summary>
        [AlbeRixName("VendorSpecific")]
        public IDictionary<string, object> VendorSpecific { get { return _vendorSpecific; } }

        private IDictionary<string, object> _vendorSpecific;

        /// <summary>
        /// Counts start at zero and the vendor dictionary starts empty, so a device whose registry
        /// key lacks a protocol's value reports zero channels for it.
        /// </summary>
        public J2534EndPointInfo()
        {
            _vendorSpecific = new Dictionary<string, object>();
            NumChannels_CAN = 0;
            NumChannels_ISO14230 = 0;
            NumChannels_ISO15765 = 0;
            NumChannels_ISO9141 = 0;
            NumChannels_J1850PWM = 0;
            NumChannels_J1850VPW = 0;
            NumChannels_SCI_A_ENGINE = 0;
            NumChannels_SCI_A_TRANS = 0;
            NumChannels_SCI_B_ENGINE = 0;
            NumChannels_SCI_B_TRANS = 0;
        }

        /// <summary>
        /// Shallow copy derived from memberwise clone... but clone the vendor specific data back ourselves.
        /// </summary>
        /// <returns></returns>
        public object Clone()
        {
            // MemberwiseClone copies the dictionary reference, so it is replaced below; without
            // that, vendor values added for one discovered device would appear in the defaults and
            // every other device.
            J2534EndPointInfo rVal = (J2534EndPointInfo)this.MemberwiseClone();

            rVal._vendorSpecific = new Dictionary<string, object>();

            foreach(KeyValuePair<string, object> kvp in this.VendorSpecific)
            {
                // Only the dictionary is new; the object values it holds are the same instances as
                // in the source.
                rVal._vendorSpecific.Add(kvp.Key, kvp.Value);
            }

            return rVal;
        }

        public static J2534.ConnectionFlags ConnectionFlagsFromString(string flags)
        {
            J2534.ConnectionFlags rVal = J2534.ConnectionFlags.NONE;

            // Tokens must match flag names exactly, case and spacing included;
            // "CAN_29BIT_ID|CAN_ID_BOTH" ORs both bits, while "CAN_29BIT_ID | CAN_ID_BOTH" gives
            // two unknown tokens, two warnings and NONE.
            foreach (string oneFlag in flags.Split('|'))
            {
                switch (oneFlag)
                {
                    case nameof(J2534.ConnectionFlags.CAN_29BIT_ID):
                        rVal |= J2534.ConnectionFlags.CAN_29BIT_ID;
                        break;

                    case nameof(J2534.ConnectionFlags.ISO9141_NO_CHECKSUM):
                        rVal |= J2534.ConnectionFlags.ISO9141_NO_CHECKSUM;
                        break;

                    case nameof(J2534.ConnectionFlags.CAN_ID_BOTH):
                        rVal |= J2534.ConnectionFlags.CAN_ID_BOTH;
                        break;

                    case nameof(J2534.ConnectionFlags.ISO9141_K_LINE_ONLY):
                        rVal |= J2534.ConnectionFlags.ISO9141_K_LINE_ONLY;
                        break;

                    default:
                        Log.AppLog.Warn($"Ignoring unknown J2534 connection flag \"{oneFlag}\" specified in flag string: {flags}.");
                        break;
                }
            }

            return rVal;
        }

        public static J2534.ProtocolId ProtocolFromString(string protocolString)
        {
            // Comparison is exact and case-sensitive, so "can" is rejected even though the
            // registry name lookup ignores case.
            if (protocolString == nameof(J2534.ProtocolId.CAN))
            {
                return J2534.ProtocolId.CAN;
            }
            else if (protocolString == nameof(J2534.ProtocolId.ISO14230))
            {
                return J2534.ProtocolId.ISO14230;
            }
            else if (protocolString == nameof(J2534.ProtocolId.ISO15765))
            {
                return J2534.ProtocolId.ISO15765;
            }
            else if (protocolString == nameof(J2534.ProtocolId.ISO9141))
            {
                return J2534.ProtocolId.ISO9141;
            }
            else if (protocolString == nameof(J2534.ProtocolId.J1850PWM))
            {
                return J2534.ProtocolId.J1850PWM;
            }
            else if (protocolString == nameof(J2534.ProtocolId.J1850VPW))
            {
                return J2534.ProtocolId.J1850VPW;
            }
            else if (protocolString == nameof(J2534.ProtocolId.SCI_A_ENGINE))
            {
                return J2534.ProtocolId.SCI_A_ENGINE;
            }
            else if (protocolString == nameof(J2534.ProtocolId.SCI_A_TRANS))
            {
                return J2534.ProtocolId.SCI_A_TRANS;
            }
            else if (protocolString == nameof(J2534.ProtocolId.SCI_B_ENGINE))
            {
                return J2534.ProtocolId.SCI_B_ENGINE;
            }
            else if (protocolString == nameof(J2534.ProtocolId.SCI_B_TRANS))
            {
                return J2534.ProtocolId.SCI_B_TRANS;
            }
            else
            {
                // Unlike unknown connection flags, which are skipped, an unknown protocol stops
                // the conversion with an exception.
                throw new ArgumentException($"Request to convert unknown J2534 protocol string {protocolString}.");
            }
        }

        public static int BaudRateFromString(string baudString)
        {
            // "500000" gives 500000; null gives 0, non-numeric text throws FormatException and
            // values outside the int range throw OverflowException.
            return Convert.ToInt32(baudString);
        }

        public override string ToString()
        {
            // Protocol, flags and baud rate are left out, so two infos for one device with
            // different settings print the same text.
            return $"[{GetType()}] - \n\tConnection String:{ConnectionString}\n\tDescription:{Description}\n\tVendor:{Vendor}\n\tName:{Name} ";
        }
    }
}
