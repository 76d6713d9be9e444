/*
 * Names the byte codes of the SmartLink command set, its CAN filter and mask slots, and its serial
 * and ISO baud-rate choices. Each response code equals its request code plus 0x40, e.g. SendCAN
 * 0x21 gets SendCANResponse 0x61 and EcuPower 0x50 gets 0x90. The members after the responses are
 * aliases of request codes and add no new values.
 */
using PRIVIVAN.AlbeRix.Base;

namespace PRIVIVAN.AlbeRix.ComLinks.SmartLink {
    public enum SmartLinkCommand : byte {
        // Requests
        ReportVersion = 0x11,
        ReportId = 0x12,
        ReportInf = 0x13,

        BaudSerial = 0x1D,
        Protocol = 0x1E,
        Reboot = 0x1F,

        SendCAN = 0x21,
        ConfigCAN = 0x22,
        TraceOn = 0x23,
        TraceOff = 0x24,
        SetMask = 0x25,
        SetFilter = 0x26,
        SendCANX = 0x27,
        SoftFilter = 0x28,
        CANReply = 0x31,
        CANTrace = 0x32,
        NoReply = 0x33,
        FlowControl = 0x34,

        Disconnect = 0x35,
        Reconnect = 0x36,
        BadCommand = 0x37,
        DebugBin = 0x38,
        DebugText = 0x39,

        WakeUp = 0x3A,
        Busy = 0x3B,
        CommsLost = 0x3C,

        SendIso = 0x41,
        BaudIso = 0x42,
        TimeOutIso = 0x43,
        KeysIso = 0x44,

        SendMse = 0x48,
        KeysMse = 0x49,
        InfoMse = 0x4A,
        StateMse = 0x4B,

        EcuPower = 0x50,

        /// <summary>
        /// ConfigExtDevs, SetExtDevs and ClearExtDevs (0x51 to 0x53) share their values with
        /// ReportVersionResponse, ReportIdResponse and ReportInfResponse. A 0x51 byte therefore
        /// maps to two names, and ToString may print either of them. GetExtDevs (0x54) has no such
        /// twin.
        /// </summary>
        ConfigExtDevs = 0x51,
        SetExtDevs = 0x52,
        ClearExtDevs = 0x53,
        GetExtDevs = 0x54,

        // Responses
        ReportVersionResponse = 0x51,
        ReportIdResponse = 0x52,
        ReportInfResponse = 0x53,

        BaudSerialResponse = 0x5D,
        ProtocolResponse = 0x5E,
        RebootResponse = 0x5F,

        SendCANResponse = 0x61,
        ConfigCANResponse = 0x62,
        TraceOnResponse = 0x63,
        TraceOffResponse = 0x64,
        SetMaskResponse = 0x65,
        SetFilterResponse = 0x66,
        SendCANXResponse = 0x67,
        SoftFilterResponse = 0x68,
        CANReplyResponse = 0x71,
        CANTraceResponse = 0x72,
        NoReplyResponse = 0x73,
        FlowControlResponse = 0x74,

        DisconnectResponse = 0x75,
        ReconnectResponse = 0x76,
        BadCommandResponse = 0x77,
        DebugBinResponse = 0x78,
        DebugTextResponse = 0x79,

        WakeUpResponse = 0x7A,
        BusyResponse = 0x7B,
        CommsLostResponse = 0x7C,

        SendIsoResponse = 0x81,
        BaudIsoResponse = 0x82,
        TimeOutIsoResponse = 0x83,
        KeysIsoResponse = 0x84,

        SendMseResponse = 0x88,
        KeysMseResponse = 0x89,
        InfoMseResponse = 0x8A,
        StateMseResponse = 0x8B,

        EcuPowerResponse = 0x90,

        ConfigExtDevsResponse = 0x91,
        SetExtDevsResponse = 0x92,
        ClearExtDevsResponse = 0x93,
        GetExtDevsResponse = 0x94,

        // Names the link uses for the requests above
        SyncModes = Protocol,
        /// <summary>
        /// Each alias equals its target, e.g. GetStatus == ReportVersion == 0x11 and Reset ==
        /// Reboot == 0x1F, so a switch cannot list an alias and its target as separate cases.
        /// </summary>
        GetStatus = ReportVersion,
        GetIdentProperties = ReportId,
        SetSerialBaudRate = BaudSerial,
        Reset = Reboot,
        CANSend = SendCAN,
        CanRxMask = SetMask,
        CanRxFilter = SetFilter,
        SetIsoBaudRate = BaudIso
    }

    /// <summary>
    /// Implicit sequential values, 0 to 5 for filters and 0 to 1 for masks; they are not bit flags.
    /// </summary>
    public enum SmartLinkCANFilter {
        RXF0, RXF1, RXF2, RXF3, RXF4, RXF5
    }
    public enum SmartLinkCANFilterMask {
        RXM0, RXM1
    }

    /// <summary>
    ///	SerialBaudRate, we need to use supported baud rates (FTDI library limited)
    /// </summary>
    public enum SerialBaudRate {
        /// <summary>
        /// The member value is the serial rate itself, and AlbeRixValue attaches a separate number
        /// to each rate, so adding a rate needs both.
        /// </summary>
        [AlbeRixValue(240)]
        SerialBaud_4800 = 4800,
        [AlbeRixValue(10)]
        SerialBaud_115200 = 115200,
        [AlbeRixValue(2)]
        SerialBaud_576000 = 576000
    }

    public enum IsoBaudRate : byte {
        /// <summary>
        /// The underlying byte is a code from 0 to 3 that does not follow speed order: 9600 is 0x03
        /// and comes after 57600 at 0x02. The rate in bits per second is in AlbeRixValue.
        /// </summary>
        [AlbeRixValue(10400)]
        Baud_10400 = 0x00,
        [AlbeRixValue(38400)]
        Baud_38400 = 0x01,
        [AlbeRixValue(57600)]
        Baud_57600 = 0x02,
        [AlbeRixValue(9600)]
        Baud_9600 = 0x03,
    }
}
