using System;
using PRIVIVAN.AlbeRix.ComEngine.J1939;
using PRIVIVAN.AlbeRix.Helpers;

namespace PRIVIVAN.AlbeRix.ComEngine.CAN
{
    /// <summary>
    /// Data structure that represents a CAN packet.
    /// </summary>
    public class CANPacket
    {
        private short _standardId;
        public short StandardId
        {
            get
            {
                return _standardId;
            }
            set { _standardId = value; }
        }

        private int _extendedId;
        public int ExtendedId
        {
            get
            {
                return _extendedId;
            }
            set { _extendedId = value; }
        }

        private byte[] _data;
        public byte[] Data
        {
            get
            {
                return _data;
            }
            set
            {
                _data = value;
                _dlc = (byte)_data.Length;
            }
        }

        private byte _dlc;
        public byte DLC
        {
            get
            {
                return _dlc;
            }
            set
            {
                _dlc = value;
            }
        }

        public enum PacketType
        {
            Standard,
            Extended
        }

        private PacketType _type;
        public PacketType Type
        {
            get
            {
                return _type;
            }
            set
            {
                _type = value;
            }
        }

        /// <summary>
        /// Default constructor for data de-serializers.
        /// </summary>
        public CANPacket()
        {
            
        }

        /// <summary>
        /// Create a CAN extended packet with a given ID and data.
        /// </summary>
        /// <param name="extendedId">The ID of the packet</param>
        /// <param name="data">The data of the packet</param>
         public CANPacket(int extendedId, params byte[] data)
        {
            Type = PacketType.Extended;
            ExtendedId = extendedId;
            DLC = (byte)data.Length;
            Data = new byte[data.Length];
            Array.Copy(data, Data, Data.Length);
        }

        /// <summary>
        /// Create a CAN standard packet with a given ID and data. This method
        /// forces an eight byte packet
        /// </summary>
        /// <param name="standardId">The ID of the packet</param>
        /// <param name="data">The data of the packet</param>
        public CANPacket(short standardId, params byte[] data)
        {
            Type = PacketType.Standard;
            StandardId = standardId;
            DLC = (byte)data.Length;
            Data = new byte[data.Length];
            Array.Copy(data, Data, Data.Length);
            DLC = 8;
        }

        public CANPacket(J1939Packet packet)
        {
            Type = PacketType.Extended;
            ExtendedId = packet.SourceAddress | ((packet.Priority << 26) & 0x1C000000) | ((packet.PGN << 8) & 0x03FFFF00);
            DLC = packet.DataLength;
            Data = new byte[packet.Data.Length];
            Array.Copy(packet.Data, Data, Data.Length);
        }

        /// <summary>
        /// Return the significant values of the packet as a byte array.
        /// </summary>
        /// <returns>A byte array of the packet</returns>
        public static implicit operator byte[](CANPacket packet)
        {
            byte[] result;
            if (packet.Type == PacketType.Extended)
            {
                result = new byte[packet.Data.Length + 4];
                result[0] = (byte) ((packet.ExtendedId & 0xFF000000) >> 24);
                result[1] = (byte) ((packet.ExtendedId & 0x00FF0000) >> 16);
                result[2] = (byte) ((packet.ExtendedId & 0x0000FF00) >> 08);
                result[3] = (byte) ((packet.ExtendedId & 0x000000FF) >> 00);
                Array.Copy(packet.Data, 0, result, 4, packet.Data.Length);
            }
            else
            {
                result = new byte[packet.Data.Length + 2];
                result[0] = (byte) ((packet.StandardId & 0x0700) >> 08);
                result[1] = (byte) ((packet.StandardId & 0x00FF) >> 00);
                Array.Copy(packet.Data, 0, result, 2, packet.Data.Length);
            }            
            return result;
        }

        /// <summary>
        /// Return a textual representation of this object.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            if (Type == PacketType.Extended)
            {
                var idString = ((ExtendedId & 0xFF000000) >> 24).ToString("X2") +
                            ((ExtendedId & 0x00FF0000) >> 16).ToString("X2") +
                            ((ExtendedId & 0x0000FF00) >> 08).ToString("X2") +
                            ((ExtendedId & 0x000000FF) >> 00).ToString("X2");
                return (idString + " " + _dlc.ToString("X2") + " [" + _data.ToHexString() + "]");
            }
            else
            {
                var idString = ((StandardId & 0xFF00) >> 08).ToString("X2") + " " +
                           ((StandardId & 0x00FF) >> 00).ToString("X2");
                return (idString + " " + _dlc.ToString("X2") + " [" + _data.ToHexString() + "]");
            }
        }
    }
}
