/*
 * Holds one J1939 message as a priority, an 18-bit PGN, a source address and a payload. It
 * converts to and from a CAN extended identifier and a flat layout whose first four bytes pack the
 * header. The PGN is the only stored header value; Edp, Dp, Pf, Ps and the PDU format are all read
 * out of it on demand.
 */
using System;
using System.Text;
using PRIVIVAN.AlbeRix.ComEngine.CAN;

namespace PRIVIVAN.AlbeRix.ComEngine.J1939 {
    public class J1939Packet : IProtocolPacket {
        private byte[] _data;

        public int PGN { get; set; }

        /// <summary>
        /// The PGN splits as bit 17 Edp, bit 16 Dp, bits 15-8 Pf and bits 7-0 Ps; for example,
        /// 0x1FEF1 gives Edp 0, Dp 1, Pf 0xFE and Ps 0xF1.
        /// </summary>
        public byte Edp { get { return (byte)((PGN & 0x20000) >> 17); } }
        public byte Dp { get { return (byte)((PGN & 0x10000) >> 16); } }
        public byte Pf { get { return (byte)((PGN & 0xff00) >> 8); } }
        public byte Ps { get { return (byte)(PGN & 0xff); } }

        public int Priority { get; set; }

        public PduFormat PduFormat {
            get {
                // Under J1939, a Pf up to 0xEF is PDU1, where Ps is a destination address, so 0xEF
                // gives PDU1 and 0xF0 gives PDU2.
                if (Pf <= 0xef) return PduFormat.PDU1;
                return PduFormat.PDU2;
            }
        }

        public byte SourceAddress { get; set; }

        public byte DataLength { get; private set; }

        public byte[] Data {
            get { return _data; }
            set {
                _data = value;
                // DataLength is the array length cast to a byte, so it wraps above 255, and a null
                // value throws here.
                DataLength = (byte)_data.Length;
            }
        }

        public byte[] RawPacket { get; set; }

        public J1939Packet() {
            // Every constructor chains here, so priority is 6 unless one is supplied or decoded.
            Priority = 6;
        }

        public J1939Packet(byte source, int pgn, byte[] data)
            : this() {
            SourceAddress = source;
            PGN = pgn;
            Data = data;
        }

        public J1939Packet(int priority, byte source, int pgn, byte[] data)
            : this() {
            SourceAddress = source;
            PGN = pgn;
            Data = data;
            Priority = priority;
        }

        public J1939Packet(CANPacket canPacket)
            : this() {
            // The extended identifier holds the priority in bits 28-26, the PGN in bits 25-8 and
            // the source in bits 7-0, so 0x18FEF100 gives priority 6, PGN 0xFEF1 and source 0x00.
            SourceAddress = (byte)(canPacket.ExtendedId & 0xff);
            Priority = (canPacket.ExtendedId & (0x7 << 26)) >> 26;
            PGN = (canPacket.ExtendedId & (0x3ffff << 8)) >> 8;
            Data = new byte[canPacket.Data.Length];
            Array.Copy(canPacket.Data, Data, Data.Length);
        }

        public J1939Packet(byte[] data)
            : this() {
            // Byte 0 holds the priority in bits 5-3 and Edp/Dp in bits 1-0, bytes 1-2 hold the
            // rest of the PGN and byte 3 the source, so fewer than 4 bytes throws.
            Priority = (data[0] & 0x38) >> 3;
            PGN = ((data[0] & 0x03) << 16) | (data[1] << 8) | data[2];
            SourceAddress = data[3];
            Data = new byte[data.Length - 4];
            Array.Copy(data, 4, Data, 0, Data.Length);
        }

        public byte[] GetRawPacket() {
            var packet = new byte[4 + Data.Length];
            packet[0] = (byte)((Priority << 3) | (Edp << 1) | Dp);
            packet[1] = (byte)((Pf & 0xff));
            packet[2] = Ps;
            packet[3] = SourceAddress;
            Array.Copy(Data, 0, packet, 4, Data.Length);
            return packet;
        }

        public byte[] GetPacketData() { return Data; }

        public override string ToString() {
            var dataBuilder = new StringBuilder();
            foreach (var b in Data)
                dataBuilder.Append(b.ToString("X2") + " ");

            // Only Pf and Ps are shown, so PGN 0x1FEF1 prints as "FE F1".
            return String.Format(
                "PGN={0} {1}  SA={2}  [{3}]",
                ((PGN & 0x00ff00) >> 8).ToString("X2"),
                (PGN & 0x0000ff).ToString("X2"),
                SourceAddress.ToString("X2"),
                dataBuilder.ToString()
                );
        }
    }

    public class J1939PacketReceivedEventArgs : EventArgs{

        private J1939Packet _packet;

        public J1939Packet Packet {
            get { return _packet; }
            set { _packet = value; }
        }

        public J1939PacketReceivedEventArgs(J1939Packet packet) {
            _packet = packet;
        }

        public J1939PacketReceivedEventArgs() {
        }
    }
}
