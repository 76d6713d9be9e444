/*
 * Connects to an RP1210 endpoint, frames J1939 packets into its send layout and splits its
 * length-prefixed frames into RP1210LinkData. Connect disconnects any earlier endpoint, creates
 * the new one from the info's type, subscribes to its data and state events, turns echo off, sets
 * all filters to pass and reads the device state before marking the link Connected. A failure
 * releases the endpoint again. Sends, commands and queue clears share one static lock across all
 * instances, while incoming frames are parsed under a per-instance lock. An endpoint error sets
 * State to Error, and an endpoint disconnect runs Disconnect.
 */
using PRIVIVAN.AlbeRix.API.RP1210;
using PRIVIVAN.AlbeRix.Base;
using PRIVIVAN.AlbeRix.ComEngine;
using System;
using PRIVIVAN.AlbeRix.EndPoints;
using PRIVIVAN.AlbeRix.Logging;
using PRIVIVAN.AlbeRix.ComLinks.RP1210.Commands;
using PRIVIVAN.AlbeRix.Helpers;
using PRIVIVAN.AlbeRix.ComEngine.J1939;
using System.Diagnostics;
using PRIVIVAN.AlbeRix.EndPoints.RP1210;

namespace PRIVIVAN.AlbeRix.ComLinks.RP1210
{
    /// <summary>
    /// MessageData is the payload with the four leading bytes, any echo byte and any checksum
    /// removed.
    /// </summary>
    public class RP1210LinkData : IComLinkData
    {
        public float TimeStamp { get; set; }
        public byte Echo { get; set; }
        public byte Checksum { get; set; }
        public byte[] MessageData { get; set; }

        /// <summary>
        /// The whole frame after the length prefix; IJ1939Link.ExtractPacket parses this one, not
        /// MessageData.
        /// </summary>
        public byte[] DeviceData { get; private set; }

        public RP1210LinkData(float timeStamp, byte echo, byte checksum, byte[] messageData, byte[] deviceData)
        {
            TimeStamp = timeStamp;
            Echo = echo;
            Checksum = checksum;
            MessageData = messageData;
            DeviceData = deviceData;
        }
    }

    [AlbeRixName("RP1210 Device")]
    public class RP1210ComLink : BaseComLink, IJ1939Link
    {
        public override event EventHandler<ComLinkDataEventArgs> DataReceived;

        public override event EventHandler<ComLinkDataEventArgs> DataSent;

        public override event EventHandler<ComLinkStatusEventArgs> StatusReceived;

        public override bool SendAndWaitThrowOnFail { get; set; }

        /// <summary>
        /// Static, so sends, commands and queue clears from every RP1210ComLink instance serialize
        /// against each other.
        /// </summary>
        private static Lock _lock = new Lock();

        private IComEndPoint _endPoint;

        private object _endPointLock = new object();

        /// <summary>
        /// Mirrors the last value passed to SetEchoState; the reader and ExtractPacket both use it
        /// to skip the echo byte at offset 4.
        /// </summary>
        private bool _echoState;

        /// <summary>
        /// When true, the reader treats the final byte of each frame as a checksum and strips it.
        /// </summary>
        private bool _rp1210RawMode;

        /// <summary>
        /// Reply to the GetStateCommand sent on connect; null if the endpoint answers with another
        /// result type.
        /// </summary>
        private GetStateCommand.CommandResult _rp1210State;

        public override DeviceState State { get; protected set; } = DeviceState.Disconnected;

        public RP1210ComLink()
        {
        }

