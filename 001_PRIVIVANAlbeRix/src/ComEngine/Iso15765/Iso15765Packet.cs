using System;
using PRIVIVAN.AlbeRix.ComEngine.CAN;

namespace PRIVIVAN.AlbeRix.ComEngine.Iso15765
{
    /// <summary>
    /// One ISO 15765-2 message: the CAN frame that carries it (for a multi-frame message the
    /// reassembled bytes, or the whole segmented payload to send) and its payload without the
    /// protocol control information, address byte or padding.
    /// </summary>
    public class Iso15765Packet : IProtocolPacket
    {
        /// <summary>
        /// The CAN frame; its data starts with the address byte (extended/mixed addressing) and the PCI.
        /// </summary>
        public CANPacket CanPacket { get; private set; }

        /// <summary>
        /// The payload: service id first, then its parameters.
        /// </summary>
        public byte[] Data { get; private set; }

        /// <summary>
        /// The service id (first payload byte).
        /// </summary>
        public Iso15765Service Service
        {
            get { return Data.Length > 0 ? (Iso15765Service)Data[0] : 0; }
        }

        /// <summary>
        /// Wraps a frame (or a reassembled message) built or received by the engine.
        /// </summary>
        public Iso15765Packet(Iso15765Engine engine, PduType pduType, CANPacket canPacket)
        {
            int addressBytes = (engine != null && engine.AddressFormat != AddressFormat.Normal) ? 1 : 0;
            CanPacket = canPacket;
            Data = GetPayload(pduType, canPacket.Data, addressBytes);
        }

        /// <summary>
        /// A message to send on a standard CAN id; data starts with the PCI.
        /// </summary>
        public Iso15765Packet(short canId, byte[] data)
        {
            CanPacket = new CANPacket(canId, data);
            Data = GetPayload(Iso15765Engine.GetPduType(data[0]), data, 0);
        }

        public byte[] GetRawPacket()
        {
            return CanPacket.Data;
        }

        public byte[] GetPacketData()
        {
            return Data;
        }

        private static byte[] GetPayload(PduType pduType, byte[] frame, int addressBytes)
        {
            int start = addressBytes + Iso15765Engine.GetPciInfo(pduType).Size;
            int available = Math.Max(0, frame.Length - start);
            int length = available;

            if (pduType == PduType.SingleFrame)
            {
                length = Math.Min(available, frame[addressBytes] & 0x0F);
            }
            else if (pduType == PduType.FirstFrame)
            {
                length = Math.Min(available, ((frame[addressBytes] & 0x0F) << 8) | frame[addressBytes + 1]);
            }

            byte[] payload = new byte[length];
            Array.Copy(frame, start, payload, 0, length);
            return payload;
        }
    }

    public class Iso15765PacketReceivedEventArgs : EventArgs
    {
        public Iso15765Packet Packet { get; private set; }

        public Iso15765PacketReceivedEventArgs(Iso15765Packet packet)
        {
            Packet = packet;
        }
    }

    /// <summary>
    /// The other end answered a request with a negative response.
    /// </summary>
    public class NackException : Exception
    {
        public Iso15765Packet Response { get; private set; }

        public Iso15765Packet SentPacket { get; private set; }

        public NackException(Iso15765Packet response, Iso15765Packet sent)
            : base(string.Format("Negative response to service 0x{0:X2}: 0x{1:X2}",
                response.Data.Length > 1 ? response.Data[1] : 0, response.Data.Length > 2 ? response.Data[2] : 0))
        {
            Response = response;
            SentPacket = sent;
        }
    }

    /// <summary>
    /// No answer (or not all of a message) got through in time.
    /// </summary>
    public class TimeoutException : System.TimeoutException
    {
        public Iso15765Packet Packet { get; private set; }

        public TimeoutException(Iso15765Packet packet)
            : this("No response to service " + packet.Service.ToString() + ".", packet)
        {
        }

        public TimeoutException(string message, Iso15765Packet packet)
            : base(message)
        {
            Packet = packet;
        }
    }
}
