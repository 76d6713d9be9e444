/*
 * Drives a device reached through a pluggable endpoint, framing each command with SmartLinkData
 * and turning the byte stream that comes back into packets. Connect creates the endpoint, wires
 * its DataAvailable event to the reader, collects its attributed feature methods for later calls
 * by name, and sends a sync command. Every write goes through one locked helper. SendAndWait parks
 * a SynchronousSendBlock in a field, and the receive handler checks that block against each
 * incoming packet before raising DataReceived. The CAN members map ids onto the device's four id
 * bytes for sending, filtering and decoding, and the setup commands (masks, filters, baud rates,
 * reboot) are built on Send and SendAndWait.
 */
using System;
using System.Collections.Generic;
using System.Text;
using PRIVIVAN.AlbeRix.Base;
using PRIVIVAN.AlbeRix.EndPoints;
using System.Reflection;
using System.Threading;
using PRIVIVAN.AlbeRix.Helpers;
using PRIVIVAN.AlbeRix.ComEngine.CAN;

namespace PRIVIVAN.AlbeRix.ComLinks.SmartLink
{
    [AlbeRixName( "Smartlink" )]
    public class SmartLink : IComLink, ICANLink
    {

        #region Class Variables

        /// <summary>
        /// Set by Connect and cleared by Disconnect. Most members call it directly, so they need a
        /// connected link.
        /// </summary>
        private IComEndPoint _endPoint;
        /// <summary>
        /// Lock used only by EndPointSend, so writes from different threads do not interleave on
        /// the endpoint; the receive handler locks on the instance instead.
        /// </summary>
        private readonly object _syncRoot = new object();
        /// <summary>
        /// The pending SendAndWait, read by ReleaseBlockedSend on the receive thread; null while no
        /// call is waiting.
        /// </summary>
        private SynchronousSendBlock _syncBlock;
        /// <summary>
        /// Platform tick count taken after each write attempt in EndPointSend, whether the write
        /// succeeded or threw.
        /// </summary>
        private long _lastPacketSentTime;
        /// <summary>
        /// When false, SendAndWait returns null on timeout instead of throwing, whatever its own
        /// throwOnTimeout argument says.
        /// </summary>
        private bool _sendAndWaitThrowOnFail = true;
        /// <summary>
        /// Milliseconds the reader waits for a packet's body and CRC once its header has arrived;
        /// RebootDevice lowers it to 200 while it scans baud rates.
        /// </summary>
        private int _dataBodyTimeout = 1000;
        private const int _packetSpacingTime = 250;
        /// <summary>
        /// Device code byte for each SerialBaudRate, filled from enum attributes in the
        /// constructor; its keys are also the rates RebootDevice tries.
        /// </summary>
        private Dictionary<SerialBaudRate, byte> _serialBaudMapping;
        /// <summary>
        /// Maps a feature name to a delegate that invokes the endpoint method; rebuilt on each
        /// Connect.
        /// </summary>
        private IDictionary<string, object> _endPointMethods;
        /// <summary>
        /// Starts empty, and GetCapabilities hands out this same list instance.
        /// </summary>
        private readonly IList<IComLinkCaps> _capabilities;
        /// <summary>
        /// Last result of GetIdBlock, read only by ToString.
        /// </summary>
        private IdBlock _cachedIdBlock;



        #endregion

        public event EventHandler<ComLinkDataEventArgs> DataReceived;

        public event EventHandler<ComLinkDataEventArgs> DataSent;

        public event EventHandler<ComLinkStatusEventArgs> StatusReceived;


        /// <summary>
        /// Filled from the four big-endian capability bytes in GetIdBlock; a value with unnamed
        /// bits formats as a plain number in IdBlock.ToString.
        /// </summary>
        [Flags]
        public enum SoftwareCapFlags
        {
            None = 0x00,
            J1939 = 0x01,
            Iso15765 = 0x02,
            Kw71 = 0x04,
            Kw2000 = 0x08,
            J1979 = 0x10
        }

        [Flags]
        public enum EcuSupportFlags
        {
            None = 0x00,
            MSE10 = 0x01,
            MSE11 = 0x02,
            MSE = MSE10 | MSE11,
            Visteon = 0x04,
            Ficht = 0x08,
            Weber7A = 0x10,
            Weber7B = 0x20,
            Kokusan = 0x40,
            WeberM7 = 0x80,
            /// <summary>
            /// A combination: 0x80 | 0x20 = 0xA0, so HasFlag(BoschG2) needs both the WeberM7 and
            /// Weber7B bits.
            /// </summary>
            BoschG2 = WeberM7 | Weber7B,
            MBE = 0x100,
            PCM60S = 0x200,
            PCM60R = 0x400
        }

