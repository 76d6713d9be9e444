using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using PRIVIVAN.AlbeRix.API.J2534;
using PRIVIVAN.AlbeRix.Application;
using PRIVIVAN.AlbeRix.Base;
using PRIVIVAN.AlbeRix.ComLinks.J2534;
using PRIVIVAN.AlbeRix.Helpers;
using PRIVIVAN.AlbeRix.Logging;
using PRIVIVAN.AlbeRix.Properties;
using Microsoft.Win32;

namespace PRIVIVAN.AlbeRix.EndPoints
{
    /// <summary>
    /// Endpoint for getting data from or writing data to a device that adheres to the SAE J2534 Standard.
    /// </summary>
    [AlbeRixName("J2534 Connection")]
    [AlbeRixStaticInit]
    [EndPoint.ConfigSectionName("endPoints/J2534EndPoint")]
    public class J2534EndPoint : BaseEndPoint
    {
        private J2534API _j2534;
        private J2534EndPointInfo _connectedEndPointInfo;
        private static int _deviceId = DEVICE_CLOSED;
        private uint _channelId;
        private Dictionary<string, uint> _RxTxParams = new Dictionary<string, uint>()
            { { "RxMaxMsgCount", 10u }, { "RxMaxBlockTimeout", 0u }, { "RxMinBlockTimeout", 0u } };
        private Thread _readThread;
        private AutoResetEvent _readThreadAlive;
        private const int DEVICE_CLOSED = -1;
        private List<KeyValuePair<string, uint>> _RxTxChanges;

        public uint RxMaxMsgCount
        {
            get { return _RxTxParams["RxMaxMsgCount"]; }
            set { ChangeRxTxParam("RxMaxMsgCount", value); }
        }

        public uint RxMaxBlockTimeout
        {
            get { return _RxTxParams["RxMaxBlockTimeout"]; }
            set { ChangeRxTxParam("RxMaxBlockTimeout", value); }
        }

        public uint RxMinBlockTimeout
        {
            get { return _RxTxParams["RxMinBlockTimeout"]; }
            set { ChangeRxTxParam("RxMinBlockTimeout", value); }
        }

        /// <summary>
        /// Make it thread safe if we sync read and write calls.
        /// </summary>
        public bool LockWhenReadWrite { get; set; } = true;

        /// <summary>
        /// Object to lock when syncronising J2534 calls.
        /// </summary>
        private object _syncRoot = new object();

        /// <summary>
        /// Static construtor to add EndPoint Discovery delegate.
        /// </summary>
        static J2534EndPoint()
        {
            EndPoint.Discovery += OnDiscovery;
        }

        /// <summary>
        /// Constructor - sets the default vals for the RxTx Params and any other internal vars.
        /// </summary>
        public J2534EndPoint()
        {
            _RxTxChanges = new List<KeyValuePair<string, uint>>();

            LockWhenReadWrite = AppSettings.Default.J2534ThreadLock;
        }

