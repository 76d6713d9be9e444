namespace PRIVIVAN.AlbeRix.ComEngine.J1939 {
    /// <summary>
    /// Denotes the reason for the connection abort.
    /// </summary>
    public enum ConnectionAbortReason : byte {

        /// <summary>
        /// The ECU already has an RTS to send, or the ECU has a limit identified of how many connections can be 
        /// supported and the limit has been exceeded. The sender could retry later when other transfers complete. 
        /// A node has no obligation to provide any special capability or storage to handle multiple connection - 
        /// only the capability to handle at least one connection. This permits bus utilization dependent product 
        /// applications to rely on the network-management routines for disabling troublesome connections.
        /// </summary>
        MaxConnections = 1,

        /// <summary>
        /// The ECU does not have the necessary resources (for example RAM) to process the sequence.
        /// </summary>
        NoResources = 2,

        /// <summary>
        /// The ECU stops sending CM and DT messages to a destination if the connection has been open for more 
        /// than 1250 ms and a Connection Abort indicating a timeout is received from the destination ECU.
        /// </summary>
        Timeout = 3,

        /// <summary>
        /// If the destination ECU receives a RTS and of some reason cannot honor a pending CTS, it will send the 
        /// new CTS and abort the connection using ConnAbort with code "New CTS while awaiting data (that it
        /// expected previously)". The ECU originating the original RTS might retry at a later time.
        /// </summary>
        NewCTSReceived = 4,

        /// <summary>
        /// The ECU has tried to start the connection at least 3 times plus in the last connection it only received part 
        /// of the data (packets) from its destination and therefore considers the connection should be vacated 
        /// in favor of another. Used in conjunction with Connection Management: RBCM commands. The sender of the 
        /// RBCM message will discontinue the attempts to open the connection.
        /// </summary>
        MaxRetransmitReached = 5
    }

}
