/*
 * Wraps a native vehicle-adapter driver DLL whose exports are named RP1210_*. Each export is bound
 * to a typed delegate, so callers can connect clients, send and read messages, send numbered
 * commands, and query version, error text and hardware status. The enums give names to the numeric
 * command, protocol, filter and error codes that are passed to or returned from those calls. Every
 * public delegate property calls the base class's Load before returning its backing field.
 * LoadFunctions, an override of the base loading step, fills those fields from the DLL named in
 * the constructor.
 */
using System;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;

namespace PRIVIVAN.AlbeRix.API.RP1210 {
  public class RP1210API : APIBase {

    /// <summary>
    /// Numeric command codes for SendCommand. The numbers are not contiguous, and the last two
    /// exceed a byte. Each must be cast to short for the nCommandNumber parameter, which holds all
    /// of them; the largest, 305, fits easily.
    /// </summary>
    public enum Command {
      ResetDevice = 0,
      SetAllFilterStatesToPass = 3,
      SetMessageFilteringForJ1939 = 4,
      SetMessageFilteringForCAN = 5,
      SetMessageFilteringForJ1708 = 7,
      SetMessageFilteringForJ1850 = 8,
      SetMessageFilteringForISO15765 = 9,
      GenericDriverCommand = 14,
      SetJ1708Mode = 15,
      SetEchoTransmittedMessages = 16,
      SetAllFilterStatesToDiscard = 17,
      SetMessageReceive = 18,
      ProtectJ1939Address = 19,
      SetBroadcastListForJ1708 = 20,
      SetBroadcastListForCAN = 21,
      SetBroadcastListForJ1939 = 22,
      SetBroadcastListForJ1850 = 23,
      SetJ1708FilterType = 24,
      SetJ1939FilterType = 25,
      SetCANFilterType = 26,
      SetJ1939BroadcastInterpacketTiming = 27,
      SetMaxErrorMessageReturnSize = 28,
      DisallowFurtherClientConnections = 29,
      SetJ1850FilterType = 30,
      ReleaseJ1939Address = 31,
      SetIso15765FilterType = 32,
      SetBroadcastListForIso15765 = 33,
      SetIso15765FlowControl = 34,
      ClearIso15765FlowControl = 35,
      SetJ1939BaudRate = 37,
      SetIso15765BaudRate = 38,
      FlushSendReceiveBuffer = 39,
      SetBroadcastListForKWP2000 = 41,
      SetBroadcastListForIso9141 = 42,
      GetProtocolConnectionSpeed = 45,
      SetIso9141KWP2000Mode = 46,
      SetCANBaudRate = 47,
      GetWirelessState = 48,
      SetBlockingTimeout = 215,
      SetJ1708BaudRate = 305
    }

    /// <summary>
    /// BlockAll is an alias of Inclusive, and both equal 0, so converting the value 0 back to text
    /// can yield either name.
    /// </summary>
    public enum FilterMode {
      Inclusive = 0,
      Exclusive = 1,
      BlockAll = Inclusive
    }

    /// <summary>
    /// The values are the single bits 1, 4 and 8. IndividualAddressOnly is another name for Source,
    /// so both equal 4.
    /// </summary>
    public enum FilterType {
      PGN = 1,
      Source = 4,
      Destination = 8,
      IndividualAddressOnly = Source
    }

    public enum Protocol {
      CAN = 1,
      J2284 = 2,
      J1939 = 3,
      ISO15765 = 4,
      J1708 = 5,
      PLC = 6,
      J1850_104k = 7,
      J1850_416k = 8,
      ISO9141 = 9,
      KWP2000 = 10,
    }

    /// <summary>
    /// Codes the native calls can return as a short. None is 0 and the failure codes start at 128,
    /// so a returned short can be cast to Error to name it; for example, 134 becomes InvalidDevice.
    /// A code not listed here casts to an unnamed numeric value.
    /// </summary>
    public enum Error {
      None = 0,
      DllNotInitialized = 128,
      InvalidClientId = 129,
      ClientAlreadyConnected = 130,
      ClientAreaFull = 131,
      FreeMemory = 132,
      NotEnoughMemory = 133,
      InvalidDevice = 134,
      DeviceInUse = 135,
      InvalidProtocol = 136,
      TxQueueFull = 137,
      TxQueueCorrupt = 138,
      RxQueueFull = 139,
      RxQueueCorrupt = 140,
      MessageTooLong = 141,
      HardwareNotResponding = 142,
      CommandNotSupported = 143,
      InvalidCommand = 144,
      TxMessageStatus = 145,
      AddressClaimFailed = 146,
      CannotSetPriority = 147,
      ClientDisconnected = 148,
      ConnectNotAllowed = 149,
      ChangeModeFailed = 150,
      BusOff = 151,
      CouldNotTxAddressClaimed = 152,
      AddressLost = 153,
      CodeNotFound = 154,
      BlockNotAllowed = 155,
      MultipleClientsConnected = 156,
      AddressNeverClaimed = 157,
      WindowHandleRequired = 158,
      MessageNotSent = 159,
      MaxNotifyExceeded = 160,
      MaxFiltersExceeded = 161,
      HardwareStatusChange = 162,
      IniFileNotInWinDir = 202,
      IniSectionNotFound = 204,
      IniKeyNotFound = 205,
      InvalidKeyString = 206,
      DeviceNoSupported = 207,
      InvalidPortParam = 208,
      CommandTimedOut = 213,
      OSNotSupported = 220,
      CommandQueueIsFull = 222,
      CannotSetCANBaudRate = 224,
      CannotClaimBroadcastAddress = 225,
      OutOfAddressResources = 226,
      AddressReleaseFailed = 227,
      CommDeviceInUse = 230
    }