        /// <summary>
        /// Connect for communication to the hardware as specified by the connection info.
        /// </summary>
        /// <param name="endPointInfo">A IEndPointInfo derived from a call to GetEndPointInfo containing info about the connection.</param>
        public override void Connect(IEndPointInfo endPointInfo)
        {
            Disconnect();

            PreConnect(endPointInfo);

            _connectedEndPointInfo = endPointInfo as J2534EndPointInfo;

            if (_connectedEndPointInfo == null)
                throw new ArgumentException("Invalid IEndPointInfoType. The type for " + typeof(J2534EndPoint).Name + " must be: " + typeof(J2534EndPointInfo).Name + ". Instead got: " + endPointInfo.GetType().Name);

            _j2534 = new J2534API(endPointInfo.ConnectionString);

            int rVal;

            // If the device is not already open, then open the device.
            if (_deviceId == DEVICE_CLOSED)
            {
                rVal = _j2534.PassThruOpen(IntPtr.Zero, ref _deviceId);

                if (rVal != J2534API.STATUS_NOERROR)
                {
                    throw new EndPointException("PassThruOpen failed with: " + _j2534.TranslateErrorCode(rVal) + ". Last error = " + _j2534.GetLastError());
                }
            }

            // Connect using the specified connection info.
            rVal = _j2534.PassThruConnect(_deviceId, (int)_connectedEndPointInfo.Protocol, (int)_connectedEndPointInfo.ConnectionFlags, _connectedEndPointInfo.BaudRate, ref _channelId);

            // If we failed to connect, attempt to reopen the device, then reconnect.
            if (rVal != J2534API.STATUS_NOERROR)
            {
                rVal = _j2534.PassThruOpen(IntPtr.Zero, ref _deviceId);

                if (rVal != J2534API.STATUS_NOERROR)
                {
                    throw new EndPointException("PassThruOpen failed with: " + _j2534.TranslateErrorCode(rVal) + ". Last error = " + _j2534.GetLastError());
                }

                rVal = _j2534.PassThruConnect(_deviceId, (int)_connectedEndPointInfo.Protocol, (int)_connectedEndPointInfo.ConnectionFlags, _connectedEndPointInfo.BaudRate, ref _channelId);
            }

            if (rVal != J2534API.STATUS_NOERROR)
                throw new Exception();

            State = EndPointState.Connected;

            // Start a thread to constantly read from the J2534 device.
            _readThreadAlive = new AutoResetEvent(false);
            App.AppShuttingDown += App_AppShuttingDown;
            _readThread = new Thread(ReadThread);
            _readThread.IsBackground = true;
            _readThread.Start();

            PostConnect(endPointInfo);
        }

        /// <summary>
        /// Disconnect from the hardware.
        /// </summary>
        public override void Disconnect()
        {
            if (State == EndPointState.Connected)
            {
                State = EndPointState.Disconnected;

                _j2534.PassThruDisconnect(_channelId);

                // Attempt to exit gracefully - wait for 2.5secs for the thread to exit.
                _readThreadAlive.WaitOne(2500);

                // If that didnt work - abort the thread.
                if (_readThread.IsAlive)
                {
                    _readThread.Abort();
                }

                // Device stays open, so we can reopen the device if we reconnect with the same device connection string.
            }
        }

        /// <summary>
        /// Send raw data to the output of the hardware.
        /// </summary>
        /// <param name="data">The data to be sent as raw data.</param>
        public override void Send(byte[] data)
        {
            Send(null, data);
        }

        public override void Send(EndPointArgs args, byte[] data)
        {
            J2534API.PASSTHRU_MSG[] msg = new J2534API.PASSTHRU_MSG[1];

            WriteMsgs(msg, args, data, (uint)data.Length, 1000u); 
        }

        /// <summary>
        /// Send raw data to the output of the hardware.
        /// </summary>
        /// <param name="args">EndPointArgs contains arguments needed by subclasses of BaseEndPoint to send data.</param>
        /// <param name="data"></param>
        /// <param name="numMessages"></param>
        /// <param name="timeout"></param>
        public override void Send(EndPointArgs args, byte[] data, uint numMessages, uint timeout)
        {
            J2534API.PASSTHRU_MSG[] msg = new J2534API.PASSTHRU_MSG[numMessages];

            WriteMsgsMulti(msg, numMessages, args, data, (uint)data.Length, timeout);
        }

        /// <summary>
        /// Send data, with a default timeout.
        /// </summary>
        /// <param name="data"></param>
        /// <param name="timeout"></param>
        public override void Send(byte[] data, int timeout)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Flush receive buffers of endpoint.
        /// </summary>
        public override void FlushReceiveBuffers()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Get a IEndPointInfo object containing info about a connection to this hardware.
        /// </summary>
        public override IEndPointInfo GetEndPointInfo(IDictionary<string, string> parameters)
        {
            return GetEndPointInfoForType<J2534EndPointInfo>(parameters);
        }

