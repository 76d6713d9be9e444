using System;

namespace PRIVIVAN.AlbeRix.ComEngine.J1939 {
    public class CM_CTS {
        /// <summary>
        /// The number of data packets that the remote CA is prepared to receive.
        /// </summary>
        public byte NumPacketsCanSend { get; set; }

        /// <summary>
        /// The number of the next data packet expected by the remote CA, this is used to handle packet
        /// retransmission.
        /// </summary>
        public byte NextPacketNumToSend { get; set; }

        /// <summary>
        /// The message's associated Parameter Group number.
        /// </summary>
        public int PGN { get; set; }

        public byte SourceAddress { get; set; }

        /// <summary>
        /// Tranform a data packet into a CM_CTS structure.
        /// </summary>
        /// <param name="packet">J1939 Data packet containing a CTS message.</param>
        /// <returns>CM_CTS structure containing the packets contents.</returns>
        public static CM_CTS FromPacket(J1939Packet packet) {
            return new CM_CTS {
                NumPacketsCanSend = packet.Data[1],
                NextPacketNumToSend = packet.Data[2],
                PGN = Pgn.ToInt(packet.Data, 5),
                SourceAddress = packet.SourceAddress
            };
        }
    }

    /// <summary>
    /// TP.CM_RTS - Request To Send: Connection Management Message.
    /// 
    /// Designed to initiate multiple packet transfers of a specific message. The amount of packets should
    /// not exceed TransportManager.MaxMessages for any significant length of time. Larger messages should use
    /// Broadcast Announcement Messaging.
    /// See section 5.4.3 of the J1939 SAE Handbook.
    /// </summary>
    public class CM_RTS {
        /// <summary>
        /// The number of data bytes in this request.
        /// </summary>
        public int NumBytesToSend { get; set; }

        /// <summary>
        /// The number of packets expected to be sent.
        /// </summary>
        public byte NumPackets { get; set; }

        /// <summary>
        /// The total number of packets that the sender of the CM_RTS packet is willing to receive.
        /// </summary>
        public byte NumPacketsCanSend { get; set; }

        /// <summary>
        /// The message's associated Parameter Group number.
        /// </summary>
        public int PGN { get; set; }

        public byte SourceAddress { get; set; }

        /// <summary>
        /// Static helper method to construct an instance of CM_RTS from a J1939Packet.
        /// </summary>
        /// <param name="packet">Packet containing the CM_RTS transmission.</param>
        /// <returns></returns>
        public static CM_RTS FromPacket(J1939Packet packet) {
            return new CM_RTS {
                NumBytesToSend = packet.Data[1] | (packet.Data[2] << 8),
                NumPackets = packet.Data[3],
                NumPacketsCanSend = packet.Data[4],
                PGN = Pgn.ToInt(packet.Data, 5),
                SourceAddress = packet.SourceAddress
            };
        }
    }

    /// <summary>
    /// TP.CM_EndOfMsgAck - End of Message Acknowledgement: Connection Management message.
    /// 
    /// Sent at the end of a successful packet transmission of a TP session. This command persists
    /// regardless of the previous PGN.
    /// See section 5.4.3.2 of the J1939 SAE Handbook.
    /// </summary>
    public class CM_EndOfMsgAck {
        /// <summary>
        /// Total number of bytes acknowledged as received, by this address.
        /// </summary>
        public int NumBytes { get; set; }

        /// <summary>
        /// Total number of packets acknowledged as received, by this address.
        /// </summary>
        public byte NumPackets { get; set; }

        /// <summary>
        /// The message's associated Parameter Group number.
        /// </summary>
        public int PGN { get; set; }

        public byte SourceAddress { get; set; }

        /// <summary>
        /// Static helper method to construct an instance of CM_EndOfMsgAck from a J1939Packet.
        /// </summary>
        /// <param name="packet">Packet containing the CM_EndOfMsgAck transmission.</param>
        /// <returns></returns>
        public static CM_EndOfMsgAck FromPacket(J1939Packet packet) {
            return new CM_EndOfMsgAck {
                NumBytes = packet.Data[1] | (packet.Data[2] << 8),
                NumPackets = packet.Data[3],
                PGN = Pgn.ToInt(packet.Data, 5),
                SourceAddress = packet.SourceAddress
            };
        }
    }

