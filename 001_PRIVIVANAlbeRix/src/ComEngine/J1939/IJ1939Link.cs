using PRIVIVAN.AlbeRix.ComLinks;

namespace PRIVIVAN.AlbeRix.ComEngine.J1939 {
    public interface IJ1939Link : IComLink {
        /// <summary>
        /// Sends the specified packet to the device.
        /// </summary>
        /// <param name="packet">The packet to send.</param>
        void Send( J1939Packet packet );

        /// <summary>
        /// Converts the specified bytes from the device into a J1939 packet.
        /// </summary>
        /// <param name="data">The data to convert.</param>
        /// <returns>The J1939 associated with the specified device data.</returns>
        J1939Packet ExtractPacket( IComLinkData data );

        /// <summary>
        /// Send out an Address Claim message.
        /// </summary>
        /// <param name="name">The NAME field for the Address Claim.</param>
        /// <param name="sourceAddress">THe source address for the Address claim</param>
        void SendAddressClaim( byte[] name, byte sourceAddress );
    }
}