        /// <summary>
        /// Device identity decoded by GetIdBlock from 38 bytes taken from two replies.
        /// </summary>
        public class IdBlock
        {
            public byte ApplicationId;
            public string SoftwareVersion;
            public SoftwareCapFlags SoftwareCapabilities;
            public EcuSupportFlags SupportedEcus;

            public DateTime SoftwareDate;
            public string CustomerPartNumber;

            public override string ToString()
            {
                // Joins the fields with '/'; the flag words print by member name and the date in
                // the current culture's format.
                return ApplicationId + "/" + SoftwareVersion + "/" + SoftwareCapabilities + "/" + SupportedEcus + "/" + SoftwareDate + "/" + CustomerPartNumber;
            }
        }


        #region Public Properties

        public DeviceState State { get; private set; }

        /// <summary>
        /// Read by every SendAndWait. GetDeviceStatus sets it false for the length of its call and
        /// restores it afterwards.
        /// </summary>
        public bool SendAndWaitThrowOnFail
        {
            get { return _sendAndWaitThrowOnFail; }
            set { _sendAndWaitThrowOnFail = value; }
        }

        int DataBodyTimeout
        {
            get { return _dataBodyTimeout; }
            set { _dataBodyTimeout = value; }
        }

        #endregion

        #region Constructors

        public SmartLink()
        {
            State = DeviceState.Disconnected;

            _serialBaudMapping = new Dictionary<SerialBaudRate, byte>();
            _capabilities = new List<IComLinkCaps>();

            // Each enum value and attribute pair the helper reports is stored with the attribute
            // value as a byte. Convert.ToByte throws for values outside 0 to 255, and Add throws
            // on a repeated enum value.
            Reflect.EnumerateEnumAttributes<SerialBaudRate, AlbeRixValueAttribute>((e, a) => _serialBaudMapping.Add(e, Convert.ToByte(a.Value)));
        }

        #endregion

        #region IComLink Implementation

        public IEndPointInfo ConnectedEndPoint { get; protected set; }

        /// <summary>
        /// Raises Connecting, drops any current connection, then builds and connects a fresh
        /// endpoint of the type named by endPointInfo. A failure at any step raises
        /// ConnectionFailed carrying the exception, then rethrows it.
        /// </summary>
        public void Connect( IEndPointInfo endPointInfo )
        {
            try
            {
                OnStatusReceived( this, new ComLinkStatusEventArgs( ComLinkStatusEventArgs.EventType.Connecting, null ) );

                if( State == DeviceState.Connected )
                    Disconnect();

                // Activator needs a public parameterless constructor. A type that is not an
                // IComEndPoint leaves _endPoint null, and the next line throws.
                _endPoint = Activator.CreateInstance( endPointInfo.EndPointType ) as IComEndPoint;
                // Subscribed before Connect so bytes that arrive while connecting still reach the
                // reader.
                _endPoint.DataAvailable += _endPoint_DataReceived;
                _endPoint.Connect( endPointInfo );

                ConnectedEndPoint = endPointInfo;
                State = DeviceState.Connected;

                _endPointMethods = new Dictionary<string, object>();

                var methods = _endPoint.GetType().GetMethods();
                foreach( var method in methods )
                {
                    var attrs = method.GetCustomAttributes( typeof( EndPointFeatureAttribute ), true );
                    if( attrs.Length != 0 )
                    {
                        var featureAttr = attrs[ 0 ] as EndPointFeatureAttribute;
                        // The delegate reads the _endPoint field when it is called, not when it is
                        // built, so it targets whichever endpoint is current. A repeated
                        // MethodName makes Add throw and fails the connect.
                        _endPointMethods.Add( featureAttr.MethodName, new Action<object[]>( p => method.Invoke( _endPoint, p ) ) );
                    }
                }

                // Sends an empty-bodied SyncModes packet without waiting for a reply; the caller
                // then blocks 1200 ms before Connected is raised.
                Send( SmartLinkCommand.SyncModes, new byte[ 0 ] );

                System.Threading.Thread.Sleep( 1200 );

                OnStatusReceived( this, new ComLinkStatusEventArgs( ComLinkStatusEventArgs.EventType.Connected, null ) );
            }
            catch( Exception e )
            {
                OnStatusReceived( this, new ComLinkStatusEventArgs( ComLinkStatusEventArgs.EventType.ConnectionFailed, e ) );
                throw;
            }
        }


