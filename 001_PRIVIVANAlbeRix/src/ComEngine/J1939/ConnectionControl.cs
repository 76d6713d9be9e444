using PRIVIVAN.AlbeRix.Base;

namespace PRIVIVAN.AlbeRix.ComEngine.J1939 {
    /// <summary>
    /// Denotes the Connection Management control byte
    /// </summary>
    public enum ConnectionControl : byte {

        /// <summary>
        /// The destination ECU responds to this with either a CTS message or Connection Abort
        /// </summary>
        RequestToSend = 0x10, // DECIMAL 16

        /// <summary>
        /// The destination ECU sends this to specify how many data packets can be sent.
        /// </summary>
        ClearToSend = 0x11, // DECIMAL 17

        /// <summary>
        /// The destination ECU sends this when the entire connection has been trasnmitted
        /// </summary>
        EndOfMsgACK = 0x13, // DECIMAL 19

        /// <summary>
        /// This precedes a Broadcast Announce Message (BAM) for a large payload (greater than 8 bytes 
        /// single packet) to broadcast.
        /// </summary>
        BroadcastAnnounceMsg = 0x20, // DECIMAL 32

        /// <summary>
        /// An ECU can send a connection abort message to abort an existing connection.
        /// </summary>
        ConnectionAbort = 0xFF // DECIMAL 255
    }
}
