/*
 * Exposes a packet both as its full raw bytes and as its data portion alone.
 */
namespace PRIVIVAN.AlbeRix.ComEngine {
    public interface IProtocolPacket {
        byte[] GetRawPacket();
        byte[] GetPacketData();
    }
}