    /// <summary>
    /// TP.CM_BAM - Broadcast Announce Message: Connection Management Message.
    /// 
    /// Designed to initiate multiple packet transfers of a specific message. Flow control is undertaken
    /// between J1939 devices before transmission of the data messages takes place. If transferring a
    /// message more than TransportManager.MaxMessages in size, this command should be used over
    /// the CM_RTS.
    /// See section 5.4.2 of SAE J1939 Handbook.
    /// </summary>
    public class CM_BAM {
        /// <summary>
        /// The number of bytes that are going to be sent in this transfer.
        /// </summary>
        public int NumBytesToSend { get; set; }

        /// <summary>
        /// The number of packets that are going to be sent in this transfer.
        /// </summary>
        public byte NumPackets { get; set; }

        /// <summary>
        /// The Parameter group number of the message about to be sent.
        /// </summary>
        public int PGN { get; set; }

        public byte SourceAddress { get; set; }

        /// <summary>
        /// Static helper method to construct an instance of CM_BAM from a J1939Packet.
        /// </summary>
        /// <param name="packet">Packet containing the CM_BAM transmission.</param>
        /// <returns></returns>
        public static CM_BAM FromPacket(J1939Packet packet) {
            return new CM_BAM {
                NumBytesToSend = packet.Data[1] | (packet.Data[2] << 8),
                NumPackets = packet.Data[3],
                PGN = Pgn.ToInt(packet.Data, 5),
                SourceAddress = packet.SourceAddress
            };
        }
    }

    /// <summary>
    /// J1939 DM14 Request Memory Access Message.
    /// </summary>
    public class DM14 {

        // Security Key State
        public const ushort KEYSTATE_UseLongSeed = 0x00;
        public const ushort KEYSTATE_NoKeyAvailable = 0xFFFF;

        public DM14() {
        }
    }

    /// <summary>
    /// J1939 DM15: Response to Access Request. 
    /// </summary>
    public class DM15 {
        public const ushort KEYSTATE_SeedComplete = 0x0000;
        public const ushort KEYSTATE_UseLongKey = 0x0001;
        public const ushort KEYSTATE_NoKeyRequired = 0xFFFF;

        /// <summary>
        /// Source address.
        /// </summary>
        public byte Source { get; set; }

        /// <summary>
        /// Destination address.
        /// </summary>
        public byte Destination { get; set; }

        /// <summary>
        /// Memory Access Status
        /// </summary>
        public MemoryAccessStatus Status { get; set; }

        /// <summary>
        /// Length expressed as number of bytes of memory requested for Read or programmed (written) for Write. 
        /// This Length field can be overridden by the DM16 response if that response has a length field on the NACK Error Code Byte field. 
        /// </summary>
        public int Length { get; set; }

        /// <summary>
        /// Error Detection and Correction Parameter 
        /// The ECU shall put a 3-byte CRC value here.
        ///
        /// If there is a security seed for the Security Key required by the targeted memory block, 
        /// and the key state indicates “Seed ready,”
        /// this parameter contains the 21-bit DataSecurity Parameter value. 
        /// As there is not enough space available in the EDCP and EDCP Ext fields for the 21-bit seed value, 
        /// if the key state is “Seed ready,” this seed value shall overwrite part of the 6-byte Seed Security Key field
        ///
        /// Reference 17.1.7 of OM8 search “KEY STATE”. 
        /// </summary>
        public int EDCP { get; set; }

        /// <summary>
        /// EDCP Extension
        /// </summary>
        public byte EDCPExtension { get; set; }

        /// <summary>
        /// KEY STATE is used as seed field.
        /// </summary>
        public ushort Seed { get; set; }