        /// <summary>
        /// Tears down only while State is Connected, but raises Disconnecting and Disconnected
        /// either way. An exception raises DisconnectFailed and is rethrown.
        /// </summary>
        public void Disconnect()
        {
            try
            {
                OnStatusReceived( this, new ComLinkStatusEventArgs( ComLinkStatusEventArgs.EventType.Disconnecting, null ) );

                if( State == DeviceState.Connected )
                {
                    if( _endPoint != null )
                        if( _endPoint.State == EndPointState.Connected )
                            _endPoint.Disconnect();

                    // Unhooking stops the discarded endpoint from calling the reader after the
                    // link has let it go.
                    _endPoint.DataAvailable -= _endPoint_DataReceived;
                    _endPoint = null;
                    ConnectedEndPoint = null;
                    State = DeviceState.Disconnected;
                }

                OnStatusReceived( this, new ComLinkStatusEventArgs( ComLinkStatusEventArgs.EventType.Disconnected, null ) );
            }
            catch
            {
                OnStatusReceived( this, new ComLinkStatusEventArgs( ComLinkStatusEventArgs.EventType.DisconnectFailed, null ) );
                throw;
            }

        }

        public void FlushReceiveBuffers()
        {
            _endPoint.FlushReceiveBuffers();
        }

        /// <summary>
        /// Writes the packet's full device bytes (header, body and CRC), then raises DataSent with
        /// the same object.
        /// </summary>
        public void Send( IComLinkData data )
        {
            EndPointSend( data.DeviceData );

            if( DataSent != null )
                DataSent( this, new ComLinkDataEventArgs( data ) );
        }

        /// <summary>
        /// Frames the command and body with flag 0 and writes the frame. It then splits the frame
        /// into its 4-byte header and the rest to rebuild a SmartLinkData for DataSent, which
        /// rechecks the CRC just computed.
        /// </summary>
        public void Send( SmartLinkCommand command, params byte[] data )
        {
            byte[] d = new byte[ 1 + data.Length ];
            d[ 0 ] = (byte) command;
            Array.Copy( data, 0, d, 1, data.Length );
            var packet = SmartLinkData.ToPacket( command, 0, data );
            EndPointSend( packet );

            byte[] h = new byte[ 4 ];
            byte[] b = new byte[ packet.Length - 4 ];
            Array.Copy( packet, h, 4 );
            Array.Copy( packet, 4, b, 0, packet.Length - 4 );

            var slData = new SmartLinkData( new SmartLinkData.SLDeviceDataHeader( h ), b );

            if( DataSent != null )
                DataSent( this, new ComLinkDataEventArgs( slData ) );
        }

        /// <summary>
        /// Takes the first byte as the command and the rest as the body, so {cmd, 0x01, 0x02} sends
        /// cmd with a 2-byte body. An empty array throws IndexOutOfRangeException.
        /// </summary>
        public void Send( params byte[] data )
        {
            var cmd = (SmartLinkCommand) data[ 0 ];
            var body = new byte[ data.Length - 1 ];
            Array.Copy( data, 1, body, 0, body.Length );
            Send( cmd, body );
        }

        /// <summary>
        /// Treats data as a complete frame: the command is at index 3, the flag at 2, and the body
        /// sits between the 4-byte header and the 2-byte CRC, so a 9-byte frame gives a 3-byte
        /// body. The frame is rebuilt with a recomputed CRC before the call moves on to the
        /// SmartLinkData overload.
        /// </summary>
        public IComLinkData SendAndWait( byte[] data, int timeout, Func<IComLinkData, bool> predicate = null, bool throwOnTimeout = true )
        {
            var cmd = (SmartLinkCommand) data[ 3 ];
            var body = new byte[ data.Length - 6 ];
            Array.Copy( data, 4, body, 0, body.Length );

            return SendAndWait( new SmartLinkData( cmd, data[ 2 ], body ), timeout, predicate, throwOnTimeout );
        }

        /// <summary>
        /// Frames with flag 0 and goes through the byte-array overload, which unpacks and reframes
        /// it. The result is null when nothing matched and throwing is switched off.
        /// </summary>
        public SmartLinkData SendAndWait( SmartLinkCommand command, byte[] data, int timeout )
        {
            return SendAndWait( SmartLinkData.ToPacket( command, 0x00, data ), timeout ) as SmartLinkData;
        }

        public SmartLinkData SendAndWait( SmartLinkCommand command, int timeout, params byte[] data )
        {
            return SendAndWait( command, data, timeout );
        }