        /// <summary>
        /// Send a command to the end point.
        /// </summary>
        /// <param name="command"></param>
        /// <returns></returns>
        public override IEndPointCommandResult SendCommand(IEndPointCommand command)
        {
            IEndPointCommandResult rVal = null;

            switch (command.Id)
            {
                case 0:
                    rVal = HandleEndPointCommand(command as J2534EndPointCommand_StartMsgFilter);
                    break;

                default:
                    Log.AppLog.Error("Unknown command sent to J2534EndPoint. Command is " + command.Id);
                    break;
            }

            return rVal;
        }

        /// <summary>
        /// This is a blocking call until ALL messages are written to the hardware, or until it times out...
        /// From the J2534 spec:
        /// Transmit one or more messages over the specified channel. Message transmission is
        /// sequential in ascending array order. This function call will return when the
        /// last message in the array has been transmitted or if the timeout setting is reached.The caller should check "pNumMsgs" for the number of messages
        /// transmitted to ensure successful transmission.
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="numMessages"></param>
        /// <param name="timeout"></param>
        private unsafe void WriteMsgs(J2534API.PASSTHRU_MSG[] msg, EndPointArgs args, byte[] data, uint numMessages, uint timeout)
        {
            J2534EndPointCommand j2534Args = args as J2534EndPointCommand ?? new J2534EndPointCommand { Protocol = (uint)_connectedEndPointInfo.Protocol };

            if (j2534Args != null)
            {
                msg[0].ProtocolID = j2534Args.Protocol;

                if ( (j2534Args.Mask != null) && (j2534Args.Mask.Count > 0) )
                {
                    msg[0].DataSize = (uint)j2534Args.Mask.Count;
                    fixed (byte* msgData = msg[0].Data)
                    {
                        Marshal.Copy(j2534Args.Mask.ToArray(), 0, (IntPtr)msgData, j2534Args.Mask.Count);
                    }
                }
                else
                {
                    msg[0].DataSize = (uint)data.Length;
                    fixed (byte* msgData = msg[0].Data)
                    {
                        Marshal.Copy(data, 0, (IntPtr)msgData, data.Length);
                    }
                }
            }

            msg[0].TxFlags = (args as J2534Link.J2534LinkEndPointArgs)?.TxFlags ?? (uint)_connectedEndPointInfo.ConnectionFlags;

            numMessages = 1;

            int rVal = 0;

            fixed (J2534API.PASSTHRU_MSG* m = msg)
            {
                if (LockWhenReadWrite)
                {
                    rVal = PassThruWriteMsgsLock(_channelId, new IntPtr(m), ref numMessages, timeout);
                }
                else
                {
                    rVal = _j2534.PassThruWriteMsgs(_channelId, new IntPtr(m), ref numMessages, timeout);
                }
            }

            if (rVal != J2534API.STATUS_NOERROR)
            {
                Log.EndPointLog.Error("PassThruWriteMsgs failed with: " + _j2534.TranslateErrorCode(rVal) + " Last Error = " + _j2534.GetLastError());
            }
        }

        private unsafe void WriteMsgsMulti(J2534API.PASSTHRU_MSG[] msgs, uint numMessages, EndPointArgs args, byte[] data, uint dataLength, uint timeout)
        {
            J2534EndPointCommand j2534Args = args as J2534EndPointCommand ?? new J2534EndPointCommand { Protocol = (uint)_connectedEndPointInfo.Protocol };

            for (uint i = 0; i < numMessages; i++)
            {
                msgs[i].ProtocolID = j2534Args.Protocol;
                msgs[i].TxFlags = (args as J2534Link.J2534LinkEndPointArgs)?.TxFlags ?? (uint)_connectedEndPointInfo.ConnectionFlags;
                msgs[i].Timestamp = i;

                if ((j2534Args.Mask != null) && (j2534Args.Mask.Count > 0))
                {
                    msgs[i].DataSize = (uint)j2534Args.Mask.Count;
                    fixed (byte* msgData = msgs[i].Data)
                    {
                        Marshal.Copy(j2534Args.Mask.ToArray(), 0, (IntPtr)msgData, j2534Args.Mask.Count);
                    }
                }
                else
                {
                    msgs[i].DataSize = dataLength;
                    fixed (byte* msgData = msgs[i].Data)
                    {
                        Marshal.Copy(data, 0, (IntPtr)msgData, data.Length);
                    }
                }
            }

            int rVal = 0;

            fixed (J2534API.PASSTHRU_MSG* m = msgs)
            {
                if (LockWhenReadWrite)
                {
                    rVal = PassThruWriteMsgsLock(_channelId, new IntPtr(m), ref numMessages, timeout);
                }
                else
                {
                    rVal = _j2534.PassThruWriteMsgs(_channelId, new IntPtr(m), ref numMessages, timeout);
                }
            }

            if (rVal != J2534API.STATUS_NOERROR)
            {
                Log.EndPointLog.Error("PassThruWriteMsgs failed with: " + _j2534.TranslateErrorCode(rVal) + " Last Error = " + _j2534.GetLastError());
            }
        }

