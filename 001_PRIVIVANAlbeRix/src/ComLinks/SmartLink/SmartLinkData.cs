/*
 * Represents one device frame. The frame is a 4-byte header (0xF0 with the top four bits of a
 * 12-bit body length, the low length byte, a flag and the command), then the body, then a
 * big-endian 16-bit CRC over header and body. A frame is built either from a command, flag and
 * body through WrapPacket, or from a received header and body. Both paths end in Construct, which
 * copies the parts, strips the CRC off Body and checks it, throwing ComLinkException on a
 * mismatch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PRIVIVAN.AlbeRix.Helpers;

namespace PRIVIVAN.AlbeRix.ComLinks.SmartLink
{
    public class SmartLinkData : IComLinkData
    {
        public class SLDeviceDataHeader
        {
            public SmartLinkCommand Command { get; set; }
            public byte Flag { get; set; }
            public int BodyLength { get; set; }
            public byte[] HeaderBytes { get; set; }

            public SLDeviceDataHeader( byte[] headerBytes )
            {
                this.HeaderBytes = headerBytes;
                ParseHeader( headerBytes );
            }

            public void ParseHeader( byte[] headerBytes )
            {
                if( headerBytes.Length < 4 )
                    throw new ArgumentException( "A valid header must contain 4 bytes" );

                // Only the low nibble of byte 0 joins byte 1, so F1 2C gives a body length of
                // 0x12C, which is 300 bytes, not counting the CRC.
                this.BodyLength = ( ( headerBytes[ 0 ] & 0x0F ) << 8 ) + headerBytes[ 1 ];
                Flag = headerBytes[ 2 ];
                Command = (SmartLinkCommand) headerBytes[ 3 ];
            }

            public override string ToString()
            {
                return HeaderBytes.ToHexString();
            }

        }

        #region Private Variables

        private byte[] _deviceData;
        private SLDeviceDataHeader _header;
        private int _crc;
        private byte[] _body;

        #endregion

        #region Public Properties

        public byte[] DeviceData { get { return this._deviceData; } }
        public SLDeviceDataHeader Header { get { return this._header; } }
        public byte[] Body { get { return this._body; } }

        #endregion




        /// <summary>
        /// Frames the data, then splits the frame back into header and remainder so Construct can
        /// fill the fields; the CRC check passes because the CRC was just computed.
        /// </summary>
        public SmartLinkData( SmartLinkCommand command, byte flag, params byte[] data )
        {
            var d = WrapPacket( (byte) command, flag, data );

            byte[] h = new byte[ 4 ];
            byte[] b = new byte[ d.Length - 4 ];
            Array.Copy( d, h, 4 );
            Array.Copy( d, 4, b, 0, d.Length - 4 );

            var header = new SLDeviceDataHeader( h );
            Construct( header, b );
        }

        public SmartLinkData( SLDeviceDataHeader header, byte[] body )
        {
            Construct( header, body );
        }

        public static byte[] ToPacket( SmartLinkCommand command, byte flag, byte[] data )
        {
            return WrapPacket( (byte) command, flag, data );
        }

        public override string ToString()
        {
            return DeviceData.ToHexString();
        }

        /// <summary>
        /// body still ends with its two CRC bytes here; a body shorter than 2 bytes throws
        /// ArgumentException.
        /// </summary>
        void Construct( SLDeviceDataHeader header, byte[] body )
        {
            if( body.Length < 2 )
                throw new ArgumentException( "The body must contain at minimum a 2 byte CRC" );

            this._header = header;
            byte[] h = header.HeaderBytes;

            this._deviceData = new byte[ h.Length + body.Length ];

            Array.Copy( h, 0, _deviceData, 0, h.Length );
            Array.Copy( body, 0, _deviceData, h.Length, body.Length );

            this._body = new byte[ body.Length - 2 ];
            Array.Copy( body, 0, _body, 0, _body.Length );

            this._crc = Crc( _deviceData, _deviceData.Length - 2 );

            int deviceCrc = ( this._deviceData[ this._deviceData.Length - 2 ] << 8 ) + this._deviceData[ this._deviceData.Length - 1 ];

            if( this._crc != deviceCrc )
                throw new ComLinkException( "The packet CRC [" + deviceCrc + "] did not match computed CRC [" + this._crc + "]", this );
        }

        /// <summary>
        /// A CRC-16 taken most significant bit first with polynomial 0x9945, starting from 0 and
        /// with no final XOR, over the first length bytes. Example: the single byte 0x01 shifts up
        /// to 0x8000 after seven steps, and the eighth step gives 0x9945.
        /// </summary>
        static int Crc( byte[] buffer, int length )
        {
            int i;

            ushort result = 0x0000;

            for( int j = 0; j < length; j++ )
            {
                result = (ushort) ( result ^ (ushort) ( buffer[ j ] << 8 ) );

                for( i = 0; i < 8; i++ )
                {
                    if( ( result & 0x8000 ) != 0 )
                    {
                        result = (ushort) ( ( result << 1 ) ^ 0x9945 );
                    }
                    else
                    {
                        result <<= 1;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// For SendIso, a byte holding data.Length goes ahead of the data and is counted in the
        /// length. Example: command c, flag 0 and data {0xAA, 0xBB} give F0 02 00 c AA BB, then the
        /// CRC high and low bytes. Lengths above 0xFFF do not fit the 12 bits that ParseHeader
        /// reads back.
        /// </summary>
        private static byte[] WrapPacket( byte command, byte flag, byte[] data )
        {
            var length = data.Length;

            if( command == (byte) SmartLinkCommand.SendIso )
                length++;

            var lengthHigh = (byte) ( length >> 8 );
            var lengthLow = (byte) ( length & 0xFF );

            var body = new List<byte>( data );

            if( command == (byte) SmartLinkCommand.SendIso )
                body.Insert( 0, (byte) data.Length );

            body.Insert( 0, command );
            body.Insert( 0, flag );
            body.Insert( 0, lengthLow );
            body.Insert( 0, (byte) ( 0xF0 | lengthHigh ) );

            var crc = Crc( body.ToArray(), body.ToArray().Length );

            body.Add( (byte) ( crc >> 8 ) );
            body.Add( (byte) ( crc & 0xFF ) );

            return body.ToArray();
        }

    }
}
