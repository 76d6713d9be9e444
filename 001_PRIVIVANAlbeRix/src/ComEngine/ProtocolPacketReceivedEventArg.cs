/*
 * Carries a received IProtocolPacket to event handlers through a property set only at
 * construction.
 */
namespace PRIVIVAN.AlbeRix.ComEngine
{
    public class ProtocolPacketReceivedEventArg
    {
        public IProtocolPacket Packet { get;}

        public ProtocolPacketReceivedEventArg(IProtocolPacket packet)
        {
            Packet = packet;
        }
    }
}
