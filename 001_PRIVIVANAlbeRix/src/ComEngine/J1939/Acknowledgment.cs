namespace PRIVIVAN.AlbeRix.ComEngine.J1939 {
    /// <summary>
    /// The Acknowledgement codes, as defined in SAE J1939-21 for acknowledging requests (Req. PGN: 00EA00).
    /// </summary>
    public enum Acknowledgment : byte {
        /// <summary>
        /// Indicates that the receiving ECU has the requested data in its possession and is reporting it to the 
        /// originating ECU. If an ECU sends a Request PGN with a Global DA, and is able to process that 
        /// Request PGN, the receiving ECU should respond with a PG of Positive ACK.
        /// </summary>
        Positive = 0,

        /// <summary>
        /// Indicates that the receiving ECU cannot send the requested data but will not log an error for this 
        /// request
        /// </summary>
        Negative = 1,

        /// <summary>
        /// Indicates that the requested resources to complete the request were not available. For example, if an 
        /// ECU receives a TP.CM BAM or a TP.CM RTS (see SAE J1939-21), the receiving ECU can send a PG 
        /// of Access Denied or Busy if the ECU doesn’t have the available resources to accept the message. 
        /// Resources could include a RAM buffer, or any other resource.
        /// </summary>
        AccessDenied = 2,

        /// <summary>
        /// Indicates that the receiving ECU cannot respond within the SAE J1939 Bus Utilization parameters
        /// </summary>
        Busy = 3
    }
}