        /// <summary>
        /// Registers the wait before sending, so a reply that comes back at once still finds the
        /// block. The receive handler sets the signal either with a matching Response or with a
        /// TimeoutException when a packet arrives after the time has run out.
        /// </summary>
        public SmartLinkData SendAndWait( SmartLinkData data, int timeout, Func<IComLinkData, bool> predicate = null, bool throwOnTimeout = true )
        {
            this._syncBlock = new SynchronousSendBlock( timeout, ResolveSendAndWaitPredicate( data, predicate ) );


            try
            {
                Send( data );

                // If signalled, a match returns Response, and a late packet returns null or throws
                // the stored TimeoutException when both throw flags are on. If not signalled
                // within timeout ms, the same flags decide between throwing and returning null.
                if( this._syncBlock.Signal.WaitOne( timeout, false ) )
                {
                    if( _syncBlock.TimeoutException != null && SendAndWaitThrowOnFail && throwOnTimeout )
                        throw ( _syncBlock.TimeoutException );

                    return _syncBlock.Response;
                }
                else
                {
                    //No Response
                    if( SendAndWaitThrowOnFail && throwOnTimeout )
                        throw new TimeoutException( "No response to packet: " + data.ToString() + " after " + timeout.ToString()
                            + " ms" );

                    return null;
                }


            }
            finally
            {
                // Clearing the field lets later packets pass through ReleaseBlockedSend without
                // being matched to this call.
                _syncBlock = null;
            }
        }

        public IComLinkData SendAndWait( IComLinkData data, int timeout, Func<IComLinkData, bool> predicate = null, bool throwOnTimeout = true )
        {
            // An argument that is not a SmartLinkData becomes null here, and the send then fails
            // with a NullReferenceException.
            return SendAndWait( data as SmartLinkData, timeout, predicate, throwOnTimeout );
        }

  

        #endregion

        /// <summary>
        /// Runs action through Looper.Loop with a count of numRetries + 1 and returns its result.
        /// If it throws, the exception is rethrown unless nothrow is set, in which case the result
        /// is false.
        /// </summary>
        private bool Execute( Func<bool> action, int timeout, int numRetries, bool nothrow )
        {
            var result = true;

            try
            {
                result = Looper.Loop<object>( numRetries + 1, null, s => action(), 0 );
            }
            catch( Exception )
            {
                if( !nothrow )
                    throw;

                result = false;
            }

            return result;
        }

        /// <summary>
        /// Calls an endpoint feature collected by Connect, passing the arguments as one object
        /// array; a name the endpoint does not offer is skipped silently. Connect must have run
        /// first, because the dictionary starts null.
        /// </summary>
        void InvokeEndPointMethod( string name, params object[] parameters )
        {
            if( _endPointMethods.ContainsKey( name ) )
                ( (dynamic) _endPointMethods[ name ] )( parameters );
        }

        #region SmartLink Interface

        /// <summary>
        /// RXM0 selects receive buffer 0 and RXM1 buffer 1. The value follows as four big-endian
        /// bytes, so 0xFF0F0000 sends {buffer, FF, 0F, 00, 00}. A timeout of 0 sends without
        /// waiting and returns null.
        /// </summary>
        public SmartLinkData SetHardwareMask( SmartLinkCANFilterMask mask, uint value, int timeout = 0 )
        {
            byte rxBuffer = 0x00;

            if( mask == SmartLinkCANFilterMask.RXM1 )
                rxBuffer = 0x01;

            byte[] body = new byte[] { rxBuffer, (byte) ( ( value & 0xFF000000 ) >> 24 ), (byte) ( ( value & 0x00FF0000 ) >> 16 ), (byte) ( ( value & 0x0000FF00 ) >> 8 ), (byte) ( ( value & 0x000000FF ) ) };

            SmartLinkData response = null;
            if( timeout == 0 )
                Send( SmartLinkCommand.CanRxMask, body );
            else
                response = SendAndWait( SmartLinkCommand.CanRxMask, body, timeout );

            return response;
        }

        /// <summary>
        /// RXF0 and RXF1 belong to buffer 0, and every other filter to buffer 1. The body layout
        /// and timeout handling match SetHardwareMask.
        /// </summary>
        public SmartLinkData SetHardwareFilter( SmartLinkCANFilter filter, uint value, int timeout = 0 )
        {
            byte rxBuffer = 0x01;

            if( filter == SmartLinkCANFilter.RXF0 || filter == SmartLinkCANFilter.RXF1 )
                rxBuffer = 0x00;

            byte[] body = new byte[] { rxBuffer, (byte) ( ( value & 0xFF000000 ) >> 24 ), (byte) ( ( value & 0x00FF0000 ) >> 16 ), (byte) ( ( value & 0x0000FF00 ) >> 8 ), (byte) ( ( value & 0x000000FF ) ) };

            SmartLinkData response = null;
            if( timeout == 0 )
                Send( SmartLinkCommand.CanRxFilter, body );
            else
                response = SendAndWait( SmartLinkCommand.CanRxFilter, body, timeout );

            return response;
        }

