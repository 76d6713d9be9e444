/*
 * Wraps a J2534 pass-thru driver DLL for managed callers. The constructor only passes the DLL file
 * name to APIBase. Each public entry-point property calls Load() and then returns a delegate
 * field, and those fields are assigned only in LoadFunctions, which resolves nine exports by name.
 * PASSTHRU_MSG and its two partial counterparts copy the native message layout so messages can
 * cross the interop boundary. The enums and constants name the protocol, flag, filter and status
 * values the delegates take and return. TranslateErrorCode maps a status to text from a fixed
 * table, while GetLastError asks the driver for its own description.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using PRIVIVAN.AlbeRix.Base;

namespace PRIVIVAN.AlbeRix.API.J2534
{
    /// <summary>
    /// Every delegate below returns a plain int status; compare it with STATUS_NOERROR and the ERR_
    /// constants, or pass it to TranslateErrorCode for text.
    /// </summary>
    public class J2534API : APIBase
    {
        #region struct
        /// <summary>
        /// Value type with a 24-byte header of six uints followed directly by a 4128-byte inline
        /// buffer, 4152 bytes in all under the default sequential layout. The buffer is fixed
        /// rather than an array, so the struct holds no references and can be passed by ref to
        /// native code, as delPassThruStartMsgFilter does.
        /// </summary>
        public unsafe struct PASSTHRU_MSG
        {
            public uint ProtocolID;
            public uint RxStatus;
            public uint TxFlags;
            public uint Timestamp;
            public uint DataSize;        /* Number of bytes of ExtraDataPtr + Data[]    */
            public uint ExtraDataIndex;  /* Start of ExtraDataPtr (if any) in Data      */

            /// <summary>
            /// Inline storage, not a managed array, so indexing it needs an unsafe context; how
            /// many bytes are in use is given by DataSize.
            /// </summary>
            public fixed byte Data[4128];

            /// <summary>
            /// Prints ProtocolID, RxStatus, TxFlags and DataSize in decimal and the first four
            /// buffer bytes in hex; Timestamp and ExtraDataIndex are left out. Four bytes are read
            /// whatever DataSize says, so a message with DataSize = 2 still shows Data[2] and
            /// Data[3].
            /// </summary>
            public override unsafe string ToString()
            {
                // Pins the buffer so p stays valid while it is read; *p is the same byte as p[0],
                // and bytes 07 E0 00 01 print as 0x07,0xE0,0x00,0x01.
                fixed (byte* p = Data)
                return " { ProtocolID = " + ProtocolID.ToString() + ", RxStatus = " + RxStatus.ToString() + ", TxFlags = " + TxFlags.ToString() + ", DataSize = " + DataSize.ToString() + ", Data(first 4 bytes) = 0x" + (*p).ToString("X2") + ",0x" + p[1].ToString("X2") + ",0x" + p[2].ToString("X2") + ",0x" + p[3].ToString("X2") + "  }";
            }
        };

        // Counterpart of PASSTHRU_MSG without the Data array, so the header fields can be handled
        // independently of the currently available length of the PASSTHRU_MSG.DATA array.
        internal struct PASSTHRU_MSG_NoData
        {
            public uint ProtocolID;
            public uint RxStatus;
            public uint TxFlags;
            public uint Timestamp;
            public uint DataSize; /* Number of bytes of ExtraDataPtr + Data[]    */
            public uint ExtraDataIndex; /* Start of ExtraDataPtr (if any) in Data      */
            // We don't need DATA here

            // Cast from PASSTHRU_MSG copying only the header fields
            public static explicit operator PASSTHRU_MSG_NoData(PASSTHRU_MSG v)
            {
                // v is taken by value, so the whole 4152-byte source is copied in before the six
                // header fields are copied out by name; the result is 24 bytes and needs no unsafe
                // context.
                return new PASSTHRU_MSG_NoData() {
                    ProtocolID = v.ProtocolID,
                    RxStatus = v.RxStatus,
                    TxFlags = v.TxFlags,
                    Timestamp = v.Timestamp,
                    DataSize = v.DataSize,
                    ExtraDataIndex = v.ExtraDataIndex,
                };
            }
        };

        // a shadow to PASSTHRU_MSG_NoData holding only the data portion of the message
        internal unsafe struct PASSTHRU_MSG_OnlyData
        {
            /// <summary>
            /// Same 4128-byte length as PASSTHRU_MSG.Data, so a 24-byte PASSTHRU_MSG_NoData
            /// followed by this struct adds up to the 4152-byte PASSTHRU_MSG layout.
            /// </summary>
            public fixed byte Data[4128];
        };
        #endregion

        #region enum

        /// <summary>
        /// Bits combine with |, e.g. TX_INDICATION | CAN_29BIT_ID = 0x08 | 0x100 = 0x108.
        /// PASSTHRU_MSG.RxStatus is a uint and this enum is int-based, so testing a bit with &amp;
        /// needs a cast.
        /// </summary>
        [Flags]
        public enum RxStatusBit : int
        {
            // Bit value
            TX_MSG_TYPE          = 0x01,   // Ignored by SmartLinkJ
            START_OF_MESSAGE     = 0x02,   // Sucessfully transmitted off the vehicle network -- Ignored by SmartLinkJ
            RX_BREAK             = 0x04,   // Ignored by SmartLinkJ
            TX_INDICATION        = 0x08,   // Verfiies message was sent off the vehicle network
            ISO15765_PADDING_ERROR = 0x10, // Ignored by SmartLinkJ
            // 0x20, 0x40 -- RESERVED.  DON'T USE
            ISO15765_ADDR_TYPE   = 0x80,   // Ignored by SmartLinkJ
            CAN_29BIT_ID         = 0x100,
        }

        /// <summary>
        /// Combined into PASSTHRU_MSG.TxFlags, e.g. ISO15765_FRAME_PAD | CAN_29BIT_ID = 0x40 |
        /// 0x100 = 0x140. The two SCI bits sit far above the rest, at 0x00400000 and 0x00800000.
        /// </summary>
        [Flags]
        public enum TxFlagsBit : int
        {
            None = 0,
            // 0x01..0x20 -- RESERVED.  DON'T USE
            ISO15765_FRAME_PAD = 0x40,
            ISO15765_ADDR_TYPE = 0x80,        // Receive/transmit byte follows ID bytes in message
            CAN_29BIT_ID      = 0x100,
            WAIT_P3_MIN_ONLY  = 0x200,        // Ignore h/w tool response timing gap delay and send as soon as ECU silence time allows
            // 0x400..0x8000 -- RESERVED.  DON'T USE
            SCI_MODE          = 0x00400000,// Used with protocol SCI_A_ENGINE and SCI_B_ENGINE (prototype vehicles)
            SCI_TX_VOLTAGE    = 0x00800000,// Used with protocol SCI_A_ENGINE and SCI_B_ENGINE (prototype vehicles) -- Ignored by SmartLinkJ
        }

        // Valid USB connection flags
        // don't change, they both mean the same thing in no filter mode while CAN_ID_BOTH is arguably more clear
        [Flags]
        public enum ConnectionFlags : int
        {
            /// <summary>
            /// Passed in the int flags argument of delPassThruConnect after a cast, e.g.
            /// (int)(CAN_29BIT_ID | CAN_ID_BOTH) = 0x900.
            /// </summary>
            NONE = 0,
            /// <summary>
            /// 0x100 is the same bit value that RxStatusBit and TxFlagsBit use for CAN_29BIT_ID.
            /// </summary>
            CAN_29BIT_ID = 0x100,
            ISO9141_NO_CHECKSUM = 0x200, // for CAN and ProtocolID 15765 as well
            CAN_ID_BOTH = 0x800,         // 0x00000800, Default to all message mode. Use PassThruStartMsgFilter to change.],
            ISO9141_K_LINE_ONLY = 0x1000,   // 0x00001000 -- Limits K-Line initialization to K-Line only
        }

        /// <summary>
        /// Values start at 1, so default(FilterType) is 0 and matches no member;
        /// delPassThruStartMsgFilter takes the value as uint.
        /// </summary>
        public enum FilterType : int
        {
            PASS_FILTER = 1,
            BLOCK_FILTER = 2,
            FLOW_CONTROL_FILTER = 3
        }

        /// <summary>
        /// Numbered 1 to 10, with no member for 0. delPassThruConnect takes the value as int, while
        /// PASSTHRU_MSG.ProtocolID stores it as uint, so each use needs its own cast.
        /// </summary>
        public enum ProtocolId : int
        {
            J1850VPW    = 1,
            J1850PWM    = 2,
            ISO9141     = 3,
            ISO14230    = 4,
            CAN         = 5,
            ISO15765    = 6,
            SCI_A_ENGINE = 7,
            SCI_A_TRANS  = 8,
            SCI_B_ENGINE = 9,
            SCI_B_TRANS  = 10,
        }
        #endregion

        #region Constructor

        /// <summary>
        /// Forwards the DLL file name to APIBase and sets up nothing else itself.
        /// </summary>
        public J2534API(string dllFilename)
            :base(dllFilename)
        {
        }

        #endregion

        #region delegates

        public delegate int delPassThruClose(int deviceId);
        /// <summary>
        /// channelID is a ref uint through which the driver hands back the new channel; that value
        /// is what the uint ChannelID parameters of the other delegates take.
        /// </summary>
        public delegate int delPassThruConnect(int deviceID, int protocolID, int flags, int baudRate, ref uint channelID);
        public delegate int delPassThruDisconnect(uint channelID);
        /// <summary>
        /// The caller creates the StringBuilder and sets its capacity. The marshaller passes it as
        /// a writable character buffer and copies the text back into it, which is how GetLastError
        /// below gets its result.
        /// </summary>
        public delegate int delPassThruGetLastError(StringBuilder pErrorDescription);
        public delegate int delPassThruIoctl(uint ChannelID, uint IoctlID, IntPtr pInput, IntPtr pOutput);
        /// <summary>
        /// pname is a raw pointer rather than a string, so the caller decides how the name is
        /// marshalled and may pass IntPtr.Zero.
        /// </summary>
        public delegate int delPassThruOpen(IntPtr pname, ref int deviceId);
        /// <summary>
        /// pMsg addresses unmanaged memory holding consecutive PASSTHRU_MSG structs. pNumMsgs goes
        /// in as how many messages to read and comes back as how many were read.
        /// </summary>
        public delegate int delPassThruReadMsgs(uint ChannelID, IntPtr pMsg, ref uint pNumMsgs, uint Timeout);
        /// <summary>
        /// Mask and pattern go by ref as full 4152-byte structs. The flow-control message is an
        /// IntPtr, so it can be IntPtr.Zero for filter types that need none. pMsgID receives the
        /// new filter id.
        /// </summary>
        public delegate int delPassThruStartMsgFilter(uint ChannelID, uint FilterType, ref PASSTHRU_MSG pMaskMsg, ref PASSTHRU_MSG pPatternMsg, IntPtr pFlowControlMsg, ref uint pMsgID);
        /// <summary>
        /// Same shape as delPassThruReadMsgs: pNumMsgs goes in as the number of messages to send
        /// and comes back as the number actually sent.
        /// </summary>
        public delegate int delPassThruWriteMsgs(uint ChannelID, IntPtr pMsg, ref uint pNumMsgs, uint Timeout);
        #endregion

        #region public entry points

        /// <summary>
        /// Each property calls Load() and then returns its backing field. Reading a property can
        /// therefore throw whatever Load throws, and a field stays null until LoadFunctions has
        /// assigned it.
        /// </summary>
        public delPassThruConnect PassThruConnect { get { Load(); return _passThruConnect; } }
        public delPassThruDisconnect PassThruDisconnect { get { Load(); return _passThruDisconnect; } }
        public delPassThruReadMsgs PassThruReadMsgs { get { Load(); return _passThruReadMsgs; } }
        public delPassThruWriteMsgs PassThruWriteMsgs { get { Load(); return _passThruWriteMsgs; } }
        public delPassThruGetLastError PassThruGetLastError { get { Load(); return _passThruGetLastError; } }
        public delPassThruStartMsgFilter PassThruStartMsgFilter { get { Load(); return _passThruStartMsgFilter; } }
        public delPassThruIoctl PassThruIoctl { get { Load(); return _passThruIoctl; } }
        public delPassThruOpen PassThruOpen { get { Load(); return _passThruOpen; } }
        public delPassThruClose PassThruClose { get { Load(); return _passThruClose; } }
        #endregion

        #region structures

        // DEPRECATED Use supplied <ConfigList> class instead
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class SCONFIG
        {
            /// <summary>
            /// Parameter/Value pair packed to exactly 8 bytes. As a class with StructLayout, it
            /// marshals field by field like a struct.
            /// </summary>
            public UInt32 Parameter;
            public UInt32 Value;
        }
        // DEPRECATED Use supplied <ConfigList> class instead
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class SCONFIG_LIST
        {
            /// <summary>
            /// NumOfParams counts the SCONFIG pairs at ConfigPtr, which is unmanaged memory the
            /// caller allocates and frees. With Pack = 1 this header is 4 + IntPtr.Size bytes: 12
            /// in a 64-bit process and 8 in a 32-bit one.
            /// </summary>
            public UInt32 NumOfParams;
            public IntPtr ConfigPtr;
        }
        #endregion

        #region poorly done api interface

        /// <summary>
        /// Resolves the nine exports by their exact native names, in the order written. If any
        /// lookup throws, the fields assigned before it keep their delegates and the later ones
        /// stay null. The failure is rethrown as InvalidOperationException that names DriverPath
        /// and carries the original exception as InnerException.
        /// </summary>
        protected override void LoadFunctions()
        {
            try
            {
                _passThruReadMsgs = LoadExportedFunction<delPassThruReadMsgs>("PassThruReadMsgs");
                _passThruWriteMsgs = LoadExportedFunction<delPassThruWriteMsgs>("PassThruWriteMsgs");
                _passThruGetLastError = LoadExportedFunction<delPassThruGetLastError>("PassThruGetLastError");
                _passThruIoctl = LoadExportedFunction<delPassThruIoctl>("PassThruIoctl");
                _passThruStartMsgFilter = LoadExportedFunction<delPassThruStartMsgFilter>("PassThruStartMsgFilter");
                _passThruOpen = LoadExportedFunction<delPassThruOpen>("PassThruOpen");
                _passThruClose = LoadExportedFunction<delPassThruClose>("PassThruClose");
                _passThruConnect = LoadExportedFunction<delPassThruConnect>("PassThruConnect");
                _passThruDisconnect = LoadExportedFunction<delPassThruDisconnect>("PassThruDisconnect");
            }
            catch (Exception e)
            {
                throw new InvalidOperationException(String.Format("Unable to locate one or more required function exports from driver {0}", DriverPath), e);
            }
        }

        /// <summary>
        /// Backing fields of the entry-point properties; only LoadFunctions writes them.
        /// </summary>
        private delPassThruConnect _passThruConnect;
        private delPassThruReadMsgs _passThruReadMsgs;
        private delPassThruWriteMsgs _passThruWriteMsgs;
        private delPassThruGetLastError _passThruGetLastError;
        private delPassThruIoctl _passThruIoctl;
        private delPassThruStartMsgFilter _passThruStartMsgFilter;
        private delPassThruOpen _passThruOpen;
        private delPassThruClose _passThruClose;
        private delPassThruDisconnect _passThruDisconnect;

        #endregion

        #region Error Codes
        /// <summary>
        /// Consecutive status values from 0x00 to 0x1A, 27 codes in all; only STATUS_NOERROR (0)
        /// means success.
        /// </summary>
        public const int STATUS_NOERROR = 0x00;
        public const int ERR_NOT_SUPPORTED = 0x01;
        public const int ERR_INVALID_CHANNEL_ID = 0x02;
        public const int ERR_INVALID_PROTOCOL_ID = 0x03;
        public const int ERR_NULL_PARAMETER = 0x04;
        public const int ERR_INVALID_IOCTL_VALUE = 0x05;
        public const int ERR_INVALID_FLAGS = 0x06;
        public const int ERR_FAILED = 0x07;
        public const int ERR_DEVICE_NOT_CONNECTED = 0x08;
        public const int ERR_TIMEOUT = 0x09;
        public const int ERR_INVALID_MSG = 0x0A;
        public const int ERR_INVALID_TIME_INTERVAL = 0x0B;
        public const int ERR_EXCEEDED_LIMIT = 0x0C;
        public const int ERR_INVALID_MSG_ID = 0x0D;
        public const int ERR_DEVICE_IN_USE = 0x0E;
        public const int ERR_INVALID_IOCTL_ID = 0x0F;
        public const int ERR_BUFFER_EMPTY = 0x10;
        public const int ERR_BUFFER_FULL = 0x11;
        public const int ERR_BUFFER_OVERFLOW = 0x12;
        public const int ERR_PIN_INVALID = 0x13;
        public const int ERR_CHANNEL_IN_USE = 0x14;
        public const int ERR_MSG_PROTOCOL_ID = 0x15;
        public const int ERR_INVALID_FILTER_ID = 0x16;
        public const int ERR_NO_FLOW_CONTROL = 0x17;
        public const int ERR_NOT_UNIQUE = 0x18;
        public const int ERR_INVALID_BAUDRATE = 0x19;
        public const int ERR_INVALID_DEVICE_ID = 0x1A;
        #endregion

        #region J2534 API Error Codes

        /// <summary>
        /// Per-instance table with one entry for each of the 27 constants. The collection
        /// initializer adds entries one at a time, so two constants with the same value would make
        /// constructing J2534API throw ArgumentException.
        /// </summary>
        private Dictionary<Int32, String> _j2534ApiErrorText = new Dictionary<Int32, String>()
        {
            { STATUS_NOERROR,           "[STATUS_NOERROR] - Function call successful"},
            { ERR_NOT_SUPPORTED,        "[ERR_NOT_SUPPORTED] - Device cannot support requested functionality mandated in this SAE J2534-1. Device is not fully SAE J2534 compliant"},
            { ERR_INVALID_CHANNEL_ID,   "[ERR_INVALID_CHANNEL_ID] - Invalid ChannelID value"},
            { ERR_INVALID_PROTOCOL_ID,  "[ERR_INVALID_PROTOCOL_ID] - Invalid ProtocolID value, unsupported ProtocolID, or there is a resource conflict (i.e. trying to connect to multiple protocols that are mutually exclusive such as J1850PWM and J1850VPW, or CAN and SCI A, etc.)" },
            { ERR_NULL_PARAMETER,       "[ERR_NULL_PARAMETER] - NULL pointer supplied where a valid pointer is required"},
            { ERR_INVALID_IOCTL_VALUE,  "[ERR_INVALID_IOCTL_VALUE] - Invalid value for Ioctl parameter"},
            { ERR_INVALID_FLAGS,        "[ERR_INVALID_FLAGS] - Invalid flag values"},
            { ERR_FAILED,               "[ERR_FAILED] - Undefined error, use PassThruGetLastError for text description"},
            { ERR_DEVICE_NOT_CONNECTED, "[ERR_DEVICE_NOT_CONNECTED] - Device ID invalid"},
            { ERR_TIMEOUT,              "[ERR_TIMEOUT] - Timeout. PassThruReadMsg: No message available to read or could not read the specified number of messages. The actual number of messages read is placed in <NumMsgs>. PassThruWriteMsg: Device could not write the specified number of messages. The actual number of messages sent on the vehicle network is placed in <NumMsgs>"},
            { ERR_INVALID_MSG,          "[ERR_INVALID_MSG] - Invalid message structure pointed to by pMsg"},
            { ERR_INVALID_TIME_INTERVAL,"[ERR_INVALID_TIME_INTERVAL] - Invalid TimeInterval value"},
            { ERR_EXCEEDED_LIMIT,       "[ERR_EXCEEDED_LIMIT] - Exceeded maximum number of message IDs or allocated space"},
            { ERR_INVALID_MSG_ID,       "[ERR_INVALID_MSG_ID] - Invalid MsgID value"},
            { ERR_DEVICE_IN_USE,        "[ERR_DEVICE_IN_USE] - Device is currently open"},
            { ERR_INVALID_IOCTL_ID,     "[ERR_INVALID_IOCTL_ID] - Invalid IoctlID value"},
            { ERR_BUFFER_EMPTY,         "[ERR_BUFFER_EMPTY] - Protocol message buffer empty, no messages available to read"},
            { ERR_BUFFER_FULL,          "[ERR_BUFFER_FULL] - Protocol message buffer full. All the messages specified may not have been transmitted"},
            { ERR_BUFFER_OVERFLOW,      "[ERR_BUFFER_OVERFLOW] - Indicates a buffer overflow occurred and messages were lost"},
            { ERR_PIN_INVALID,          "[ERR_PIN_INVALID] - Invalid pin number, pin number already in use, or voltage already applied to a different pin"},
            { ERR_CHANNEL_IN_USE,       "[ERR_CHANNEL_IN_USE] - Channel number is currently connected"},
            { ERR_MSG_PROTOCOL_ID,      "[ERR_MSG_PROTOCOL_ID] - Protocol type in the message does not match the protocol associated with the Channel ID"},
            { ERR_INVALID_FILTER_ID,    "[ERR_INVALID_FILTER_ID] - Invalid Filter ID value"},
            { ERR_NO_FLOW_CONTROL,      "[ERR_NO_FLOW_CONTROL] - No flow control filter set or matched (for protocolID ISO15765 only)"},
            { ERR_NOT_UNIQUE,           "[ERR_NOT_UNIQUE] - A CAN ID in pPatternMsg or pFlowControlMsg matches either ID in an existing FLOW_CONTROL_FILTER"},
            { ERR_INVALID_BAUDRATE,     "[ERR_INVALID_BAUDRATE] - The desired baud rate cannot be achieved within the tolerance specified in SAE J2534-1/Section 6.5"},
            { ERR_INVALID_DEVICE_ID,    "[ERR_INVALID_DEVICE_ID] - Unable to communicate with device"}
        };

        /// <summary>
        /// Looks the code up twice, with ContainsKey and then the indexer. 0x09 returns the
        /// ERR_TIMEOUT text, while an unlisted code such as 0x1B returns the fallback text ending
        /// in its decimal value, 27.
        /// </summary>
        public string TranslateErrorCode(int errorCode)
        {
            return _j2534ApiErrorText.ContainsKey(errorCode) ? _j2534ApiErrorText[errorCode] : "The error code specified is unknown: " + errorCode;
        }

        /// <summary>
        /// Reaches the driver through the PassThruGetLastError property, so it also triggers
        /// Load(). The int status of the native call is not examined, and the method returns
        /// whatever the 256-character buffer holds after the call.
        /// </summary>
        public string GetLastError()
        {
            StringBuilder sb = new StringBuilder(256);
            PassThruGetLastError(sb);
            return sb.ToString();
        }
        #endregion
    }
}