        public static DM15 FromPacket(J1939Packet packet)
        {
            return new DM15
            {
                Source = packet.SourceAddress,
                Destination = packet.Ps,
                Length = packet.Data[0] + ((packet.Data[1] & 0xE0) << 3),
                Status = (MemoryAccessStatus)((packet.Data[1] & 0x0E) >> 1),
                EDCP = (packet.Data[2] | (packet.Data[3] << 8) | packet.Data[4] << 16),
                EDCPExtension = packet.Data[5],
                Seed = (ushort)( packet.Data[6] + (packet.Data[7] << 8))
            };
        }
    }

    /// <summary>
    /// J1939 DM16: Binary Data Transfer. 
    /// </summary>
    public class DM16 {
        /// <summary>
        /// Source address.
        /// </summary>
        public byte Source { get; set; }

        /// <summary>
        /// Destination address.
        /// </summary>
        public byte Destination { get; set; }

        /// <summary>
        /// Number of raw binary data bytes in the transfer.
        /// </summary>
        public byte RawBinaryDataCount { get; set; }

        /// <summary>
        /// Raw binary data of the transfer.
        /// </summary>
        public byte[] Data { get; set; }

        public static DM16 FromPacket(J1939Packet packet) {
            var dm16 = new DM16();
            dm16.Source = packet.SourceAddress;
            dm16.Destination = packet.Ps;
            dm16.RawBinaryDataCount = packet.Data[0];
            // 0xFF: more than 7 bytes, all the packet carries (MemoryData sends it so)
            dm16.Data = new byte[dm16.RawBinaryDataCount == 0xFF ? packet.Data.Length - 1 : dm16.RawBinaryDataCount];
            Array.Copy(packet.Data, 1, dm16.Data, 0, dm16.Data.Length);

            return dm16;
        }
    }

    /// <summary>
    /// J1939 DM18: DataSecurity Parameter. 
    /// </summary>
    public class DM18 {
        /// <summary>
        /// Source address.
        /// </summary>
        public byte Source { get; set; }

        /// <summary>
        /// Destination address.
        /// </summary>
        public byte Destination { get; set; }

        public SecurityEntityType SecurityEntityType { get; set; }

        public int SecurityEntityLength { get; set; }

        /// <summary>
        /// Up to 1785 bytes in length (255 cert + 255 sec func + 1275 key) = 1785 
        /// </summary>
        public byte[] DataSecurityParameter { get; set; }

        public static DM18 FromPacket(J1939Packet packet)
        {
            var dm18 = new DM18();
            dm18.Source = packet.SourceAddress;
            dm18.Destination = packet.Ps;
            dm18.SecurityEntityType = (SecurityEntityType)(packet.Data[1] & 0x0F);
            dm18.SecurityEntityLength = (packet.Data[0] | ((packet.Data[1] & 0xF0) << 4));

            dm18.DataSecurityParameter = new byte[dm18.SecurityEntityLength];
            Array.Copy(packet.Data, 2, dm18.DataSecurityParameter, 0, dm18.DataSecurityParameter.Length);

            return dm18;
        }
    }

    /// <summary>
    /// Utility for converting J1939 parameter group numbers between bytes and ints.
    /// </summary>
    public static class Pgn {
        /// <summary>
        /// Convert a PGN to a big-endian three byte array.
        /// </summary>
        public static byte[] ToBytes(int pgn) {
            return new[] {(byte) ((pgn & 0xff0000) >> 16), (byte) ((pgn & 0xff00) >> 8), (byte) (pgn & 0xff)};
        }

        /// <summary>
        /// Find the J1939 protocol format of a given PGN.
        /// </summary>
        public static PduFormat GetFormat(int pgn) {
            return ((pgn & 0xff00) >> 8) > 0xef ? PduFormat.PDU2 : PduFormat.PDU1;
        }

        /// <summary>
        /// Convert a little-endian three byte array to an int.
        /// </summary>
        public static int ToInt(byte[] pgn, int startOffset) {
            if(startOffset + 3 > pgn.Length)
                throw new System.ArgumentException("Array containing pgn is not long enough for conversion with the specified offset.");

            return (pgn[startOffset]) | (pgn[startOffset+1] << 8) | (pgn[startOffset+2] << 16);
        }
    }
}