        /// <summary>
        /// Tells the device the new rate, then switches the endpoint to the same rate, waits 100 ms
        /// and asks for status. The attempt returns false when no status reply arrives. A rate
        /// missing from _serialBaudMapping throws KeyNotFoundException inside the attempt.
        /// </summary>
        public bool SetSerialBaudRate( SerialBaudRate rate, int timeout = 350, int numRetries = 1, bool nothrow = false )
        {
            return Execute( () =>
                {
                    SendAndWait( SmartLinkCommand.SetSerialBaudRate, timeout, _serialBaudMapping[ rate ] );
                    InvokeEndPointMethod( "SerialBaudRate", (int) rate );
                    System.Threading.Thread.Sleep( 100 );

                    if( !GetDeviceStatus( 300 ).DeviceReady )
                    {
                        return false;
                    }

                    return true;
                }, 25, numRetries, nothrow );
        }

        /// <summary>
        /// Tries each rate in _serialBaudMapping in turn: the endpoint is set to that rate, a Reset
        /// is sent and awaited, and the endpoint then moves to 115200 and rests 200 ms. The first
        /// rate that runs without throwing ends the search; after a failure its exception is kept
        /// and the next rate is tried. The body-read timeout drops to 200 ms for the scan and is
        /// restored afterwards.
        /// </summary>
        public bool RebootDevice( int timeout = 200, int numRetries = 1, bool nothrow = false )
        {
            bool result = false;
            Exception exception = null;

            var savedBodyTimeout = DataBodyTimeout;
            DataBodyTimeout = 200;

            foreach (var value in _serialBaudMapping.Keys)
            {
                try
                {
                    FlushReceiveBuffers();
                    InvokeEndPointMethod( "SerialBaudRate", (int) value );

                    // nothrow is false here, so a failed reset throws into the catch below and the
                    // loop moves on to the next rate.
                    if( Execute( () =>
                        {
                            SendAndWait( SmartLinkCommand.Reset, timeout, Array.Empty<byte>() );
                            InvokeEndPointMethod( "SerialBaudRate", 115200 );
                            Thread.Sleep( 200 );

                            return true;

                        }, 25, numRetries, false ) )
                        result = true;

                    exception = null;
                    break;
                }
                catch( Exception e )
                {
                    exception = e;
                }
            }

            DataBodyTimeout = savedBodyTimeout;

            // With nothrow set, returns false after every rate has failed, instead of throwing the
            // last rate's exception.
            if( nothrow )
                return result;

            if( exception != null )
                throw exception;

            return result;
        }

        /// <summary>
        /// Uses 2 retries and returns false rather than throwing when no rate works.
        /// </summary>
        public bool RebootDevice( int timeout = 1500 )
        {
            return RebootDevice( timeout, 2, true );
        }

        /// <summary>
        /// A timeout of 0 writes the Reset without waiting and returns null; otherwise it waits
        /// that long for the reply.
        /// </summary>
        public SmartLinkData Reset( int timeout = 0 )
        {
            SmartLinkData s = null;

            if( timeout == 0 )
                Send( SmartLinkCommand.Reset, new byte[ 0 ] );
            else
                s = SendAndWait( SmartLinkCommand.Reset, Array.Empty<byte>(), timeout );

            return s;
        }

        /// <summary>
        /// The rate goes out as its enum value cast to one byte.
        /// </summary>
        public SmartLinkData SetIsoBaudRate( IsoBaudRate baudRate, int timeout = 0 )
        {
            SmartLinkData s = null;

            if( timeout == 0 )
                Send( SmartLinkCommand.SetIsoBaudRate, (byte) baudRate );
            else
                s = SendAndWait( SmartLinkCommand.SetIsoBaudRate, timeout, (byte) baudRate );

            return s;
        }

        /// <summary>
        /// Asks for status with throwing switched off, so a timeout gives null instead of an
        /// exception; the old setting is put back in the finally. DeviceReady only says whether a
        /// reply arrived, not what it contained.
        /// </summary>
        public DeviceStatus GetDeviceStatus( int timeout = 300 )
        {
            var savedThrowOnFail = SendAndWaitThrowOnFail;
            SendAndWaitThrowOnFail = false;

            SmartLinkData result;
            try
            {
                result = SendAndWait( SmartLinkCommand.GetStatus, Array.Empty<byte>(), timeout );
            }
            finally
            {
                SendAndWaitThrowOnFail = savedThrowOnFail;
            }

            DeviceStatus ds = new DeviceStatus();

            if( result == null )
                ds.DeviceReady = false;
            else
                ds.DeviceReady = true;

            return ds;
        }