        #region IComLink Implementation
        public override void Connect(IEndPointInfo endPointInfo)
        {
            Log.LibLog.Trace(string.Format("Connecting communications link [{0}]", this.GetType()));
            Log.LibLog.Trace("Connecting with endpoint: " + endPointInfo.ToString());
            // PreConnect runs only after any earlier connection is fully released.
            this.Disconnect();
            PreConnect(endPointInfo);
            OnStatusReceived(this, new ComLinkStatusEventArgs(ComLinkStatusEventArgs.EventType.Connecting));
            try
            {
                _endPoint = Activator.CreateInstance(endPointInfo.EndPointType) as IComEndPoint;
                _endPoint.DataAvailable += _endPoint_DataAvailable;
                _endPoint.EndPointStateChanged += _endPoint_EndPointStateChanged;
                _endPoint.Connect(endPointInfo);

                ConnectedEndPoint = endPointInfo;

                // Raw mode and echo are reset on every connect so the parse offsets match the
                // device: with both off, the payload starts at byte 4 and runs to the end.
                _rp1210RawMode = false;
                SetEchoState(false);

                // All filters are set to pass so no traffic is blocked until callers add filters.
                ClearAllFilters();

                // Goes through SendEndPointCommand and so through the shared lock.
                _rp1210State = SendEndPointCommand(new GetStateCommand()) as GetStateCommand.CommandResult;

                // Reached only after every setup command succeeded; any exception before this goes
                // to the catch with State not Connected.
                State = DeviceState.Connected;
                PostConnect(endPointInfo);
                OnStatusReceived(this, new ComLinkStatusEventArgs(ComLinkStatusEventArgs.EventType.Connected));
            }
            catch (Exception)
            {
                // State is not Connected, so Disconnect would leave the endpoint open: release it here
                if (_endPoint != null)
                {
                    ReleaseEndPoint();
                }

                // Subscribers are told of the failure, and the original exception still reaches
                // the caller.
                OnStatusReceived(this, new ComLinkStatusEventArgs(ComLinkStatusEventArgs.EventType.ConnectionFailed));
                throw;
            }
        }

        public override void Disconnect()
        {
            // Error is accepted as well, so a link that the endpoint-error handler moved to Error
            // can still be torn down.
            if (State == DeviceState.Connected || State == DeviceState.Error)
            {
                Log.LibLog.Trace(string.Format("Disconnecting communications link [{0}]", this.GetType()));
                OnStatusReceived(this, new ComLinkStatusEventArgs(ComLinkStatusEventArgs.EventType.Disconnecting));
                // PreDisconnect runs outside the try, so an exception from it skips the
                // DisconnectFailed event.
                PreDisconnect();
                try
                {
                    if (_endPoint != null)
                    {
                        ReleaseEndPoint();
                        // State returns to Disconnected only when an endpoint was actually held.
                        State = DeviceState.Disconnected;
                        PostDisconnect();
                        OnStatusReceived(this, new ComLinkStatusEventArgs(ComLinkStatusEventArgs.EventType.Disconnected));
                    }
                }
                catch (Exception)
                {
                    OnStatusReceived(this, new ComLinkStatusEventArgs(ComLinkStatusEventArgs.EventType.DisconnectFailed));
                    throw;
                }
            }
        }

        public override void Send(IComLinkData data)
        {
            return;
        }

        public override void Send(params byte[] data)
        {
            // With the base transmit queue enabled the bytes are queued; otherwise they go
            // straight out through EndPointSend under the shared lock.
            if (TxQueueEnabled)
                QueuePacket(new QueuedTxPacket(data));
            else
                EndPointSend(data);
        }

        /// <summary>
        /// Builds a 6-byte header followed by the data: PGN low, middle and high bytes, priority,
        /// source address, then Ps. PGN 0xFECA, priority 6, source 0x00, Ps 0xFF and 8 data bytes
        /// give CA FE 00 06 00 FF plus the 8 bytes, 14 in all.
        /// </summary>
        void IJ1939Link.Send(J1939Packet packet)
        {
            byte[] nData = new byte[packet.Data.Length + 6];
            // For more than 8 data bytes the low PGN byte is sent as 0.
            if (packet.Data.Length > 8)
                nData[0] = 0x00;
            else
                nData[0] = (byte)(packet.PGN & 0xFF);

            nData[1] = (byte)((packet.PGN & 0x00FF00) >> 8);
            nData[2] = (byte)((packet.PGN & 0xFF0000) >> 16);
            nData[3] = (byte)(packet.Priority);
            nData[4] = packet.SourceAddress;
            nData[5] = packet.Ps;

            Array.Copy(packet.Data, 0, nData, 6, packet.Data.Length);

            Send(nData);
        }

