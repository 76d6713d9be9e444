using System;

namespace PRIVIVAN.AlbeRix.ComEngine.CAN
{
    /// <summary>
    /// Data structure for CAN packet received event arguments.
    /// </summary>
    public class CANPacketReceivedEventArgs : EventArgs
    {
        private CANPacket _packet;
        public CANPacket Packet { get { return _packet; } }

        public CANPacketReceivedEventArgs(CANPacket packet)
        {
            _packet = packet;
        }
    }
}