        /// <summary>
        /// Builds a 38-byte block from the first 12 body bytes of a GetStatus reply and the first
        /// 26 of a GetIdentProperties reply; a shorter body makes Array.Copy throw. It returns null
        /// when either reply is missing, which can happen only while SendAndWaitThrowOnFail is
        /// false.
        /// </summary>
        public IdBlock GetIdBlock( int timeout = 300 )
        {
            byte[] idBytes = new byte[ 26 + 12 ];

            var result = SendAndWait( SmartLinkCommand.GetStatus, Array.Empty<byte>(), timeout );

            if( result == null )
                return null;

            Array.Copy( result.Body, 0, idBytes, 0, 12 );

            result = SendAndWait( SmartLinkCommand.GetIdentProperties, Array.Empty<byte>(), timeout );

            if( result == null )
                return null;

            Array.Copy( result.Body, 0, idBytes, 12, 26 );

            var idb = new IdBlock();

            idb.ApplicationId = idBytes[ 0 ];
            // Bytes 1 to 3 become dotted decimals, so 2, 10, 0 gives "2.10.0". Bytes 4 to 7 and 8
            // to 11 are read as big-endian 32-bit flag words.
            idb.SoftwareVersion = idBytes[ 1 ] + "." + idBytes[ 2 ] + "." + idBytes[ 3 ];
            idb.SoftwareCapabilities = (SoftwareCapFlags) ( ( idBytes[ 4 ] << 24 ) + ( idBytes[ 5 ] << 16 ) + ( idBytes[ 6 ] << 8 ) + idBytes[ 7 ] );
            idb.SupportedEcus = (EcuSupportFlags) ( ( idBytes[ 8 ] << 24 ) + ( idBytes[ 9 ] << 16 ) + ( idBytes[ 10 ] << 8 ) + idBytes[ 11 ] );
            // The part number is the last 16 bytes (22 to 37) as ASCII. Bytes 12 to 21 hold the
            // date text, parsed with the current culture and set to DateTime.MinValue when it does
            // not parse.
            idb.CustomerPartNumber = Encoding.ASCII.GetString( idBytes, 22, idBytes.Length - 22 );

            if( !DateTime.TryParse( Encoding.ASCII.GetString( idBytes, 12, 10 ), out idb.SoftwareDate ) )
                idb.SoftwareDate = DateTime.MinValue;

            _cachedIdBlock = idb;

            return idb;
        }

        public override string ToString()
        {
            if( _cachedIdBlock != null )
                return "SLComLink: " + _cachedIdBlock.ApplicationId + "/" + _cachedIdBlock.SoftwareVersion + "/" + _cachedIdBlock.SoftwareDate;
            else
                return "SLComLink:";

        }

        #endregion

        #region IComLink

        /// <summary>
        /// EngineStarter builds the engine around this link; the cast throws if the engine it
        /// returns is not a T.
        /// </summary>
        public T GetProtocolEngine<T>() where T : class, ComEngine.IComEngine
        {
            return (T) ComEngine.EngineStarter.Make( typeof( T ), this );
        }

        public ComEngine.IComEngine GetProtocolEngine( Type t )
        {
            return ComEngine.EngineStarter.Make( t, this );
        }

        public IList<IComLinkCaps> GetCapabilities()
        {
            return this._capabilities;
        }

        public IEndPointCommandResult SendEndPointCommand( IEndPointCommand command )
        {
            return _endPoint.SendCommand( command );
        }

        /// <summary>
        /// A caller's predicate takes priority. The default matches a reply whose command byte is
        /// the sent command plus 0x40 in byte arithmetic, so 0x05 expects 0x45 and 0xC0 wraps to
        /// 0x00. Every incoming packet is cast to SmartLinkData for the check.
        /// </summary>
        private Func<IComLinkData, bool> ResolveSendAndWaitPredicate( SmartLinkData packetToSend, Func<IComLinkData, bool> predicate )
        {
            if( predicate != null )
                return predicate;

            return data => ( (byte) ( (SmartLinkData) data ).Header.Command == ( (byte) ( (byte) packetToSend.Header.Command + 0x40 ) ) );


        }

        public void ClearRxQueue()
        {
            _endPoint.ClearRxQueue();
        }

        public void EnableTxMsgQueue( int delayBetweenMsgs ) { }

        #endregion

        #region ICANLink

        public virtual Base.Lock.LockHandle Lock()
        {
            throw new NotSupportedException();
        }