        /// <summary>
        /// Frame layout in DeviceData: four leading bytes, one echo byte when echo is on, then
        /// three PGN bytes low byte first, priority, source and destination, and the data after
        /// that. With echo off the header starts at 4 and the data at 10; a frame shorter than that
        /// throws.
        /// </summary>
        J1939Packet IJ1939Link.ExtractPacket(IComLinkData data)
        {
            var offset = 4;
            if (_echoState)
                offset++;

            var headerLength = 3 + 1 + 1 + 1;
            var index = offset + headerLength;

            var packet = new J1939Packet();
            // Bytes CA FE 00 give PGN 0xFECA.
            packet.PGN = (data.DeviceData[offset + 2] << 16) | (data.DeviceData[offset + 1] << 8) | data.DeviceData[offset];
            packet.Priority = data.DeviceData[offset + 3];
            packet.SourceAddress = data.DeviceData[offset + 4];
            packet.Data = new byte[data.DeviceData.Length - index];
            Array.Copy(data.DeviceData, index, packet.Data, 0, packet.Data.Length);

            // A PDU format byte of 239 or less ORs the destination into the low byte: 00 EA 00
            // with destination 0x21 gives 0xEA21; 0xFE leaves 0xFECA unchanged.
            if (data.DeviceData[offset + 1] <= 239)
                packet.PGN |= data.DeviceData[offset + 5];

            return packet;
        }

        void IJ1939Link.SendAddressClaim(byte[] name, byte sourceAddress)
        {
            // Always claims in blocking mode.
            ClaimAddress(sourceAddress, name, true);
        }

        public override IComLinkData SendAndWait(IComLinkData data, int timeout, Func<IComLinkData, bool> predicate = null, bool throwOnTimeout = true)
        {
            return null;
        }

        public override IComLinkData SendAndWait(byte[] data, int timeout, Func<IComLinkData, bool> predicate = null, bool throwOnTimeout = true)
        {
            return null;
        }

        public override bool RebootDevice(int timeout = 1500)
        {
            return false;
        }

        public override DeviceStatus GetDeviceStatus(int timeout = 300)
        {
            return null;
        }

        public override T GetProtocolEngine<T>()
        {
            return (T)EngineStarter.Make(typeof(T), this);
        }

        public override IComEngine GetProtocolEngine(Type t)
        {
            return EngineStarter.Make(t, this);
        }

        public override System.Collections.Generic.IList<IComLinkCaps> GetCapabilities()
        {
            return null;
        }

        public override IEndPointCommandResult SendEndPointCommand(IEndPointCommand command)
        {
            // The using block releases the shared lock even when SendCommand throws.
            using (Lock())
            {
                return _endPoint.SendCommand(command);
            }
        }

        public void FilterStandardId(uint mask)
        {
            return;
        }

        public void FilterExtendedId(uint mask)
        {
            return;
        }

        /// <summary>
        /// Returns the device's short result, or 0 when the reply is not an RP1210 CommandResult,
        /// null included.
        /// </summary>
        public short SendRP1210Command(RP1210API.Command command, byte[] data)
        {
            var res = SendEndPointCommand(new RP1210Command(command, data));
            if (res is RP1210Command.CommandResult)
                return (res as RP1210Command.CommandResult).Result;
            return 0;
        }

        public int SetEchoState(bool setOn)
        {
            // Sends a single byte, 1 for on and 0 for off.
            var res = SendRP1210Command(RP1210API.Command.SetEchoTransmittedMessages, new[] { Convert.ToByte(setOn) });
            // Recorded whatever the device returned, so parsing follows the requested echo state.
            _echoState = setOn;
            return res;
        }

