namespace PRIVIVAN.AlbeRix.ComEngine.J1939 {
    /// <summary>
    /// This is used for the PF byte (ID bits 16-23) to determine the format of the packet
    /// </summary>
    public enum PduFormat {
        /// <summary>
        /// Default PDU/P2P message
        /// </summary>
        PDU1 = 0x00,
        /// <summary>
        /// PDU2/Broadcast message
        /// </summary>
        PDU2 = 0x01
    }
}