        // "mask" is the one id to receive: both receive buffers compare all its bits and the extended bit, laid out
        // as the id bytes of a CAN frame (ICANLink.Send below).
        void ICANLink.FilterStandardId( uint mask )
        {
            // Example: id 0x123 gives 0x24030000, bytes 24 03 00 00, matching the 0x24 and 0x03
            // that Send writes. Mask 0xFF0F0000 checks byte 0 and the low nibble of byte 1, which
            // holds id bits 2 to 0 and the clear extended bit.
            FilterId( 0xFF0F0000, ( ( mask & 0x7F8 ) << 21 ) | ( ( mask & 0x07 ) << 16 ) );
        }

        void ICANLink.FilterExtendedId( uint mask )
        {
            // Mask 0xFFEBFFFF checks every id bit plus the extended bit (0x08 of byte 1). Example:
            // id 0x18DAF110 gives 0xC6CAF110, the same C6 CA F1 10 that Send writes for that id.
            FilterId( 0xFFEBFFFF, ( ( mask & 0x1FE00000 ) << 3 ) | ( ( mask & 0x1C0000 ) << 3 ) | 0x080000 | ( mask & 0x3FFFF ) );
        }

        /// <summary>
        /// Programs the mask and then the filter for buffer 0 (RXF0) and for buffer 1 (RXF2), each
        /// waiting up to 300 ms for its reply. A missing reply throws unless throwing is switched
        /// off.
        /// </summary>
        void FilterId( uint mask, uint id )
        {
            SetHardwareMask( SmartLinkCANFilterMask.RXM0, mask, 300 );
            SetHardwareFilter( SmartLinkCANFilter.RXF0, id, 300 );
            SetHardwareMask( SmartLinkCANFilterMask.RXM1, mask, 300 );
            SetHardwareFilter( SmartLinkCANFilter.RXF2, id, 300 );
        }

        void ICANLink.Send( List<CANPacket> packets )
        {
            foreach( var packet in packets )
                ( (ICANLink) this ).Send( packet );
        }

        /// <summary>
        /// The body is four id bytes, the DLC and up to 8 data bytes. A standard id puts bits 10 to
        /// 3 in byte 0 and bits 2 to 0 in byte 1, so 0x7E0 gives FC 00. An extended id puts bits 28
        /// to 21 in byte 0. Byte 1 holds bits 20 to 18 in its top three bits, the 0x08 extended
        /// flag, and bits 17 to 16 in its low two bits. Bits 15 to 0 go in bytes 2 and 3.
        /// </summary>
        void ICANLink.Send( CANPacket packet )
        {
            if( packet.DLC > 8 || packet.Data.Length > 8 )
                throw new ArgumentException( "CAN data cannot exceed 8 bytes" );

            byte[] packetData = new byte[ 5 + packet.Data.Length ];

            Array.Copy( packet.Data, 0, packetData, 5, packet.Data.Length );

            if( packet.Type == CANPacket.PacketType.Extended )
            {
                packetData[ 0 ] = (byte) ( ( packet.ExtendedId & 0x1FE00000 ) >> 21 );
                packetData[ 1 ] = (byte) ( ( ( packet.ExtendedId & 0x1C0000 ) >> 13 ) | 0x08 | ( ( packet.ExtendedId & 0x30000 ) >> 16 ) );
                packetData[ 2 ] = (byte) ( ( packet.ExtendedId & 0xFF00 ) >> 8 );
                packetData[ 3 ] = (byte) ( packet.ExtendedId & 0xFF );
                packetData[ 4 ] = (byte) ( packet.DLC | 0x00 );
            }
            else if( packet.Type == CANPacket.PacketType.Standard )
            {
                packetData[ 0 ] = (byte) ( (uint) ( packet.StandardId >> 3 ) & 0xFF );
                packetData[ 1 ] = (byte) ( ( packet.StandardId & 0x07 ) | 0x00 );
                packetData[ 2 ] = (byte) ( 0x00 );
                packetData[ 3 ] = (byte) ( 0x00 );
                packetData[ 4 ] = (byte) ( packet.DLC | 0x00 );
            }
            else
            {
                throw new ArgumentException( "The CAN packet type is not supported" );
            }

            this.Send( SmartLinkCommand.CANSend, packetData );
            Logging.Log.ProtocolLog.Log( NLog.LogLevel.Trace, () => "Protocol Tx: " + packet.ToString() );
        }