        public int ClearAllFilters()
        {
            // Takes no argument bytes.
            return SendRP1210Command(RP1210API.Command.SetAllFilterStatesToPass, new byte[0]);
        }

        public int SetFilterModeJ1939(RP1210API.FilterMode mode)
        {
            var data = new byte[1] { (byte)mode };
            return SendRP1210Command(RP1210API.Command.SetJ1939FilterType, data);
        }

        public int SetFilterJ1939(int pgn)
        {
            return SetFilterJ1939(RP1210API.FilterType.PGN, pgn, 0, 0);
        }

        public int SetFilterJ1939(int pgn, byte source)
        {
            return SetFilterJ1939(RP1210API.FilterType.PGN | RP1210API.FilterType.Source, pgn, source, 0);
        }

        public int SetFilterJ1939(int pgn, byte source, byte dest)
        {
            return SetFilterJ1939(RP1210API.FilterType.PGN | RP1210API.FilterType.Source | RP1210API.FilterType.Destination, pgn, source, dest);
        }

        public int SetFilterJ1939(byte source)
        {
            return SetFilterJ1939(RP1210API.FilterType.Source, 0, source, 0);
        }

        /// <summary>
        /// Builds 7 bytes: flags, three PGN bytes at 1 to 3, byte 4 left at 0xFF, source at 5 and
        /// destination at 6. Fields whose flag is not set stay 0xFF, so the zeros passed by the
        /// shorter overloads never reach the device. For PGN 0xFECA and source 0x00 the array is
        /// flags, the first three bytes of Pgn.ToBytes(0xFECA), FF, 00, FF.
        /// </summary>
        public int SetFilterJ1939(RP1210API.FilterType filterType, int pgn, byte source, byte dest)
        {
            var data = new byte[7];
            for (var i = 0; i < data.Length; i++)
                data[i] = 0xFF;
            data[0] = (byte)filterType;
            if ((filterType & RP1210API.FilterType.PGN) == RP1210API.FilterType.PGN)
                Array.Copy(Pgn.ToBytes(pgn), 0, data, 1, 3);
            if ((filterType & RP1210API.FilterType.Source) == RP1210API.FilterType.Source)
                data[5] = source;
            if ((filterType & RP1210API.FilterType.Destination) == RP1210API.FilterType.Destination)
                data[6] = dest;

            return SendRP1210Command(RP1210API.Command.SetMessageFilteringForJ1939, data);
        }

        /// <summary>
        /// Builds 10 bytes: the address at 0, the name bytes from 1, and the mode at 9, which is 0
        /// to block until complete and 2 otherwise. An 8-byte name fills bytes 1 to 8; a 9-byte
        /// array reaches byte 9, which the mode then overwrites, and anything longer makes
        /// Array.Copy throw.
        /// </summary>
        public int ClaimAddress(byte address, byte[] data, bool blockUntilComplete)
        {
            var buff = new byte[10];
            buff.SetAll<byte>(255);
            buff[0] = address;
            Array.Copy(data, 0, buff, 1, data.Length);
            buff[9] = (byte)(blockUntilComplete ? 0 : 2);
            return SendRP1210Command(RP1210API.Command.ProtectJ1939Address, buff);
        }

        public override void ClearRxQueue()
        {
            using (Lock())
            {
                _endPoint.ClearRxQueue();
            }
        }

        public override Lock.LockHandle Lock()
        {
            // Callers must dispose the returned handle, as the using blocks here do, to release
            // the lock.
            return _lock.Acquire();
        }

        protected override void EndPointSend(byte[] data)
        {
            using (Lock())
            {
                _endPoint.Send(data);
            }
        }

        #endregion

        #region Private Functions