    /// <summary>
    /// The filename goes to APIBase unchanged. Binding of exports happens in LoadFunctions, not in
    /// this constructor.
    /// </summary>
    public RP1210API(string dllFilename) : base(dllFilename) { }

    /// <summary>
    /// Buffers are caller-allocated byte arrays whose lengths are passed as short, so through these
    /// signatures a single buffer is limited to 32767 bytes.
    /// </summary>
    public delegate short delReadMessage(short nClientId, byte[] fpchAPIMessage, short nBufferSize, short nBlockOnRead);

    public delegate short delSendMessage(short nClientId, byte[] fpchClientMessage, short nMessageSize, short nNotifyStatusOnTx, short nBlockOnSend);

    public delegate short delClientConnect(IntPtr hwndClient, short nDeviceId, string fpchProtocol, int lTxBufferSize, int lRcvBufferSize, short nIsAppPacketizingIncomingMsgs);

    public delegate short delClientDisconnect(short nClientId);

    public delegate short delSendCommand(short nCommandNumber, short nClientId, byte[] fpchClientCommand, short nMessageSize);

    /// <summary>
    /// The four char arrays are marked [Out], so the caller must allocate them large enough for
    /// what the driver writes; nothing sizes them here.
    /// </summary>
    public delegate void delReadVersion([Out] char[] fpchDllMajorVersion, [Out] char[] fpchDllMinorVersion, [Out] char[] fpchApiMajorVersion, [Out] char[] fpchApiMinorVersion);

    /// <summary>
    /// The StringBuilder receives the description text, and its Capacity, set by the caller, bounds
    /// how much text the marshaller lets the native side write.
    /// </summary>
    public delegate short delGetErrorMsg(short errorCode, StringBuilder fpchDescription);

    /// <summary>
    /// fpchClientInfo is marked [Out], so what the driver writes is copied back into the caller's
    /// array, with nInfoSize giving the array's length.
    /// </summary>
    public delegate short delGetHardwareStatus(short nClientId, [Out] byte[] fpchClientInfo, short nInfoSize, short nBlockOnRequest);

    /// <summary>
    /// Each private delegate field is written only through its private setter from LoadFunctions.
    /// The public getter calls Load first, so the field is read after the base loading step.
    /// </summary>
    private delClientConnect _clientConnect;
    public delClientConnect ClientConnect {
      get {
        Load();
        return _clientConnect;
      }
      private set {
        _clientConnect = value;
      }
    }

    private delClientDisconnect _clientDisconnect;
    public delClientDisconnect ClientDisconnect {
      get {
        Load();
        return _clientDisconnect;
      }
      private set {
        _clientDisconnect = value;
      }
    }

    private delReadMessage _readMessage;
    public delReadMessage ReadMessage {
      get {
        Load();
        return _readMessage;
      }
      private set {
        _readMessage = value;
      }
    }

    private delSendMessage _sendMessage;
    public delSendMessage SendMessage {
      get {
        Load();
        return _sendMessage;
      }
      private set {
        _sendMessage = value;
      }
    }

    private delSendCommand _sendCommand;
    public delSendCommand SendCommand {
      get {
        Load();
        return _sendCommand;
      }
      private set {
        _sendCommand = value;
      }
    }

    private delReadVersion _readVersion;
    public delReadVersion ReadVersion {
      get {
        Load();
        return _readVersion;
      }
      private set {
        _readVersion = value;
      }
    }

    private delGetErrorMsg _getErrorMsg;
    public delGetErrorMsg GetErrorMsg {
      get {
        Load();
        return _getErrorMsg;
      }
      private set {
        _getErrorMsg = value;
      }
    }

    private delGetHardwareStatus _getHardwareStatus;
    public delGetHardwareStatus GetHardwareStatus {
      get {
        Load();
        return _getHardwareStatus;
      }
      private set {
        _getHardwareStatus = value;
      }
    }

    /// <summary>
    /// Binds each export by its exact name. If any lookup throws, the exception is wrapped with the
    /// driver path, and delegates bound before the failing export keep their values.
    /// </summary>
    protected override void LoadFunctions() {
      try {
        ClientConnect = LoadExportedFunction<delClientConnect>("RP1210_ClientConnect");
        ClientDisconnect = LoadExportedFunction<delClientDisconnect>("RP1210_ClientDisconnect");
        ReadMessage = LoadExportedFunction<delReadMessage>("RP1210_ReadMessage");
        SendMessage = LoadExportedFunction<delSendMessage>("RP1210_SendMessage");
        SendCommand = LoadExportedFunction<delSendCommand>("RP1210_SendCommand");
        ReadVersion = LoadExportedFunction<delReadVersion>("RP1210_ReadVersion");
        GetErrorMsg = LoadExportedFunction<delGetErrorMsg>("RP1210_GetErrorMsg");
        GetHardwareStatus = LoadExportedFunction<delGetHardwareStatus>("RP1210_GetHardwareStatus");
      } catch (Exception ex) {
        throw new InvalidOperationException($"Unable to locate one or more required function exports from driver {DriverPath}", ex);
      }
    }
  }
}