        public int PassThruStartMsgFilter(J2534API.FilterType filter, J2534API.PASSTHRU_MSG mask, J2534API.PASSTHRU_MSG pattern, J2534API.PASSTHRU_MSG? flowControl)
        {
            int rVal = 0;
            uint msgId = 0x0;
            IntPtr flowCtrlMsg = IntPtr.Zero;

            try
            {
                if (flowControl.HasValue)
                {
                    flowCtrlMsg = Marshal.AllocHGlobal(Marshal.SizeOf(flowControl));
                    Marshal.StructureToPtr(flowControl, flowCtrlMsg, false);
                }

                int result = _j2534.PassThruStartMsgFilter(_channelId, (uint)filter, ref mask, ref pattern, flowCtrlMsg, ref msgId);

                string message = "Return = " + _j2534.TranslateErrorCode(result) + ". Last Error = " + _j2534.GetLastError() + Environment.NewLine +
                    "FilterType = " + filter.ToString() + Environment.NewLine +
                    "Mask = " + mask.ToString() + Environment.NewLine +
                    "Pattern = " + pattern.ToString();

                Log.AppLog.Trace("Setting J2534 message filter." + Environment.NewLine + message);

                if (result != J2534API.STATUS_NOERROR)
                {
                    Log.AppLog.Debug("Failed to set J2534 message filter. Return = " + _j2534.TranslateErrorCode(result) + ". Last Error = " + _j2534.GetLastError());
                }
                else
                {
                    rVal = 1;
                }

                return rVal;
            }
            finally
            {
                if (flowCtrlMsg != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(flowCtrlMsg);
                }
            }
        }

        /// <summary>
        /// Find all J2534 endpoints implemented - fills a list of available endpoint info.
        /// </summary>
        /// <param name="discoverParams">
        /// Required:
        /// Parameter 1 - Empty or non-existant PRIVIVANList that must be filled with IEndPointInfo objects.
        /// Optional:
        /// Parameter 2 - An IEndPointInfo object that can be used to provide some defaults, or specify new parameters that the 
        /// discovery implementation of an endpoint must place into the endpoint info structure for any instance of hardware discovered.
        /// </param>
        public static IList<IEndPointInfo> DiscoverEndPoints(params object[] discoverParams)
        {
            List<IEndPointInfo> endpoints = new List<IEndPointInfo>();
            IEndPointInfo epi = discoverParams.Length > 1 ? discoverParams[1] as IEndPointInfo : null;

            using (RegistryKey hklm = Registry.LocalMachine.OpenSubKey("SOFTWARE\\PassThruSupport.04.04"))
            {
                if (hklm != null)
                {
                    foreach (string subKeyName in hklm.GetSubKeyNames())
                    {
                        RegistryKey openKey = hklm.OpenSubKey(subKeyName);

                        if (openKey != null)
                        {
                            // Grab the defaults if they were provided.
                            J2534EndPointInfo j2534epi = (epi == null ? new J2534EndPointInfo() : epi.Clone() as J2534EndPointInfo);

                            foreach (string name in openKey.GetValueNames())
                            {
                                if (!SetEndPointInfoProperty(j2534epi, name, openKey))
                                {
                                    // CAN/J1850/ISO9141/15765 specific stuff is here. Essentially all the channel vendor specific flags.
                                    // Just feed this into the light weight object for simplisity.
                                    if (!j2534epi.VendorSpecific.ContainsKey(name))
                                    {
                                        j2534epi.VendorSpecific.Add(name, openKey.GetValue(name));
                                    }
                                    else
                                    {
                                        Log.AppLog.Debug("Duplicate key found within endpoint specific data for " + openKey.Name + ". Key = " + name);
                                    }
                                }
                            }

                            j2534epi.ConnectionString = j2534epi.FunctionLibrary;
                            j2534epi.Description = j2534epi.Vendor + "/" + j2534epi.Name;

                            endpoints.Add(j2534epi);
                        }
                        else
                        {
                            Log.AppLog.Debug("Failed to open subkey: " + Path.Combine(hklm.Name, subKeyName));
                        }
                    }
                }
                else
                {
                    Log.AppLog.Debug("No J2534 devices found at: SOFTWARE\\PassThruSupport.04.04");
                }
            }

            return endpoints;
        }