        /// <summary>
        /// Detaches from the endpoint, disconnects it if it is connected (or in error) and lets it go.
        /// </summary>
        private void ReleaseEndPoint()
        {
            // Unhooking the state handler first means a Disconnected event raised while the
            // endpoint disconnects does not call back into Disconnect.
            _endPoint.EndPointStateChanged -= _endPoint_EndPointStateChanged;
            if (_endPoint.State == EndPointState.Connected || _endPoint.State == EndPointState.Error)
                _endPoint.Disconnect();

            _endPoint.DataAvailable -= _endPoint_DataAvailable;
            _endPoint = null;
            ConnectedEndPoint = null;
        }

        /// <summary>
        /// Drains the endpoint one frame at a time under the per-instance lock; any exception ends
        /// this pass of the loop and is logged, not rethrown.
        /// </summary>
        private void _endPoint_DataAvailable(object sender, EndPointDataAvailableEventArgs e)
        {
            lock (_endPointLock)
            {
                try
                {
                    while (_endPoint.BytesAvailable > 0)
                    {
                        var lenData = _endPoint.Receive(2, 1000);
                        // Two-byte big-endian length prefix: 00 0E means a 14-byte frame follows.
                        var len = (lenData[0] << 8) | lenData[1];

                        var data = _endPoint.Receive(len, 1000);

                        // The payload is the frame minus its four leading bytes, minus one more
                        // for an echo byte and one for a checksum: a 14-byte frame with echo on
                        // gives 9 bytes copied from index 5.
                        var msgLen = data.Length - 4;
                        var offset = 4;

                        float timeStamp = 0;
                        var echo = (byte)0;
                        var checksum = (byte)0;

                        if (_echoState)
                        {
                            msgLen--;
                            offset++;
                            echo = data[4];
                        }

                        if (_rp1210RawMode)
                        {
                            msgLen--;
                            checksum = data[data.Length - 1];
                        }

                        var buff = new byte[msgLen];

                        Array.Copy(data, offset, buff, 0, buff.Length);

                        // The timestamp is always 0 here; the full frame goes along as DeviceData
                        // for ExtractPacket.
                        OnDataReceived(this, new ComLinkDataEventArgs(new RP1210LinkData(timeStamp, echo, checksum, buff, data)));
                    }
                }
                catch (Exception ex)
                {
                    Log.EndPointLog.ErrorException("Error reading packet.", ex);
                }
            }
        }

        private void _endPoint_EndPointStateChanged(object sender, EndPointStateChangedArgs e)
        {
            // An error only marks the link and reports it with the endpoint's exception; teardown
            // is left to a later Disconnect, which accepts Error.
            if (e.NewState == EndPointState.Error)
            {
                State = DeviceState.Error;
                OnStatusReceived(this, new ComLinkStatusEventArgs(ComLinkStatusEventArgs.EventType.Error, e.Exception));
            }
            else if (e.NewState == EndPointState.Disconnected)
            {
                // An endpoint that drops on its own has the link released through the normal
                // Disconnect path.
                Disconnect();
            }
        }

        protected override void OnDataReceived(object sender, ComLinkDataEventArgs e)
        {
            // The base hook runs before this class's subscribers.
            base.OnDataReceived(sender, e);

            var evHandler = DataReceived;

            // Subscriber exceptions are logged and swallowed so the read loop keeps draining.
            try
            {
                if (evHandler != null)
                    evHandler(sender, e);
            }
            catch (Exception ex)
            {
                Log.EndPointLog.ErrorException("Error raising OnDataReceived", ex);
            }
        }

        private void OnStatusReceived(object sender, ComLinkStatusEventArgs e)
        {
            // Handler exceptions are not caught here and propagate into Connect, Disconnect or the
            // state handler.
            var evHandler = StatusReceived;
            if (evHandler != null)
                evHandler(sender, e);

            Log.LibLog.Trace($"ComLink Status: [{e.Event.ToString()}]");
        }

        #endregion
    }
}