        /// <summary>
        /// Reverses the layout of ICANLink.Send for CANReply packets; any other command gives null.
        /// Data takes every body byte after the DLC, whether or not their count equals the DLC.
        /// </summary>
        CANPacket ICANLink.ExtractPacket( IComLinkData data )
        {
            var d = data as SmartLinkData;
            if( d.Header.Command == SmartLinkCommand.CANReply )
            {
                // Bit 0x08 of byte 1 is the extended flag that Send sets.
                bool isExt = ( (d.Body[ 1 ] & 0x08) == 0x08 );
                var p = new CANPacket();
                if( !isExt )
                {
                    p.Type = CANPacket.PacketType.Standard;
                    p.StandardId = (short) ( ( d.Body[ 0 ] << 3 ) | ( d.Body[ 1 ] & 0x07 ) );
                }
                else
                {
                    p.Type = CANPacket.PacketType.Extended;
                    p.ExtendedId = ( d.Body[ 0 ] << 21 ) + ( ( d.Body[ 1 ] & 0xE0 ) << 13 ) + ( ( d.Body[ 1 ] & 0x03 ) << 16 ) + ( d.Body[ 2 ] << 8 ) + ( d.Body[ 3 ] );
                }
                p.DLC = d.Body[ 4 ];
                p.Data = new byte[ d.Body.Length - 5 ];
                Array.Copy( d.Body, 5, p.Data, 0, p.Data.Length );

                return p;
            }

            return null;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Serialises writes on _syncRoot and records the send time even when the endpoint throws;
        /// the exception still reaches the caller.
        /// </summary>
        private void EndPointSend( byte[] data )
        {
            lock( _syncRoot )
            {

                try { _endPoint.Send( data ); }
                finally { _lastPacketSentTime = AlbeRix.Application.App.Instance.Platform.TickCount; }
            }
        }


        /// <summary>
        /// Runs on the endpoint's DataAvailable event and drains packets while bytes remain. It
        /// reads a 4-byte header within 1000 ms, then BodyLength plus 2 CRC bytes within
        /// DataBodyTimeout. A read failure or CRC mismatch is logged and ends this pass instead of
        /// being rethrown to the endpoint.
        /// </summary>
        private void _endPoint_DataReceived( object sender, EndPointDataAvailableEventArgs e )
        {
            lock( this )
            {
                try
                {
                    while( _endPoint.BytesAvailable > 0 )
                    {
                        var header = new SmartLinkData.SLDeviceDataHeader( _endPoint.Receive( 4, 1000 ) );
                        var body = _endPoint.Receive( header.BodyLength + 2, DataBodyTimeout );

                        var packet = new SmartLinkData( header, body );

                        // The waiting SendAndWait is checked before subscribers run, so a slow
                        // handler cannot delay its release.
                        ReleaseBlockedSend( packet );

                        OnDataReceived( this, new ComLinkDataEventArgs( packet ) );
                    }
                }
                catch( Exception exc )
                {
                    Logging.Log.EndPointLog.ErrorException( "Error reading packet.", exc );
                }
            }
        }

        /// <summary>
        /// Subscriber exceptions are logged and swallowed so the receive loop keeps reading.
        /// </summary>
        private void OnDataReceived( object sender, ComLinkDataEventArgs e )
        {
            var receivedHandler = DataReceived;

            try
            {
                if( receivedHandler != null )
                    receivedHandler( sender, e );
            }
            catch( Exception ex )
            {
                Logging.Log.EndPointLog.ErrorException( "Error raising OnDataReceived", ex );
            }
        }

        /// <summary>
        /// Unlike OnDataReceived, this lets subscriber exceptions propagate, which for Connect and
        /// Disconnect leads into their failure paths.
        /// </summary>
        private void OnStatusReceived( object sender, ComLinkStatusEventArgs e )
        {
            var receivedHandler = StatusReceived;

            if( receivedHandler != null )
                receivedHandler( sender, e );
        }

        /// <summary>
        /// Example: with a 300 ms timeout, a packet arriving 350 ms after StartTime releases the
        /// caller with a TimeoutException even if it matches. Before that point, a packet that does
        /// not match leaves the caller waiting.
        /// </summary>
        private void ReleaseBlockedSend( SmartLinkData packet )
        {
            // SendAndWait sets the field to null when it returns, maybe while this runs
            var syncBlock = this._syncBlock;
            if( syncBlock != null )
            {
                bool release = true;

                if( ( Application.App.Instance.Platform.TickCount - syncBlock.StartTime ) > syncBlock.Timeout && syncBlock.Response == null )
                    syncBlock.TimeoutException = new TimeoutException();
                else if( syncBlock.Predicate( packet ) )
                    syncBlock.Response = packet;
                else
                    release = false;

                if( release )
                    syncBlock.Signal.Set();
            }
        }

        #endregion


    }
}