        /// <summary>
        /// Using a registry instance, set a property of an endpoint info instance based upon its attribute.
        /// </summary>
        /// <param name="epi">The endpoint info to set the property on.</param>
        /// <param name="name">The attribute name of the endpoint info that will be set.</param>
        /// <param name="openKey">The registry key to get the property value from.</param>
        /// <returns></returns>
        private static bool SetEndPointInfoProperty(J2534EndPointInfo epi, string name, RegistryKey openKey)
        {
            var props = Reflect.GetPropertiesWithAttributeType<AlbeRixNameAttribute>(epi.GetType());

            var prop = props.Where(i => i.Attribute.Name.ToLower() == name.ToLower());

            if (prop.FirstOrDefault() != null)
            {
                // Must be a property's attribute name that we need...
                Reflect.AttributeProps<AlbeRixNameAttribute> first = prop.First();
                object val = openKey.GetValue(name);

                if (val != null)
                {
                    Reflect.SetPropertyValue(epi, first.Property.Name, val);
                }
                else
                {
                    throw new ArgumentException("A value with name: " + name + " does not exist within registry key: " + openKey.Name);
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Thread code to spin read data from the J2534 device and put it into the data buffer.
        /// </summary>
        private void ReadThread()
        {
            uint timeout = RxMinBlockTimeout;
            uint numMsgs = RxMaxMsgCount;
            int rVal;

            J2534API.PASSTHRU_MSG[] msgs = new J2534API.PASSTHRU_MSG[RxMaxMsgCount];

            EndPointDataAvailableEventArgs eventArgs = new EndPointDataAvailableEventArgs();

            while (State == EndPointState.Connected)
            {
                // Use new transmit/max message counts from the next round of reads.
                // Only when in here because the track bar requires a device call with the currently
                // used variables...
                UpdateRxTxParams();

                // Update the messages array, and the count to read into it, if the max read count has changed.
                if (msgs.Length != RxMaxMsgCount)
                {
                    msgs = new J2534API.PASSTHRU_MSG[RxMaxMsgCount];
                    numMsgs = Math.Min(numMsgs, RxMaxMsgCount);
                }

                rVal = ReadMsgs(msgs, ref numMsgs, timeout);

                // If we read any messages...
                if ((rVal == J2534API.STATUS_NOERROR) || (rVal == J2534API.ERR_TIMEOUT))
                {
                    if (numMsgs > 0)
                    {
                        // Write to buffer...
                        WriteMsgToDataBuffer(ref msgs, numMsgs);

                        timeout = RxMinBlockTimeout;
                        numMsgs = RxMaxMsgCount;

                        // Notify a message has been placed in the input buffer.
                        // Send the data to the protocol filters on a new thread...
                        ThreadPool.QueueUserWorkItem((state) => OnDataAvailable(this, eventArgs));
                    }
                    // No data found during read...
                    else
                    {
                        timeout = RxMaxBlockTimeout;
                        numMsgs = 1;
                    }
                }
                else
                {
                    // Non-fatal error - buffer is empty - typically due to device buffers being completely empty...
                    if (rVal != J2534API.ERR_BUFFER_EMPTY)
                    {
                        Log.EndPointLog.Trace("PassThruReadMsgs failed with: " + _j2534.TranslateErrorCode(rVal) + " Last Error = " + _j2534.GetLastError());
                    }

                    // 0 time out
                    timeout = RxMaxBlockTimeout;
                    numMsgs = 1;
                }
            }

            _readThreadAlive.Set();
        }

        /// <summary>
        /// Write the PASSTHRU_MSG structure to the data buffer so that consumers of the endpoint can get the data out.
        /// </summary>
        /// <param name="msg"></param>
        private unsafe void WriteMsgToDataBuffer(ref J2534API.PASSTHRU_MSG[] msg, uint numToWrite)
        {
            for (int i = 0; i < numToWrite; i++)
            {
                // Discard the data array because we only want the meta data passed around
                byte[] metaData = new byte[Marshal.SizeOf(typeof(J2534API.PASSTHRU_MSG_NoData))];

                J2534API.PASSTHRU_MSG_NoData data = new J2534API.PASSTHRU_MSG_NoData()
                {
                    ProtocolID = msg[i].ProtocolID,
                    RxStatus = msg[i].RxStatus,
                    TxFlags = msg[i].TxFlags,
                    DataSize = msg[i].DataSize,
                    ExtraDataIndex = msg[i].ExtraDataIndex
                };

                // Pin the buffer for the duration of this function, while I copy data into it...
                GCHandle handle = GCHandle.Alloc(metaData, GCHandleType.Pinned);

                // write the structure to the meta array.
                Marshal.StructureToPtr(data, handle.AddrOfPinnedObject(), false);
                handle.Free();

                byte[] msgData = new byte[msg[i].DataSize];

                // Copy the message data into the new byte[]
                fixed (byte* pointerVal = msg[i].Data)
                {
                    Marshal.Copy(new IntPtr(pointerVal), msgData, 0, msgData.Length);
                }

                WriteToDataBuffer(metaData);
                WriteToDataBuffer(msgData);
            }
        }

        /// <summary>
        /// Handle an endpoint command for J2534
        /// </summary>
        /// <param name="command"></param>
        private unsafe IEndPointCommandResult HandleEndPointCommand(J2534EndPointCommand_StartMsgFilter command)
        {
            J2534API.PASSTHRU_MSG maskMsg = new J2534API.PASSTHRU_MSG()
            {
                ProtocolID = (uint)command.Protocol,
                DataSize = (uint)command.Mask.Count,
                TxFlags = (uint)_connectedEndPointInfo.ConnectionFlags
            };

            J2534API.PASSTHRU_MSG patternMsg = new J2534API.PASSTHRU_MSG()
            {
                ProtocolID = (uint)command.Protocol,
                DataSize = (uint)command.Mask.Count,
                TxFlags = (uint)_connectedEndPointInfo.ConnectionFlags
            };

            Marshal.Copy(command.Mask.ToArray(), 0, (IntPtr)maskMsg.Data, command.Mask.Count);

            Marshal.Copy(command.Pattern.ToArray(), 0, (IntPtr)patternMsg.Data, command.Pattern.Count);

            J2534API.PASSTHRU_MSG? flowControl = null;

            PassThruStartMsgFilter(command.FilterType, maskMsg, patternMsg, flowControl);

            maskMsg = new J2534API.PASSTHRU_MSG()
            {
                ProtocolID = (uint)command.Protocol,
                DataSize = (uint)command.Mask.Count,
                TxFlags = (uint)J2534API.TxFlagsBit.CAN_29BIT_ID
            };

            patternMsg = new J2534API.PASSTHRU_MSG()
            {
                ProtocolID = (uint)command.Protocol,
                DataSize = (uint)command.Mask.Count,
                TxFlags = (uint)J2534API.TxFlagsBit.CAN_29BIT_ID
            };

            Marshal.Copy(command.Mask.ToArray(), 0, (IntPtr)maskMsg.Data, command.Mask.Count);

            Marshal.Copy(command.Pattern.ToArray(), 0, (IntPtr)patternMsg.Data, command.Pattern.Count);

            // Now filter all other messages that arent matching...
            return new GenericEndPointCommandResult(PassThruStartMsgFilter(command.FilterType, maskMsg, patternMsg, flowControl));
        }

        /// <summary>
        /// On Shutdown, send channel disconnect, to any connected devices...
        /// </summary>
        /// <param name="args"></param>
        private void App_AppShuttingDown(App.ShutdownEventArgs args)
        {
            if(State == EndPointState.Connected)
            {
                Disconnect();
            }
        }

        /// <summary>
        /// Handle the changing of read or transmit params during successive J2534 read operations.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        private void ChangeRxTxParam(string name, uint value)
        {
            if (!_RxTxParams.ContainsKey(name))
                throw new ArgumentException("Unknown J2534EndPoint RxTx Param: " + name);

            // If an operation is currently in play - add the change to a list to be made after the current op...
            lock (_RxTxChanges)
            {
                if (_readThread != null && _readThread.IsAlive)
                {
                    _RxTxChanges.Add(new KeyValuePair<string, uint>(name, value));
                }
                else
                {
                    _RxTxParams[name] = value;
                }
            }
        }

        /// <summary>
        /// Update the RxTx params...
        /// </summary>
        private void UpdateRxTxParams()
        {
            lock (_RxTxChanges)
            {
                foreach (KeyValuePair<string, uint> kvp in _RxTxChanges)
                {
                    _RxTxParams[kvp.Key] = kvp.Value;
                }

                _RxTxChanges.Clear();
            }
        }

        /// <summary>
        /// Read message from J2534 device...
        /// </summary>
        /// <param name="msgs"></param>
        /// <param name="numRead"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        private unsafe int ReadMsgs(J2534API.PASSTHRU_MSG[] msgs, ref uint numRead, uint timeout)
        {
            int rVal = 0;

            fixed (J2534API.PASSTHRU_MSG* msgStart = msgs)
            {
                if (LockWhenReadWrite)
                {
                    rVal = PassThruReadMsgsLock(_channelId, new IntPtr(msgStart), ref numRead, timeout);
                }
                else
                {
                    rVal = PassThruReadMsgs(_channelId, new IntPtr(msgStart), ref numRead, timeout);
                }
            }

            return rVal;
        }

        private int PassThruReadMsgs(uint channelId, IntPtr msg, ref uint numMsgs, uint timeout)
        {
            return _j2534.PassThruReadMsgs(channelId, msg, ref numMsgs, timeout);
        }

        private int PassThruReadMsgsLock(uint channelId, IntPtr msg, ref uint numMsgs, uint timeout)
        {
            lock (_syncRoot)
            {
                return _j2534.PassThruReadMsgs(channelId, msg, ref numMsgs, timeout);
            }
        }

        private int PassThruWriteMsgs(uint channelId, IntPtr msg, ref uint numMsgs, uint timeout)
        {
            return _j2534.PassThruWriteMsgs(channelId, msg, ref numMsgs, timeout);
        }

        private int PassThruWriteMsgsLock(uint channelId, IntPtr msg, ref uint numMsgs, uint timeout)
        {
            lock (_syncRoot)
            {
                return _j2534.PassThruWriteMsgs(channelId, msg, ref numMsgs, timeout);
            }
        }

        /// <summary>
        /// Handle endpoint discovery calls.
        /// </summary>
        /// <param name="arg"></param>
        private static void OnDiscovery(EndPoint.EndPointDiscoveryEventArg arg)
        {
            if (arg.EndPointType == typeof(J2534EndPoint))
            {
                arg.EndPoints.AddRange(DiscoverEndPoints(arg.DiscoverParams));
            }
        }
    }
}
